// Stand-in for GALREVAN.PaymentService.Business (another service of the maker, not served): the payment providers
// and their metadata (such as MERCHANT_CODE), answered from the providers the host hands in. It answers from memory,
// so its task is done when returned.
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Metadata;

namespace GALREVAN.PaymentService.Business
{
    public class PaymentProviderEntity : IMetadataContentEntity
    {
        public Guid Id { get; set; }

        public List<MetadataValue>? MetadataContentObjs { get; set; }
    }

    public interface IPaymentProviderService
    {
        Task<PaymentProviderEntity?> FindAsync(Guid id);
    }

    public class PaymentProviderService : IPaymentProviderService
    {
        private readonly IEnumerable<PaymentProviderEntity> _providers;

        public PaymentProviderService(IEnumerable<PaymentProviderEntity> providers)
        {
            _providers = providers;
        }

        public Task<PaymentProviderEntity?> FindAsync(Guid id)
        {
            return Task.FromResult(_providers.FirstOrDefault(x => x.Id == id));
        }
    }
}

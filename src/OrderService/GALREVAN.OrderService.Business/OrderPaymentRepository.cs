/*
 * Reads, untracked, the payments of one application whose transaction id is in a given set.
 */
using GALREVAN.OrderService.DB;
using GALREVAN.OrderService.Entities;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.OrderService.Business
{
    public interface IOrderPaymentRepository
    {
        Task<List<BaseOrderFormPaymentEntity>> GetByTransactionIdsAsync(Guid applicationId, IEnumerable<string> transactionIds);
    }

    public class OrderPaymentRepository : IOrderPaymentRepository
    {
        private readonly OrderServiceDbContext _dataContext;

        public OrderPaymentRepository(OrderServiceDbContext dataContext)
        {
            _dataContext = dataContext;
        }

        public async Task<List<BaseOrderFormPaymentEntity>> GetByTransactionIdsAsync(Guid applicationId, IEnumerable<string> transactionIds)
        {
            // Contains becomes an SQL IN list: a payment with a null TransactionId never matches,
            // duplicate ids are harmless, and an empty set gives an empty list; the ! only
            // silences the nullable warning.
            return await _dataContext.OrderPayments.AsNoTracking().Where(x => x.ApplicationId == applicationId && transactionIds.Contains(x.TransactionId!)).ToListAsync();
        }
    }
}

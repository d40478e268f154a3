/*
 * Holds one order-form payment as stored in the OrderPayments set, keyed by PaymentId in the
 * context. The reconciliation finds payments by ApplicationId and TransactionId, and the metadata
 * list is stored as one JSON column.
 */
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.OrderService.Entities.Enums;

namespace GALREVAN.OrderService.Entities
{
    /// <summary>
    /// A payment of an order form; its metadata holds "MerchantCode" and "OrderNumber".
    /// </summary>
    public class BaseOrderFormPaymentEntity : IMetadataContentEntity
    {
        /// <summary>
        /// The key; a statement transaction matched to this payment takes this value as its Id.
        /// </summary>
        public Guid PaymentId { get; set; }

        public Guid ApplicationId { get; set; }

        public Guid PaymentMethodId { get; set; }

        /// <summary>
        /// A payment with no transaction id never matches a lookup by transaction ids.
        /// </summary>
        public string? TransactionId { get; set; }

        public string? Description { get; set; }

        public string? CustomerId { get; set; }

        public string? CustomerName { get; set; }

        public decimal? Amount { get; set; }

        public DateTime? SubmittedTime { get; set; }

        public PaymentStatusEnum StatusEnumObj { get; set; }

        public List<MetadataValue>? MetadataContentObjs { get; set; }
    }
}

/*
 * One transaction of a provider's statement, stored under its application and, once it has one,
 * its period; its metadata is stored as JSON.
 */
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.OrderService.Entities.Enums;

namespace GALREVAN.OrderService.Entities
{
    /// <summary>
    /// A transaction of a provider's statement, kept for the reconciliation of its period.
    /// </summary>
    public class OrderFormPaymentTransactionControlEntity : IMetadataContentEntity
    {
        /// <summary>
        /// SaveAsync inserts or updates by this id; a control matched to a payment takes the
        /// payment's PaymentId, and one without a payment gets a new Guid.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// SaveAsync overwrites this with the application it is given.
        /// </summary>
        public Guid ApplicationId { get; set; }

        /// <summary>
        /// A control with no period is never returned by GetAllByPeriodAsync.
        /// </summary>
        public Guid? PeriodId { get; set; }

        public string? TransactionId { get; set; }

        public string? OrderNumber { get; set; }

        public string? CustomerId { get; set; }

        public string? CustomerName { get; set; }

        public string? Description { get; set; }

        public decimal? Amount { get; set; }

        public DateTime? SubmittedTime { get; set; }

        public PaymentStatusEnum StatusEnumObj { get; set; }

        public List<MetadataValue>? MetadataContentObjs { get; set; }
    }
}

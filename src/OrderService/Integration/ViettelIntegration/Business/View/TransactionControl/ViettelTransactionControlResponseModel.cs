/*
 * Carries one payment transaction's details, plus its linked transaction control entity and the
 * per-field automatic match results.
 */
using System;
using GALREVAN.OrderService.Entities;
using GALREVAN.OrderService.Entities.Enums;

namespace GALREVAN.OrderService.ViettelIntegration.Business
{
    public class ViettelTransactionControlResponseModel
    {
        public Guid PaymentId { get; set; }

        public string? TransactionId { get; set; }

        public string? Description { get; set; }

        public string? MerchantCode { get; set; }

        public string? CustomerId { get; set; }
        
        public string? CustomerName { get; set; }

        public string? OrderNumber { get; set; }

        public decimal? Amount { get; set; }

        public DateTime? SubmittedTime { get; set; }

        public PaymentStatusEnum? StatusEnumObj { get; set; }

        /// <summary>
        /// Nullable, so readers must handle a payment with no control entity attached.
        /// </summary>
        public OrderFormPaymentTransactionControlEntity? TransactionControl { get; set; }

        public ViettelTransactionControlAutoCheckMatchResult? AutoCheckMatchResult { get; set; }

        /// <summary>
        /// Set independently of AutoCheckMatchResult; nothing here derives it from those flags, so
        /// whoever fills both must keep them consistent.
        /// </summary>
        public bool AutoCheckMatchAll { get; set; }
    }
}

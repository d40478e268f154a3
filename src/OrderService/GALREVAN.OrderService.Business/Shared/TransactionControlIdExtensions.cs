using GALREVAN.OrderService.Entities;

namespace GALREVAN.OrderService.Business.Shared
{
    public static class TransactionControlIdExtensions
    {
        /// <summary>
        /// The control of a payment takes the payment's id.
        /// </summary>
        public static Guid GetTransactionControlId(this BaseOrderFormPaymentEntity payment)
        {
            return payment.PaymentId;
        }

        /// <summary>
        /// A control with no payment gets an id of its own.
        /// </summary>
        public static Guid GetTransactionControlId(this OrderFormPaymentTransactionControlEntity transactionControl)
        {
            return Guid.NewGuid();
        }
    }
}

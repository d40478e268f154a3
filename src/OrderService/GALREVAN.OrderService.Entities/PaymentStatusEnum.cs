namespace GALREVAN.OrderService.Entities.Enums
{
    /// <summary>
    /// The steps of a payment, in order: the reconciliation compares them with &lt; and &gt;=.
    /// </summary>
    public enum PaymentStatusEnum
    {
        None,
        Ready,
        Success,
        SystemNoted,
        Confirmed
    }
}

/*
 * A named reconciliation period of one application, from FromDate to ToDate; its Id names its
 * files under the web root.
 */
namespace GALREVAN.OrderService.Entities
{
    public class TransactionControlPeriodEntity
    {
        public Guid Id { get; set; }

        public Guid ApplicationId { get; set; }

        public string Name { get; set; } = "";

        public DateTime FromDate { get; set; }

        public DateTime ToDate { get; set; }
    }
}

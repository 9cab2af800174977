namespace EVBERO.CommissionEngine.Common.DataContract
{
    // Records of the order, payment and upgrade history systems. Every property is sent to the
    // calculation service as one dictionary entry.
    public class OrderHistoryDto
    {
        public string OrderId { get; set; }
        public string CreatedBy { get; set; }
        public double PlanPrice { get; set; }
    }

    public class PaymentHistoryDto
    {
        public string PaymentId { get; set; }
        public string UserId { get; set; }
        public double Total { get; set; }
    }

    public class UpgradeHistoryDto
    {
        public string UpgradeId { get; set; }
        public string UpgradeBy { get; set; }
        public double NewPrice { get; set; }
    }
}

namespace EVBERO.CommissionEngine.Core.Domain
{
    public class CommissionCycle
    {
        public long ID { get; set; }
        public string Name { get; set; }
        public string ChannelMemberType { get; set; }
        public string ChannelMemberSalesType { get; set; }
        public DateTime? RunDateTime { get; set; }
        public int Count { get; set; }
        public double Total { get; set; }
        public double Vat { get; set; }
        public double ChildVat { get; set; }
    }

    // A row of the CycleTransaction_Status view.
    public class CycleTransactionStatus
    {
        public long ID { get; set; }
        public long StatusID { get; set; }
    }

    // A row of the GetInstantCommissionPivotReport function: the columns of the report item.
    public class GetInstantCommissionPivotReportResult : BackendAPIs.DataContract.InstantCommissionDetails
    {
    }

    // A row of the GetDealerCommissionData function: the columns of the summary, with the run date.
    public class GetDealerCommissionDataResult : BackendAPIs.DataContract.CommissionSummary
    {
        public DateTime? RunDateTime { get; set; }
    }

    public static class Enums
    {
        public enum PaymentMethodTypeEnum { BankAccount, Wallet }
    }
}

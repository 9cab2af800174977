/*
 * Plain data contracts for the report, payout, points and instant-commission calls of the
 * commission service. Each class is only a property bag with no logic. Nested lists and
 * ElementAmounts dictionaries carry per-element and per-record detail inside one row. Most amounts
 * are doubles. Some payout amounts, and every date in the weekly and earnings rows, are strings,
 * so the code that fills a row sets their format. Collections without an initializer stay null
 * until assigned, while the instant-commission types create theirs empty.
 */
namespace EVBERO.CommissionEngine.BackendAPIs.DataContract
{
    /// <summary>
    /// Row type of GetDealerGeneralReport: per-element detail in ElementAmounts plus
    /// TotalCommission, then six week slots, each holding a start date as text and a commission
    /// total.
    /// </summary>
    public class DealerGeneralReportItem
    {
        public string DealerCode { get; set; }
        public string Channel { get; set; }
        public Dictionary<string, EvaluatedElementDetails> ElementAmounts { get; set; }
        public double TotalCommission { get; set; }
        // Read by CommissionServies.EarningsByDealer only.
        public string CurrentWeekStartDate { get; set; }
        public string LastWeekStartDate { get; set; }
        public string LastTwoWeekStartDate { get; set; }
        public string LastThreeWeekStartDate { get; set; }
        public string LastFourWeekStartDate { get; set; }
        public string EarliestWeekStartDate { get; set; }
        /// <summary>
        /// Each total matches the start-date property above with the same prefix, from CurrentWeek
        /// back to EarliestWeek; nothing here ties the six pairs together, so the code that fills
        /// them must keep them aligned.
        /// </summary>
        public double CurrentWeekCommissionTotal { get; set; }
        public double LastWeekCommissionTotal { get; set; }
        public double LastTwoWeekCommissionTotal { get; set; }
        public double LastThreeWeekCommissionTotal { get; set; }
        public double LastFourWeekCommissionTotal { get; set; }
        public double EarliestWeekCommissionTotal { get; set; }
    }

    /// <summary>
    /// Row type of GetDealerEarningsReport. Dates are strings, so the code that fills them sets
    /// their format; Total, VAT, ChildVat and SchemaVat are separate doubles with no relation
    /// enforced here.
    /// </summary>
    public class DealerEarningsReportItem
    {
        public string MerchantCode { get; set; }
        public string MerchantName { get; set; }
        public string ApplicableFrom { get; set; }
        public string ApplicableTo { get; set; }
        public string AccountName { get; set; }
        public string AccounReference { get; set; }
        public string AccountNumber { get; set; }
        public string Date { get; set; }
        public int NOfRecords { get; set; }
        public double Total { get; set; }
        public double VAT { get; set; }
        public double ChildVat { get; set; }
        public double SchemaVat { get; set; }
        // Read by CommissionServies.EarningsByDealer only.
        public string DealerCode { get; set; }
        public string Channel { get; set; }
        /// <summary>
        /// Three monthly totals stored as given; none is computed here from Total or from the
        /// others.
        /// </summary>
        public double LastMonthTotalCommission { get; set; }
        public double PreviousMonthTotalCommission { get; set; }
        public double PrePreviousMonthTotalCommission { get; set; }
    }

    /// <summary>
    /// One element line inside the SIMType or BonusBuckets lists of DealerRevenueShareReportItem;
    /// it has the same Amount, ElementName, Volume and Order as EvaluatedElementDetails, without
    /// PayoutDate.
    /// </summary>
    public class RevenueShare
    {
        public double Amount { get; set; }
        public string ElementName { get; set; }
        public int Volume { get; set; }
        public int Order { get; set; }
    }

    public class DealerRevenueShareReportItem
    {
        public string DealerCode { get; set; }
        public string DealerName { get; set; }
        // Holds the numeric channel-member id until GetDealerRevenueShareReport puts the name in.
        public string Channel { get; set; }
        /// <summary>
        /// SIMType and BonusBuckets have no initializer, so they are null on a new row until
        /// assigned; the three totals below are stored values, not sums worked out from these
        /// lists.
        /// </summary>
        public List<RevenueShare> SIMType { get; set; }
        public List<RevenueShare> BonusBuckets { get; set; }
        public double TotalSIMCommission { get; set; }
        public double TotalBucketsCommission { get; set; }
        public double TotalRevenueShareCommission { get; set; }
        // Read by CommissionServies.SchemasAndEvaluations and .RevenueShareAndFailedPayouts only.
        public long EvaluationTransactionID { get; set; }
        public string DistributorCode { get; set; }
        public string DistributorLegacyCode { get; set; }
        public string DistributorName { get; set; }
        public string DealerLegacyCode { get; set; }
        public string Area { get; set; }
        public int EcomSubmissionsCount { get; set; }
        public int EcomDeliveryCount { get; set; }
        public int EcomFulfilmentCount { get; set; }
        public int EcomAssistanceSubmissionsCount { get; set; }
        public int EcomNamingCheckCount { get; set; }
        public int PosItemsValueIssued { get; set; }
        public int PosItemsValueCollected { get; set; }
        public int PosOldItemsValueIssued { get; set; }
        public int PosOldItemsValueCollected { get; set; }
        public int PosVehiclesCollected { get; set; }
        public int GrnDsrt { get; set; }
        public double GrnCeiling { get; set; }
        public double ExActualSpend { get; set; }
        public double ExReturn { get; set; }
        public double ExTotalSpend { get; set; }
        public double ExPercentage { get; set; }
        /// <summary>
        /// These three are nullable, unlike the other amounts, so a missing figure stays null
        /// instead of reading as 0.
        /// </summary>
        public double? RevShareEarningGross { get; set; }
        public double? RevShareEarningNet { get; set; }
        public double? Returns { get; set; }
        public int CustomerBase { get; set; }
        public double CumulativeRecharges { get; set; }
        public double TotalCommission { get; set; }
        public Dictionary<string, EvaluatedElementDetails> ElementAmounts { get; set; }
    }

    /// <summary>
    /// One redemption entry: GetRequestedToRedeemPointsList returns these and SubmitPointRedemption
    /// takes a list of them, so a listed entry can be passed back as it is.
    /// </summary>
    public class RedeemRequest
    {
        public long ID { get; set; }
        public string DealerCode { get; set; }
        public int Quantity { get; set; }
    }

    /// <summary>
    /// Returned by GetPointsInfo for one dealer code; the available, redeemed, reserved and total
    /// figures are independent doubles, and no sum is checked here.
    /// </summary>
    public class PointsInfo
    {
        public long PointID { get; set; }
        public long TierId { get; set; }
        public double AvailablePoints { get; set; }
        public double RedeemedPoints { get; set; }
        public double ReservedPoints { get; set; }
        public double TotalPoint { get; set; }
        public object ExtensionData { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Row type of GetFailedPayoutCommissions. PayoutTransactionID is the value
    /// ResubmitPayoutCommission takes; Amount and GrossAmount are text, so they can't be added up
    /// without parsing.
    /// </summary>
    public class FailedPayoutCommissionReport
    {
        public long PayoutTransactionID { get; set; }
        public string Amount { get; set; }
        public string GrossAmount { get; set; }
        public string Cycle { get; set; }
        public string Schema { get; set; }
        public DateTime CycleDate { get; set; }
        public string Dealer { get; set; }
        public string Reason { get; set; }
        public string ReasonDetails { get; set; }
        public string DistributionChannel { get; set; }
        public string PaidAs { get; set; }
        public DateTime? PaymentDate { get; set; }
    }

    /// <summary>
    /// Row type of GetPayoutCommissions: the failed-payout row without the ID and reason fields,
    /// with a Status text in their place; PaymentDate stays null when no payment date is set.
    /// </summary>
    public class PayoutCommissionReport
    {
        public string Amount { get; set; }
        public string GrossAmount { get; set; }
        public string Cycle { get; set; }
        public string Schema { get; set; }
        public DateTime CycleDate { get; set; }
        public string Dealer { get; set; }
        public string Status { get; set; }
        public string DistributionChannel { get; set; }
        public string PaidAs { get; set; }
        public DateTime? PaymentDate { get; set; }
    }

    /// <summary>
    /// Row type of GetTotalPayoutCommissions: a Total paired with a status, given as both text and
    /// number, and a dealer.
    /// </summary>
    public class TotalPayoutCommissions
    {
        public double Total { get; set; }
        public string Status { get; set; }
        public int StatusId { get; set; }
        public string Dealer { get; set; }
    }

    public class DealerDailyReportItem
    {
        public string DealerCode { get; set; }
        public string Distributor { get; set; }
        public double TotalRedeemedPoints { get; set; }
        public double TotalEarnedPoints { get; set; }
    }

    /// <summary>
    /// Row type of GetInstantCommissionReport; both dates are nullable, and Payload is carried as
    /// one string.
    /// </summary>
    public class InstantCommissionDetails
    {
        public DateTime? CycleDate { get; set; }
        public DateTime? ActivationDate { get; set; }
        public string Dealer { get; set; }
        public string IMSI { get; set; }
        public string PaymentStatus { get; set; }
        public string Payload { get; set; }
        public double Guaranteed { get; set; }
        public double TargetExceeded { get; set; }
    }

    /// <summary>
    /// Row type of GetCommissionSummaryReport; TotalCustomerBase is a stored field, not derived
    /// from the prepaid and postpaid counts, and CycleDate is text.
    /// </summary>
    public class CommissionSummary
    {
        public string DealerCode { get; set; }
        public string CycleDate { get; set; }
        public int PrepaidCustomerBase { get; set; }
        public int PostpaidCustomerBase { get; set; }
        public int TotalCustomerBase { get; set; }
        public int PrepaidTarget { get; set; }
        public int PostpaidTarget { get; set; }
        public double CalculatedAmount { get; set; }
        public double PayoutAmount { get; set; }
    }

    public class RealTimeCalculationResult
    {
    }

    /// <summary>
    /// Returned by GetChannelMemberPerformanc; AchievedPercentage is stored beside
    /// NumberAchievement and NumberTargets and is not computed from them here.
    /// </summary>
    public class ChannelMemberPerformanc
    {
        public string Message { get; set; }
        public double AchievedPercentage { get; set; }
        public double EarnedCommission { get; set; }
        public int NumberAchievement { get; set; }
        public int NumberTargets { get; set; }
    }

    /// <summary>
    /// Returned as a list by GetCommissionReport. The three lists have no initializer and stay null
    /// until assigned, so readers must check them before iterating.
    /// </summary>
    public class CommissionReport
    {
        public string Message { get; set; }
        public string ChannelMemberCode { get; set; }
        public double TotalCommission { get; set; }
        public double DueAmount { get; set; }
        public double PayOutAmount { get; set; }
        public List<ListCommissionReport> Commissions { get; set; }
        public int NumberConnected { get; set; }
        public int NumberPending { get; set; }
        public int NumberReject { get; set; }
        public List<PayOutListReport> PayOutList { get; set; }
        public List<TargetAchievementReport> TargetAchievement { get; set; }
    }

    /// <summary>
    /// One commission line of CommissionReport.Commissions, with its cycle, cycle transaction and
    /// status code held as longs.
    /// </summary>
    public class ListCommissionReport
    {
        public long Id { get; set; }
        public long CycleId { get; set; }
        public long CycleTransactionId { get; set; }
        public long StatusCode { get; set; }
        public DateTime Date { get; set; }
        public string Activity { get; set; }
        public string PlanName { get; set; }
        public string ChannelMemberCode { get; set; }
        public string DataId { get; set; }
        public double BillAmount { get; set; }
        public double EarnedCommission { get; set; }
        public double PlanPrice { get; set; }
        public int NumberActivity { get; set; }
    }

    public class PayOutListReport
    {
        public string Date { get; set; }
        public double Amount { get; set; }
    }

    public class TargetAchievementReport
    {
        public int Achievement { get; set; }
        public int Target { get; set; }
        public string Date { get; set; }
    }

    /// <summary>
    /// Item returned by ProcessDealersCommissions and ProcessInstantCommission; Orders is created
    /// with the object, so it is never null unless someone assigns null.
    /// </summary>
    public class DealerInstantCommissionDetails
    {
        public string ChannelCode { get; set; }
        public bool IsSuccess { get; set; }
        public InstantCommissionOrders Orders { get; set; } = new InstantCommissionOrders();
    }

    /// <summary>
    /// Three lists whose names match the three InstantCommissionTypeEnum values; each starts empty,
    /// so adding to a fresh instance needs no null check.
    /// </summary>
    public class InstantCommissionOrders
    {
        public List<CalculationDetails> UpgradeHistories { get; set; } = new List<CalculationDetails>();
        public List<CalculationDetails> PaymentHistories { get; set; } = new List<CalculationDetails>();
        public List<CalculationDetails> OrderHistories { get; set; } = new List<CalculationDetails>();
    }

    /// <summary>
    /// Details of one calculated record: Messages and evaluationResult start as empty lists, while
    /// orderData has no initializer and is null until the record's fields are put in.
    /// </summary>
    public class CalculationDetails
    {
        public List<string> Messages { get; set; } = new List<string>();
        public Dictionary<string, string> orderData { get; set; }
        public List<Core.Domain.EvaluationResult> evaluationResult { get; set; } = new List<Core.Domain.EvaluationResult>();
    }
}

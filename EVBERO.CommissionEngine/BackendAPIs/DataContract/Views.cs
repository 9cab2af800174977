/*
 * View models returned by the service's list, lookup and summary calls: cycles, schemas,
 * summaries, SIM packs, dealer data, lookups and earnings. ResponseResult is the success flag and
 * message that the approve, reject, suspend, resubmit and point-request calls return. Several
 * amounts and totals are strings while VAT figures are doubles, so the code that fills the views
 * sets their format. EvaluatedElementDetails is the per-element value shared by the dictionaries
 * in CommissionSIMPack and in the report rows.
 */
namespace EVBERO.CommissionEngine.BackendAPIs.DataContract
{
    /// <summary>
    /// IsSuccess is false on a new instance and ErrorMessage is null, so a result counts as a
    /// success only once IsSuccess is set to true.
    /// </summary>
    public class ResponseResult
    {
        public bool IsSuccess { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Returned by GetCommissionCycles and GetPendingCommissionCycles. ExecutionDate is a TimeSpan,
    /// not a DateTime, and CommissionCycleTotal is text.
    /// </summary>
    public class CommissionCycleView
    {
        public long CommissionCycleId { get; set; }
        public string Name { get; set; }
        public string CommissionCycleTotal { get; set; }
        public string Status { get; set; }
        public DateTime LastExecutionDate { get; set; }
        public TimeSpan ExecutionDate { get; set; }
        public int NumberOfSchemata { get; set; }
        public string ChannelMemberType { get; set; }
        public string ChannelMemberSalesType { get; set; }
        public double Vat { get; set; }
        public double ChildVat { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? CreationDate { get; set; }
        public DateTime? UpdatedOn { get; set; }
    }

    /// <summary>
    /// Row type of GetCommissionSummary; Target, Achievements and the total amount are text, and
    /// SumaryElements is null until assigned.
    /// </summary>
    public class CommissionSumary
    {
        public string CommissionDataID { get; set; }
        public string Code { get; set; }
        public string Distributor { get; set; }
        public string Target { get; set; }
        public string Achievements { get; set; }
        public string Status { get; set; }
        public string TotalCommissionAmount { get; set; }
        public List<SumaryElementDetails> SumaryElements { get; set; }
        public double Vat { get; set; }
        public double ChildVat { get; set; }
    }

    public class SumaryElementDetails
    {
        public string Id { get; set; }
        public string Amount { get; set; }
        public string Name { get; set; }
        public double Vat { get; set; }
        public double ChildVat { get; set; }
    }

    public class GroupingDealers
    {
        public string Dealer { get; set; }
        public long CommissionDataID { get; set; }
        public long ElementID { get; set; }
        public long Status { get; set; }
        public double Amount { get; set; }
    }

    /// <summary>
    /// Returned by the two summary column calls; Name is an array of strings and stays null until
    /// set.
    /// </summary>
    public class ElementView
    {
        public string[] Name { get; set; }
    }

    /// <summary>
    /// Returned by GetCommissionData and GetCommissionSimsPack; ElementAmounts is null until
    /// assigned.
    /// </summary>
    public class CommissionSIMPack
    {
        public DateTime? ActivationDate { get; set; }
        public string ActivationDealerCode { get; set; }
        public string DistributedBy { get; set; }
        public string PrimaryImsi { get; set; }
        public string MSISDN { get; set; }
        public string DistributionChannel { get; set; }
        public string SalesChannel { get; set; }
        public Dictionary<string, EvaluatedElementDetails> ElementAmounts { get; set; }
    }

    /// <summary>
    /// Value type of the ElementAmounts dictionaries in CommissionSIMPack, DealerGeneralReportItem
    /// and DealerRevenueShareReportItem; PayoutDate is nullable.
    /// </summary>
    public class EvaluatedElementDetails
    {
        public double Amount { get; set; }
        public string ElementName { get; set; }
        public int Volume { get; set; }
        public DateTime? PayoutDate { get; set; }
        public int Order { get; set; }
    }

    public class SchemaView
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string ChannelMemberSalesType { get; set; }
        public string ChannelMemberType { get; set; }
    }

    /// <summary>
    /// Returned by GetDealerCommissionDetails; AverageRecharges is stored, not derived from
    /// TotalRecharges and CustomerBaseCount.
    /// </summary>
    public class CommissionDealerData
    {
        public string DealerCode { get; set; }
        public int CustomerBaseCount { get; set; }
        public double TotalRecharges { get; set; }
        public double AverageRecharges { get; set; }
    }

    /// <summary>
    /// Id and name pair returned by GetRequesterClasses, GetRegions and GetAreas.
    /// </summary>
    public class LookupView
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Returned by GetRequesterDetails; the distributor, region and segment ids are nullable, so a
    /// dealer without one keeps null.
    /// </summary>
    public class DealerView
    {
        public long ID { get; set; }
        public long? DistributorID { get; set; }
        public long? RegionID { get; set; }
        public long? SegmentID { get; set; }
        public string Area { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Returned by GetCommissionEarningsDetails; it carries both the names and the ids of the
    /// schema and the cycle.
    /// </summary>
    public class DealerEarningDetails
    {
        public string DealerCode { get; set; }
        public string Schema { get; set; }
        public string Cycle { get; set; }
        public long SchemaID { get; set; }
        public long CycleID { get; set; }
        public double MonthlyEarnings { get; set; }
        public double CommissionAmount { get; set; }
    }

    /// <summary>
    /// Returned by GetCycleTransactionsSchemas. SchemaId and the transaction id are nullable; Total
    /// is text while Vat and ChildVat are doubles.
    /// </summary>
    public class CommissionSchemaView
    {
        public long? SchemaId { get; set; }
        public string Status { get; set; }
        public long? CommissionCycleTransactionId { get; set; }
        public string Name { get; set; }
        public string Total { get; set; }
        public string BasedOn { get; set; }
        public int NumberOfMerchants { get; set; }
        public int PaymentMethod { get; set; }
        public DateTime? ApplicableFrom { get; set; }
        public DateTime? ApplicableTo { get; set; }
        public double Vat { get; set; }
        public double ChildVat { get; set; }
        // Read by CommissionServies.SchemasAndEvaluations only.
        public long CycleTransactionSchemaID { get; set; }
        public string SchemaName { get; set; }
        public string SchemaStatus { get; set; }
        public string Requester { get; set; }
        public string Region { get; set; }
        public string City { get; set; }
        public string StructureType { get; set; }
        public string Transfer { get; set; }
        public string Platform { get; set; }
        public string UserName { get; set; }
        public string Result { get; set; }
        public int ApprovalStep { get; set; }
        public int ApprovalStatusId { get; set; }
        public int ApprovedStatus { get; set; }
        public DateTime? PeriodStartDate { get; set; }
        public DateTime? PeriodEndDate { get; set; }
        public double? Amount { get; set; }
        public double AmountSum { get; set; }
    }

    // A row of the CycleTransaction_Schema_Status view.
    public class CycleTransactionSchemaStatus
    {
        public long CycleTransactionSchemaID { get; set; }
        /// <summary>
        /// Separate from SchemaID below: the two differ only in letter case, both are nullable, and
        /// each is set on its own.
        /// </summary>
        public long? SchemaId { get; set; }
        public long StatusID { get; set; }
        // Read by CommissionServies.SchemasAndEvaluations only.
        public long ID { get; set; }
        public long? SchemaID { get; set; }
        public long? CycleTransactionID { get; set; }
        public List<long> ExecuteOnlyIDs { get; set; }
    }
}

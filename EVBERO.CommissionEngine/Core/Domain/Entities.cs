/*
 * Entity classes of the commission database, mapped through CommissionContext, which Program sets
 * up with Npgsql and lazy-loading proxies. A CycleTransaction belongs to a Cycle and holds its
 * EvaluationResults and CycleTransactionSchemas. A Schema points to a cycle and a
 * CalculationSpecification and holds its Elements. Each EvaluationResult ties a schema element to
 * a MasterDatum, the source record that wraps an activation, order, payment, upgrade or earning
 * record. PayoutTransaction points back to a cycle transaction, and Log rows hold plain ids;
 * properties marked NotMapped are not columns and carry only values set in memory.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace EVBERO.CommissionEngine.Core.Domain
{
    // The commission tables. Navigations are virtual so that they load when first read.
    public class EvaluationResult
    {
        public long ID { get; set; }
        public long CycleTransactionID { get; set; }
        /// <summary>
        /// EF pairs this navigation with CycleTransactionID by name; the lazy-loading proxies that
        /// Program turns on need navigations to be virtual, and making one non-virtual makes model
        /// building fail.
        /// </summary>
        public virtual CycleTransaction CycleTransaction { get; set; }
        /// <summary>
        /// Nullable, so an evaluation result can exist with no schema, and Schema then stays null.
        /// </summary>
        public long? SchemaID { get; set; }
        public virtual Schema Schema { get; set; }
        public long ElementID { get; set; }
        public virtual Element Element { get; set; }
        public long MasterDatumID { get; set; }
        public virtual MasterDatum MasterDatum { get; set; }
        public long StatusID { get; set; }
        public string Dealer { get; set; }
        public double Amount { get; set; }
        public double OldAmount { get; set; }
        public double Commission { get; set; }
        public DateTime CreationDate { get; set; }
        public DateTime? UpdateDate { get; set; }
        public string UpdatedBy { get; set; }
        public string ChannelMemberType { get; set; }
        public string ChannelMemberSalesType { get; set; }
        /// <summary>
        /// These three start as new instances, so their members can be read on a fresh
        /// EvaluationResult without a null check.
        /// </summary>
        public virtual EvaluationCycleTransaction CommissionCycleTransaction { get; set; } = new EvaluationCycleTransaction();
        public virtual SchemaVersion SchemaVersion { get; set; } = new SchemaVersion();
        public virtual BankAccount BankAccount { get; set; } = new BankAccount();
    }

    // Columns of an evaluation result: how its cycle transaction is paid.
    public class EvaluationCycleTransaction
    {
        /// <summary>
        /// Also starts as a new instance, so PayDateFrom and PayDateTo can be read through two
        /// levels on a new result without a null check.
        /// </summary>
        public virtual CommissionCycleTransaction CommissionCycleTransaction { get; set; } = new CommissionCycleTransaction();
        public int AlternativePayment { get; set; }
    }

    public class CommissionCycleTransaction
    {
        public DateTime? PayDateFrom { get; set; }
        public DateTime? PayDateTo { get; set; }
    }

    // Columns of an evaluation result: the schema version it was calculated with.
    public class SchemaVersion
    {
        public DateTime ApplicableFrom { get; set; }
        public DateTime ApplicableTo { get; set; }
        public double Vat { get; set; }
    }

    // Columns of an evaluation result: the account it is paid to.
    public class BankAccount
    {
        public string AccountName { get; set; }
        public string Reference { get; set; }
    }

    public class CycleTransaction
    {
        public long ID { get; set; }
        public long CycleID { get; set; }
        public virtual Cycle Cycle { get; set; }
        public DateTime? RunDateTime { get; set; }
        /// <summary>
        /// Both collections start empty, so results and schema links can be added to a new
        /// transaction before it is saved.
        /// </summary>
        public virtual ICollection<EvaluationResult> EvaluationResults { get; set; } = new List<EvaluationResult>();
        public virtual ICollection<CycleTransactionSchema> CycleTransactionSchemas { get; set; } = new List<CycleTransactionSchema>();
    }

    public class Cycle
    {
        public long ID { get; set; }
        public string Name { get; set; }
        public string ChannelMemberSalesType { get; set; }
        public string ChannelMemberType { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? CreationDate { get; set; }
        public DateTime? UpdatedDate { get; set; }
    }

    public class CycleTransactionSchema
    {
        public long ID { get; set; }
        public long? CycleTransactionID { get; set; }
        public long? SchemaID { get; set; }
        public virtual Schema Schema { get; set; }
        public double Total { get; set; }
        public DateTime? CreatedAt { get; set; }
        /// <summary>
        /// Not columns: these run times are set in memory and are lost when the row is saved and
        /// read back.
        /// </summary>
        [NotMapped] public DateTime? RunStartDateTime { get; set; }
        [NotMapped] public DateTime? RunEndDateTime { get; set; }
    }

    public class Schema
    {
        public long ID { get; set; }
        public string Name { get; set; }
        public string Query { get; set; }
        public string CommissionMeritedClassId { get; set; }
        public int? PaymentMethod { get; set; }
        public DateTime? ApplicableFrom { get; set; }
        public DateTime? ApplicableTo { get; set; }
        /// <summary>
        /// CycleID and CalculationSpecificationID are nullable, so a schema may belong to no cycle
        /// and have no specification.
        /// </summary>
        public long? CycleID { get; set; }
        public virtual Cycle Cycle { get; set; }
        public long? CalculationSpecificationID { get; set; }
        public virtual CalculationSpecification CalculationSpecification { get; set; }
        public virtual ICollection<Element> Elements { get; set; } = new List<Element>();
        public virtual ICollection<EvaluationResult> EvaluationResults { get; set; } = new List<EvaluationResult>();
        // Read by CommissionServies.SchemasAndEvaluations only.
        [NotMapped] public CommissionEngineEnums.SchemaStatus Status { get; set; }
        [NotMapped] public int ApprovalStep { get; set; }
        [NotMapped] public long? SchemaID { get; set; }
        [NotMapped] public string SchemaName { get; set; }
        [NotMapped] public string Requester { get; set; }
        [NotMapped] public ApprovalStatus ApprovalStatus { get; set; }
    }

    public class CalculationSpecification
    {
        public long ID { get; set; }
        public string SchemaHandlerType { get; set; }
    }

    public class Element
    {
        public long ID { get; set; }
        /// <summary>
        /// EF's naming convention links this to Schema.Elements, because the principal type is
        /// Schema and the property is SchemaId.
        /// </summary>
        public long SchemaId { get; set; }
        public string Name { get; set; }
        public string ForeignName { get; set; }
        public int Ordinal { get; set; }
        public bool IsHidden { get; set; }
        public DateTime? ModifiedAt { get; set; }
        public string Code { get; set; }
        public bool? Reward { get; set; }
        // Read by CommissionServies.SchemasAndEvaluations and .RevenueShareAndFailedPayouts only.
        [NotMapped] public ElementResult Result { get; set; }
        // Twin of SchemaId in another case: kept out of JSON, whose names ignore case.
        [NotMapped, JsonIgnore] public long? SchemaID { get; set; }
    }

    /// <summary>
    /// Plain holder reached through the NotMapped Element.Result; both amounts are nullable, so an
    /// element without a result keeps null rather than 0.
    /// </summary>
    public class ElementResult
    {
        public double? GrossAmount { get; set; }
        public double? Amount { get; set; }
    }

    public static class ElementsCodes
    {
        public const string G = "G";
        public const string R = "R";
    }

    // One activation, order, payment or upgrade record that results were calculated from.
    public class MasterDatum
    {
        public long ID { get; set; }
        public string Name { get; set; }
        public virtual Activation Activation { get; set; }
        public virtual EarningCommissionData EarningCommissionData { get; set; }
        public virtual OrderHistory OrderHistory { get; set; }
        public virtual UpgradeHistory UpgradeHistory { get; set; }
        public virtual PaymentHistory PaymentHistory { get; set; }
        public virtual ICollection<EvaluationResult> EvaluationResults { get; set; } = new List<EvaluationResult>();
        public virtual ICollection<DealerCommissionDatum> DealerCommissionData { get; set; } = new List<DealerCommissionDatum>();
    }

    public class Activation
    {
        public long ID { get; set; }
        public DateTime? ActivationDate { get; set; }
        public string ActivatedBy { get; set; }
        public int ActivatedByClassID { get; set; }
        public string SoldTo { get; set; }
        public int SoldToClassID { get; set; }
        public string IMSI { get; set; }
        public string MSISDN { get; set; }
    }

    public class EarningCommissionData
    {
        public long ID { get; set; }
        public long SchemaId { get; set; }
        public virtual Schema Schema { get; set; }
        /// <summary>
        /// decimal, while the amounts on EvaluationResult are double; C# has no implicit conversion
        /// between the two, so mixing them needs a cast.
        /// </summary>
        public decimal Amount { get; set; }
    }

    public class OrderHistory
    {
        public long ID { get; set; }
        public string OrderId { get; set; }
        public string Plan { get; set; }
        public double PlanPrice { get; set; }
    }

    public class UpgradeHistory
    {
        public long ID { get; set; }
        public string UpgradeId { get; set; }
        public string NewPlan { get; set; }
        public double NewPrice { get; set; }
    }

    public class PaymentHistory
    {
        public long ID { get; set; }
        public string PaymentId { get; set; }
        public double Total { get; set; }
    }

    public class DealerCommissionDatum
    {
        public long ID { get; set; }
        public long MasterDatumID { get; set; }
        public virtual MasterDatum MasterDatum { get; set; }
        /// <summary>
        /// No navigation goes with this id, so EF stores it as a plain column unless the model
        /// configuration relates it.
        /// </summary>
        public long CommissionTransactionId { get; set; }
        public long SchemaId { get; set; }
        public string DealerCode { get; set; }
        public int CustomerBase { get; set; }
        public int PrepaidTarget { get; set; }
        public int PostpaidTarget { get; set; }
        /// <summary>
        /// TotalRecharges is decimal, but AverageRecharges and CommissionDealerData.TotalRecharges
        /// are double, so copying into that view needs an explicit cast.
        /// </summary>
        public decimal TotalRecharges { get; set; }
        public double AverageRecharges { get; set; }
        // Read by CommissionServies.RevenueShareAndFailedPayouts only.
        [NotMapped] public string RecordNumber { get; set; }
        [NotMapped] public string ParentR { get; set; }
        [NotMapped] public string DealerName { get; set; }
        [NotMapped] public string Area { get; set; }
        [NotMapped] public string G { get; set; }
        [NotMapped] public string H { get; set; }
        [NotMapped] public string I { get; set; }
        [NotMapped] public string J { get; set; }
        [NotMapped] public string K { get; set; }
        [NotMapped] public string L { get; set; }
        [NotMapped] public string M { get; set; }
        [NotMapped] public string N { get; set; }
        [NotMapped] public string O { get; set; }
        [NotMapped] public string P { get; set; }
        [NotMapped] public string Q { get; set; }
        [NotMapped] public string R { get; set; }
        [NotMapped] public string S { get; set; }
    }

    /// <summary>
    /// Amount and GrossAmount are doubles here, whereas the payout report rows hold them as text,
    /// so filling those rows needs a conversion to string.
    /// </summary>
    public class PayoutTransaction
    {
        public long ID { get; set; }
        public string DealerCode { get; set; }
        public double Amount { get; set; }
        public double GrossAmount { get; set; }
        public long? SchemaID { get; set; }
        public int PaymentStatusId { get; set; }
        public string Payload { get; set; }
        public DateTime? LastUpdateDate { get; set; }
        /// <summary>
        /// EF ties this key to the CommissionTransaction navigation by name, even though that
        /// navigation is a CycleTransaction; it is nullable, so a payout may have no transaction.
        /// </summary>
        public long? CommissionTransactionID { get; set; }
        public virtual CycleTransaction CommissionTransaction { get; set; }
        // Read by CommissionServies.SchemasAndEvaluations only.
        [NotMapped] public DateTime? RunEndDateTime { get; set; }
        [NotMapped] public DateTime? ColAuditDate { get; set; }
        [NotMapped] public string WithholdReason { get; set; }
    }

    public class Log
    {
        public long ID { get; set; }
        public string Title { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// Both ids are non-nullable, so a log row saved without a transaction or schema stores 0
        /// for it.
        /// </summary>
        public long CycleTransactionID { get; set; }
        public long SchemaID { get; set; }
        public string Details { get; set; }
        public string UserName { get; set; }
        /// <summary>
        /// Non-nullable: a log saved without setting it stores DateTime.MinValue.
        /// </summary>
        public DateTime CreatedAt { get; set; }
    }
}

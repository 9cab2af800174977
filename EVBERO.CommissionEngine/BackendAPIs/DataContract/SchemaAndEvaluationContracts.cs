/*
 * Supporting shapes around the schema and evaluation code, spread over several namespaces. They
 * cover member-less types and small report rows, request and response bodies, the engine's own
 * exception, a null-or-empty extension and a mapper contract. They also cover the integration
 * interfaces and the dealer and location types those interfaces hand back. None of them holds
 * logic beyond a constructor assignment and one forwarding call.
 */
using EVBERO.CommissionEngine.Core.Domain;

namespace EVBERO.CommissionEngine.BackendAPIs.DataContract
{
    // Types read by CommissionServies.SchemasAndEvaluations only; no endpoint reaches that code.
    public class SchemaExecution { }
    public class GoldmineAccount { }
    public class CommissionSchemaReport { }
    public class EvaluationImportResult { }
    public class DealerReportItem { }
    public class Trial { }
    public class CustomerMovementElement { }
    public class ElementSchemeMovementDetail { }

    /// <summary>
    /// Id can be set only through the constructor and has no setter, so it stays fixed for the
    /// object's life; the two text fields remain settable.
    /// </summary>
    public class AccountTypeGroupView
    {
        public AccountTypeGroupView(long id) { Id = id; }
        public long Id { get; }
        public string AccountType { get; set; }
        public string GroupValue { get; set; }
    }

    public class AdvanceCommissionNotDeductedReportItem
    {
        public string DealerCode { get; set; }
        public string DealerName { get; set; }
        public string Reason { get; set; }
        public string Channel { get; set; }
        public string SchemaName { get; set; }
        public double Amount { get; set; }
        public DateTime? ColAuditDate { get; set; }
    }

    public class TrailsControl
    {
        public List<Trial> Trails { get; set; }
    }
}

namespace EVBERO.CommissionEngine.BackendAPIs.DataContract.Requests
{
    public class SchemeExecutionRequest
    {
        public long CycleTransactionId { get; set; }
        public long SchemaId { get; set; }
        public string DealerCode { get; set; }
    }

    public class EvaluationImportRequest { }

    /// <summary>
    /// Every filter is nullable, so a request body that leaves one out keeps it null.
    /// </summary>
    public class AdvanceCommissionNotDeductedReportRequest
    {
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public long? SchemaId { get; set; }
        public int? ChannelId { get; set; }
    }
}

namespace EVBERO.CommissionEngine.BackendAPIs.DataContract.Responses
{
    public class CycleTransactionSchemaResponse
    {
        public SchemaDefinition Schema { get; set; }
    }
}

namespace EVBERO.CommissionEngine.BackendAPIs.DataContract.Exceptions
{
    /// <summary>
    /// Only a message constructor exists, so an inner exception cannot be attached through this
    /// type.
    /// </summary>
    public class CommissionEngineException : Exception
    {
        public CommissionEngineException(string message) : base(message) { }
    }
}

namespace EVBERO.CommissionEngine.BackendAPIs.Servies.Utils
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Because this is an extension method, source.IsNullOrEmpty() compiles and runs even when
        /// source is null; the result comes from UtilitiesAPI.IsNullOrEmpty.
        /// </summary>
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> source)
        {
            return EVBERO.Utilities.UtilitiesAPI.IsNullOrEmpty(source);
        }
    }

    public interface IMapper
    {
        /// <summary>
        /// The caller picks the target type T; the source is taken as object, so the compiler
        /// checks no source type.
        /// </summary>
        T Map<T>(object source);
    }
}

namespace EVBERO.CommissionEngine.ExternalIntegrations.API
{
    public interface IAPIIntegration
    {
        DistributerDealers GetDistributerDealers(string dealerCode);
    }

    public class DistributerDealers { public string Distributer { get; set; } }
}

namespace EVBERO.CommissionEngine.ExternalIntegrations.OPPS
{
    /// <summary>
    /// GetAmbTbls returns an untyped object that GetDealersDistributerId takes back as ambTables,
    /// so the tables are fetched first and then passed into each dealer lookup; the dealer code is
    /// an int here.
    /// </summary>
    public interface IAMBManager
    {
        object GetAmbTbls();
        AmbDealer GetDealersDistributerId(object ambTables, int dealerCode);
        AmbClasses GetAMBClasses();
    }

    public interface ISchemaManager
    {
        Task<BuiltSchema> BuildSchemaFromDb(string schemaStructure);
    }

    /// <summary>
    /// Every field is nullable, so a dealer with no distributor, refilling window or location can
    /// still be returned.
    /// </summary>
    public class AmbDealer
    {
        public int? DistributerId { get; set; }
        public DateTime? MainDealerStartRefilling { get; set; }
        public DateTime? MainDealerEndRefilling { get; set; }
        public int? VLocationId { get; set; }
        public AmbLocationArea Vlocationarea { get; set; }
    }

    public class AmbLocationArea { public int? LocationCityID { get; set; } }
    public class AmbClasses { public AmbIndustry Industrey { get; set; } }

    public class AmbIndustry
    {
        public List<AmbState> State { get; set; }
        public List<AmbCity> City { get; set; }
    }

    public class AmbState { public int Id { get; set; } public string NameAr { get; set; } }
    public class AmbCity { public int Id { get; set; } public string Name { get; set; } }
}

/*
 * Declares persistence contracts and the data shapes they carry. IPersistenceContext gathers the
 * persistence objects, one property each, and small generic contracts for listing all rows,
 * fetching by a nullable id and querying any type are reused across them. The Models namespace
 * holds the records these contracts return, and a separate contract lists stocks-portal workers.
 */
using EVBERO.CommissionEngine.BackendAPIs.DataContract;
using EVBERO.CommissionEngine.Core.Domain;
using EVBERO.CommissionEngine.Core.Persistence.Interfaces.Models;

namespace EVBERO.CommissionEngine.Core.Persistence.Interfaces
{
    // The persistence objects that CommissionServies.SchemasAndEvaluations reads. No endpoint reaches
    // that code, so nothing implements them.
    public interface IPersistenceContext
    {
        ICycleTransactionSchemaPersistence cycleTransactionSchemaPersistence { get; }
        ICycleTransactionSchemaStatusPersistence cycleTransactionSchemaStatusPersistence { get; }
        /// <summary>
        /// Typed as the bare queryable contract, so callers pick the row type on each GetQueryable
        /// call.
        /// </summary>
        IQueryablePersistence SchemeExecutionPersistence { get; }
        ICeTransactionSchePersistence ceTransactionSchePersistence { get; }
        ISchemePersistence schemePersistence { get; }
        /// <summary>
        /// Emails are fetched one at a time by id, while settings, account types and channel
        /// dealers can only be listed.
        /// </summary>
        IByIdPersistence<EmailRecord> emailsPersistence { get; }
        IListPersistence<SettingRecord> settingPersistence { get; }
        IElementPersistence elementPersistence { get; }
        IListPersistence<AccountTypeGroupRecord> accountTypeGroupPersistence { get; }
        IListPersistence<AccountTypeRecord> accountTypePersistence { get; }
        IEvaluationPersistence evaluationPersistence { get; }
        IListPersistence<ChannelDealerRecord> gmeCustChannelPersistence { get; }
        IApiServicesPersistence apiServicesPersistence { get; }
        IByIdPersistence<SchemeRecord> schePersistence { get; }
        ISchemataResultPersistence schemataResultPersistence { get; }
        ITrialPersistence trialPersistence { get; }
        IDealerProcessingReportPersistence dealerProcessingReportPersistence { get; }
    }

    public interface IListPersistence<T> { Task<List<T>> GetAllAsync(); }
    public interface IByIdPersistence<T> { T GetByID(long? id); }
    /// <summary>
    /// The type parameter sits on the method, not the interface, so one object can serve queries
    /// for any entity type.
    /// </summary>
    public interface IQueryablePersistence { IQueryable<T> GetQueryable<T>(); }

    public interface ICycleTransactionSchemaPersistence
    {
        Task<List<CycleTransactionSchema>> GetAllCycleTransactionSchemasByCommissionCycleIdAsync(long commissionCycleId);
        Task<List<CycleTransactionSchema>> GetAllCycleTransactionSchemasByIdsAsync(List<long> ids);
        Task<CommissionCycle> GetCommissionCycleTransactionDateAsync(long commissionCycleId);
        /// <summary>
        /// Takes optional date bounds and a numeric status alongside the dealer code.
        /// </summary>
        Task<List<RevenueShareEvaluation>> GetAllEvaluationsAsync(string dealerCode, DateTime? fromDate, DateTime? toDate, int status);
    }

    public interface ICycleTransactionSchemaStatusPersistence
    {
        Task<List<CycleTransactionSchemaStatus>> GetAllCycleTransactionSchemasByIDsAsync(List<long> ids);
    }

    /// <summary>
    /// Inherits GetQueryable, so the same object can both list and query.
    /// </summary>
    public interface ICeTransactionSchePersistence : IQueryablePersistence
    {
        /// <summary>
        /// Qualified because both imported namespaces declare a PayoutTransaction, which would make
        /// the bare name ambiguous.
        /// </summary>
        Task<List<Domain.PayoutTransaction>> GetAllCeTransactionSchesAsync();
    }

    public interface ISchemePersistence { string GetSchemaStructure(long? schemaId); }

    /// <summary>
    /// Adds a by-schema lookup to the list-all method it inherits.
    /// </summary>
    public interface IElementPersistence : IListPersistence<Element>
    {
        Task<IEnumerable<Element>> GetAllBySchemaIdAsync(long schemaId);
    }

    public interface IEvaluationPersistence
    {
        /// <summary>
        /// Both evaluation methods return object, so callers must cast to the type they expect.
        /// </summary>
        object GetEvaluationQuery(long transactionId, long schemaId);
        Task<object> GetEvaluationResultsAsync(long schemaId);
        /// <summary>
        /// The cycle and the elements are passed as strings.
        /// </summary>
        Task<List<ElementSchemeMovementDetail>> GetElementSchemeMovementDetailsAsync(string customerNumber, string cycle, string elements);
    }

    public interface IApiServicesPersistence { Task<string> GetDealerName(string dealerCode); }
    public interface ISchemataResultPersistence { Task<List<CustomerMovementElement>> GetBaseMovementDetailsAsync(string schemeExecutionText); }
    public interface ITrialPersistence { List<TrialRecord> GetAllList(); }
    public interface IDealerProcessingReportPersistence { Task<object> GetAllDealersReportsAsync(); }
}

namespace EVBERO.CommissionEngine.Core.Persistence.Interfaces.Models
{
    /// <summary>
    /// Every field is nullable, so a row may lack its cycle, its schema or its amount.
    /// </summary>
    public class SchemeExecution
    {
        public long? CommissionCycleID { get; set; }
        public long? schema { get; set; }
        public string Dealer { get; set; }
        public double? Amount { get; set; }
    }

    /// <summary>
    /// Unlike the domain entity of the same name, this one carries only CeTransactionID.
    /// </summary>
    public class PayoutTransaction { public long CeTransactionID { get; set; } }

    /// <summary>
    /// Reference properties start null, so a new Source has no lists until they are assigned.
    /// </summary>
    public class Source
    {
        public string TemplateString { get; set; }
        public List<Sheet> Sheets { get; set; }
        public List<Input> Inputs { get; set; }
        public List<Parameter> Parameters { get; set; }
    }

    public class Sheet { public string AllocateToEntityDefinition { get; set; } }
    public class Input { public string Tag { get; set; } public string DisplayName { get; set; } }
    public class Parameter { public string ID { get; set; } public string Value { get; set; } }
    public class EmailRecord { public string Email { get; set; } }
    public class SettingRecord { public long ID { get; set; } public string Name { get; set; } }
    /// <summary>
    /// Links a group value to an account type through AccountTypeID.
    /// </summary>
    public class AccountTypeGroupRecord { public long ID { get; set; } public long AccountTypeID { get; set; } public string GroupValue { get; set; } }
    public class AccountTypeRecord { public long ID { get; set; } public string Name { get; set; } }
    public class ChannelDealerRecord { public string DealerCode { get; set; } public int ChannelTypeID { get; set; } }
    public class SchemeRecord { public string SchemaName { get; set; } }
    public class TrialRecord { public string SchemaJson { get; set; } }

    // An evaluation row of the revenue-share report: one dealer record per master datum.
    public class RevenueShareEvaluation
    {
        public string Dealer { get; set; }
        public double Amount { get; set; }
        public Element Element { get; set; }
        /// <summary>
        /// This is the report's own master-datum shape, holding an activation and dealer commission
        /// data.
        /// </summary>
        public RevenueShareMasterDatum MasterDatum { get; set; }
    }

    public class RevenueShareMasterDatum
    {
        public Activation Activation { get; set; }
        public DealerCommissionDatum DealerCommissionData { get; set; }
    }
}

namespace EVBERO.CommissionEngine.Core.Persistence.Interfaces
{
    public class StocksPortalWorker
    {
        public string DealerCode { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }

    /// <summary>
    /// GetAll returns the whole list of workers, with their dealer codes and names.
    /// </summary>
    public interface IStocksPortalWorkerRepository
    {
        Task<List<StocksPortalWorker>> GetAll();
    }
}

/*
 * Declares the persistence contracts: a generic repository that lists, finds, updates and counts
 * one entity type, specialised repositories that add filtered and eagerly loaded queries, a log
 * writer, and a unit of work that gathers them and runs views and procedures into DataTables.
 */
using System.Data;
using System.Linq.Expressions;
using EVBERO.CommissionEngine.Common.DataContract;
using EVBERO.CommissionEngine.Core.Domain;

namespace EVBERO.CommissionEngine.Core.Persistence.Interfaces
{
    public interface IRepository<T> where T : class
    {
        Task<IReadOnlyList<T>> ListAllAsync();
        /// <summary>
        /// Includes name the related data to load with each result; an empty includes array loads
        /// the entity alone.
        /// </summary>
        Task<IReadOnlyList<T>> ListAllAsync(Expression<Func<T, bool>> predicate, params Expression<Func<T, object>>[] includes);
        /// <summary>
        /// Repository&lt;T&gt; answers null for an id with no row.
        /// </summary>
        Task<T> GetByIdAsync(long id);
        /// <summary>
        /// Repository&lt;T&gt; saves every pending change of its context here, not just this
        /// entity.
        /// </summary>
        Task UpdateAsync(T entity);
        Task<int> CountAsync(Expression<Func<T, bool>> predicate);
    }

    public interface ICycleTransactionRepository : IRepository<CycleTransaction>
    {
        CycleTransaction GetCycleTransactionIncludeSchemasAndCalculationSpecificationById(long id);
        /// <summary>
        /// A schemaIdFilter of zero or less and a false hasDealerFilters each turn their filter
        /// off.
        /// </summary>
        Task<List<CycleTransaction>> GetCommissionCycles(DateTime dateFrom, DateTime dateTo, int schemaIdFilter, List<string> dealerCodes, bool hasDealerFilters);
        /// <summary>
        /// When isDealerCodeEmpty is true, dealerCode is ignored.
        /// </summary>
        Task<List<CycleTransaction>> GetCycleTransactionsIncludeCycle(DateTime runDateTime, bool isDealerCodeEmpty, string dealerCode);
    }

    public interface IEvaluationResultRepository : IRepository<EvaluationResult>
    {
        Task<List<EvaluationResult>> getEvaluationResultsInclude(long cycleTransactionId, long schemaId, bool isDealerCodeEmpty, string dealerCode);
        Task<List<EvaluationResult>> GetCommissionReport(DateTime dateFrom, DateTime dateTo, string channelMemberCode);
    }

    public interface ISchemaRepository : IRepository<Schema>
    {
        Task<Schema> GetSchemaIncludeSchemaHandlerType(long id);
        Task<List<Schema>> GetAllSchemasIncludeCycles();
    }

    public interface IMasterDataRepository : IRepository<MasterDatum>
    {
        Task<List<MasterDatum>> GetMasterDatumListIncludeActivation(List<long> ids);
    }

    public interface ICycleTransactionSchemaRepository : IRepository<CycleTransactionSchema>
    {
        Task<List<CycleTransactionSchema>> GetCycleTransactionSchemas(long cycleTransactionId, int schemaIdFilter);
    }

    public interface IPayoutTransactionRepository : IRepository<PayoutTransaction>
    {
        Task<List<PayoutTransaction>> GetPayoutTransactionsFailedInclude(DateTime? dateFrom, DateTime? dateTo, string dealer, bool isRequesterSearch, List<string> dealers);
        /// <summary>
        /// A paymentStatus or cycleFrequencyId of zero or less leaves that filter off; a false
        /// filterRequesterCodes ignores requesterCodes.
        /// </summary>
        Task<List<PayoutTransaction>> GetPayoutTransactionsInclude(DateTime? dateFrom, DateTime? dateTo, string dealer, int paymentStatus, long cycleFrequencyId, bool filterRequesterCodes, List<string> requesterCodes);
    }

    public interface ILogRepository
    {
        /// <summary>
        /// This overload ties the row to a transaction and a schema; the one below ties it to a
        /// user name instead.
        /// </summary>
        Task LogToDb(string title, LogType type, long cycleTransactionId, long schemaId, string details);
        Task LogToDb(string title, LogType type, string details, string userName);
    }

    public interface IUnitOfWork
    {
        ICycleTransactionRepository CycleTransactions { get; }
        IEvaluationResultRepository EvaluationResults { get; }
        IMasterDataRepository MasterData { get; }
        ISchemaRepository Schemas { get; }
        IRepository<DealerCommissionDatum> DealerCommissionDatum { get; }
        IRepository<Element> Elements { get; }
        ICycleTransactionSchemaRepository CycleTransactionSchemas { get; }
        IPayoutTransactionRepository PayoutTransactions { get; }
        ILogRepository Logs { get; }
        DataTable ExecuteSQLView<T>(string viewName, string whereCondition);
        DataTable ExecuteStoreProcedure(string procedureName, object parameters);
    }
}

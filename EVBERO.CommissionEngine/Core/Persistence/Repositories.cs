/*
 * Implements the repositories on Entity Framework Core. Repository<T> exposes the context's set as
 * a query, and each subclass chains Include calls and a Where clause that EF translates into one
 * SQL query, using zero, a non-positive id or a boolean flag to switch a filter off. A query runs
 * only when ToListAsync, FirstOrDefault or CountAsync is called. A context runs one operation at a
 * time, so repositories that share one must await each call before the next; LogRepository avoids
 * this by opening a context for each write.
 */
using System.Linq.Expressions;
using EVBERO.CommissionEngine.Common.DataContract;
using EVBERO.CommissionEngine.Core.Domain;
using EVBERO.CommissionEngine.Core.Persistence.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace EVBERO.CommissionEngine.Core.Persistence
{
    public class Repository<T> : IRepository<T> where T : class
    {
        protected readonly CommissionContext context;

        public Repository(CommissionContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// Each read builds a new query on the context; nothing reaches the database until it is
        /// materialised.
        /// </summary>
        protected IQueryable<T> Set
        {
            get
            {
                return context.Set<T>();
            }
        }

        public async Task<IReadOnlyList<T>> ListAllAsync()
        {
            return await Set.ToListAsync();
        }

        public async Task<IReadOnlyList<T>> ListAllAsync(Expression<Func<T, bool>> predicate, params Expression<Func<T, object>>[] includes)
        {
            IQueryable<T> query = Set;
            foreach (var include in includes)
            {
                query = query.Include(include);
            }
            // The predicate is translated into SQL, so it may use only what EF Core can translate;
            // anything else makes the query throw when it runs.
            return await query.Where(predicate).ToListAsync();
        }

        public async Task<T> GetByIdAsync(long id)
        {
            // FindAsync returns an already tracked entity without a query and otherwise looks the
            // key up; the key property must be of type long, or the call throws.
            return await context.Set<T>().FindAsync(id);
        }

        public async Task UpdateAsync(T entity)
        {
            // A detached entity is attached with every property marked modified, so all its
            // columns are written; a tracked one writes only what changed.
            if (context.Entry(entity).State == EntityState.Detached)
            {
                context.Update(entity);
            }
            // Saves every pending change in the context, including changes made through other
            // repositories that share it.
            await context.SaveChangesAsync();
        }

        public Task<int> CountAsync(Expression<Func<T, bool>> predicate)
        {
            return Set.CountAsync(predicate);
        }
    }

    public class CycleTransactionRepository : Repository<CycleTransaction>, ICycleTransactionRepository
    {
        public CycleTransactionRepository(CommissionContext context) : base(context) { }

        public CycleTransaction GetCycleTransactionIncludeSchemasAndCalculationSpecificationById(long id)
        {
            // Runs synchronously and returns null when no transaction has the id.
            return Set.Include(t => t.CycleTransactionSchemas).ThenInclude(s => s.Schema).ThenInclude(s => s.CalculationSpecification)
                .FirstOrDefault(t => t.ID == id);
        }

        // Transactions run in the range; with a schema filter, those that ran the schema; with
        // dealer filters, those with results of the given dealers.
        public Task<List<CycleTransaction>> GetCommissionCycles(DateTime dateFrom, DateTime dateTo, int schemaIdFilter, List<string> dealerCodes, bool hasDealerFilters)
        {
            // Both bounds are inclusive, so a dateTo at midnight leaves out anything later that
            // day. The filters only select transactions: the included results are all of each
            // transaction's results, not just those of the listed dealers.
            return Set.Include(t => t.Cycle).Include(t => t.CycleTransactionSchemas).Include(t => t.EvaluationResults)
                .Where(t => t.RunDateTime >= dateFrom && t.RunDateTime <= dateTo
                    && (schemaIdFilter <= 0 || t.CycleTransactionSchemas.Any(s => s.SchemaID == schemaIdFilter))
                    && (!hasDealerFilters || t.EvaluationResults.Any(e => dealerCodes.Contains(e.Dealer))))
                .ToListAsync();
        }

        // Transactions run on the day of runDateTime, with results of the dealer when one is given.
        public Task<List<CycleTransaction>> GetCycleTransactionsIncludeCycle(DateTime runDateTime, bool isDealerCodeEmpty, string dealerCode)
        {
            // The window runs for one day from runDateTime itself, so 10:00 covers 10:00 up to
            // 10:00 the next day; results are used by the filter but are not loaded.
            return Set.Include(t => t.Cycle).Include(t => t.CycleTransactionSchemas)
                .Where(t => t.RunDateTime >= runDateTime && t.RunDateTime < runDateTime.AddDays(1)
                    && (isDealerCodeEmpty || t.EvaluationResults.Any(e => e.Dealer == dealerCode)))
                .ToListAsync();
        }
    }

    public class EvaluationResultRepository : Repository<EvaluationResult>, IEvaluationResultRepository
    {
        public EvaluationResultRepository(CommissionContext context) : base(context) { }

        public Task<List<EvaluationResult>> getEvaluationResultsInclude(long cycleTransactionId, long schemaId, bool isDealerCodeEmpty, string dealerCode)
        {
            // Loads each result's master datum, that datum's earning data, their schema and that
            // schema's cycle.
            return Set.Include(e => e.MasterDatum).ThenInclude(m => m.EarningCommissionData).ThenInclude(d => d.Schema).ThenInclude(s => s.Cycle)
                .Where(e => e.CycleTransactionID == cycleTransactionId && e.SchemaID == schemaId && (isDealerCodeEmpty || e.Dealer == dealerCode))
                .ToListAsync();
        }

        // The member's results created in the range, the whole day of dateTo included, with the
        // history record each came from.
        public Task<List<EvaluationResult>> GetCommissionReport(DateTime dateFrom, DateTime dateTo, string channelMemberCode)
        {
            // Each ThenInclude restarts from MasterDatum because one path can hold only one
            // branch; the master datum itself is still loaded once. The upper bound is midnight
            // after dateTo's day whatever its time, while the time in dateFrom still counts.
            return Set.Include(e => e.CycleTransaction)
                .Include(e => e.MasterDatum).ThenInclude(m => m.OrderHistory)
                .Include(e => e.MasterDatum).ThenInclude(m => m.UpgradeHistory)
                .Include(e => e.MasterDatum).ThenInclude(m => m.PaymentHistory)
                .Where(e => e.Dealer == channelMemberCode && e.CreationDate >= dateFrom && e.CreationDate < dateTo.Date.AddDays(1))
                .ToListAsync();
        }
    }

    public class SchemaRepository : Repository<Schema>, ISchemaRepository
    {
        public SchemaRepository(CommissionContext context) : base(context) { }

        public Task<Schema> GetSchemaIncludeSchemaHandlerType(long id)
        {
            // Returns null when no schema has the id.
            return Set.Include(s => s.CalculationSpecification).FirstOrDefaultAsync(s => s.ID == id);
        }

        public Task<List<Schema>> GetAllSchemasIncludeCycles()
        {
            return Set.Include(s => s.Cycle).ToListAsync();
        }
    }

    public class MasterDataRepository : Repository<MasterDatum>, IMasterDataRepository
    {
        public MasterDataRepository(CommissionContext context) : base(context) { }

        public Task<List<MasterDatum>> GetMasterDatumListIncludeActivation(List<long> ids)
        {
            // ids becomes an IN list, and an empty list returns no rows. Every evaluation result
            // of each master datum comes back with its element.
            return Set.Include(m => m.Activation).Include(m => m.EvaluationResults).ThenInclude(e => e.Element)
                .Where(m => ids.Contains(m.ID)).ToListAsync();
        }
    }

    public class CycleTransactionSchemaRepository : Repository<CycleTransactionSchema>, ICycleTransactionSchemaRepository
    {
        public CycleTransactionSchemaRepository(CommissionContext context) : base(context) { }

        // The transaction's schemas; a filter above zero keeps that schema only.
        public Task<List<CycleTransactionSchema>> GetCycleTransactionSchemas(long cycleTransactionId, int schemaIdFilter)
        {
            // A filter of 5 gives only SchemaID 5, and a filter of 0 gives all of the
            // transaction's schemas.
            return Set.Include(s => s.Schema).ThenInclude(s => s.CalculationSpecification)
                .Where(s => s.CycleTransactionID == cycleTransactionId && (schemaIdFilter <= 0 || s.SchemaID == schemaIdFilter))
                .ToListAsync();
        }
    }

    public class PayoutTransactionRepository : Repository<PayoutTransaction>, IPayoutTransactionRepository
    {
        public PayoutTransactionRepository(CommissionContext context) : base(context) { }

        private IQueryable<PayoutTransaction> InRange(DateTime? dateFrom, DateTime? dateTo, bool filterDealers, List<string> dealers)
        {
            // A null bound leaves that side open, and a given bound is inclusive; the dates come
            // from the linked transaction's run time. With filterDealers false, the dealers list
            // is not consulted.
            return Set.Include(p => p.CommissionTransaction).ThenInclude(t => t.Cycle)
                .Where(p => (dateFrom == null || p.CommissionTransaction.RunDateTime >= dateFrom)
                    && (dateTo == null || p.CommissionTransaction.RunDateTime <= dateTo)
                    && (!filterDealers || dealers.Contains(p.DealerCode)));
        }

        public Task<List<PayoutTransaction>> GetPayoutTransactionsFailedInclude(DateTime? dateFrom, DateTime? dateTo, string dealer, bool isRequesterSearch, List<string> dealers)
        {
            // Failed is compared with PaymentStatusId as its integer value.
            return InRange(dateFrom, dateTo, isRequesterSearch, dealers).Where(p => p.PaymentStatusId == (int)PaymentStatusEnum.Failed).ToListAsync();
        }

        // A payment status or cycle above zero narrows the list to it.
        public Task<List<PayoutTransaction>> GetPayoutTransactionsInclude(DateTime? dateFrom, DateTime? dateTo, string dealer, int paymentStatus, long cycleFrequencyId, bool filterRequesterCodes, List<string> requesterCodes)
        {
            return InRange(dateFrom, dateTo, filterRequesterCodes, requesterCodes)
                .Where(p => (paymentStatus <= 0 || p.PaymentStatusId == paymentStatus) && (cycleFrequencyId <= 0 || p.CommissionTransaction.CycleID == cycleFrequencyId))
                .ToListAsync();
        }
    }

    // Writes each log row through a context of its own, so that a log call that is not awaited
    // does not share the request's context.
    public class LogRepository : ILogRepository
    {
        /// <summary>
        /// Options, not a context, are kept so that each write can build a fresh context.
        /// </summary>
        private readonly DbContextOptions<CommissionContext> options;

        public LogRepository(DbContextOptions<CommissionContext> options)
        {
            this.options = options;
        }

        public Task LogToDb(string title, LogType type, long cycleTransactionId, long schemaId, string details)
        {
            // The type is stored as the enum member's name, not its number.
            return Write(new Log { Title = title, Type = type.ToString(), CycleTransactionID = cycleTransactionId, SchemaID = schemaId, Details = details });
        }

        public Task LogToDb(string title, LogType type, string details, string userName)
        {
            return Write(new Log { Title = title, Type = type.ToString(), Details = details, UserName = userName });
        }

        private async Task Write(Log log)
        {
            // Stamped here so both overloads date their rows the same way; the value is the
            // server's local time.
            log.CreatedAt = DateTime.Now;
            // The context is disposed when the write finishes, after the save.
            using var context = new CommissionContext(options);
            context.Add(log);
            await context.SaveChangesAsync();
        }
    }
}

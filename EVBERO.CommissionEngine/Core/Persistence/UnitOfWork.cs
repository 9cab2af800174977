/*
 * Gives callers one access point to the commission database. The constructor hands one shared
 * CommissionContext to every repository except Logs, which is built from the context options
 * instead. Two raw-query methods read views and stored functions into DataTables through a private
 * helper, which opens the context's connection, runs one command and closes the connection again.
 */
using System.Data;
using EVBERO.CommissionEngine.Core.Domain;
using EVBERO.CommissionEngine.Core.Persistence.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace EVBERO.CommissionEngine.Core.Persistence
{
    public class UnitOfWork : IUnitOfWork
    {
        private readonly CommissionContext context;

        public UnitOfWork(CommissionContext context, DbContextOptions<CommissionContext> options)
        {
            this.context = context;
            CycleTransactions = new CycleTransactionRepository(context);
            EvaluationResults = new EvaluationResultRepository(context);
            MasterData = new MasterDataRepository(context);
            Schemas = new SchemaRepository(context);
            DealerCommissionDatum = new Repository<DealerCommissionDatum>(context);
            Elements = new Repository<Element>(context);
            CycleTransactionSchemas = new CycleTransactionSchemaRepository(context);
            PayoutTransactions = new PayoutTransactionRepository(context);
            Logs = new LogRepository(options);
        }

        public ICycleTransactionRepository CycleTransactions { get; }
        public IEvaluationResultRepository EvaluationResults { get; }
        public IMasterDataRepository MasterData { get; }
        public ISchemaRepository Schemas { get; }
        public IRepository<DealerCommissionDatum> DealerCommissionDatum { get; }
        public IRepository<Element> Elements { get; }
        public ICycleTransactionSchemaRepository CycleTransactionSchemas { get; }
        public IPayoutTransactionRepository PayoutTransactions { get; }
        public ILogRepository Logs { get; }

        // The rows of a view, aliased s; the condition is SQL written by the caller for that alias.
        public DataTable ExecuteSQLView<T>(string viewName, string whereCondition)
        {
            // An empty or whitespace condition drops the WHERE clause and returns every row of the
            // view; no parameters are bound, so any values must already be written into the
            // condition text.
            return Query($"SELECT * FROM \"{viewName}\" s" + (string.IsNullOrWhiteSpace(whereCondition) ? "" : " WHERE " + whereCondition), Array.Empty<object>());
        }

        // The rows of a stored function; parameters are its arguments in order (an object[]).
        public DataTable ExecuteStoreProcedure(string procedureName, object parameters)
        {
            object[] values = (object[])parameters;
            // Placeholders are numbered from the array index to match the names Query gives the
            // parameters: two values build SELECT * FROM "name"(@p0, @p1), and an empty array
            // builds a call with no arguments.
            return Query($"SELECT * FROM \"{procedureName}\"({string.Join(", ", values.Select((_, i) => "@p" + i))})", values);
        }

        private DataTable Query(string sql, object[] values)
        {
            // The connection is opened explicitly so the command below runs on an open connection;
            // the finally block closes it even when the reader throws.
            context.Database.OpenConnection();
            try
            {
                using var command = context.Database.GetDbConnection().CreateCommand();
                command.CommandText = sql;
                for (int i = 0; i < values.Length; i++)
                {
                    var parameter = command.CreateParameter();
                    parameter.ParameterName = "p" + i;
                    // A null argument is sent as DBNull.Value so the function receives SQL NULL.
                    parameter.Value = values[i] ?? DBNull.Value;
                    command.Parameters.Add(parameter);
                }
                var table = new DataTable();
                using (var reader = command.ExecuteReader())
                {
                    // Load reads the whole result into the table before the reader is disposed, so
                    // the returned table stays usable after the connection is closed.
                    table.Load(reader);
                }
                return table;
            }
            finally
            {
                context.Database.CloseConnection();
            }
        }
    }
}

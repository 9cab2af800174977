/*
 * Maps the commission entities through Entity Framework Core. A static constructor sets an Npgsql
 * switch before any context exists, OnModelCreating names the tables and flattens the owned parts
 * of EvaluationResult into its own row, and ApplySchema prepares the database and then runs the
 * embedded SQL script.
 */
using EVBERO.CommissionEngine.Core.Domain;
using Microsoft.EntityFrameworkCore;

namespace EVBERO.CommissionEngine.Core.Persistence
{
    // The commission tables on PostgreSQL, one table per entity, named after it.
    public class CommissionContext : DbContext
    {
        /// <summary>
        /// A static constructor runs once, before the first context is built, so the switch is in
        /// place before Npgsql first reads it.
        /// </summary>
        static CommissionContext()
        {
            // DateTime values are stored as they are given (timestamp without time zone).
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        }

        public CommissionContext(DbContextOptions<CommissionContext> options) : base(options)
        {
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            foreach (var type in new[] { typeof(EvaluationResult), typeof(CycleTransaction), typeof(Cycle), typeof(CycleTransactionSchema),
                typeof(Schema), typeof(CalculationSpecification), typeof(Element), typeof(MasterDatum), typeof(Activation),
                typeof(EarningCommissionData), typeof(OrderHistory), typeof(UpgradeHistory), typeof(PaymentHistory),
                typeof(DealerCommissionDatum), typeof(PayoutTransaction), typeof(Log) })
            {
                // Each table takes the bare type name, so MasterDatum is stored in a table named
                // MasterDatum.
                modelBuilder.Entity(type).ToTable(type.Name);
            }

            // Element has no navigation back to its schema; SchemaId alone carries the link.
            modelBuilder.Entity<Schema>().HasMany(s => s.Elements).WithOne().HasForeignKey(e => e.SchemaId);

            modelBuilder.Entity<EvaluationResult>(result =>
            {
                result.OwnsOne(r => r.CommissionCycleTransaction, payment =>
                {
                    payment.Property(p => p.AlternativePayment).HasColumnName("AlternativePayment");
                    // Without the explicit names, EF Core would prefix owned columns with their
                    // navigation path, giving
                    // CommissionCycleTransaction_CommissionCycleTransaction_PayDateFrom for this
                    // nested date.
                    payment.OwnsOne(p => p.CommissionCycleTransaction, dates =>
                    {
                        dates.Property(d => d.PayDateFrom).HasColumnName("PayDateFrom");
                        dates.Property(d => d.PayDateTo).HasColumnName("PayDateTo");
                    });
                    payment.Navigation(p => p.CommissionCycleTransaction).IsRequired();
                });
                result.OwnsOne(r => r.SchemaVersion, version =>
                {
                    version.Property(v => v.ApplicableFrom).HasColumnName("ApplicableFrom");
                    version.Property(v => v.ApplicableTo).HasColumnName("ApplicableTo");
                    version.Property(v => v.Vat).HasColumnName("Vat");
                });
                result.OwnsOne(r => r.BankAccount, account =>
                {
                    account.Property(a => a.AccountName).HasColumnName("AccountName");
                    account.Property(a => a.Reference).HasColumnName("AccountReference");
                });
                // Required owned parts are always created when a row is read, even when all their
                // columns are null, and they must be set before saving.
                result.Navigation(r => r.CommissionCycleTransaction).IsRequired();
                result.Navigation(r => r.SchemaVersion).IsRequired();
                result.Navigation(r => r.BankAccount).IsRequired();
            });
        }

        // Creates the tables when the database has none, then (re)creates the views and the
        // report functions of schema.sql.
        public void ApplySchema()
        {
            // When any table already exists, nothing is created, so later changes to the model
            // never reach an existing database.
            Database.EnsureCreated();
            // The resource must be embedded under exactly this name; when it is missing, the
            // stream is null and the reader constructor throws.
            using var reader = new StreamReader(typeof(CommissionContext).Assembly.GetManifestResourceStream("schema.sql"));
            Database.ExecuteSqlRaw(reader.ReadToEnd());
        }
    }
}

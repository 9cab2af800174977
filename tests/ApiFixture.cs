/*
 * Starts the commission API once in memory on a test database and gives each test a clean slate.
 * ApiFixture sets the configuration through environment variables and builds the
 * WebApplicationFactory, and the xUnit collection shares that one fixture across test classes.
 * ApiTest truncates all commission tables in its constructor, then offers HTTP helpers that assert
 * success and seeding helpers that write a cycle transaction graph straight through the context.
 * Test parallelization is switched off for the assembly, so one test's truncation cannot run under
 * another test's requests.
 */
using System.Net.Http.Json;
using System.Text.Json;
using EVBERO.CommissionEngine.Core.Domain;
using EVBERO.CommissionEngine.Core.Persistence;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CommissionApi.Tests
{
    // The real program on the test database (ConnectionStrings__Commission, else commission_test)
    // with the stand-in of stubs/ on 127.0.0.1:5081; run.sh test starts both.
    public class ApiFixture : IDisposable
    {
        /// <summary>
        /// Web defaults read camelCase JSON into the PascalCase test types.
        /// </summary>
        public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
        private readonly WebApplicationFactory<Program> factory;
        public readonly HttpClient Client;

        public ApiFixture()
        {
            // These are set before the factory exists so the program sees them when it starts;
            // these four always override whatever the environment already had.
            Environment.SetEnvironmentVariable("TrapStatuses", "7,8");
            Environment.SetEnvironmentVariable("MinimumAmount", "500");
            Environment.SetEnvironmentVariable("EnableMysql", "false");
            Environment.SetEnvironmentVariable("EnablePostgreSQL", "true");
            foreach (var url in new[] { "ExtendedServicesURL", "LookupsURL", "HistoriesURL", "MerchantsURL" })
            {
                // ?? keeps an address the caller has already exported; otherwise every outside
                // service points to the local port.
                Environment.SetEnvironmentVariable(url, Environment.GetEnvironmentVariable(url) ?? "http://127.0.0.1:5081");
            }
            Environment.SetEnvironmentVariable("ConnectionStrings__Commission", Environment.GetEnvironmentVariable("ConnectionStrings__Commission") ?? "Host=127.0.0.1;Port=5432;Database=commission_test;Username=commission;Password=commission");
            factory = new WebApplicationFactory<Program>();
            Client = factory.CreateClient();
        }

        public CommissionContext Db()
        {
            // Each call resolves from a new scope, so each caller gets its own context with
            // nothing tracked from earlier calls.
            return factory.Services.CreateScope().ServiceProvider.GetRequiredService<CommissionContext>();
        }

        public void Dispose()
        {
            factory.Dispose();
        }
    }

    [CollectionDefinition("api")]
    public class ApiCollection : ICollectionFixture<ApiFixture> { }

    // Each test starts from empty tables and inserts its own rows.
    [Collection("api")]
    public abstract class ApiTest
    {
        protected readonly ApiFixture api;
        protected static readonly DateTime Run = new DateTime(2026, 11, 10, 9, 30, 0);

        protected ApiTest(ApiFixture api)
        {
            this.api = api;
            using var db = api.Db();
            // xUnit builds a new class instance per test, so this runs before every test. RESTART
            // IDENTITY makes the first row of each table get ID 1 again, and CASCADE also empties
            // tables that reference these.
            db.Database.ExecuteSqlRaw("TRUNCATE \"EvaluationResult\", \"DealerCommissionDatum\", \"PayoutTransaction\", \"CycleTransactionSchema\", \"Element\", \"MasterDatum\", \"Activation\", \"EarningCommissionData\", \"OrderHistory\", \"UpgradeHistory\", \"PaymentHistory\", \"CycleTransaction\", \"Schema\", \"CalculationSpecification\", \"Cycle\", \"Log\" RESTART IDENTITY CASCADE");
        }

        protected async Task<T> Get<T>(string url)
        {
            var response = await api.Client.GetAsync(url);
            // The response body is the assertion message, so a failing call shows the server's
            // error.
            Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
            return await response.Content.ReadFromJsonAsync<T>(ApiFixture.Json);
        }

        protected async Task<T> Post<T>(string url, object body = null)
        {
            var response = await api.Client.PostAsJsonAsync(url, body);
            Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
            return await response.Content.ReadFromJsonAsync<T>(ApiFixture.Json);
        }

        protected async Task<string> BadRequest(string url)
        {
            var response = await api.Client.GetAsync(url);
            Assert.Equal(400, (int)response.StatusCode);
            // Reads the body as a JSON string, so the endpoint must answer 400 with a serialized
            // message.
            return await response.Content.ReadFromJsonAsync<string>();
        }

        protected List<EvaluationResult> Results()
        {
            using var db = api.Db();
            // Ordered by ID so tests can index results in insertion order; no tracking is needed
            // because the context is disposed right after.
            return db.Set<EvaluationResult>().AsNoTracking().OrderBy(r => r.ID).ToList();
        }

        // One cycle transaction run at runAt with one schema (of the given id, when not 0) and its
        // three elements (the last hidden), and one result per (dealer, element index, amount,
        // status), each on a master datum of its own with an activation.
        protected Seeded Seed(DateTime runAt, string handlerType, params (string Dealer, int Element, double Amount, long Status)[] results)
        {
            return SeedSchema(0, runAt, handlerType, results);
        }

        protected Seeded SeedSchema(long schemaId, DateTime runAt, string handlerType, params (string Dealer, int Element, double Amount, long Status)[] results)
        {
            using var db = api.Db();
            var cycle = new Cycle { Name = "Monthly", ChannelMemberType = "Dealer", ChannelMemberSalesType = "Direct", CreatedBy = "admin", CreationDate = new DateTime(2026, 1, 1) };
            var schema = new Schema
            {
                ID = schemaId,
                Name = "Prepaid Activations", Cycle = cycle, Query = "1,2", CommissionMeritedClassId = "1,2", PaymentMethod = 1,
                ApplicableFrom = new DateTime(2026, 1, 1), ApplicableTo = new DateTime(2026, 12, 31),
                CalculationSpecification = new CalculationSpecification { SchemaHandlerType = handlerType }
            };
            // r.Element indexes this list from 0: 0 is Guaranteed, 1 is TargetExceeded and 2 is
            // the hidden one; any other index throws.
            var elements = new[] { ("Guaranteed", 1, false), ("TargetExceeded", 2, false), ("Hidden", 3, true) }
                .Select(e => new Element { Name = e.Item1, ForeignName = e.Item1 + "-fr", Ordinal = e.Item2, IsHidden = e.Item3 }).ToList();
            elements.ForEach(schema.Elements.Add);
            var transaction = new CycleTransaction { Cycle = cycle, RunDateTime = runAt };
            // Total is the sum of the result amounts, so results of 100 and 250.5 give 350.5.
            transaction.CycleTransactionSchemas.Add(new CycleTransactionSchema { Schema = schema, Total = results.Sum(r => r.Amount), CreatedAt = runAt });
            int n = 0;
            foreach (var r in results)
            {
                n++;
                // n counts from 1, so the first result gets IMSI1 and MSISDN1 with an activation
                // one day before runAt, the second an activation two days before, and so on.
                var datum = new MasterDatum
                {
                    Name = "Activation",
                    Activation = new Activation { ActivatedBy = r.Dealer, ActivatedByClassID = 1, SoldTo = "S10", SoldToClassID = 2, IMSI = "IMSI" + n, MSISDN = "MSISDN" + n, ActivationDate = runAt.AddDays(-n) }
                };
                transaction.EvaluationResults.Add(new EvaluationResult
                {
                    Schema = schema, Element = elements[r.Element], MasterDatum = datum, Dealer = r.Dealer, Amount = r.Amount,
                    StatusID = r.Status, CreationDate = runAt, ChannelMemberType = "Dealer", ChannelMemberSalesType = "Direct"
                });
            }
            // Adding the transaction adds the whole graph reachable from it (cycle, schema,
            // specification, elements, results and master data) in one SaveChanges.
            db.Add(transaction);
            db.SaveChanges();
            // The ids are read after SaveChanges, when the database has filled them in; Elements
            // follows the Guaranteed, TargetExceeded, Hidden order.
            return new Seeded(transaction.ID, schema.ID, elements.Select(e => e.ID).ToArray(), cycle.ID);
        }

        // One DealerCommissionDatum per dealer; a dealer with results shares the master datum of its first one.
        protected void AddDealerData(Seeded s, params string[] dealers)
        {
            var results = Results();
            // Values grow with the dealer's position, so the third dealer gets CustomerBase 30 and
            // TotalRecharges 300. A dealer with results points at the master datum of its
            // lowest-ID result; a dealer without results gets ID 0 and a new Dealer master datum
            // inserted with it.
            Add(dealers.Select((dealer, i) => (object)new DealerCommissionDatum
            {
                DealerCode = dealer, CommissionTransactionId = s.Transaction, SchemaId = s.Schema, CustomerBase = 10 * (i + 1),
                PrepaidTarget = 40, PostpaidTarget = 15, TotalRecharges = 100m * (i + 1), AverageRecharges = 2.5,
                MasterDatumID = results.FirstOrDefault(r => r.Dealer == dealer)?.MasterDatumID ?? 0,
                MasterDatum = results.Any(r => r.Dealer == dealer) ? null : new MasterDatum { Name = "Dealer" }
            }).ToArray());
        }

        protected void Add(params object[] rows)
        {
            using var db = api.Db();
            db.AddRange(rows);
            db.SaveChanges();
        }
    }

    public record Seeded(long Transaction, long Schema, long[] Elements, long Cycle);
}

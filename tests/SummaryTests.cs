/*
 * Integration tests for the commission summary, column, SIM pack, dealer detail, earnings and
 * element lookup endpoints. Each test seeds a run through the ApiTest helpers, sometimes adds
 * dealer data or edits rows through a disposed context, and then checks the deserialized response.
 * The seeded results mix Approve and UnApprove statuses and put 100 on a third element, Hidden,
 * which several endpoints leave out of totals and column lists. The assertions therefore show both
 * how statuses combine and which elements count as visible.
 */
using System.Text.Json;
using EVBERO.CommissionEngine.BackendAPIs.DataContract;
using EVBERO.CommissionEngine.Core.Domain;
using Xunit;
using static EVBERO.CommissionEngine.Common.DataContract.StatusEnum;

namespace CommissionApi.Tests
{
    public class SummaryTests : ApiTest
    {
        public SummaryTests(ApiFixture api) : base(api) { }

        /// <summary>
        /// Seeds D100 with an unapproved 10 on element 0 and an approved 5 on element 1. D200 gets
        /// an unapproved 7 on element 0 and an unapproved 100 on element 2, the element the
        /// assertions name Hidden.
        /// </summary>
        private Seeded SeedThreeResults()
        {
            return Seed(Run, "Dealer", ("D100", 0, 10, (long)UnApprove), ("D100", 1, 5, (long)Approve), ("D200", 0, 7, (long)UnApprove), ("D200", 2, 100, (long)UnApprove));
        }

        /// <summary>
        /// Builds the query that both summary endpoints share; this helper always passes
        /// columnsCount 0, and includeNonAchived chooses between achieved and non-achieved dealers.
        /// </summary>
        private static string Summary(string endpoint, Seeded s, bool includeNonAchived)
        {
            return $"/Commission/{endpoint}?schemaId={s.Schema}&columnsCount=0&commissionCycleTransactionId={s.Transaction}&includeNonAchived={includeNonAchived}";
        }

        [Fact]
        public async Task GetCommissionSummaries_sums_the_visible_elements_per_dealer_and_reads_mixed_statuses_as_calculated()
        {
            var s = SeedThreeResults();
            AddDealerData(s, "D100");
            var rows = (await Get<List<CommissionSumary>>(Summary("GetCommissionSummaries", s, false))).OrderBy(r => r.Code).ToList();
            Assert.Equal(new[] { "D100", "D200" }, rows.Select(r => r.Code));
            // D100 mixes an unapproved and an approved result, so its status reads Calculated and
            // its total is 10 + 5 = 15; target 40 and achievement 10 come from AddDealerData.
            Assert.Equal(("Calculated", "15", "40", "10"), (rows[0].Status, rows[0].TotalCommissionAmount, rows[0].Target, rows[0].Achievements));
            Assert.Equal(new[] { ("Guaranteed", "10"), ("TargetExceeded", "5") }, rows[0].SumaryElements.Select(e => (e.Name, e.Amount)));
            // D200's results are both unapproved, so its status stays UnApprove, and its total is
            // 7 because the 100 on the hidden element is not summed.
            Assert.Equal(("UnApprove", "7"), (rows[1].Status, rows[1].TotalCommissionAmount));
            using (var db = api.Db())
            {
                // Elements follow Ordinal, so setting TargetExceeded to 0 moves it ahead of
                // Guaranteed in the next response.
                db.Set<Element>().Single(e => e.Name == "TargetExceeded").Ordinal = 0;
                db.SaveChanges();
            }
            var reordered = (await Get<List<CommissionSumary>>(Summary("GetCommissionSummaries", s, false))).Single(r => r.Code == "D100");
            Assert.Equal(new[] { ("TargetExceeded", "5"), ("Guaranteed", "10") }, reordered.SumaryElements.Select(e => (e.Name, e.Amount)));
        }

        [Fact]
        public async Task GetCommissionSummary_answers_the_non_achieved_dealers_as_json_text()
        {
            var s = SeedThreeResults();
            AddDealerData(s, "D100", "D300");
            // This endpoint returns its rows as JSON inside a string, so the text is deserialized
            // a second time.
            var text = await Get<string>(Summary("GetCommissionSummary", s, true));
            var row = Assert.Single(JsonSerializer.Deserialize<List<CommissionSumary>>(text));
            // D300 has dealer data but no results, so with includeNonAchived it is the only row: a
            // zero total, no elements and achievement 20, the value the second dealer passed to
            // AddDealerData gets.
            Assert.Equal(("D300", "0", null, "40", "20"), (row.Code, row.TotalCommissionAmount, row.SumaryElements, row.Target, row.Achievements));
        }

        [Fact]
        public async Task GetCommissionSummaryColumns_drops_status_and_elements_for_non_achieved_dealer_schemas()
        {
            var s = Seed(Run, "Dealer");
            // For a Dealer schema the visible elements sit between Distributor and the total
            // column, and Hidden is not listed.
            Assert.Equal(new[] { "Code", "Status", "Distributor", "Guaranteed", "TargetExceeded", "Total Commission Amount" },
                (await Get<ElementView>($"/Commission/GetCommissionSummaryColumns?schemaId={s.Schema}&includeNonAchived=false")).Name);
            // Asking for non-achieved dealers drops Status and every element column.
            Assert.Equal(new[] { "Code", "Distributor", "Total Commission Amount" },
                (await Get<ElementView>($"/Commission/GetCommissionSummaryColumns?schemaId={s.Schema}&includeNonAchived=true")).Name);
        }

        [Fact]
        public async Task GetCommissionSummaryDetailsColumns_lists_the_visible_elements()
        {
            var s = Seed(Run, "Channel");
            // A Channel schema's detail columns start with Account No and then list only the
            // visible elements.
            Assert.Equal(new[] { "Account No", "Guaranteed", "TargetExceeded" }, (await Get<ElementView>($"/Commission/GetCommissionSummaryDetailsColumns?schemaId={s.Schema}")).Name);
        }

        [Fact]
        public async Task GetCommissionData_lists_the_dealers_activations_with_their_amounts()
        {
            var s = SeedThreeResults();
            var packs = (await Get<List<CommissionSIMPack>>($"/Commission/GetCommissionData?commissionCycle={s.Transaction}&schemaId={s.Schema}&dealer=D100")).OrderBy(p => p.PrimaryImsi).ToList();
            // Only D100's two activations come back, sorted here by IMSI.
            Assert.Equal(new[] { "IMSI1", "IMSI2" }, packs.Select(p => p.PrimaryImsi));
            Assert.Equal(("Distributor", "Dealer", "S10"), (packs[0].DistributionChannel, packs[0].SalesChannel, packs[0].DistributedBy));
            // The second pack carries D100's 5 on TargetExceeded.
            Assert.Equal(5, packs[1].ElementAmounts["TargetExceeded"].Amount);
        }

        [Fact]
        public async Task GetCommissionSimsPack_lists_every_dealers_activations_without_a_dealer_code()
        {
            var s = SeedThreeResults();
            var packs = (await Get<List<CommissionSIMPack>>($"/Commission/GetCommissionSimsPack?commissionCycle={s.Transaction}&schemaId={s.Schema}")).OrderBy(p => p.PrimaryImsi).ToList();
            // Without a dealer filter all four activations return, and the last one still carries
            // D200's 100 on the hidden element.
            Assert.Equal(new[] { "D100", "D100", "D200", "D200" }, packs.Select(p => p.ActivationDealerCode));
            Assert.Equal(100, packs[3].ElementAmounts["Hidden"].Amount);
        }

        [Fact]
        public async Task GetDealerCommissionDetails_leaves_out_dealers_without_results_unless_asked()
        {
            var s = SeedThreeResults();
            AddDealerData(s, "D100", "D300");
            string url(bool all)
            {
                return $"/Commission/GetDealerCommissionDetails?commissionCycleTransactionID={s.Transaction}&schemaID={s.Schema}&includeNonAchived={all}";
            }
            // Without includeNonAchived only D100 comes back. D200 has results but no dealer data,
            // and D300 has dealer data but no results.
            var row = Assert.Single(await Get<List<CommissionDealerData>>(url(false)));
            Assert.Equal(("D100", 10, 100.0, 2.5), (row.DealerCode, row.CustomerBaseCount, row.TotalRecharges, row.AverageRecharges));
            // With includeNonAchived, D300 joins D100 even though it has no results.
            Assert.Equal(new[] { "D100", "D300" }, (await Get<List<CommissionDealerData>>(url(true))).Select(r => r.DealerCode).OrderBy(c => c));
        }

        [Fact]
        public async Task GetCommissionEarningsDetails_groups_results_per_dealer_and_earning_schema()
        {
            var s = SeedThreeResults();
            using (var db = api.Db())
            {
                foreach (var datum in db.Set<MasterDatum>().ToList())
                {
                    // Every master datum gets an earning of 100 under the seeded schema.
                    datum.EarningCommissionData = new EarningCommissionData { SchemaId = s.Schema, Amount = 100m };
                }
                db.SaveChanges();
            }
            var rows = await Get<List<DealerEarningDetails>>($"/Commission/GetCommissionEarningsDetails?schemaId={s.Schema}&commissionCycleTransactionId={s.Transaction}&dealerCode=D100");
            var row = Assert.Single(rows);
            // D100's two activations each carry 100, giving monthly earnings of 200. Its
            // commission of 10 + 5 = 15 includes the unapproved result too.
            Assert.Equal(("D100", "Prepaid Activations", "Monthly", s.Cycle, 200.0, 15.0), (row.DealerCode, row.Schema, row.Cycle, row.CycleID, row.MonthlyEarnings, row.CommissionAmount));
        }

        [Fact]
        public async Task GetAllElement_lists_all_elements_or_finds_one_by_name_or_id()
        {
            var s = Seed(Run, "Dealer");
            // Without a filter, all three seeded elements come back.
            Assert.Equal(3, (await Get<List<JsonElement>>("/Commission/GetAllElement")).Count);
            // A name with the -fr suffix still finds TargetExceeded, returned as a single object
            // whose id is the second seeded element.
            var byForeignName = await Get<JsonElement>("/Commission/GetAllElement?Name=TargetExceeded-fr");
            Assert.Equal(s.Elements[1], byForeignName.GetProperty("id").GetInt64());
            // Lookup by id returns the third seeded element, named Hidden.
            var byId = await Get<JsonElement>($"/Commission/GetAllElement?Id={s.Elements[2]}");
            Assert.Equal("Hidden", byId.GetProperty("name").GetString());
        }
    }
}

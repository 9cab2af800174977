/*
 * Checks the read endpoints that list commission cycles, pending cycles and schemas by seeding
 * results, issuing GET queries and comparing the returned views field by field as tuples. The
 * seeded run falls between 2026-11-01 and 2026-11-10, as the range queries show, and that fixes
 * the date windows used below. Totals come back as strings with three decimals. A cycle whose
 * results disagree on status is reported as Calculated.
 */
using EVBERO.CommissionEngine.BackendAPIs.DataContract;
using Xunit;
using static EVBERO.CommissionEngine.Common.DataContract.StatusEnum;

namespace CommissionApi.Tests
{
    public class CycleTests : ApiTest
    {
        public CycleTests(ApiFixture api) : base(api) { }

        /// <summary>
        /// Builds the GetCommissionCycles query with the schema, area, region and segment filters
        /// set to 0; only the dates and approval status vary. An approvalStatus of 0 lists cycles
        /// of any status.
        /// </summary>
        private static string Cycles(string from, string to, int status)
        {
            return $"/Commission/GetCommissionCycles?dateFrom={from}&dateTo={to}&approvalStatus={status}&schemaIdFilter=0&area=0&regionId=0&segmentId=0";
        }

        [Fact]
        public async Task GetCommissionCycles_lists_the_transactions_run_in_the_range_with_their_status()
        {
            var s = Seed(Run, "Dealer", ("D100", 0, 10, (long)UnApprove), ("D200", 1, 5, (long)UnApprove));
            // The total "15.000" is 10 + 5 over both results, and both belong to one schema, so
            // NumberOfSchemata is 1; LastExecutionDate is the seeded Run.
            var cycle = Assert.Single(await Get<List<CommissionCycleView>>(Cycles("2026-11-01", "2026-11-10", 0)));
            Assert.Equal((s.Transaction, "Monthly", "15.000", "UnApprove", 1, Run), (cycle.CommissionCycleId, cycle.Name, cycle.CommissionCycleTotal, cycle.Status, cycle.NumberOfSchemata, cycle.LastExecutionDate));
            Assert.Equal(("Dealer", "Direct"), (cycle.ChannelMemberType, cycle.ChannelMemberSalesType));
        }

        [Fact]
        public async Task GetCommissionCycles_filters_by_dates_status_and_reads_mixed_statuses_as_calculated()
        {
            var october = Seed(Run.AddMonths(-1), "Dealer", ("D100", 0, 10, (long)Approve));
            var mixed = Seed(Run, "Dealer", ("D100", 0, 10, (long)Approve), ("D200", 1, 5, (long)UnApprove));
            // With the Approve filter only october matches: mixed also holds an UnApprove result,
            // so it is not an approved cycle.
            Assert.Equal(new[] { october.Transaction }, (await Get<List<CommissionCycleView>>(Cycles("2026-10-01", "2026-11-30", (int)Approve))).Select(c => c.CommissionCycleId));
            Assert.Equal("Calculated", Assert.Single(await Get<List<CommissionCycleView>>(Cycles("2026-11-01", "2026-11-30", 0))).Status);
            // Starting the range on Nov 11 leaves out the seeded run, so nothing is listed.
            Assert.Empty(await Get<List<CommissionCycleView>>(Cycles("2026-11-11", "2026-11-30", 0)));
            // The dealerCode filter keeps only transactions with a D200 result, and only mixed has
            // one.
            Assert.Equal(new[] { mixed.Transaction }, (await Get<List<CommissionCycleView>>(Cycles("2026-10-01", "2026-11-30", 0) + "&dealerCode=D200")).Select(c => c.CommissionCycleId));
        }

        [Fact]
        public async Task GetCommissionCycles_refuses_missing_and_unreadable_dates()
        {
            // Each date is checked for emptiness and then for format. "11-2026-01" and
            // "30.11.2026" are formats the endpoint does not accept.
            Assert.Equal("Date From should not be empty", await BadRequest(Cycles("", "2026-11-30", 0)));
            Assert.Equal("Date From Format is not supported", await BadRequest(Cycles("11-2026-01", "2026-11-30", 0)));
            Assert.Equal("Date To should not be empty", await BadRequest(Cycles("2026-11-01", "", 0)));
            Assert.Equal("Date To Format is not supported", await BadRequest(Cycles("2026-11-01", "30.11.2026", 0)));
        }

        [Fact]
        public async Task GetAllSchemasPerCommissionCycle_describes_each_schema_and_its_non_achieved_dealers()
        {
            // All three results share the one schema, so its view counts 2 distinct merchants
            // (D100 once) and totals 10 + 5 + 7 = 22. AddDealerData adds D300, which has no
            // result.
            var s = Seed(Run, "Dealer", ("D100", 0, 10, (long)UnApprove), ("D100", 1, 5, (long)UnApprove), ("D200", 0, 7, (long)UnApprove));
            AddDealerData(s, "D100", "D200", "D300");
            var views = await Get<List<CommissionSchemaView>>($"/Commission/GetAllSchemasPerCommissionCycle?commissionCycleId={s.Transaction}&distributionChannelId=0&includeNonAchived=true");
            Assert.Equal(2, views.Count);
            Assert.Equal((s.Schema, "Prepaid Activations", 2, "UnApprove", "22.000", "Dealer", 1), (views[0].SchemaId.Value, views[0].Name, views[0].NumberOfMerchants, views[0].Status, views[0].Total, views[0].BasedOn, views[0].PaymentMethod));
            // With includeNonAchived=true, a second "Non Achived" view lists D300 as one merchant
            // with a total of 0.000.
            Assert.Equal((1, "Non Achived", "0.000"), (views[1].NumberOfMerchants, views[1].Status, views[1].Total));
            Assert.Equal(1, Assert.Single(await Get<List<CommissionSchemaView>>($"/Commission/GetAllSchemasPerCommissionCycle?commissionCycleId={s.Transaction}&distributionChannelId=0&dealerCode=D200&includeNonAchived=true")).NumberOfMerchants);
            // D300 has no result, so filtering by it with includeNonAchived=false leaves nothing.
            Assert.Empty(await Get<List<CommissionSchemaView>>($"/Commission/GetAllSchemasPerCommissionCycle?commissionCycleId={s.Transaction}&distributionChannelId=0&dealerCode=D300&includeNonAchived=false"));
        }

        [Fact]
        public async Task GetPendingCommissionCycles_lists_todays_evaluated_or_paid_transactions()
        {
            // Only today's Evaluated transaction is listed: the UnApprove run of today and the
            // Paid run of yesterday are both left out.
            var evaluated = Seed(DateTime.Today.AddHours(1), "Dealer", ("D100", 0, 10, (long)Evaluated));
            Seed(DateTime.Today.AddHours(2), "Dealer", ("D100", 0, 10, (long)UnApprove));
            Seed(DateTime.Today.AddDays(-1), "Dealer", ("D100", 0, 10, (long)Paid));
            var cycle = Assert.Single(await Get<List<CommissionCycleView>>("/Commission/GetPendingCommissionCycles?dealerCode=D100"));
            Assert.Equal((evaluated.Transaction, "Evaluated", "10.000", 1, "admin"), (cycle.CommissionCycleId, cycle.Status, cycle.CommissionCycleTotal, cycle.NumberOfSchemata, cycle.CreatedBy));
            // A dealer with no result yields an empty list.
            Assert.Empty(await Get<List<CommissionCycleView>>("/Commission/GetPendingCommissionCycles?dealerCode=D999"));
        }

        [Fact]
        public async Task GetAllSchemas_lists_each_schema_with_its_cycle_channel()
        {
            // Seed with no results still creates the schema that GetAllSchemas returns.
            var s = Seed(Run, "Dealer");
            var schema = Assert.Single(await Get<List<SchemaView>>("/Commission/GetAllSchemas"));
            Assert.Equal((s.Schema, "Prepaid Activations", "Direct", "Dealer"), (schema.Id, schema.Name, schema.ChannelMemberSalesType, schema.ChannelMemberType));
        }
    }
}

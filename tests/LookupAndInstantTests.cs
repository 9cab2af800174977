/*
 * Covers the lookup lists, the channel-member performance and commission report endpoints, and the
 * instant calculation endpoints that gather member histories and send them to calculation. Members
 * D100, D200 and S10, the regions, the areas and the history records are not seeded in these
 * tests, so the expected names and amounts depend on data already present when the API starts. The
 * failure tests point ExtendedServicesURL or HistoriesURL at a loopback address on port 9 for the
 * requests and restore the variable in finally, so the change cannot leak into later tests.
 * Background calculation is observed by polling the Log table.
 */
using EVBERO.CommissionEngine.BackendAPIs.DataContract;
using EVBERO.CommissionEngine.Core.Domain;
using Xunit;
using static EVBERO.CommissionEngine.Common.DataContract.StatusEnum;

namespace CommissionApi.Tests
{
    public class LookupAndInstantTests : ApiTest
    {
        public LookupAndInstantTests(ApiFixture api) : base(api) { }

        /// <summary>
        /// Flattens each lookup to "Id Name". An entry with an empty name therefore reads as its id
        /// and a trailing space, like "3 ".
        /// </summary>
        private async Task<string[]> Names(string endpoint)
        {
            return (await Get<List<LookupView>>("/Commission/" + endpoint)).Select(l => l.Id + " " + l.Name).ToArray();
        }

        [Fact]
        public async Task GetRequesterClasses_lists_the_channel_member_classes()
        {
            Assert.Equal(new[] { "1 Dealer", "2 Distributor" }, await Names("GetRequesterClasses"));
        }

        [Fact]
        public async Task GetRegions_lists_the_regions()
        {
            Assert.Equal(new[] { "1 North", "2 South" }, await Names("GetRegions"));
        }

        [Fact]
        public async Task GetAreas_lists_the_areas()
        {
            Assert.Equal(new[] { "1 Downtown", "2 Harbour", "3 " }, await Names("GetAreas"));
        }

        [Fact]
        public async Task GetRequesterDetails_lists_the_dealers_with_their_area()
        {
            var dealer = (await Get<List<DealerView>>("/Commission/GetRequesterDetails")).First();
            Assert.Equal((1L, "D100", "North Star Mobile", "Downtown", 10L, 1L, 2L), (dealer.ID, dealer.Code, dealer.Name, dealer.Area, dealer.DistributorID.Value, dealer.RegionID.Value, dealer.SegmentID.Value));
        }

        [Fact]
        public async Task RealTimeCalculation_answers_an_empty_result()
        {
            // The raw body is read instead of deserialized, because the expected answer is the
            // empty JSON object "{}".
            var response = await api.Client.GetAsync("/Commission/RealTimeCalculation?dateform=2026-11-01&dateto=2026-11-30&channelMemberCode=D100");
            Assert.Equal("{}", await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Builds the performance query for one member, with dateto fixed at Nov 30 and dateform
        /// defaulting to Nov 1.
        /// </summary>
        private static string Performance(string code, string from = "2026-11-01")
        {
            return $"/Commission/GetChannelMemberPerformanc?dateform={from}&dateto=2026-11-30&channelMemberCode={code}";
        }

        [Fact]
        public async Task GetChannelMemberPerformanc_measures_the_results_against_the_target()
        {
            Seed(Run, "Dealer", ("D100", 0, 10, (long)Approve), ("D100", 1, 5, (long)Approve), ("D200", 0, 7, (long)Approve));
            var performance = await Get<ChannelMemberPerformanc>(Performance("D100"));
            // D100's two results sum to an EarnedCommission of 10 + 5 = 15 and count as 2
            // achievements against a target of 20, so AchievedPercentage is 2 / 20 = 0.1. D200's
            // result is not counted, and Message stays null on success.
            Assert.Equal((0.1, 2, 20, 15.0, null), (performance.AchievedPercentage, performance.NumberAchievement, performance.NumberTargets, performance.EarnedCommission, performance.Message));
            using var db = api.Db();
            // The single call writes two Log rows whose titles start with "Debug Time
            // performance".
            Assert.Equal(2, db.Set<Log>().Count(l => l.Title.StartsWith("Debug Time performance")));
        }

        [Fact]
        public async Task GetChannelMemberPerformanc_explains_unknown_members_missing_targets_and_no_records()
        {
            // An unknown code, a member with no target range (D200) and a window after the run
            // (from Nov 11) each come back as a performance object that carries only a message.
            Assert.Equal("Channel Member Code Not Exist", (await Get<ChannelMemberPerformanc>(Performance("D999"))).Message);
            Assert.Equal("Channel Member Code is not have range value", (await Get<ChannelMemberPerformanc>(Performance("D200"))).Message);
            Assert.Equal("No records for the provided Channel Member Code", (await Get<ChannelMemberPerformanc>(Performance("D100", "2026-11-11"))).Message);
        }

        // D100's two results come from an order and an upgrade record.
        private void SeedHistories()
        {
            Seed(Run, "Dealer", ("D100", 0, 10, (long)Approve), ("D100", 1, 5, (long)UnApprove));
            using var db = api.Db();
            // Ordered by ID, the first master datum gets an OrderHistory and the second an
            // UpgradeHistory, with Name set to the matching kind so the report can read plan and
            // id from it.
            var data = db.Set<MasterDatum>().OrderBy(m => m.ID).ToList();
            data[0].Name = "OrderHistory";
            data[0].OrderHistory = new OrderHistory { OrderId = "O-1", Plan = "Gold", PlanPrice = 200 };
            data[1].Name = "UpgradeHistory";
            data[1].UpgradeHistory = new UpgradeHistory { UpgradeId = "U-1", NewPlan = "Platinum", NewPrice = 80 };
            db.SaveChanges();
        }

        [Fact]
        public async Task GetCommissionReport_reports_the_members_commissions_by_day()
        {
            SeedHistories();
            var report = Assert.Single(await Get<List<CommissionReport>>("/Commission/GetCommissionReport?dateform=2026-11-01&dateto=2026-11-30&channelMemberCode=D100&activityType=None"));
            // Totals are 10 + 5 = 15. The Approve and UnApprove rows add one each to the connected
            // and pending counts. PayOutList holds one entry per day from Nov 1 to Nov 30, which
            // is 30 entries.
            Assert.Equal((15.0, 15.0, 1, 1, 0, 30), (report.TotalCommission, report.PayOutAmount, report.NumberConnected, report.NumberPending, report.NumberReject, report.PayOutList.Count));
            // The order record is reported as NewConnection with its Plan and OrderId, and the
            // upgrade as DueService with its NewPlan and UpgradeId.
            Assert.Equal(new[] { ("NewConnection", "Gold", "O-1"), ("DueService", "Platinum", "U-1") }, report.Commissions.OrderBy(c => c.Id).Select(c => (c.Activity, c.PlanName, c.DataId)));
            Assert.Equal(20, report.TargetAchievement[0].Target);
            // Index 9 is the tenth day, Nov 10, formatted dd/MM/yyyy. Both results fall on that
            // day, so it carries 15 and an achievement of 2.
            Assert.Equal(("10/11/2026", 15.0, 2), (report.PayOutList[9].Date, report.PayOutList[9].Amount, report.TargetAchievement[9].Achievement));
            var toRunDay = Assert.Single(await Get<List<CommissionReport>>("/Commission/GetCommissionReport?dateform=2026-11-01&dateto=2026-11-10&channelMemberCode=D100&activityType=None"));
            // Ending the range on Nov 10 still includes the run's results and gives 10 daily
            // entries.
            Assert.Equal((15.0, 10), (toRunDay.TotalCommission, toRunDay.PayOutList.Count));
        }

        [Fact]
        public async Task GetCommissionReport_filters_by_activity_buckets_by_month_and_explains_missing_members()
        {
            SeedHistories();
            // A range over about two and a half months is bucketed by month from the start day:
            // 05/10, 05/11 and 05/12. The NewConnection filter keeps only the order's 10, which
            // appears under 05/11.
            var byMonth = Assert.Single(await Get<List<CommissionReport>>("/Commission/GetCommissionReport?dateform=2026-10-05&dateto=2026-12-20&channelMemberCode=D100&activityType=NewConnection"));
            Assert.Equal(new[] { ("05/10/2026", 0.0), ("05/11/2026", 10.0), ("05/12/2026", 0.0) }, byMonth.PayOutList.Select(p => (p.Date, p.Amount)));
            Assert.Equal(new[] { "O-1" }, byMonth.Commissions.Select(c => c.DataId));
            // Here the end day (15) is before the start day (20). The buckets still carry the
            // 20th, and the run's 10 appears under 20/11.
            var endDayEarlier = Assert.Single(await Get<List<CommissionReport>>("/Commission/GetCommissionReport?dateform=2026-09-20&dateto=2026-11-15&channelMemberCode=D100&activityType=NewConnection"));
            Assert.Equal(new[] { ("20/09/2026", 0.0), ("20/10/2026", 0.0), ("20/11/2026", 10.0) }, endDayEarlier.PayOutList.Select(p => (p.Date, p.Amount)));
            // An unknown member yields a single report that carries only the not-found message.
            Assert.Equal("Channel member code is not found", Assert.Single(await Get<List<CommissionReport>>("/Commission/GetCommissionReport?dateform=2026-11-01&dateto=2026-11-30&channelMemberCode=D999&activityType=None")).Message);
        }

        [Fact]
        public async Task ProcessInstantCalculation_sends_each_members_histories_to_the_trial_calculation()
        {
            var details = await Get<List<DealerInstantCommissionDetails>>("/Commission/ProcessInstantCalculation?fromDate=2026-11-01&toDate=2026-11-30");
            // Members come back in the order D100, D200, S10, each with the histories found for
            // the range and the amount the calculation returned per record.
            Assert.Equal(new[] { "D100", "D200", "S10" }, details.Select(d => d.ChannelCode));
            Assert.All(details, d => Assert.True(d.IsSuccess));
            var orders = details[0].Orders.OrderHistories;
            // Each history record is returned with its fields as an orderData dictionary and one
            // evaluation result, here 20 for O-1 and 5 for O-2.
            Assert.Equal(new[] { ("O-1", 20.0), ("O-2", 5.0) }, orders.Select(o => (o.orderData["OrderId"], Assert.Single(o.evaluationResult).Amount)));
            Assert.Equal(16, Assert.Single(Assert.Single(details[0].Orders.UpgradeHistories).evaluationResult).Amount);
        }

        [Fact]
        public async Task ProcessInstantCommission_notifies_each_members_histories()
        {
            var details = await Get<List<DealerInstantCommissionDetails>>("/Commmission/ProcessInstantCommission?fromDate=2026-11-01&toDate=2026-11-30");
            var payment = Assert.Single(details.Single(d => d.ChannelCode == "D200").Orders.PaymentHistories);
            Assert.Equal(("P-1", 6.0), (payment.orderData["PaymentId"], Assert.Single(payment.evaluationResult).Amount));
            var order = Assert.Single(details.Single(d => d.ChannelCode == "D200").Orders.OrderHistories);
            Assert.Equal(("O-4", 3.0), (order.orderData["OrderId"], Assert.Single(order.evaluationResult).Amount));
        }

        [Fact]
        public async Task ProcessInstantCommission_reports_and_logs_a_failed_calculation_as_a_failure()
        {
            // The original value is kept so that finally can restore it; the variable is
            // process-wide and read by the API while this test runs.
            string service = Environment.GetEnvironmentVariable("ExtendedServicesURL");
            Environment.SetEnvironmentVariable("ExtendedServicesURL", "http://127.0.0.1:9");
            try
            {
                var details = await Get<List<DealerInstantCommissionDetails>>("/Commmission/ProcessInstantCommission?fromDate=2026-11-01&toDate=2026-11-30");
                // With the calculation service unreachable, both instant endpoints mark every
                // member as failed instead of throwing.
                Assert.All(details, d => Assert.False(d.IsSuccess));
                Assert.All(await Get<List<DealerInstantCommissionDetails>>("/Commission/ProcessInstantCalculation?fromDate=2026-11-01&toDate=2026-11-30"), d => Assert.False(d.IsSuccess));
                // The upgrade record's message nests the calculation error under the
                // history-processing error.
                Assert.StartsWith("Error While Processing Upgrade History : Error While calculate UpgradeHistory data", Assert.Single(Assert.Single(details[0].Orders.UpgradeHistories).Messages));
                using var db = api.Db();
                Assert.Contains(db.Set<Log>(), l => l.Title == "Error While Processing Order History");
                // ProcessDealerTargetOfRange also answers false while the variable points at the
                // unreachable address.
                Assert.False(await Get<bool>("/Commmission/ProcessDealerTargetOfRange?fromDate=2026-11-01&toDate=2026-11-30&dealerCode=D100"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("ExtendedServicesURL", service);
            }
        }

        [Fact]
        public async Task ProcessInstantCommission_reports_an_unreachable_history_under_its_own_kind()
        {
            // Breaking the histories address makes each kind fail on its own, and each message
            // starts with its own kind's name.
            string histories = Environment.GetEnvironmentVariable("HistoriesURL");
            Environment.SetEnvironmentVariable("HistoriesURL", "http://127.0.0.1:9");
            try
            {
                var orders = (await Get<List<DealerInstantCommissionDetails>>("/Commmission/ProcessInstantCommission?fromDate=2026-11-01&toDate=2026-11-30"))[0].Orders;
                Assert.StartsWith("Error While Processing Upgrade History", Assert.Single(Assert.Single(orders.UpgradeHistories).Messages));
                Assert.StartsWith("Error While Processing Payment History", Assert.Single(Assert.Single(orders.PaymentHistories).Messages));
                Assert.StartsWith("Error While Processing Order History", Assert.Single(Assert.Single(orders.OrderHistories).Messages));
            }
            finally
            {
                Environment.SetEnvironmentVariable("HistoriesURL", histories);
            }
        }

        [Fact]
        public async Task ProcessDealerTargetOfRange_sends_the_dealer_to_the_calculation()
        {
            // The call answers true before its work is logged, so the loop polls every 100 ms, for
            // at most 5 s, until a Log row appears.
            Assert.True(await Get<bool>("/Commmission/ProcessDealerTargetOfRange?fromDate=2026-11-01&toDate=2026-11-30&dealerCode=D100"));
            using var db = api.Db();
            for (int i = 0; i < 50 && db.Set<Log>().Count() < 1; i++) await Task.Delay(100);
            // Exactly one "calculate commission" row is expected, and its details name the
            // DealerTargetOfRange calculation.
            Assert.Contains("DealerTargetOfRange", Assert.Single(db.Set<Log>().Where(l => l.Title == "calculate commission")).Details);
        }

        [Fact]
        public async Task ProcessData_sends_the_records_in_chunks_of_twenty()
        {
            // 45 records split into chunks of 20 give 20, 20 and 5, so three "calculate
            // commission" rows are expected.
            var records = Enumerable.Range(1, 45).Select(i => new Dictionary<string, string> { ["OrderId"] = "O" + i, ["CreatedBy"] = "D100", ["PlanPrice"] = "10" }).ToList();
            Assert.True(await Post<bool>("/Commmission/ProcessData?instantCommissionType=OrderHistory", records));
            using var db = api.Db();
            // Logging happens after the response, so the loop waits up to 5 s for the third row.
            for (int i = 0; i < 50 && db.Set<Log>().Count() < 3; i++) await Task.Delay(100);
            Assert.Equal(3, db.Set<Log>().Count(l => l.Title == "calculate commission"));
        }
    }
}

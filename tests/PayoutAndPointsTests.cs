/*
 * Tests the payout reports, payout resubmission and the points redemption endpoints. Payout tests
 * seed one approved transaction through SeedPayouts, attach PayoutTransaction rows to it and query
 * with the shared Filters string. The point tests work on dealers D100, D200 and D300, whose
 * balances are not seeded here, and mostly compare values before and after a call so that they do
 * not depend on the starting balance. Payment status 1 reads as ApprovedToBePaid, 2 as Paid, and 3
 * is the status the failed-payout report lists.
 */
using EVBERO.CommissionEngine.BackendAPIs.DataContract;
using EVBERO.CommissionEngine.Core.Domain;
using Xunit;
using static EVBERO.CommissionEngine.Common.DataContract.StatusEnum;

namespace CommissionApi.Tests
{
    public class PayoutAndPointsTests : ApiTest
    {
        public PayoutAndPointsTests(ApiFixture api) : base(api) { }

        /// <summary>
        /// Shared query part: the Nov 1–10 range, with area, region and segment set to 0.
        /// </summary>
        private const string Filters = "dateFrom=2026-11-01&dateTo=2026-11-10&area=0&regionId=0&segmentId=0";

        // Payouts of the seeded transaction: (dealer, amount, payment status), its schema's query
        // naming requesters 11 and 2.
        private Seeded SeedPayouts(params (string Dealer, double Amount, int Status)[] payouts)
        {
            var s = Seed(Run, "Dealer", ("D100", 0, 10, (long)Approve));
            Add(payouts.Select(p => (object)new PayoutTransaction
            {
                // GrossAmount is always Amount + 10, so a payout of 100 reports a gross of
                // 110.000.
                DealerCode = p.Dealer, Amount = p.Amount, GrossAmount = p.Amount + 10, PaymentStatusId = p.Status, SchemaID = s.Schema,
                CommissionTransactionID = s.Transaction, Payload = "bank refused", LastUpdateDate = Run.AddDays(1)
            }).ToArray());
            // A payout of no schema, which no report lists.
            Add(new PayoutTransaction { DealerCode = "D100", Amount = 9, PaymentStatusId = 3, CommissionTransactionID = s.Transaction, LastUpdateDate = Run });
            using var db = api.Db();
            // The schema's query names 11 and 2: requesterId 2 matches, while 1 does not, even
            // though "11" contains it.
            db.Set<Schema>().Single().Query = "11,2";
            db.SaveChanges();
            return s;
        }

        [Fact]
        public async Task GetFailedPayoutCommissions_lists_failed_payouts_under_the_dealers_name()
        {
            // Only D100's status-3 payout is listed. D200's status-1 payout and the status-3
            // payout without a schema are not.
            SeedPayouts(("D100", 100, 3), ("D200", 50, 1));
            var row = Assert.Single(await Get<List<FailedPayoutCommissionReport>>($"/Commission/GetFailedPayoutCommissions?{Filters}&requesterId=0"));
            // The reason detail comes from the payout's Payload, and the dealer is shown by name
            // instead of code.
            Assert.Equal(("North Star Mobile", "100.000", "110.000", "Failed", "bank refused", "Dealer, Distributor", "BankTransfer-", "Monthly"),
                (row.Dealer, row.Amount, row.GrossAmount, row.Reason, row.ReasonDetails, row.DistributionChannel, row.PaidAs, row.Cycle));
            Assert.Empty(await Get<List<FailedPayoutCommissionReport>>($"/Commission/GetFailedPayoutCommissions?{Filters}&requesterId=1"));
            Assert.Single(await Get<List<FailedPayoutCommissionReport>>($"/Commission/GetFailedPayoutCommissions?{Filters}&requesterId=2"));
            // D200 has no failed payout, so the dealer filter leaves nothing.
            Assert.Empty(await Get<List<FailedPayoutCommissionReport>>($"/Commission/GetFailedPayoutCommissions?{Filters}&requesterId=0&dealer=D200"));
        }

        [Fact]
        public async Task ResubmitPayoutCommission_puts_the_payout_back_to_be_paid()
        {
            SeedPayouts(("D100", 100, 3));
            // ID 1 is taken to be D100's failed payout, the first one SeedPayouts adds.
            var response = await api.Client.GetAsync("/Commission/ResubmitPayoutCommission?payoutTransactionID=1");
            Assert.True(response.IsSuccessStatusCode);
            using var db = api.Db();
            // Resubmitting sets the payment status to 1, the status shown as ApprovedToBePaid.
            Assert.Equal(1, db.Set<PayoutTransaction>().Single(p => p.ID == 1).PaymentStatusId);
        }

        [Fact]
        public async Task GetPayoutCommissions_lists_payouts_by_status_and_dealer()
        {
            SeedPayouts(("D100", 100, 1), ("D200", 50, 2));
            // Rows are sorted by dealer name before comparison. D200 is listed as "Blue Line
            // Telecom".
            var rows = (await Get<List<PayoutCommissionReport>>($"/Commission/GetPayoutCommissions?{Filters}&requesterId=0&paymentStatus=0&cycleFrequencyId=0")).OrderBy(r => r.Dealer).ToList();
            Assert.Equal(new[] { ("Blue Line Telecom", "Paid", "50.000"), ("North Star Mobile", "ApprovedToBePaid", "100.000") }, rows.Select(r => (r.Dealer, r.Status, r.Amount)));
            Assert.Equal("BankTransfer", rows[0].PaidAs);
            Assert.Equal(new[] { "Blue Line Telecom" }, (await Get<List<PayoutCommissionReport>>($"/Commission/GetPayoutCommissions?{Filters}&requesterId=0&paymentStatus=2&cycleFrequencyId=0")).Select(r => r.Dealer));
            Assert.Equal(new[] { "Blue Line Telecom" }, (await Get<List<PayoutCommissionReport>>($"/Commission/GetPayoutCommissions?{Filters}&dealer=D200&requesterId=0&paymentStatus=0&cycleFrequencyId=0")).Select(r => r.Dealer));
            // An unknown cycleFrequencyId or a requester the schema's query does not name leaves
            // the report empty.
            Assert.Empty(await Get<List<PayoutCommissionReport>>($"/Commission/GetPayoutCommissions?{Filters}&requesterId=0&paymentStatus=0&cycleFrequencyId=99"));
            Assert.Empty(await Get<List<PayoutCommissionReport>>($"/Commission/GetPayoutCommissions?{Filters}&requesterId=1&paymentStatus=0&cycleFrequencyId=0"));
        }

        [Fact]
        public async Task GetTotalPayoutCommissionsByStatus_totals_the_payouts_per_status()
        {
            SeedPayouts(("D100", 100, 1), ("D200", 50, 1), ("D100", 30, 2));
            var totals = await Get<List<TotalPayoutCommissions>>($"/Commission/GetTotalPayoutCommissionsByStatus?{Filters}&requesterId=0&paymentStatus=0&cycleFrequencyId=0");
            // Status 1 totals 100 + 50 = 150 and status 2 totals 30. The schema-less status-3
            // payout adds no total.
            Assert.Equal(new[] { ("ApprovedToBePaid", 1, 150.0), ("Paid", 2, 30.0) }, totals.OrderBy(t => t.StatusId).Select(t => (t.Status, t.StatusId, t.Total)));
            Assert.Empty(await Get<List<TotalPayoutCommissions>>($"/Commission/GetTotalPayoutCommissionsByStatus?{Filters}&requesterId=1&paymentStatus=0&cycleFrequencyId=0"));
        }

        [Fact]
        public async Task GetRequestedToRedeemPointsList_lists_the_reserved_points_of_each_dealer()
        {
            await Get<ResponseResult>("/Commission/RequestPointRedemption?dealerCode=D300&amount=500");
            var reserved = (await Get<PointsInfo>("/Commission/GetPointsInfo?dealerCode=D300")).ReservedPoints;
            var request = Assert.Single(await Get<List<RedeemRequest>>("/Commission/GetRequestedToRedeemPointsList"));
            // The single request carries D300's code and a quantity equal to its reserved points.
            Assert.Equal((3L, "D300", (int)reserved), (request.ID, request.DealerCode, request.Quantity));
        }

        [Fact]
        public async Task GetPointsInfo_answers_the_dealers_points()
        {
            var info = await Get<PointsInfo>("/Commission/GetPointsInfo?dealerCode=D100");
            // TotalPoint is the available 3000 plus the redeemed 500.
            Assert.Equal((1L, 3000.0, 500.0, 3500.0), (info.PointID, info.AvailablePoints, info.RedeemedPoints, info.TotalPoint));
        }

        [Fact]
        public async Task RequestPointRedemption_reserves_multiples_of_the_minimum_the_dealer_has()
        {
            var before = await Get<PointsInfo>("/Commission/GetPointsInfo?dealerCode=D300");
            // 1000 is a multiple of the 500 minimum, so it moves from available to reserved
            // points.
            Assert.True((await Get<ResponseResult>("/Commission/RequestPointRedemption?dealerCode=D300&amount=1000")).IsSuccess);
            var after = await Get<PointsInfo>("/Commission/GetPointsInfo?dealerCode=D300");
            Assert.Equal((before.AvailablePoints - 1000, before.ReservedPoints + 1000), (after.AvailablePoints, after.ReservedPoints));
        }

        [Fact]
        public async Task RequestPointRedemption_refuses_amounts_below_the_minimum_off_its_multiples_or_beyond_the_points()
        {
            async Task<ResponseResult> Request(string dealer, int amount)
            {
                return await Get<ResponseResult>($"/Commission/RequestPointRedemption?dealerCode={dealer}&amount={amount}");
            }
            Assert.Equal("Requested points must be more than or equal to 500", (await Request("D300", 400)).ErrorMessage);
            // 1200 is above the minimum but 1200 / 500 = 2.4, so it is refused as not a multiple.
            Assert.Equal("Requested points must be a multiple of 500", (await Request("D300", 1200)).ErrorMessage);
            var unavailable = await Request("D200", 500);
            // D200 cannot cover 500 points, so the request fails without an error message.
            Assert.Equal((false, null), (unavailable.IsSuccess, unavailable.ErrorMessage));
        }

        [Fact]
        public async Task SubmitPointRedemption_redeems_the_reserved_points()
        {
            await Get<ResponseResult>("/Commission/RequestPointRedemption?dealerCode=D300&amount=500");
            var before = await Get<PointsInfo>("/Commission/GetPointsInfo?dealerCode=D300");
            // The redemption is submitted for D300 by the agent "ops", and all reserved points are
            // expected to become redeemed, not just the 500 in the request.
            Assert.True(await Post<bool>("/Commission/SubmitPointRedemption?agent=ops", new[] { new RedeemRequest { ID = 1, DealerCode = "D300", Quantity = 500 } }));
            var after = await Get<PointsInfo>("/Commission/GetPointsInfo?dealerCode=D300");
            Assert.Equal((0.0, before.RedeemedPoints + before.ReservedPoints), (after.ReservedPoints, after.RedeemedPoints));
        }
    }
}

/*
 * Integration tests that call the commission report endpoints by URL and compare the returned rows
 * with data seeded through the ApiTest helpers. Most tests seed one run whose tuples give a
 * dealer, an element index, an amount and a status. They then read a report filtered by date,
 * dealer or channel, or grouped by dealer, payload or not at all. Some reports count only Approve
 * results, while the instant and summary reports also count the UnApprove one, so D200 shows 7 in
 * one report and 9 in another. Two tests seed nothing and check rows that the fixture's database
 * already holds.
 */
using EVBERO.CommissionEngine.BackendAPIs.DataContract;
using EVBERO.CommissionEngine.Core.Domain;
using Xunit;
using static EVBERO.CommissionEngine.Common.DataContract.StatusEnum;

namespace CommissionApi.Tests
{
    public class ReportTests : ApiTest
    {
        public ReportTests(ApiFixture api) : base(api) { }

        /// <summary>
        /// Seeds four results on one run. D100 gets 10 on element 0 and 5 on element 1, both
        /// approved. D200 gets an approved 7 and an unapproved 2 on element 0, so the tests can
        /// tell which reports ignore unapproved results.
        /// </summary>
        private Seeded SeedApproved(long schemaId = 0)
        {
            return SeedSchema(schemaId, Run, "Dealer", ("D100", 0, 10, (long)Approve), ("D100", 1, 5, (long)Approve), ("D200", 0, 7, (long)Approve), ("D200", 0, 2, (long)UnApprove));
        }

        [Fact]
        public async Task GetDealerGeneralReport_sums_the_approved_results_per_dealer_and_element()
        {
            // Only approved results count here: D100 is 10 + 5 = 15 and D200 is 7, with the
            // unapproved 2 left out.
            SeedApproved(7);
            var rows = await Get<List<DealerGeneralReportItem>>("/Commission/GetDealerGeneralReport?fromDate=2026-11-01&toDate=2026-12-01");
            Assert.Equal(new[] { ("D100", 15.0), ("D200", 7.0) }, rows.OrderBy(r => r.DealerCode).Select(r => (r.DealerCode, r.TotalCommission)));
            var d200 = rows.Single(r => r.DealerCode == "D200");
            // D200's Guaranteed volume is 1 because only its approved result counts, and
            // TargetExceeded still appears with a zero amount though D200 has no result on it.
            Assert.Equal(("Dealer", 1, 0.0), (d200.Channel, d200.ElementAmounts["Guaranteed"].Volume, d200.ElementAmounts["TargetExceeded"].Amount));
            Assert.Equal(new[] { "D200" }, (await Get<List<DealerGeneralReportItem>>("/Commission/GetDealerGeneralReport?dealerCode=D200")).Select(r => r.DealerCode));
            // Channel 2 matches none of the seeded rows, so the filter yields an empty list.
            Assert.Empty(await Get<List<DealerGeneralReportItem>>("/Commission/GetDealerGeneralReport?channel=2"));
        }

        [Fact]
        public async Task GetDealerEarningsReport_totals_the_merchants_results_paid_in_the_range()
        {
            SeedApproved();
            // The context is disposed after SaveChanges, so the endpoint reads the updated pay
            // dates, commissions, VAT and account names.
            using (var db = api.Db())
            {
                foreach (var result in db.Set<EvaluationResult>().ToList())
                {
                    result.CommissionCycleTransaction.CommissionCycleTransaction.PayDateFrom = new DateTime(2026, 11, 1);
                    result.CommissionCycleTransaction.CommissionCycleTransaction.PayDateTo = new DateTime(2026, 11, 30);
                    // Commission is twice the amount, so D100's two results give (10 + 5) * 2 = 30
                    // as the row Total.
                    result.Commission = result.Amount * 2;
                    result.SchemaVersion.Vat = 0.15;
                    result.BankAccount.AccountName = "Acc " + result.Dealer;
                }
                db.SaveChanges();
            }
            var row = Assert.Single(await Get<List<DealerEarningsReportItem>>("/Commission/GetDealerEarningsReport?dealerCode=D100&fromDate=2026-11-01&toDate=2026-12-01"));
            // Both D100 results fold into one merchant row with NOfRecords 2, and Date reads
            // month/year from the November 2026 pay period.
            Assert.Equal(("D100", "North Star Mobile", 2, 30.0, 0.15, "Acc D100", "11/2026"), (row.MerchantCode, row.MerchantName, row.NOfRecords, row.Total, row.SchemaVat, row.AccountName, row.Date));
        }

        [Fact]
        public async Task GetDealerRevenueShareReport_names_the_channel_of_each_row()
        {
            // No seeding happens here, so the rows come from data the fixture's database already
            // holds.
            var rows = await Get<List<DealerRevenueShareReportItem>>("/Commission/GetDealerRevenueShareReport?fromDate=2026-10-01&toDate=2026-10-31");
            Assert.Equal(new[] { ("D100", "Dealer", 150.5), ("D200", "Distributor", 80.0) }, rows.Select(r => (r.DealerCode, r.Channel, r.TotalRevenueShareCommission)));
        }

        [Fact]
        public async Task GetInstantCommissionReport_pivots_the_element_amounts_per_dealer()
        {
            var s = SeedApproved();
            Add(new PayoutTransaction { DealerCode = "D100", SchemaID = s.Schema, CommissionTransactionID = s.Transaction, PaymentStatusId = 2, Payload = "batch-7", Amount = 15 });
            var rows = await Get<List<InstantCommissionDetails>>("/Commission/GetInstantCommissionReport?dateFrom=2026-11-10&dateTo=2026-11-10&groupType=Dealer");
            // Unapproved results count here, so D200's Guaranteed is 7 + 2 = 9; only D100 has a
            // payout with status id 2, which reads as Paid.
            Assert.Equal(new[] { ("D100", 10.0, 5.0, "Paid"), ("D200", 9.0, 0.0, "Not Paid") }, rows.Select(r => (r.Dealer, r.Guaranteed, r.TargetExceeded, r.PaymentStatus)));
            // The single payout's payload appears once for each of D100's two results, joined with
            // a comma and a space.
            Assert.Equal("batch-7, batch-7", rows[0].Payload);
        }

        [Fact]
        public async Task GetInstantCommissionReport_keeps_rows_uncategorized_merges_them_by_payload_and_filters_dates()
        {
            SeedApproved();
            // dateTo and the dealer stay fixed, and only the start date and the grouping vary.
            string url(string from, string group)
            {
                return $"/Commission/GetInstantCommissionReport?dateFrom={from}&dateTo=2026-11-30&dealerCode=D200&groupType={group}";
            }
            var rows = await Get<List<InstantCommissionDetails>>(url("2026-11-01", "Uncategorized"));
            // Uncategorized keeps D200's two results as separate rows, in the order asserted.
            Assert.Equal(new[] { "IMSI4", "IMSI3" }, rows.Select(r => r.IMSI));
            var merged = Assert.Single(await Get<List<InstantCommissionDetails>>(url("2026-11-01", "Payload")));
            // Payload grouping merges both D200 rows into one, with Guaranteed 7 + 2 = 9 and no
            // dealer code.
            Assert.Equal((9.0, null), (merged.Guaranteed, merged.Dealer));
            // Starting on 2026-11-11 leaves out the cycle dated 2026-11-10, so nothing comes back.
            Assert.Empty(await Get<List<InstantCommissionDetails>>(url("2026-11-11", "Uncategorized")));
        }

        [Fact]
        public async Task GetCommissionSummaryReport_reports_customer_base_and_amounts_per_dealer()
        {
            var s = SeedApproved();
            AddDealerData(s, "D100", "D200");
            Add(new PayoutTransaction { DealerCode = "D100", SchemaID = s.Schema, CommissionTransactionID = s.Transaction, PaymentStatusId = 2, Amount = 12 });
            var rows = await Get<List<CommissionSummary>>("/Commission/GetCommissionSummaryReport?dateFrom=2026-11-01&dateTo=2026-11-30&groupType=Dealer");
            // AddDealerData gives D100 a prepaid base of 10 and D200 a base of 20, both with
            // target 40. CalculatedAmount counts unapproved results, so D200 is 9. PayoutAmount
            // takes D100's 12 and shows 0 where no payout exists.
            Assert.Equal(new[] { ("D100", "2026-11-10", 10, 0, 40, 15.0, 12.0), ("D200", "2026-11-10", 20, 0, 40, 9.0, 0.0) },
                rows.Select(r => (r.DealerCode, r.CycleDate, r.PrepaidCustomerBase, r.PostpaidCustomerBase, r.PrepaidTarget, r.CalculatedAmount, r.PayoutAmount)));
        }

        [Fact]
        public async Task GetCommissionSummaryReport_totals_per_cycle_date_by_payload_and_answers_nothing_uncategorized()
        {
            var s = SeedApproved();
            AddDealerData(s, "D100", "D200");
            var total = Assert.Single(await Get<List<CommissionSummary>>("/Commission/GetCommissionSummaryReport?dateFrom=2026-11-01&dateTo=2026-11-30&groupType=Payload"));
            // Payload grouping collapses the dealers into one total per cycle date, with no dealer
            // code: customer base 10 + 20 = 30 and amount 15 + 9 = 24.
            Assert.Equal((null, 30, 24.0), (total.DealerCode, total.TotalCustomerBase, total.CalculatedAmount));
            // The Uncategorized grouping yields no rows for this report.
            Assert.Empty(await Get<List<CommissionSummary>>("/Commission/GetCommissionSummaryReport?dateFrom=2026-11-01&dateTo=2026-11-30&groupType=Uncategorized"));
        }

        [Fact]
        public async Task GetDealerDailyReport_reports_the_points_of_the_filtered_dealers()
        {
            var rows = await Get<List<DealerDailyReportItem>>("/Commission/GetDealerDailyReport?area=0&regionId=1&segmentId=0&summary=true");
            // With region 1 and summary on, the fixture's data yields D100 with its points and
            // distributor name, and S10 with zeros and an empty distributor.
            Assert.Equal(new[] { ("D100", 3500.0, 500.0, "Distributor"), ("S10", 0.0, 0.0, "") }, rows.Select(r => (r.DealerCode, r.TotalEarnedPoints, r.TotalRedeemedPoints, r.Distributor)));
            // With summary off, the single D200 row carries a null distributor rather than an
            // empty string.
            Assert.Null(Assert.Single(await Get<List<DealerDailyReportItem>>("/Commission/GetDealerDailyReport?dealer=D200&area=0&regionId=0&segmentId=0&summary=false")).Distributor);
        }
    }
}

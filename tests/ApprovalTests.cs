/*
 * Exercises the Commission endpoints that move evaluation results between statuses by calling the
 * API over HTTP and then reading the stored results back to see which rows changed. Each test
 * seeds one transaction at Run with a list of (dealer, …, amount, status) results, posts the
 * seeded transaction and schema ids, and compares the stored statuses position by position with
 * the order in which they were seeded. The transaction-wide approve, reject and suspend calls
 * change only the UnApprove rows. Schema-wide approve keeps a Paid row and schema-wide reject
 * keeps a RejectPayment row, while schema-wide suspend changes every row. Failure is read from the
 * IsSuccess and ErrorMessage of a ResponseResult, or from a boolean body.
 */
using EVBERO.CommissionEngine.BackendAPIs.DataContract;
using Xunit;
using static EVBERO.CommissionEngine.Common.DataContract.StatusEnum;

namespace CommissionApi.Tests
{
    public class ApprovalTests : ApiTest
    {
        public ApprovalTests(ApiFixture api) : base(api) { }

        /// <summary>
        /// Projects Results() to their StatusID so that a whole table can be checked in one assert;
        /// in every test here, position i holds the i-th result passed to Seed.
        /// </summary>
        private long[] Statuses()
        {
            return Results().Select(r => r.StatusID).ToArray();
        }

        [Fact]
        public async Task ApproveCommissionTransaction_approves_the_unapproved_results_of_its_schemas()
        {
            // Only the UnApprove row should change; the New row for D200 shows that approval does
            // not lift other statuses.
            var s = Seed(Run, "Dealer", ("D100", 0, 10, (long)UnApprove), ("D200", 1, 5, (long)New));
            var response = await Post<ResponseResult>($"/Commission/ApproveCommissionTransaction?commissionTransactionId={s.Transaction}&approvedBy=ann&includeNonAchived=false");
            Assert.True(response.IsSuccess);
            Assert.Equal(new[] { (long)Approve, (long)New }, Statuses());
            // UpdatedBy takes the approvedBy query value, so the approved row records "ann".
            Assert.Equal("ann", Results()[0].UpdatedBy);
        }

        [Fact]
        public async Task ApproveCommissionTransaction_fails_for_a_missing_transaction()
        {
            // No test seeds the id 42, so the endpoint finds no cycle transaction and answers with
            // an unsuccessful result instead of throwing.
            var response = await Post<ResponseResult>("/Commission/ApproveCommissionTransaction?commissionTransactionId=42&approvedBy=ann&includeNonAchived=false");
            Assert.False(response.IsSuccess);
            Assert.Equal("cycle transactions not found", response.ErrorMessage);
        }

        [Fact]
        public async Task RejectCommissionTransaction_rejects_unapproved_results_and_fails_when_there_are_none()
        {
            var s = Seed(Run, "Dealer", ("D100", 0, 10, (long)UnApprove), ("D200", 1, 5, (long)Approve));
            Assert.True((await Post<ResponseResult>($"/Commission/RejectCommissionTransaction?commissionTransactionId={s.Transaction}")).IsSuccess);
            Assert.Equal(new[] { (long)Reject, (long)Approve }, Statuses());

            // After the first reject no UnApprove row is left, so the same call now fails with its
            // "not found" message instead of succeeding with nothing to change.
            var again = await Post<ResponseResult>($"/Commission/RejectCommissionTransaction?commissionTransactionId={s.Transaction}");
            Assert.False(again.IsSuccess);
            Assert.Equal("Evaluation results not found for this cycle transactions", again.ErrorMessage);
        }

        [Fact]
        public async Task ApproveCycleTransactionSchema_approves_any_status_but_the_trap_statuses()
        {
            // Suspend counts as approvable here, so D200's Suspend row becomes Approve; only the
            // Paid row keeps its status.
            var s = Seed(Run, "Dealer", ("D100", 0, 10, (long)UnApprove), ("D100", 1, 5, (long)Paid), ("D200", 0, 7, (long)Suspend));
            var response = await Post<ResponseResult>($"/Commission/ApproveCycleTransactionSchema?commissionTransactionId={s.Transaction}&schemaId={s.Schema}&approvedBy=bob&includeNonAchived=false");
            Assert.True(response.IsSuccess);
            Assert.Equal(new[] { (long)Approve, (long)Paid, (long)Approve }, Statuses());
        }

        [Fact]
        public async Task RejectCycleTransactionSchema_skips_the_trap_statuses()
        {
            var s = Seed(Run, "Dealer", ("D100", 0, 10, (long)UnApprove), ("D100", 1, 5, (long)RejectPayment));
            Assert.True((await Post<ResponseResult>($"/Commission/RejectCycleTransactionSchema?commissionTransactionId={s.Transaction}&schemaId={s.Schema}")).IsSuccess);
            Assert.Equal(new[] { (long)Reject, (long)RejectPayment }, Statuses());
        }

        [Fact]
        public async Task SuspendCommissionTransaction_suspends_the_unapproved_results()
        {
            var s = Seed(Run, "Dealer", ("D100", 0, 10, (long)UnApprove), ("D200", 1, 5, (long)Approve));
            Assert.True((await Post<ResponseResult>($"/Commission/SuspendCommissionTransaction?commissionTransactionId={s.Transaction}")).IsSuccess);
            Assert.Equal(new[] { (long)Suspend, (long)Approve }, Statuses());
        }

        [Fact]
        public async Task SuspendCycleTransactionSchema_suspends_every_result_trap_statuses_included()
        {
            // Unlike the schema-wide approve and reject calls, the schema-wide suspend also
            // overwrites the Paid row, so both rows end as Suspend.
            var s = Seed(Run, "Dealer", ("D100", 0, 10, (long)UnApprove), ("D100", 1, 5, (long)Paid));
            Assert.True((await Post<ResponseResult>($"/Commission/SuspendCycleTransactionSchema?commissionTransactionId={s.Transaction}&schemaId={s.Schema}")).IsSuccess);
            Assert.Equal(new[] { (long)Suspend, (long)Suspend }, Statuses());
        }

        [Fact]
        public async Task CheckCycleEligiblility_answers_per_requested_status()
        {
            var s = Seed(Run, "Dealer", ("D100", 0, 10, (long)UnApprove));
            // Local helper that sends the status as its numeric value, matching the long statusId
            // the endpoint reads.
            async Task<bool> Check(long transaction, EVBERO.CommissionEngine.Common.DataContract.StatusEnum status)
            {
                return await Post<bool>($"/Commission/CheckCycleEligiblility?cycleTransactionID={transaction}&statusId={(long)status}");
            }
            // A transaction holding an UnApprove result is eligible for Approve, Reject and
            // Suspend, but not for Paid.
            Assert.True(await Check(s.Transaction, Approve));
            Assert.True(await Check(s.Transaction, Reject));
            Assert.True(await Check(s.Transaction, Suspend));
            Assert.False(await Check(s.Transaction, Paid));
            // This id is one past the seeded transaction and is checked before the next Seed call,
            // so it stands for a transaction that does not exist and must answer false.
            Assert.False(await Check(s.Transaction + 1, Approve));
            // A transaction whose only result is already Paid is eligible for none of the three
            // moves.
            var paid = Seed(Run, "Dealer", ("D100", 0, 10, (long)Paid));
            Assert.False(await Check(paid.Transaction, Approve));
            Assert.False(await Check(paid.Transaction, Reject));
            Assert.False(await Check(paid.Transaction, Suspend));
        }

        [Fact]
        public async Task ChangeEvaluationResultStatus_changes_the_listed_dealers_and_keeps_the_old_amount()
        {
            // dealerCodes=D100 selects both D100 rows, but only the UnApprove one changes: the
            // Paid row keeps both its status and its amount of 5, and D200 stays UnApprove.
            var s = Seed(Run, "Dealer", ("D100", 0, 10, (long)UnApprove), ("D100", 1, 5, (long)Paid), ("D200", 0, 7, (long)UnApprove));
            Assert.True(await Post<bool>($"/Commission/ChangeEvaluationResultStatus?cycleTransactionID={s.Transaction}&schemaID={s.Schema}&dealerCodes=D100&status={(long)Reject}&changedBy=eve&newAmount=12.5"));
            var results = Results();
            Assert.Equal(new[] { (long)Reject, (long)Paid, (long)UnApprove }, results.Select(r => r.StatusID));
            // The changed row takes newAmount 12.5 as Amount and keeps its seeded 10 in OldAmount,
            // with changedBy stored as UpdatedBy.
            Assert.Equal((12.5, 10.0, "eve"), (results[0].Amount, results[0].OldAmount, results[0].UpdatedBy));
            Assert.Equal(5, results[1].Amount);
        }

        [Fact]
        public async Task ChangeEvaluationResultStatus_refuses_invalid_input_and_unmatched_dealers()
        {
            var s = Seed(Run, "Dealer", ("D100", 0, 10, (long)UnApprove));
            // Builds the change URL for one dealer. No newAmount is given, so these calls test
            // validation only.
            string url(long transaction, long status, string dealer)
            {
                return $"/Commission/ChangeEvaluationResultStatus?cycleTransactionID={transaction}&schemaID={s.Schema}&dealerCodes={dealer}&status={status}&changedBy=eve";
            }
            // These three calls use 99 (an unknown status), transaction 0, and D999 (a dealer with
            // no row), and each must answer false.
            Assert.False(await Post<bool>(url(s.Transaction, 99, "D100")));
            Assert.False(await Post<bool>(url(0, (long)Reject, "D100")));
            Assert.False(await Post<bool>(url(s.Transaction, (long)Reject, "D999")));
            // None of the refused calls may have touched the seeded row.
            Assert.Equal((long)UnApprove, Results()[0].StatusID);
        }

        [Fact]
        public async Task ChangeCommissionStatus_sets_every_result_and_refuses_an_unknown_status()
        {
            // This route is spelled "Commmission" and called with GET, as in the other tests that
            // use it. It sets every result to the new status, Paid included.
            Seed(Run, "Dealer", ("D100", 0, 10, (long)UnApprove), ("D200", 1, 5, (long)Paid));
            Assert.True(await Get<bool>($"/Commmission/ChangeCommissionStatus?newStatus={(int)Evaluated}"));
            Assert.Equal(new[] { (long)Evaluated, (long)Evaluated }, Statuses());
            // An unknown status is rejected with a 400 response whose body is the message, which
            // BadRequest returns.
            Assert.Equal("The provided status is not recognized", await BadRequest("/Commmission/ChangeCommissionStatus?newStatus=99"));
        }
    }
}

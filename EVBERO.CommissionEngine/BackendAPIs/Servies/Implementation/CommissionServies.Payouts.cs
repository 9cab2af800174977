/*
 * Builds commission payout reports in two shapes: one row per payout transaction, or running
 * totals per payment status. Both public methods follow the same path. They extend dateTo to the
 * end of its day and, when any dealer or location filter is set, resolve requester codes through
 * the lookups integration. They then load payout transactions through the unit of work and fetch
 * the schemas those transactions reference in one query. Only transactions whose schema loaded and
 * whose schema query names the requester, as checked by QueryNamesRequester, reach the output.
 */
using EVBERO.CommissionEngine.BackendAPIs.DataContract;
using EVBERO.CommissionEngine.BackendAPIs.Servies.Interface;
using EVBERO.CommissionEngine.Core.Domain;
using EVBERO.CommissionEngine.Core.Persistence.Interfaces;
using EVBERO.CommissionEngine.DummyData;
using EVBERO.CommissionEngine.ExternalIntegrations;
using EVBERO.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace EVBERO.CommissionEngine.BackendAPIs.Servies.Implementation
{
    public partial class CommissionServies : ICommissionServies
    {
        public async Task<List<PayoutCommissionReport>> GetPayoutListModal(DateTime? dateFrom, DateTime? dateTo, string distributor, string area, int regionId, int segmentId, string dealer, int paymentStatus, int requesterId, long cycleFrequencyId)
        {
            List<PayoutCommissionReport> transactions = new();
            // Moves dateTo to the last millisecond of its day, so a dateTo at midnight becomes
            // 23:59:59.999 and transactions later that same day still fall inside the range.
            if (dateTo != null)
                dateTo = ((DateTime)dateTo).AddDays(1).AddMilliseconds(-1);

            var requesters = new List<RequesterDto>();
            var requestersCode = new List<string>();
            // Any set filter turns code filtering on. A null area counts as set too, because only
            // the exact string "0" means no area.
            bool filterRequesterCodes = !string.IsNullOrWhiteSpace(dealer) || !string.IsNullOrWhiteSpace(distributor) || area != "0" || regionId > 0 || segmentId > 0;
            if (filterRequesterCodes)
            {
                requesters = await LookupsIntegration.GetRequesterDetailsWithFilter(dealer, distributor, area, regionId, segmentId);
                // If the lookup returns null, the code list stays empty while filterRequesterCodes
                // is still passed on as true.
                if (requesters != null)
                    requestersCode = requesters.Select(x => x.Code).ToList();
            }
            var payoutTransactions = await unitOfWork.PayoutTransactions.GetPayoutTransactionsInclude(dateFrom, dateTo, dealer, paymentStatus, cycleFrequencyId, filterRequesterCodes, requestersCode);
            if (payoutTransactions != null && payoutTransactions.Count > 0)
            {
                // Ids may repeat, one per transaction; they only feed the Contains predicate, so
                // all referenced schemas load in a single call.
                var schemasIds = payoutTransactions.ToList().Select(p => p.SchemaID).ToList();
                // GroupBy keeps each dealer's rows together, ordered by the position where that
                // dealer first appears, so the output is grouped by dealer.
                var groupBy = payoutTransactions.GroupBy(p => p.DealerCode);
                var schemas = await unitOfWork.Schemas.ListAllAsync(p => schemasIds.Contains(p.ID));

                foreach (var item in groupBy)
                    foreach (var payoutTransaction in item.ToList())
                    {
                        // A transaction with no SchemaID has no loaded schema and is left out.
                        var schema = schemas.FirstOrDefault(p => p.ID == payoutTransaction.SchemaID);
                        // The requester filter matches the requesterId as a whole number in the
                        // schema query, so requesterId 1 does not match 11 or 21. A requesterId
                        // of 0 keeps every schema.
                        if (schema != null && (QueryNamesRequester(schema.Query, requesterId) || requesterId == 0))
                        {

                            var row = new PayoutCommissionReport();
                            // Formats to three decimals, so 12.5 becomes "12.500".
                            row.Amount = string.Format("{0:0.000}", payoutTransaction.Amount);
                            row.GrossAmount = string.Format("{0:0.000}", payoutTransaction.GrossAmount);
                            row.Cycle = payoutTransaction.CommissionTransaction.Cycle.ID.ToString();
                            row.Schema = schema.Name;
                            row.CycleDate = (DateTime)payoutTransaction.CommissionTransaction.RunDateTime;
                            row.Dealer = payoutTransaction.DealerCode;
                            row.Status = ((Common.DataContract.PaymentStatusEnum)payoutTransaction.PaymentStatusId).ToString();
                            // Treats CommissionMeritedClassId as a comma list of requester numbers
                            // and maps each to its Requester enum name with underscores shown as
                            // spaces. "1,2" yields two names joined by ", ". A non-numeric entry
                            // makes int.Parse throw.
                            row.DistributionChannel = string.Join(", ", schema.CommissionMeritedClassId.Split(',').Select(c => ((Common.DataContract.Requester)int.Parse(c)).ToString().Replace("_", " ")));
                            // A schema without a payment method gets an empty PaidAs rather than
                            // an enum name.
                            row.PaidAs = schema.PaymentMethod != null ? ((Common.DataContract.PaymentMethod)schema.PaymentMethod).ToString() : "";
                            row.PaymentDate = payoutTransaction.LastUpdateDate;
                            transactions.Add(row);
                        }
                    }
            }
            // Empty when no transactions load or none pass the schema and requester checks.
            return transactions;
        }

        public async Task<List<TotalPayoutCommissions>> GetTotalPayoutCommissions(DateTime? dateFrom, DateTime? dateTo, string distributor, string area, int regionId, int segmentId, string dealer, int paymentStatus, int requesterId, long cycleFrequencyId)
        {
            // Uses the same date, requester and schema filtering as GetPayoutListModal, but sums
            // Amount per status instead of emitting a row per transaction.
            List<TotalPayoutCommissions> transactions = new();
            if (dateTo != null)
                dateTo = ((DateTime)dateTo).AddDays(1).AddMilliseconds(-1);
            var requesters = new List<RequesterDto>();
            var requestersCode = new List<string>();
            bool filterRequesterCodes = !string.IsNullOrWhiteSpace(dealer) || !string.IsNullOrWhiteSpace(distributor) || area != "0" || regionId > 0 || segmentId > 0;
            if (filterRequesterCodes)
            {
                requesters = await LookupsIntegration.GetRequesterDetailsWithFilter(dealer, distributor, area, regionId, segmentId);
                if (requesters != null)
                    requestersCode = requesters.Select(x => x.Code).ToList();
            }
            var payoutTransactions = await unitOfWork.PayoutTransactions.GetPayoutTransactionsInclude(dateFrom, dateTo, dealer, paymentStatus, cycleFrequencyId, filterRequesterCodes, requestersCode);
            if (payoutTransactions != null && payoutTransactions.Count > 0)
            {
                var schemasIds = payoutTransactions.ToList().Select(p => p.SchemaID).ToList();
                var groupBy = payoutTransactions.GroupBy(p => p.DealerCode);
                var schemas = await unitOfWork.Schemas.ListAllAsync(p => schemasIds.Contains(p.ID));
                foreach (var item in groupBy)
                    foreach (var payoutTransaction in item.ToList())
                    {
                        var schema = schemas.FirstOrDefault(p => p.ID == payoutTransaction.SchemaID);
                        if (schema != null && (QueryNamesRequester(schema.Query, requesterId) || requesterId == 0))
                        {
                            var statusId = payoutTransaction.PaymentStatusId;
                            var status =
 ((Common.DataContract.PaymentStatusEnum)payoutTransaction.PaymentStatusId).ToString();
                            var amount = payoutTransaction.Amount;
                            // Entries are found by status name with a linear search and appear in
                            // the order statuses are first seen. Amounts 10, 20 and 5 with one
                            // status plus 7 with another give two entries, totalling 35 and 7.
                            int index = transactions.FindIndex(t => t.Status == status);
                            if (index >= 0)
                            {
                                var entry = transactions.ElementAt(index);
                                entry.Total = entry.Total + amount;
                            }
                            else
                            {
                                transactions.Add(new TotalPayoutCommissions{Total = amount, Status = status, StatusId = statusId });
                            }
                        }
                    }
            }

            // One entry per distinct status among the kept transactions, or an empty list when
            // none are kept.
            return transactions;
        }

        // The schema query names the requester as a whole number: requester 1 is not named by 11.
        private static bool QueryNamesRequester(string query, int requesterId)
        {
            // The lookbehind and lookahead reject a digit on either side. With query "a=1 or
            // b=12", requester 2 finds only the 2 inside 12, which is preceded by 1, so it does
            // not match. A null query makes Regex.IsMatch throw.
            return System.Text.RegularExpressions.Regex.IsMatch(query, $@"(?<!\d){requesterId}(?!\d)");
        }
    }
}

/*
 * Builds two reports from commission data. CommissionReport loads approved revenue-share
 * evaluation results, keeps dealers listed among the channel members' revenue-share codes, builds
 * one row per dealer from its master data, and adds up gross, net and return amounts from its
 * elements. GetFailedPayoutCommissionReport can first narrow to dealer codes from a requester
 * lookup. It then loads failed payout transactions and their schemas, and turns each transaction
 * that matches a schema into a formatted row. Both methods read through unitOfWork and
 * LookupsIntegration, which the class supplies.
 */
using EVBERO.CommissionEngine.BackendAPIs.DataContract;
using EVBERO.CommissionEngine.BackendAPIs.Servies.Interface;
using EVBERO.CommissionEngine.Common.DataContract;
using EVBERO.CommissionEngine.Core.Domain;
using EVBERO.CommissionEngine.Core.Persistence.Interfaces;
using EVBERO.CommissionEngine.DummyData;
using EVBERO.CommissionEngine.ExternalIntegrations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace EVBERO.CommissionEngine.BackendAPIs.Servies.Implementation
{
    public partial class CommissionServies: ICommissionServies
    {
        public async Task<List<DealerRevenueShareReportItem>> CommissionReport(string dealerCode, DateTime? fromDate, DateTime? toDate, int? channel)
        {
            var result = new List<DealerRevenueShareReportItem>();

            try
            {
                // Normalises the filters: a channel of zero or less counts as none, and a blank
                // dealer code becomes null so the query below skips the dealer filter.
                channel = (channel.HasValue && channel.Value > 0) ? channel : null;
                dealerCode = string.IsNullOrWhiteSpace(dealerCode) ? null : dealerCode;

                var requestersList = await LookupsIntegration.GetChannelMembers();

                int approvedStatus = (int)PaymentStatusEnum.ApprovedToBePaid;
                // Takes only revenue-share results in approved status. The run-date range includes
                // fromDate and excludes toDate, and a null bound leaves that side open. Master
                // dealer data and each result's element are loaded with the results.
                var evaluationResults = await unitOfWork.EvaluationResults.ListAllAsync(e => e.SchemaID == (int)SchemaEnum.RevenueShareScheme &&
                    e.StatusID == approvedStatus
                    && (dealerCode == null || e.Dealer == dealerCode)
                    && (fromDate == null || e.CycleTransaction.RunDateTime >= fromDate)
                    && (toDate == null || e.CycleTransaction.RunDateTime < toDate)
                    , e => e.MasterDatum.DealerCommissionData, e => e.Element);

                if (evaluationResults != null && evaluationResults.Count > 0)
                {
                    // Groups the results by dealer and keeps a group only if its dealer code
                    // appears in the revenue-share codes of any channel member. Each group
                    // therefore yields at most one report row.
                    var resultsGroupedByDealerCode = evaluationResults.GroupBy(r => r.Dealer).Where(r => requestersList.SelectMany(c => c.RevShareCodes).Contains(r.Key)).ToList();
                    if (resultsGroupedByDealerCode != null && resultsGroupedByDealerCode.Count > 0)
                    {
                        // The reward-element list is taken from the schema of the first result in
                        // the first group and is then used for every dealer.
                        List<Element> fullElementList = resultsGroupedByDealerCode[0].First().Schema.Elements.ToList();
                        resultsGroupedByDealerCode.ForEach(evaluationResultsGroup =>
                        {
                            // Dealer master records come from the first result of the group and
                            // are narrowed to record numbers that appear among the channel
                            // members' revenue-share codes.
                            var filteredDealerRecords = evaluationResultsGroup.First().MasterDatum.DealerCommissionData.Where(c =>
                            {
                                if (requestersList.Count() == 0 || requestersList.SelectMany(r => r.RevShareCodes).Contains(c.RecordNumber))
                                {
                                    return true;
                                }
                                return false;
                            }).ToList();

                            DealerRevenueShareReportItem row = null;
                            evaluationResultsGroup.ToList().ForEach(r =>
                            {
                                // The row is looked up in the output by dealer code. The group's
                                // first result creates it, and later results in the same group
                                // reuse it and add to its totals.
                                row = result.Where(e => e.DealerCode == r.Dealer).FirstOrDefault();
                                if (row == null)
                                {
                                    // The dealer's master record is the one whose record number
                                    // equals the dealer code. If none matches, the name, area and
                                    // code fields stay null and every count is 0.
                                    var dealerInfo = filteredDealerRecords.Where(c => c.RecordNumber == r.Dealer).FirstOrDefault();
                                    RequesterDto requester = null;
                                    if (dealerInfo != null)
                                    {
                                        // The distributor is the channel member whose legacy code
                                        // equals the dealer's parent. If none matches, both
                                        // distributor codes fall back to the parent value itself
                                        // and the name stays null.
                                        requester = requestersList.Where(rl => rl.LegacyCode == dealerInfo.ParentR).FirstOrDefault();
                                    }
                                    // Each count is parsed from a master-data text column, and
                                    // text that fails to parse gives 0. The last two spend columns
                                    // parse as double, so "12.5" gives 12.5, while the integer
                                    // columns turn "12.5" into 0.
                                    row = new DealerRevenueShareReportItem()
                                    {
                                        EvaluationTransactionID = r.ID,
                                        DistributorCode = requester != null ? requester.RevShareCode : dealerInfo?.ParentR,
                                        DistributorLegacyCode = requester != null ? requester.LegacyCode : dealerInfo?.ParentR,
                                        DistributorName = requester?.RequesterName,
                                        DealerCode = r.Dealer,
                                        DealerLegacyCode = dealerInfo?.RecordNumber,
                                        DealerName = dealerInfo?.DealerName,
                                        Area = dealerInfo?.Area,
                                        EcomSubmissionsCount = dealerInfo != null && int.TryParse(dealerInfo.G, out int g_value) ? g_value : 0,
                                        EcomDeliveryCount = dealerInfo != null && int.TryParse(dealerInfo.H, out int h_value) ? h_value : 0,
                                        EcomFulfilmentCount = dealerInfo != null && int.TryParse(dealerInfo.I, out int i_value) ? i_value : 0,
                                        EcomAssistanceSubmissionsCount = dealerInfo != null && int.TryParse(dealerInfo.J, out int j_value) ? j_value : 0,
                                        EcomNamingCheckCount = dealerInfo != null && int.TryParse(dealerInfo.K, out int k_value) ? k_value : 0,
                                        PosItemsValueIssued = dealerInfo != null && int.TryParse(dealerInfo.L, out int l_value) ? l_value : 0,
                                        PosItemsValueCollected = dealerInfo != null && int.TryParse(dealerInfo.M, out int m_value) ? m_value : 0,
                                        PosOldItemsValueIssued = dealerInfo != null && int.TryParse(dealerInfo.N, out int n_value) ? n_value : 0,
                                        PosOldItemsValueCollected = dealerInfo != null && int.TryParse(dealerInfo.O, out int o_value) ? o_value : 0,
                                        PosVehiclesCollected = dealerInfo != null && int.TryParse(dealerInfo.P, out int p_value) ? p_value : 0,
                                        GrnDsrt = dealerInfo != null && int.TryParse(dealerInfo.Q, out int q_value) ? q_value : 0,
                                        GrnCeiling = dealerInfo != null && double.TryParse(dealerInfo.R, out double r_value) ? r_value : 0,
                                        ExActualSpend = dealerInfo != null && double.TryParse(dealerInfo.S, out double s_value) ? s_value : 0,
                                        ExReturn = 0,
                                        ExTotalSpend = 0,
                                        ExPercentage = 0
                                    };
                                    result.Add(row);
                                }

                                // A result whose element has no Result adds nothing to the row,
                                // but the row has already been created for it above.
                                var elements = new[] { r.Element }.Where(e => e.Result != null).ToList();
                                if (elements == null || elements.Count == 0) return;
                                // Picks the results in this dealer's group whose element code is
                                // marked as a reward element in the first schema's element list.
                                var filteredRewardingElems = evaluationResultsGroup.Where(r => new[] { r.Element }.Select(e => e.Code).Intersect(fullElementList.Where(f => f.Reward == true).Select(e => e.Code)).Any()).ToList();

                                double grossAmount = 0;
                                double netAmount = 0;

                                if (filteredRewardingElems.Count>0)
                                {
                                    filteredRewardingElems.ForEach(r =>
                                    {
                                        // Adds the gross and net amounts of each picked element,
                                        // skipping any element where the value is null.
                                        grossAmount += new[] { r.Element }.Where(e => e.Result != null && e.Result.GrossAmount != null).Select(e => e.Result.GrossAmount.Value).Sum();
                                        netAmount += new[] { r.Element }.Where(e => e.Result != null && e.Result.Amount != null).Select(e => e.Result.Amount.Value).Sum();
                                    });  
                                }

                                // Only elements with code G feed the earning totals, and only
                                // elements with code R feed Returns. An element with any other
                                // code leaves the row unchanged.
                                Element gross = new[] { r.Element }.Where(e => e.Code == ElementsCodes.G).FirstOrDefault();
                                Element returns = new[] { r.Element }.Where(e => e.Code == ElementsCodes.R).FirstOrDefault();
                                if (gross != null)
                                {
                                    // Each G element adds its gross amount to the gross earning
                                    // and its Amount to the net earning.
                                    row.RevShareEarningGross += gross.Result?.GrossAmount;
                                    row.RevShareEarningNet += gross.Result?.Amount;
                                }

                                if (returns != null)
                                {
                                    row.Returns += returns.Result?.Amount;
                                }
                            });
                        });
                    }

                }

            }
            catch (Exception ex)
            {
                // Any exception during the build makes the method return null instead of a partial
                // list.
                result = null;
            }

            return result;
        }

        public async Task<List<FailedPayoutCommissionReport>> GetFailedPayoutCommissionReport(DateTime? dateFrom, DateTime? dateTo, string distributor , string area , int regionId , int segmentId, string dealer , int requesterId)
        {
            List<FailedPayoutCommissionReport> failedPayoutCommissionReportList = new List<FailedPayoutCommissionReport>();
            FailedPayoutCommissionReport row;
            // Moves dateTo to the last millisecond of its day so the whole end day is included,
            // for example a midnight value becomes 23:59:59.999 of that day.
            if (dateTo.HasValue)
                dateTo = dateTo.Value.AddDays(1).AddMilliseconds(-1);
            List<RequesterDto> requesterDetails = new List<RequesterDto>();
            List<string> dealers = new List<string>();
            // An area of "0" means no area filter. A null area is not equal to "0", so it also
            // turns on the requester search.
            bool isRequesterSearch = !string.IsNullOrWhiteSpace(dealer) || !string.IsNullOrWhiteSpace(distributor) || area != "0" || regionId > 0 || segmentId > 0;
            if (isRequesterSearch)
            {
                // The dealer codes of the matching requesters become the filter list. A null
                // lookup result leaves that list empty.
                requesterDetails = await LookupsIntegration.GetRequesterDetailsWithFilter(dealer,distributor,area,regionId,segmentId);
                if (requesterDetails != null)
                    dealers = requesterDetails.Select(x=>x.Code).ToList();
            }
            // The failed-transaction query gets the date range, the dealer text, the search flag
            // and the looked-up dealer codes.
            var payoutTransactionList = await unitOfWork.PayoutTransactions.GetPayoutTransactionsFailedInclude(dateFrom,dateTo,dealer,isRequesterSearch,dealers);
            var payoutResult = payoutTransactionList.ToList();
            // Collects each distinct schema ID so that all needed schemas load in one query, and
            // then matches them in memory for each transaction.
            var schemaIDs = payoutResult.Where(x => x.SchemaID.HasValue).Select(p => p.SchemaID.Value).ToList();
            schemaIDs = schemaIDs.Distinct().ToList();
            var commissionSchemas = await unitOfWork.Schemas.ListAllAsync(p => schemaIDs.Contains(p.ID));
            var schemas = commissionSchemas.ToList();

            foreach (var transaction in payoutResult)
            {
                // A transaction whose SchemaID matches no loaded schema, or that has none, is
                // left out.
                var schema = schemas.FirstOrDefault(m => m.ID == transaction.SchemaID);
                // The requester filter matches the requesterId as a whole number in the schema
                // query. A requesterId of 0 turns the filter off.
                if (schema != null && (QueryNamesRequester(schema.Query, requesterId) || requesterId == 0))
                {
                    // The schema must have a payment method here, because Value on an empty
                    // nullable throws InvalidOperationException.
                    var paymentMethodEnum = (PaymentMethod)schema.PaymentMethod.Value;
                    // Amounts are shown with three decimals, so 12.5 becomes "12.500". Reason is
                    // the name of the payment status.
                    row = new FailedPayoutCommissionReport()
                    {
                        PayoutTransactionID = transaction.ID,
                        Amount = string.Format("{0:0.000}", transaction.Amount),
                        GrossAmount = string.Format("{0:0.000}", transaction.GrossAmount),
                        Cycle = transaction.CommissionTransaction.Cycle.Name,
                        Schema = schema.Name,
                        CycleDate = transaction.CommissionTransaction.RunDateTime.Value,
                        Dealer = transaction.DealerCode,
                        Reason = ((Common.DataContract.PaymentStatusEnum)transaction.PaymentStatusId).ToString(),
                        ReasonDetails = transaction.Payload,
                        DistributionChannel = string.Join(", ", schema.CommissionMeritedClassId.Split(',').Select(c => ((Requester)int.Parse(c)).ToString().Replace("_", " "))),
                        PaidAs = $"{paymentMethodEnum.ToString()}{(paymentMethodEnum == PaymentMethod.BankTransfer ? "-" : string.Empty)}",
                        PaymentDate=transaction.LastUpdateDate
                    };
                    failedPayoutCommissionReportList.Add(row);
                }
            }
            // Rows keep the order of the transaction query, and transactions without a schema or a
            // requester match are left out.
            return failedPayoutCommissionReportList;
        }
    }
}

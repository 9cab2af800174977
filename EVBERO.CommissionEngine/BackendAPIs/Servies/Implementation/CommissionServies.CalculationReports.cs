/*
 * Builds two per-dealer commission reports from approved results of the commission-calculation
 * schema, filtered by optional channel, dealer code and a run-date range. Both methods clean their
 * filters the same way, load matching evaluation results with their activation and element, group
 * them by dealer, and label each dealer's channel from the first result in its group. The general
 * report sums amounts per element into a column dictionary, padded with zero entries so every
 * dealer has the same columns. The revenue-share report lists each result as its own row in SIM or
 * bonus buckets, chosen by schema name, and adds the dealer's name from the stocks-portal worker
 * list. Each method returns an empty list when nothing matches and null when any exception is
 * raised.
 */
using System.Linq.Expressions;
using EVBERO.CommissionEngine.BackendAPIs.DataContract;
using EVBERO.CommissionEngine.BackendAPIs.Servies.Interface;
using EVBERO.CommissionEngine.Common.DataContract;
using EVBERO.CommissionEngine.Core.Domain;
using EVBERO.CommissionEngine.Core.Persistence.Interfaces;
using EVBERO.CommissionEngine.DummyData;
using EVBERO.CommissionEngine.ExternalIntegrations;

namespace EVBERO.CommissionEngine.BackendAPIs.Servies.Implementation;

public partial class CommissionServies : ICommissionServies
{
    // Read by GetRevenueShareReport only, which no endpoint reaches; nothing assigns it.
    private readonly IStocksPortalWorkerRepository stocksPortalWorkerRepository;
    /// <summary>
    /// Returns one item per dealer code, with element amounts keyed by element name and a total
    /// commission. Every amount is rounded to three decimals.
    /// </summary>
    public async Task<List<DealerGeneralReportItem>?> GetReportForCommissionCalculation(int? channel, string? dealerCode,
        DateTime? fromDate, DateTime? toDate)
    {
        List<DealerGeneralReportItem>? reportItems = new List<DealerGeneralReportItem>();

        // A channel of zero or below is treated like null, which turns the channel condition off
        // instead of matching nothing.
        channel = (channel == null || channel <= 0) ? null : channel;
        // An empty or whitespace dealer code also means "all dealers".
        dealerCode = (string.IsNullOrWhiteSpace(dealerCode)) ? null : dealerCode;

        try
        {
            int approvedStatus = (int)IntegrationConstants.TransactionStatuses.CGApproved;

            // Each optional condition is written as "matches or parameter is null", so a null
            // parameter drops that condition from the query. The run-date range is half-open. For
            // example, from 1 March to 1 April keeps every March run but not a run at exactly
            // midnight on 1 April.
            var evaluationResults = await unitOfWork.EvaluationResults.ListAllAsync(e => e.SchemaID == (long?)IntegrationConstants.TransactionTypes.CommissionCalculation
                && e.StatusID == approvedStatus
                && (e.MasterDatum.Activation.ActivatedByClassID == channel || channel == null)
                && (e.Dealer == dealerCode || dealerCode == null)
                && (e.CycleTransaction.RunDateTime >= fromDate || fromDate == null)
                && (e.CycleTransaction.RunDateTime < toDate || toDate == null),
                    e => e.MasterDatum.Activation, e => e.Element);
            if (evaluationResults != null && evaluationResults.Count > 0)
            {
                // Results with the same Dealer value form one report item. A dealer whose results
                // span several channels is labelled by the first result only.
                var dealerEvaluationResults = evaluationResults.GroupBy(r => r.Dealer).ToList();
                if (dealerEvaluationResults != null && dealerEvaluationResults.Count > 0)
                {
                    // The column list comes from the schema of the very first result. Because the
                    // query pins a single SchemaID, that list serves as the common set of columns
                    // for all dealers.
                    var elementColumns = dealerEvaluationResults[0].First().Schema.Elements.ToList();
                    foreach (var dealerResults in dealerEvaluationResults)
                    {

                        // The numeric class ID is cast to the Requester enum and its name is shown
                        // with underscores turned into spaces. An ID with no enum name prints as
                        // its number.
                        DealerGeneralReportItem reportItem = new DealerGeneralReportItem
                        {
                            DealerCode = dealerResults.Key,
                            Channel = ((Requester)dealerResults.First().MasterDatum.Activation.ActivatedByClassID).ToString().Replace("_"," ")
                        };

                        reportItem.ElementAmounts = new Dictionary<string, EvaluatedElementDetails>();

                        //Summarize per element
                        var dealerResultsElements = dealerResults.OrderBy(er => er.Element.Ordinal).ToList();
                        // Results are merged per element name. For example, two results for one
                        // element with amounts 10.1234 and 5.0 give an entry with amount 10.123
                        // and volume 1, then 15.123 and volume 2.
                        foreach (var dealerResult in dealerResultsElements)
                        {
                            if (!reportItem.ElementAmounts.ContainsKey(dealerResult.Element.Name))
                            {
                                reportItem.ElementAmounts.Add(dealerResult.Element.Name, new EvaluatedElementDetails
                                {
                                    Amount = Math.Round(dealerResult.Amount, 3),
                                    ElementName = dealerResult.Element.Name,
                                    Volume = 1,
                                    Order = dealerResult.Element.Ordinal
                                });
                            }
                            else
                            {
                                // The rounding is applied to the running sum at every step, so
                                // later additions build on the already rounded value.
                                reportItem.ElementAmounts[dealerResult.Element.Name].Amount = Math.Round(reportItem.ElementAmounts[dealerResult.Element.Name].Amount + dealerResult.Amount, 3);
                                reportItem.ElementAmounts[dealerResult.Element.Name].Volume++;
                            }
                        }

                        //Fill missing elements with zero values
                        foreach (var elementColumn in elementColumns)
                        {
                            // Elements of the schema that have no result for this dealer get a
                            // zero-amount entry, so every item carries the same keys.
                            if (!reportItem.ElementAmounts.ContainsKey(elementColumn.Name))
                            {
                                reportItem.ElementAmounts.Add(elementColumn.Name, new EvaluatedElementDetails
                                {
                                    Amount = 0,
                                    ElementName = elementColumn.Name,
                                    Order = elementColumn.Ordinal
                                });
                            }
                        }

                        // The dictionary is rebuilt by inserting entries in ascending element
                        // ordinal. This places zero-filled columns among the real ones instead of
                        // after them.
                        reportItem.ElementAmounts = reportItem.ElementAmounts.OrderBy(e => e.Value.Order).ToDictionary(e => e.Key, e => e.Value);
                        // The total is the sum of the already rounded element amounts, rounded
                        // once more.
                        reportItem.TotalCommission = Math.Round(reportItem.ElementAmounts.Sum(e => e.Value.Amount), 3);

                        reportItems.Add(reportItem);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure, including in the query, yields null. Callers can therefore tell a
            // failure (null) from a search with no matches (an empty list).
            reportItems = null;
        }

        return reportItems;
    }

    /// <summary>
    /// Returns one item per dealer code, splitting revenue-share results into SIM rows and
    /// bonus-bucket rows with their totals. The query is like the general report's but leaves out
    /// zero amounts.
    /// </summary>
    public async Task<List<DealerRevenueShareReportItem>?> GetRevenueShareReport(int? channel, string? dealerCode,
        DateTime? fromDate, DateTime? toDate)
    {
        List<DealerRevenueShareReportItem>? reportItems = new List<DealerRevenueShareReportItem>();

        channel = (channel == null || channel <= 0) ? null : channel;
        dealerCode = (string.IsNullOrWhiteSpace(dealerCode)) ? null : dealerCode;

        try
        {
            int approvedStatus = (int)IntegrationConstants.TransactionStatuses.CGApproved;

            // The full worker list is fetched once per call. Each dealer's name is then looked up
            // in memory by dealer code.
            var dealers = await stocksPortalWorkerRepository.GetAll();

            // Uses the same optional-filter pattern and half-open date range as the general
            // report. In addition, results whose Amount equals zero are left out.
            var evaluationResults = await unitOfWork.EvaluationResults.ListAllAsync(e => e.SchemaID == (long?)IntegrationConstants.TransactionTypes.CommissionCalculation
                                                                                           && e.StatusID == approvedStatus
                                                                                           && e.Amount != 0
                                                                                           && (e.MasterDatum.Activation.ActivatedByClassID == channel || channel == null)
                                                                                           && (e.Dealer == dealerCode || dealerCode == null)
                                                                                           && (e.CycleTransaction.RunDateTime >= fromDate || fromDate == null)
                                                                                           && (e.CycleTransaction.RunDateTime < toDate || toDate == null),
                e => e.MasterDatum.Activation, e => e.Element);
            if (evaluationResults != null && evaluationResults.Count > 0)
            {
                var dealerEvaluationResults = evaluationResults.GroupBy(r => r.Dealer).ToList();
                if (dealerEvaluationResults != null && dealerEvaluationResults.Count > 0)
                {
                    foreach (var dealerResults in dealerEvaluationResults)
                    {

                        DealerRevenueShareReportItem reportItem = new DealerRevenueShareReportItem
                        {
                            DealerCode = dealerResults.Key,
                            Channel = ((Requester)dealerResults.First().MasterDatum.Activation.ActivatedByClassID).ToString().Replace("_", " ")
                        };

                        if (dealers != null && dealers.Count > 0)
                        {
                            // The first worker with a matching code gives the name as "first
                            // last". With no match, DealerName stays unset.
                            var dealer = dealers.FirstOrDefault(d => d.DealerCode == reportItem.DealerCode);
                            if (dealer != null)
                            {
                                reportItem.DealerName = dealer.FirstName + " " + dealer.LastName;
                            }
                        }

                        // Results whose schema name is none of the four names checked below are
                        // not placed in either list and do not count toward the totals.
                        reportItem.SIMType = new List<RevenueShare>();
                        reportItem.BonusBuckets = new List<RevenueShare>();

                        //Summarize for Buckets like MSISDN TYPES
                        var simTypeRevenueShares = dealerResults.Where(e=> e.Schema.Name == "SIMType_RS").OrderBy(er => er.Element.Ordinal).ToList();
                        // Unlike the general report, results are not merged per element. Each
                        // result becomes its own row with volume 1, so one element can appear more
                        // than once.
                        foreach (var dealerResult in simTypeRevenueShares)
                        {
                            reportItem.SIMType.Add(new RevenueShare
                            {
                                Amount = Math.Round(dealerResult.Amount, 3),
                                ElementName = dealerResult.Element.Name,
                                Volume = 1,
                                Order = dealerResult.Element.Ordinal
                            });
                        }

                        //Summarize for buckets
                        var periodicComplianceRevenueShares = dealerResults.Where(e => e.Schema.Name == "PeriodicCompliance_RS").OrderBy(er => er.Element.Ordinal).ToList();
                        // Both periodic-compliance schemas feed the same BonusBuckets list. Rows
                        // of the first schema come first, in ordinal order, followed by rows of
                        // the second.
                        foreach (var dealerResult in periodicComplianceRevenueShares)
                        {
                            reportItem.BonusBuckets.Add(new RevenueShare
                            {
                                Amount = Math.Round(dealerResult.Amount, 3),
                                ElementName = dealerResult.Element.Name,
                                Volume = 1,
                                Order = dealerResult.Element.Ordinal
                            });
                        }

                        var periodicCompliance2RevenueShares = dealerResults.Where(e => e.Schema.Name == "PeriodicCompliance2_RS").OrderBy(er => er.Element.Ordinal).ToList();
                        foreach (var dealerResult in periodicCompliance2RevenueShares)
                        {
                            reportItem.BonusBuckets.Add(new RevenueShare
                            {
                                Amount = Math.Round(dealerResult.Amount, 3),
                                ElementName = dealerResult.Element.Name,
                                Volume = 1,
                                Order = dealerResult.Element.Ordinal
                            });
                        }

                        //Seller SIM Commission
                        var sellerSimRevenueShares = dealerResults.Where(e => e.Schema.Name == "SellerSIM_RS").OrderBy(er => er.Element.Ordinal).ToList();
                        // Seller SIM rows are added after the SIM-type rows. The SIMType list is
                        // therefore ordered by ordinal within each schema, not across both.
                        foreach (var dealerResult in sellerSimRevenueShares)
                        {
                            reportItem.SIMType.Add(new RevenueShare
                            {
                                Amount = Math.Round(dealerResult.Amount, 3),
                                ElementName = dealerResult.Element.Name,
                                Volume = 1,
                                Order = dealerResult.Element.Ordinal
                            });
                        }

                        //Summarize bucket Totals
                        reportItem.TotalSIMCommission = Math.Round(reportItem.SIMType.Sum(r => r.Amount), 3);
                        // Each bucket total is the sum of its rounded rows, rounded again to three
                        // decimals.
                        reportItem.TotalBucketsCommission = Math.Round(reportItem.BonusBuckets.Sum(r => r.Amount), 3);
                        // The grand total adds the two rounded totals without rounding again.
                        reportItem.TotalRevenueShareCommission = reportItem.TotalSIMCommission + reportItem.TotalBucketsCommission;
                        reportItems.Add(reportItem);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // As in the general report, any exception during the lookups or the query returns null
            // rather than a partial list.
            reportItems = null;
        }

        return reportItems;
    }
}

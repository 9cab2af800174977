/*
 * Builds per-dealer commission reports from approved commission-transaction evaluation results.
 * Both methods run the same pipeline: normalize the channel and dealer filters, default the date
 * range to the current year, load the channel members from LookupsIntegration, query
 * unitOfWork.EvaluationResults, group the rows by Dealer, and sum Amount into rounded buckets. The
 * first method buckets by calendar month, relative to each dealer's latest run. The second buckets
 * by 7-day steps of ToCacheKey strings, also counted back from the latest run. Any exception is
 * written to the console, and the list built so far is returned.
 */
using EVBERO.CommissionEngine.BackendAPIs.DataContract;
using EVBERO.CommissionEngine.BackendAPIs.Servies.Interface;
using EVBERO.CommissionEngine.Common.DataContract;
using EVBERO.CommissionEngine.Core.Domain;
using EVBERO.CommissionEngine.Core.Persistence.Interfaces;
using EVBERO.CommissionEngine.DummyData;
using EVBERO.CommissionEngine.ExternalIntegrations;
using EVBERO.Utilities.CacheService.Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace EVBERO.CommissionEngine.BackendAPIs.Servies.Implementation
{
    public partial class CommissionServies : ICommissionServies
    {
       /// <summary>
       /// Returns one item per dealer that matches a dealer member. Each item holds the commission
       /// totals for the month of that dealer's latest run and for the two months before it.
       /// Dealers with no rows in range do not appear.
       /// </summary>
       public async  Task<List<DealerEarningsReportItem>> GetEarningsFromEvaluationByDealers(int? channel, string? dealerCode, DateTime? fromDate, DateTime? toDate)
        {
            List<DealerEarningsReportItem> results = new List<DealerEarningsReportItem>();
            try
            {
                // Zero or a negative channel becomes null, which turns off the channel condition
                // in the query. For example, channel 0 returns all channels.
                channel = channel.HasValue && channel > 0 ? channel  : null;
                // A blank dealerCode turns off the dealer condition. Any other value must equal
                // Dealer exactly in the query, so the leading-zero tolerance used later does not
                // apply to this filter.
                dealerCode = string.IsNullOrWhiteSpace(dealerCode) ? null : dealerCode;
               


                // Without fromDate or toDate the range falls back to the current calendar year of
                // the local clock; toDate itself is excluded.
                DateTime startOfYear = new DateTime(DateTime.Now.Year, 1, 1);
                // Used as an exclusive upper bound. The default range is 1 January of this year up
                // to, but not including, 1 January of next year.
                DateTime endOfYear = startOfYear.AddYears(1);


                // The member list is used twice: to decide which grouped dealers are kept, and to
                // find each dealer's Channel label.
                var requestersList = await LookupsIntegration.GetChannelMembers();

                // Members with RequesterClassType 0 count as dealers. This sequence is not
                // materialized, so each Contains call below enumerates requestersList again.
                var dealers = requestersList.Where(x => x.RequesterClassType == 0).Select(x => x.MasterId);
                int approvedStatus = (int)EvaluationResultStatus.Approved;
                // Keeps approved commission-transaction rows whose run time falls in the range. It
                // also applies the optional channel filter (on the activation's
                // ActivatedByClassID) and the optional exact dealer filter.
                var list = await unitOfWork.EvaluationResults.ListAllAsync(e => e.SchemaID == (long)XmlType.CommissionTransaction
                                                                             && (e.StatusID == approvedStatus)
                                                                             && e.CycleTransaction.RunDateTime >= (fromDate ?? startOfYear)
                                                                             && e.CycleTransaction.RunDateTime < (toDate ?? endOfYear)
                                                                             && (channel == null || e.MasterDatum.Activation.ActivatedByClassID == channel)
                                                                             && (dealerCode == null || e.Dealer == dealerCode));
                // A null or empty result skips all grouping and returns an empty list.
                if (list != null && list.Count > 0) 
                { 
                // A group is kept if its Dealer key, or the key passed through RemoveFirstZero or
                // AddFirstZero, is a dealer MasterId. Groups for codes that are not dealer members
                // are dropped.
                var groupedByDealer = list.GroupBy(r => (r.Dealer)).Where(r=>dealers.Contains(r.Key)||dealers.Contains(DealerHelper.RemoveFirstZero(r.Key))||dealers.Contains(DealerHelper.AddFirstZero(r.Key))).ToList();



                foreach (var dr in groupedByDealer)
                {
                    // The month windows are the calendar month of this dealer's latest run date
                    // and the two months before it. For example, if the last run is on 15 March,
                    // the windows are March, February and January.
                    DateTime? lastTransactionDate = dr.Max(er => er.CycleTransaction.RunDateTime);
                    // Truncates to the first day of the month at midnight, so each window starts
                    // at the beginning of a month.
                    lastTransactionDate = new DateTime(lastTransactionDate.Value.Year, lastTransactionDate.Value.Month, 1);
                    DateTime previousTransactionDate = lastTransactionDate.Value.AddMonths(-1);
                    // AddMonths rolls over the year. A last run in January gives windows for
                    // January, then December and November of the year before. With the default
                    // range those two months lie before 1 January, so their totals are 0.
                    DateTime prePreviousTransactionDate = lastTransactionDate.Value.AddMonths(-2);

                    string dealerCodeWithoutZero=dr.Key;
                        string dealerCodeWithZero = dr.Key;
                        // A key starting with "0" is taken as the with-zero form, and the helper
                        // derives the other form; any other key is taken as the without-zero form.
                        // The Channel lookup below tries both forms.
                        if (dr.Key.StartsWith("0"))
                        {
                          dealerCodeWithoutZero=    DealerHelper.RemoveFirstZero(dr.Key);
                            
                        }
                        else
                        {
                            dealerCodeWithZero=DealerHelper.AddFirstZero(dr.Key);
                        }


                    // Channel is the first member whose MasterId equals either form, shown as the
                    // text of its RequesterClassId with underscores turned into spaces. If none
                    // matches, First throws, and the catch returns only the dealers added before
                    // this one. Each total sums Amount over a half-open month window [start, start
                    // + 1 month), rounded to 3 decimals. An empty window sums to 0.
                    var item = new DealerEarningsReportItem
                    {
                        DealerCode = dr.Key,
                        Channel = requestersList.First(x=>x.MasterId== dealerCodeWithZero || x.MasterId == dealerCodeWithoutZero).RequesterClassId.ToString().Replace("_", " "),
                        LastMonthTotalCommission = Math.Round(dr.Where(e => e.CycleTransaction.RunDateTime.HasValue &&
                                                                  e.CycleTransaction.RunDateTime.Value >= lastTransactionDate.Value.Date &&
                                                                  e.CycleTransaction.RunDateTime.Value < lastTransactionDate.Value.Date.AddMonths(1))
                                                              .Sum(e => e.Amount), 3),

                        PreviousMonthTotalCommission = Math.Round(dr.Where(e => e.CycleTransaction.RunDateTime.HasValue &&
                                                                             e.CycleTransaction.RunDateTime.Value >= previousTransactionDate.Date &&
                                                                             e.CycleTransaction.RunDateTime.Value < previousTransactionDate.Date.AddMonths(1))
                                                                         .Sum(e => e.Amount), 3),

                        PrePreviousMonthTotalCommission = Math.Round(dr.Where(e => e.CycleTransaction.RunDateTime.HasValue &&
                                                                                  e.CycleTransaction.RunDateTime.Value >= prePreviousTransactionDate.Date &&
                                                                                  e.CycleTransaction.RunDateTime.Value < prePreviousTransactionDate.Date.AddMonths(1))
                                                                              .Sum(e => e.Amount), 3)
                    };
                    results.Add(item);

                }
                }
            }
            catch (Exception ex)
            {
                // The error is only printed. The caller gets the rows built so far, possibly none,
                // rather than an exception.
                Console.WriteLine($"Error :{ex}");
            }
            return results;
        }



        /// <summary>
        /// Returns one item per dealer member with six weekly totals. Five are spaced 7 days apart
        /// back from the dealer's latest run; the sixth is keyed by the dealer's smallest run key.
        /// </summary>
        public async Task<List<DealerGeneralReportItem>> GetDealerGeneralSummaryFromEvaluationByDealers(int? channel, string? dealerCode, DateTime? fromDate, DateTime? toDate)
        {
            List<DealerGeneralReportItem> results = new List<DealerGeneralReportItem>();
            try
            {
                // Same normalization as the monthly report: a non-positive channel and a blank
                // dealerCode both disable their filters.
                channel = channel.HasValue && channel > 0 ? channel : null;
                dealerCode = string.IsNullOrWhiteSpace(dealerCode) ? null : dealerCode;
               


                DateTime startOfYear = new DateTime(DateTime.Now.Year, 1, 1);
                DateTime endOfYear = startOfYear.AddYears(1);


                // .Result blocks the calling thread until the member list has loaded.
                var requestersList = LookupsIntegration.GetChannelMembers().Result;

                // Dealers are again the members with RequesterClassType 0. This sequence is
                // enumerated again on each Contains call.
                var dealers = requestersList.Where(x => x.RequesterClassType == 0).Select(x => x.MasterId);
                int approvedStatus = (int)EvaluationResultStatus.Approved;
                var list = await unitOfWork.EvaluationResults.ListAllAsync(e => e.SchemaID == (long)XmlType.CommissionTransaction
                                                                             && (e.StatusID == approvedStatus)
                                                                             && e.CycleTransaction.RunDateTime >= (fromDate ?? startOfYear)
                                                                             && e.CycleTransaction.RunDateTime < (toDate ?? endOfYear)
                                                                             && (channel == null || e.MasterDatum.Activation.ActivatedByClassID == channel)
                                                                             && (dealerCode == null || e.Dealer == dealerCode));
                // A second fetch of the member list, used only for the Channel label below.
                var requesterListDic= LookupsIntegration.GetChannelMembers().Result;
                if (list != null && list.Count > 0)
                {
                    // Unlike the monthly report, no leading-zero forms are tried. The Dealer key
                    // must equal a MasterId exactly.
                    var groupedByDealer = list.GroupBy(r => (r.Dealer)).Where(r => dealers.Contains(r.Key)).ToList();



                    foreach (var group in groupedByDealer)
                    {
                        // The key from ToCacheKey is parsed back with DateTime.Parse, so it has to
                        // be a date string that DateTime.Parse can read.
                        string currentWeekStartDate = group.Max(g => g.CycleTransaction.RunDateTime).ToCacheKey();

                        // lastWeekStart holds the parsed key of the latest run. The four earlier
                        // keys are counted back from it.
                        DateTime lastWeekStart = DateTime.Parse(currentWeekStartDate);

                        // Each key steps back a further 7 days. If the current key parses as 29
                        // April, the four earlier keys are for 22, 15, 8 and 1 April.
                        string lastWeekStartDate = lastWeekStart.AddDays(-7).ToCacheKey();
                        string lastTwoWeekStartDate = lastWeekStart.AddDays(-14).ToCacheKey();
                        string lastThreeWeekStartDate = lastWeekStart.AddDays(-21).ToCacheKey();
                        string lastFourWeekStartDate = lastWeekStart.AddDays(-28).ToCacheKey();

                        // Min compares the key strings, not the dates. The result is the earliest
                        // run's key only when the key format sorts in date order.
                        string earliestWeekStartDate = group.Min(r => r.CycleTransaction.RunDateTime.ToCacheKey());


                        // Each total sums Amount over the rows whose run key string equals that
                        // bucket's key exactly, rounded to 3 decimals. If the earliest key equals
                        // one of the other five, the same rows are counted in both totals. Channel
                        // uses First on an exact MasterId match, so a missing member throws into
                        // the catch.
                        var resultItem = new DealerGeneralReportItem
                        {
                            DealerCode = group.Key,
                            Channel = requesterListDic.First(x => x.MasterId == group.Key).RequesterClassId.ToString().Replace("_", " "),
                            CurrentWeekStartDate = currentWeekStartDate,
                            LastWeekStartDate = lastWeekStartDate,
                            LastTwoWeekStartDate = lastTwoWeekStartDate,
                            LastThreeWeekStartDate = lastThreeWeekStartDate,
                            LastFourWeekStartDate = lastFourWeekStartDate,
                            EarliestWeekStartDate = earliestWeekStartDate,

                            CurrentWeekCommissionTotal = Math.Round(group.Where(e => e.CycleTransaction.RunDateTime.HasValue &&
                                                                  e.CycleTransaction.RunDateTime.Value.ToCacheKey() == currentWeekStartDate)
                                                                 .Sum(e => e.Amount), 3),


                            LastWeekCommissionTotal = Math.Round(group.Where(e => e.CycleTransaction.RunDateTime.HasValue &&
                                                                  e.CycleTransaction.RunDateTime.Value.ToCacheKey() == lastWeekStartDate)
                                                            .Sum(e => e.Amount), 3),


                            LastTwoWeekCommissionTotal = Math.Round(group.Where(e => e.CycleTransaction.RunDateTime.HasValue &&
                                                                  e.CycleTransaction.RunDateTime.Value.ToCacheKey() == lastTwoWeekStartDate)
                                                              .Sum(e => e.Amount), 3),


                            LastThreeWeekCommissionTotal = Math.Round(group.Where(e => e.CycleTransaction.RunDateTime.HasValue &&
                                                                  e.CycleTransaction.RunDateTime.Value.ToCacheKey() == lastThreeWeekStartDate)
                                                             .Sum(e => e.Amount), 3),


                            LastFourWeekCommissionTotal = Math.Round(group.Where(e => e.CycleTransaction.RunDateTime.HasValue &&
                                                                  e.CycleTransaction.RunDateTime.Value.ToCacheKey() == lastFourWeekStartDate)
                                                           .Sum(e => e.Amount), 3),


                            EarliestWeekCommissionTotal = Math.Round(group.Where(e => e.CycleTransaction.RunDateTime.HasValue &&
                                                                  e.CycleTransaction.RunDateTime.Value.ToCacheKey() == earliestWeekStartDate)
                                                                .Sum(e => e.Amount), 3),

                        };

                        results.Add(resultItem);

                    }
                }
            }
            catch (Exception ex)
            {
                // As in the monthly report, the error is only printed, and the rows built so far
                // are returned.
                Console.WriteLine($"Error :{ex}");
            }
            return results;
        }


    }


}

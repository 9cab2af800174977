/*
 * Reads element lookups and builds per-channel-member performance and commission reports. Channel
 * members come from LookupsIntegration and commission records from unitOfWork.EvaluationResults.
 * GetCommissionReport turns those records into ListCommissionReport rows through
 * GetListCommission. It then filters them by member, date range and activity, and buckets them by
 * day or month according to GetMonthDifference. GetChannelMemberPerformanc instead compares a
 * member's record count with the first criterion's target and logs how long its lookup and query
 * took. ProcessDealersCommissions runs each member's commission processing in turn and collects a
 * success flag per member.
 */
using EVBERO.CommissionEngine.BackendAPIs.DataContract;
using EVBERO.CommissionEngine.BackendAPIs.Servies.Interface;
using EVBERO.CommissionEngine.Common.DataContract;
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
        /// <summary>
        /// Name takes precedence over Id, so a non-empty Name searches by name even when an Id is
        /// also given. With neither, every element comes back as a list; otherwise a single
        /// projected element comes back, or null when nothing matches. ModifiedAt is returned as a
        /// day-first string, or null when unset.
        /// </summary>
        public async Task<object> GetAllElement(string Name, long? Id)
        {
            // Id < 1 is false for a null Id under lifted comparison, so the explicit null test is
            // what sends a null Id down this branch.
            if (string.IsNullOrEmpty(Name) && (Id < 1 || Id == null))
            {
                var elements = await unitOfWork.Elements.ListAllAsync();
                var result = elements.Select(x => new
                {
                    x.ID,
                    x.Name,
                    x.ForeignName,
                    ModifiedAt = x.ModifiedAt.HasValue ? x.ModifiedAt.Value.ToString("dd/MM/yyyy HH:mm:ss") : null
                }).ToList();

                return result;

            }
            else if (!string.IsNullOrEmpty(Name))
            {
                // Matches either Name or ForeignName exactly; when several elements match, only
                // the first projected row is returned.
                var elements = await unitOfWork.Elements.ListAllAsync(x => x.Name == Name || x.ForeignName == Name);
                var result = elements.Select(x => new
                {
                    x.ID,
                    x.Name,
                    x.ForeignName,
                    ModifiedAt = x.ModifiedAt.HasValue ? x.ModifiedAt.Value.ToString("dd/MM/yyyy HH:mm:ss") : null
                }).ToList();

                return result.FirstOrDefault();
            }
            else if (Id > 0 && Id != null)
            {
                // Reached only with an empty Name and a positive Id, since the first branch took
                // every empty-Name case without one.
                var elements = await unitOfWork.Elements.ListAllAsync(x => x.ID == Id);
                var result = elements.Select(x => new
                {
                    x.ID,
                    x.Name,
                    x.ForeignName,
                    ModifiedAt = x.ModifiedAt.HasValue ? x.ModifiedAt.Value.ToString("dd/MM/yyyy HH:mm:ss") : null
                }).ToList();

                return result.FirstOrDefault();
            }

            return null;
        }

        public async Task<RealTimeCalculationResult> RealTimeCalculation(DateTime dateform, DateTime dateto, string channelMemberCode)
        {
            return new RealTimeCalculationResult();
        }

        public async Task<ChannelMemberPerformanc> GetChannelMemberPerformanc(DateTime dateform, DateTime dateto, string channelMemberCode)
        {
            ChannelMemberPerformanc result = new ChannelMemberPerformanc();

            var getChannelsStart = DateTime.Now;

            var dealers = await LookupsIntegration.GetChannelMembersByCode(channelMemberCode);

            // The whole seconds elapsed, minutes included, and the milliseconds beyond them.
            var getChannelsElapsed = DateTime.Now - getChannelsStart;
            await unitOfWork.Logs.LogToDb("Debug Time performance GetChannelMemberByCode", LogType.Information, $"Log Time Performance pluginEndDate S:{(int)getChannelsElapsed.TotalSeconds} MS: {getChannelsElapsed.Milliseconds}", "");


            // The lookup by code may return several members, and only one whose Code equals the
            // requested code exactly is used.
            RequesterDto dealer = dealers.Find(x => x.Code == channelMemberCode);

            if (dealer == null)
            {
                result.Message = "Channel Member Code Not Exist";
                return result;
            }


            // Only the first criterion is used for the target, so it must exist and carry a value
            // other than zero before the ratio below.
            if (!dealer.Criterias.Any() || !dealer.Criterias[0].Target.HasValue || dealer.Criterias[0].Target == 0)
            {
                result.Message = "Channel Member Code is not have range value";
                return result;
            }

            // This second timing covers the report query and the ratio work. It is logged whether
            // or not records were found, but not on the two early returns above.
            var dataQueryStart = DateTime.Now;

            List<EvaluationResult> dealerCommissionReport = await unitOfWork.EvaluationResults.GetCommissionReport(dateform, dateto, channelMemberCode);

            if (dealerCommissionReport.Any())
            {

                // Sums Amount over every record the query returns for the range, whatever its
                // status.
                double totalCommission = dealerCommissionReport.Sum(item => item.Amount);

                // Achievement ratio is record count over the first criterion's target, not the
                // amount earned. Example: 7 records against a target of 20 gives 0.35.
                decimal achPercentage = dealerCommissionReport.Count / (decimal)dealer.Criterias.First().Target.Value;

                // Truncates rather than rounds to three places: 2 records against a target of 3
                // gives 0.6666…, stored as 0.666.
                result.AchievedPercentage = (double)(Math.Truncate(achPercentage * 1000) / 1000);
                result.NumberAchievement = dealerCommissionReport.Count;
                result.NumberTargets = dealer.Criterias.First().Target.Value;
                result.EarnedCommission = totalCommission;
            }
            else
            {
                result.Message = "No records for the provided Channel Member Code";
            }

            var dataQueryElapsed = DateTime.Now - dataQueryStart;
            await unitOfWork.Logs.LogToDb("Debug Time performance QueryChannelMemberData", LogType.Information, $"Log Time Performance pluginEndDate S:{(int)dataQueryElapsed.TotalSeconds} MS: {dataQueryElapsed.Milliseconds}", "");

            return result;
        }

        /// <summary>
        /// Counts the calendar months the two dates span inclusively, ignoring days and argument
        /// order. Example: 20/01 to 10/03 of one year gives 12*0 + 1 - 3 = -2, absolute value 2,
        /// plus 1 = 3. Two dates in the same month give 1.
        /// </summary>
        int GetMonthDifference(DateTime startDate, DateTime endDate)
        {
            int monthsApart = 12 * (startDate.Year - endDate.Year) + startDate.Month - endDate.Month;
            return Math.Abs(monthsApart)+1;
        }

        /// <summary>
        /// Returns one CommissionReport per member considered; a member without usable records gets
        /// an entry with only its code and a message. An empty member list or an unknown code
        /// returns a single entry holding only a message.
        /// </summary>
        public async Task<List<CommissionReport>> GetCommissionReport(DateTime dateform, DateTime dateto, string channelMemberCode, ActivityTypeEnums activityType)
        {
            List<CommissionReport> result = new List<CommissionReport>();

            var dealers = await LookupsIntegration.GetChannelMembers();

            if (!dealers.Any())
            {
                result.Add(new CommissionReport()
                {
                    Message = "Realers List from salespoint is empty"
                });

                return result;
            }

            if (!string.IsNullOrEmpty(channelMemberCode))
            {
                // Exact code match; when nothing matches, a single message-only entry is returned
                // instead of reports.
                dealers = dealers.FindAll(x => x.Code == channelMemberCode);
                if (!dealers.Any())
                {
                    result.Add(new CommissionReport()
                    {
                        Message = "Channel member code is not found"
                    });
                    return result;
                }
            }

            foreach (var dealer in dealers)
            {
                // Fetched inside the loop, so each member costs one repository query for the
                // range.
                List<ListCommissionReport> allCommissions = await GetListCommission(dateform, dateto, dealer.Code);

                if (dealer == null)
                {
                    continue;
                }

                // The repository query already takes the same range, the whole day of dateto
                // included.
                List<ListCommissionReport> Commissions = allCommissions.Where(x => x.Date >= dateform && x.Date < dateto.Date.AddDays(1)).ToList();

                // This first check looks at the rows before the date filter; its message depends
                // on whether the query returned any rows at all.
                if (allCommissions.Count(x => x.ChannelMemberCode == dealer.Code) == 0)
                {
                    string message = "";

                    if (allCommissions.Count() > 0)
                    {
                        message = "Channel Member don't have any commission reports";
                    }
                    else
                    {
                        message = "No Commission reports founds for the provided activity type";
                    }

                    result.Add(new CommissionReport()
                    {
                        ChannelMemberCode = dealer.Code,
                        Message = message
                    });
                    continue;
                }
                else if (Commissions.Count(x => x.ChannelMemberCode == dealer.Code) == 0)
                {
                    string message = "";
                    if (Commissions.Count() > 0)
                    {
                        message = "Channel Member Code is Not Exist in the Provided time range";

                    }
                    if (Commissions.Count() == 0)
                    {
                        message = "Channel Member Code is Not Having any commission reports";
                    }
                    result.Add(new CommissionReport()
                    {
                        ChannelMemberCode = dealer.Code,
                        Message = message
                    });
                    continue;
                }

                // Keeps only rows whose Dealer value equals this member's code.
                Commissions = Commissions.Where(x => x.ChannelMemberCode == dealer.Code).ToList();

                if (activityType != ActivityTypeEnums.None)
                {
                    // Activity is compared as the enum name, the same strings GetListCommission
                    // assigns. Rows whose MasterDatum name is not one of the three mapped names
                    // carry an empty Activity and drop out whenever a type is chosen.
                    Commissions = Commissions.Where(x => x.Activity == activityType.ToString()).ToList();
                }
                // A result of 1 means both dates lie in one calendar month and buckets are daily;
                // two or more gives monthly buckets.
                int numberMonth = GetMonthDifference(dateform, dateto);

                List<PayOutListReport> PayOutList = new List<PayOutListReport>();
                List<TargetAchievementReport> TargetAchievementList = new List<TargetAchievementReport>();

                // Only the first criterion's target is used, or 0 when there are no criteria. The
                // same target is put on every bucket, not split across days or months.
                int? dealertarget = dealer.Criterias.Any() ? dealer.Criterias.First().Target : 0;

                if (numberMonth < 2)
                {
                    // One bucket per calendar day from dateform to dateto inclusive, zero-filled.
                    // Example: 01/05 to 03/05 yields three entries even when no record falls on
                    // 02/05.
                    for (DateTime day = dateform.Date; day.Date <= dateto.Date; day = day.AddDays(1))
                    {
                        double amount = 0;
                        // Every commission made on that day falls into its bucket, and their
                        // BillAmounts are summed.
                        var data = Commissions.Where(x => x.Date.Date == day);
                        if (data.Any())
                        {
                            amount = data.Sum(x => x.BillAmount);
                        }

                        PayOutList.Add(new PayOutListReport() { Date = day.ToString("dd/MM/yyyy"), Amount = amount });

                        TargetAchievementList.Add(new TargetAchievementReport()
                        {
                            Achievement = Commissions.Count(x => x.Date.Date == day),
                            Target = dealertarget.HasValue ? dealertarget.Value : 0,
                            Date = day.ToString("dd/MM/yyyy")
                        });
                    }
                }
                else
                {
                    // Monthly buckets step from dateform's own day-of-month, up to the month that
                    // holds dateto. Example: 20/01 to 10/03 visits 20/01, 20/02 and 20/03.
                    for (DateTime day = dateform.Date; new DateTime(day.Year, day.Month, 1) <= dateto.Date; day = day.AddMonths(1))
                    {
                        // Buckets match on year and month only, so each step sums its whole month
                        // even when dateform starts mid-month. AddMonths clamps to the month's
                        // length: starting 31/01/2024 steps to 29/02 and then 29/03. This shifts
                        // only the label day, not which records fall in the bucket.
                        var data = Commissions.Where(x => x.Date.Year == day.Year && x.Date.Month == day.Month);
                        double amount = data.Sum(x => x.BillAmount);

                        PayOutList.Add(new PayOutListReport() { Date = day.ToString("dd/MM/yyyy"), Amount = amount });

                        TargetAchievementList.Add(new TargetAchievementReport()
                        {
                            Achievement = Commissions.Count(x => x.Date.Year == day.Year && x.Date.Month == day.Month),
                            Target = dealertarget.HasValue ? dealertarget.Value : 0,
                            Date = day.ToString("dd/MM/yyyy")
                        });
                    }
                }

                // DueAmount and PayOutAmount both receive this BillAmount total. TotalCommission
                // sums EarnedCommission, which GetListCommission fills from the same Amount as
                // BillAmount.
                double total = Commissions.Sum(x => x.BillAmount);
                double totalCommission = Commissions.Sum(x => x.EarnedCommission);

                // Rows with any other status code are counted in none of the three totals.
                int connectedNumber = Commissions.Count(x => x.StatusCode == (int)CommissionStatusEnums.Earned);
                int pendingNumber = Commissions.Count(x => x.StatusCode == (int)CommissionStatusEnums.Pending);
                int rejectedNumber = Commissions.Count(x => x.StatusCode == (int)CommissionStatusEnums.Rejected);

                result.Add(new CommissionReport()
                {
                    ChannelMemberCode = dealer.Code,
                    TotalCommission = totalCommission,
                    Commissions = Commissions,
                    DueAmount = total,
                    NumberConnected = connectedNumber,
                    NumberPending = pendingNumber,
                    NumberReject = rejectedNumber,
                    PayOutAmount = total,
                    PayOutList = PayOutList,
                    TargetAchievement = TargetAchievementList
                });
            }

            return result;
        }

        /// <summary>
        /// Converts each evaluation result into one report row, picking Activity and plan details
        /// by MasterDatum.Name. A name other than the three handled leaves Activity, PlanName and
        /// DataId empty and PlanPrice at 0.
        /// </summary>
        async Task<List<ListCommissionReport>> GetListCommission(DateTime dateform, DateTime dateto, string channelMemberCode)
        {
            List<ListCommissionReport> Commissions = new List<ListCommissionReport>();

            List<EvaluationResult> result = await unitOfWork.EvaluationResults.GetCommissionReport(dateform, dateto, channelMemberCode);

            foreach (var commissionReport in result)
            {
                string Activity = "";
                if (commissionReport.MasterDatum.Name == "OrderHistory") Activity = ActivityTypeEnums.NewConnection.ToString();

                if (commissionReport.MasterDatum.Name == "UpgradeHistory") Activity = ActivityTypeEnums.DueService.ToString();

                if (commissionReport.MasterDatum.Name == "PaymentHistory") Activity = ActivityTypeEnums.PaymentCollection.ToString();

                string PlanName = "";
                double PlanPrice = 0;
                string DataID = "";

                // Each branch reads only the history object that matches MasterDatum.Name.
                if (commissionReport.MasterDatum.Name == "OrderHistory")
                {
                    PlanName = commissionReport.MasterDatum.OrderHistory.Plan;
                    PlanPrice = commissionReport.MasterDatum.OrderHistory.PlanPrice;
                    DataID = commissionReport.MasterDatum.OrderHistory.OrderId;
                }

                if (commissionReport.MasterDatum.Name == "UpgradeHistory")
                {
                    PlanName = commissionReport.MasterDatum.UpgradeHistory.NewPlan;
                    PlanPrice = commissionReport.MasterDatum.UpgradeHistory.NewPrice;
                    DataID = commissionReport.MasterDatum.UpgradeHistory.UpgradeId;
                }

                if (commissionReport.MasterDatum.Name == "PaymentHistory")
                {
                    // Payment rows get a fixed plan name and use the payment's Total as their
                    // price.
                    PlanName = "Payment";
                    PlanPrice = commissionReport.MasterDatum.PaymentHistory.Total;
                    DataID = commissionReport.MasterDatum.PaymentHistory.PaymentId;
                }

                Commissions.Add(new ListCommissionReport()
                {
                    Id = commissionReport.ID,
                    CycleId = commissionReport.CycleTransaction.CycleID,
                    Date = commissionReport.CreationDate,
                    Activity = Activity,
                    PlanName = PlanName,
                    BillAmount = commissionReport.Amount,
                    ChannelMemberCode = commissionReport.Dealer,
                    EarnedCommission = commissionReport.Amount,
                    NumberActivity = 1,
                    PlanPrice = PlanPrice,
                    CycleTransactionId = commissionReport.CycleTransactionID,
                    DataId = DataID,
                    StatusCode = commissionReport.StatusID,
                });
            }

            return Commissions;
        }

        /// <summary>
        /// Returns one entry per channel member, in lookup order, each flagged with IsSuccess.
        /// </summary>
        public async Task<List<DealerInstantCommissionDetails>> ProcessDealersCommissions(DateTime? fromDate, DateTime? toDate)
        {
            var result = new List<DealerInstantCommissionDetails>();

            // Called outside the try, so a failure here reaches the caller unwrapped.
            var lstAllRequesters = await LookupsIntegration.GetChannelMembers();


            try
            {

                foreach (var channelData in lstAllRequesters)
                {
                    var channelCommissionDetails = new DealerInstantCommissionDetails();

                    try
                    {
                        // Set before the call so that, if ProcessDealerCommissions throws, the
                        // entry added below still carries the member's code. On success this
                        // object is replaced by the one returned.
                        channelCommissionDetails.ChannelCode = channelData.Code;
                        channelCommissionDetails = await ProcessDealerCommissions(channelData.Code, fromDate, toDate, false);
                        // The success flag comes from HistoriesProcessed applied to the returned
                        // details.
                        channelCommissionDetails.IsSuccess = HistoriesProcessed(channelCommissionDetails);
                    }
                    catch (Exception ex)
                    {
                        // One member's failure is recorded on its entry and the loop moves on to
                        // the next member.
                        channelCommissionDetails.IsSuccess = false;

                    }

                    result.Add(channelCommissionDetails);
                }


            }
            catch (Exception ex)
            {
                // Anything escaping the loop is rethrown as a plain Exception carrying only the
                // original message.
                throw new Exception($"{ex.Message}");
            }




            return result;
        }
    }
}

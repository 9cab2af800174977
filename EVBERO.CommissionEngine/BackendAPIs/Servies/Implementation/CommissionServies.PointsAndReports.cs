/*
 * Builds the points, redemption and commission report results that the commission service returns.
 * Most methods get raw rows from CommissionDummyData, a stored procedure through unitOfWork, or
 * another method of the class. They then replace codes with display names from LookupsIntegration
 * before returning. The instant-commission and commission-summary reports map stored-procedure
 * rows into report items and pass them to a private grouping method chosen by a
 * ReportGroupTypeEnum value. Many methods await LongRunningOperationAsync just before returning.
 * The only class state read here is unitOfWork and MinimumAmount.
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
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace EVBERO.CommissionEngine.BackendAPIs.Servies.Implementation;

public partial class CommissionServies : ICommissionServies
{
    /// <summary>
    /// Passes the filters unchanged to CommissionDummyData, then rewrites each item's channel from
    /// one channel lookup fetched per call, however many rows come back.
    /// </summary>
    public async Task<List<DealerRevenueShareReportItem>> GetDealerRevenueShareReport(int? channel, string? dealerCode, DateTime? fromDate, DateTime? toDate)
    {
        List<DealerRevenueShareReportItem> lstResult = await CommissionDummyData.GetDealerRevenueShareReport( channel,  dealerCode,  fromDate,  toDate);

                
        #region lookups

        var lstChannelsResults = await LookupsIntegration.GetSystemChannelMemberCode();
        // Only the member ID and name are kept, and ToList materialises them so the loop below
        // scans a list rather than re-running the projection for every dealer.
        var lstChannel = lstChannelsResults.Select(x => new { x.ChannelMemberID, x.Name }).ToList();

        #endregion


        foreach (var dealer in lstResult)
        {
            // The channel field arrives holding a numeric member ID and is overwritten with the
            // matching channel name. A channel value that is not an integer makes int.Parse throw,
            // and an ID with no matching lookup keeps the ID.
            dealer.Channel = lstChannel.FirstOrDefault(d => d.ChannelMemberID.Equals(int.Parse(dealer.Channel)))?.Name ?? dealer.Channel;
        }


        // The delay runs after the channel rewriting, so the caller gets the list only once every
        // item has its name.
        await LongRunningOperationAsync();

        return lstResult;
    }

    public async Task<List<RedeemRequest>> GetRequestedToRedeemPointsList()
    {
        // The points each dealer has reserved and that wait to be redeemed.
        var list = CommissionDummyData.GetRequestedToRedeemPoints();

         // Only ID, DealerCode and Quantity are copied; any other property of the new
         // RedeemRequest objects keeps its default value.
         var selectList =  list.Select(req => new RedeemRequest
        {
            ID = req.ID,
            DealerCode = req.DealerCode,
            Quantity = req.Quantity
        }).ToList();


        await LongRunningOperationAsync();
        return selectList;
    }

    /// <summary>
    /// Copies each field of the looked-up points record into a new PointsInfo after a
    /// one-millisecond delay. GetDealerDailyReport calls this once per dealer. A null result from
    /// the data source makes the property reads throw.
    /// </summary>
    public async Task<PointsInfo> GetPointsInfo(string dealerCode)
    {
        var result = CommissionDummyData.GetPointsInfo(dealerCode);

        await LongRunningOperationAsync();

        return new PointsInfo
        {
            PointID = result.PointID,
            AvailablePoints = result.AvailablePoints,
            ExtensionData = result.ExtensionData,
            Name = result.Name,
            RedeemedPoints = result.RedeemedPoints,
            ReservedPoints = result.ReservedPoints,
            TierId = result.TierId,
            TotalPoint = result.TotalPoint
        };
    }

    /// <summary>
    /// Validates the amount against MinimumAmount before any redemption is attempted. The amount
    /// must be at least the minimum and an exact multiple of it. MinimumAmount is parsed on every
    /// check, so a non-numeric value throws and ends in "General Error". A zero minimum passes the
    /// first test and then throws on the modulo, which also ends in "General Error".
    /// </summary>
    public async Task<ResponseResult> RequestPointRedemption(string dealerCode, int amount)
    {
        ResponseResult result = new ResponseResult();
        // Starting from failure means every validation branch only has to set a message; IsSuccess
        // turns true only when the data call itself reports success.
        result.IsSuccess = false;
        try
        {


            // With MinimumAmount "100": an amount of 50 fails here, 250 passes here but leaves 50
            // in the modulo and fails the multiple check, and 300 passes both and is submitted.
            if (amount >= int.Parse(MinimumAmount))
            {
                if (amount % int.Parse(MinimumAmount) == 0)
                {
                    // The success flag is exactly the bool that the redemption call returns.
                    result.IsSuccess = CommissionDummyData.RequestPointRedemption(dealerCode, amount);
                }
                else
                {
                    result.ErrorMessage = $"Requested points must be a multiple of { MinimumAmount}";
                }
            }
            else
            {
                result.ErrorMessage = $"Requested points must be more than or equal to { MinimumAmount}";
            }
            await LongRunningOperationAsync();
            return result;


        }
        catch (Exception ex)
        {
            // The exception path returns before the delay, and the caller sees only this fixed
            // message.
            result.ErrorMessage = "General Error";
            return result;
        }
    }

    /// <summary>
    /// The result is the bool returned by CommissionDummyData.SubmitPointRedemption; an exception
    /// from the delay or from that call becomes false.
    /// </summary>
    public async Task<bool> SubmitPointRedemption(string agent, List<RedeemRequest> lstRequest)
    {
        try
        {

            await LongRunningOperationAsync();

            return CommissionDummyData.SubmitPointRedemption();
        }
        catch (Exception ex)
        {

            return false;
        }

    }

    /// <summary>
    /// Loads failed payout rows through GetFailedPayoutCommissionReport with the same filters, then
    /// replaces each row's dealer code with a requester name.
    /// </summary>
    public async Task<List<FailedPayoutCommissionReport>> GetFailedPayoutCommissions(DateTime? dateFrom, DateTime? dateTo, string distributor, string area, int regionId, int segmentId, string dealer, int requesterId)
    {

       var failedCommissions= await GetFailedPayoutCommissionReport(dateFrom,  dateTo,  distributor,  area , regionId,  segmentId,  dealer,  requesterId);

        #region lookups

        // The system lookups are fetched once per call, and all the filtering below happens in
        // memory.
        var lookups = await LookupsIntegration.GetSystemLookups();

        // Entries with SystemTableID 38 and TableEntityTypeId 1 supply the code-to-name pairs used
        // for the dealer rewrite.
        var lstchannelMemberClass = lookups.Where(x => x.SystemTableID == 38 && x.TableEntityTypeId == 1);

        var lstRegions = lookups.Where(x => x.SystemTableID == 37 && x.TableEntityTypeId == (long)SystemTableIdEnum.Areas);


        var lstAreas = lookups.Where(x => x.SystemTableID == 37 && x.TableEntityTypeId == (long)SystemTableIdEnum.Regions);

        // ToList materialises the filtered lookups once, so the per-row search below does not
        // re-filter the full lookup list for each commission.
        var lstRequestersList = lstchannelMemberClass.Select(x =>
         new { x.Code, x.LookupID, x.Name }).ToList();

        var lstRegionsList = lstRegions.Select(x =>
         new LookupView
         {
             Id = x.LookupID,
             Name = x.Name,
         }).ToList();




        var lstAreasList = lstAreas.Select(x =>
         new LookupView
         {
             Id = x.LookupID,
             Name = x.Name,
         }).ToList();
        #endregion

        foreach (var failedCommission in failedCommissions)
        {

            // The dealer code is replaced by the requester name from the class-38 lookups. A code
            // with no matching entry is kept.
            failedCommission.Dealer = lstRequestersList.FirstOrDefault(d => d.Code.Equals(failedCommission.Dealer))?.Name ?? failedCommission.Dealer;

        }


        return failedCommissions;
    }

    /// <summary>
    /// Loads the payout transaction by ID through unitOfWork and, when it exists, moves it back to
    /// the approved-to-be-paid status.
    /// </summary>
    public async Task<ResponseResult> ResubmitPayoutCommission(long payoutTransactionID)
    {
        ResponseResult result = new ResponseResult();

        try
        {
            var transaction = await unitOfWork.PayoutTransactions.GetByIdAsync(payoutTransactionID);

            // A null transaction and one with a non-positive ID both count as not found.
            if (transaction != null && transaction.ID > 0)
            {
                
                // Setting the payment status to ApprovedToBePaid puts the transaction back into the
                // payout flow; this is the whole resubmission step, and the change is saved only by
                // the update call below.
                transaction.PaymentStatusId = (int)PaymentStatusEnum.ApprovedToBePaid;
                await unitOfWork.PayoutTransactions.UpdateAsync(transaction);
                result.IsSuccess = true;
            }
            else
            {
                result.IsSuccess = false;
                result.ErrorMessage = "Payout transaction not found";
            }

            return result;
        }
        catch (Exception ex)
        {
            result.IsSuccess = false;
            // On failure the exception's own message is passed back to the caller in ErrorMessage.
            result.ErrorMessage = ex.Message;
            return result;
        }

    }


    /// <summary>
    /// Builds one report row per distinct requester that matches the filters, taking earned and
    /// redeemed totals from GetPointsInfo. The distributor name is added only when summary is true.
    /// </summary>
    public async Task<List<DealerDailyReportItem>> GetDealerDailyReport(string distributor, string area, int regionId, int segmentId, string dealer,bool summary)
    {

        List<DealerDailyReportItem> dealerDailyReportItemList = new List<DealerDailyReportItem>();

       var   requesterClasses = await LookupsIntegration.GetChannelMemberClass();

        List<RequesterDto> requesterListObj = await LookupsIntegration.GetRequesterDetailsWithFilter(dealer, distributor, area, regionId, segmentId);

        // Distinct on the anonymous type compares all four fields. Requesters with the same code,
        // distributor, address and region give one row, but two entries for the same code with
        // different addresses give two rows for that dealer.
        var requestersList  = requesterListObj.Select(x => new { x.Code, x.DistributerId, x.Address, x.RegionID }).Distinct();


       var sysArea = await LookupsIntegration.GetSystemAreas();
        var lstAreas = sysArea.Where(x => !string.IsNullOrEmpty(x.Name)).Select(x => x.Name).ToList();

       var Regions = await LookupsIntegration.GetSystemRegion();
        var lstRegions = Regions.Select(c => new LookupView
        {
            Id = c.Id,
            Name = c.Name
        }).ToList();



        foreach (var dealerobj in requestersList)
        {
            // Points are fetched one dealer at a time, each call with its own delay, so N
            // requesters mean N sequential lookups.
            var pointsInfo = await GetPointsInfo(dealerobj.Code);

            var reportItem = new DealerDailyReportItem()
            {
                DealerCode = dealerobj.Code,
                TotalRedeemedPoints = pointsInfo.RedeemedPoints,
                TotalEarnedPoints = pointsInfo.TotalPoint
            };
            // When summary is false, Distributor keeps the default value of DealerDailyReportItem.
            if (summary)
            {
                // The requester's DistributerId is matched against the LookupID values of the
                // channel member classes; with no match the distributor name is an empty string.
                var distributorObj = requesterClasses.FirstOrDefault(x => x.LookupID == dealerobj.DistributerId);
                reportItem.Distributor = distributorObj != null ? distributorObj.Name : string.Empty;
            }

            dealerDailyReportItemList.Add(reportItem);

        }

        return dealerDailyReportItemList;
    }

    /// <summary>
    /// Runs the pivot stored procedure for the date range and dealer, copies each row into
    /// InstantCommissionDetails, and groups the copies by groupType. Any exception is swallowed.
    /// The caller then gets the items mapped so far, ungrouped, or an empty list.
    /// </summary>
    public async Task<List<InstantCommissionDetails>> GetInstantCommissionReport(DateTime dateFrom, DateTime dateTo, string dealerCode, ReportGroupTypeEnum groupType)
    {
        List<InstantCommissionDetails> instantCommissionDetails = new List<InstantCommissionDetails>();
        
        try
        {             
            // The dates are formatted as "yyyy-MM-dd", so only the calendar date and not the time
            // of day reaches the procedure.
            DataTable resultSP = unitOfWork.ExecuteStoreProcedure("GetInstantCommissionPivotReport", new object[] { dateFrom.ToString("yyyy-MM-dd"), dateTo.ToString("yyyy-MM-dd"), dealerCode });
            var result = (List<GetInstantCommissionPivotReportResult>)DataTableHelper.ToList<GetInstantCommissionPivotReportResult>(resultSP);
            // Grouping runs only when rows came back; an empty or null result returns the empty
            // list created above.
            if (result != null && result.Count > 0)
            {
                foreach (var x in result)
                {
                    instantCommissionDetails.Add(new InstantCommissionDetails
                    {
                        CycleDate = x.CycleDate,
                        Dealer = x.Dealer,
                        ActivationDate = x.ActivationDate,
                        IMSI = x.IMSI,
                        PaymentStatus = x.PaymentStatus,
                        Payload = x.Payload,
                        Guaranteed = x.Guaranteed,
                        TargetExceeded = x.TargetExceeded
                    });
                }
                instantCommissionDetails =  GroupingInstantCommission(instantCommissionDetails, groupType);
            }
        }
        catch (Exception ex)
        {

        }

        await LongRunningOperationAsync();
        return instantCommissionDetails;

    }



    /// <summary>
    /// Uncategorized returns the same list instance unchanged. Dealer and Payload build new merged
    /// rows. Any other enum value leaves the new list empty. The merged rows leave ActivationDate
    /// and IMSI at their defaults, because those fields differ between the rows they combine.
    /// </summary>
    private List<InstantCommissionDetails> GroupingInstantCommission
        (List<InstantCommissionDetails> InstantCommissionDetails , ReportGroupTypeEnum reportGroup)
    {
        var data = new List<InstantCommissionDetails>();
        switch (reportGroup)
        {
            case ReportGroupTypeEnum.Uncategorized:
                {
                    data = InstantCommissionDetails;
                    break;
                }
            case ReportGroupTypeEnum.Dealer:
                {
                    // Rows sharing cycle date, dealer and payment status become one row. For
                    // example, payloads "A" and "B" with Guaranteed 1 and 2 become Payload "A, B"
                    // and Guaranteed 3, and TargetExceeded is summed the same way.
                    foreach (var gr in InstantCommissionDetails.GroupBy(x => new { x.CycleDate, x.Dealer, x.PaymentStatus }).ToList())
                    {
                        data.Add(new InstantCommissionDetails
                        {
                            CycleDate = gr.Key.CycleDate,
                            Dealer = gr.Key.Dealer,
                            PaymentStatus = gr.Key.PaymentStatus,
                            Payload = string.Join(", ", gr.Select(x => x.Payload)),
                            Guaranteed = gr.Sum(a => a.Guaranteed),
                            TargetExceeded = gr.Sum(a => a.TargetExceeded)
                        });
                    }
                    break;
                }
            case ReportGroupTypeEnum.Payload:
                {
                    // Same merge as the dealer grouping, but the dealer is left out of the key, so
                    // rows for different dealers on the same cycle date and status combine and
                    // Dealer stays unset.
                    foreach (var gr in InstantCommissionDetails.GroupBy(x => new { x.CycleDate, x.PaymentStatus }).ToList())
                    {
                        data.Add(new InstantCommissionDetails
                        {
                            CycleDate = gr.Key.CycleDate,
                            PaymentStatus = gr.Key.PaymentStatus,
                            Payload = string.Join(", ", gr.Select(x => x.Payload)),
                            Guaranteed = gr.Sum(a => a.Guaranteed),
                            TargetExceeded = gr.Sum(a => a.TargetExceeded)
                        });
                    }
                    break;
                }
        }
        return data;


    }

    /// <summary>
    /// Runs the dealer commission stored procedure for the date range and dealer, maps each row to
    /// a CommissionSummary, and groups the list by groupType. Exceptions are swallowed as in the
    /// instant report, so a failure returns whatever was mapped so far.
    /// </summary>
    public async Task<List<CommissionSummary>> GetCommissionSummaryReport(DateTime dateFrom, DateTime dateTo, string dealerCode, ReportGroupTypeEnum groupType)
    {
        List<CommissionSummary> commissionSummaries = new List<CommissionSummary>();
        try
        {
            DataTable resultSP = unitOfWork.ExecuteStoreProcedure("GetDealerCommissionData", new object[] { dateFrom.ToString("yyyy-MM-dd"), dateTo.ToString("yyyy-MM-dd"), dealerCode });
            var result = (List<GetDealerCommissionDataResult>)DataTableHelper.ToList<GetDealerCommissionDataResult>(resultSP);

            if (result != null && result.Count > 0)
            {
                foreach (var x in result)
                {
                    // CycleDate keeps only the day of RunDateTime, so the cycle-date grouping
                    // later merges all runs from the same day. A row with no RunDateTime throws on
                    // .Value and ends the mapping through the empty catch.
                    commissionSummaries.Add(new CommissionSummary
                    {
                        DealerCode = x.DealerCode,
                        CycleDate = x.RunDateTime.Value.ToString("yyyy-MM-dd"),
                        PrepaidCustomerBase = x.PrepaidCustomerBase,
                        PostpaidCustomerBase = x.PostpaidCustomerBase,
                        TotalCustomerBase = x.TotalCustomerBase,
                        PrepaidTarget = x.PrepaidTarget,
                        PostpaidTarget = x.PostpaidTarget,
                        CalculatedAmount = x.CalculatedAmount,
                        PayoutAmount = x.PayoutAmount
                    });
                }
                commissionSummaries= GroupingCommissionSummary(commissionSummaries, groupType);
            }
        }
        catch (Exception)
        {
        }

        await LongRunningOperationAsync();
        return commissionSummaries;
    }

    /// <summary>
    /// Awaits a one-millisecond delay, so the calling methods yield once before they return their
    /// results.
    /// </summary>
    private async Task LongRunningOperationAsync()
    {
        await Task.Delay(1);
    }

   

    /// <summary>
    /// Dealer returns the mapped list unchanged. Payload merges rows by cycle date. Any other
    /// value, Uncategorized included, returns an empty list.
    /// </summary>
    private List<CommissionSummary> GroupingCommissionSummary
        (List<CommissionSummary> commissionSummaries, ReportGroupTypeEnum reportGroup)
    {
        var data = new List<CommissionSummary>();
        switch (reportGroup)
        {
            case ReportGroupTypeEnum.Dealer:
                {
                    data = commissionSummaries;
                    break;
                }
            case ReportGroupTypeEnum.Payload:
                {
                    // For example, two dealers on the same cycle date with PayoutAmount 10 and 15
                    // give one row with 25. The customer bases and CalculatedAmount are summed the
                    // same way, while DealerCode and both targets stay at their defaults.
                    foreach (var gr in commissionSummaries.GroupBy(x => new { x.CycleDate }).ToList())
                    {
                        data.Add(new CommissionSummary
                        {
                            CycleDate = gr.Key.CycleDate,
                            PrepaidCustomerBase = gr.Sum(a => a.PrepaidCustomerBase),
                            PostpaidCustomerBase = gr.Sum(a => a.PostpaidCustomerBase),
                            TotalCustomerBase = gr.Sum(a => a.TotalCustomerBase),
                            CalculatedAmount = gr.Sum(a => a.CalculatedAmount),
                            PayoutAmount = gr.Sum(a => a.PayoutAmount)
                        });
                    }
                    break;
                }
        }
        return data;
    }
    /// <summary>
    /// Gets payout rows through GetPayoutListModal with the same filters, then rewrites each dealer
    /// code using the class-38 requester lookups fetched once per call.
    /// </summary>
    public async Task<List<PayoutCommissionReport>> GetPayoutCommissions(DateTime? dateFrom, DateTime? dateTo, string distributor, string area, int regionId, int segmentId, string dealer, int paymentStatus, int requesterId, long cycleFrequencyId)
    {

       var payoutCommissions= await GetPayoutListModal(dateFrom ,dateTo, distributor,  area,  regionId,  segmentId,  dealer,  paymentStatus,  requesterId,  cycleFrequencyId);

        #region lookups

        var lookups = await LookupsIntegration.GetSystemLookups();

        var lstchannelMemberClass = lookups.Where(x => x.SystemTableID == 38 && x.TableEntityTypeId == 1);

        var lstRegions = lookups.Where(x => x.SystemTableID == 37 && x.TableEntityTypeId == (long)SystemTableIdEnum.Areas);


        var lstAreas = lookups.Where(x => x.SystemTableID == 37 && x.TableEntityTypeId == (long)SystemTableIdEnum.Regions);

        var lstRequestersList = lstchannelMemberClass.Select(x =>
         new { x.Code, x.LookupID, x.Name }).ToList();

        var lstRegionsList = lstRegions.Select(x =>
         new LookupView
         {
             Id = x.LookupID,
             Name = x.Name,
         }).ToList();




        var lstAreasList = lstAreas.Select(x =>
         new LookupView
         {
             Id = x.LookupID,
             Name = x.Name,
         }).ToList();
       #endregion

        foreach (var payoutCommission in payoutCommissions)
        {

            // As in the failed-payout report, each payout row's dealer code becomes a requester
            // name, and an unmatched code is kept.
            payoutCommission.Dealer = lstRequestersList.FirstOrDefault(d => d.Code.Equals(payoutCommission.Dealer))?.Name ?? payoutCommission.Dealer;

        }


        return payoutCommissions;
    }



    /// <summary>
    /// Gets payout totals through GetTotalPayoutCommissions, then rewrites each row's dealer code
    /// using the same requester lookups as the other payout reports.
    /// </summary>
    public async Task<List<TotalPayoutCommissions>> GetTotalPayoutCommissionsByStatus(DateTime? dateFrom, DateTime? dateTo, string distributor, string area, int regionId, int segmentId, string dealer, int paymentStatus, int requesterId, long cycleFrequencyId)
    {

        var totalPayoutCommissions = await GetTotalPayoutCommissions(dateFrom , dateTo,  distributor, area  ,regionId ,segmentId, dealer ,paymentStatus, requesterId, cycleFrequencyId);

        #region lookups

        var lookups = await LookupsIntegration.GetSystemLookups();

        var lstchannelMemberClass = lookups.Where(x => x.SystemTableID == 38 && x.TableEntityTypeId == 1);

        var lstRegions = lookups.Where(x => x.SystemTableID == 37 && x.TableEntityTypeId == (long)SystemTableIdEnum.Areas);


        var lstAreas = lookups.Where(x => x.SystemTableID == 37 && x.TableEntityTypeId == (long)SystemTableIdEnum.Regions);

        var lstRequestersList = lstchannelMemberClass.Select(x =>
         new { x.Code, x.LookupID, x.Name }).ToList();

        var lstRegionsList = lstRegions.Select(x =>
         new LookupView
         {
             Id = x.LookupID,
             Name = x.Name,
         }).ToList();




        var lstAreasList = lstAreas.Select(x =>
         new LookupView
         {
             Id = x.LookupID,
             Name = x.Name,
         }).ToList();
        #endregion

        foreach (var totalCommission in totalPayoutCommissions)
        {

            // Each total row's dealer code is swapped for the requester name; an unmatched code
            // is kept.
            totalCommission.Dealer = lstRequestersList.FirstOrDefault(d => d.Code.Equals(totalCommission.Dealer))?.Name ?? totalCommission.Dealer;

        }


        return totalPayoutCommissions;
    }
}

/*
 * Contract of the commission service that the endpoints call; Program registers CommissionServies
 * for it with a per-request scope, next to a unit of work. Every method is asynchronous. State
 * changes on cycle transactions, schemas and evaluation results answer with a ResponseResult or a
 * bool. Queries and reports return lists of the view and report types. The rest covers
 * loyalty-point requests and submissions, payout reports with resubmission, and instant-commission
 * and data-list processing.
 */
using EVBERO.CommissionEngine.BackendAPIs.DataContract;
using EVBERO.CommissionEngine.Common.DataContract;

namespace EVBERO.CommissionEngine.BackendAPIs.Servies.Interface
{
    // The service calls that CommissionApi maps to endpoints.
    public interface ICommissionServies
    {
        /// <summary>
        /// The approve, reject and suspend calls come in pairs: one acts on a whole cycle
        /// transaction and one is narrowed by schemaId within it.
        /// </summary>
        Task<ResponseResult> ApproveCycleTransaction(long cycleTransactionID, string approvedBy, bool includeNonAchived);
        Task<ResponseResult> RejectCommissionTransaction(long cycleTransactionID);
        Task<ResponseResult> ApproveCycleTransactionSchema(long cycleTransactionID, long schemaId, string approvedBy, bool includeNonAchived);
        Task<ResponseResult> RejectCycleTransactionSchema(long cycleTransactionID, long schemaId);
        Task<ResponseResult> SuspendCycleTransaction(long cycleTransactionID);
        Task<ResponseResult> SuspendCycleTransactionSchema(long cycleTransactionID, long schemaId);
        Task<bool> CheckCycleEligiblility(long cycleTransactionID, long statusId);
        Task<List<CommissionCycleView>> GetCommissionCycles(DateTime dateFrom, DateTime dateTo, int approvalStatus, int schemaIdFilter, string dealerCode, string distributor, string area, int regionId, int segmentId);
        Task<List<CommissionSchemaView>> GetCycleTransactionsSchemas(long commissionCycleId, int schemaIdFilter, string dealerCode, bool includeNonAchived);
        /// <summary>
        /// isElementID defaults to false; C# writes an optional value into each call site at
        /// compile time, so changing the default reaches callers only when they are rebuilt.
        /// </summary>
        Task<List<CommissionSumary>> GetCommissionSummary(long? schemaId, long columnsCount, long commissionCycleTransactionId, string dealerCode, bool includeNonAchived, bool isElementID = false);
        Task<ElementView> GetCommissionSummaryColumns(long schemaId, bool includeNonAchived);
        Task<ElementView> GetCommissionSummaryDetailsColumns(long schemaId);
        Task<List<CommissionSIMPack>> GetCommissionData(long commissionCycle, long schemaId, string dealer);
        Task<List<CommissionCycleView>> GetPendingCommissionCycles(string dealerCode);
        Task<List<CommissionSIMPack>> GetCommissionSimsPack(long commissionCycle, long schemaId, string dealerCode);
        Task<List<SchemaView>> GetAllSchemas();
        Task<List<CommissionDealerData>> GetDealerCommissionDetails(long commissionCycleTransactionID, long schemaID, string dealerCode, bool includeNonAchived);
        /// <summary>
        /// Takes a list of dealer codes at once; newAmount is nullable, so a status change can be
        /// asked for without giving an amount.
        /// </summary>
        Task<bool> ChangeEvaluationResultStatus(long cycleTransactionID, long schemaID, List<string> dealerCodes, long status, string changedBy, double? newAmount);
        Task<List<LookupView>> GetRequesterClasses();
        Task<List<LookupView>> GetRegions();
        Task<List<LookupView>> GetAreas();
        Task<List<DealerView>> GetRequesterDetails();
        Task<List<DealerEarningDetails>> GetCommissionEarningsDetails(long schemaId, long commissionCycleTransactionId, string dealerCode);
        Task<List<DealerGeneralReportItem>> GetDealerGeneralReport(int? channel, string dealerCode, DateTime? fromDate, DateTime? toDate);
        Task<List<DealerEarningsReportItem>> GetDealerEarningsReport(int? channel, string dealerCode, DateTime? fromDate, DateTime? toDate);
        Task<List<DealerRevenueShareReportItem>> GetDealerRevenueShareReport(int? channel, string dealerCode, DateTime? fromDate, DateTime? toDate);
        Task<List<RedeemRequest>> GetRequestedToRedeemPointsList();
        Task<PointsInfo> GetPointsInfo(string dealerCode);
        Task<ResponseResult> RequestPointRedemption(string dealerCode, int amount);
        /// <summary>
        /// Takes RedeemRequest items, the same shape that GetRequestedToRedeemPointsList returns,
        /// together with an agent string.
        /// </summary>
        Task<bool> SubmitPointRedemption(string agent, List<RedeemRequest> lstRequest);
        Task<List<FailedPayoutCommissionReport>> GetFailedPayoutCommissions(DateTime? dateFrom, DateTime? dateTo, string distributor, string area, int regionId, int segmentId, string dealer, int requesterId);
        /// <summary>
        /// Takes the PayoutTransactionID carried by FailedPayoutCommissionReport rows.
        /// </summary>
        Task<ResponseResult> ResubmitPayoutCommission(long payoutTransactionID);
        Task<List<DealerDailyReportItem>> GetDealerDailyReport(string distributor, string area, int regionId, int segmentId, string dealer, bool summary);
        /// <summary>
        /// groupType is a ReportGroupTypeEnum, one of Uncategorized, Dealer or Payload; the summary
        /// report below offers the same choice.
        /// </summary>
        Task<List<InstantCommissionDetails>> GetInstantCommissionReport(DateTime dateFrom, DateTime dateTo, string dealerCode, ReportGroupTypeEnum groupType);
        Task<List<CommissionSummary>> GetCommissionSummaryReport(DateTime dateFrom, DateTime dateTo, string dealerCode, ReportGroupTypeEnum groupType);
        Task<List<PayoutCommissionReport>> GetPayoutCommissions(DateTime? dateFrom, DateTime? dateTo, string distributor, string area, int regionId, int segmentId, string dealer, int paymentStatus, int requesterId, long cycleFrequencyId);
        Task<List<TotalPayoutCommissions>> GetTotalPayoutCommissions(DateTime? dateFrom, DateTime? dateTo, string distributor, string area, int regionId, int segmentId, string dealer, int paymentStatus, int requesterId, long cycleFrequencyId);
        /// <summary>
        /// Returns object, so this contract fixes no shape for the result; Id is nullable.
        /// </summary>
        Task<object> GetAllElement(string Name, long? Id);
        Task<RealTimeCalculationResult> RealTimeCalculation(DateTime dateform, DateTime dateto, string channelMemberCode);
        Task<ChannelMemberPerformanc> GetChannelMemberPerformanc(DateTime dateform, DateTime dateto, string channelMemberCode);
        /// <summary>
        /// activityType is an ActivityTypeEnums value, which includes None as well as new
        /// connection, due service and payment collection.
        /// </summary>
        Task<List<CommissionReport>> GetCommissionReport(DateTime dateform, DateTime dateto, string channelMemberCode, ActivityTypeEnums activityType);
        /// <summary>
        /// Both dates are nullable, so either processing call can be made without a range.
        /// </summary>
        Task<List<DealerInstantCommissionDetails>> ProcessDealersCommissions(DateTime? fromDate, DateTime? toDate);
        Task<List<DealerInstantCommissionDetails>> ProcessInstantCommission(DateTime? fromDate, DateTime? toDate);
        /// <summary>
        /// Takes the new status as an int, while ChangeEvaluationResultStatus takes it as a long.
        /// </summary>
        Task<bool> ChangeAllEvaluationResultStatus(int newStatus);
        Task<bool> ProcessDealerTargetOfRange(DateTime? startDate, DateTime? endDate, string dealerCode);
        /// <summary>
        /// type is free text, and each dictionary is one record of string pairs, the same form that
        /// CalculationDetails.orderData holds.
        /// </summary>
        Task<bool> ProcessDataList(string type, List<Dictionary<string, string>> dataList);
    }
}

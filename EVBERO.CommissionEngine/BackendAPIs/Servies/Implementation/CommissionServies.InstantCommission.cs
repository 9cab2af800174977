/*
 * Computes instant commission results for channel members. It pulls upgrade, payment and order
 * histories, turns each channel's records into string dictionaries and posts them to an external
 * calculation service whose base address comes from the ExtendedServicesURL environment variable.
 * ProcessInstantCommission loops over the channel members and calls ProcessDealerCommissions for
 * each one, which sends each history kind through processHistoryDataCalculation into
 * ProcessDataCalculation; that method calls the service and matches the returned evaluation
 * results back to the input records by id. The three cached history lists are instance state
 * shared by every call on the same object. ProcessDataList and ProcessDealerTargetOfRange send
 * other records straight to the same calculation call.
 */
using EVBERO.CommissionEngine.BackendAPIs.Servies.Interface;
using EVBERO.CommissionEngine.Core.Persistence.Interfaces;
using EVBERO.CommissionEngine.BackendAPIs.DataContract;
using EVBERO.CommissionEngine.Core.Domain;
using EVBERO.CommissionEngine.Common.DataContract;
using EVBERO.CommissionEngine.DummyData;
using EVBERO.CommissionEngine.ExternalIntegrations;
using EVBERO.Utilities;
using StatusEnum = EVBERO.CommissionEngine.Common.DataContract.StatusEnum;

namespace EVBERO.CommissionEngine.BackendAPIs.Servies.Implementation
{
    public partial class CommissionServies : ICommissionServies
    {
        /// <summary>
        /// Returns one details object per channel whose three history lists hold either per-record
        /// calculation results or a single entry carrying an error message.
        /// </summary>
        public async Task<DealerInstantCommissionDetails> ProcessDealerCommissions(string ChannelCode, DateTime? fromDate, DateTime? toDate, bool isCommission = false)
        {
            var result = new DealerInstantCommissionDetails();
            result.ChannelCode = ChannelCode;
            // The default window runs from the first day of the current month up to today at
            // midnight, because DateTime.Today has no time part.
            DateTime filterToDate = DateTime.Today;
            DateTime filterFromDate = new DateTime(filterToDate.Year, filterToDate.Month, 1);
            // Both dates must be supplied; if only one is given, both are ignored and the
            // current-month window is used.
            if (fromDate != null && toDate != null)
            {
                filterToDate = toDate.Value;
                filterFromDate = fromDate.Value;
            }
            // Each history kind has its own try block, so a failure in one still lets the other
            // two run, and the failure is recorded as a message-only entry that HistoriesProcessed
            // later treats as a failed channel.
            try{
                // The fetched list stays in the field and is reused while it is non-empty. Later
                // calls on this instance, such as each channel in ProcessInstantCommission, filter
                // the first fetch and do not fetch again for new dates. Orders are fetched per
                // channel, so they are fetched again when none of them is this channel's.
                if(UtilitiesAPI.IsNullOrEmpty(_upgradeHistories))
                    _upgradeHistories = await UpgradeHistoryIntegration.GetUpgradeHistories(filterFromDate, filterToDate);
                // Upgrade records belong to a channel by UpgradeBy, payments by UserId and orders
                // by CreatedBy.
                var channelMemberData = _upgradeHistories.FindAll(x => x.UpgradeBy == ChannelCode);
                var dataDictionary = UpgradeHistoryIntegration.ConvertObjectsToDictionaryList(channelMemberData);
                result.Orders.UpgradeHistories = await processHistoryDataCalculation(dataDictionary, "UpgradeHistory", isCommission);
            }catch(Exception ex){
                result.Orders.UpgradeHistories.Add(new CalculationDetails(){Messages = new List<string>() { "Error While Processing Upgrade History : " + ex.Message }});
                // The log write is waited on synchronously, so the next history kind starts only
                // after the exception has been logged.
                unitOfWork.Logs.LogToDb("Error While Processing Upgrade History", LogType.Exception, "Error Mesasge : "+ex.Message+" Stack Trace : "+ex.StackTrace, "").Wait();
            }
            try
            {
                if(UtilitiesAPI.IsNullOrEmpty(_paymentHistories))
                    _paymentHistories = await PaymentHistoryIntegration.GetPaymentHistories(filterFromDate, filterToDate);
                var channelMemberData = _paymentHistories.FindAll(x => x.UserId == ChannelCode);
                var dataDictionary = PaymentHistoryIntegration.ConvertObjectsToDictionaryList(channelMemberData);
                result.Orders.PaymentHistories = await processHistoryDataCalculation(dataDictionary, "PaymentHistory", isCommission);
            }
            catch (Exception ex)
            {
                result.Orders.PaymentHistories.Add(new CalculationDetails() { Messages = new List<string>() { "Error While Processing Payment History : " + ex.Message } });
                unitOfWork.Logs.LogToDb("Error While Processing Payment History", LogType.Exception, "Error Mesasge : " + ex.Message + " Stack Trace : " + ex.StackTrace, "").Wait();
            }
            try
            {
                // The order fetch is filtered by ChannelCode and replaces the whole cached list,
                // unlike the upgrade and payment caches, which are kept once they are non-empty.
                if (UtilitiesAPI.IsNullOrEmpty(_orderHistories) || !_orderHistories.Exists(x => x.CreatedBy == ChannelCode))
                    _orderHistories = await OrderHistoryIntegration.GetOrderHistories(filterFromDate, filterToDate, ChannelCode);
                var channelMemberData = _orderHistories.FindAll(x => x.CreatedBy == ChannelCode);
                var dataDictionary = OrderHistoryIntegration.ConvertObjectsToDictionaryList(channelMemberData);
                result.Orders.OrderHistories = await processHistoryDataCalculation(dataDictionary, "OrderHistory", isCommission);
            }
            catch (Exception ex)
            {
                result.Orders.OrderHistories.Add(new CalculationDetails() { Messages = new List<string>() { "Error While Processing Order History : " + ex.Message } });
                unitOfWork.Logs.LogToDb("Error While Processing Order History", LogType.Exception, "Error Mesasge : " + ex.Message + " Stack Trace : " + ex.StackTrace, "").Wait();
            }
            return result;
        }
        /// <summary>
        /// Wraps ProcessDataCalculation and copies its results into a new list, so callers get a
        /// list that this class created.
        /// </summary>
        private async Task<List<CalculationDetails>> processHistoryDataCalculation(List<Dictionary<string, string>> dataList, string instantCommissionType, bool isCommission = false)
        {
            var result = new List<CalculationDetails>();
            // If this call throws, the caller reports and logs the failure under its history kind.
            List<CalculationDetails> calculationDetails = await ProcessDataCalculation(dataList, instantCommissionType, isCommission);
            result.AddRange(calculationDetails);
            return result;
        }
        private async Task<List<CalculationDetails>> ProcessDataCalculation(List<Dictionary<string, string>> data, string instantCommissionType, bool isCommission = false)
        {
            try
            {
                // A new list holding the same dictionary references is sent to the service, while
                // the matching loop below walks the original list.
                var dataCopy = new List<Dictionary<string, string>>(data);
                string url = Environment.GetEnvironmentVariable("ExtendedServicesURL");
                if (string.IsNullOrEmpty(url))
                {
                    // A missing setting is thrown here and rewrapped by the catch at the end with
                    // the history kind prefix.
                    throw new Exception("ExtendedServicesURL Emvironment variable is NULL");
                }
                // ProcessInstantCommission, ProcessDealerTargetOfRange and ProcessDataList pass
                // true and reach NotifyActivation; ProcessDealerCommissions called with its
                // default reaches TrialCalculation.
                string methodName = isCommission ? "Commission/NotifyActivation" : "Commission/TrialCalculation";
                // For payments this gives the query string
                // "?instantCommissionType=PaymentHistory".
                var par = $"?instantCommissionType={instantCommissionType}";
                unitOfWork.Logs.LogToDb(
                    "calculate commission", LogType.EntryPoint, 0, 0, $"Calculating {methodName} , for:{par}"
                    );
                var calculationResults = await RESTAPIWrapper.Call<List<EvaluationResult>>(url, methodName, par: par, data: dataCopy);
                var calculationDetails = new List<CalculationDetails>();
                // Every input record yields exactly one CalculationDetails, even when no result
                // matches it; a type outside the three history kinds, such as DealerTargetOfRange,
                // matches no branch and leaves every evaluation list empty.
                foreach (var singleRecord in data)
                {
                    var calculationDetail = new CalculationDetails();
                    calculationDetail.orderData = singleRecord;
                    if (instantCommissionType == "UpgradeHistory" && singleRecord.ContainsKey("UpgradeId"))
                    {
                        // Ids are compared as strings, and results without MasterDatum are
                        // skipped. For example, a record whose "UpgradeId" is "42" collects every
                        // result whose UpgradeHistory.UpgradeId is 42.
                        List<EvaluationResult> foundRecordEvaluations = calculationResults.FindAll(record => record.MasterDatum != null && record.MasterDatum.UpgradeHistory.UpgradeId.ToString() == singleRecord["UpgradeId"]);
                        calculationDetail.evaluationResult.AddRange(foundRecordEvaluations);
                    }
                    if (instantCommissionType == "PaymentHistory" && singleRecord.ContainsKey("PaymentId"))
                    {
                        List<EvaluationResult> foundRecordEvaluations = calculationResults.FindAll(record => record.MasterDatum != null && record.MasterDatum.PaymentHistory.PaymentId.ToString() == singleRecord["PaymentId"]);
                        calculationDetail.evaluationResult.AddRange(foundRecordEvaluations);
                    }
                    if (instantCommissionType == "OrderHistory" && singleRecord.ContainsKey("OrderId"))
                    {
                        List<EvaluationResult> foundRecordEvaluations = calculationResults.FindAll(record => record.MasterDatum != null && record.MasterDatum.OrderHistory.OrderId.ToString() == singleRecord["OrderId"]);
                        calculationDetail.evaluationResult.AddRange(foundRecordEvaluations);
                    }
                    calculationDetails.Add(calculationDetail);
                }
                return calculationDetails;
            }catch (Exception e)
            {
                // The new exception keeps only the original message behind a prefix, for example
                // "Error While calculate OrderHistory data : ...", with no inner exception
                // attached.
                throw new Exception("Error While calculate "+instantCommissionType+" data : "+e.Message);
            }
        }
        /// <summary>
        /// Runs the real commission path (isCommission true) for every channel member returned by
        /// the lookup and returns one entry per member.
        /// </summary>
        public async Task<List<DealerInstantCommissionDetails>> ProcessInstantCommission(DateTime? fromDate, DateTime? toDate)
        {
            var result = new List<DealerInstantCommissionDetails>();
            try
            {
                var lstAllRequesters = await LookupsIntegration.GetChannelMembers();
                foreach (var channelData in lstAllRequesters)
                {
                    // The entry is created before the try, so a member whose processing throws is
                    // still added with IsSuccess false, though its ChannelCode stays unset.
                    DealerInstantCommissionDetails channelCommissionDetails = new DealerInstantCommissionDetails();
                    try
                    {
                        channelCommissionDetails = await ProcessDealerCommissions(channelData.Code, fromDate, toDate, isCommission: true);
                        channelCommissionDetails.ChannelCode = channelData.Code;
                        // Failures inside ProcessDealerCommissions are caught there and turned
                        // into messages, so this check, not the catch below, is what usually marks
                        // a channel as failed.
                        channelCommissionDetails.IsSuccess = HistoriesProcessed(channelCommissionDetails);
                    }catch(Exception e)
                    {
                        channelCommissionDetails.IsSuccess = false;
                    }
                    result.Add(channelCommissionDetails);
                }
            }catch(Exception ex)
            {
                // Only a failure outside the per-member loop, such as fetching the channel
                // members, reaches here; the rethrow keeps the message alone and fails the whole
                // call.
                throw new Exception(ex.Message);
            }
            return result;
        }
        public async Task<bool> ChangeAllEvaluationResultStatus(int newStatus)
        {
            try
            {
                // Enum.IsDefined checks the integer against the numeric values declared in
                // StatusEnum, so an undeclared number stops the call before anything is loaded.
                if (!Enum.IsDefined(typeof(StatusEnum), newStatus))
                {
                    throw new Exception("The provided status is not recognized");
                }
                var resultsEvaluationResults = await unitOfWork.EvaluationResults.ListAllAsync();
                var evalResults = resultsEvaluationResults.ToList();
                // Each loaded result gets the same status and the current local time and is
                // updated with its own UpdateAsync call, one after another.
                foreach (var evalResult in evalResults)
                {
                    evalResult.StatusID = newStatus;
                    evalResult.UpdateDate = DateTime.Now;
                    await unitOfWork.EvaluationResults.UpdateAsync(evalResult);
                }
                return true;
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }
        /// <summary>
        /// Sends one record holding only DealerCode under the DealerTargetOfRange type and reports
        /// any exception as false instead of throwing.
        /// </summary>
        public async Task<bool> ProcessDealerTargetOfRange(DateTime? startDate, DateTime? endDate, string dealerCode)
        {
            try
            {
                var data = new Dictionary<string, string>();
                data.Add("DealerCode", dealerCode);
                await ProcessDataCalculation(new List<Dictionary<string, string>>() { data }, "DealerTargetOfRange", isCommission: true);
                return true;
            }catch(Exception e)
            {
                return false;
            }
        }
        // A channel is processed when none of its histories carries an error message.
        private bool HistoriesProcessed(DealerInstantCommissionDetails details)
        {
            return !details.Orders.UpgradeHistories.Concat(details.Orders.PaymentHistories).Concat(details.Orders.OrderHistories).Any(d => d.Messages.Any());
        }
        /// <summary>
        /// Cuts the array into consecutive chunks of at most size items; index counts the items in
        /// the current chunk, and the chunk is closed when one more item would exceed size. With 45
        /// items and size 20 this gives chunks of 20, 20 and 5.
        /// </summary>
        private List<List<Dictionary<string, string>>> Split(Dictionary<string, string>[] array, int size)
        {
            var list = new List<List<Dictionary<string, string>>>();
            var chunk = new List<Dictionary<string, string>>();

            var index = 0;

            for (var i = 0; i < array.Length; i++)
            {
                if (index == size)
                {
                    index = 0;
                    list.Add(chunk);
                    chunk = new List<Dictionary<string, string>>();
                }

                chunk.Add(array[i]);
                index++;
            }
            // The last chunk is always added, so an empty array yields a single empty chunk.
            list.Add(chunk);

            return list;
        }
        /// <summary>
        /// Posts the records in batches of 20, one after another, ignoring the results; an
        /// exception from any batch propagates and the later batches are not sent.
        /// </summary>
        public async Task<bool> ProcessDataList(string type, List<Dictionary<string, string>> dataList)
        {
            var dataArr = Split(dataList.ToArray(), 20);
            foreach (var data in dataArr)
            {
                await ProcessDataCalculation(data, type, isCommission: true);
                
            }
            return true;
        }
    }
}

/*
 * Changes the workflow status of commission evaluation results for a cycle transaction, either
 * across the whole transaction or for one schema, and lists commission cycles for display. Each
 * status method loads matching results through the unit of work, rewrites StatusID on each one,
 * and saves them one at a time with awaited UpdateAsync calls; approve and reject skip statuses
 * listed in TrapStatuses. CheckCycleEligiblility reports whether a transaction has at least one
 * result that a requested approve, reject or suspend could apply to. GetCommissionCycles combines
 * a dealer lookup, a repository query and a per-transaction status view into summary rows. Every
 * public method except CheckCycleEligiblility turns exceptions into a failed ResponseResult or a
 * partial list instead of throwing.
 */
using EVBERO.CommissionEngine.BackendAPIs.DataContract;
using EVBERO.CommissionEngine.BackendAPIs.Servies.Interface;
using EVBERO.CommissionEngine.Common.DataContract;
using EVBERO.CommissionEngine.Core.Domain;
using EVBERO.CommissionEngine.Core.Persistence.Interfaces;
using EVBERO.CommissionEngine.ExternalIntegrations;
using EVBERO.Utilities;
using System.Data;

namespace EVBERO.CommissionEngine.BackendAPIs.Servies.Implementation
{
    public partial class CommissionServies : ICommissionServies
    {
        /// <summary>
        /// The constructor creates all three history lists, so they start empty and are never null
        /// once the instance exists.
        /// </summary>
        private List<OrderHistoryDto> _orderHistories;
        private List<PaymentHistoryDto> _paymentHistories;
        private List<UpgradeHistoryDto> _upgradeHistories;
        private readonly IUnitOfWork unitOfWork;
        /// <summary>
        /// Read once per instance from the TrapStatuses environment variable, a comma-separated
        /// list of status IDs such as "12,15". The variable must be set and every item must parse
        /// as a long, or constructing the service throws. The approve and reject methods leave
        /// results whose status is in this list unchanged.
        /// </summary>
        private readonly List<long> TrapStatuses = Environment.GetEnvironmentVariable("TrapStatuses").Split(',').Select(long.Parse).ToList();
        private readonly string MinimumAmount = Environment.GetEnvironmentVariable("MinimumAmount");

        public CommissionServies(IUnitOfWork unitOfWork)
        {
            this.unitOfWork = unitOfWork;

            _orderHistories = new List<OrderHistoryDto>();
            _paymentHistories = new List<PaymentHistoryDto>();
            _upgradeHistories = new List<UpgradeHistoryDto>();
        }


        /// <summary>
        /// Approves the transaction's UnApprove results schema by schema. Results that are already
        /// approved, rejected or suspended are never fetched here, so they keep their status.
        /// </summary>
        public async Task<ResponseResult> ApproveCycleTransaction(long cycleTransactionID, string approvedBy, bool includeNonAchived)
        {
            ResponseResult response = new ResponseResult();
            try
            {
                var transaction = unitOfWork.CycleTransactions.GetCycleTransactionIncludeSchemasAndCalculationSpecificationById(cycleTransactionID);
                // Fails without touching any result when the transaction is absent or has no
                // schemas. Otherwise the response succeeds even if no schema has a single
                // UnApprove result.
                if(transaction != null && transaction.CycleTransactionSchemas.Any())
                {
                    var schemas = transaction.CycleTransactionSchemas.Select(ts => ts.Schema).ToList();

                    foreach(var schema in schemas)
                    {
                        var results = await unitOfWork.EvaluationResults
                            .ListAllAsync(er =>
                                er.CycleTransactionID == cycleTransactionID
                                && er.SchemaID == schema.ID
                                && er.StatusID == (long)StatusEnum.UnApprove
                            );

                        if(results != null)
                        {
                            var evalResults = results.ToList();
                            foreach (var evalResult in evalResults)
                            {
                                // Every fetched result is in UnApprove, so if UnApprove's ID is
                                // itself listed in TrapStatuses, this check skips all of them.
                                if (!TrapStatuses.Contains(evalResult.StatusID))
                                {
                                    evalResult.StatusID = (long)StatusEnum.Approve;
                                    // Approval stamps local server time and the approver; the
                                    // reject and suspend methods change only StatusID.
                                    evalResult.UpdateDate = DateTime.Now;
                                    evalResult.UpdatedBy = approvedBy;
                                    await unitOfWork.EvaluationResults.UpdateAsync(evalResult);
                                }
                            }
                            SendApprovalEmail(evalResults, approvedBy);
                        }
                    }
                    response.IsSuccess = true;
                }
                else
                {
                    response.IsSuccess = false;
                    response.ErrorMessage = "cycle transactions not found";
                }
                return response;
            }
            catch(Exception ex)
            {
                response.IsSuccess = false;
                response.ErrorMessage = ex.Message;
                return response;
            }
        }

        private void SendApprovalEmail(List<EvaluationResult> evalResults, string approvedBy)
        {
            
        }

        /// <summary>
        /// Rejects every UnApprove result of the transaction across all schemas, skipping trap
        /// statuses. Unlike the suspend methods and the schema-level reject, an empty match is
        /// reported as a failure.
        /// </summary>
        public async Task<ResponseResult> RejectCommissionTransaction(long cycleTransactionID)
        {
            ResponseResult response = new ResponseResult();
            try
            {
                var results = await unitOfWork.EvaluationResults.
                    ListAllAsync(er =>
                        er.CycleTransactionID == cycleTransactionID && er.StatusID == (long)StatusEnum.UnApprove
                    );

                // A null list and an empty list both take the failure branch, so no result is
                // changed in either case.
                if (results != null && results.Count > 0)
                {
                    var evalResults = results.ToList();
                    foreach(var evalResult in evalResults)
                    {
                        if (!TrapStatuses.Contains(evalResult.StatusID))
                        {
                            evalResult.StatusID = (long)StatusEnum.Reject;
                            await unitOfWork.EvaluationResults.UpdateAsync(evalResult);
                        }
                    }
                    response.IsSuccess = true;
                }
                else
                {
                    response.IsSuccess = false;
                    response.ErrorMessage = "Evaluation results not found for this cycle transactions";
                }
                return response;
            }
            catch (Exception ex)
            {
                response.IsSuccess = false;
                response.ErrorMessage = ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Approves every result of one schema whatever its current status, except trap statuses.
        /// An empty result list reports failure with its error message.
        /// </summary>
        public async Task<ResponseResult> ApproveCycleTransactionSchema(long cycleTransactionID, long schemaId, string approvedBy, bool includeNonAchived)
        {
            ResponseResult response = new ResponseResult();
            try
            {
                var results = await unitOfWork.EvaluationResults.ListAllAsync(er => er.CycleTransactionID == cycleTransactionID && er.SchemaID == schemaId);
                // The null branch and the empty-list branch return the same message, so callers
                // cannot tell them apart.
                if(results != null)
                {
                    
                    var evalResults = results.ToList();

                    if (evalResults != null && evalResults.Any())
                    {
                        foreach (var evalResult in evalResults)
                        {
                            if (!TrapStatuses.Contains(evalResult.StatusID))
                            {
                                evalResult.StatusID = (long)StatusEnum.Approve;
                                evalResult.UpdateDate = DateTime.Now;
                                evalResult.UpdatedBy = approvedBy;
                                // Each changed result is saved by its own awaited call, in list
                                // order.
                                await unitOfWork.EvaluationResults.UpdateAsync(evalResult);
                            }
                        }
                        SendApprovalEmail(evalResults, approvedBy);
                        response.IsSuccess = true;
                    }
                    else
                    {
                        response.IsSuccess = false;
                        response.ErrorMessage = "Evaluation results for cycle transaction and Schema is not found";
                    }
                }
                else
                {
                    response.IsSuccess = false;
                    response.ErrorMessage = "Evaluation results for cycle transaction and Schema is not found";
                }
                return response;
            }
            catch (Exception ex)
            {
                response.IsSuccess = false;
                response.ErrorMessage = ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Rejects every result of the schema, whatever its current status, except trap statuses. A
        /// schema with no results still reports success, because only a null list fails.
        /// </summary>
        public async Task<ResponseResult> RejectCycleTransactionSchema(long cycleTransactionID, long schemaId)
        {
            ResponseResult response = new ResponseResult();
            try
            {
                var results = await unitOfWork.EvaluationResults.ListAllAsync(er => er.CycleTransactionID == cycleTransactionID && er.SchemaID == schemaId);
                if(results != null)
                {
                    var evalResults = results.ToList();
                    foreach (var evalResult in evalResults)
                    {
                        if (!TrapStatuses.Contains(evalResult.StatusID))
                        {
                            evalResult.StatusID = (long)StatusEnum.Reject;
                            await unitOfWork.EvaluationResults.UpdateAsync(evalResult);
                        }
                    }
                    response.IsSuccess = true;
                }
                else
                {
                    response.IsSuccess = false;
                    response.ErrorMessage = "Evaluation results for cycle transaction and Schema is not found";
                }
                return response;
            }
            catch (Exception ex)
            {
                response.IsSuccess = false;
                response.ErrorMessage = ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Suspends the transaction's UnApprove results across all schemas. No TrapStatuses check
        /// is made, and an empty match still succeeds.
        /// </summary>
        public async Task<ResponseResult> SuspendCycleTransaction(long cycleTransactionID)
        {
            ResponseResult response = new ResponseResult();
            try
            {
                var results = await unitOfWork.EvaluationResults.ListAllAsync(er => er.CycleTransactionID == cycleTransactionID && er.StatusID == (long)StatusEnum.UnApprove);
                if(results != null)
                {
                    var evalResults = results.ToList();
                    foreach(var evalResult in evalResults)
                    {
                        evalResult.StatusID = (long)StatusEnum.Suspend;
                        await unitOfWork.EvaluationResults.UpdateAsync(evalResult);
                    }
                    response.IsSuccess = true;
                }
                else
                {
                    response.IsSuccess = false;
                    response.ErrorMessage = "Evaluation results for cycle transaction and Schema is not found";
                }
                return response;
            }
            catch(Exception ex)
            {
                response.IsSuccess = false;
                response.ErrorMessage = ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Suspends every result of one schema regardless of its current status, including Approve,
        /// Paid and trap statuses, because neither the query nor the loop filters on status. An
        /// empty schema succeeds.
        /// </summary>
        public async Task<ResponseResult> SuspendCycleTransactionSchema(long cycleTransactionID, long schemaId)
        {
            ResponseResult response = new ResponseResult();
            try
            {
                var results = await unitOfWork.EvaluationResults.ListAllAsync(er => er.CycleTransactionID == cycleTransactionID && er.SchemaID == schemaId);
                if (results != null)
                {
                    var evalResults = results.ToList();
                    foreach (var evalResult in evalResults)
                    {
                        evalResult.StatusID = (long)StatusEnum.Suspend;
                        await unitOfWork.EvaluationResults.UpdateAsync(evalResult);
                    }
                    response.IsSuccess = true;
                }
                else
                {
                    response.IsSuccess = false;
                    response.ErrorMessage = "Evaluation results for cycle transaction and Schema is not found";
                }
                return response;
            }
            catch (Exception ex)
            {
                response.IsSuccess = false;
                response.ErrorMessage = ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Returns true as soon as one result of the transaction passes the test for the requested
        /// status. An empty transaction, a null list, or a statusId other than Approve, Reject or
        /// Suspend gives false. Repository exceptions are not caught here.
        /// </summary>
        public async Task<bool> CheckCycleEligiblility(long cycleTransactionID, long statusId)
        {
            var results = await unitOfWork.EvaluationResults.ListAllAsync(er => er.CycleTransactionID == cycleTransactionID);
            if(results != null)
            {
                var evalResults = results.ToList();
                // In each test, !(StatusID != UnApprove && blocked) equals StatusID == UnApprove
                // || !blocked. A result in UnApprove therefore always passes that first part and
                // can only be excluded by the separate second check.
                if (statusId == (long)StatusEnum.Approve)
                {
                    // Eligible when a result is neither New nor Paid.
                    if (evalResults.Any(evalResult => 
                            !(evalResult.StatusID != (long)StatusEnum.UnApprove && evalResult.StatusID == (long)StatusEnum.New)
                            && !(evalResult.StatusID == (long)StatusEnum.Paid)
                        )
                    )
                    {
                        return true;
                    }
                }
                else if(statusId == (long)StatusEnum.Reject)
                {
                    // Eligible when a result is none of New, Paid, RejectPayment and Approve.
                    if (evalResults.Any(evalResult => 
                            !(evalResult.StatusID != (long)StatusEnum.UnApprove 
                                && (evalResult.StatusID == (long)StatusEnum.New 
                                || evalResult.StatusID == (long)StatusEnum.Paid 
                                || evalResult.StatusID == (long)StatusEnum.RejectPayment)
                            )
                            && !(evalResult.StatusID == (long)StatusEnum.Approve)
                        )
                    )
                    {
                        // Approve is tested outside the UnApprove exemption, so an approved result
                        // never makes a reject eligible, whatever the other checks say.
                        return true;
                    }
                }
                else if(statusId == (long)StatusEnum.Suspend)
                {
                    // Eligible when a result is none of Approve, Reject, RejectPayment and Paid.
                    if (evalResults.Any(evalResult => 
                            !(evalResult.StatusID != (long)StatusEnum.UnApprove 
                                && (evalResult.StatusID == (long)StatusEnum.Approve 
                                || evalResult.StatusID == (long)StatusEnum.Reject 
                                || evalResult.StatusID == (long)StatusEnum.RejectPayment)
                            )
                            && !(evalResult.StatusID == (long)StatusEnum.Paid)
                        )
                    )
                    {
                        // Paid is tested outside the exemption, so a paid result never makes a
                        // suspend eligible.
                        return true;
                    }
                }
            }
            // Also reached when results exist but none passes the chosen branch's test.
            return false;
        }


        /// <summary>
        /// Builds one view row per cycle transaction ID in the date range. Rows are optionally
        /// narrowed by dealer attributes and by the status that the CycleTransaction_Status SQL
        /// view reports; an approvalStatus of 0 disables the status filter.
        /// </summary>
        public async Task<List<CommissionCycleView>> GetCommissionCycles(DateTime dateFrom, DateTime dateTo, int approvalStatus, int schemaIdFilter, string dealerCode, string distributor, string area, int regionId, int segmentId)
        {
            List<CommissionCycleView> commissionCycles = new List<CommissionCycleView>();

            // Moves dateTo to the last millisecond of its day. A dateTo at midnight becomes
            // 23:59:59.999 of the same day, so that whole day is included; a dateTo with a time
            // part is pushed almost a full day further.
            dateTo = dateTo.AddDays(1).AddMilliseconds(-1);
            // Dealer filtering is on when dealerCode or distributor is non-blank, area is anything
            // other than exactly "0" (null and empty count as set), regionId is positive, or
            // segmentId is positive.
            bool hasDealerFilters = !(string.IsNullOrWhiteSpace(dealerCode) && string.IsNullOrWhiteSpace(distributor) && area == "0" && regionId <= 0) || segmentId > 0;
            List<string> dealerCodes = new List<string>();
            try
            {
                if (hasDealerFilters)
                {
                    // Dealer codes come from the lookup service. If it returns null, the code list
                    // stays empty, yet hasDealerFilters is still passed to the query as true.
                    var requesters = await LookupsIntegration.GetRequesterDetailsWithFilter(dealerCode, distributor, area, regionId, segmentId);
                    if (requesters != null)
                        dealerCodes = requesters.Select(x => x.Code).ToList();
                }
                var transactionsResult = await unitOfWork.CycleTransactions.GetCommissionCycles(dateFrom, dateTo, schemaIdFilter, dealerCodes, hasDealerFilters);
                if(transactionsResult != null && transactionsResult.Count > 0)
                {
                    // Each transaction becomes one CommissionCycle that carries only its first
                    // schema's CreatedAt and Total and its first evaluation result's channel
                    // member types. When there are no schemas, RunDateTime is used and Total is 0.
                    var transactions = transactionsResult.Select(x => new CommissionCycle()
                         {
                             ID = x.ID,
                             Name = x.Cycle.Name,
                             RunDateTime = x.CycleTransactionSchemas.Any() ? x.CycleTransactionSchemas.First().CreatedAt: x.RunDateTime,
                             Count = x.CycleTransactionSchemas.Count,
                             Total = x.CycleTransactionSchemas.Any() ? x.CycleTransactionSchemas.First().Total : 0,
                             ChannelMemberType = x.EvaluationResults == null || !x.EvaluationResults.Any() ? "" : x.EvaluationResults.First().ChannelMemberType,
                             ChannelMemberSalesType = x.EvaluationResults == null || !x.EvaluationResults.Any() ? "" : x.EvaluationResults.First().ChannelMemberSalesType,
                             Vat = 0,
                             ChildVat = 0
                         }
                    ).ToList();

                    // Grouping by ID merges repeated transaction rows. NumberOfSchemata below
                    // counts the rows in a group, not the schemas.
                    var transactionsGroupedById = transactions.GroupBy(x => x.ID).ToList();

                    foreach (var transaction in transactionsGroupedById)
                    {
                        string whereQuery = "";

                        // Both flags are parsed on every pass. A missing or non-boolean variable
                        // throws, and the catch then returns the rows built so far.
                        bool EnableMysql = bool.Parse(Environment.GetEnvironmentVariable("EnableMysql"));
                        bool EnablePostgreSQL = bool.Parse(Environment.GetEnvironmentVariable("EnablePostgreSQL"));

                        if (EnableMysql) whereQuery = $"ID = {transaction.Key}";
                        // If both flags are true, the PostgreSQL form wins because it is assigned
                        // last. If neither is true, the view is queried with an empty condition.
                        if (EnablePostgreSQL) whereQuery = $"s.\"ID\" = {transaction.Key}";
                        var resultSQLView = unitOfWork.ExecuteSQLView<CycleTransactionStatus>("CycleTransaction_Status", whereQuery);

                        var resultSQLViewList = resultSQLView.ToList<CycleTransactionStatus>();

                        if (resultSQLViewList != null && resultSQLViewList.Count > 0)
                        {
                            // First throws when no view row has this ID, and that ends the whole
                            // listing early through the catch.
                            var statusId = resultSQLViewList.First(p => p.ID == transaction.Key).StatusID;
                            if ((approvalStatus == 0 || statusId == approvalStatus))
                            {
                                // Name, date and channel types come from the group's first row.
                                // For the total, rows of 12.5 and 3 give "15.500", written with
                                // the current culture's decimal separator. RunDateTime.Value
                                // throws when it is null, which also ends the listing through the
                                // catch. A statusId with no matching enum member is shown as its
                                // number.
                                commissionCycles.Add(
                                    new CommissionCycleView()
                                    {
                                        CommissionCycleId = transaction.Key,
                                        Name = transaction.First().Name,
                                        LastExecutionDate = transaction.FirstOrDefault().RunDateTime.Value,
                                        NumberOfSchemata = transaction.Count(),
                                        CommissionCycleTotal = String.Format("{0:0.000}", transaction.Sum(p => p.Total)),
                                        ChannelMemberType = transaction.First().ChannelMemberType,
                                        ChannelMemberSalesType = transaction.First().ChannelMemberSalesType,
                                        Status = ((StatusEnum)statusId).ToString(),
                                        Vat = transaction.First().Vat,
                                        ChildVat = transaction.First().ChildVat
                                    }
                                );
                            }
                            
                        }
                    }
                }
                return commissionCycles;
            }catch (Exception)
            {
                // Any exception is swallowed. The caller gets the cycles added before it, possibly
                // an empty list, with no sign that something failed.
                return commissionCycles;
            }
        }
    }
}

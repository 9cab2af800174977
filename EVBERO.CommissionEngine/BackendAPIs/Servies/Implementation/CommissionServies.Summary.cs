/*
 * Builds the views of one commission run: one summary row per dealer, the column headings that go
 * with those rows, the detail column headings, and per-SIM element amounts for a single dealer.
 * GetCommissionSummary takes evaluation results for non-hidden elements, groups them by dealer,
 * and for "Dealer" schemas adds targets from DealerCommissionDatum records.
 * GetCommissionSummaryColumns must stay in step with the rows. Both drop the Status and element
 * columns under the same condition, and both order elements by Ordinal. GetCommissionData goes
 * from evaluation results to master data, then to each record's activation and per-element
 * amounts.
 */
using EVBERO.CommissionEngine.BackendAPIs.DataContract;
using EVBERO.CommissionEngine.BackendAPIs.Servies.Interface;
using EVBERO.CommissionEngine.Common.DataContract;
using EVBERO.CommissionEngine.Core.Domain;
using EVBERO.CommissionEngine.Core.Persistence.Interfaces;
using EVBERO.CommissionEngine.DummyData;
using EVBERO.CommissionEngine.ExternalIntegrations;
using StatusEnum = EVBERO.CommissionEngine.Common.DataContract.StatusEnum;

namespace EVBERO.CommissionEngine.BackendAPIs.Servies.Implementation
{
    public partial class CommissionServies : ICommissionServies
    {
        /// <summary>
        /// Builds one summary row per dealer for a commission run, taken from visible-element
        /// evaluation results, or for dealer schemas with includeNonAchived, from dealers that have
        /// commission data but no result. columnsCount and isElementID are not read here.
        /// </summary>
        public async Task<List<CommissionSumary>> GetCommissionSummary(long? schemaId, long columnsCount, long commissionCycleTransactionId, string dealerCode, bool includeNonAchived, bool isElementID = false)
        {
            List<CommissionSumary> listOfSummary = new List<CommissionSumary>();

            // A null, empty or whitespace dealerCode turns off the dealer filter, so every dealer
            // in the run is returned.
            bool isDealerCodeEmpty = string.IsNullOrWhiteSpace(dealerCode);
            // Only results whose element is not hidden are read, which matches the element columns
            // built later from non-hidden elements.
            var resultEvaluationResults=(await unitOfWork.EvaluationResults.ListAllAsync(p => p.CycleTransactionID == commissionCycleTransactionId && p.SchemaID == schemaId 
                                                                                          && p.Element.IsHidden == false
                                                                            && (isDealerCodeEmpty || p.Dealer== dealerCode))).ToList();


            // With no matching results the whole block is skipped and an empty list is returned,
            // even when includeNonAchived is set.
            if (resultEvaluationResults != null && resultEvaluationResults.Count > 0)
            {
                // Each result is reduced to dealer, master datum ID, element, status and amount,
                // so that later steps can group and sum it.
                List<GroupingDealers> result = resultEvaluationResults.Select(delegate (EvaluationResult eval)
                {
                    return new GroupingDealers
                    {
                        Dealer = eval.Dealer,
                        CommissionDataID = eval.MasterDatumID,
                        ElementID = eval.ElementID,
                        Status = eval.StatusID,
                        Amount = eval.Amount
                    };
                }).ToList();

                // schemaId.Value throws InvalidOperationException when schemaId is null, so a
                // schema ID must be supplied once results exist.
                var schema = await unitOfWork.Schemas.GetSchemaIncludeSchemaHandlerType(schemaId.Value);
                // Exact, case-sensitive match on the handler type name, the same test used in
                // GetCommissionSummaryColumns.
                bool isDealerSchema = schema.CalculationSpecification.SchemaHandlerType == "Dealer";
                bool isPrepaidDealerSchema = false;
                string productType = string.Empty;
                List<DealerCommissionDatum> dealerCommissionDataList = null;

                // In Ordinal order, as GetCommissionSummaryColumns lists their headings.
                var allElements = (await unitOfWork.Elements.ListAllAsync(p => p.SchemaId == schemaId.Value && p.IsHidden == false)).OrderBy(p => p.Ordinal).ToList();
                var groupingDealers = result.GroupBy(p => p.Dealer);
                if (isDealerSchema)
                {
                    var dealerCommissionData = await unitOfWork.DealerCommissionDatum.ListAllAsync((dcd) => dcd.CommissionTransactionId == commissionCycleTransactionId && dcd.SchemaId == schemaId.Value);
                    dealerCommissionDataList = dealerCommissionData.ToList();
                    // Case-insensitive substring test on the schema name. For example, "Retail
                    // PREPAID Q1" counts as prepaid, and any other name is treated as postpaid.
                    isPrepaidDealerSchema = schema.Name.ToLower().Contains(ProductType.Prepaid.ToString().ToLower());
                    productType = isPrepaidDealerSchema ? ProductType.Prepaid.ToString() : ProductType.Postpaid.ToString();

                    //get the non achived also 
                    if (includeNonAchived)
                    {
                        // The dealer groups are replaced with placeholder groups for dealers in
                        // the commission data that are missing from the results. For example,
                        // results for D1 and D2 with data rows for D1 and D3 leave only D3.
                        // Several data rows for one dealer share one group.
                        List<string> Dealers = groupingDealers.Select(x => x.Key).ToList();
                        groupingDealers = dealerCommissionDataList
                                               .Where(x => !Dealers.Contains(x.DealerCode)).Select(delegate (DealerCommissionDatum eval)
                                               {
                                                   return new GroupingDealers
                                                   {
                                                       Dealer = eval.DealerCode,
                                                       CommissionDataID = eval.MasterDatumID,
                                                       ElementID = 0L,
                                                       Status = 0L,
                                                       Amount = 0
                                                   };
                                               }).GroupBy(p => p.Dealer);
                    }
                }
                // The run date defaults to DateTime.MinValue when the cycle transaction has no
                // RunDateTime.
                var cycleTransactions= await unitOfWork.CycleTransactions.GetByIdAsync(commissionCycleTransactionId);
                DateTime runDateTime = cycleTransactions.RunDateTime.GetValueOrDefault();
               List<RequesterDto> lstEvalResultRequesters = await LookupsIntegration.GetDirectChannelMembersByCodesAndDate(
                   groupingDealers.Select(e => e.Key).ToList()
                   ,
                   runDateTime);

                //get all channels
                List<RequesterDto> lstAllRequesters = await LookupsIntegration.GetChannelMembers();

                // Each dealer group becomes exactly one summary row.
                foreach (var groupingDealer in groupingDealers)
                {
                    var list = groupingDealer.ToList();

                    CommissionSumary data = new CommissionSumary();

                    string dealerName = groupingDealer.Key;
                    
                    // The first row's master datum ID stands for the whole dealer; placeholder
                    // rows carry the master datum ID of their DealerCommissionDatum.
                    var CommissionDataID = list.Select(p => p.CommissionDataID).FirstOrDefault();
                    // For a placeholder group this is the ID of that dealer's first
                    // DealerCommissionDatum.
                    data.CommissionDataID = CommissionDataID.ToString();
                    data.Code = dealerName;

                    string segment = string.Empty;
                    string distributorCode = string.Empty;
                    string refillMSISDNorEReloadAccount = string.Empty;


                    // Distributor is always empty here. The column still appears in
                    // GetCommissionSummaryColumns.
                    data.Distributor = "";
                    if (isDealerSchema)
                    {
                        // The match is by master datum ID, not by dealer code. If nothing matches,
                        // Target and Achievements stay unset.
                        var dealerCommissionData = dealerCommissionDataList
                                                        .FirstOrDefault(dcd => dcd.MasterDatumID == CommissionDataID);
                        if (dealerCommissionData != null)
                        {
                            // The schema name test above picks the target. For example, a prepaid
                            // schema reports PrepaidTarget.
                            int targetVal = isPrepaidDealerSchema ? dealerCommissionData.PrepaidTarget : dealerCommissionData.PostpaidTarget;
                            data.Target = targetVal.ToString();

                            data.Achievements = dealerCommissionData.CustomerBase.ToString();
                        }
                    }

                    // This is the same condition that adds the Status and element headings in
                    // GetCommissionSummaryColumns, so cells and headings line up. Rows of
                    // non-achievers in dealer schemas get neither.
                    if (!includeNonAchived || !isDealerSchema)
                    {
                        data.SumaryElements = new List<SumaryElementDetails>();
                        // The loop runs over every visible element in Ordinal order, so each row
                        // has one entry per column, even for elements the dealer has no result
                        // for.
                        for (int i = 0; i < allElements.Count; i++)
                        {
                            SumaryElementDetails sumaryElement = new SumaryElementDetails();

                            long elementId = allElements[i].ID;
                            // The amount is the sum over all of the dealer's results for this
                            // element. For example, results of 10.5 and 4.5 give "15", and no
                            // results give "0".
                            double amount = list.Where(p => p.ElementID == elementId).Sum(x => x.Amount);


                            // This is the name of allElements[i] itself, as long as element IDs
                            // are unique.
                            var key = allElements.First(p => p.ID == elementId).Name;
                            //Here add the element 
                            sumaryElement.Id = elementId.ToString();
                            sumaryElement.Amount = amount.ToString();
                            sumaryElement.Name= key;
                            sumaryElement.Vat = 0.0;
                            sumaryElement.ChildVat = 0.0;

                            data.SumaryElements.Add(sumaryElement);

                        }
                        // When all rows share one status, that value is shown as its StatusEnum
                        // name. For example, {3, 3} shows the name for 3, while {2, 3} shows
                        // Calculated.
                        long[] distinctStatuses = list.Select(er => er.Status).Distinct().ToArray();
                        data.Status = ((distinctStatuses.Length != 1) ? StatusEnum.Calculated.ToString() : ((StatusEnum)distinctStatuses[0]).ToString());
                        data.Vat = 0;
                        data.ChildVat = 0;
                    }

                    // This sums every row of the group, not just visible-element columns.
                    // Placeholder rows add 0.
                    data.TotalCommissionAmount = list.Sum(p => p.Amount).ToString();
                    listOfSummary.Add(data);
                }
            }
            return listOfSummary;
        }
        /// <summary>
        /// Returns the headings in this order: Code, Status, Distributor, visible element names by
        /// Ordinal, then Total Commission Amount. Status and the element names are left out for
        /// dealer schemas when includeNonAchived is set.
        /// </summary>
        public async Task<ElementView> GetCommissionSummaryColumns(long schemaId, bool includeNonAchived)
        {
            ElementView element = new ElementView();
            List<string> colNames = new List<string>();
            var schema = await unitOfWork.Schemas.GetSchemaIncludeSchemaHandlerType(schemaId);
            bool isDealerSchema = schema.CalculationSpecification.SchemaHandlerType == "Dealer";
            colNames.Add("Code");
            // This condition must match the one GetCommissionSummary uses to fill Status and
            // SumaryElements, or the headings and cells shift.
            if (!includeNonAchived || !isDealerSchema)
            {
                colNames.Add("Status");
            }
            colNames.Add("Distributor");

            if (!includeNonAchived || !isDealerSchema)
            {
                // The element filter and Ordinal ordering match the element loop in
                // GetCommissionSummary.
                var resultElements = await unitOfWork.Elements.ListAllAsync(p => p.SchemaId == schemaId && p.IsHidden == false);
                var result = resultElements.OrderBy(p => p.Ordinal).Select(x => x.Name).ToList();
                colNames.AddRange(result);
            }


            colNames.Add("Total Commission Amount");
            element.Name = colNames.ToArray();
            return element;
        }
        /// <summary>
        /// Returns "Account No" followed by the visible element names in Ordinal order.
        /// </summary>
        public async Task<ElementView> GetCommissionSummaryDetailsColumns(long schemaId)
        {
            ElementView element = new ElementView();
            List<string> colNames = new List<string>();

            colNames.Add("Account No");
            var resultElements = await unitOfWork.Elements.ListAllAsync(p => p.SchemaId == schemaId && p.IsHidden == false);
            var result = resultElements.OrderBy(p => p.Ordinal).Select(x => x.Name).ToList();
            colNames.AddRange(result);

            element.Name = colNames.ToArray();
            return element;
        }
        /// <summary>
        /// Returns one entry per master data record that has results for this dealer, run and
        /// schema, with its activation details and per-element amounts.
        /// </summary>
        public async Task<List<CommissionSIMPack>> GetCommissionData(long commissionCycle, long schemaId, string dealer)
        {
            List<CommissionSIMPack> commissionSimPack = new List<CommissionSIMPack>();
            // Unlike the summary, this query has no hidden-element filter, and the dealer match is
            // exact, so a null dealer matches only results with a null Dealer.
            var evaluationResult = await unitOfWork.EvaluationResults.ListAllAsync(p => p.Dealer == dealer && p.CycleTransactionID == commissionCycle 
                                                                                     && p.SchemaID == schemaId);
            // A record with several results appears several times here, but Contains still selects
            // it only once.
            List<long> commissionDataIds = evaluationResult.ToList().Select(x => x.MasterDatumID).ToList();

            // Each record's Activation and EvaluationResults, and each result's Element, are read
            // below.
            var commissionData = await unitOfWork.MasterData.ListAllAsync(p => commissionDataIds.Contains(p.ID));

            if (commissionData != null && commissionData.Count > 0)
            {
                var commissionDataList = commissionData.ToList();

                foreach (var item in commissionDataList)
                {
                    CommissionSIMPack simPack = new CommissionSIMPack
                    {
                        ActivationDate = item.Activation.ActivationDate,
                        ActivationDealerCode = item.Activation.ActivatedBy,
                        DistributedBy = item.Activation.SoldTo,
                        PrimaryImsi = item.Activation.IMSI,
                        MSISDN = item.Activation.MSISDN,
                        DistributionChannel = ((EVBERO.CommissionEngine.Common.DataContract.Requester)item.Activation.SoldToClassID).ToString().Replace("_", " "),
                        SalesChannel = ((EVBERO.CommissionEngine.Common.DataContract.Requester)item.Activation.ActivatedByClassID).ToString().Replace("_", " ")
                    };

                    simPack.ElementAmounts = new Dictionary<string, EvaluatedElementDetails>();

                    // Only results from this cycle are kept, sorted by element Ordinal. Results
                    // for other schemas on the same record are not filtered out here.
                    item.EvaluationResults.Where(er => er.CycleTransactionID == commissionCycle).OrderBy(r => r.Element.Ordinal).ToList()
                        .ForEach(delegate (EvaluationResult r)
                        {
                            // Dictionary.Add throws ArgumentException if two results for one
                            // record in this cycle carry the same element name.
                            simPack.ElementAmounts.Add(r.Element.Name, new EvaluatedElementDetails
                            {
                                Amount = r.Amount,
                                ElementName = r.Element.Name,
                                PayoutDate = r.CreationDate
                            });
                        });
                    commissionSimPack.Add(simPack);
                }
            }
            return commissionSimPack;
        }
    }
}

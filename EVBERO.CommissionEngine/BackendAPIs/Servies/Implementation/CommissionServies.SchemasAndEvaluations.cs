/*
 * Reads commission data through the persistence context and turns it into views and report rows.
 * The data covers cycle transaction schemas, scheme executions, evaluations, payout transactions,
 * elements, trials and settings. Most methods make one read and pass the result through the
 * mapper. The heavier methods load whole sets and then filter, group and total them in memory. The
 * schema view joins stored schemas with AMB lookup tables, distributer data and executions. The
 * revenue share report totals approved evaluations per dealer and element. The methods share state
 * only through the readonly fields declared at the top.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using EVBERO.CommissionEngine.BackendAPIs.DataContract;
using System.Threading.Tasks;
using EVBERO.CommissionEngine.BackendAPIs.DataContract.Requests;
using EVBERO.CommissionEngine.BackendAPIs.DataContract.Responses;
using EVBERO.CommissionEngine.ExternalIntegrations.API;
using EVBERO.CommissionEngine.ExternalIntegrations.OPPS;
using EVBERO.CommissionEngine.BackendAPIs.Servies.Utils;
using EVBERO.CommissionEngine.BackendAPIs.Servies.Interface;
using DataContract = EVBERO.CommissionEngine.BackendAPIs.DataContract;
using DummyData = EVBERO.CommissionEngine.DummyData;
using EVBERO.CommissionEngine.Common.DataContract;
using EVBERO.CommissionEngine.BackendAPIs.DataContract.Exceptions;
using Domains = EVBERO.CommissionEngine.Core.Domain;
using EvaluationResult = EVBERO.CommissionEngine.Core.Domain.EvaluationResult;
using PersistenceInterfaces = EVBERO.CommissionEngine.Core.Persistence.Interfaces;

namespace EVBERO.CommissionEngine.BackendAPIs.Servies.Implementation
{
    public partial class CommissionServies : ICommissionServies
    {
        // Read by the members of this file only, which no endpoint reaches; nothing assigns them.
        private readonly PersistenceInterfaces.IPersistenceContext _PersistenceContext;
        private readonly ISchemaManager _SchemaManager;
        private readonly IAMBManager _AMBManager;
        private readonly IAPIIntegration _APIIntegration;
        private readonly IMapper _Mapper;
        /// <summary>
        /// Requesters searched by Code. The schema view takes its Requester text from here, and the
        /// revenue share report matches dealer codes and RequesterClassId against it when a channel
        /// filter is given.
        /// </summary>
        private readonly List<DummyData.RequesterDto> _Users;

        /// <summary>
        /// Returns at most one view per schema ID for a commission cycle. With a non-empty
        /// dealerCode, each view carries only SchemaId and SchemaStatus. With an empty dealerCode,
        /// every field is filled, including AMB region and city, distributer data, execution totals
        /// and settings.
        /// </summary>
        public async Task<List<CommissionSchemaView>> GetCommissionSchemasViewAsync(long commissionCycleId, int schemaIdFilter, string dealerCode, bool includeNonAchived)
        {
            List<CommissionSchemaView> result = new List<CommissionSchemaView>();
            bool isDealerCodeEmpty = string.IsNullOrEmpty(dealerCode);
            
            var cycleTransactionSchemas = await _PersistenceContext.cycleTransactionSchemaPersistence.GetAllCycleTransactionSchemasByCommissionCycleIdAsync(commissionCycleId);

            // Activated and SuccessfullyApproved schemas always pass. With includeNonAchived,
            // NotRun and Rejected schemas also pass, and Approved ones pass only at approval step
            // 1, so Approved at step 2 is dropped.
            cycleTransactionSchemas = cycleTransactionSchemas?.Where(c => (c.Schema.Status == Domains.CommissionEngineEnums.SchemaStatus.Activated
                                                                         || c.Schema.Status == Domains.CommissionEngineEnums.SchemaStatus.SuccessfullyApproved)
                                                                         || (includeNonAchived && (c.Schema.Status == Domains.CommissionEngineEnums.SchemaStatus.NotRun
                                                                                || c.Schema.Status == Domains.CommissionEngineEnums.SchemaStatus.Rejected
                                                                                || (c.Schema.Status == Domains.CommissionEngineEnums.SchemaStatus.Approved && c.Schema.ApprovalStep == 1)))).ToList();

            // Zero or a negative value applies no schema filter.
            if (schemaIdFilter > 0)
                cycleTransactionSchemas = cycleTransactionSchemas?.Where(c => c.Schema.SchemaID == schemaIdFilter).ToList();

            // Keeps a schema only if one of its evaluation results has exactly this Dealer value.
            // The comparison is ordinal and case-sensitive.
            if (!isDealerCodeEmpty)
                cycleTransactionSchemas = cycleTransactionSchemas.Where(cycleTransaction => cycleTransaction.Schema.EvaluationResults.Any(evaluation => evaluation.Dealer == dealerCode)).ToList();

            // Flatten to remove duplicates
            List<Domains.CycleTransactionSchema> flattened = new List<Domains.CycleTransactionSchema>();
            // Status rows for all surviving IDs are fetched in one call and then matched per
            // schema in memory inside the loop.
            List<long> commissionCycleTransactionSchemasIDs = cycleTransactionSchemas.Select(c => c.ID).ToList();

            var commissionCycleTransactionSchemasStatusListInDb = await _PersistenceContext.cycleTransactionSchemaStatusPersistence.GetAllCycleTransactionSchemasByIDsAsync(commissionCycleTransactionSchemasIDs);

            DataContract.CycleTransactionSchemaStatus commissionCycleTransactionSchemasStatusInDb = commissionCycleTransactionSchemasStatusListInDb.FirstOrDefault(t => commissionCycleTransactionSchemasIDs.Contains(t.ID));

            foreach (Domains.CycleTransactionSchema schema in cycleTransactionSchemas)
            {
                // The status row is found by cycle transaction and schema, not by this row's own
                // ID.
                var schemaStatus = commissionCycleTransactionSchemasStatusListInDb.FirstOrDefault(p => p.CycleTransactionID == schema.CycleTransactionID && p.SchemaID == schema.SchemaID);

                // A row whose own ID appears in the matching status row's ExecuteOnlyIDs never
                // enters the flattened list.
                if (schemaStatus != null && (schemaStatus.ExecuteOnlyIDs != null && schemaStatus.ExecuteOnlyIDs.Contains(schema.ID)))
                    continue;

                // Keeps the first row per pair of CycleTransactionID and SchemaID in list order.
                // For example, if rows 10 and 11 both belong to transaction 5 and schema 3 and row
                // 10 comes first, only row 10 stays.
                if (!flattened.Any(ceTransactionSchema => ceTransactionSchema.CycleTransactionID == schema.CycleTransactionID && ceTransactionSchema.SchemaID == schema.SchemaID))
                {
                    flattened.Add(schema);
                }
            }

            // Views come out in descending SchemaID. When one schema appears under several cycle
            // transactions, this order also decides which row the next check keeps.
            flattened = flattened.OrderByDescending(c => c.SchemaID).ToList();

            foreach (Domains.CycleTransactionSchema schema in flattened)
            {
                // A schema already present in the result under another cycle transaction is
                // skipped, so its first row wins.
                if (result.Any(scheme => scheme.SchemaId == schema.SchemaID))
                    continue;

                // Extract dealer name, account name
                var evaluations = schema.Schema.EvaluationResults;


                // Deferred query over executions of this schema in this cycle for the given
                // dealer. With an empty dealerCode it matches every dealer's rows, which the
                // Amount total covers.
                var SchemeExecutionQuery = _PersistenceContext.SchemeExecutionPersistence.GetQueryable<PersistenceInterfaces.Models.SchemeExecution>().Where(r => r.CommissionCycleID == schema.CycleTransactionID && r.schema == schema.SchemaID && (isDealerCodeEmpty || r.Dealer == dealerCode));


                // Deferred, and enumerated only in the AMBMatch branch below.
                var dealers = evaluations.Select(r => r.Dealer);
                // The schema is rebuilt from its stored structure for every row. Its
                // ExecutionControl and its Models.Source sheets, inputs and parameters feed the
                // view below.
                var schemeStructure = _PersistenceContext.schemePersistence.GetSchemaStructure(schema.SchemaID);
                var buildschema = await _SchemaManager.BuildSchemaFromDb(schemeStructure);
                // Looked up with the requested dealerCode, not per schema. Its Distributer becomes
                // the Result field of each full view.
                var dealerResponse = _APIIntegration.GetDistributerDealers(dealerCode);
                var ambIntegrationResult = _AMBManager.GetAmbTbls();
                // For AMBMatch schemas only, the distributer controls are replaced with one entry
                // per evaluated dealer. Each entry holds that dealer's distributer ID and
                // main-dealer refilling start and end dates. A dealer evaluated twice gets two
                // entries.
                if (buildschema.Schema.ExecutionControl != null && buildschema.Schema.ExecutionControl.EvaluationRestriction == Domains.CommissionEngineEnums.EvaluationRestriction.AMBMatch)
                {
                    buildschema.Schema.ExecutionControl.DistributersExecutionControl = new List<Domains.DistributersExecutionControl>();
                    foreach (string dealer in dealers)
                    {

                        // Convert.ToInt32 parses the dealer string, so a non-numeric code throws
                        // FormatException and ends the whole call.
                        var dealerObj = _AMBManager.GetDealersDistributerId(ambIntegrationResult, Convert.ToInt32(dealer));
                        int? distributerId;
                        distributerId = dealerObj.DistributerId;

                        buildschema.Schema.ExecutionControl.DistributersExecutionControl.Add(new Domains.DistributersExecutionControl { DistributerId = distributerId, DistributerStartDate = dealerObj.MainDealerStartRefilling, DistributerEndDate = dealerObj.MainDealerEndRefilling });
                    }
                }
                // Industrey supplies the State and City tables. If it or either table is null,
                // Region or City falls back to an empty string.
                var industry = _AMBManager.GetAMBClasses()?.Industrey;
                // The region and city lookup uses the requested dealerCode, not the evaluated
                // dealers, so every schema in one call gets the same Region and City. No dealer
                // code is looked up as 0.
                var ambIntegrationResult1 = _AMBManager.GetDealersDistributerId(ambIntegrationResult, isDealerCodeEmpty ? 0 : Convert.ToInt32(dealerCode));
                // Region is the NameAr of the state whose Id equals the dealer's VLocationId, and
                // an empty string when nothing matches.
                var state = industry?.State?.FirstOrDefault(x => x.Id == ambIntegrationResult1.VLocationId)?.NameAr ?? string.Empty;
                // City is matched through the dealer's Vlocationarea.LocationCityID. A null
                // Vlocationarea compares null to each Id, finds no match and yields an empty
                // string.
                var city = industry?.City?.FirstOrDefault(x => x.Id == ambIntegrationResult1.Vlocationarea?.LocationCityID)?.Name ?? string.Empty;

                // Dealer-specific short view, in which only the ID and a readable status are
                // filled.
                if (!isDealerCodeEmpty)
                {
                    CommissionSchemaView schemaView = new CommissionSchemaView
                    {
                        SchemaId = schema.SchemaID.Value,
                        SchemaStatus = schema.Schema.Status.ToString().Replace("_", " "),
                    };

                    result.Add(schemaView);
                }
                else
                {
                    // ApprovalStep is forced to 0 for NotRun schemas. ApprovalStatusId and
                    // ApprovedStatus both carry the numeric ApprovalStatus. StructureType joins
                    // every sheet's AllocateToEntityDefinition with ", ". Transfer joins the
                    // DisplayName of inputs whose Tag is one of three fixed tags. Platform takes
                    // the Platform_Type parameter value or an empty string. Amount runs the
                    // deferred execution query here and sums it.
                    CommissionSchemaView schemaView = new CommissionSchemaView
                    {
                        CycleTransactionSchemaID = schema.ID,
                        SchemaId = schema.SchemaID.Value,
                        SchemaName = schema.Schema.SchemaName,
                        SchemaStatus = schema.Schema.Status.ToString().Replace("_", " "),
                        ApprovalStep = schema.Schema.Status != Domains.CommissionEngineEnums.SchemaStatus.NotRun ? schema.Schema.ApprovalStep : 0,
                        ApprovalStatusId = (int)schema.Schema.ApprovalStatus,
                        ApprovedStatus = (int)schema.Schema.ApprovalStatus,
                        Status = schema.Schema.Status.ToString(),
                        Requester = ((DummyData.RequesterDto)_Users?.Where(x => x.Code == ((DummyData.RequesterDto)_Users?.FirstOrDefault(x => x.Code == schema.Schema.Requester)).Code).FirstOrDefault()).Code.ToString().Replace("_", " "),
                        Region = state,
                        City = city,
                        StructureType = string.Join(", ", buildschema.Schema.Models.Source.Sheets.Select(x => x.AllocateToEntityDefinition)),
                        Transfer = string.Join(", ", buildschema.Schema.Models.Source.Inputs.Where(x => new string[] { "ID", "CO_IND_BOO_LAUNCH_MTH_IRU_TOPUPS_SPIN", "CO_IND_BOO_LAUNCH_MTH_IRU_TOPUPS_REG" }.Contains(x.Tag)).Select(x => x.DisplayName)),
                        PeriodStartDate = schema.RunStartDateTime,
                        PeriodEndDate = schema.RunEndDateTime,
                        Platform = buildschema.Schema.Models.Source.Parameters.FirstOrDefault(k => k.ID.Equals("Platform_Type"))?.Value ?? string.Empty,
                        UserName = evaluations.IsNullOrEmpty() == true ? string.Empty : _PersistenceContext.emailsPersistence.GetByID(evaluations.FirstOrDefault()?.Element.SchemaID)?.Email ?? string.Empty,
                        Result = dealerResponse.Distributer,
                        Amount = SchemeExecutionQuery?.Sum(item => item.Amount)

                    };


                    // All settings are reloaded for every full view built in this loop.
                    var environmentSetting = await _PersistenceContext.settingPersistence.GetAllAsync();

                    // Takes the ID of the first setting named currency in any letter case and
                    // converts it to double. If no such setting exists, FirstOrDefault returns
                    // null and reading ID throws.
                    schemaView.AmountSum = Convert.ToDouble(environmentSetting.FirstOrDefault(setting => setting.Name.ToLower() == "currency").ID);
                    result.Add(schemaView);
                }
            }

            return result;
        }

        /// <summary>
        /// Filters executions by cycle transaction and schema, and also by dealer when DealerCode
        /// is non-empty. The query stays deferred until the mapper enumerates it into a list.
        /// </summary>
        public List<DataContract.SchemaExecution> GetSchemeExecutions(DataContract.Requests.SchemeExecutionRequest schemeExecutionRequest)
        {            
            var SchemeExecutionQuery = _PersistenceContext.SchemeExecutionPersistence.GetQueryable<PersistenceInterfaces.Models.SchemeExecution>().Where(r =>
            r.CommissionCycleID == schemeExecutionRequest.CycleTransactionId &&
            r.schema == schemeExecutionRequest.SchemaId);

            if (!string.IsNullOrEmpty(schemeExecutionRequest.DealerCode))
                SchemeExecutionQuery = SchemeExecutionQuery.Where(r => r.Dealer == schemeExecutionRequest.DealerCode);

            return _Mapper.Map<List<DataContract.SchemaExecution>>(SchemeExecutionQuery);
        }

        public async Task<List<Domains.Element>> GetSchemaElementsAsync(long schemaId)
        {
            // The cast requires the persistence call to return a List at runtime. Any other
            // collection type throws InvalidCastException.
            return (List<Domains.Element>)await _PersistenceContext.elementPersistence.GetAllBySchemaIdAsync(schemaId);
        }

        public async Task<List<DataContract.AccountTypeGroupView>> GetAccountTypeGroupAsync()
        {
            var accounts = await _PersistenceContext.accountTypeGroupPersistence.GetAllAsync();
            var accountTypes = await _PersistenceContext.accountTypePersistence.GetAllAsync();

            // Left outer join. A group with no matching account type still appears, with
            // AccountType set to null. A group matching several types appears once per match.
            List<DataContract.AccountTypeGroupView> result = (from item in accounts
                                                         join type in accountTypes on item.AccountTypeID equals type.ID into temp
                                                         from type in temp.DefaultIfEmpty()
                                                         select new DataContract.AccountTypeGroupView(item.ID)
                                                         {
                                                             AccountType = type?.Name,
                                                             GroupValue = item.GroupValue
                                                         }).ToList();

            return result;
        }

        public DataContract.GoldmineAccount AddGoldmineAccount(string username, string password)
        {
            return new DataContract.GoldmineAccount();
        }

        /// <summary>
        /// Without a cycle ID, an empty list comes back and no query runs.
        /// </summary>
        public List<DataContract.CommissionSchemaReport> GetCommissionSchemaReportsAsync(long? commissionCycleId = null)
        {
            List<DataContract.CommissionSchemaReport> reports = new List<DataContract.CommissionSchemaReport>();
            if (commissionCycleId.HasValue)
            {
                // Payout transactions are matched on CeTransactionID against the cycle ID.
                var query = _PersistenceContext.ceTransactionSchePersistence.GetQueryable<PersistenceInterfaces.Models.PayoutTransaction>().Where(e => e.CeTransactionID == commissionCycleId.Value);
                reports = _Mapper.Map<List<DataContract.CommissionSchemaReport>>(query);
            }
            return reports;
        }

        public async Task<Domains.CommissionCycle> GetTransactionSchemaPeriodAsync(long commissionCycleId)
        {
            return  await _PersistenceContext.cycleTransactionSchemaPersistence.GetCommissionCycleTransactionDateAsync(commissionCycleId);
        }

        /// <summary>
        /// Maps every evaluation of the transaction and scheme first, then filters by dealer in
        /// memory. A null or empty dealerCode returns them all.
        /// </summary>
        public async Task<List<EvaluationResult>> GetEvaluationResultsAsync(long transactionId, long schemeId, string dealerCode)
        {
            List<EvaluationResult> result = new List<EvaluationResult>();

            var query = _PersistenceContext.evaluationPersistence.GetEvaluationQuery(transactionId, schemeId);
            result = _Mapper.Map<List<EvaluationResult>>(query);
            result = string.IsNullOrEmpty(dealerCode) ? result : result.Where(r => r.Dealer == dealerCode).ToList();

            return result;
        }

        public async Task<List<EvaluationImportResult>> GetEvaluationImportResultsAsync(long commissionCycleId, long schemaId, int pageNumber, int pageSize, string dealerSearchKey, string filterBy, DataContract.Requests.EvaluationImportRequest commissionUploadRequest)
        {
            List<DataContract.EvaluationImportResult> evaluationResultList = new List<EvaluationImportResult>();

            return evaluationResultList;
        }

        /// <summary>
        /// Loads all payout transactions and all channel-dealer rows, then filters in memory.
        /// FromDate and ToDate are inclusive bounds on RunEndDateTime. A null request applies no
        /// filter at all.
        /// </summary>
        public async Task<List<AdvanceCommissionNotDeductedReportItem>> GetAdvanceCommissionNotDeductedReportAsync(AdvanceCommissionNotDeductedReportRequest request)
        {
            List<AdvanceCommissionNotDeductedReportItem> result = new List<AdvanceCommissionNotDeductedReportItem>();

            var allPayoutTransactions = await _PersistenceContext.ceTransactionSchePersistence.GetAllCeTransactionSchesAsync();

            var channelDealers = await _PersistenceContext.gmeCustChannelPersistence.GetAllAsync();

            if (request != null)
            {
                if (request.FromDate.HasValue)
                {
                    allPayoutTransactions = allPayoutTransactions?.Where(p => p.RunEndDateTime >= request.FromDate).ToList();
                }
                if (request.ToDate.HasValue)
                {
                    allPayoutTransactions = allPayoutTransactions?.Where(p => p.RunEndDateTime <= request.ToDate.Value).ToList();
                }
                if (request.SchemaId.HasValue)
                {
                    allPayoutTransactions = allPayoutTransactions?.Where(p => p.SchemaID == request.SchemaId).ToList();
                }
            }

            foreach (var payoutTransaction in allPayoutTransactions)
            {
                var channel = channelDealers?.FirstOrDefault(c => c.DealerCode == payoutTransaction.DealerCode);

                // Leaves out transactions whose dealer has no channel row. With ChannelId set, it
                // also leaves out dealers whose channel type differs.
                if (channel == null || (request != null && request.ChannelId.HasValue && channel.ChannelTypeID != request.ChannelId.Value))
                    continue;

                // Reason maps WithholdReason, read as an integer, onto the Requester enum. With no
                // match, FirstOrDefault returns the enum's default value, and that value's name is
                // used. Channel casts the channel type ID to Requester, so an ID with no enum
                // member prints as a number. Underscores become spaces in both. The dealer name is
                // awaited once per transaction.
                var advanceCommissionNotDeductedReportItem = new AdvanceCommissionNotDeductedReportItem
                {
                    DealerCode = payoutTransaction.DealerCode,
                    DealerName = await _PersistenceContext.apiServicesPersistence.GetDealerName(payoutTransaction.DealerCode),
                    Amount = payoutTransaction.Amount,
                    Reason = Enum.GetValues(typeof(Requester)).Cast<Requester>().FirstOrDefault(t => (int)t == Convert.ToInt32(payoutTransaction.WithholdReason)).ToString().Replace("_", " "),
                    Channel = ((Requester)channel?.ChannelTypeID).ToString().Replace("_", " "),
                    ColAuditDate = payoutTransaction.ColAuditDate,
                    SchemaName = _PersistenceContext.schePersistence.GetByID(payoutTransaction.SchemaID)?.SchemaName ?? string.Empty
                };

                result.Add(advanceCommissionNotDeductedReportItem);
            }

            return result;
        }

        public async Task<List<DataContract.DealerRevenueShareReportItem>> GetDealerRevenueSharesReportByParameterListAsync(string dealerCode, DateTime? fromDate, DateTime? toDate, int? channel)
        {
            // Persistence is asked only for evaluations at SuccessfullyApproved status for the
            // dealer and date range.
            int approvedStatus = (int)Domains.CommissionEngineEnums.SchemaStatus.SuccessfullyApproved;

            var evaluations = await _PersistenceContext.cycleTransactionSchemaPersistence.GetAllEvaluationsAsync(dealerCode, fromDate, toDate, approvedStatus);

            var requestersList = _Users;

            List<DataContract.DealerRevenueShareReportItem> result = new List<DataContract.DealerRevenueShareReportItem>();

            var fullElementList = await _PersistenceContext.elementPersistence.GetAllAsync();

            // Groups evaluations by dealer. With a channel given, a group stays only if some
            // requester has the dealer code as Code and the channel as RequesterClassId.
            evaluations.GroupBy(r => r.Dealer)
                .Where(g => !channel.HasValue || requestersList.Any(r => r.Code == g.Key && r.RequesterClassId == channel))
                .ToList()
                .ForEach(r =>
                {
                    // Channel comes from the first evaluation's activating class ID cast to
                    // Requester. CustomerBase is summed over the whole group. CumulativeRecharges
                    // sums TotalRecharges and rounds the result to three places.
                    DataContract.DealerRevenueShareReportItem reportItem = new DataContract.DealerRevenueShareReportItem
                    {
                        DealerCode = r.Key,
                        Channel = ((Requester)r.First().MasterDatum.Activation.ActivatedByClassID).ToString().Replace("_", " "),
                        CustomerBase = r.Sum(e => e.MasterDatum.DealerCommissionData.CustomerBase),
                        CumulativeRecharges = Math.Round((double)r.Sum(e => e.MasterDatum.DealerCommissionData.TotalRecharges), 3)
                    };

                    reportItem.ElementAmounts = new Dictionary<string, DataContract.EvaluatedElementDetails>();

                    // Amounts for the same element name accumulate, and each step is rounded to
                    // three places. For example, 1.0004 becomes 1.000, and adding 2.0004 gives
                    // 3.000, whereas rounding once at the end would give 3.001. Each entry's Order
                    // comes from the first evaluation of that name.
                    r.OrderBy(er => er.Element.Ordinal).ToList().ForEach(er =>
                    {
                        if (!reportItem.ElementAmounts.ContainsKey(er.Element.Name))
                        {
                            reportItem.ElementAmounts.Add(er.Element.Name, new DataContract.EvaluatedElementDetails
                            {
                                Amount = Math.Round(er.Amount, 3),
                                ElementName = er.Element.Name,
                                Order = er.Element.Ordinal,
                            });
                        }
                        else
                        {
                            reportItem.ElementAmounts[er.Element.Name].Amount = Math.Round(reportItem.ElementAmounts[er.Element.Name].Amount + er.Amount, 3);
                        }
                    });


                    // Pads the dictionary with every known element, so elements this dealer has no
                    // evaluation for show an amount of 0.
                    fullElementList.ForEach(e =>
                    {
                        if (!reportItem.ElementAmounts.ContainsKey(e.Name))
                        {
                            reportItem.ElementAmounts.Add(e.Name, new DataContract.EvaluatedElementDetails
                            {
                                Amount = 0,
                                ElementName = e.Name,
                                Order = e.Ordinal,
                            });
                        }

                    });

                    // Rebuilt in ascending element Order, so elements from the evaluations and the
                    // padding elements are listed by ordinal.
                    reportItem.ElementAmounts = reportItem.ElementAmounts.OrderBy(e => e.Value.Order).ToDictionary(e => e.Key, e => e.Value);

                    // The total adds the already rounded element amounts and rounds once more.
                    reportItem.TotalCommission = Math.Round(reportItem.ElementAmounts.Sum(e => e.Value.Amount), 3);

                    result.Add(reportItem);
                });

            return result;
        }

        public async Task<List<CustomerMovementElement>> GetBaseMovementDetailsAsync(string schemeExecutionText)
        {
            return await _PersistenceContext.schemataResultPersistence.GetBaseMovementDetailsAsync(schemeExecutionText);

        }

        /// <summary>
        /// Returns every evaluation of one schema, mapped to the domain type, with no transaction
        /// or dealer filter.
        /// </summary>
        public async Task<List<EvaluationResult>> GetEvaluationResultsAsync(long schemaId)
        {
            var result = await _PersistenceContext.evaluationPersistence.GetEvaluationResultsAsync(schemaId);
            
            return _Mapper.Map<List<EvaluationResult>>(result);
        }

        public async Task<List<ElementSchemeMovementDetail>> GetElementSchemeMovementDetailsAsync(string customerNumber, string cycle, string elements)
        {
            return await _PersistenceContext.evaluationPersistence.GetElementSchemeMovementDetailsAsync(customerNumber, cycle, elements);
        }

        public async Task<List<CycleTransactionSchemaResponse>> GetCycleTransactionSchemasByIdsAsync(List<long> ids)
        {
            List<CycleTransactionSchemaResponse> result = new List<CycleTransactionSchemaResponse>();
            var cyclesTransactionSchemes = await _PersistenceContext.cycleTransactionSchemaPersistence.GetAllCycleTransactionSchemasByIdsAsync(ids);
            
            List<PersistenceInterfaces.Models.Source> trials_sources = new List<PersistenceInterfaces.Models.Source>();
            // Each trial's SchemaJson becomes a Source's TemplateString. The same trial list is
            // attached to every returned schema, regardless of which schema it is.
            var trials = _PersistenceContext.trialPersistence.GetAllList();
            if (trials != null && trials.Count > 0)
            {
                foreach (var trial in trials)
                {
                    trials_sources.Add(new PersistenceInterfaces.Models.Source
                    {
                        TemplateString = trial.SchemaJson
                    });
                }
            }
            result = _Mapper.Map<List<CycleTransactionSchemaResponse>>(cyclesTransactionSchemes);
            result?.ForEach(transactionSchema =>
            {
                // Replaces each mapped item's TrailsControl. This needs Schema and
                // ExecutionControl to be non-null on every item.
                transactionSchema.Schema.ExecutionControl.TrailsControl = new TrailsControl
                {
                    Trails = _Mapper.Map<List<DataContract.Trial>>(trials_sources)
                };
            });
            return result;
        }

        public async Task<List<Domains.PayoutTransaction>> GetCycleTransactionSchemasAsync()
        {
            return await _PersistenceContext.ceTransactionSchePersistence.GetAllCeTransactionSchesAsync();
        }

        public async Task<List<DataContract.DealerReportItem>> GetDealersReportsAsync()
        {
            var dealers = await _PersistenceContext.dealerProcessingReportPersistence.GetAllDealersReportsAsync();

            List<DataContract.DealerReportItem> result = _Mapper.Map<List<DataContract.DealerReportItem>>(dealers);

            return result;
        }

        /// <summary>
        /// Builds both schemas from their stored structures one after the other, then returns
        /// whatever SchemaComparer.Compare produces for the pair.
        /// </summary>
        public async Task<Domains.Schema> CompareSchemas(long schemaId1, long schemaId2)
        {
            var schemaBuilder1 =  await _SchemaManager.BuildSchemaFromDb(_PersistenceContext.schemePersistence.GetSchemaStructure(schemaId1));

            var schemaBuilder2 = await _SchemaManager.BuildSchemaFromDb(_PersistenceContext.schemePersistence.GetSchemaStructure(schemaId2));

            return new Domains.SchemaComparer().Compare(schemaBuilder1.Schema, schemaBuilder2.Schema);
        }
    }
}

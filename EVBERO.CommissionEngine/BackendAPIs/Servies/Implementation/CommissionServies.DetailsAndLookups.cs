/*
 * Serves read queries over commission cycles, SIM packs, schemas, dealer data and earnings, plus
 * one write path that changes the status of evaluation results. Most methods query the unitOfWork
 * repositories and project the entities into view objects. An empty or whitespace dealer code
 * means no dealer filter. The lookup methods take their data from LookupsIntegration or from dummy
 * data, and each awaits LongRunningOperationAsync before returning. ChangeEvaluationResultStatus
 * updates matching results that are not in TrapStatuses, and it sends an approval email when the
 * new status is Approved.
 */
using EVBERO.CommissionEngine.BackendAPIs.DataContract;
using EVBERO.CommissionEngine.BackendAPIs.Servies.Interface;
using EVBERO.CommissionEngine.Common.DataContract;
using EVBERO.CommissionEngine.Core.Domain;
using EVBERO.CommissionEngine.Core.Persistence.Interfaces;
using EVBERO.CommissionEngine.ExternalIntegrations;
using EVBERO.Utilities;
using System.Data;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace EVBERO.CommissionEngine.BackendAPIs.Servies.Implementation
{
    public partial class CommissionServies : ICommissionServies
    {
        /// <summary>
        /// Returns the cycle transactions fetched for today's date whose status, read from the
        /// CycleTransaction_Status view, is Evaluated or Paid, and which have at least one schema.
        /// The result is ordered by transaction ID. If no transactions or no schema rows are found,
        /// the result is an empty list.
        /// </summary>
        public async Task<List<CommissionCycleView>> GetPendingCommissionCycles(string dealerCode)
        {
            List<CommissionCycleView> commissionCycles = new List<CommissionCycleView>();
            // A null, empty or whitespace dealer code sets this flag, and the repository is then
            // asked not to filter by dealer.
            bool isDealerCodeEmpty = string.IsNullOrWhiteSpace(dealerCode);

            DateTime currentDate = DateTime.Now;
            // Drops the time of day, so 14:30 on any day becomes 00:00 on that same day, and that
            // value is passed as the run date.
            DateTime RunDateTime = new DateTime(currentDate.Year, currentDate.Month, currentDate.Day);
            //Get all the transactions for the evaluation
            List<CycleTransaction> transactionsResult = await unitOfWork.CycleTransactions.GetCycleTransactionsIncludeCycle(RunDateTime, isDealerCodeEmpty, dealerCode);

            if (transactionsResult != null && transactionsResult.Count > 0)
            {
                //Materialize the evaluation to a list and project the Ids
                List<CycleTransaction> transactions = transactionsResult.ToList();
                // The IDs are collected first so that all schema rows for every transaction come
                // back in one query instead of one query per cycle.
                List<long> commissionCycleTransactionIds = transactions.Select(p => p.ID).ToList();


                //from the evaluation query, get all evaluation record data
                IReadOnlyList<CycleTransactionSchema> dbCommissionCycleTransactionsResult =
                     await unitOfWork.CycleTransactionSchemas.ListAllAsync(p => commissionCycleTransactionIds.Contains(p.CycleTransactionID.Value));

                // When transactions exist but none of them has a schema row, control falls through
                // to the final return and gives back the empty list.
                if (dbCommissionCycleTransactionsResult != null && dbCommissionCycleTransactionsResult.Count > 0)
                {
                    //materilize the data into a list and start looping throught the saved commission cycle id. 
                    List<CycleTransactionSchema> dbCommissionCycleTransactions = dbCommissionCycleTransactionsResult.ToList();

                    foreach (CycleTransaction dbCommissionCycle in transactions)
                    {
                        long currentCommissionStatus = 0;

                        // Both flags are read and parsed on every iteration. bool.Parse throws
                        // when a variable is unset or holds anything other than true or false, so
                        // both variables must be defined.
                        bool EnableMysql = bool.Parse(Environment.GetEnvironmentVariable("EnableMysql"));
                        bool EnablePostgreSQL = bool.Parse(Environment.GetEnvironmentVariable("EnablePostgreSQL"));
                        // If both flags are true, the PostgreSQL form wins because it is assigned
                        // last. If neither is true, the filter stays empty. The PostgreSQL form
                        // quotes the column name and qualifies it with the alias s.
                        var whereQuery = "";
                        if (EnableMysql) whereQuery = "ID = " + dbCommissionCycle.ID.ToString();
                        if (EnablePostgreSQL) whereQuery = "s.\"ID\" = " + dbCommissionCycle.ID.ToString();

                        DataTable resultSQLView = unitOfWork.ExecuteSQLView<CycleTransactionStatus>("CycleTransaction_Status", whereQuery);
                        List<CycleTransactionStatus> resultSQLViewList = (List<CycleTransactionStatus>)DataTableHelper.ToList<CycleTransactionStatus>(resultSQLView);
                        // The view is expected to return a row for this transaction ID. The status
                        // is taken from the row whose ID matches.
                        currentCommissionStatus = resultSQLViewList.Where(p => p.ID == dbCommissionCycle.ID).FirstOrDefault().StatusID;


                        // Only the Evaluated and Paid statuses produce a view. Cycles in any other
                        // status are skipped without a trace.
                        if (currentCommissionStatus == (long)StatusEnum.Evaluated || currentCommissionStatus == (long)StatusEnum.Paid)
                        {
                            //at this point, the commission is completed!!
                            int schemasCount = dbCommissionCycle.CycleTransactionSchemas.Count();

                            // The total sums Total over this transaction's schema rows and formats
                            // it with three decimals, so 12.5 plus 3.25 becomes "15.750".
                            // ExecutionDate keeps only the time of day of RunDateTime.
                            CommissionCycleView commissionCycle = new CommissionCycleView
                            {
                                CommissionCycleId = dbCommissionCycle.ID,
                                Name = dbCommissionCycle.Cycle.Name,
                                LastExecutionDate = dbCommissionCycle.RunDateTime.Value,
                                ExecutionDate = dbCommissionCycle.RunDateTime.Value.TimeOfDay,
                                Status = ((StatusEnum)currentCommissionStatus).ToString(),
                                CommissionCycleTotal = string.Format("{0:0.000}", dbCommissionCycleTransactions.Where(p => p.CycleTransactionID == dbCommissionCycle.ID).Sum(x => x.Total)),
                                NumberOfSchemata = schemasCount,
                                CreatedBy = dbCommissionCycle.Cycle.CreatedBy,
                                CreationDate = dbCommissionCycle.Cycle.CreationDate,
                                UpdatedOn = dbCommissionCycle.Cycle.UpdatedDate
                            };

                            // The view is built first but is added only when the cycle has
                            // schemas, so an evaluated cycle with zero schemas is left out.
                            if (schemasCount > 0)
                            {
                                commissionCycles.Add(commissionCycle);
                            }
                        }

                    }

                    return commissionCycles.OrderBy(p => p.CommissionCycleId).ToList();
                }
            }

            return commissionCycles;
        }

        /// <summary>
        /// Builds one SIM pack per master datum that has an evaluation result for the given cycle
        /// transaction and schema, optionally limited to one dealer. Each pack carries activation
        /// fields and the element amounts. The method returns an empty list when nothing matches.
        /// </summary>
        public async Task<List<CommissionSIMPack>> GetCommissionSimsPack(long commissionCycle, long schemaId, string dealerCode)
        {
             List<CommissionSIMPack> commissionSimPack = new List<CommissionSIMPack>();
            bool isDealerCodeEmpty = string.IsNullOrWhiteSpace(dealerCode);

            IReadOnlyList<EvaluationResult> evaluationResult =
                await unitOfWork.EvaluationResults.ListAllAsync(p => p.CycleTransactionID == commissionCycle && p.SchemaID == schemaId && (isDealerCodeEmpty || p.Dealer == dealerCode));

            if (evaluationResult != null && evaluationResult.Count > 0)
            {
                // The master datum IDs from the results pick which master data rows, with their
                // activation, are loaded next.
                List<long> commissionDataIds = evaluationResult.Select(x => x.MasterDatumID).ToList();
                List<MasterDatum> commissionDataResult = await unitOfWork.MasterData.GetMasterDatumListIncludeActivation(commissionDataIds);

                if(commissionDataResult != null && commissionDataResult.Count > 0)
                {
                    List<MasterDatum> commissionData = commissionDataResult.ToList();

                    CommissionSIMPack simPack;
                    foreach (MasterDatum item in commissionData)
                    {
                        simPack = new CommissionSIMPack
                        {
                            ActivationDate = item.Activation.ActivationDate,
                            ActivationDealerCode = item.Activation.ActivatedBy,
                            DistributedBy = item.Activation.SoldTo,
                            PrimaryImsi = item.Activation.IMSI,
                            MSISDN = item.Activation.MSISDN,
                            DistributionChannel = ((Requester)item.Activation.SoldToClassID).ToString().Replace("_", " "),
                            SalesChannel = ((Requester)item.Activation.ActivatedByClassID).ToString().Replace("_", " ")
                        };
                        simPack.ElementAmounts = new Dictionary<string, EvaluatedElementDetails>();

                        // This filters the results by cycle transaction only, not by schema.
                        // Ordering by Ordinal sets the insertion order of the dictionary.
                        // Dictionary.Add throws if two results of one master datum share an
                        // element name.
                        item.EvaluationResults.Where(er => er.CycleTransactionID == commissionCycle)
                            .OrderBy(r => r.Element.Ordinal)
                            .ToList()
                            .ForEach(r => simPack.ElementAmounts.Add(r.Element.Name,
                                new EvaluatedElementDetails { Amount = r.Amount, ElementName = r.Element.Name, PayoutDate = r.CreationDate }));

                        commissionSimPack.Add(simPack);
                    }

                }

            }

            return  commissionSimPack;
        }

        /// <summary>
        /// Returns the ID, name and cycle channel fields of every schema. On failure it throws a
        /// new Exception that carries only the original message, prefixed.
        /// </summary>
        public async Task<List<SchemaView>> GetAllSchemas()
        {
            List<SchemaView> schemaList = new List<SchemaView>();
            try
            {
                List<Schema> result = await unitOfWork.Schemas.GetAllSchemasIncludeCycles();

                if (result != null && result.Count > 0)
                    schemaList = result.Select(s => new SchemaView
                    {
                        Id = s.ID,
                        Name = s.Name,
                        ChannelMemberSalesType = s.Cycle.ChannelMemberSalesType,
                        ChannelMemberType = s.Cycle.ChannelMemberType
                    }).ToList();
            }
            catch (Exception ex)
            {
                throw new Exception("Error While Getting Schemas : " + ex.Message);
            }

            return schemaList;
        }

        /// <summary>
        /// Reads the dealer commission rows for one schema and cycle transaction. With
        /// includeNonAchived set to false, it keeps only rows whose master datum has at least one
        /// evaluation result. An empty dealer code returns every dealer. TotalRecharges is cast to
        /// double.
        /// </summary>
        public async Task<List<CommissionDealerData>> GetDealerCommissionDetails(long commissionCycleTransactionID, long schemaID, string dealerCode, bool includeNonAchived)
        {
            bool isDealerCodeEmpty = string.IsNullOrWhiteSpace(dealerCode);
            IReadOnlyList<DealerCommissionDatum> result =
                await unitOfWork.DealerCommissionDatum.ListAllAsync(dcd => dcd.SchemaId == schemaID
                                                                        && dcd.CommissionTransactionId == commissionCycleTransactionID
                                                                        && ((includeNonAchived) ||
                                                                        (!includeNonAchived && dcd.MasterDatum.EvaluationResults.Count > 0)) &&
                                                                        (isDealerCodeEmpty || dcd.DealerCode == dealerCode)
                                                                        );
            // to a View...
            var list = result.Select(dcd => new CommissionDealerData
            {
                DealerCode = dcd.DealerCode,
                CustomerBaseCount = dcd.CustomerBase,
                TotalRecharges = (double)dcd.TotalRecharges,
                AverageRecharges = dcd.AverageRecharges
            })
                .ToList();
            return list;
        }

        /// <summary>
        /// Returns true whenever at least one result matches, even if every match is in
        /// TrapStatuses and nothing changes. It returns false for invalid input, when nothing
        /// matches, or on any exception, the exceptions from the email step included.
        /// </summary>
        public async Task<bool> ChangeEvaluationResultStatus(long cycleTransactionID, long schemaID, List<string> dealerCodes, long status, string changedBy, double? newAmount)
        {
            // An ID of 0 or a status that StatusEnum does not define returns false before any
            // query runs.
            if (cycleTransactionID > 0 && schemaID > 0 && Enum.IsDefined(typeof(StatusEnum), (int)status))
            {
                try
                {
                    // Each result comes with its cycle transaction and that transaction's cycle,
                    // loaded with it.
                    IReadOnlyList<EvaluationResult> resultsEvaluationResults =
                        await unitOfWork.EvaluationResults.ListAllAsync(er => (er.CycleTransactionID == cycleTransactionID && er.SchemaID == schemaID
                                                                                && dealerCodes.Any(d => d == er.Dealer)),
                                                                                e => e.CycleTransaction, e => e.CycleTransaction.Cycle);
                    if (resultsEvaluationResults != null && resultsEvaluationResults.Count > 0)
                    {
                        // update....
                        var evalResults = resultsEvaluationResults.ToList();
                        foreach (EvaluationResult evalResult in evalResults)
                        {
                            // Results whose current status is in TrapStatuses keep their status,
                            // amount and audit fields unchanged.
                            if (!TrapStatuses.Contains(evalResult.StatusID))
                            {
                                evalResult.StatusID = status;
                                evalResult.UpdateDate = DateTime.Now;
                                evalResult.UpdatedBy = changedBy;

                                // OldAmount is written only when a new amount is supplied. After
                                // two overrides, from 50 to 60 and then to 70, OldAmount holds 60.
                                if (newAmount.HasValue)
                                {
                                    evalResult.OldAmount = evalResult.Amount;
                                    evalResult.Amount = newAmount.Value;
                                }
                                // change in db...
                                await unitOfWork.EvaluationResults.UpdateAsync(evalResult);
                            }
                        }

                        // The email receives every matched result, the trapped ones that were not
                        // updated included.
                        if (status == (long)StatusEnum.Approved)
                        {
                            SendApprovalEmail(evalResults, changedBy);
                        }



                        // return true...
                        return true;
                    }
                    else
                    {
                        // return false if no satisfying results is found...
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // return false if an exception occures...
                    return false;
                }
            }
            else
            {
                // return false if input is invalid...
                return false;
            }
        }

        /// <summary>
        /// Maps the channel member classes from the integration to Id/Name pairs, then awaits
        /// LongRunningOperationAsync before returning them.
        /// </summary>
        public async Task<List<LookupView>> GetRequesterClasses()
        {
            var list = await LookupsIntegration.GetChannelMemberClass();
            List<LookupView> selectList = list.Select(x => new LookupView
            {
                Id = x.Id,
                Name = x.Name
            }).ToList();
            await LongRunningOperationAsync();
            return selectList;
        }

        /// <summary>
        /// Has the same shape as GetRequesterClasses, with regions from the integration as its
        /// source.
        /// </summary>
        public async Task<List<LookupView>> GetRegions()
        {
            var list = await LookupsIntegration.GetSystemRegion();
            List<LookupView> selectList = list.Select(x => new LookupView
            {
                Id = x.Id,
                Name = x.Name
            }).ToList();
            await LongRunningOperationAsync();
            return selectList;
        }

        /// <summary>
        /// Has the same shape as GetRequesterClasses, with system areas as its source.
        /// </summary>
        public async Task<List<LookupView>> GetAreas()
        {
            var list = await LookupsIntegration.GetSystemAreas();
            List<LookupView> selectList = list.Select(x => new LookupView
            {
                Id = x.Id,
                Name = x.Name
            }).ToList();
            await LongRunningOperationAsync();
            return selectList;
        }

        /// <summary>
        /// The dealer views come from the dummy data source, not the database. Each Area takes its
        /// value from the source's Address field.
        /// </summary>
        public async Task<List<DealerView>> GetRequesterDetails()
        {
            var list = DummyData.CommissionDummyData.GetRequesterDetails().Select(c => new DealerView
            {
                ID = c.Id,
                DistributorID = c.DistributerId,
                Area = c.Address,
                Code = c.Code,
                Name = c.Name,
                RegionID = c.RegionID,
                SegmentID = c.SegmentId
            }).ToList();
            await LongRunningOperationAsync();
            return list;
        }

        /// <summary>
        /// Returns one row per dealer and earning schema, with summed monthly earnings and
        /// commission. It returns null, not an empty list, when no results are found or any
        /// exception occurs, so callers must check for null.
        /// </summary>
        public async Task<List<DealerEarningDetails>> GetCommissionEarningsDetails(long schemaId, long commissionCycleTransactionId,
            string dealerCode)
        {
            List<DealerEarningDetails> result = null;
            try
            {
                bool isDealerCodeEmpty = string.IsNullOrWhiteSpace(dealerCode);
                List<EvaluationResult> resultsEvaluationResults = await unitOfWork.EvaluationResults.getEvaluationResultsInclude(commissionCycleTransactionId, schemaId, isDealerCodeEmpty, dealerCode);

                if (resultsEvaluationResults != null && resultsEvaluationResults.Count > 0)
                {
                    var evalResults = resultsEvaluationResults.ToList();
                    // result....
                    result = new List<DealerEarningDetails>();

                    // Group by Dealer...
                    var dealerGroupedData = evalResults.GroupBy(er => er.Dealer);
                    // Say dealer D has two results under schema 5, with amounts 10 and 20 and
                    // earning amounts 100 and 150. That gives one row with MonthlyEarnings 250 and
                    // CommissionAmount 30.
                    foreach (var dealerData in dealerGroupedData)
                    {
                        // Group by Schema...
                        var dealerSchemaGroupedData = dealerData.GroupBy(d => d.MasterDatum.EarningCommissionData.SchemaId);
                        foreach (var schemaData in dealerSchemaGroupedData)
                        {
                            result.Add(new DealerEarningDetails
                            {
                                DealerCode = dealerData.Key,
                                SchemaID = schemaData.Key,
                                Schema = schemaData.First().MasterDatum.EarningCommissionData.Schema.Name,
                                Cycle = schemaData.First().MasterDatum.EarningCommissionData.Schema.Cycle.Name,
                                CycleID = schemaData.First().MasterDatum.EarningCommissionData.Schema.Cycle.ID,
                                MonthlyEarnings = (double)schemaData.Sum(d => d.MasterDatum.EarningCommissionData.Amount),
                                CommissionAmount = schemaData.Sum(d => d.Amount)
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result = null;
            }

            return result;
        }

        /// <summary>
        /// Passes its arguments unchanged to GetReportForCommissionCalculation and returns that
        /// method's list.
        /// </summary>
        public async Task<List<DealerGeneralReportItem>> GetDealerGeneralReport(int? channel, string dealerCode, DateTime? fromDate, DateTime? toDate)
        {
            return await GetReportForCommissionCalculation(channel, dealerCode, fromDate, toDate);
        }

    }
}

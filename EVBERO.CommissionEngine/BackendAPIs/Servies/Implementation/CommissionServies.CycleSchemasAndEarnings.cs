/*
 * Builds the view rows for two commission reports, both read through the shared unitOfWork.
 * GetCycleTransactionsSchemas loads a cycle's schemas and narrows them by dealer using the
 * evaluation results. It then attaches a status from a SQL view and can add a second "Non Achived"
 * row for dealer-based schemas. GetDealerEarningsReport takes the evaluation results inside a pay
 * date window and matches them to merchants fetched through RequestSender. It groups them by
 * dealer and produces one summary row per merchant.
 */
using EVBERO.CommissionEngine.BackendAPIs.DataContract;
using EVBERO.CommissionEngine.BackendAPIs.Servies.Interface;
using EVBERO.CommissionEngine.Common.DataContract;
using EVBERO.CommissionEngine.Core.Domain;
using EVBERO.CommissionEngine.Core.Domain.Logics;
using EVBERO.CommissionEngine.Core.Domain.Shared;
using EVBERO.CommissionEngine.Core.Persistence.Interfaces;
using EVBERO.CommissionEngine.DummyData;
using EVBERO.Utilities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using static EVBERO.CommissionEngine.Core.Domain.Enums;
using static EVBERO.CommissionEngine.Core.Domain.Logics.Utilities.IRepoEnums;
using RejectionReasonEnum = EVBERO.CommissionEngine.DummyData.RejectionReasonEnum;
using StatusEnum = EVBERO.CommissionEngine.DummyData.StatusEnum;

namespace EVBERO.CommissionEngine.BackendAPIs.Servies.Implementation
{
    public partial class CommissionServies : ICommissionServies
    {
        /// <summary>
        /// Returns an empty list when the repository finds no schemas for the cycle and
        /// schemaIdFilter, when there are no evaluation results, or when the status view yields no
        /// rows.
        /// </summary>
        public async Task<List<CommissionSchemaView>> GetCycleTransactionsSchemas(long commissionCycleId, int schemaIdFilter, string dealerCode, bool includeNonAchived)
        {
            var isDealerCodeEmpty = string.IsNullOrWhiteSpace(dealerCode);
            List<CommissionSchemaView> schemaViews = new();
            var commissionCycleTransactionSchemas = await unitOfWork.CycleTransactionSchemas.GetCycleTransactionSchemas(commissionCycleId, schemaIdFilter);
            if (commissionCycleTransactionSchemas != null && commissionCycleTransactionSchemas.Count > 0)
            {
                // The cycle id is compared with CycleTransactionID. The dealer condition only
                // applies when a dealer code was given, so a blank code reads every dealer's
                // results for the cycle.
                var evaluationResults = await unitOfWork.EvaluationResults.ListAllAsync(evaluation => evaluation.CycleTransactionID == commissionCycleId && (isDealerCodeEmpty || evaluation.Dealer == dealerCode));
                if (evaluationResults != null && evaluationResults.Count > 0)
                {
                    // One (SchemaID, Dealer) pair per evaluation, duplicates included. It drives
                    // the dealer filter below and the per-schema merchant count.
                    var schemasFromEvaluationQuery = evaluationResults.Select(evaluation => new { evaluation.SchemaID, evaluation.Dealer }).ToList();

                    // With a dealer code given, only schemas that appear in that dealer's results
                    // of this cycle are kept, and only that dealer is counted. With no dealer
                    // code, every cycle schema is kept.
                    var filteredSchemas = isDealerCodeEmpty ? commissionCycleTransactionSchemas.ToList() : commissionCycleTransactionSchemas.Where(p => schemasFromEvaluationQuery.Select(p => new { p.SchemaID }).Contains(new { SchemaID = p.SchemaID })).ToList();
                    // These are the IDs of the cycle schema rows, not SchemaID values. The status
                    // view rows are matched against them through CycleTransactionSchemaID.
                    var commissionCycleTransactionSchemasIDs = (from schemas in filteredSchemas
                                                                select schemas.ID).ToList();

                    // The whole view is read with an empty where condition, and the narrowing to
                    // this cycle's rows happens in memory.
                    var schemasStatusTable = unitOfWork.ExecuteSQLView<CycleTransactionSchemaStatus>(viewName: "CycleTransaction_Schema_Status", whereCondition: "");
                    var schemasStatusList = (List<CycleTransactionSchemaStatus>)DataTableHelper.ToList<CycleTransactionSchemaStatus>(schemasStatusTable);

                    if (schemasStatusList != null && schemasStatusList.Count > 0)
                    {
                        var schemasStatus = schemasStatusList.Where(p => commissionCycleTransactionSchemasIDs.Contains(p.CycleTransactionSchemaID));

                        foreach (var schema in filteredSchemas)
                        {
                            // Takes the first status whose SchemaId matches, among the statuses
                            // already limited to the filtered cycle schema rows.
                            var status = schemasStatus.FirstOrDefault(p => p.SchemaId == schema.SchemaID);
                            // The number is cast to int and shown as the name of the
                            // Common.DataContract StatusEnum member, not the DummyData StatusEnum
                            // aliased at the top of the file.
                            long statusID = status.StatusID;

                            // A null PaymentMethod on the schema is reported as BankTransfer.
                            CommissionSchemaView schemaView = new()
                            {
                                CommissionCycleTransactionId = schema.CycleTransactionID,
                                SchemaId = schema.SchemaID,
                                Name = schema.Schema.Name,
                                NumberOfMerchants = schemasFromEvaluationQuery.Where(evaluation => evaluation.SchemaID == schema.SchemaID).Select(evaluation => evaluation.Dealer).Distinct().Count(),
                                Status = ((EVBERO.CommissionEngine.Common.DataContract.StatusEnum)(int)statusID).ToString(),
                                Total = string.Format("{0:0.000}", schema.Total),
                                BasedOn = schema.Schema.CalculationSpecification.SchemaHandlerType,
                                ApplicableFrom = schema.Schema.ApplicableFrom,
                                ApplicableTo = schema.Schema.ApplicableTo,
                                PaymentMethod = schema.Schema.PaymentMethod ?? (int)PaymentMethod.BankTransfer,
                                Vat = 0,
                                ChildVat = 0
                            };
                            // NumberOfMerchants counts distinct dealers per schema. For example,
                            // pairs (5,A), (5,A), (5,B) give 2 for schema 5.
                            schemaViews.Add(schemaView);

                            // Only schemas whose handler type is exactly "Dealer" are checked for
                            // non-achieving dealers, and only when includeNonAchived is set.
                            if (includeNonAchived && schema.Schema.CalculationSpecification.SchemaHandlerType == "Dealer")
                            {
                                // This counts DealerCommissionDatum rows for the cycle and schema,
                                // narrowed to the dealer when one was given. It is a count of
                                // rows, not of distinct dealers.
                                var allDealersNeedPaymentInSchema = await unitOfWork.DealerCommissionDatum.CountAsync(p => p.CommissionTransactionId == commissionCycleId && p.SchemaId == schema.SchemaID && (isDealerCodeEmpty || p.DealerCode == dealerCode));
                                // A second row is added only when more rows need payment than
                                // dealers achieved. For example, 10 rows against 4 merchants gives
                                // a "Non Achived" row with 6 merchants and a total of 0.000.
                                if (allDealersNeedPaymentInSchema > schemaView.NumberOfMerchants)
                                {
                                    // The extra row copies every other field from the achieved
                                    // row, so both appear side by side for the same schema.
                                    schemaView = new CommissionSchemaView()
                                    {
                                        CommissionCycleTransactionId = schemaView.CommissionCycleTransactionId,
                                        SchemaId = schemaView.SchemaId,
                                        Name = schemaView.Name,
                                        NumberOfMerchants = allDealersNeedPaymentInSchema - schemaView.NumberOfMerchants,
                                        Status = "Non Achived",
                                        Total = string.Format("{0:0.000}", 0),
                                        BasedOn = schemaView.BasedOn,
                                        ApplicableFrom = schemaView.ApplicableFrom,
                                        ApplicableTo = schemaView.ApplicableTo,
                                        PaymentMethod = schemaView.PaymentMethod,
                                        Vat = schemaView.Vat,
                                        ChildVat = schemaView.ChildVat
                                    };
                                    schemaViews.Add(schemaView);
                                }

                            }
                        }
                    }
                }
            }

            return schemaViews;
        }
        /// <summary>
        /// Produces one row per dealer whose serial number appears among the merchants returned for
        /// the channel and dealer code.
        /// </summary>
        public async Task<List<DealerEarningsReportItem>> GetDealerEarningsReport(int? channel, string dealerCode, DateTime? fromDate, DateTime? toDate)
        {
            List<DealerEarningsReportItem> merchantsFeeReportItems = new();

            // Only results whose cycle starts on or after fromDate and ends on or before toDate
            // are kept, so cycles that only partly overlap the window are left out.
            var evaluationResults = await unitOfWork.EvaluationResults.ListAllAsync(p => p.CommissionCycleTransaction.CommissionCycleTransaction.PayDateFrom >= fromDate && p.CommissionCycleTransaction.CommissionCycleTransaction.PayDateTo <= toDate);
            // Merchants are fetched before the result count is checked, so the request is made
            // even when the window holds no results.
            List<GetMerchantResponse> allMerchants = RequestSender.GetMerchants(dealerCode: dealerCode, channel: channel);
            if (evaluationResults != null && evaluationResults.Count > 0)
            {
                // Evaluations are kept when their Dealer equals a merchant SerialNumber, then
                // grouped so that each dealer yields exactly one report row.
                var merchantsEvaluations = evaluationResults.Where(p => allMerchants.Select(p => p.SerialNumber).Contains(p.Dealer)).GroupBy(p => p.Dealer).ToList();

                foreach (var merchantsEvaluation in merchantsEvaluations)
                {
                    // The first merchant with the group's serial number supplies the code and
                    // name.
                    var merchantsInfo = allMerchants.Where(p => p.SerialNumber == merchantsEvaluation.Key).FirstOrDefault();

                    var result = unitOfWork.ExecuteSQLView<CycleTransactionSchemaStatus>(viewName: "DEALER_CommissionStatus", whereCondition: "");

                    // Dates, bank account, payment method and schema VAT come from the group's
                    // first evaluation, while the count and total cover the whole group. For
                    // example, commissions 10, 20 and 5 give NOfRecords 3 and Total 35. Date needs
                    // fromDate to have a value, because Value throws InvalidOperationException on
                    // null.
                    DealerEarningsReportItem merchantsEvaluationReport = new()
                    {
                        MerchantCode = merchantsInfo.SerialNumber,
                        MerchantName = merchantsInfo.Name,
                        ApplicableFrom = merchantsEvaluation.FirstOrDefault().SchemaVersion.ApplicableFrom.ToString("MM/dd/yyyy"),
                        ApplicableTo = merchantsEvaluation.FirstOrDefault().SchemaVersion.ApplicableTo.ToString("MM/dd/yyyy"),
                        AccountName = merchantsEvaluation.FirstOrDefault().BankAccount.AccountName,
                        AccounReference = merchantsEvaluation.FirstOrDefault().BankAccount.Reference,
                        AccountNumber = ((PaymentMethodTypeEnum)merchantsEvaluation.FirstOrDefault().CommissionCycleTransaction.AlternativePayment).ToString(),
                        NOfRecords = merchantsEvaluation.Count(),
                        Total = merchantsEvaluation.Sum(p => p.Commission),
                        VAT = 0,
                        ChildVat = 0,
                        SchemaVat = merchantsEvaluation.FirstOrDefault().SchemaVersion.Vat,
                        Date = fromDate.Value.ToString("MM/yyyy"),
                    };

                    merchantsFeeReportItems.Add(merchantsEvaluationReport);
                }
            }

            // An empty list comes back when no evaluation results fall inside the window or none
            // match a merchant.
            return merchantsFeeReportItems;
        }
    }
}

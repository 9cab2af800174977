/*
 * Exposes the commission engine over HTTP as minimal-API routes, each a thin adapter that binds
 * query values (and, for two routes, a JSON body), gets an ICommissionServies from the
 * dependency-injection container, awaits one service call and returns its result with status 200.
 * Every handler wraps its work in the same try/catch, so any exception thrown by the service or by
 * the handler itself becomes a 400 response whose body is only the exception message. Only
 * GetCommissionCycles validates and parses input itself; elsewhere the framework's parameter
 * binding turns query text into typed values. The handlers share no state, so the routes can be
 * called in any order.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using EVBERO.CommissionEngine.BackendAPIs.Servies.Interface;
using EVBERO.CommissionEngine.Common.DataContract;
using EVBERO.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;
using EVBERO.CommissionEngine.BackendAPIs.DataContract;

namespace EVBERO.CommissionEngine.BackendAPIs.ServiceHost.API
{
    /// <summary>
    /// Static holder for the route-registration extension method; it keeps no state of its own, so
    /// every request depends only on its bound parameters and the injected service.
    /// </summary>
    public static class CommissionApi
    {
        /// <summary>
        /// Must be called on the built WebApplication before it starts serving requests, because
        /// the routes exist only once these Map calls have added them to the endpoint table.
        /// </summary>
        public static void MapCommissionApi(this WebApplication app)
        {
            // Approves a whole cycle transaction through ApproveCycleTransaction, passing
            // approvedBy and includeNonAchived through unchanged. Non-nullable long and bool query
            // values are required: if commissionTransactionId is missing or is text such as "abc",
            // the framework rejects the request with 400 before the handler runs, so the catch
            // below never sees that case and its message is not used.
            app.MapPost("/Commission/ApproveCommissionTransaction",
               async (
                   [FromQuery] long commissionTransactionId,
                   [FromQuery] string approvedBy,
                   [FromQuery] bool includeNonAchived,
                   [FromServices] ICommissionServies commissionServies) =>
               {
                   try
                   {
                       // Because the call is awaited inside the try, an exception raised anywhere
                       // in the service's asynchronous work is rethrown here and turned into the
                       // 400 response below.
                       var result =await commissionServies.ApproveCycleTransaction(commissionTransactionId, approvedBy,includeNonAchived);

                       // Results.Ok serializes whatever the service returned as JSON using the
                       // framework's serializer; the status is 200 no matter what the value says
                       // about success.
                       return Results.Ok(result);
                   }
                   catch (Exception ex) { return Results.BadRequest(ex.Message); }
               });

            // Whole-transaction rejection; unlike approval, it takes only the transaction id, with
            // no user name or includeNonAchived flag.
            app.MapPost("/Commission/RejectCommissionTransaction",
               async (
                   [FromQuery] long commissionTransactionId,
                   [FromServices] ICommissionServies commissionServies) =>
               {
                   try
                   {
                       var result = await commissionServies.RejectCommissionTransaction(commissionTransactionId);

                       return Results.Ok(result);
                   }
                   catch (Exception ex) { return Results.BadRequest(ex.Message); }
               });

            // Same approval as ApproveCommissionTransaction but limited to one schema inside the
            // transaction; both ids are required longs.
            app.MapPost("/Commission/ApproveCycleTransactionSchema",
               async (
                   [FromQuery] long commissionTransactionId,
                   [FromQuery] long schemaId,
                   [FromQuery] string approvedBy,
                   [FromQuery] bool includeNonAchived,
                   [FromServices] ICommissionServies commissionServies) =>
               {
                   try
                   {
                       // The argument order (transaction, schema, approver, flag) follows the
                       // service signature; swapping the two long ids would still compile and
                       // bind, so the order here matters.
                       var result = await commissionServies.ApproveCycleTransactionSchema(commissionTransactionId,schemaId, approvedBy, includeNonAchived);

                       return Results.Ok(result);
                   }
                   catch (Exception ex) { return Results.BadRequest(ex.Message); }
               });

            // Schema-level rejection, the counterpart of RejectCommissionTransaction with the
            // extra schemaId.
            app.MapPost("/Commission/RejectCycleTransactionSchema",
               async (
                   [FromQuery] long commissionTransactionId,
                   [FromQuery] long schemaId,
                   [FromServices] ICommissionServies commissionServies) =>
               {
                   try
                   {
                       var result = await commissionServies.RejectCycleTransactionSchema(commissionTransactionId, schemaId);

                       return Results.Ok(result);
                   }
                   catch (Exception ex) { return Results.BadRequest(ex.Message); }
               });

            // The route says CommissionTransaction but calls SuspendCycleTransaction, the
            // transaction-wide suspend; with the next route it completes the approve, reject and
            // suspend set at both transaction and schema level.
            app.MapPost("/Commission/SuspendCommissionTransaction",
               async (
                   [FromQuery] long commissionTransactionId,
                   [FromServices] ICommissionServies commissionServies) =>
               {
                   try
                   {
                       var result = await commissionServies.SuspendCycleTransaction(commissionTransactionId);

                       return Results.Ok(result);
                   }
                   catch (Exception ex) { return Results.BadRequest(ex.Message); }
               });

            // Schema-level suspend; both ids are required and are passed in
            // transaction-then-schema order.
            app.MapPost("/Commission/SuspendCycleTransactionSchema",
               async (
                   [FromQuery] long commissionTransactionId,
                   [FromQuery] long schemaId,
                   [FromServices] ICommissionServies commissionServies) =>
               {
                   try
                   {
                       var result = await commissionServies.SuspendCycleTransactionSchema(commissionTransactionId, schemaId);

                       return Results.Ok(result);
                   }
                   catch (Exception ex) { return Results.BadRequest(ex.Message); }
               });

            // The query key is cycleTransactionID here rather than commissionTransactionId; query
            // keys are matched without regard to case, but the spelling must match. The
            // eligibility result from the service is returned as is.
            app.MapPost("/Commission/CheckCycleEligiblility",
               async (
                   [FromQuery] long cycleTransactionID,
                   [FromQuery] long statusId,
                   [FromServices] ICommissionServies commissionServies) =>
               {
                   try
                   {
                       var result = await commissionServies.CheckCycleEligiblility(cycleTransactionID,statusId);

                       return Results.Ok(result);
                   }
                   catch (Exception ex) { return Results.BadRequest(ex.Message); }
               });

            // The only route that takes its dates as raw strings and parses them by hand. The int
            // filters approvalStatus, schemaIdFilter, regionId and segmentId are non-nullable, so
            // callers must send all of them or binding fails with 400.
            app.MapGet("/Commission/GetCommissionCycles",
               async (
                   [FromQuery] string dateFrom,
                   [FromQuery] string dateTo,
                   [FromQuery] int approvalStatus,
                   [FromQuery] int schemaIdFilter,
                   [FromQuery] string dealerCode,
                   [FromQuery] string distributor,
                   [FromQuery] string area,
                   [FromQuery] int regionId,
                   [FromQuery] int segmentId,
                   [FromServices] ICommissionServies commissionServies) =>
               {
                   try
                   {
                       // A present but empty value such as "dateFrom=" reaches this check and the
                       // catch below returns 400 with this message; the check comes before parsing
                       // so the client sees this message instead of the format one.
                       if (string.IsNullOrEmpty(dateFrom))
                       {
                           throw new Exception("Date From should not be empty");
                       }
                       // TryParseExact with an array of formats succeeds if the text matches any
                       // pattern in DateUtils.DATE_FORMATS. InvariantCulture keeps month names and
                       // separators the same whatever the server culture, AllowWhiteSpaces accepts
                       // spaces around a matching value, and a mismatch returns false rather than
                       // throwing, hence the explicit check.
                       bool dateTimeFromIsConverted = DateTime.TryParseExact(dateFrom, DateUtils.DATE_FORMATS, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out DateTime dateTimeFrom);
                       if (!dateTimeFromIsConverted)
                       {
                           throw new Exception("Date From Format is not supported");
                       }

                       // dateTo is looked at only after dateFrom has passed both checks, so a
                       // request with both dates bad reports only the dateFrom problem.
                       if (string.IsNullOrEmpty(dateTo))
                       {
                           throw new Exception("Date To should not be empty");
                       }
                       // Same parsing rules as for dateFrom; each date is matched against the
                       // format list on its own, so the two may use different formats.
                       bool dateTimeToIsConverted = DateTime.TryParseExact(dateTo, DateUtils.DATE_FORMATS, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out DateTime dateTimeTo);
                       if (!dateTimeToIsConverted)
                       {
                           throw new Exception("Date To Format is not supported");
                       }

                       // The parsed dates and the filters go to the service in its parameter
                       // order; dealerCode, distributor and area are passed exactly as received,
                       // including empty strings.
                       var commissionCycles = await commissionServies.GetCommissionCycles(dateTimeFrom, dateTimeTo, 
                           approvalStatus,schemaIdFilter,dealerCode,distributor,area,regionId,segmentId);

                       return Results.Ok(commissionCycles);
                   }
                   catch (Exception ex) { return Results.BadRequest(ex.Message); }
               });

            // commissionCycleId and distributionChannelId are ints here while most other routes
            // use long ids, so a value outside int range fails binding with 400 before the handler
            // runs. The call goes to GetCycleTransactionsSchemas.
            app.MapGet("/Commission/GetAllSchemasPerCommissionCycle",
              async (
                  [FromQuery] int commissionCycleId,
                  [FromQuery] int distributionChannelId,
                  [FromQuery] string dealerCode,
                  [FromQuery] bool includeNonAchived,
                  [FromServices] ICommissionServies commissionServies) =>
              {
                  try
                  {
                      var cycleSchemas = await commissionServies.GetCycleTransactionsSchemas(commissionCycleId,distributionChannelId,dealerCode, includeNonAchived);

                      return Results.Ok(cycleSchemas);
                  }
                  catch (Exception ex) { return Results.BadRequest(ex.Message); }
              });

            // schemaId is a nullable long, so it may be omitted and reaches the service as null;
            // columnsCount, the transaction id and includeNonAchived are required.
            app.MapGet("/Commission/GetCommissionSummary",
               async (
                   [FromQuery] long? schemaId,
                   [FromQuery] long columnsCount,
                   [FromQuery] long commissionCycleTransactionId,
                   [FromQuery] string dealerCode,
                   [FromQuery] bool includeNonAchived,
                   [FromServices] ICommissionServies commissionServies) =>
               {
                   try
                   {
                       // The final false is the only argument that differs from
                       // GetCommissionSummaries, which passes true with otherwise identical
                       // inputs.
                       var result = await commissionServies.GetCommissionSummary(schemaId, columnsCount, commissionCycleTransactionId,dealerCode, includeNonAchived,false);

                       // The result is first serialized with Newtonsoft, and that string is handed
                       // to Results.Ok. The client therefore receives the JSON text as a string
                       // value, and Newtonsoft's default settings, not the framework serializer's,
                       // decide property names and formats inside it.
                       return Results.Ok(JsonConvert.SerializeObject(result));
                   }
                   catch (Exception ex) { return Results.BadRequest(ex.Message); }
               });

            // Same query parameters as GetCommissionSummary, but it passes true as the last
            // service argument and returns the result object for the framework to serialize
            // directly.
            app.MapGet("/Commission/GetCommissionSummaries",
               async (
                   [FromQuery] long? schemaId,
                   [FromQuery] long columnsCount,
                   [FromQuery] long commissionCycleTransactionId,
                   [FromQuery] string dealerCode,
                   [FromQuery] bool includeNonAchived,
                   [FromServices] ICommissionServies commissionServies) =>
               {
                   try
                   {
                       var result = await commissionServies.GetCommissionSummary(schemaId, columnsCount, commissionCycleTransactionId, dealerCode, includeNonAchived,true);

                       return Results.Ok(result);
                   }
                   catch (Exception ex) { return Results.BadRequest(ex.Message); }
               });

            // Returns the column definitions from GetCommissionSummaryColumns for one schema;
            // includeNonAchived is passed as it is on the summary routes, and both values are
            // required.
            app.MapGet("/Commission/GetCommissionSummaryColumns",
               async (
                    [FromQuery] long schemaId,
                   [FromQuery] bool includeNonAchived,

                   [FromServices] ICommissionServies commissionServies) =>
               {
                   try
                   {
                       var result = await commissionServies.GetCommissionSummaryColumns(schemaId, includeNonAchived);

                       return Results.Ok(result);
                   }
                   catch (Exception ex) { return Results.BadRequest(ex.Message); }
               });

            // Column definitions for the summary details view, selected by schema id alone with no
            // includeNonAchived flag.
            app.MapGet("/Commission/GetCommissionSummaryDetailsColumns",
               async (
                   [FromQuery] long schemaId,
                   [FromServices] ICommissionServies commissionServies) =>
               {
                   try
                   {
                       var result = await commissionServies.GetCommissionSummaryDetailsColumns(schemaId);

                       return Results.Ok(result);
                   }
                   catch (Exception ex) { return Results.BadRequest(ex.Message);  }
               });

            // The query keys here are commissionCycle and dealer, not commissionCycleTransactionId
            // and dealerCode as on neighbouring routes, so callers must use these exact names.
            app.MapGet("/Commission/GetCommissionData",
               async (
                   [FromQuery] long commissionCycle,
                   [FromQuery] long schemaId,
                   [FromQuery] string dealer,
                   [FromServices] ICommissionServies commissionServies) =>
               {
                   try
                   {
                       var result = await commissionServies.GetCommissionData(commissionCycle, schemaId,dealer);

                       return Results.Ok(result);
                   }
                   catch (Exception ex) { return Results.BadRequest(ex.Message); }
               });

            // Returns pending cycles filtered only by dealerCode, which is passed through
            // unvalidated.
            app.MapGet("/Commission/GetPendingCommissionCycles",
               async (
                   [FromQuery] string dealerCode, 
                   [FromServices] ICommissionServies commissionServies) =>
               {
                   try
                   {
                       var result = await commissionServies.GetPendingCommissionCycles(dealerCode);

                       return Results.Ok(result);
                   }
                   catch (Exception ex) { return Results.BadRequest(ex.Message); }
               });

            // Takes the same three inputs as GetCommissionData, except that the dealer key is
            // dealerCode here.
            app.MapGet("/Commission/GetCommissionSimsPack",
               async (
                   [FromQuery] long commissionCycle,
                   [FromQuery] long schemaId,
                   [FromQuery] string dealerCode,
                   [FromServices] ICommissionServies commissionServies) =>
               {
                   try
                   {
                       var result = await commissionServies.GetCommissionSimsPack(commissionCycle, schemaId, dealerCode);

                       return Results.Ok(result);
                   }
                   catch (Exception ex) { return Results.BadRequest(ex.Message); }
               });

            // Takes no input and returns the schema list from GetAllSchemas.
            app.MapGet("/Commission/GetAllSchemas",
               async (
              
                   [FromServices] ICommissionServies commissionServies) =>
               {
                   try
                   {
                       var result = await commissionServies.GetAllSchemas();

                       return Results.Ok(result);
                   }
                   catch (Exception ex) { return Results.BadRequest(ex.Message); }
               });

            // All four values are required and are forwarded in order: transaction id, schema id,
            // dealer code, then the flag.
            app.MapGet("/Commission/GetDealerCommissionDetails",
               async (
                   [FromQuery] long commissionCycleTransactionID,
                   [FromQuery] long schemaID,
                   [FromQuery] string dealerCode,
                   [FromQuery] bool includeNonAchived,
                   [FromServices] ICommissionServies commissionServies) =>
               {
                   try
                   {
                       var result = await commissionServies.GetDealerCommissionDetails(commissionCycleTransactionID, schemaID, dealerCode, includeNonAchived);

                       return Results.Ok(result);
                   }
                   catch (Exception ex) { return Results.BadRequest(ex.Message); }
               });

            // Changes status for several dealers in one request. dealerCodes binds from repeated
            // query keys, so "dealerCodes=A&dealerCodes=B" gives a two-element array. newAmount is
            // nullable and arrives as null when omitted, while status and both ids are required
            // longs.
            app.MapPost("/Commission/ChangeEvaluationResultStatus",
               async (
                   [FromQuery] long cycleTransactionID,
                   [FromQuery] long schemaID,
                   [FromQuery] string[] dealerCodes,
                   [FromQuery] long status,
                   [FromQuery] string changedBy,
                   [FromQuery] double? newAmount,

                   [FromServices] ICommissionServies commissionServies) =>
               {
                   try
                   {
                       // The array is copied into a List because the service takes a list; the
                       // codes keep the order in which they appeared in the query string.
                       var result = await commissionServies.ChangeEvaluationResultStatus(cycleTransactionID, schemaID,dealerCodes.ToList(), status, changedBy, newAmount);

                       return Results.Ok(result);
                   }
                   catch (Exception ex) { return Results.BadRequest(ex.Message); }
               });

            // Lookup route with no input; returns the requester classes from the service
            // unchanged.
            app.MapGet("/Commission/GetRequesterClasses",
               async (
                   [FromServices] ICommissionServies commissionServies) =>
               {
                   try
                   {
                       var classes = await commissionServies.GetRequesterClasses();

                       return Results.Ok(classes);
                   }
                   catch (Exception ex) { return Results.BadRequest(ex.Message); }
               });

            // Lookup route with no input; returns the region list from GetRegions.
            app.MapGet("/Commission/GetRegions",
               async (
                   [FromServices] ICommissionServies commissionServies) =>
               {
                   try
                   {
                       var regions = await commissionServies.GetRegions();

                       return Results.Ok(regions);
                   }
                   catch (Exception ex) { return Results.BadRequest(ex.Message); }
               });

            // Lookup route with no input; returns the area list from GetAreas.
            app.MapGet("/Commission/GetAreas",
               async (
                   [FromServices] ICommissionServies commissionServies) =>
               {
                   try
                   {
                       var areas = await commissionServies.GetAreas();

                       return Results.Ok(areas);
                   }
                   catch (Exception ex) { return Results.BadRequest(ex.Message); }
               });

            // Lookup route with no input; the variable named classes holds the GetRequesterDetails
            // result, not the requester classes.
            app.MapGet("/Commission/GetRequesterDetails",
               async (
                   [FromServices] ICommissionServies commissionServies) =>
               {
                   try
                   {
                       var classes = await commissionServies.GetRequesterDetails();

                       return Results.Ok(classes);
                   }
                   catch (Exception ex) { return Results.BadRequest(ex.Message); }
               });

            // commissionCycleTransactionId is an int here although schemaId is a long, so
            // transaction ids beyond int range are rejected by binding with 400.
            app.MapGet("/Commission/GetCommissionEarningsDetails",
               async (
                   [FromQuery] long schemaId,
                   [FromQuery] int commissionCycleTransactionId,
                   [FromQuery] string dealerCode,
                   [FromServices] ICommissionServies commissionServies) =>
               {
                   try
                   {
                       var dealerEarnings = await commissionServies.GetCommissionEarningsDetails(schemaId, commissionCycleTransactionId, dealerCode);

                       return Results.Ok(dealerEarnings);
                   }
                   catch (Exception ex) { return Results.BadRequest(ex.Message); }
               });

            // channel, fromDate and toDate are nullable and become null when omitted, so the
            // service receives unfiltered values. The dates are parsed by the framework's DateTime
            // binding rather than against DateUtils.DATE_FORMATS, so the accepted formats can
            // differ from GetCommissionCycles, and unparsable text fails with 400 before the
            // handler runs.
            app.MapGet("/Commission/GetDealerGeneralReport",
               async (
                   [FromQuery] int? channel,
                   [FromQuery] string dealerCode,
                   [FromQuery] DateTime? fromDate,
                   [FromQuery] DateTime? toDate,
                   [FromServices] ICommissionServies commissionServies) =>
               {
                   try
                   {
                       var report = await commissionServies.GetDealerGeneralReport(channel, dealerCode, fromDate, toDate);

                       return Results.Ok(report);
                   }
                   catch (Exception ex) { return Results.BadRequest(ex.Message); }
               });

            // Same inputs and binding rules as GetDealerGeneralReport, forwarded to
            // GetDealerEarningsReport.
            app.MapGet("/Commission/GetDealerEarningsReport",
            async (
                [FromQuery] int? channel,
                [FromQuery] string dealerCode,
                [FromQuery] DateTime? fromDate,
                [FromQuery] DateTime? toDate,
                [FromServices] ICommissionServies commissionServies) =>
            {
                try
                {
                    var report = await commissionServies.GetDealerEarningsReport(channel, dealerCode, fromDate, toDate);

                    return Results.Ok(report);
                }
                catch (Exception ex) { return Results.BadRequest(ex.Message); }
            });

            // Same inputs and binding rules again, forwarded to GetDealerRevenueShareReport.
            app.MapGet("/Commission/GetDealerRevenueShareReport",
            async (
                [FromQuery] int? channel,
                [FromQuery] string dealerCode,
                [FromQuery] DateTime? fromDate,
                [FromQuery] DateTime? toDate,
                [FromServices] ICommissionServies commissionServies) =>
            {
                try
                {
                    var report = await commissionServies.GetDealerRevenueShareReport(channel, dealerCode, fromDate, toDate);

                    return Results.Ok(report);
                }
                catch (Exception ex) { return Results.BadRequest(ex.Message); }
            });

            // Takes no input and returns the pending redemption requests from
            // GetRequestedToRedeemPointsList.
            app.MapGet("/Commission/GetRequestedToRedeemPointsList",
               async (
                   [FromServices] ICommissionServies commissionServies) =>
               {
                   try
                   {
                       var requestList = await commissionServies.GetRequestedToRedeemPointsList();

                       return Results.Ok(requestList);
                   }
                   catch (Exception ex) { return Results.BadRequest(ex.Message); }
               });

            // Returns the points information for one dealerCode, passed as received.
            app.MapGet("/Commission/GetPointsInfo",
               async (
                   [FromQuery] string dealerCode,
                   [FromServices] ICommissionServies commissionServies) =>
               {
                   try
                   {
                       var info = await commissionServies.GetPointsInfo(dealerCode);

                       return Results.Ok(info);
                   }
                   catch (Exception ex) { return Results.BadRequest(ex.Message); }
               });

            // Mapped as GET although it passes a redemption request to the service. amount is a
            // required int, so text such as "1.5" or a value beyond int range fails binding with
            // 400.
            app.MapGet("/Commission/RequestPointRedemption",
               async (
                   [FromQuery] string dealerCode,
                   [FromQuery] int amount,
                   [FromServices] ICommissionServies commissionServies) =>
               {
                   try
                   {
                       var result = await commissionServies.RequestPointRedemption(dealerCode, amount);

                       return Results.Ok(result);
                   }
                   catch (Exception ex) { return Results.BadRequest(ex.Message); }
               });

            // One of two routes that read a body: a JSON array is deserialized into
            // List<RedeemRequest>, and agent comes from the query. An empty array "[]" reaches the
            // service as an empty list, and malformed JSON is rejected with 400 by the framework
            // before this code runs.
            app.MapPost("/Commission/SubmitPointRedemption",
            async (
                [FromQuery] string agent,
                [FromBody] List<RedeemRequest> req,
                [FromServices] ICommissionServies commissionServies) =>
            {
                try
                {
                    var result = await commissionServies.SubmitPointRedemption(agent, req);

                    return Results.Ok(result);
                }
                catch (Exception ex) { return Results.BadRequest(ex.Message); }
            });

            // The date bounds are optional, but regionId, segmentId and requesterId are
            // non-nullable ints that every request must supply.
            app.MapGet("/Commission/GetFailedPayoutCommissions",
               async (
                   [FromQuery] DateTime? dateFrom,
                   [FromQuery] DateTime? dateTo,
                   [FromQuery] string distributor,
                   [FromQuery] string area,
                   [FromQuery] int regionId,
                   [FromQuery] int segmentId,
                   [FromQuery] string dealer,
                   [FromQuery] int requesterId,
                   [FromServices] ICommissionServies commissionServies) =>
               {
                   try
                   {
                       var commissions = await commissionServies.GetFailedPayoutCommissions(dateFrom, dateTo, distributor, area, regionId,segmentId, dealer, requesterId);

                       return Results.Ok(commissions);
                   }
                   catch (Exception ex) { return Results.BadRequest(ex.Message); }
               });

            // This route returns no payload; success is signalled by the status code alone.
            app.MapGet("/Commission/ResubmitPayoutCommission",
               async (
                   [FromQuery] long payoutTransactionID,

                   [FromServices] ICommissionServies commissionServies) =>
               {
                   try
                   {
                       await commissionServies.ResubmitPayoutCommission(payoutTransactionID);

                       // Results.Ok with no value gives a 200 response with an empty body, while
                       // failures still return 400 with the exception message.
                       return Results.Ok();
                   }
                   catch (Exception ex) { return Results.BadRequest(ex.Message); }
               });

            // All six inputs are required because the ints and the bool are non-nullable; summary
            // is forwarded as the last argument, and its meaning is decided by
            // GetDealerDailyReport.
            app.MapGet("/Commission/GetDealerDailyReport",
               async (
                   [FromQuery] string distributor,
                   [FromQuery] string area,
                   [FromQuery] int regionId,
                   [FromQuery] int segmentId,
                   [FromQuery] string dealer,
                   [FromQuery] bool summary,
                   [FromServices] ICommissionServies commissionServies) =>
               {
                   try
                   {
                       var report = await commissionServies.GetDealerDailyReport(distributor, area, regionId, segmentId, dealer, summary);

                       return Results.Ok(report);
                   }
                   catch (Exception ex) { return Results.BadRequest(ex.Message); }
               });


            // Unlike the other report routes, the dates here are non-nullable and therefore
            // required. groupType is an enum that the framework binds from its name or numeric
            // text, and unknown text fails with 400 before the handler runs.
            app.MapGet("/Commission/GetInstantCommissionReport",
               async (
                   [FromQuery] DateTime dateFrom,
                   [FromQuery] DateTime dateTo,
                   [FromQuery] string dealerCode,
                   [FromQuery] ReportGroupTypeEnum groupType,
                   [FromServices] ICommissionServies commissionServies) =>
               {
                   try
                   {
                       var report = await commissionServies.GetInstantCommissionReport(dateFrom, dateTo, dealerCode, groupType);

                       return Results.Ok(report);
                   }
                   catch (Exception ex) { return Results.BadRequest(ex.Message); }
               });

            // Same required inputs as GetInstantCommissionReport, forwarded to
            // GetCommissionSummaryReport.
            app.MapGet("/Commission/GetCommissionSummaryReport",
               async (
                   [FromQuery] DateTime dateFrom,
                   [FromQuery] DateTime dateTo,
                   [FromQuery] string dealerCode,
                   [FromQuery] ReportGroupTypeEnum groupType,
                   [FromServices] ICommissionServies commissionServies) =>
               {
                   try
                   {
                       var report = await commissionServies.GetCommissionSummaryReport(dateFrom, dateTo, dealerCode, groupType);

                       return Results.Ok(report);
                   }
                   catch (Exception ex) { return Results.BadRequest(ex.Message); }
               });

            // Ten filters: the dates are optional, and the rest (including the regionID key
            // spelled this way and the long cycleFrequencyId) must be sent. They are passed in the
            // service's parameter order.
            app.MapGet("/Commission/GetPayoutCommissions",
               async (
                   [FromQuery] DateTime? dateFrom,
                   [FromQuery] DateTime? dateTo,
                   [FromQuery] string distributor,
                   [FromQuery] string area,
                   [FromQuery] int regionID,
                   [FromQuery] int segmentId,
                   [FromQuery] string dealer,
                   [FromQuery] int paymentStatus,
                   [FromQuery] int requesterId,
                   [FromQuery] long cycleFrequencyId,

                   [FromServices] ICommissionServies commissionServies) =>
               {
                   try
                   {
                       var commissions = await commissionServies.GetPayoutCommissions(dateFrom, dateTo, distributor, area, regionID,segmentId, dealer, paymentStatus, requesterId,cycleFrequencyId);

                       return Results.Ok(commissions);
                   }
                   catch (Exception ex) { return Results.BadRequest(ex.Message); }
               });

            // Takes the same ten parameters in the same order as GetPayoutCommissions but calls
            // GetTotalPayoutCommissions, so the two routes can be driven with one query string.
            app.MapGet("/Commission/GetTotalPayoutCommissionsByStatus",
               async (
                   [FromQuery] DateTime? dateFrom,
                   [FromQuery] DateTime? dateTo,
                   [FromQuery] string distributor,
                   [FromQuery] string area,
                   [FromQuery] int regionID,
                   [FromQuery] int segmentId,
                   [FromQuery] string dealer,
                   [FromQuery] int paymentStatus,
                   [FromQuery] int requesterId,
                   [FromQuery] long cycleFrequencyId,

                   [FromServices] ICommissionServies commissionServies) =>
               {
                   try
                   {
                       var commissions = await commissionServies.GetTotalPayoutCommissions(dateFrom, dateTo, distributor, area, regionID, segmentId, dealer, paymentStatus, requesterId, cycleFrequencyId);

                       return Results.Ok(commissions);
                   }
                   catch (Exception ex) { return Results.BadRequest(ex.Message); }
               });

            // Both filters are optional and arrive as null when omitted; the query keys are Name
            // and Id, and callers may send either, both or neither.
            app.MapGet("/Commission/GetAllElement",
             async (
                 [FromQuery] string? Name,
                 [FromQuery] long? Id,
                 [FromServices] ICommissionServies commissionServies) =>
             {
                 try
                 {
                     var result = await commissionServies.GetAllElement(Name, Id);

                     return Results.Ok(result);
                 }
                 catch (Exception ex) { return Results.BadRequest(ex.Message); }
             });

            // The query key is dateform as spelled, alongside dateto; both are required DateTime
            // values, and the service computes the result for the given channelMemberCode.
            app.MapGet("/Commission/RealTimeCalculation",
            async (
                [FromQuery] DateTime dateform,
                [FromQuery] DateTime dateto,
                [FromQuery] string channelMemberCode,
                [FromServices] ICommissionServies commissionServies) =>
            {
                try
                {
                    var result = await commissionServies.RealTimeCalculation(dateform, dateto, channelMemberCode);

                    return Results.Ok(result);
                }
                catch (Exception ex) { return Results.BadRequest(ex.Message); }
            });

            // Same three required inputs as RealTimeCalculation, forwarded to
            // GetChannelMemberPerformanc.
            app.MapGet("/Commission/GetChannelMemberPerformanc",
             async (
                 [FromQuery] DateTime dateform,
                 [FromQuery] DateTime dateto,
                 [FromQuery] string channelMemberCode,
                 [FromServices] ICommissionServies commissionServies) =>
             {
                 try
                 {
                     var result = await commissionServies.GetChannelMemberPerformanc(dateform, dateto, channelMemberCode);

                     return Results.Ok(result);
                 }
                 catch (Exception ex) { return Results.BadRequest(ex.Message); }
             }); 
            
                // Adds a required ActivityTypeEnums value to the RealTimeCalculation inputs, bound
                // from its name or number like the other enum parameters.
                app.MapGet("/Commission/GetCommissionReport",
             async (
                 [FromQuery] DateTime dateform,
                 [FromQuery] DateTime dateto,
                 [FromQuery] string channelMemberCode,
                 [FromQuery] ActivityTypeEnums activityType,
                 [FromServices] ICommissionServies commissionServies) =>
             {
                 try
                 {
                     var result = await commissionServies.GetCommissionReport(dateform, dateto, channelMemberCode,activityType);

                     return Results.Ok(result);
                 }
                 catch (Exception ex) { return Results.BadRequest(ex.Message); }
             });
            
            // The route is named ProcessInstantCalculation but calls ProcessDealersCommissions.
            // Both dates are optional, and because parameters are bound by attribute, listing the
            // service first has no effect on binding.
            app.MapGet("/Commission/ProcessInstantCalculation",
               async (
                   [FromServices] ICommissionServies commissionServies,
                   [FromQuery] DateTime? fromDate,
                   [FromQuery] DateTime? toDate) =>
               {
                   try
                   {
                       var result = await commissionServies.ProcessDealersCommissions(fromDate, toDate);

                       return Results.Ok(result);
                   }
                   catch (Exception ex) { return Results.BadRequest(ex.Message); }
               });

            // This and the next three routes are mapped under the "/Commmission/" prefix as
            // written, so they answer only at that exact path and not under "/Commission/".
            app.MapGet("/Commmission/ProcessInstantCommission",
               async (
                   [FromServices] ICommissionServies commissionServies,
                   [FromQuery] DateTime? fromDate,
                   [FromQuery] DateTime? toDate) =>
               {
                   try
                   {
                       var result = await commissionServies.ProcessInstantCommission(fromDate, toDate);

                       return Results.Ok(result);
                   }
                   catch (Exception ex) { return Results.BadRequest(ex.Message); }
               });

            // Only the new status is passed to ChangeAllEvaluationResultStatus, so at this layer
            // no cycle, schema or dealer limits the change, unlike ChangeEvaluationResultStatus.
            app.MapGet("/Commmission/ChangeCommissionStatus",
               async (
                   [FromServices] ICommissionServies commissionServies,
                   [FromQuery] int newStatus) =>
               {
                   try
                   {
                       var result = await commissionServies.ChangeAllEvaluationResultStatus(newStatus);

                       return Results.Ok(result);
                   }
                   catch (Exception ex) { return Results.BadRequest(ex.Message); }
               });

            // dealerCode is required text, while the dates are optional and become null when
            // omitted; all three go to ProcessDealerTargetOfRange.
            app.MapGet("/Commmission/ProcessDealerTargetOfRange",
               async (
                   [FromServices] ICommissionServies commissionServies,
                   [FromQuery] DateTime? fromDate,
                   [FromQuery] DateTime? toDate,
                   [FromQuery] string dealerCode) =>
               {
                   try
                   {

                       var result = await commissionServies.ProcessDealerTargetOfRange(fromDate, toDate, dealerCode);

                       return Results.Ok(result);
                   }
                   catch (Exception ex) { return Results.BadRequest(ex.Message); }
               });

            // The body must be a JSON array of objects whose property values are all strings,
            // since each element becomes a Dictionary<String, String>. A number or nested object
            // as a value fails deserialization, and the framework answers with 400.
            app.MapPost("/Commmission/ProcessData",
               async (
                   [FromServices] ICommissionServies commissionServies,
                   [FromQuery] InstantCommissionTypeEnum instantCommissionType,
                   [FromBody] List<Dictionary<String, String>> listParameters) =>
               {
                   try
                   {

                       // The enum is converted to its name before the call, so the service
                       // receives text. A numeric query value that matches no member, such as 99,
                       // binds successfully and arrives as the text "99".
                       var result = await commissionServies.ProcessDataList(instantCommissionType.ToString(), listParameters);

                       return Results.Ok(result);
                   }
                   catch (Exception ex) { return Results.BadRequest(ex.Message); }
               });

        }
    }
}

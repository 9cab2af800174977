-- Views and report functions of the commission database, (re)created at every start after the
-- tables. Status 9 is StatusEnum.Calculated: a transaction, schema or dealer whose results do not
-- all share one status (or that has none) reads as Calculated.

CREATE OR REPLACE VIEW "CycleTransaction_Status" AS
SELECT t."ID",
       CASE WHEN COUNT(DISTINCT r."StatusID") = 1 THEN MIN(r."StatusID") ELSE 9 END AS "StatusID"
FROM "CycleTransaction" t
LEFT JOIN "EvaluationResult" r ON r."CycleTransactionID" = t."ID"
GROUP BY t."ID";

CREATE OR REPLACE VIEW "CycleTransaction_Schema_Status" AS
SELECT s."ID" AS "CycleTransactionSchemaID", s."SchemaID" AS "SchemaId",
       CASE WHEN COUNT(DISTINCT r."StatusID") = 1 THEN MIN(r."StatusID") ELSE 9 END AS "StatusID"
FROM "CycleTransactionSchema" s
LEFT JOIN "EvaluationResult" r ON r."CycleTransactionID" = s."CycleTransactionID" AND r."SchemaID" = s."SchemaID"
GROUP BY s."ID", s."SchemaID";

CREATE OR REPLACE VIEW "DEALER_CommissionStatus" AS
SELECT r."CycleTransactionID", r."SchemaID" AS "SchemaId", r."Dealer",
       CASE WHEN COUNT(DISTINCT r."StatusID") = 1 THEN MIN(r."StatusID") ELSE 9 END AS "StatusID"
FROM "EvaluationResult" r
GROUP BY r."CycleTransactionID", r."SchemaID", r."Dealer";

-- One row per activation of the transactions run from dateFrom to dateTo (yyyy-MM-dd, both
-- days included), with the amounts of its Guaranteed and TargetExceeded elements side by side
-- and the dealer's payout for that transaction and schema. A null or empty dealerCode is all dealers.
CREATE OR REPLACE FUNCTION "GetInstantCommissionPivotReport"("dateFrom" text, "dateTo" text, "dealerCode" text)
RETURNS TABLE("CycleDate" timestamp, "ActivationDate" timestamp, "Dealer" text, "IMSI" text, "PaymentStatus" text,
              "Payload" text, "Guaranteed" double precision, "TargetExceeded" double precision)
LANGUAGE sql STABLE AS $$
    SELECT t."RunDateTime", a."ActivationDate", r."Dealer", a."IMSI",
           CASE p."PaymentStatusId" WHEN 1 THEN 'ApprovedToBePaid' WHEN 2 THEN 'Paid' WHEN 3 THEN 'Failed' ELSE 'Not Paid' END,
           p."Payload",
           SUM(CASE WHEN e."Name" = 'Guaranteed' THEN r."Amount" ELSE 0 END),
           SUM(CASE WHEN e."Name" = 'TargetExceeded' THEN r."Amount" ELSE 0 END)
    FROM "EvaluationResult" r
    JOIN "CycleTransaction" t ON t."ID" = r."CycleTransactionID"
    JOIN "MasterDatum" m ON m."ID" = r."MasterDatumID"
    JOIN "Activation" a ON a."ID" = m."ActivationID"
    JOIN "Element" e ON e."ID" = r."ElementID"
    LEFT JOIN "PayoutTransaction" p ON p."CommissionTransactionID" = r."CycleTransactionID"
                                   AND p."SchemaID" = r."SchemaID" AND p."DealerCode" = r."Dealer"
    WHERE t."RunDateTime" >= "dateFrom"::date AND t."RunDateTime" < "dateTo"::date + 1
      AND (COALESCE("dealerCode", '') = '' OR r."Dealer" = "dealerCode")
    GROUP BY t."RunDateTime", a."ID", a."ActivationDate", r."Dealer", a."IMSI", p."ID", p."PaymentStatusId", p."Payload"
    ORDER BY t."RunDateTime", r."Dealer", a."ActivationDate"
$$;

-- One row per dealer and transaction run from dateFrom to dateTo: its customer base and targets
-- (prepaid when the schema name holds "prepaid"), the amount of its results and of its payouts.
CREATE OR REPLACE FUNCTION "GetDealerCommissionData"("dateFrom" text, "dateTo" text, "dealerCode" text)
RETURNS TABLE("DealerCode" text, "RunDateTime" timestamp, "PrepaidCustomerBase" integer, "PostpaidCustomerBase" integer,
              "TotalCustomerBase" integer, "PrepaidTarget" integer, "PostpaidTarget" integer,
              "CalculatedAmount" double precision, "PayoutAmount" double precision)
LANGUAGE sql STABLE AS $$
    SELECT d."DealerCode", t."RunDateTime",
           SUM(CASE WHEN s."Name" ILIKE '%prepaid%' THEN d."CustomerBase" ELSE 0 END)::integer,
           SUM(CASE WHEN s."Name" ILIKE '%prepaid%' THEN 0 ELSE d."CustomerBase" END)::integer,
           SUM(d."CustomerBase")::integer,
           MAX(d."PrepaidTarget"), MAX(d."PostpaidTarget"),
           COALESCE((SELECT SUM(r."Amount") FROM "EvaluationResult" r
                     WHERE r."CycleTransactionID" = t."ID" AND r."Dealer" = d."DealerCode"), 0),
           COALESCE((SELECT SUM(p."Amount") FROM "PayoutTransaction" p
                     WHERE p."CommissionTransactionID" = t."ID" AND p."DealerCode" = d."DealerCode"), 0)
    FROM "DealerCommissionDatum" d
    JOIN "CycleTransaction" t ON t."ID" = d."CommissionTransactionId"
    LEFT JOIN "Schema" s ON s."ID" = d."SchemaId"
    WHERE t."RunDateTime" >= "dateFrom"::date AND t."RunDateTime" < "dateTo"::date + 1
      AND (COALESCE("dealerCode", '') = '' OR d."DealerCode" = "dealerCode")
    GROUP BY d."DealerCode", t."ID", t."RunDateTime"
    ORDER BY t."RunDateTime", d."DealerCode"
$$;

/*
 * Wraps the outside HTTP services the engine reads from. Each call builds its query text and takes
 * the service base address from an environment variable at call time through Url. It then goes
 * through RESTAPIWrapper.Call, which sends a GET when there is no body and a POST with JSON when
 * there is one. ToDictionaryList flattens the results of the three history services into one
 * string dictionary per record, and DealerHelper adds or removes a leading zero on dealer codes.
 */
using System.Globalization;
using EVBERO.CommissionEngine.Common.DataContract;
using EVBERO.CommissionEngine.DummyData;
using EVBERO.Utilities;

namespace EVBERO.CommissionEngine.ExternalIntegrations
{
    public class LookupDto
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public long LookupID { get; set; }
        public long SystemTableID { get; set; }
        public long TableEntityTypeId { get; set; }
        public string Code { get; set; }
    }

    public class ChannelMemberCodeDto
    {
        public int ChannelMemberID { get; set; }
        public string Name { get; set; }
    }

    public static class IntegrationConstants
    {
        public enum TransactionStatuses { CGApproved = 4 }

        public enum TransactionTypes { CommissionCalculation = 7 }

        // The base address of an outside system, from the environment variable of that name.
        public static string Url(string setting)
        {
            // The variable is read on every call, not cached, so a value set after startup still
            // takes effect; an unset or empty variable throws.
            string url = Environment.GetEnvironmentVariable(setting);
            if (string.IsNullOrEmpty(url))
            {
                throw new Exception($"{setting} Environment variable is NULL");
            }
            return url;
        }

        // One dictionary per record: property name to value, as the calculation service reads it.
        public static List<Dictionary<string, string>> ToDictionaryList<T>(List<T> records)
        {
            var properties = typeof(T).GetProperties();
            // Each value is converted with the invariant culture, so a decimal 12.5 becomes "12.5"
            // whatever the machine's culture; the reflected property list is taken once and reused
            // for every record.
            return records.Select(record => properties.ToDictionary(p => p.Name, p => Convert.ToString(p.GetValue(record), CultureInfo.InvariantCulture))).ToList();
        }
    }

    // The channel-member directory and the system lookups (setting LookupsURL).
    public static class LookupsIntegration
    {
        private static Task<List<T>> Get<T>(string methodName, string par = "")
        {
            // par is appended directly to the method name, so when present it must start with "?";
            // the default empty string sends the bare path.
            return RESTAPIWrapper.Call<List<T>>(IntegrationConstants.Url("LookupsURL"), methodName, par, null);
        }

        public static Task<List<RequesterDto>> GetChannelMembers()
        {
            return Get<RequesterDto>("Lookups/ChannelMembers");
        }

        public static Task<List<RequesterDto>> GetChannelMembersByCode(string code)
        {
            // A null code is sent as an empty one, and escaping keeps characters such as & or
            // spaces inside the value.
            return Get<RequesterDto>("Lookups/ChannelMembers", $"?code={Uri.EscapeDataString(code ?? "")}");
        }

        public static Task<List<RequesterDto>> GetDirectChannelMembersByCodesAndDate(List<string> codes, DateTime date)
        {
            // The codes list is passed as the body, so this call is a POST of the list as JSON;
            // only the date part is sent, and the time of day is dropped.
            return RESTAPIWrapper.Call<List<RequesterDto>>(IntegrationConstants.Url("LookupsURL"), "Lookups/DirectChannelMembers", $"?date={date:yyyy-MM-dd}", codes);
        }

        public static Task<List<LookupDto>> GetChannelMemberClass()
        {
            return Get<LookupDto>("Lookups/ChannelMemberClasses");
        }

        public static Task<List<LookupDto>> GetSystemRegion()
        {
            return Get<LookupDto>("Lookups/Regions");
        }

        public static Task<List<LookupDto>> GetSystemAreas()
        {
            return Get<LookupDto>("Lookups/Areas");
        }

        public static Task<List<LookupDto>> GetSystemLookups()
        {
            return Get<LookupDto>("Lookups/SystemLookups");
        }

        public static Task<List<ChannelMemberCodeDto>> GetSystemChannelMemberCode()
        {
            return Get<ChannelMemberCodeDto>("Lookups/ChannelMemberCodes");
        }

        public static Task<List<RequesterDto>> GetRequesterDetailsWithFilter(string dealer, string distributor, string area, int regionId, int segmentId)
        {
            // Null text filters become empty values, while both ids are always sent as numbers.
            return Get<RequesterDto>("Lookups/RequesterDetails",
                $"?dealer={Uri.EscapeDataString(dealer ?? "")}&distributor={Uri.EscapeDataString(distributor ?? "")}&area={Uri.EscapeDataString(area ?? "")}&regionId={regionId}&segmentId={segmentId}");
        }
    }

    // The order, payment and upgrade histories (setting HistoriesURL).
    public static class OrderHistoryIntegration
    {
        public static Task<List<OrderHistoryDto>> GetOrderHistories(DateTime fromDate, DateTime toDate, string channelCode)
        {
            return RESTAPIWrapper.Call<List<OrderHistoryDto>>(IntegrationConstants.Url("HistoriesURL"), "Histories/Orders",
                $"?from={fromDate:yyyy-MM-dd}&to={toDate:yyyy-MM-dd}&channelCode={Uri.EscapeDataString(channelCode ?? "")}", null);
        }

        public static List<Dictionary<string, string>> ConvertObjectsToDictionaryList(List<OrderHistoryDto> records)
        {
            return IntegrationConstants.ToDictionaryList(records);
        }
    }

    public static class PaymentHistoryIntegration
    {
        public static Task<List<PaymentHistoryDto>> GetPaymentHistories(DateTime fromDate, DateTime toDate)
        {
            return RESTAPIWrapper.Call<List<PaymentHistoryDto>>(IntegrationConstants.Url("HistoriesURL"), "Histories/Payments", $"?from={fromDate:yyyy-MM-dd}&to={toDate:yyyy-MM-dd}", null);
        }

        public static List<Dictionary<string, string>> ConvertObjectsToDictionaryList(List<PaymentHistoryDto> records)
        {
            return IntegrationConstants.ToDictionaryList(records);
        }
    }

    public static class UpgradeHistoryIntegration
    {
        public static Task<List<UpgradeHistoryDto>> GetUpgradeHistories(DateTime fromDate, DateTime toDate)
        {
            return RESTAPIWrapper.Call<List<UpgradeHistoryDto>>(IntegrationConstants.Url("HistoriesURL"), "Histories/Upgrades", $"?from={fromDate:yyyy-MM-dd}&to={toDate:yyyy-MM-dd}", null);
        }

        public static List<Dictionary<string, string>> ConvertObjectsToDictionaryList(List<UpgradeHistoryDto> records)
        {
            return IntegrationConstants.ToDictionaryList(records);
        }
    }

    public static class DealerHelper
    {
        public static string RemoveFirstZero(string code)
        {
            // Only one leading zero is removed, so "007" becomes "07"; null, or a code without a
            // leading zero, comes back unchanged.
            return code != null && code.StartsWith("0") ? code.Substring(1) : code;
        }

        public static string AddFirstZero(string code)
        {
            // Always prefixes, even when the code already starts with zero or is null: null gives
            // "0".
            return "0" + code;
        }
    }
}

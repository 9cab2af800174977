/*
 * Asks for the merchant list of one dealer, optionally narrowed to a channel, and hands it back to
 * a synchronous caller; the response shape is declared alongside.
 */
using EVBERO.CommissionEngine.Core.Domain.Shared;
using EVBERO.CommissionEngine.ExternalIntegrations;
using EVBERO.Utilities;

namespace EVBERO.CommissionEngine.Core.Domain.Logics
{
    // Asks the merchants system (setting MerchantsURL) for the merchants of a channel and dealer.
    public static class RequestSender
    {
        public static List<GetMerchantResponse> GetMerchants(string dealerCode, int? channel)
        {
            // A null dealer code is sent empty, and escaping turns "A&B" into "A%26B" so it cannot
            // split the query; dealer D1 with channel 3 gives ?dealerCode=D1&channel=3.
            string par = $"?dealerCode={Uri.EscapeDataString(dealerCode ?? "")}";
            if (channel != null)
            {
                par += $"&channel={channel}";
            }
            // Blocks the calling thread until the reply arrives; GetResult rethrows the original
            // exception, not an AggregateException.
            return RESTAPIWrapper.Call<List<GetMerchantResponse>>(IntegrationConstants.Url("MerchantsURL"), "Merchants", par, null).GetAwaiter().GetResult();
        }
    }
}

namespace EVBERO.CommissionEngine.Core.Domain.Logics.Utilities
{
    public static class IRepoEnums
    {
    }
}

namespace EVBERO.CommissionEngine.Core.Domain.Shared
{
    public class GetMerchantResponse
    {
        public string SerialNumber { get; set; }
        public string Name { get; set; }
    }
}

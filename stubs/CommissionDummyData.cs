// STAND-IN: the loyalty-points back office and its dealer directory are outside systems that
// cannot be had here. This class answers for them from dummydata.json (beside it in stubs/,
// embedded in the library) and keeps the points in memory for the life of the process.
using EVBERO.CommissionEngine.BackendAPIs.DataContract;
using Newtonsoft.Json.Linq;

namespace EVBERO.CommissionEngine.DummyData
{
    public static class CommissionDummyData
    {
        private static readonly JObject Seed = JObject.Parse(new StreamReader(
            typeof(CommissionDummyData).Assembly.GetManifestResourceStream("dummydata.json")).ReadToEnd());

        private static readonly Dictionary<string, PointsInfo> Points =
            Seed["Points"].ToObject<List<PointsInfo>>().ToDictionary(p => p.Name);

        public static List<RequesterDto> GetRequesterDetails()
        {
            return Seed["Requesters"].ToObject<List<RequesterDto>>();
        }

        // Rows carry the numeric channel-member id in Channel; the date is the month they cover.
        public static Task<List<DealerRevenueShareReportItem>> GetDealerRevenueShareReport(int? channel, string dealerCode, DateTime? fromDate, DateTime? toDate)
        {
            var rows = Seed["RevenueShare"].Where(row =>
                (channel == null || (string)row["Channel"] == channel.ToString())
                && (string.IsNullOrWhiteSpace(dealerCode) || (string)row["DealerCode"] == dealerCode)
                && (fromDate == null || (DateTime)row["Date"] >= fromDate)
                && (toDate == null || (DateTime)row["Date"] <= toDate));
            return Task.FromResult(rows.Select(row => row.ToObject<DealerRevenueShareReportItem>()).ToList());
        }

        // A dealer with no points account has an empty one.
        public static PointsInfo GetPointsInfo(string dealerCode)
        {
            lock (Points)
            {
                return Points.TryGetValue(dealerCode ?? "", out var info) ? info : new PointsInfo { Name = dealerCode };
            }
        }

        // Reserves the points when the dealer has that many available.
        public static bool RequestPointRedemption(string dealerCode, int amount)
        {
            lock (Points)
            {
                if (!Points.TryGetValue(dealerCode ?? "", out var info) || info.AvailablePoints < amount)
                {
                    return false;
                }
                info.AvailablePoints -= amount;
                info.ReservedPoints += amount;
                return true;
            }
        }

        // One request per dealer with reserved points, for the points it has reserved.
        public static List<RedeemRequest> GetRequestedToRedeemPoints()
        {
            lock (Points)
            {
                return Points.Values.Where(p => p.ReservedPoints > 0)
                    .Select(p => new RedeemRequest { ID = p.PointID, DealerCode = p.Name, Quantity = (int)p.ReservedPoints }).ToList();
            }
        }

        // Every reserved point becomes redeemed.
        public static bool SubmitPointRedemption()
        {
            lock (Points)
            {
                foreach (var info in Points.Values)
                {
                    info.RedeemedPoints += info.ReservedPoints;
                    info.ReservedPoints = 0;
                }
                return true;
            }
        }
    }
}

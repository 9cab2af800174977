// STAND-IN for the outside systems of the commission API: the channel-member directory and system
// lookups, the order / payment / upgrade histories, the merchants list, and the calculation
// service (Commission/TrialCalculation, Commission/NotifyActivation). It answers from seed.json
// beside it, applying each call's filters. Start: dotnet Stubs.dll --urls http://127.0.0.1:5081
using System.Globalization;
using System.Text.Json.Nodes;

var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")));
IEnumerable<JsonNode> Section(string name)
{
    return seed[name].AsArray();
}

string Text(JsonNode node, string name)
{
    return node[name]?.ToString();
}

bool InRange(JsonNode node, DateTime from, DateTime to)
{
    DateTime date = DateTime.Parse(Text(node, "Date"), CultureInfo.InvariantCulture);
    return date >= from.Date && date < to.Date.AddDays(1);
}

var app = WebApplication.CreateBuilder(args).Build();

app.MapGet("/Lookups/ChannelMembers", (string code) =>
    Section("ChannelMembers").Where(m => string.IsNullOrEmpty(code) || Text(m, "Code").Contains(code)));
app.MapPost("/Lookups/DirectChannelMembers", (DateTime date, List<string> codes) =>
    Section("ChannelMembers").Where(m => codes.Contains(Text(m, "Code"))));
app.MapGet("/Lookups/ChannelMemberClasses", () => Section("ChannelMemberClasses"));
app.MapGet("/Lookups/Regions", () => Section("Regions"));
app.MapGet("/Lookups/Areas", () => Section("Areas"));
app.MapGet("/Lookups/SystemLookups", () => Section("SystemLookups"));
app.MapGet("/Lookups/ChannelMemberCodes", () => Section("ChannelMemberCodes"));
// An empty filter, area "0" and ids of zero or less select everything.
app.MapGet("/Lookups/RequesterDetails", (string dealer, string distributor, string area, int regionId, int segmentId) =>
    Section("ChannelMembers").Where(m =>
        (string.IsNullOrEmpty(dealer) || Text(m, "Code") == dealer)
        && (string.IsNullOrEmpty(distributor) || Text(m, "DistributerId") == distributor)
        && (string.IsNullOrEmpty(area) || area == "0" || Text(m, "Address") == area)
        && (regionId <= 0 || Text(m, "RegionID") == regionId.ToString())
        && (segmentId <= 0 || Text(m, "SegmentId") == segmentId.ToString())));

app.MapGet("/Histories/Orders", (DateTime from, DateTime to, string channelCode) =>
    Section("Orders").Where(o => InRange(o, from, to) && (string.IsNullOrEmpty(channelCode) || Text(o, "CreatedBy") == channelCode)));
app.MapGet("/Histories/Payments", (DateTime from, DateTime to) => Section("Payments").Where(p => InRange(p, from, to)));
app.MapGet("/Histories/Upgrades", (DateTime from, DateTime to) => Section("Upgrades").Where(u => InRange(u, from, to)));

app.MapGet("/Merchants", (string dealerCode, int? channel) =>
    Section("Merchants").Where(m => (string.IsNullOrEmpty(dealerCode) || Text(m, "SerialNumber") == dealerCode)
        && (channel == null || Text(m, "Channel") == channel.ToString())));

// One evaluation result per posted record: the rate of its type times the record's price field,
// carrying the record's id in the history record of its master datum.
IResult Calculate(string instantCommissionType, List<Dictionary<string, string>> records)
{
    var rule = seed["Rates"][instantCommissionType ?? ""];
    if (rule == null)
    {
        return Results.BadRequest($"No rate for {instantCommissionType}");
    }
    string idField = Text(rule, "Id");
    return Results.Ok(records.Select((record, i) => new
    {
        ID = i + 1,
        Dealer = record.GetValueOrDefault(Text(rule, "Dealer")),
        Amount = Math.Round(double.Parse(record.GetValueOrDefault(Text(rule, "Price"), "0"), CultureInfo.InvariantCulture) * (double)rule["Rate"], 3),
        StatusID = 1,
        CreationDate = DateTime.Now,
        MasterDatum = new Dictionary<string, object>
        {
            ["Name"] = instantCommissionType,
            [instantCommissionType] = new Dictionary<string, string> { [idField] = record.GetValueOrDefault(idField) }
        }
    }));
}

app.MapPost("/Commission/TrialCalculation", (string instantCommissionType, List<Dictionary<string, string>> records) => Calculate(instantCommissionType, records));
app.MapPost("/Commission/NotifyActivation", (string instantCommissionType, List<Dictionary<string, string>> records) => Calculate(instantCommissionType, records));

app.Run();

// Stand-in for the AI providers' billing APIs: OpenAI's organization costs, Anthropic's cost
// report, xAI's API-key info and management billing, Kilo Code's balance. Every answer is
// computed from data/usage.json: each provider's key(s) and daily costs in USD (index 0 is
// today, UTC), xAI's prepaid credit and spending limit, Kilo Code's balance.
using System.Globalization;
using System.Text.Json.Nodes;

namespace StandIn;

public static class Billing
{
    static JsonNode Usage(string provider) => JsonNode.Parse(File.ReadAllText(Server.Data("usage.json")))![provider]!;
    static DateTime Today => DateTime.UtcNow.Date;

    /// <summary>The cost of one UTC day; days the records don't reach cost nothing.</summary>
    static decimal Cost(JsonNode p, DateTime day)
    {
        var daily = p["daily"]!.AsArray();
        var i = (int)(Today - day).TotalDays;
        return i >= 0 && i < daily.Count ? (decimal)daily[i]! : 0;
    }

    /// <summary>The UTC days from start's day through today, at most limit of them.</summary>
    static List<DateTime> Days(DateTime start, int limit)
    {
        var days = new List<DateTime>();
        for (var d = start.Date; d <= Today && days.Count < limit; d = d.AddDays(1)) days.Add(d);
        return days;
    }

    static decimal MonthCost(JsonNode p) => Days(new DateTime(Today.Year, Today.Month, 1, 0, 0, 0, DateTimeKind.Utc), 31).Sum(d => Cost(p, d));
    static string Cents(decimal usd) => (usd * 100).ToString(CultureInfo.InvariantCulture);
    static long Unix(DateTime d) => new DateTimeOffset(d, TimeSpan.Zero).ToUnixTimeSeconds();

    /// <summary>True when the request sends the key that the records name.</summary>
    static bool Sent(string? key, JsonNode p, string field) => !string.IsNullOrEmpty(key) && key == (string?)p[field];
    static string? Bearer(HttpRequest r) => r.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h[7..] : null;
    static IResult Refused() => Results.Json(new { error = new { message = "missing or invalid key" } }, statusCode: 401);

    public static void Map(WebApplication app)
    {
        app.MapGet("/v1/organization/costs", (HttpRequest req, long start_time, int? limit) =>
        {
            var p = Usage("openai");
            if (!Sent(Bearer(req), p, "key")) return Refused();
            // The page parameter is never read, and has_more can come back true while next_page is
            // always null. OpenAI's costs API, by contrast, returns a next_page cursor whenever
            // has_more is true, and a client passes it back to fetch the next page.
            var days = Days(DateTimeOffset.FromUnixTimeSeconds(start_time).UtcDateTime, limit ?? 7);
            return Results.Json(new
            {
                @object = "page",
                data = days.Select(d => new
                {
                    @object = "bucket", start_time = Unix(d), end_time = Unix(d.AddDays(1)),
                    results = new[] { new { @object = "organization.costs.result", amount = new { value = Cost(p, d), currency = "usd" } } },
                }),
                has_more = days.Count > 0 && days[^1] < Today,
                next_page = (string?)null,
            });
        });

        app.MapGet("/v1/organizations/cost_report", (HttpRequest req, DateTimeOffset starting_at, int? limit) =>
        {
            var p = Usage("anthropic");
            if (!Sent(req.Headers["x-api-key"], p, "key")) return Refused();
            // Anthropic's cost report likewise returns a next_page cursor when has_more is true.
            // This stub always sends null, so a client can't follow later pages here.
            var days = Days(starting_at.UtcDateTime, limit ?? 7);
            return Results.Json(new
            {
                data = days.Select(d => new
                {
                    starting_at = d.ToString("s") + "Z", ending_at = d.AddDays(1).ToString("s") + "Z",
                    results = new[] { new { currency = "USD", amount = Cents(Cost(p, d)) } },
                }),
                has_more = days.Count > 0 && days[^1] < Today,
                next_page = (string?)null,
            });
        });

        app.MapGet("/v1/api-key", (HttpRequest req) =>
        {
            var p = Usage("xai");
            if (!Sent(Bearer(req), p, "api_key")) return Refused();
            return Results.Json(new
            {
                name = (string?)p["key_name"], team_id = (string?)p["team_id"],
                redacted_api_key = "xai-****", api_key_blocked = false, api_key_disabled = false, team_blocked = false,
            });
        });

        // The prepaid ledger counts purchases negative, so the credit shows as a negative total.
        app.MapGet("/v1/billing/teams/{team}/prepaid/balance", (HttpRequest req, string team) =>
        {
            var p = Usage("xai");
            if (!Sent(Bearer(req), p, "management_key")) return Refused();
            if (team != (string?)p["team_id"]) return Results.NotFound();
            return Results.Json(new { changes = Array.Empty<object>(), total = new { val = Cents(-(decimal)p["credit"]!) } });
        });

        app.MapGet("/v1/billing/teams/{team}/postpaid/invoice/preview", (HttpRequest req, string team) =>
        {
            var p = Usage("xai");
            if (!Sent(Bearer(req), p, "management_key")) return Refused();
            if (team != (string?)p["team_id"]) return Results.NotFound();
            return Results.Json(new
            {
                coreInvoice = new { total = new { val = Cents(MonthCost(p)) } },
                effectiveSpendingLimit = Cents((decimal)p["spending_limit"]!),
                billingCycle = new { year = Today.Year, month = Today.Month },
            });
        });

        app.MapGet("/api/profile/balance", (HttpRequest req) =>
        {
            var p = Usage("kilo");
            return Sent(Bearer(req), p, "key") ? Results.Json(new { balance = (decimal)p["balance"]! }) : Refused();
        });
    }
}

using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Notchy.Core;
using Notchy.Modules;
using Xunit;

namespace Notchy.Tests;

/// <summary>The stand-in server on a loopback port, with ServerOverride pointing at it.</summary>
public sealed class StandInServer : IAsyncLifetime
{
    WebApplication? app;
    public JsonNode Usage = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the system pick a free port, so the real address is read back from app.Urls
        // after start.
        app = StandIn.Server.Build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        Settings.Current.ServerOverride = app.Urls.First();
        Usage = JsonNode.Parse(File.ReadAllText(StandIn.Server.Data("usage.json")))!;
    }

    public async Task DisposeAsync()
    {
        Settings.Current.ServerOverride = "";
        await app!.DisposeAsync();
    }
}

public class ProvidersTests(StandInServer server) : IClassFixture<StandInServer>
{
    /// <summary>
    /// For example 1234.5 formats as $1,234.50; the invariant culture fixes the comma and dot.
    /// </summary>
    static string Usd(decimal d) => d.ToString("$#,0.00", CultureInfo.InvariantCulture);
    string Key(string provider, string field = "key") => (string)server.Usage[provider]![field]!;

    /// <summary>What the records add up to: this month so far and today (UTC days, index 0 is today).</summary>
    (decimal Month, decimal Today) Records(string provider)
    {
        var daily = server.Usage[provider]!["daily"]!.AsArray().Select(v => (decimal)v!).ToList();
        // daily runs backwards from today, so taking the day-of-month count sums this month: on
        // the 5th, indexes 0 to 4.
        return (daily.Take(DateTime.UtcNow.Day).Sum(), daily[0]);
    }

    /// <summary>
    /// Single fails the test if the label is missing or appears twice.
    /// </summary>
    static string Fact(ProviderStatus st, string label) => st.Facts.Single(f => f.Label == label).Value;

    [Fact]
    public async Task OpenAIShowsThisMonthAndToday()
    {
        var st = await Providers.OpenAI(Key("openai"));
        Assert.Equal(PState.Ok, st.State);
        var (month, today) = Records("openai");
        Assert.Equal((Usd(month), Usd(today)), (Fact(st, "This month"), Fact(st, "Today")));
        Assert.NotNull(st.Updated);
    }

    [Fact]
    public async Task AnthropicShowsThisMonthAndToday()
    {
        var st = await Providers.Anthropic(Key("anthropic"));
        Assert.Equal(PState.Ok, st.State);
        var (month, today) = Records("anthropic");
        Assert.Equal((Usd(month), Usd(today)), (Fact(st, "This month"), Fact(st, "Today")));
    }

    [Fact]
    public async Task XaiShowsCreditAndTheMonthsSpendAgainstTheLimit()
    {
        var st = await Providers.Xai(Key("xai", "api_key"), Key("xai", "management_key"));
        Assert.Equal(PState.Ok, st.State);
        var xai = server.Usage["xai"]!;
        Assert.Equal((string)xai["key_name"]!, st.Subtitle);
        Assert.Equal(Usd((decimal)xai["credit"]!), Fact(st, "Prepaid credit"));
        var meter = Assert.Single(st.Meters);
        var limit = (decimal)xai["spending_limit"]!;
        // The meter is the month's spend as a percent of the limit, e.g. 25 against 100 gives 25,
        // compared to six decimal places.
        Assert.Equal((double)(Records("xai").Month * 100 / limit), meter.Percent, 6);
        var now = DateTime.UtcNow;
        // The meter resets at midnight UTC on the first of next month, shown in local time.
        Assert.Equal(new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(1).ToLocalTime(), meter.ResetsAt);
        Assert.Empty(st.Notes);

        // Without the management key the status is still Ok, but it has no meter and one note
        // instead.
        var keyOnly = await Providers.Xai(Key("xai", "api_key"), null);
        Assert.Equal(PState.Ok, keyOnly.State);
        Assert.Empty(keyOnly.Meters);
        Assert.Single(keyOnly.Notes);
    }

    [Fact]
    public async Task KiloShowsTheBalance()
    {
        var st = await Providers.Kilo(Key("kilo"));
        Assert.Equal(PState.Ok, st.State);
        Assert.Equal(Usd((decimal)server.Usage["kilo"]!["balance"]!), Fact(st, "Balance"));
    }

    [Fact]
    public async Task NoKeyIsNotConfiguredAndARefusedKeyIsAnError()
    {
        var none = await Providers.OpenAI(null);
        Assert.Equal(PState.NotConfigured, none.State);
        // A missing key is not an error; its one note points to the Settings → AI page.
        Assert.Contains("Settings → AI", Assert.Single(none.Notes));

        var refused = await Providers.Anthropic("not-the-key");
        Assert.Equal(PState.Error, refused.State);
        Assert.Equal("key rejected", Assert.Single(refused.Notes));
        Assert.Empty(refused.Facts);
    }
}

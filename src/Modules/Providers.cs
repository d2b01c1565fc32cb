/*
 * Keeps one ProviderStatus per AI provider in Statuses. Refresh runs every fifteen minutes once
 * Start has been called, on demand, or through RefreshIfStale. Refresh fetches the enabled
 * providers in parallel on the thread pool. Each fetch reads that provider's keys from Credentials
 * and runs inside Guard, which turns a missing key or any exception into a status with a note. The
 * provider readers call Get, which sends the URL through Settings.Endpoint, adds the auth headers
 * and parses the JSON body. The readers then fill in facts, meters and notes, with amounts in US
 * dollars.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using Notchy.Core;

namespace Notchy.Modules;

/// <summary>Billing and usage data of the AI providers, read with the keys kept in Credentials.</summary>
public static class Providers
{
    /// <summary>
    /// The settings page lists providers in this order. Each Id matches the strings stored in
    /// Settings.Current.Providers and the ids that Fetch switches on.
    /// </summary>
    public static readonly (string Id, string Title, string Glyph)[] All =
    {
        ("openai", "OpenAI", "\uE99A"),
        ("anthropic", "Anthropic", "\uE8BD"),
        ("xai", "xAI", "\uE945"),
        ("kilo", "Kilo Code", "\uE943"),
    };

    /// <summary>
    /// Refresh writes here from pool threads and the UI reads it, hence the concurrent dictionary.
    /// Nothing removes entries, so a provider that is switched off keeps its last status.
    /// </summary>
    public static readonly ConcurrentDictionary<string, ProviderStatus> Statuses = new();
    /// <summary>Raised when a refresh starts and when it ends, on any thread.</summary>
    public static event Action? Changed;
    public static bool Refreshing { get; private set; }
    public static DateTime? LastRefresh { get; private set; }

    /// <summary>
    /// One client serves every request. A request that takes longer than 20 seconds throws, and
    /// Guard reports it as an error with the exception's message.
    /// </summary>
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };
    static Timer? timer;
    /// <summary>
    /// Holds 0 or 1 and is swapped atomically, so only one refresh runs at a time.
    /// </summary>
    static int running;

    /// <summary>
    /// The first tick comes fifteen minutes after Start, not at once. Because of ??=, calling Start
    /// again keeps the first timer.
    /// </summary>
    public static void Start() => timer ??= new Timer(_ => Refresh(), null, TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(15));

    public static void RefreshIfStale()
    {
        // This also refreshes when no refresh has finished yet, because LastRefresh stays null
        // until the first one ends.
        if (LastRefresh is not { } t || DateTime.Now - t > TimeSpan.FromMinutes(3)) Refresh();
    }

    /// <summary>Fetches every enabled provider off the UI thread; a refresh already running is not doubled.</summary>
    public static void Refresh()
    {
        // Exchange returns the previous value. A 1 means another refresh still holds the flag, so
        // this call returns without raising Changed.
        if (Interlocked.Exchange(ref running, 1) == 1) return;
        Refreshing = true;
        Changed?.Invoke();
        _ = Task.Run(async () =>
        {
            try
            {
                // Each task stores its provider's status as soon as that provider finishes, so
                // statuses appear one by one. Changed, however, is raised only in the finally
                // block, after all of them have finished.
                await Task.WhenAll(All.Where(p => Settings.Current.Providers.Contains(p.Id))
                    .Select(async p => Statuses[p.Id] = await Fetch(p.Id)));
            }
            finally
            {
                // The finally block also runs when a fetch throws. The flag is then still cleared
                // and Refreshing reset, and LastRefresh is stamped even after a failed refresh.
                LastRefresh = DateTime.Now;
                Refreshing = false;
                Volatile.Write(ref running, 0);
                Changed?.Invoke();
            }
        });
    }

    /// <summary>
    /// Any id other than the first three falls through to Kilo.
    /// </summary>
    static Task<ProviderStatus> Fetch(string id) => id switch
    {
        "openai" => OpenAI(Credentials.Get(ProviderKeys.OpenAIAdmin)),
        "anthropic" => Anthropic(Credentials.Get(ProviderKeys.AnthropicAdmin)),
        "xai" => Xai(Credentials.Get(ProviderKeys.XaiApi), Credentials.Get(ProviderKeys.XaiManagement)),
        _ => Kilo(Credentials.Get(ProviderKeys.KiloApi)),
    };

    /// <summary>This month's daily cost buckets (UTC days); amounts in USD.</summary>
    public static Task<ProviderStatus> OpenAI(string? adminKey) => Guard(adminKey, async st =>
    {
        // Both bounds are UTC midnights, so "today" and "this month" turn over at UTC midnight,
        // not at local midnight.
        var (month, today) = Window();
        // The start is the first of the month in Unix seconds. limit=31 allows one daily bucket
        // for each day of the longest month.
        var j = await Get($"https://api.openai.com/v1/organization/costs?start_time={new DateTimeOffset(month).ToUnixTimeSeconds()}&bucket_width=1d&limit=31",
            r => r.Headers.Authorization = new("Bearer", adminKey));
        decimal sum = 0, day = 0;
        foreach (var b in j["data"]!.AsArray())
        {
            // A result with no amount or no value counts as zero. A bucket's results summed
            // together give that day's cost.
            var v = b!["results"]!.AsArray().Sum(r => (decimal?)r!["amount"]?["value"] ?? 0);
            sum += v;
            // A bucket belongs to today when its start equals today's UTC midnight in Unix
            // seconds. For example, on the 5th the loop sums five buckets, and only the last one
            // also adds to day.
            if ((long)b["start_time"]! == new DateTimeOffset(today).ToUnixTimeSeconds()) day += v;
        }
        Spend(st, sum, day);
    });

    /// <summary>This month's daily cost buckets (UTC days); amounts are decimal strings in cents.</summary>
    public static Task<ProviderStatus> Anthropic(string? adminKey) => Guard(adminKey, async st =>
    {
        var (month, today) = Window();
        // The "s" format writes the sortable ISO form without an offset, and the appended Z marks
        // that time as UTC.
        var j = await Get($"https://api.anthropic.com/v1/organizations/cost_report?starting_at={month:s}Z&bucket_width=1d&limit=31",
            r => { r.Headers.Add("x-api-key", adminKey); r.Headers.Add("anthropic-version", "2023-06-01"); });
        decimal sum = 0, day = 0;
        foreach (var b in j["data"]!.AsArray())
        {
            // Each amount is a decimal string in cents, parsed with the invariant culture so that
            // a locale using a decimal comma reads it the same. For example, "1234.5" adds 12.345
            // dollars.
            var v = b!["results"]!.AsArray().Sum(r => decimal.Parse((string)r!["amount"]!, CultureInfo.InvariantCulture)) / 100;
            sum += v;
            // starting_at is read as a timestamp, and its UTC time is compared with today's UTC
            // midnight.
            if (((DateTimeOffset)b["starting_at"]!).UtcDateTime == today) day += v;
        }
        Spend(st, sum, day);
    });

    /// <summary>
    /// The API key tells its name, team and whether it is blocked; the management key reads the
    /// team's prepaid credit and this month's spend against its spending limit.
    /// </summary>
    public static Task<ProviderStatus> Xai(string? apiKey, string? managementKey) => Guard(apiKey, async st =>
    {
        // This endpoint describes the API key itself, including its name, team and blocked flags.
        var key = await Get("https://api.x.ai/v1/api-key", r => r.Headers.Authorization = new("Bearer", apiKey));
        var team = (string)key["team_id"]!;
        st.Subtitle = (string?)key["name"];
        st.Facts.Add(new Fact { Label = Loc.T("Team", "Team"), Value = team });
        if ((bool?)key["api_key_blocked"] == true || (bool?)key["team_blocked"] == true)
            st.Notes.Add(Loc.T("This key or its team is blocked.", "Dieser Key oder sein Team ist gesperrt."));
        // Without a management key the card stops after the key facts. Guard still marks it Ok,
        // and the note shows where to add the management key.
        if (string.IsNullOrEmpty(managementKey))
        {
            st.Notes.Add(Loc.T("A management key in Settings → AI adds credit and spend.", "Ein Management-Key unter Einstellungen → KI zeigt Guthaben und Ausgaben."));
            return;
        }
        void Auth(HttpRequestMessage r) => r.Headers.Authorization = new("Bearer", managementKey);
        // The team id is escaped because it becomes a segment of the URL path.
        var billing = "https://management-api.x.ai/v1/billing/teams/" + Uri.EscapeDataString(team);
        // The prepaid ledger counts purchases negative, so the credit left is its negated total.
        var balance = await Get(billing + "/prepaid/balance", Auth);
        // For example, a ledger total of "-2500" cents gives -25 dollars, and negating it shows
        // $25.00 of credit.
        st.Facts.Add(new Fact { Label = Loc.T("Prepaid credit", "Guthaben"), Value = Usd(-Dollars(balance["total"])) });
        var invoice = await Get(billing + "/postpaid/invoice/preview", Auth);
        // If either field is missing, parsing throws, and Guard replaces the whole card with an
        // error, so the facts added above are not kept.
        decimal spent = Dollars(invoice["coreInvoice"]?["total"]), limit = Dollars(invoice["effectiveSpendingLimit"]);
        // With 30 dollars spent against a 120-dollar limit, the meter shows 25 percent. A limit of
        // zero or less shows 0 instead of dividing by zero. The reset is the first of the next UTC
        // month, shown in local time.
        st.Meters.Add(new Meter
        {
            Label = Loc.T("Monthly spend", "Monatsausgaben"),
            Percent = limit > 0 ? (double)(spent * 100 / limit) : 0,
            Detail = $"{Usd(spent)} / {Usd(limit)}",
            ResetsAt = Window().Month.AddMonths(1).ToLocalTime()
        });
    });

    public static Task<ProviderStatus> Kilo(string? apiKey) => Guard(apiKey, async st =>
    {
        var j = await Get("https://kilocode.ai/api/profile/balance", r => r.Headers.Authorization = new("Bearer", apiKey));
        // The balance is read as a JSON number already in dollars, unlike the cent strings of the
        // other providers.
        st.Facts.Add(new Fact { Label = Loc.T("Balance", "Guthaben"), Value = Usd((decimal)j["balance"]!) });
    });

    /// <summary>No key gives NotConfigured; a refused key or any failure gives Error with a short note.</summary>
    static async Task<ProviderStatus> Guard(string? key, Func<ProviderStatus, Task> fill)
    {
        var st = new ProviderStatus();
        if (string.IsNullOrEmpty(key))
        {
            st.State = PState.NotConfigured;
            st.Notes.Add(Loc.T("Enter the key in Settings → AI.", "Key unter Einstellungen → KI eintragen."));
            return st;
        }
        try
        {
            await fill(st);
            st.State = PState.Ok;
            st.Updated = DateTime.Now;
            return st;
        }
        catch (Exception e)
        {
            // A 401 or 403 status is reported as a rejected key. Any other failure, such as a
            // timeout or a JSON error, shows the exception's message. The error is a new status
            // object, so whatever fill had added is dropped.
            var refused = e is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden };
            return new ProviderStatus { State = PState.Error, Notes = { refused ? Loc.T("key rejected", "Key abgelehnt") : e.Message } };
        }
    }

    static async Task<JsonNode> Get(string url, Action<HttpRequestMessage> auth)
    {
        // Settings.Endpoint moves the request to ServerOverride when that is set, keeping the path
        // and query.
        using var req = new HttpRequestMessage(HttpMethod.Get, Settings.Endpoint(url));
        auth(req);
        using var resp = await http.SendAsync(req);
        // On a failure status this throws an HttpRequestException carrying the status code, which
        // Guard then checks.
        resp.EnsureSuccessStatusCode();
        return JsonNode.Parse(await resp.Content.ReadAsStringAsync())!;
    }

    /// <summary>Start of this month and of today, in UTC.</summary>
    static (DateTime Month, DateTime Today) Window()
    {
        // Both values come from a single UtcNow read, so month and today agree even when the call
        // lands on midnight.
        var today = DateTime.UtcNow.Date;
        return (new DateTime(today.Year, today.Month, 1, 0, 0, 0, DateTimeKind.Utc), today);
    }

    static void Spend(ProviderStatus st, decimal month, decimal today)
    {
        st.Facts.Add(new Fact { Label = Loc.T("This month", "Diesen Monat"), Value = Usd(month) });
        st.Facts.Add(new Fact { Label = Loc.T("Today", "Heute"), Value = Usd(today) });
    }

    /// <summary>USD cents, given as a string or as {"val": string}, in dollars.</summary>
    static decimal Dollars(JsonNode? cents) =>
        decimal.Parse((string)(cents is JsonObject o ? o["val"] : cents)!, CultureInfo.InvariantCulture) / 100;

    /// <summary>
    /// The two-section format puts the minus sign before the dollar sign, so -1234.5 gives
    /// -$1,234.50. The invariant culture fixes the separators whatever the user's locale.
    /// </summary>
    static string Usd(decimal d) => d.ToString("$#,0.00;-$#,0.00", CultureInfo.InvariantCulture);
}

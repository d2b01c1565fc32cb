// Stand-in for the sync relay: keeps accounts, devices, pairing codes and clips in memory. Clips
// are the clients' encrypted blobs and are never opened here. No account is Pro until a test
// marks it through the test-only endpoint.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace StandIn;

public static class Relay
{
    const int MaxClips = 200;
    static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);
    const string CodeChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    class Account
    {
        public string Id = "", Salt = "", KeyCheck = "";
        public bool Pro;
        public long Seq;
        public readonly List<Clip> Clips = new();
        public readonly List<Socket> Sockets = new();
    }
    class Device { public string Id = "", Token = "", Name = "", Platform = ""; public Account Account = null!; public long LastSeen; }
    record Clip(long Seq, string Id, string DeviceId, string Nonce, string Ciphertext, DateTime Created);
    record Socket(Device Device, WebSocket Ws, SemaphoreSlim Sending);
    record Pairing(Account Account, DateTime Expires);

    static readonly object gate = new();
    static readonly Dictionary<string, Account> accounts = new();
    static readonly Dictionary<string, Device> byToken = new();
    static readonly Dictionary<string, Pairing> codes = new();
    /// <summary>Times of wrong pairing codes per client address.</summary>
    static readonly Dictionary<string, List<DateTime>> misses = new();

    static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    static string NewId(string prefix) => prefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
    static IResult Error(int status, string error) => Results.Json(new { error }, statusCode: status);

    /// <summary>Runs f for the device behind the bearer token, under the lock; 401 for a bad or revoked token.</summary>
    static IResult With(HttpContext ctx, Func<Device, IResult> f)
    {
        var h = ctx.Request.Headers.Authorization.ToString();
        lock (gate)
        {
            if (!h.StartsWith("Bearer ") || !byToken.TryGetValue(h[7..], out var d))
                return Results.Json(new { message = "invalid or revoked token" }, statusCode: 401);
            d.LastSeen = Now;
            return f(d);
        }
    }

    static IResult WithPro(HttpContext ctx, Func<Device, IResult> f) =>
        With(ctx, d => d.Account.Pro ? f(d) : Error(403, "pro_required"));

    static Device AddDevice(Account a, JsonNode? body)
    {
        var d = new Device
        {
            Id = NewId("dev_"), Token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), Account = a, LastSeen = Now,
            Name = (string?)body?["device_name"] ?? "?", Platform = (string?)body?["platform"] ?? "?",
        };
        byToken[d.Token] = d;
        return d;
    }

    static JsonObject Login(Device d) => new()
    {
        ["token"] = d.Token, ["account_id"] = d.Account.Id, ["device_id"] = d.Id,
        ["kdf_salt"] = d.Account.Salt, ["kdf"] = new JsonObject { ["iterations"] = 600_000 },
    };

    static JsonObject ClipJson(Clip c) => new()
    {
        ["seq"] = c.Seq, ["id"] = c.Id, ["device_id"] = c.DeviceId, ["nonce"] = c.Nonce, ["ciphertext"] = c.Ciphertext,
    };

    /// <summary>Keeps at most 200 clips and none older than 7 days.</summary>
    static void Prune(Account a)
    {
        a.Clips.RemoveAll(c => DateTime.UtcNow - c.Created > MaxAge);
        if (a.Clips.Count > MaxClips) a.Clips.RemoveRange(0, a.Clips.Count - MaxClips);
    }

    static void Close(IEnumerable<Socket> sockets)
    {
        foreach (var s in sockets.ToList()) s.Ws.Abort();
    }

    static void Revoke(Device d)
    {
        byToken.Remove(d.Token);
        Close(d.Account.Sockets.Where(s => s.Device == d));
    }

    public static void Map(WebApplication app)
    {
        app.MapPost("/v1/accounts", (JsonObject? body) =>
        {
            lock (gate)
            {
                var a = new Account { Id = NewId("acc_"), Salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)) };
                accounts[a.Id] = a;
                return Results.Json(Login(AddDevice(a, body)));
            }
        });

        app.MapPut("/v1/me/key-check", (HttpContext ctx, JsonObject body) => With(ctx, d =>
        {
            d.Account.KeyCheck = (string?)body["key_check"] ?? "";
            return Results.Json(new { });
        }));

        app.MapGet("/v1/me", (HttpContext ctx) => With(ctx, d =>
            Results.Json(new { account_id = d.Account.Id, device_id = d.Id, pro = d.Account.Pro })));

        app.MapPost("/v1/pair/start", (HttpContext ctx) => With(ctx, d =>
        {
            var raw = new string(RandomNumberGenerator.GetItems<char>(CodeChars, 8));
            var expires = DateTime.UtcNow.AddMinutes(10);
            codes[raw] = new Pairing(d.Account, expires);
            return Results.Json(new { code = raw[..4] + "-" + raw[4..], expires_at = new DateTimeOffset(expires).ToUnixTimeMilliseconds() });
        }));

        app.MapPost("/v1/pair/complete", (HttpContext ctx, JsonObject body) =>
        {
            var who = ctx.Connection.RemoteIpAddress?.ToString() ?? "?";
            var code = ((string?)body["code"] ?? "").Replace("-", "").Replace(" ", "").ToUpperInvariant();
            lock (gate)
            {
                var recent = misses.TryGetValue(who, out var m) ? m : misses[who] = new();
                recent.RemoveAll(t => DateTime.UtcNow - t > TimeSpan.FromMinutes(1));
                if (recent.Count >= 5) return Error(429, "rate_limited");
                // A code is used once, whether or not the passphrase turns out right.
                if (!codes.Remove(code, out var p) || p.Expires < DateTime.UtcNow || !accounts.ContainsKey(p.Account.Id))
                {
                    recent.Add(DateTime.UtcNow);
                    return Error(400, "invalid_code");
                }
                var login = Login(AddDevice(p.Account, body));
                login["key_check"] = p.Account.KeyCheck;
                return Results.Json(login);
            }
        });

        app.MapGet("/v1/devices", (HttpContext ctx) => With(ctx, d => Results.Json(new
        {
            devices = byToken.Values.Where(x => x.Account == d.Account).Select(x => new
            {
                id = x.Id, name = x.Name, platform = x.Platform, last_seen = x.LastSeen, current = x == d,
            })
        })));

        app.MapDelete("/v1/devices/{id}", (HttpContext ctx, string id) => With(ctx, d =>
        {
            var target = byToken.Values.FirstOrDefault(x => x.Account == d.Account && x.Id == id);
            if (target == null) return Error(404, "not_found");
            Revoke(target);
            return Results.Json(new { });
        }));

        app.MapDelete("/v1/account", (HttpContext ctx) => With(ctx, d =>
        {
            foreach (var x in byToken.Values.Where(x => x.Account == d.Account).ToList()) Revoke(x);
            accounts.Remove(d.Account.Id);
            foreach (var c in codes.Where(c => c.Value.Account == d.Account).ToList()) codes.Remove(c.Key);
            return Results.Json(new { });
        }));

        app.MapPost("/v1/clip", (HttpContext ctx, JsonObject body) =>
        {
            List<Socket> targets = new();
            string message = "";
            var result = WithPro(ctx, d =>
            {
                var a = d.Account;
                var clip = new Clip(++a.Seq, (string?)body["id"] ?? NewId("clip_"), d.Id,
                    (string?)body["nonce"] ?? "", (string?)body["ciphertext"] ?? "", DateTime.UtcNow);
                a.Clips.Add(clip);
                Prune(a);
                message = new JsonObject { ["type"] = "clip", ["clip"] = ClipJson(clip) }.ToJsonString();
                targets = a.Sockets.ToList();
                return Results.Json(new { seq = clip.Seq });
            });
            foreach (var s in targets) _ = Send(s, message);
            return result;
        });

        app.MapGet("/v1/clips", (HttpContext ctx, long? since, int? limit) => WithPro(ctx, d =>
        {
            var a = d.Account;
            Prune(a);
            var after = a.Clips.Where(c => c.Seq > (since ?? 0)).ToList();
            var page = after.Take(Math.Clamp(limit ?? 100, 1, 500)).ToList();
            return Results.Json(new JsonObject
            {
                ["clips"] = new JsonArray(page.Select(c => (JsonNode)ClipJson(c)).ToArray()),
                ["latest_seq"] = a.Seq,
                ["has_more"] = after.Count > page.Count,
            });
        }));

        app.MapGet("/v1/ws", async (HttpContext ctx) =>
        {
            Device? device = null;
            var refused = WithPro(ctx, d => { device = d; return Results.Empty; });
            if (device == null) return refused;
            if (!ctx.WebSockets.IsWebSocketRequest) return Error(400, "websocket_expected");
            var socket = new Socket(device, await ctx.WebSockets.AcceptWebSocketAsync(), new SemaphoreSlim(1, 1));
            var account = device.Account;
            long latest;
            lock (gate) { account.Sockets.Add(socket); latest = account.Seq; }
            try
            {
                await Send(socket, new JsonObject { ["type"] = "hello", ["latest_seq"] = latest }.ToJsonString());
                var buf = new byte[4096];
                while ((await socket.Ws.ReceiveAsync(buf, ctx.RequestAborted)).MessageType != WebSocketMessageType.Close) { }
            }
            catch { }
            finally { lock (gate) account.Sockets.Remove(socket); }
            return Results.Empty;
        });

        // Test-only: Pro is a purchase, so only a test's own call may mark an account Pro.
        app.MapPost("/test-only/accounts/{id}/pro", (string id) =>
        {
            lock (gate)
            {
                if (!accounts.TryGetValue(id, out var a)) return Error(404, "not_found");
                a.Pro = true;
                return Results.Json(new { });
            }
        });
    }

    static async Task Send(Socket s, string message)
    {
        await s.Sending.WaitAsync();
        try { await s.Ws.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, default); }
        catch { }
        finally { s.Sending.Release(); }
    }
}

/*
 * Keeps the clipboard history in step across devices through a relay server, sealing every clip
 * with AES-256-GCM under a key derived from a passphrase with PBKDF2-SHA256. Init subscribes Push
 * to local captures and calls Restart. Restart loads the stored key and starts a background Loop.
 * Loop checks the account's Pro flag, pulls missed clips through CatchUp, then listens on a
 * WebSocket, falling back to polling and growing delays on failure. Incoming clips are decrypted
 * in Receive and handed to the clipboard store on the UI thread, while SyncLastSeq in settings
 * records the highest sequence number seen. CreateAccount and Pair store credentials; SignOut and
 * ClearLocal wipe them.
 */
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Notchy.Modules;

namespace Notchy.Core;

/// <summary>
/// End-to-end encrypted clipboard sync. The relay only ever receives opaque AES-256-GCM
/// blobs; the key never leaves the device.
/// Pro-gated: clips captured while not Pro stay local.
/// </summary>
public static class Sync
{
    /// <summary>
    /// Root for every REST call, passed through Settings.Endpoint with a built-in default;
    /// RunSocket derives the socket address from it by swapping the scheme.
    /// </summary>
    public static string Base => Settings.Endpoint("https://sync.melrerix.example");
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Restart cancels the previous source before creating a new one, so an older loop stops at its
    /// next await on that token.
    /// </summary>
    static CancellationTokenSource? cts;
    /// <summary>
    /// Lets only one upload to /v1/clip run at a time.
    /// </summary>
    static readonly SemaphoreSlim pushLock = new(1, 1);
    /// <summary>
    /// Set by Restart from the credential store or by SaveLogin; Push does nothing while it is
    /// null.
    /// </summary>
    static byte[]? key;
    /// <summary>
    /// PNGs larger than this many bytes are not pushed and stay local.
    /// </summary>
    const  int MaxImageBytes = 256_000;
    /// <summary>
    /// Default and floor for the PBKDF2 round count; Iterations rejects server values below it.
    /// </summary>
    const  int KdfIterations = 600_000;

    public static event Action? StatusChanged;
    public static State Status { get; private set; } = State.Off;
    public static string Detail { get; private set; } = "";
    /// <summary>
    /// Null until /v1/me has answered. Push only stops on an explicit false, so clips captured
    /// before the first check still go out.
    /// </summary>
    public static bool? Pro { get; private set; }

    static Sync() => http.DefaultRequestHeaders.UserAgent.ParseAdd("Notchy-Windows/" + AppInfo.Version);

    /// <summary>
    /// All three must hold: an account id in settings, and both the token and the key in the
    /// credential store.
    /// </summary>
    public static bool SignedIn => !string.IsNullOrEmpty(Settings.Current.SyncAccountId)
        && Credentials.Has("sync.token") && Credentials.Has("sync.key");
    static string? Token => Credentials.Get("sync.token");
    static string DeviceName => Environment.MachineName;

    // ---- lifecycle --------------------------------------------------------

    public static void Init()
    {
        // Each call adds another handler, so every further call makes each capture push once more;
        // Push catches its own errors, so the discarded task cannot fault.
        ClipboardStore.Captured += e => _ = Push(e);
        Restart();
    }

    public static void Restart()
    {
        cts?.Cancel();
        cts = null;
        if (!SignedIn)        { Set(State.NotSignedIn); return; }
        if (!Settings.Current.SyncEnabled) { Set(State.Off); return; }
        // The key is re-read on every restart, so a fresh login or pairing takes effect here.
        key = Convert.FromBase64String(Credentials.Get("sync.key")!);
        cts = new CancellationTokenSource();
        var ct = cts.Token;
        _ = Task.Run(() => Loop(ct));
    }

    static void Set(State s, string detail = "")
    {
        Status = s; Detail = detail ?? "";
        // Status may be set from background threads, so the event is raised through App.UI; a
        // failing dispatch is swallowed.
        try { App.UI(() => StatusChanged?.Invoke()); } catch { }
    }

    static async Task Loop(CancellationToken ct)
    {
        // Seconds to wait after an offline failure; it doubles after each failed pass up to 300,
        // giving 2, 4, 8 … 256, 300.
        int backoff = 2;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                Set(State.Connecting);
                var me = await Api(HttpMethod.Get, "/v1/me");
                // A missing pro field counts as not Pro.
                Pro = me["pro"]?.GetValue<bool>() ?? false;
                // Rechecks every five minutes; continue skips the backoff wait below.
                if (!Pro.Value) { Set(State.NotPro); await Task.Delay(TimeSpan.FromMinutes(5), ct); continue; }
                await CatchUp(ct);
                // The server answered, so the next offline error waits 2 s again.
                backoff = 2;
                // On socket failure, about two minutes of polling follow: eight rounds of 15 s,
                // each a CatchUp. Continue then reconnects without backoff. An error during
                // polling reaches the outer handlers.
                try { await RunSocket(ct); }
                catch (Exception e) when (e is not OperationCanceledException && e is not UnauthorizedAccessException)
                {
                    Set(State.Polling, e.Message);
                    // poll for ~2 min before trying the socket again
                    for (int i = 0; i < 8 && !ct.IsCancellationRequested; i++)
                    { await Task.Delay(15000, ct); await CatchUp(ct); }
                    continue;
                }
            }
            catch (OperationCanceledException) { return; }
            catch (UnauthorizedAccessException)
            {
                // A rejected token ends the loop for good; only another Restart starts syncing
                // again.
                Set(State.Error, Loc.T("This device was signed out.", "Dieses Gerät wurde abgemeldet.")); return;
            }
            catch (Exception e) { Set(State.Offline, e.Message); }
            // Any failed delay, including cancellation, ends the loop.
            try { await Task.Delay(TimeSpan.FromSeconds(backoff), ct); }
            catch { return; }
            backoff = Math.Min(backoff * 2, 300);
        }
    }

    static async Task RunSocket(CancellationToken ct)
    {
        using var ws = new ClientWebSocket();
        ws.Options.SetRequestHeader("Authorization", "Bearer " + Token);
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(25);
        // Maps the scheme, so https becomes wss and http becomes ws, then appends the socket path.
        await ws.ConnectAsync(new Uri(Base.Replace("https://", "wss://").Replace("http://", "ws://") + "/v1/ws"), ct);
        Set(State.Connected);
        var buf = new byte[65536];
        // One message can span several frames, so fragments gather here until EndOfMessage.
        var ms = new MemoryStream();
        while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            var r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), ct);
            // A close frame leaves the loop and reaches the throw below, so Loop handles it as a
            // socket failure.
            if (r.MessageType == WebSocketMessageType.Close) break;
            ms.Write(buf, 0, r.Count);
            if (!r.EndOfMessage) continue;
            var msg = Encoding.UTF8.GetString(ms.ToArray());
            ms.SetLength(0);
            bool missed = false;
            try
            {
                var p = JsonNode.Parse(msg)!;
                switch ((string?)p["type"])
                {
                    case "clip": Receive(p["clip"]!); break;
                    // The server's hello carries its latest sequence; a value above the stored one
                    // means clips were missed.
                    case "hello": missed = (long)p["latest_seq"]! > Settings.Current.SyncLastSeq; break;
                }
            }
            catch { }
            // Only a malformed message is skipped. A failed catch-up (a revoked device, a network
            // error) ends the socket like any other failure.
            if (missed) await CatchUp(ct);
        }
        // Every exit path throws, even an orderly close, so Loop always goes through its polling
        // fallback afterwards.
        throw new IOException("socket closed");
    }

    /// Pull everything we have not seen yet, decrypt, add to the store.
    static async Task CatchUp(CancellationToken ct)
    {
        // Starts after the highest sequence already stored.
        long since = Settings.Current.SyncLastSeq;
        // At most five pages of 100 per call; anything beyond is left for the next call.
        for (int page = 0; page < 5; page++)
        {
            var res = await Api(HttpMethod.Get, $"/v1/clips?since={since}&limit=100");
            var items = res["clips"]!.AsArray().ToList();
            // On a first sync with a stored value of 0, only the newest 20 of the page are
            // applied: 100 items leave items 81–100. Receive raises the stored value, so later
            // pages are applied in full.
            if (Settings.Current.SyncLastSeq == 0 && items.Count > 20) items = items.Skip(items.Count - 20).ToList();
            foreach (var c in items) Receive(c!);
            // Moves the cursor past this page. With a stored value of 0, clips numbered 1–100 and
            // a latest_seq of 250, it becomes 100, so the next request asks for since=100.
            since = (long)res["latest_seq"]!;
            if (res["clips"]!.AsArray().Count > 0)
                since = Math.Max(Settings.Current.SyncLastSeq, (long)res["clips"]!.AsArray()[^1]!["seq"]!);
            SetLastSeq(Math.Max(Settings.Current.SyncLastSeq, since));   // never below the stored value
            // Stops as soon as the server reports no more pages.
            if (!(bool)res["has_more"]!) break;
        }
    }

    static void SetLastSeq(long seq)
    {
        // The stored sequence only ever rises; equal or lower values are ignored.
        if (seq <= Settings.Current.SyncLastSeq) return;
        Settings.Current.SyncLastSeq = seq;
        // Saving is queued on the UI thread without forcing an immediate write.
        App.UI(() => Settings.Save(immediate: false));
    }

    static void Receive(JsonNode c)
    {
        try
        {
            // The sequence is recorded before decrypting, so a clip that fails to decrypt or parse
            // is not fetched again.
            SetLastSeq((long)c["seq"]!);
            // Our own pushes return through the relay; they are skipped after their sequence is
            // counted.
            if ((string?)c["device_id"] == Settings.Current.SyncDeviceId) return; // echo of our own push
            var inner = JsonNode.Parse(Encoding.UTF8.GetString(Open(key!, (string)c["nonce"]!, (string)c["ciphertext"]!)))!;
            string kind = (string)inner["kind"]!;
            string? text = (string?)inner["text"];
            string source = (string?)inner["device"] ?? "?";
            byte[]? png = inner["png"] != null ? Convert.FromBase64String((string)inner["png"]!) : null;
            // The timestamp is Unix milliseconds; if it is absent, the arrival time is used.
            DateTime time = inner["ts"] != null ? DateTimeOffset.FromUnixTimeMilliseconds((long)inner["ts"]!).LocalDateTime : DateTime.Now;
            string id = (string)c["id"]!;
            // The store is changed only on the UI thread.
            App.UI(() => ClipboardStore.AddRemote(id, kind, text, png, source, time));
        }
        catch { }
    }

    public static async Task Push(ClipEntry e)
    {
        // Pro is compared with false, so an unknown Pro state still pushes.
        if (!SignedIn || !Settings.Current.SyncEnabled || Pro == false || key is null) return;
        // Clips received from other devices carry a Source and are not sent back out.
        if (e.Source != null) return;   // don't echo a remote clip back out
        try
        {
            var o = new JsonObject { ["kind"] = e.Kind, ["device"] = DeviceName, ["ts"] = new DateTimeOffset(e.Time).ToUnixTimeMilliseconds() };
            // Text always syncs; images only when SyncImages is on; any other kind returns without
            // pushing.
            if (e.Kind == "text") { o["text"] = e.Text; }
            else if (e.Kind == "image" && Settings.Current.SyncImages)
            {
                var png = File.ReadAllBytes(e.ImagePath!);
                if (png.Length > MaxImageBytes) return;       // too big for sync; stays local
                o["text"] = e.Text; o["png"] = Convert.ToBase64String(png);
            } else return;

            // Encryption happens before taking the lock, so only the HTTP call is serialised.
            var (nonce, ct) = Seal(key!, Encoding.UTF8.GetBytes(o.ToJsonString()));
            await pushLock.WaitAsync();
            try
            {
                // The server sees only the clip id, format version 1, and base64 nonce and
                // ciphertext.
                await Api(HttpMethod.Post, "/v1/clip", new JsonObject { ["id"] = e.Id, ["v"] = 1, ["nonce"] = nonce, ["ciphertext"] = ct });
            }
            finally { pushLock.Release(); }
        }
        catch { }
    }

    // ---- pairing / account ------------------------------------------------

    public static async Task CreateAccount(string passphrase)
    {
        // Sent without a token; the reply supplies the token, account and device ids, and the KDF
        // salt.
        var res = await Api(HttpMethod.Post, "/v1/accounts",
            new JsonObject { ["device_name"] = DeviceName, ["platform"] = "windows" }, auth: false);
        var k = DeriveKey(passphrase, (string)res["kdf_salt"]!, Iterations(res));
        SaveLogin(res, k);
        // A known plaintext sealed with the new key is stored on the server, so a device pairing
        // later can test its passphrase.
        var (nonce, ct) = Seal(k, Encoding.UTF8.GetBytes("{\"check\":\"notchy\"}"));
        await Api(HttpMethod.Put, "/v1/me/key-check",
            new JsonObject { ["key_check"] = new JsonObject { ["v"] = 1, ["nonce"] = nonce, ["ciphertext"] = ct }.ToJsonString() });
        // Settings are saved before Restart reads SyncEnabled.
        Settings.Current.SyncEnabled = true; Settings.Save(immediate: true);
        Restart();
    }

    public static async Task<(string code, DateTime expires)> StartPairing()
    {
        var res = await Api(HttpMethod.Post, "/v1/pair/start");
        // expires_at arrives as Unix milliseconds.
        return ((string)res["code"]!, DateTimeOffset.FromUnixTimeMilliseconds((long)res["expires_at"]!).LocalDateTime);
    }

    public static async Task Pair(string code, string passphrase)
    {
        var res = await Api(HttpMethod.Post, "/v1/pair/complete",
            new JsonObject { ["code"] = code, ["device_name"] = DeviceName, ["platform"] = "windows" }, auth: false);
        var k = DeriveKey(passphrase, (string)res["kdf_salt"]!, Iterations(res));
        // If the server holds no key check, the passphrase is accepted without testing.
        string check = (string?)res["key_check"] ?? "";
        if (!string.IsNullOrEmpty(check))
        {
            bool ok = false;
            try
            {
                var cj = JsonNode.Parse(check)!;
                // A wrong key fails the GCM tag check in Open, and the exception leaves ok false.
                ok = Encoding.UTF8.GetString(Open(k, (string)cj["nonce"]!, (string)cj["ciphertext"]!)).Contains("notchy");
            }
            catch { }
            if (!ok)
            {
                // On a mismatch, the new device is deleted with its own returned token, ignoring
                // errors, and nothing is stored before the throw.
                try { await http.SendAsync(new HttpRequestMessage(HttpMethod.Delete, Base + "/v1/devices/" + (string)res["device_id"]!) { Headers = { Authorization = new("Bearer", (string)res["token"]!) } }); } catch { }
                throw new InvalidOperationException(Loc.T("Wrong passphrase. Create a new pairing code and try again.",
                                                          "Falsche Passphrase. Erstelle einen neuen Kopplungscode und versuche es erneut."));
            }
        }
        SaveLogin(res, k);
        Settings.Current.SyncEnabled = true; Settings.Save(immediate: true);
        Restart();
    }

    static int Iterations(JsonNode res)
    {
        // Missing settings fall back to the default.
        int n = (int?)res["kdf"]?["iterations"] ?? KdfIterations;
        if (n < KdfIterations)
            throw new InvalidOperationException(Loc.T("The sync server sent invalid key settings.",
                                                      "Der Sync-Server hat ungültige Schlüsseleinstellungen gesendet."));
        return n;
    }

    static void SaveLogin(JsonNode res, byte[] k)
    {
        Credentials.Set("sync.token", (string)res["token"]!);
        Credentials.Set("sync.key", Convert.ToBase64String(k));
        Settings.Current.SyncAccountId = (string)res["account_id"]!;
        Settings.Current.SyncDeviceId = (string)res["device_id"]!;
        // A reset sequence makes the next CatchUp a first sync with the 20-clip cap.
        Settings.Current.SyncLastSeq = 0;
        key = k;
    }

    public record Device(string Id, string Name, string Platform, DateTime LastSeen, bool Current);

    public static async Task<List<Device>> Devices()
    {
        var res = await Api(HttpMethod.Get, "/v1/devices");
        return res["devices"]!.AsArray().Select(d => new Device(
            (string)d!["id"]!, (string)d["name"]!, (string)d["platform"]!,
            DateTimeOffset.FromUnixTimeMilliseconds((long)d["last_seen"]!).LocalDateTime, (bool)d["current"]!)).ToList();
    }

    public static Task RevokeDevice(string id) => Api(HttpMethod.Delete, "/v1/devices/" + id);

    public static async Task<JsonNode> Me()
    {
        var m = await Api(HttpMethod.Get, "/v1/me");
        Pro = (bool?)m["pro"];
        return m;
    }

    public static async Task SignOut(bool deleteAccount)
    {
        // A 401 is ignored so local sign-out still happens for a device already revoked; other
        // errors propagate and skip ClearLocal.
        try { await Api(HttpMethod.Delete, deleteAccount ? "/v1/account" : "/v1/devices/" + Settings.Current.SyncDeviceId); }
        catch (UnauthorizedAccessException) { }
        ClearLocal();
    }

    public static void ClearLocal()
    {
        // Stops the loop and drops the in-memory key and Pro state before wiping storage.
        cts?.Cancel(); cts = null; key = null; Pro = null;
        Credentials.Delete("sync.token"); Credentials.Delete("sync.key");
        Settings.Current.SyncAccountId = ""; Settings.Current.SyncDeviceId = "";
        Settings.Current.SyncLastSeq = 0; Settings.Current.SyncEnabled = false;
        Settings.Save(immediate: true);
        Set(State.NotSignedIn);
    }

    // ---- http / crypto ----------------------------------------------------

    static async Task<JsonNode> Api(HttpMethod method, string path, JsonNode? body = null, bool auth = true)
    {
        var req = new HttpRequestMessage(method, Base + path);
        // With no stored token, an empty bearer value is sent.
        if (auth) req.Headers.Authorization = new("Bearer", Token ?? "");
        if (body != null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        var resp = await http.SendAsync(req);
        var raw = await resp.Content.ReadAsStringAsync();
        JsonNode? j = null;
        // A body that is not JSON leaves j null, so the messages below fall back to the status
        // code.
        try { j = JsonNode.Parse(raw); } catch { }
        // A 401 becomes UnauthorizedAccessException only on authenticated calls; others take the
        // generic path.
        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized && auth)
            throw new UnauthorizedAccessException((string?)j?["message"] ?? "unauthorized");
        if (!resp.IsSuccessStatusCode)
        {
            // Known error codes get localised text; otherwise the server message or, for example,
            // "HTTP 503".
            string msg = (string?)j?["error"] switch
            {
                "invalid_code" => Loc.T("The pairing code is invalid or expired.", "Der Kopplungscode ist ungültig oder abgelaufen."),
                "rate_limited" => Loc.T("Too many attempts – please wait a minute.", "Zu viele Versuche – bitte eine Minute warten."),
                "pro_required" => Loc.T("Notchy Pro is not active for this account yet.", "Notchy Pro ist für dieses Konto noch nicht aktiv."),
                _ => (string?)j?["message"] ?? $"HTTP {(int)resp.StatusCode}"
            };
            throw new InvalidOperationException(msg);
        }
        // An empty successful body yields an empty object so callers can index it.
        return j ?? new JsonObject();
    }

    /// <summary>
    /// Produces a 32-byte key, the size AES-256 needs.
    /// </summary>
    public static byte[] DeriveKey(string passphrase, string saltB64, int iterations)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(passphrase), Convert.FromBase64String(saltB64),
                                     iterations, HashAlgorithmName.SHA256, 32);

    // ciphertext in the clients' ciphertext||tag order
    static (string nonce, string ct) Seal(byte[] k, byte[] plain)
    {
        // A fresh random 12-byte nonce for each seal, since GCM must not reuse a nonce under one
        // key.
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        var data = new byte[plain.Length];
        var tag = new byte[16];
        using var g = new AesGcm(k, 16);
        g.Encrypt(nonce, plain, data, tag);
        // Base64 of the ciphertext followed by the 16-byte tag: a 20-byte plaintext gives 36
        // bytes.
        return (Convert.ToBase64String(nonce), Convert.ToBase64String(data.Concat(tag).ToArray()));
    }

    static byte[] Open(byte[] k, string nonceB64, string ctB64)
    {
        var nonce = Convert.FromBase64String(nonceB64);
        var ct = Convert.FromBase64String(ctB64);
        // Anything shorter cannot hold the 16-byte tag.
        if (ct.Length < 16) throw new CryptographicException();
        var data = ct.AsSpan(0, ct.Length - 16);
        var tag = ct.AsSpan(ct.Length - 16);
        var plain = new byte[data.Length];
        using var g = new AesGcm(k, 16);
        // Decrypt throws when the tag does not match; callers catch this.
        g.Decrypt(nonce, data, tag, plain);
        return plain;
    }

    public enum State { Off, NotSignedIn, Connecting, Connected, Polling, Offline, NotPro, Error }
}

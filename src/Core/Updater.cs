/*
 * Checks an update endpoint on a timer, offers newer builds in notch toasts, and installs them by
 * downloading the installer, checking its hash, launching it and quitting. Start sets up two
 * timers, and both of them call Auto. Auto respects the auto-check setting and any skipped version
 * before it calls Offer. Check stores the last-check time in Settings and turns the JSON reply
 * into an Info record. Offer attaches toast buttons to Install or to skip and dismiss actions. One
 * HttpClient serves every request, and the busy flag keeps a second Install from running while one
 * is in progress.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Threading;
using Notchy.Notch;

namespace Notchy.Core;

/// <summary>
/// EXE-channel auto-updater: checks the update endpoint
/// (platform=windows), and when a newer build is offered shows a notch toast
/// with Install / Skip / Later. Install downloads the installer, verifies the
/// SHA-256, runs it silently, then quits so the installer can replace the
/// files (the installer relaunches the app — /RELAUNCH=1).
/// </summary>
public static class Updater
{
    /// <summary>
    /// Check and Install share this client, so the user agent set in the static constructor goes
    /// with both requests.
    /// </summary>
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private static DispatcherTimer? timer;
    /// <summary>
    /// Install sets this when it starts and clears it only when it fails; while it is set, further
    /// Install calls return at once.
    /// </summary>
    private static bool busy;

    static Updater()
    {
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"Notchy-Windows/{AppInfo.Version}");
    }

    /// <summary>Start the launch check + hourly re-check. Microsoft Store
    /// installs are updated by the Store; skip the EXE updater for those.</summary>
    public static void Start()
    {
        // If the executable path cannot be read, the comparison is false and the updater starts
        // anyway.
        if (System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName?.Contains("WindowsApps") == true) return;

        var first = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        // The timer stops before the await, so this first check, 20 seconds after Start, runs only
        // once.
        first.Tick += async (_, _) => { first.Stop(); await Auto(); };
        first.Start();

        timer = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
        timer.Tick += async (_, _) =>
        {
            // Ticks are hourly, but a check runs only once 24 hours have passed since the last
            // recorded one. A check at 9:00 means ticks do nothing until 9:00 the next day. If a
            // request fails before Check saves the time, the next tick tries again.
            if (DateTime.Now - Settings.Current.UpdateLastCheck >= TimeSpan.FromHours(24)) await Auto();
        };
        timer.Start();
    }

    private static async Task Auto()
    {
        if (!Settings.Current.AutoUpdateCheck) return;
        try
        {
            var info = await Check();
            // Mandatory updates ignore the skipped version; optional ones are offered unless their
            // exact version string was skipped.
            if (info.Available && (info.Mandatory || info.Version != Settings.Current.UpdateSkipVersion))
                Offer(info);
        }
        catch { } // auto-check stays silent
    }

    /// <summary>
    /// Size is the expected byte count and serves as the progress total when the download has no
    /// Content-Length.
    /// </summary>
    public record Info(string Version, bool Available, bool Mandatory, string Notes, string Url, string Sha256, long Size);

    public static async Task<Info> Check()
    {
        string payload = await http.GetStringAsync(Settings.Endpoint(
            "https://sync.melrerix.com/v1/update?platform=windows&version=" + Uri.EscapeDataString(AppInfo.Version)));
        var j = System.Text.Json.Nodes.JsonNode.Parse(payload);
        // The time is saved only after the GET and the JSON parse succeed, because a failure in
        // either throws first.
        Settings.Current.UpdateLastCheck = DateTime.Now;
        Settings.Save();
        // Notes use the UI language and fall back to English, then to an empty string.
        string? notes = ((string?)j?["notes"]?[Loc.German ? "de" : "en"]) ?? (string?)j?["notes"]?["en"];
        // Missing flags default to false and a missing size to 0, so a reply without these fields
        // means no update is available.
        return new Info(
            (string?)j?["latest_version"]!,
            j?["update_available"]?.GetValue<bool>() ?? false,
            j?["mandatory"]?.GetValue<bool>() ?? false,
            notes ?? "",
            (string?)j?["url"]!,
            (string?)j?["sha256"]!,
            j?["size"]?.GetValue<long>() ?? 0);
    }

    public static void Offer(Info info)
    {
        string title = Loc.T($"Notchy {info.Version} is available", $"Notchy {info.Version} ist verfügbar");
        // Mandatory updates get only an Install button, with no Skip or Later.
        if (info.Mandatory)
        {
            NotchToast.Show(title, info.Notes, 0, new[] {
                (Loc.T("Install now", "Jetzt installieren"), (Action)(() => _ = Install(info)), true)
            });
            return;
        }
        // Skip saves the version so Auto stops offering it; Later only dismisses, so the next due
        // check offers it again.
        NotchToast.Show(title, info.Notes, 0, new[] {
            (Loc.T("Skip", "Überspringen"), (Action)(() => { Settings.Current.UpdateSkipVersion = info.Version; Settings.Save(); NotchToast.DismissCurrent(); }), false),
            (Loc.T("Later", "Später"), (Action)(() => NotchToast.DismissCurrent()), false),
            (Loc.T("Install now", "Jetzt installieren"), (Action)(() => _ = Install(info)), true),
        });
    }

    /// <summary>
    /// The suffix must follow a dot, so "xmelrerix.com" does not match "melrerix.com".
    /// </summary>
    private static bool IsHostOrSubdomain(string host, string domain)
        => host.Equals(domain, StringComparison.OrdinalIgnoreCase) ||
           host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);

    public static async Task Install(Info info)
    {
        if (busy) return;
        busy = true;
        var toast = NotchToast.Show(
            Loc.T($"Updating to Notchy {info.Version} …", $"Aktualisiere auf Notchy {info.Version} …"), null, 0);
        try
        {
            // Only https URLs on the two allowed domains or their subdomains get through. Plain
            // http or a look-alike host throws before any download.
            var uri = new Uri(info.Url);
            if (uri.Scheme != Uri.UriSchemeHttps ||
                !(IsHostOrSubdomain(uri.Host, "melrerix.com") || IsHostOrSubdomain(uri.Host, "download-mirror.example")))
                throw new InvalidOperationException("untrusted download host");

            string dir = Path.Combine(Path.GetTempPath(), "NotchyUpdate");
            Directory.CreateDirectory(dir);
            // The file name comes from the version in a fixed temp folder, so File.Create
            // overwrites an earlier download of the same version.
            string file = Path.Combine(dir, $"Notchy-Setup-{info.Version}.exe");

            // ResponseHeadersRead lets the body stream in chunks, so progress can update during
            // the download.
            using (var res = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead))
            {
                res.EnsureSuccessStatusCode();
                long total = res.Content.Headers.ContentLength ?? info.Size;
                await using var src = await res.Content.ReadAsStreamAsync();
                await using var dst = File.Create(file);
                var buf = new byte[81920];
                long done = 0;
                var last = DateTime.MinValue;
                int n;
                while ((n = await src.ReadAsync(buf)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n));
                    done += n;
                    // Progress updates at most every 250 ms and never when the total is 0. For
                    // example, 5,242,880 of 20,971,520 bytes shows "25 % · 5.0 / 20.0 MB".
                    if ((DateTime.Now - last).TotalMilliseconds > 250 && total > 0)
                    {
                        last = DateTime.Now;
                        toast.SetProgress($"{done * 100 / total} % · {done / 1048576.0:0.0} / {total / 1048576.0:0.0} MB");
                    }
                }
            }

            // Verify integrity before running anything.
            toast.SetProgress(Loc.T("Verifying …", "Prüfe …"));
            string hash;
            // The write stream was disposed when its using block ended, so the hash is taken over
            // the complete file.
            await using (var hs = File.OpenRead(file))
            {
                hash = Convert.ToHexString(await SHA256.HashDataAsync(hs)).ToLowerInvariant();
            }
            // A mismatching file is deleted so it is never run; if the delete fails, that error is
            // ignored.
            if (!string.Equals(hash, info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(file); } catch { }
                throw new InvalidOperationException(Loc.T("Checksum mismatch – update was not installed.",
                                                          "Prüfsumme stimmt nicht – Update wurde nicht installiert."));
            }

            toast.SetProgress(Loc.T("Installing – Notchy restarts automatically.",
                                    "Installiere – Notchy startet automatisch neu."));
            await Task.Delay(800);
            // Inno silent install; RELAUNCH=1 makes its [Run] entry start the app
            // again after upgrade. VERYSILENT keeps the notch free of installer UI.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                file, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /RELAUNCH=1")
            { UseShellExecute = true });
            // The app quits right after starting the installer so that the installer can replace
            // its files.
            App.Quit();
        }
        catch (Exception ex)
        {
            // Clearing the flag lets the user try again from a new offer.
            busy = false;
            NotchToast.Show(Loc.T("Update failed", "Update fehlgeschlagen"), ex.Message, 10);
        }
    }
}

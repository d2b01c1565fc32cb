using System.IO;
using System.Text.Json;

namespace Notchy.Core;

/// <summary>Everything the user can set, stored as settings.json in <see cref="Settings.Dir"/>.</summary>
public class AppSettings
{
    public bool FirstRun { get; set; } = true;
    public string Language { get; set; } = "auto";
    public bool Autostart { get; set; } = true;
    public string Hotkey { get; set; } = "Ctrl+Alt+N";
    public bool HistoryEnabled { get; set; } = true;
    public string Theme { get; set; } = "classic";
    public string Accent { get; set; } = "blue";
    public bool AllMonitors { get; set; }
    public double NotchWidth { get; set; } = 190;
    public double NotchHeight { get; set; } = 32;
    public double PanelWidth { get; set; } = 640;
    public double PanelHeight { get; set; } = 380;
    public List<string> Modules { get; set; } = ["shelf", "drop", "clipboard", "ai"];
    public string LastTab { get; set; } = "shelf";
    public bool HideInFullscreen { get; set; } = true;
    public bool LiquidDrop { get; set; } = true;
    public bool OpenOnHover { get; set; } = true;
    public int HoverDelayMs { get; set; } = 250;
    public bool AutoUpdateCheck { get; set; } = true;
    public DateTime UpdateLastCheck { get; set; }
    public string UpdateSkipVersion { get; set; } = "";
    public List<string> Providers { get; set; } = ["openai", "anthropic", "xai", "kilo"];
    public bool SyncEnabled { get; set; }
    public bool SyncImages { get; set; }
    public string SyncAccountId { get; set; } = "";
    public string SyncDeviceId { get; set; } = "";
    public long SyncLastSeq { get; set; }
    /// <summary>
    /// An origin such as http://127.0.0.1:5080. When set it takes the place of the built-in host
    /// of every outside server: sync relay, update check and the AI providers' APIs.
    /// </summary>
    public string ServerOverride { get; set; } = "";
}

public static class Settings
{
    static string? dir;
    /// <summary>The per-user data folder, created on first use; the tests set it to a temp folder.</summary>
    public static string Dir
    {
        get => dir ??= Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Notchy")).FullName;
        internal set => dir = Directory.CreateDirectory(value).FullName;
    }
    static string FilePath => Path.Combine(Dir, "settings.json");
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    static readonly object gate = new();
    static Timer? pending;

    public static AppSettings Current { get; private set; } = new();
    public static event Action? Changed;

    static Settings() => AppDomain.CurrentDomain.ProcessExit += (_, _) => { if (pending != null) Write(); };

    public static void Load()
    {
        try { Current = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new(); }
        catch { Current = new(); }
    }

    /// <summary>
    /// Without immediate, writes within half a second are coalesced into one. Changed is raised
    /// on the calling thread either way.
    /// </summary>
    public static void Save(bool immediate = false)
    {
        if (immediate) Write();
        else lock (gate) pending ??= new Timer(_ => Write(), null, 500, Timeout.Infinite);
        Changed?.Invoke();
    }

    static void Write()
    {
        lock (gate)
        {
            pending?.Dispose(); pending = null;
            try { File.WriteAllText(FilePath, JsonSerializer.Serialize(Current, Json)); } catch { }
        }
    }

    /// <summary>The built-in URL, or the same path and query on ServerOverride when that is set.</summary>
    public static string Endpoint(string url)
    {
        var origin = Current.ServerOverride.TrimEnd('/');
        return origin.Length == 0 ? url : origin + url[new Uri(url).GetLeftPart(UriPartial.Authority).Length..];
    }
}

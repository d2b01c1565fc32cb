/*
 * Keeps one island window for every screen, or only the primary one unless AllMonitors is set, and
 * drives them all from one timer. Each tick measures elapsed time, reads the cursor and passes
 * both to every window, along with whether any context menu is open. Once a second it checks
 * whether a foreground window covers a monitor and reasserts topmost order. Display changes, and
 * settings changes that alter the layout signature, queue a rebuild that closes and recreates all
 * windows. The static Instance gives the tray access to Toggle and OpenTab.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using Notchy.Core;
using Native = Notchy.Core.Native;

namespace Notchy.Notch;

/// <summary>Creates one island window per (selected) monitor and runs a single animation loop over all of them.</summary>
public class NotchManager
{
    public static NotchManager? Instance { get; private set; }
    private readonly List<NotchWindow> windows = new();
    private readonly DispatcherTimer timer;
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private double lastT;
    private double lastSlow;
    private int menus;
    private string? signature;
    private bool rebuildPending;

    public NotchManager()
    {
        Instance = this;
        // Counting every ContextMenu open and close across the app lets Tick tell windows a menu
        // is up; the floor at zero absorbs a close without a matching open.
        EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.OpenedEvent, new RoutedEventHandler((_, __) => menus++));
        EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.ClosedEvent, new RoutedEventHandler((_, __) => menus = Math.Max(0, menus - 1)));

        // Render priority with a 15 ms interval gives about 66 ticks a second.
        timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(15) };
        timer.Tick += (_, __) => Tick();

        SystemEvents.DisplaySettingsChanged += (_, __) => ScheduleRebuild();
        // Only settings that feed the signature cause a rebuild; other changes leave the windows
        // in place.
        Settings.Changed += () => { if (Signature() != signature) ScheduleRebuild(); };
        Build();
        timer.Start();
    }

    /// <summary>
    /// Joins every setting that shapes the windows' layout or content; any difference from the
    /// value recorded at the last Build means the windows must be recreated.
    /// </summary>
    private static string Signature()
    {
        var s = Settings.Current;
        return string.Join("|", s.Theme, s.Accent, s.AllMonitors, s.NotchWidth, s.NotchHeight, s.PanelWidth, s.PanelHeight,
            string.Join(",", s.Modules), s.Language);
    }

    private void ScheduleRebuild()
    {
        // The pending flag merges a burst of events into one rebuild, queued at Background
        // priority.
        if (rebuildPending) return;
        rebuildPending = true;
        Application.Current.Dispatcher.BeginInvoke(new Action(() => { rebuildPending = false; Build(); }), DispatcherPriority.Background);
    }

    public void Build()
    {
        // Windows are hidden and emptied first, then closed from a copy after the live list is
        // cleared; teardown errors are ignored so the rebuild carries on.
        foreach (var w in windows)
        {
            try { w.Hide(); w.Content = null; } catch { }
        }
        var old = windows.ToList();
        windows.Clear();
        foreach (var w in old) { try { w.Close(); } catch { } }
        // Recording the signature here gives the Settings.Changed handler its point of comparison.
        signature = Signature();
        foreach (var screen in System.Windows.Forms.Screen.AllScreens.Where(sc => Settings.Current.AllMonitors || sc.Primary).ToList())
        {
            var nw = new NotchWindow(screen);
            nw.Show();
            windows.Add(nw);
        }
    }

    private void Tick()
    {
        var now = clock.Elapsed.TotalSeconds;
        // dt is clamped to between 1 and 50 ms, so a stalled dispatcher or the first tick after
        // startup can't make the animation jump.
        var dt = Math.Min(0.05, Math.Max(0.001, now - lastT));
        lastT = now;
        Native.GetCursorPos(out var cursor);
        if (now - lastSlow > 1.0) { lastSlow = now; SlowChecks(); }
        // Looping over a copy keeps the iteration valid if the list changes during a window's
        // Tick.
        foreach (var w in windows.ToList()) w.Tick(dt, cursor, menus > 0);
    }

    private void SlowChecks()
    {
        var s = Settings.Current;
        var fg = Native.GetForegroundWindow();
        Native.RECT fr = default;
        var full = false;
        // Only an ordinary foreground window counts: not the shell, the desktop, an island, or a
        // desktop or taskbar class, and only if its bounds can be read.
        if (s.HideInFullscreen && fg != IntPtr.Zero && fg != Native.GetShellWindow() && fg != Native.GetDesktopWindow()
            && !windows.Any(w => w.Hwnd == fg))
        {
            var cls = Native.ClassOf(fg);
            if (cls != "Progman" && cls != "WorkerW" && cls != "Shell_TrayWnd" && cls != "Shell_SecondaryTrayWnd"
                && Native.GetWindowRect(fg, out fr))
                full = true;
        }
        foreach (var w in windows)
        {
            var r = w.Screen.Bounds;
            // An island hides only when that window covers its whole monitor, so a fullscreen app
            // on one screen leaves the other islands visible.
            w.HiddenForFullscreen = full && fr.Left <= r.Left && fr.Top <= r.Top && fr.Right >= r.Right && fr.Bottom >= r.Bottom;
            w.ReassertTopmost();
        }
    }

    /// <summary>Open the island on a given window; collapse all others.</summary>
    public void Open(NotchWindow target, bool byKeyboard, bool forDrop = false)
    {
        foreach (var w in windows)
            if (w != target) w.Collapse();
        // For a drop, the island switches to the shelf unless the last tab was shelf or drop, and
        // only if the shelf module is enabled.
        if (forDrop)
        {
            var tab = Settings.Current.LastTab;
            if (tab is not "shelf" and not "drop" && Settings.Current.Modules.Contains("shelf")) target.ShowTab("shelf", false);
        }
        target.Open(byKeyboard);
    }

    public void CloseAll()
    {
        foreach (var w in windows) w.Collapse();
    }

    /// <summary>
    /// Sets the module order and icon glyphs, each with English and German names that ModuleOrder
    /// resolves through Loc.T.
    /// </summary>
    public static readonly (string Id, string Glyph, string En, string De)[] ModuleDefs =
    {
        ("shelf", "\uE7B8", "Shelf", "Shelf"),
        ("drop", "\uE896", "Drop", "Ablage"),
        ("clipboard", "\uE77F", "History", "Verlauf"),
        ("ai", "\uE945", "AI", "KI"),
    };

    public static IEnumerable<(string Id, string Glyph, string Name)> ModuleOrder =>
        ModuleDefs.Select(m => (m.Id, m.Glyph, Loc.T(m.En, m.De)));

    private NotchWindow? WindowUnderCursor()
    {
        Native.GetCursorPos(out var c);
        // Falls back from the monitor under the cursor to the primary screen's window, then to any
        // window, and returns null only when none exist.
        return windows.FirstOrDefault(w => w.Screen.Bounds.Contains(c.X, c.Y)) ?? windows.FirstOrDefault(w => w.Screen.Primary) ?? windows.FirstOrDefault();
    }

    public void Toggle()
    {
        // An open island is collapsed first; otherwise the island under the cursor opens, with its
        // fullscreen hiding cleared so it shows even over a fullscreen app.
        var open = windows.FirstOrDefault(w => w.IsOpen);
        if (open is not null) { open.Collapse(); return; }
        var w = WindowUnderCursor();
        if (w is null) return;
        w.HiddenForFullscreen = false;
        Open(w, byKeyboard: true);
    }

    /// <summary>Open on a specific tab (e.g. from the tray menu).</summary>
    public void OpenTab(string tab)
    {
        var w = WindowUnderCursor();
        if (w is null) return;
        // The tab is chosen before opening, so the island opens on it.
        w.ShowTab(tab, true);
        Open(w, byKeyboard: true);
    }

    /// <summary>Switch every island to a tab.</summary>
    public void SwitchTab(string tab)
    {
        foreach (var w in windows) w.ShowTab(tab, true);
    }
}

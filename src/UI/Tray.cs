/*
 * Puts the app icon in the notification area. A left click toggles the island, and the right-click
 * menu offers opening, enabled modules, themes, settings, autostart and quit. The menu is rebuilt
 * each time it opens, so labels and check marks follow the current settings and language. Actions
 * that act on the island or app go through App.UI.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Notchy.Core;
using Notchy.Notch;

namespace Notchy.UI;

/// <summary>Tray icon with a quick menu.</summary>
public class Tray : IDisposable
{
    private readonly NotifyIcon icon;
    private Font? bold;

    public Tray()
    {
        Icon appIcon;
        // The icon is loaded from an embedded resource at the system's small-icon size, and the
        // stream is closed once it is read.
        using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("notchy.ico")!)
            appIcon = new Icon(s, SystemInformation.SmallIconSize);

        icon = new NotifyIcon
        {
            Icon = appIcon,
            Text = "Notchy",
            Visible = true
        };
        icon.MouseClick += (_, e) =>
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left) App.UI(() => NotchManager.Instance!.Toggle());
        };
        icon.ContextMenuStrip = new ContextMenuStrip { ShowImageMargin = false, ShowCheckMargin = true };
        // Rebuilding on Opening keeps the theme and autostart checks current after changes made
        // elsewhere.
        icon.ContextMenuStrip.Opening += (_, __) => BuildMenu();
        BuildMenu();
    }

    private void BuildMenu()
    {
        var menu = icon.ContextMenuStrip!;
        // The old items are disposed, and the bold font is made once, so reopening leaks nothing.
        var old = menu.Items.Cast<ToolStripItem>().ToList();
        menu.Items.Clear();
        old.ForEach(i => i.Dispose());
        var s = Settings.Current;

        // The label is followed by a tab and HotkeySpec's display of the configured hotkey.
        menu.Items.Add(new ToolStripMenuItem(Loc.T("Open Notch", "Notch öffnen") + "\t" + HotkeySpec.Display(s.Hotkey), null, (_, __) => App.UI(() => NotchManager.Instance!.Toggle()))
            { Font = bold ??= new Font(menu.Font, System.Drawing.FontStyle.Bold) });
        foreach (var m in NotchManager.ModuleOrder)
        {
            if (!s.Modules.Contains(m.Id)) continue;
            // Each click handler captures its own module id for OpenTab.
            var id = m.Id;
            menu.Items.Add(new ToolStripMenuItem("   " + m.Name, null, (_, __) => App.UI(() => NotchManager.Instance!.OpenTab(id))));
        }
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripLabel(Loc.T("Design", "Design")) { ForeColor = System.Drawing.Color.Gray });
        foreach (var t in Themes.All)
        {
            var id = t.Id;
            menu.Items.Add(new ToolStripMenuItem("   " + t.Name, null, (_, __) =>
            {
                // The click only writes and saves the theme; its check mark moves the next time
                // the menu opens and is rebuilt.
                Settings.Current.Theme = id;
                Settings.Save(true);
            }) { Checked = s.Theme == id });
        }
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem(Loc.T("Settings…", "Einstellungen …"), null, (_, __) => App.UI(() => App.ShowSettings(null))));
        menu.Items.Add(new ToolStripMenuItem(Loc.T("Start with Windows", "Mit Windows starten"), null, (_, __) =>
        {
            // The flag is flipped, applied to the system and then saved, so the stored value
            // matches what was applied.
            Settings.Current.Autostart = !Settings.Current.Autostart;
            Autostart.Apply(Settings.Current.Autostart);
            Settings.Save(true);
        }) { Checked = s.Autostart });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem(Loc.T("Quit Notchy", "Notchy beenden"), null, (_, __) => App.UI(() => App.Quit())));
    }

    public void Balloon(string title, string text)
    {
        // The tip is requested for 6 seconds; any failure to show it is ignored.
        try { icon.ShowBalloonTip(6000, title, text, ToolTipIcon.None); } catch { }
    }

    public void Dispose()
    {
        // The icon is hidden before disposal so it leaves the notification area at once.
        icon.Visible = false;
        icon.Dispose();
        bold?.Dispose();
    }
}

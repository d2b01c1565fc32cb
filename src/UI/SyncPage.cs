/*
 * Builds the sync settings page as one vertical stack whose content depends on Core.Sync.SignedIn.
 * When signed out it shows passphrase entry and tabs for creating an account or pairing with a
 * code. When signed in it shows live status, toggles, a pairing-code display, a device list and
 * account actions. Build wipes and regenerates all children, and each action that changes sign-in
 * state calls it again. Button actions go through Run, which clears the shared message line,
 * disables the button while awaiting, and turns any exception into a red message, while
 * UpdateStatus restyles the status dot and text whenever Core.Sync raises StatusChanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Notchy.Core;

namespace Notchy.UI;

/// <summary>Settings page: Notchy Pro sync — account, pairing, devices, privacy.</summary>
public class SyncPage : StackPanel
{
    /// <summary>
    /// statusText and dot are fields rather than locals, so UpdateStatus can restyle them from the
    /// StatusChanged handler after BuildSignedIn has placed them in the status card.
    /// </summary>
    private readonly TextBlock statusText = Ui.Text("", 12);
    private readonly System.Windows.Shapes.Ellipse dot = new()
    {
        Width = 9, Height = 9, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
    };
    /// <summary>
    /// Single feedback line shared by every action; Build re-adds this same instance at the bottom
    /// on each rebuild.
    /// </summary>
    private readonly TextBlock message = Ui.Text("", 12, null, null, true);

    public SyncPage()
    {
        MaxWidth = 620;
        // Subscribed in the constructor and removed again on Unloaded, so Core.Sync stops
        // referencing the page once it leaves the visual tree.
        Core.Sync.StatusChanged += OnStatus;
        Unloaded += (_, _) => Core.Sync.StatusChanged -= OnStatus;
        Build();
    }

    private void OnStatus() => UpdateStatus();

    internal static TextBlock Heading(string s)
    {
        var t = Ui.Text(s, 13, null, FontWeights.SemiBold);
        t.Margin = new Thickness(0, 14, 0, 8);
        return t;
    }

    internal static TextBlock Note(string s)
    {
        var t = Ui.Text(s, 11, Ui.Dim, null, true);
        t.Margin = new Thickness(0, 2, 0, 6);
        return t;
    }

    /// <summary>
    /// Null or empty text hides the line; otherwise the text shows green, or red when error is set,
    /// e.g. Msg("x", true) shows "x" in red.
    /// </summary>
    private void Msg(string? s, bool error = false)
    {
        message.Text = s ?? "";
        message.Foreground = error ? Ui.Solid(Color.FromRgb(255, 122, 122)) : Ui.Solid(Color.FromRgb(93, 217, 124));
        message.Visibility = string.IsNullOrEmpty(s) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Clearing the message first keeps a stale error from an earlier attempt from sitting next to
    /// a new result. The button comes back in finally even when work throws, and exceptions are
    /// caught and shown here instead of reaching the caller, so fire-and-forget calls such as _ =
    /// Run(Reload) still report their failures.
    /// </summary>
    private async System.Threading.Tasks.Task Run(Func<System.Threading.Tasks.Task> work, Button? b = null)
    {
        Msg(null);
        if (b != null) b.IsEnabled = false;
        try { await work(); }
        catch (Exception ex) { Msg(ex.Message, true); }
        finally { if (b != null) b.IsEnabled = true; }
    }

    private void Build()
    {
        // Clearing all children lets Build serve both first construction and every later switch
        // between the signed-in and signed-out views.
        Children.Clear();
        message.Margin = new Thickness(0, 6, 0, 6);
        // Hides any old message during a rebuild; callers that want feedback call Msg after Build.
        message.Visibility = Visibility.Collapsed;

        Children.Add(Heading(Loc.T("Sync (Pro)", "Sync (Pro)")));
        Children.Add(Note(Loc.T(
            "Syncs your clipboard history end-to-end encrypted between your PCs and Macs. Your passphrase " +
            "never leaves this device – the server only stores encrypted data (max. 200 items / 7 days). " +
            "Items from password managers are never synced.",
            "Synchronisiert deinen Kopier-Verlauf Ende-zu-Ende-verschlüsselt zwischen deinen PCs und Macs. " +
            "Deine Passphrase verlässt dieses Gerät nie – der Server speichert nur verschlüsselte Daten " +
            "(max. 200 Einträge / 7 Tage). Einträge aus Passwort-Managern werden nie synchronisiert.")));

        if (Core.Sync.SignedIn) BuildSignedIn(); else BuildSignedOut();

        Children.Add(message);
        UpdateStatus();
    }

    private void BuildSignedOut()
    {
        Children.Add(Heading(Loc.T("Set up sync on this PC", "Sync auf diesem PC einrichten")));

        // pass1 sits above the tabs and is read by both of them, while pass2 belongs to the create
        // tab only.
        var pass1 = new PasswordBox { Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 2, 0, 6) };
        var pass2 = new PasswordBox { Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 2, 0, 6) };

        Children.Add(Ui.Text(Loc.T(
            "Sync passphrase (min. 8 characters – you need it on every device, it cannot be recovered)",
            "Sync-Passphrase (mind. 8 Zeichen – du brauchst sie auf jedem Gerät, sie kann nicht wiederhergestellt werden)"
        ), 12, null, null, true));
        Children.Add(pass1);

        var tabs = new TabControl { Background = Brushes.Transparent, BorderThickness = new Thickness(0), Margin = new Thickness(0, 6, 0, 0) };

        var create = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        create.Children.Add(Ui.Text(Loc.T("Repeat passphrase", "Passphrase wiederholen"), 12));
        create.Children.Add(pass2);
        // Declared as null first so the lambda can name the button itself; the captured variable
        // is read at click time, when it already holds the button, so Run can disable it.
        Button? createBtn = null;
        createBtn = Ui.Button(Loc.T("Create sync account", "Sync-Konto erstellen"), "\uE8FA", () => Run(async () =>
        {
            // Length is checked before the match; either thrown message ends up in red through
            // Run's catch.
            if (pass1.Password.Length < 8) throw new InvalidOperationException(Loc.T("The passphrase needs at least 8 characters.", "Die Passphrase braucht mindestens 8 Zeichen."));
            if (pass1.Password != pass2.Password) throw new InvalidOperationException(Loc.T("The passphrases do not match.", "Die Passphrasen stimmen nicht überein."));
            Msg(Loc.T("Creating account …", "Erstelle Konto …"));
            // The password is read into a local on the UI thread because WPF controls may only be
            // touched by the thread that created them, and the account call runs on a pool thread
            // via Task.Run.
            string p = pass1.Password;
            await System.Threading.Tasks.Task.Run(() => Core.Sync.CreateAccount(p));
            // Build must come before Msg: Build collapses the message line, so success text set
            // earlier would be hidden.
            Build();
            Msg(Loc.T("Sync account created.", "Sync-Konto erstellt."));
        }, createBtn));
        create.Children.Add(createBtn);
        create.Children.Add(Note(Loc.T("Use this on your first device.", "Nimm das auf deinem ersten Gerät.")));
        tabs.Items.Add(new TabItem { Header = Loc.T("First device", "Erstes Gerät"), Content = create });

        var existing = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        existing.Children.Add(Ui.Text(Loc.T(
            "Pairing code from your other device (Settings → Sync → “Pair device”)",
            "Kopplungscode von deinem anderen Gerät (Einstellungen → Sync → „Gerät koppeln“)"), 12, null, null, true));
        // Input is upper-cased as typed and capped at 11 characters; the text goes to
        // Core.Sync.Pair exactly as entered.
        var code = new TextBox { Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 2, 0, 6), FontFamily = new FontFamily("Consolas"), FontSize = 16, CharacterCasing = CharacterCasing.Upper, MaxLength = 11 };
        existing.Children.Add(code);
        Button? pair = null;
        pair = Ui.Button(Loc.T("Pair this PC", "Diesen PC koppeln"), "\uE71B", () => Run(async () =>
        {
            // Only the length is checked here, as pairing uses the passphrase of an existing
            // account and has no repeat field.
            if (pass1.Password.Length < 8) throw new InvalidOperationException(Loc.T("Enter the passphrase of your sync account above.", "Gib oben die Passphrase deines Sync-Kontos ein."));
            Msg(Loc.T("Pairing …", "Kopple …"));
            string p = pass1.Password;
            string c = code.Text;
            await System.Threading.Tasks.Task.Run(() => Core.Sync.Pair(c, p));
            Build();
            Msg(Loc.T("This PC is paired.", "Dieser PC ist gekoppelt."));
        }, pair));
        existing.Children.Add(pair);
        tabs.Items.Add(new TabItem { Header = Loc.T("Add to existing account", "Zu bestehendem Konto hinzufügen"), Content = existing });

        Children.Add(tabs);
    }

    private void BuildSignedIn()
    {
        // Status + toggles
        var status = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
        status.Children.Add(dot);
        status.Children.Add(statusText);
        Children.Add(Ui.Card(status));

        var sync = new CheckBox
        {
            Content = new TextBlock { Text = Loc.T("Sync clipboard history", "Kopier-Verlauf synchronisieren"), Foreground = Ui.Fg },
            IsChecked = Settings.Current.SyncEnabled, Margin = new Thickness(0, 10, 0, 4),
        };
        // Both handlers write the setting, save it and restart Core.Sync, so the change takes
        // effect without leaving the page.
        sync.Checked += (_, _) => { Settings.Current.SyncEnabled = true; Settings.Save(true); Core.Sync.Restart(); };
        sync.Unchecked += (_, _) => { Settings.Current.SyncEnabled = false; Settings.Save(true); Core.Sync.Restart(); };
        Children.Add(sync);

        var images = new CheckBox
        {
            Content = new TextBlock { Text = Loc.T("Also sync small images (≤ 250 KB)", "Auch kleine Bilder synchronisieren (≤ 250 KB)"), Foreground = Ui.Fg },
            IsChecked = Settings.Current.SyncImages, Margin = new Thickness(0, 4, 0, 4),
        };
        // The image toggle only saves the setting; unlike the sync toggle it does not restart
        // Core.Sync.
        images.Checked += (_, _) => { Settings.Current.SyncImages = true; Settings.Save(true); };
        images.Unchecked += (_, _) => { Settings.Current.SyncImages = false; Settings.Save(true); };
        Children.Add(images);

        // Pairing
        Children.Add(Heading(Loc.T("Pair device", "Gerät koppeln")));
        Children.Add(Note(Loc.T(
            "Show a one-time code here and enter it on the new device together with your passphrase (valid 10 minutes).",
            "Zeigt einen Einmal-Code, den du zusammen mit deiner Passphrase auf dem neuen Gerät eingibst (10 Minuten gültig).")));
        // A read-only TextBox rather than a TextBlock lets the code be selected and copied; it
        // stays collapsed until a code is fetched.
        var codeText = new TextBox { IsReadOnly = true, FontFamily = new FontFamily("Consolas"), FontSize = 22, Visibility = Visibility.Collapsed, BorderThickness = new Thickness(0), Background = Brushes.Transparent, Foreground = Ui.Fg, Margin = new Thickness(0, 4, 0, 4) };
        var codeNote = Note("");
        Button? pairBtn = null;
        pairBtn = Ui.Button(Loc.T("Pair device", "Gerät koppeln"), "\uE8EA", () => Run(async () =>
        {
            // until is formatted with the short time pattern of the current culture, e.g. 14:35.
            var (code, until) = await Core.Sync.StartPairing();
            codeText.Text = code;
            codeText.Visibility = Visibility.Visible;
            codeNote.Text = Loc.T(
                $"Valid until {until:t}. Enter it on the other device under Settings → Sync (Pro) → “Add to existing account”.",
                $"Gültig bis {until:t} Uhr. Auf dem anderen Gerät unter Einstellungen → Sync (Pro) → „Zu bestehendem Konto hinzufügen“ eingeben.");
        }, pairBtn));
        Children.Add(pairBtn);
        Children.Add(codeText);
        Children.Add(codeNote);

        // Devices
        Children.Add(Heading(Loc.T("Devices", "Geräte")));
        var list = new StackPanel();
        Children.Add(list);
        // The list is emptied only after the await, so overlapping reloads never list a device
        // twice. A Remove button calls Reload again after revoking, so the list always reflects
        // the server after a removal.
        async System.Threading.Tasks.Task Reload()
        {
            var devices = await Core.Sync.Devices();
            list.Children.Clear();
            foreach (var d in devices)
            {
                var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                // Three columns: a fixed 28-pixel icon, the device text taking the remaining
                // width, and the Remove button sized to its content.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // Platform "mac" gets one glyph; any other value, including an unknown platform,
                // gets the other.
                row.Children.Add(Ui.Icon(d.Platform == "mac" ? "\uE7F8" : "\uE7F4", 14, Ui.Dim));
                var info = Ui.Text($"{d.Name}{(d.Current ? Loc.T(" (this PC)", " (dieser PC)") : "")} · {d.Platform} · {Loc.T("last seen", "zuletzt")} {d.LastSeen:g}", 12);
                Grid.SetColumn(info, 1);
                row.Children.Add(info);
                // The current device gets no Remove button; this PC leaves through "Sign out this
                // PC" instead.
                if (!d.Current)
                {
                    var remove = Ui.Button(Loc.T("Remove", "Entfernen"), "\uE74D", () => Run(async () => { await Core.Sync.RevokeDevice(d.Id); await Reload(); }), small: true);
                    Grid.SetColumn(remove, 2);
                    remove.Margin = new Thickness(0);
                    row.Children.Add(remove);
                }
                list.Children.Add(row);
            }
        }
        // The first load starts without being awaited so the constructor can finish; a failure
        // shows up in the message line.
        _ = Run(Reload);
        Children.Add(Ui.Button(Loc.T("Refresh", "Aktualisieren"), "\uE72C", () => Run(Reload), small: true));

        // Account
        Children.Add(Heading(Loc.T("Account", "Konto")));
        var accId = new TextBox { Text = Settings.Current.SyncAccountId, IsReadOnly = true, BorderThickness = new Thickness(0), Background = Brushes.Transparent, Foreground = Ui.Dim, FontFamily = new FontFamily("Consolas"), FontSize = 12 };
        Children.Add(Ui.Text(Loc.T("Account ID (for support / Pro activation):", "Konto-ID (für Support / Pro-Freischaltung):"), 12));
        Children.Add(accId);
        var accountButtons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Clipboard.SetText can throw when another process holds the clipboard; the empty catch
        // ignores that and the copy just does not happen.
        accountButtons.Children.Add(Ui.Button(Loc.T("Copy ID", "ID kopieren"), "\uE8C8", () => { try { Clipboard.SetText(Settings.Current.SyncAccountId); } catch { } }, small: true));
        accountButtons.Children.Add(Ui.Button(Loc.T("Sign out this PC", "Diesen PC abmelden"), "\uF3B1", () => Run(async () =>
        {
            // Only OK proceeds; SignOut(false) signs out this PC while the delete button passes
            // true, and both rebuild the page so it matches the new sign-in state.
            if (MessageBox.Show(Loc.T("Sign out this PC from sync? Your history stays on this PC.", "Diesen PC vom Sync abmelden? Dein Verlauf bleibt auf diesem PC."), "Notchy", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            { await Core.Sync.SignOut(false); Build(); }
        }), small: true));
        accountButtons.Children.Add(Ui.Button(Loc.T("Delete account", "Konto löschen"), "\uE74D", () => Run(async () =>
        {
            if (MessageBox.Show(Loc.T("Delete the sync account, all devices and all synced items on the server? This cannot be undone.", "Sync-Konto, alle Geräte und alle synchronisierten Einträge auf dem Server löschen? Das kann nicht rückgängig gemacht werden."), "Notchy", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
            { await Core.Sync.SignOut(true); Build(); }
        }), small: true));
        Children.Add(accountButtons);
    }

    private void UpdateStatus()
    {
        // Each state maps to a colour plus English and German text; any state not listed falls to
        // the grey "Not set up" case.
        var (color, en, de) = Core.Sync.Status switch
        {
            Core.Sync.State.Connected => (Color.FromRgb(93, 217, 124), "Connected – live sync active", "Verbunden – Live-Sync aktiv"),
            Core.Sync.State.Polling => (Color.FromRgb(245, 194, 66), "Connected (polling every 15 s)", "Verbunden (Abfrage alle 15 s)"),
            Core.Sync.State.Connecting => (Color.FromRgb(245, 194, 66), "Connecting …", "Verbinde …"),
            Core.Sync.State.NotPro => (Color.FromRgb(245, 194, 66), "Signed in – Notchy Pro is not active yet", "Angemeldet – Notchy Pro ist noch nicht aktiv"),
            Core.Sync.State.Offline => (Color.FromRgb(255, 122, 122), "Offline – retrying", "Offline – neuer Versuch läuft"),
            Core.Sync.State.Error => (Color.FromRgb(255, 122, 122), "Error", "Fehler"),
            Core.Sync.State.Off => (Color.FromRgb(136, 136, 136), "Sync is paused", "Sync ist pausiert"),
            _ => (Color.FromRgb(136, 136, 136), "Not set up", "Nicht eingerichtet"),
        };
        dot.Fill = Ui.Solid(color);
        // Detail is appended after a middle dot unless it is empty or the state is Connected; e.g.
        // Offline with Detail "timeout" gives "Offline – retrying · timeout" in the English text.
        statusText.Text = Loc.T(en, de) + (string.IsNullOrEmpty(Core.Sync.Detail) || Core.Sync.Status == Core.Sync.State.Connected ? "" : " · " + Core.Sync.Detail);
    }
}

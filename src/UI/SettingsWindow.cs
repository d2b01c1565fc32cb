/*
 * Builds the settings window in code. A fixed-width navigation column holds one button per page,
 * and a body grid stacks all the pages, with only the selected one visible. The General and AI
 * pages are assembled from shared helpers (Row, Check, Choice, Entry, Number). These write into
 * Settings.Current as the user edits: check boxes and combo boxes apply and save on every change,
 * and text boxes apply when committed. AI keys go to Credentials rather than into the settings,
 * and every stored key change triggers a provider refresh. SyncPage supplies the sync page and the
 * heading and note helpers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Notchy.Core;
using Notchy.Modules;
using Notchy.Notch;

namespace Notchy.UI;

/// <summary>Settings: general, AI keys and sync, one page each.</summary>
public class SettingsWindow : Window
{
    /// <summary>
    /// Tab buttons are added here in the order Page is called.
    /// </summary>
    readonly StackPanel nav = new() { Margin = new Thickness(12, 16, 0, 16) };
    readonly Grid body = new();
    /// <summary>
    /// Maps each page id to its tab button and its page, so Show can restyle every tab in one pass.
    /// </summary>
    readonly Dictionary<string, (Button Tab, UIElement Page)> pages = new();

    /// <summary>Which keys each provider's card reads.</summary>
    static readonly Dictionary<string, (string Key, string En, string De)[]> ProviderKeyFields = new()
    {
        ["openai"] = [(ProviderKeys.OpenAIAdmin, "Admin key", "Admin-Key")],
        ["anthropic"] = [(ProviderKeys.AnthropicAdmin, "Admin key", "Admin-Key")],
        ["xai"] = [(ProviderKeys.XaiApi, "API key", "API-Key"), (ProviderKeys.XaiManagement, "Management key", "Management-Key")],
        ["kilo"] = [(ProviderKeys.KiloApi, "API key", "API-Key")],
    };

    public SettingsWindow()
    {
        Title = Loc.T("Notchy Settings", "Notchy-Einstellungen");
        Width = 780; Height = 640;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Ui.Solid(Color.FromRgb(24, 24, 28));
        Foreground = Ui.Fg;

        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
        root.ColumnDefinitions.Add(new ColumnDefinition());
        root.Children.Add(nav);
        Grid.SetColumn(body, 1);
        root.Children.Add(body);
        Content = root;

        // Each page is built once and reads Settings.Current at that moment, so changes made
        // elsewhere while the window is open do not show up in its controls.
        Page("general", "\uE713", Loc.T("General", "Allgemein"), General());
        Page("ai", "\uE945", Loc.T("AI keys", "KI-Keys"), Ai());
        Page("sync", "\uE895", Loc.T("Sync (Pro)", "Sync (Pro)"), new SyncPage());
        // This call has to come after the Page calls, because Show ignores ids it has not seen.
        Show("general");
    }

    /// <summary>Selects the page with this id: "general", "ai" or "sync".</summary>
    public void Show(string tab)
    {
        // An unknown id returns without changing which page is shown.
        if (!pages.ContainsKey(tab)) return;
        foreach (var (id, (button, page)) in pages)
        {
            // Hidden pages stay loaded, so the sync page keeps following the sync status.
            page.Visibility = id == tab ? Visibility.Visible : Visibility.Collapsed;
            // The highlight brush is looked up in the application resources, so a CardHover
            // resource has to be defined there before any tab is shown.
            button.Background = id == tab ? (Brush)Application.Current.Resources["CardHover"] : Brushes.Transparent;
        }
    }

    void Page(string id, string glyph, string title, UIElement content)
    {
        var tab = Ui.Button(title, glyph, () => Show(id), ghost: true);
        tab.HorizontalContentAlignment = HorizontalAlignment.Left;
        tab.HorizontalAlignment = HorizontalAlignment.Stretch;
        tab.Padding = new Thickness(10, 7, 10, 7);
        nav.Children.Add(tab);
        // The ScrollViewer, not the content, is stored as the page, so Show hides and shows the
        // whole scrolling area.
        var page = new ScrollViewer { Content = content, Padding = new Thickness(20, 4, 20, 20), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        body.Children.Add(page);
        pages[id] = (tab, page);
    }

    UIElement General()
    {
        // s is the live settings object, so every handler below changes it in place.
        var s = Settings.Current;
        var p = new StackPanel { MaxWidth = 620, HorizontalAlignment = HorizontalAlignment.Left };

        p.Children.Add(SyncPage.Heading(Loc.T("General", "Allgemein")));
        p.Children.Add(Row(Loc.T("Language", "Sprache"), Choice(
            [("auto", Loc.T("System", "System")), ("en", "English"), ("de", "Deutsch")], s.Language, v =>
            {
                s.Language = v;
                // ApplyLanguage rebuilds the islands and reopens this window in the new language.
                App.ApplyLanguage();
                // Choice saves again after this callback. Both saves are delayed ones, which
                // Settings coalesces into a single write.
                Settings.Save();
            })));
        // Autostart.Apply changes the registry at once, and Check saves the setting afterwards.
        p.Children.Add(Check(Loc.T("Start with Windows", "Mit Windows starten"), s.Autostart, v => { s.Autostart = v; Autostart.Apply(v); }));

        // The note starts empty and shows text only while the last shortcut entered could not be
        // registered.
        var hotkeyNote = Ui.Text("", 11, Ui.Solid(Color.FromRgb(255, 122, 122)));
        hotkeyNote.Margin = new Thickness(10, 0, 0, 0);
        var hotkey = Entry(s.Hotkey, 160, text =>
        {
            s.Hotkey = text.Trim();
            Settings.Save();
            // The new spec is saved before RegisterHotkeys is asked to apply it. If that returns
            // false, the note turns red with an error, but the spec stays saved.
            hotkeyNote.Text = App.RegisterHotkeys() ? "" : Loc.T("Can't use this shortcut – unreadable or taken.", "Dieses Kürzel geht nicht – unlesbar oder belegt.");
        });
        var hotkeyRow = new StackPanel { Orientation = Orientation.Horizontal };
        hotkeyRow.Children.Add(hotkey);
        hotkeyRow.Children.Add(hotkeyNote);
        p.Children.Add(Row(Loc.T("Shortcut", "Tastenkürzel"), hotkeyRow));
        p.Children.Add(SyncPage.Note(Loc.T("For example Ctrl+Alt+N. Applied when you leave the field or press Enter.",
                                  "Zum Beispiel Strg+Alt+N. Gilt, sobald du das Feld verlässt oder Enter drückst.")));

        p.Children.Add(SyncPage.Heading(Loc.T("Island", "Insel")));
        // Each of these options is only stored and saved. The save raises Settings.Changed, which
        // is how other parts of the program can pick up the new value.
        p.Children.Add(Check(Loc.T("Open on hover", "Beim Darüberfahren öffnen"), s.OpenOnHover, v => s.OpenOnHover = v));
        // The text must parse to a number from 0 to 2000. The cast truncates it, so 250.7 is
        // stored as 250.
        p.Children.Add(Row(Loc.T("Hover delay (ms)", "Verzögerung (ms)"), Number(s.HoverDelayMs, 0, 2000, v => s.HoverDelayMs = (int)v)));
        p.Children.Add(Check(Loc.T("Liquid drop effect", "Tropfen-Effekt"), s.LiquidDrop, v => s.LiquidDrop = v));
        p.Children.Add(Check(Loc.T("Hide over full-screen windows", "Über Vollbild-Fenstern ausblenden"), s.HideInFullscreen, v => s.HideInFullscreen = v));
        p.Children.Add(Check(Loc.T("Show on all monitors", "Auf allen Bildschirmen zeigen"), s.AllMonitors, v => s.AllMonitors = v));
        p.Children.Add(Row(Loc.T("Design", "Design"), Choice(Themes.All.Select(t => (t.Id, t.Name)).ToArray(), s.Theme, v => s.Theme = v)));
        p.Children.Add(Row(Loc.T("Accent", "Akzent"), Choice(Themes.Accents.Select(a => (a.Id, Loc.T(a.NameEn, a.NameDe))).ToArray(), s.Accent, v => s.Accent = v)));
        // Each size has its own range. For example, a notch width of 50 is refused because it is
        // below 80, and the box shows the previous value again.
        p.Children.Add(Row(Loc.T("Notch width", "Notch-Breite"), Number(s.NotchWidth, 80, 600, v => s.NotchWidth = v)));
        p.Children.Add(Row(Loc.T("Notch height", "Notch-Höhe"), Number(s.NotchHeight, 16, 80, v => s.NotchHeight = v)));
        p.Children.Add(Row(Loc.T("Panel width", "Panel-Breite"), Number(s.PanelWidth, 400, 1400, v => s.PanelWidth = v)));
        p.Children.Add(Row(Loc.T("Panel height", "Panel-Höhe"), Number(s.PanelHeight, 200, 1000, v => s.PanelHeight = v)));

        p.Children.Add(SyncPage.Heading(Loc.T("Modules", "Module")));
        // The dictionary fills while the boxes are created. The handlers run only after the page
        // is built, when every module already has its box.
        var modules = new Dictionary<string, CheckBox>();
        foreach (var m in NotchManager.ModuleDefs)
            p.Children.Add(modules[m.Id] = Check(Loc.T(m.En, m.De), s.Modules.Contains(m.Id),
                _ => s.Modules = NotchManager.ModuleDefs.Select(d => d.Id).Where(id => modules[id].IsChecked == true).ToList()));
        // ApplyClipboard runs with the new value before Check saves it.
        p.Children.Add(Check(Loc.T("Record clipboard history", "Kopier-Verlauf aufzeichnen"), s.HistoryEnabled, v => { s.HistoryEnabled = v; App.ApplyClipboard(); }));

        p.Children.Add(SyncPage.Heading(Loc.T("Updates", "Updates")));
        p.Children.Add(Check(Loc.T("Check for updates automatically", "Automatisch nach Updates suchen"), s.AutoUpdateCheck, v => s.AutoUpdateCheck = v));
        var updateNote = SyncPage.Note("");
        // Declared first so that the click handler can refer to its own button.
        Button? check = null;
        check = Ui.Button(Loc.T("Check now", "Jetzt prüfen"), "\uE895", async () =>
        {
            // The button stays disabled while a check runs, so another click cannot start a second
            // check. The finally block enables it again even after an exception.
            check!.IsEnabled = false;
            updateNote.Text = Loc.T("Checking …", "Prüfe …");
            try
            {
                var info = await Updater.Check();
                // When an update exists, the note is cleared and Updater.Offer takes over.
                // Otherwise the note names the running version.
                if (info.Available) { updateNote.Text = ""; Updater.Offer(info); }
                else updateNote.Text = Loc.T($"Notchy {AppInfo.Version} is up to date.", $"Notchy {AppInfo.Version} ist aktuell.");
            }
            catch (Exception ex) { updateNote.Text = ex.Message; }
            finally { check.IsEnabled = true; }
        }, small: true);
        check.HorizontalAlignment = HorizontalAlignment.Left;
        p.Children.Add(check);
        p.Children.Add(updateNote);
        return p;
    }

    UIElement Ai()
    {
        var p = new StackPanel { MaxWidth = 620, HorizontalAlignment = HorizontalAlignment.Left };
        p.Children.Add(SyncPage.Heading(Loc.T("AI usage", "KI-Nutzung")));
        p.Children.Add(SyncPage.Note(Loc.T("The AI cards read billing data with these keys. They are stored encrypted for your Windows account.",
                                  "Die KI-Karten lesen Abrechnungsdaten mit diesen Keys. Sie werden verschlüsselt für dein Windows-Konto gespeichert.")));
        // Filled while the cards are built. Each handler reads every box, so the list it saves
        // covers all providers.
        var shown = new Dictionary<string, CheckBox>();
        foreach (var (id, title, _) in Providers.All)
        {
            var card = new StackPanel();
            card.Children.Add(shown[id] = Check(Loc.T($"Show {title}", $"{title} anzeigen"), Settings.Current.Providers.Contains(id), _ =>
            {
                // The list is rebuilt in Providers.All order from every box. The refresh starts at
                // once, using the new list already in memory, and Check saves it right after.
                Settings.Current.Providers = Providers.All.Select(a => a.Id).Where(k => shown[k].IsChecked == true).ToList();
                Providers.Refresh();
            }));
            foreach (var (key, en, de) in ProviderKeyFields[id])
            {
                // The box starts with the stored key, so Store finds an untouched box equal to the
                // stored value and does nothing.
                var box = new PasswordBox { Password = Credentials.Get(key) ?? "", Width = 320, Padding = new Thickness(6, 4, 6, 4) };
                // An emptied box deletes the key; an unchanged one does nothing.
                void Store()
                {
                    // The box is compared with the stored value, so focusing it and leaving
                    // without typing writes nothing and starts no refresh.
                    if (box.Password == (Credentials.Get(key) ?? "")) return;
                    // Each Set or Delete rewrites the encrypted credentials file right away.
                    if (box.Password.Length == 0) Credentials.Delete(key); else Credentials.Set(key, box.Password);
                    Providers.Refresh();
                }
                // If LostFocus has already stored the value, the Store on Closed finds it equal
                // and returns early.
                box.LostFocus += (_, _) => Store();
                // Closing the window moves no logical focus, so LostFocus never comes for the last box typed in.
                Closed += (_, _) => Store();
                card.Children.Add(Row(Loc.T(en, de), box));
            }
            var c = Ui.Card(card);
            c.Margin = new Thickness(0, 0, 0, 10);
            p.Children.Add(c);
        }
        return p;
    }

    static UIElement Row(string label, UIElement control)
    {
        // The label sits in a fixed 170-pixel column, so the controls of all rows line up.
        var g = new Grid { Margin = new Thickness(0, 3, 0, 3) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.Children.Add(Ui.Text(label, 12));
        Grid.SetColumn(control, 1);
        g.Children.Add(control);
        return g;
    }

    /// <summary>A check box whose every change is applied and saved.</summary>
    static CheckBox Check(string label, bool value, Action<bool> apply)
    {
        // The label is a TextBlock with the window's foreground brush, so it is drawn in the
        // window's text color on the dark background.
        var c = new CheckBox { Content = new TextBlock { Text = label, Foreground = Ui.Fg }, IsChecked = value, Margin = new Thickness(0, 4, 0, 4) };
        // Attached after IsChecked is set, so building the page changes nothing.
        c.Checked += (_, _) => { apply(true); Settings.Save(); };
        // Because Check saves after each apply, the callers' callbacks do not save for themselves.
        c.Unchecked += (_, _) => { apply(false); Settings.Save(); };
        return c;
    }

    static ComboBox Choice((string Id, string Name)[] items, string current, Action<string> apply)
    {
        var c = new ComboBox { Width = 220, HorizontalAlignment = HorizontalAlignment.Left };
        // The item whose id matches current starts out selected. An unknown current leaves the box
        // empty. The handler is attached afterwards, so this preselection does not call apply.
        foreach (var (id, name) in items) c.Items.Add(new ComboBoxItem { Content = name, Tag = id, IsSelected = id == current });
        c.SelectionChanged += (_, _) =>
        {
            // This skips a change that leaves nothing selected.
            if (c.SelectedItem is not ComboBoxItem { Tag: string id }) return;
            apply(id);
            Settings.Save();
        };
        return c;
    }

    /// <summary>A text box applied when it loses focus, on Enter or when the window closes.</summary>
    TextBox Entry(string text, double width, Action<string> apply)
    {
        var t = new TextBox { Text = text, Width = width, Padding = new Thickness(6, 3, 6, 3), HorizontalAlignment = HorizontalAlignment.Left };
        // last holds the most recently committed text, so LostFocus, Enter and Closed apply each
        // edit only once.
        string last = text;
        // For example, typing, pressing Enter and then closing the window applies the text once,
        // because on close the text equals last.
        void Commit() { if (t.Text != last) { last = t.Text; apply(t.Text); } }
        t.LostFocus += (_, _) => Commit();
        t.KeyDown += (_, e) => { if (e.Key == Key.Enter) Commit(); };
        // Hooking the window's Closed event is why Entry and Number are instance methods, while
        // Row, Check and Choice are static.
        Closed += (_, _) => Commit();
        return t;
    }

    /// <summary>A number between min and max; anything else puts the last value back.</summary>
    TextBox Number(double value, double min, double max, Action<double> apply)
    {
        // Declared first so that the callback can write the last good value back into its own box.
        TextBox? box = null;
        box = Entry(value.ToString(), 90, text =>
        {
            // double.TryParse uses the current culture, so a German user types 12,5. A value
            // outside the range, such as 5000 for the hover delay, puts the last accepted value
            // back and changes no setting.
            if (double.TryParse(text, out var v) && v >= min && v <= max) { value = v; apply(v); Settings.Save(); }
            else box!.Text = value.ToString();
        });
        return box;
    }
}

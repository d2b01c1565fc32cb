/*
 * Builds a WPF panel of usage cards, one for each AI provider enabled in settings, from the
 * statuses held by Providers. The constructor lays out a header with a last-update label and
 * Keys/Refresh buttons above a scrolling WrapPanel, then calls Rebuild, which clears and recreates
 * every card. Rebuild runs again whenever Providers raises Changed, and whenever the view becomes
 * visible after asking Providers to refresh stale data. Card turns one ProviderStatus into a state
 * badge, meter rows with bars and reset times, a fact table and up to three notes, all sized from
 * the width fixed at construction.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Notchy.Core;
using Notchy.UI;

namespace Notchy.Modules;

public class AiView : UserControl
{
    /// <summary>
    /// Cleared and refilled by each Rebuild, so no card survives from one rebuild to the next.
    /// </summary>
    readonly WrapPanel cards = new();
    readonly TextBlock updated;
    readonly double cardWidth;

    public AiView(double panelWidth)
    {
        // Two cards per row: 64 is taken off the panel width and the rest is halved, e.g. a
        // 400-wide panel gives Math.Floor(336 / 2) = 168.
        cardWidth = Math.Floor((panelWidth - 64) / 2);

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());

        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 8), LastChildFill = false };
        head.Children.Add(Ui.Text(Loc.T("AI Usage", "KI-Nutzung"), 15, weight: FontWeights.SemiBold));
        updated = Ui.Text("", 11, Ui.Dim);
        updated.Margin = new Thickness(10, 2, 0, 0);
        head.Children.Add(updated);
        var keys = Ui.Button(Loc.T("Keys", "Keys"), "\uE8D7", () => App.ShowSettings("ai"),
            Loc.T("Enter API keys", "API-Keys eintragen"));
        // Right-docked children fill from the right edge in the order they are added, so Keys sits
        // at the far right and Refresh to its left; LastChildFill is off so neither is stretched.
        keys.SetValue(DockPanel.DockProperty, Dock.Right);
        keys.Margin = new Thickness(4, 0, 0, 0);
        var refresh = Ui.Button(Loc.T("Refresh", "Aktualisieren"), "\uE72C", () => Providers.Refresh());
        refresh.SetValue(DockPanel.DockProperty, Dock.Right);
        refresh.Margin = new Thickness(4, 0, 0, 0);
        head.Children.Add(keys);
        head.Children.Add(refresh);
        grid.Children.Add(head);

        var scroll = new ScrollViewer { Content = cards, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(scroll, 1);
        grid.Children.Add(scroll);
        Content = grid;

        // BeginInvoke queues Rebuild on this view's dispatcher, so the cards are only touched on
        // the UI thread whichever thread raises Changed.
        Providers.Changed += () => Dispatcher.BeginInvoke(Rebuild);
        // On becoming visible, Providers refreshes only if its data is stale, and the view redraws
        // at once from whatever is already cached.
        IsVisibleChanged += (_, __) => { if (IsVisible) { Providers.RefreshIfStale(); Rebuild(); } };
        Rebuild();
    }

    void Rebuild()
    {
        cards.Children.Clear();
        // An in-progress refresh takes priority, then the short-time form of LastRefresh; the
        // label is empty if no refresh has finished yet.
        updated.Text = Providers.Refreshing ? Loc.T("updating …", "aktualisiere …")
                     : Providers.LastRefresh is { } t ? Loc.T("as of ", "Stand ") + t.ToString("t") : "";
        foreach (var (id, title, glyph) in Providers.All)
        {
            // Providers.All fixes the card order; providers missing from the settings list get no
            // card.
            if (!Settings.Current.Providers.Contains(id)) continue;
            Providers.Statuses.TryGetValue(id, out var st);
            // A provider with no status yet still gets a card, built from a default
            // ProviderStatus.
            st ??= new ProviderStatus();
            cards.Children.Add(Card(title, glyph, st));
        }
    }

    UIElement Card(string title, string glyph, ProviderStatus st)
    {
        var stack = new StackPanel();
        var head = new DockPanel();
        var gl = Ui.Icon(glyph, 14);
        gl.Margin = new Thickness(0, 0, 8, 0);
        head.Children.Add(gl);
        // Any state other than Ok, Error or Loading falls to the orange default.
        var sc = st.State switch
        {
            PState.Ok => Color.FromRgb(77, 217, 115),
            PState.Error => Color.FromRgb(255, 90, 90),
            PState.Loading => Color.FromRgb(153, 153, 153),
            _ => Color.FromRgb(255, 176, 59)
        };
        // The badge background is the state colour at alpha 51 of 255, and the label uses the full
        // colour.
        var badge = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(6, 1, 6, 1),
            Background = Ui.Solid(Color.FromArgb(51, sc.R, sc.G, sc.B)),
            Child = Ui.Text(st.StateLabel, 10, Ui.Solid(sc)) };
        badge.SetValue(DockPanel.DockProperty, Dock.Right);
        head.Children.Add(badge);
        head.Children.Add(Ui.Text(title, 13, weight: FontWeights.SemiBold));
        stack.Children.Add(head);
        if (!string.IsNullOrEmpty(st.Subtitle))
        {
            var sub = Ui.Text(st.Subtitle, 10.5, Ui.Dim); sub.Margin = new Thickness(0, 2, 0, 0);
            stack.Children.Add(sub);
        }
        foreach (var m in st.Meters)
        {
            var row = new DockPanel { Margin = new Thickness(0, 8, 0, 2) };
            var pct = Ui.Text(Math.Round(m.Percent) + " %", 11, weight: FontWeights.SemiBold);
            pct.SetValue(DockPanel.DockProperty, Dock.Right);
            row.Children.Add(pct);
            row.Children.Add(Ui.Text(m.Label, 11));
            stack.Children.Add(row);

            // A white accent is swapped for blue so the bar stays visible; at 70 % or more the bar
            // turns orange, at 90 % or more red.
            var bar = Notch.Themes.CurrentAccent == Colors.White ? Color.FromRgb(77, 156, 255) : Notch.Themes.CurrentAccent;
            if (m.Percent >= 90) bar = Color.FromRgb(255, 90, 90); else if (m.Percent >= 70) bar = Color.FromRgb(255, 176, 59);
            var grid = new Grid { Height = 6 };
            grid.Children.Add(new Border { CornerRadius = new CornerRadius(3), Background = Ui.Solid(Color.FromArgb(38, 255, 255, 255)) });
            // Fill width is the track width (cardWidth minus 24) times the percent clamped to
            // 0–100, never under 4 so an empty meter still shows: with cardWidth 168 and 50 %, 144
            // × 50 / 100 = 72.
            var fill = new Border { CornerRadius = new CornerRadius(3), Background = Ui.Solid(bar), HorizontalAlignment = HorizontalAlignment.Left,
                Width = Math.Max(4, (cardWidth - 24) * Math.Min(100, Math.Max(0, m.Percent)) / 100.0) };
            grid.Children.Add(fill);
            stack.Children.Add(grid);
            var detail = m.Detail ?? "";
            if (m.ResetsAt is { } r)
            {
                var left = r - DateTime.Now;
                // From 24 hours on, whole days and leftover hours are shown, otherwise hours and
                // minutes: 30 hours left gives "1 d 6 h", 5.5 hours gives "5 h 30 min".
                var rs = left.TotalHours >= 24 ? $"{(int)left.TotalDays} d {left.Hours} h" : $"{(int)left.TotalHours} h {left.Minutes} min";
                // The reset text is joined to any existing detail with a middle dot, or stands
                // alone when the detail is empty.
                detail = (detail.Length > 0 ? detail + " · " : "") + Loc.T("resets in ", "Reset in ") + rs;
            }
            if (detail.Length > 0)
            {
                var d = Ui.Text(detail, 10, Ui.Dim); d.Margin = new Thickness(0, 2, 0, 0);
                stack.Children.Add(d);
            }
        }
        if (st.Facts.Count > 0)
        {
            var tbl = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            tbl.ColumnDefinitions.Add(new ColumnDefinition());
            tbl.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Counts rows so each fact's label and value land in the same grid row.
            int r = 0;
            foreach (var f in st.Facts)
            {
                tbl.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var k = Ui.Text(f.Label, 11, Ui.Dim); Grid.SetRow(k, r);
                var v = Ui.Text(f.Value, 11, weight: FontWeights.SemiBold);
                v.Margin = new Thickness(8, 1, 0, 1);
                // Caps each value at 55 % of the card width so a long value in the Auto column
                // still leaves room for its label.
                v.MaxWidth = cardWidth * 0.55;
                Grid.SetRow(v, r); Grid.SetColumn(v, 1);
                tbl.Children.Add(k); tbl.Children.Add(v);
                r++;
            }
            stack.Children.Add(tbl);
        }
        // Only the first three notes are shown; the rest are dropped.
        foreach (var n in st.Notes.Take(3))
        {
            var t = Ui.Text("• " + n, 10, Ui.Dim, wrap: true); t.Margin = new Thickness(0, 5, 0, 0);
            stack.Children.Add(t);
        }
        var card = Ui.Card(stack);
        // The fixed width is the same value used for the bar widths above, so the bars fit the
        // card.
        card.Width = cardWidth;
        card.Margin = new Thickness(0, 0, 8, 8);
        return card;
    }
}

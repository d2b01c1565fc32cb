/*
 * Builds a WPF panel listing clipboard history entries from ClipboardStore, filtered by a search
 * box, sorted pinned-first then newest-first, and capped at 150 rows. The constructor lays out a
 * header with a title, a search field and a clear button, above a body where the empty-state text
 * shares one cell with a scrolling list. Rebuild recreates every row from scratch when the search
 * text changes, when the store raises Updated, or when the panel becomes visible. Each row, built
 * by Row, copies its entry back to the clipboard on click and shows pin and delete buttons only
 * while hovered.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Notchy.Core;
using Notchy.UI;
using static Notchy.UI.Ui;

namespace Notchy.Modules;

/// <summary>Panel über den Kopier-Verlauf (Ctrl+V zum Einfügen).</summary>
public class ClipboardView : UserControl
{
    private readonly TextBox search;
    private readonly TextBlock placeholder;
    /// <summary>
    /// Holds one Border per shown entry; Rebuild clears and refills it, and its child count tells
    /// Rebuild whether a first fill has already happened.
    /// </summary>
    private readonly StackPanel list = new();
    private readonly TextBlock emptyText;

    public ClipboardView()
    {
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());

        var header = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(Text(Loc.T("Clipboard History", "Kopier-Verlauf"), 15, null, FontWeights.SemiBold));

        // The TextBox, placeholder and magnifier icon are stacked in one grid cell; the left
        // padding of 26 leaves room for the icon, and turning off hit testing lets clicks on the
        // overlays reach the TextBox.
        var searchWrap = new Grid { Margin = new Thickness(12, 0, 8, 0) };
        search = new TextBox { Padding = new Thickness(26, 4, 8, 4) };
        placeholder = Text(Loc.T("Search …", "Suchen …"), 12, Dim);
        placeholder.Margin = new Thickness(28, 0, 0, 0);
        placeholder.IsHitTestVisible = false;
        var glass = Icon("\uE721", 11, Dim);
        glass.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        glass.Margin = new Thickness(9, 0, 0, 0);
        glass.IsHitTestVisible = false;
        searchWrap.Children.Add(search);
        searchWrap.Children.Add(placeholder);
        searchWrap.Children.Add(glass);
        Grid.SetColumn(searchWrap, 1);
        header.Children.Add(searchWrap);

        // The list is not refreshed here; ClearUnpinned is expected to raise Updated, which leads
        // to a Rebuild.
        var clear = Button(Loc.T("Clear", "Leeren"), "\uE74D", () => ClipboardStore.ClearUnpinned(), Loc.T("Removes everything except pinned items", "Entfernt alles außer angehefteten Einträgen"), ghost: true);
        clear.Margin = new Thickness(0);
        Grid.SetColumn(clear, 2);
        header.Children.Add(clear);
        root.Children.Add(header);

        var body = new Grid();
        Grid.SetRow(body, 1);
        emptyText = Text(Loc.T("Copy something with Ctrl+C – it shows up here.", "Kopiere etwas mit Strg+C – es erscheint hier."), 12, Dim);
        emptyText.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        // emptyText is added first, so the ScrollViewer draws over it; Rebuild collapses it
        // whenever there are rows.
        body.Children.Add(emptyText);
        body.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        root.Children.Add(body);

        Content = root;

        search.TextChanged += (_, _) =>
        {
            placeholder.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            Rebuild();
        };
        // BeginInvoke queues Rebuild on this control's Dispatcher, so rows are built on the UI
        // thread whichever thread raises Updated.
        ClipboardStore.Updated += () => Dispatcher.BeginInvoke(Rebuild);
        // Rebuilds are skipped while hidden, so becoming visible catches up on changes missed in
        // the meantime.
        IsVisibleChanged += (_, _) => { if (IsVisible) Rebuild(); };
        Rebuild();
    }

    /// <summary>Setzt den Cursor ins Suchfeld (Tab-Wechsel im Panel).</summary>
    public void FocusSearch()
    {
        search.Focus();
        Keyboard.Focus(search);
    }

    private void Rebuild()
    {
        // While hidden, only the very first fill runs (the call from the constructor); later calls
        // wait for the IsVisibleChanged handler.
        if (!IsVisible && list.Children.Count > 0) return;
        list.Children.Clear();
        string q = search.Text.Trim();
        // An empty query keeps every entry; otherwise a case-insensitive substring match on Text
        // (null counts as empty) or Preview. Sorting descending on the bool puts pinned entries
        // first, so a pinned item from 9:00 still ranks above an unpinned one from 10:00.
        var items = ClipboardStore.Items
            .Where(e => q.Length == 0 || (e.Text ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)
                                      || e.Preview.Contains(q, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(e => e.Pinned).ThenByDescending(e => e.Time)
            .Take(150).ToList();
        foreach (var e in items) list.Children.Add(Row(e));
        emptyText.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The "No matches." text only appears when a non-empty query filtered everything out; an
        // empty store keeps the copy hint.
        if (items.Count == 0 && q.Length > 0) emptyText.Text = Loc.T("No matches.", "Keine Treffer.");
        else emptyText.Text = Loc.T("Copy something with Ctrl+C – it shows up here.", "Kopiere etwas mit Strg+C – es erscheint hier.");
    }

    private UIElement Row(ClipEntry e)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        UIElement leading;
        // Only the "image" kind gets a thumbnail; every other kind gets an icon, one for "files"
        // and another for all the rest.
        if (e.Kind == "image")
        {
            var img = new Image { Width = 44, Height = 32, Stretch = Stretch.UniformToFill };
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not held open
                // afterwards; DecodePixelWidth 96 decodes a small bitmap for the 44-pixel slot
                // instead of the full-size image.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.DecodePixelWidth = 96;
                bmp.UriSource = new Uri(e.ImagePath!);
                bmp.EndInit();
                img.Source = bmp;
            }
            catch { /* Datei fehlt/beschädigt – Platzhalter-Leere stehen lassen */ }
            leading = new Border { Child = img, CornerRadius = new CornerRadius(4), ClipToBounds = true, Margin = new Thickness(0, 0, 10, 0) };
        }
        else
        {
            leading = new Border { Width = 28, Child = Icon(e.Kind == "files" ? "\uE8B7" : "\uE8C8", 13, Dim), Margin = new Thickness(0, 0, 8, 0) };
        }
        grid.Children.Add(leading);

        var info = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        var main = new TextBlock
        {
            Text = e.Kind == "image" ? Loc.T("Image ", "Bild ") + e.Text : e.Preview,
            Foreground = Fg, FontSize = 12, TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis, MaxHeight = 34
        };
        info.Children.Add(main);
        var subLine = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var sub = Text((e.Pinned ? "📌 " : "") + Relative(e.Time), 10, Dim);
        subLine.Children.Add(sub);
        // The source chip is only added when the entry names a source; the chip's tooltip shows
        // that source.
        if (!string.IsNullOrEmpty(e.Source))
        {
            var chip = new Border
            {
                CornerRadius = new CornerRadius(6), Padding = new Thickness(5, 0, 6, 1), Margin = new Thickness(6, 0, 0, 0),
                Background = Solid(Color.FromArgb(0x33, 0x3D, 0x8B, 0xFF)), VerticalAlignment = System.Windows.VerticalAlignment.Center,
                ToolTip = Loc.T("Synced from ", "Synchronisiert von ") + e.Source
            };
            var chipInner = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            chipInner.Children.Add(Icon("\uE895", 9, Dim));
            var chipText = Text(e.Source, 10, Dim);
            chipText.Margin = new Thickness(4, 0, 0, 0);
            chipText.MaxWidth = 140;
            chipInner.Children.Add(chipText);
            chip.Child = chipInner;
            subLine.Children.Add(chip);
        }
        info.Children.Add(subLine);
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);

        // Hidden rather than Collapsed keeps the button column's width reserved, so the text does
        // not reflow when hovering shows the buttons.
        var btns = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Visibility = Visibility.Hidden };
        var pin = new Button
        {
            Content = Icon(e.Pinned ? "\uE77A" : "\uE718", 12),
            Style = (Style)System.Windows.Application.Current.Resources["GhostButton"],
            ToolTip = e.Pinned ? Loc.T("Unpin", "Lösen") : Loc.T("Pin", "Anheften")
        };
        // Handled stops the click from going further up; this row is not changed here, so the new
        // pin state only shows once the list is rebuilt.
        pin.Click += (s, a) => { ClipboardStore.TogglePin(e); a.Handled = true; };
        var del = new Button
        {
            Content = Icon("\uE74D", 12),
            Style = (Style)System.Windows.Application.Current.Resources["GhostButton"],
            ToolTip = Loc.T("Delete", "Löschen")
        };
        del.Click += (s, a) => { ClipboardStore.Remove(e, true); a.Handled = true; };
        btns.Children.Add(pin);
        btns.Children.Add(del);
        Grid.SetColumn(btns, 2);
        grid.Children.Add(btns);

        // Only text entries longer than 120 characters get a tooltip, capped at 1500 characters: a
        // 2000-character text shows its first 1500 plus "…", while a 100-character text gets none.
        var row = new Border
        {
            Child = grid, CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 6, 6, 6),
            Margin = new Thickness(0, 0, 4, 2), Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = e.Kind == "text" && (e.Text?.Length ?? 0) > 120 ? (e.Text!.Length > 1500 ? e.Text[..1500] + "…" : e.Text) : null
        };
        row.MouseEnter += (_, __) => { row.Background = (Brush)System.Windows.Application.Current.Resources["CardHover"]; btns.Visibility = Visibility.Visible; };
        row.MouseLeave += (_, __) => { row.Background = Brushes.Transparent; btns.Visibility = Visibility.Hidden; };
        row.MouseLeftButtonUp += (s, a) =>
        {
            // Klicks auf die Buttons nicht doppelt verarbeiten
            if (a.OriginalSource is DependencyObject o && IsInButton(o)) return;
            // On success the time line is replaced by a green confirmation, which stays until the
            // next Rebuild creates a fresh row.
            if (ClipboardStore.CopyBack(e))
            {
                sub.Text = "✓ " + Loc.T("Copied – paste with Ctrl+V", "Kopiert – mit Strg+V einfügen");
                sub.Foreground = Solid(Color.FromRgb(0x5D, 0xD9, 0x7C));
            }
        };
        return row;
    }

    /// <summary>
    /// Walks up from the clicked element and returns true at the first Button ancestor, or false
    /// once the root's parent is null.
    /// </summary>
    private static bool IsInButton(DependencyObject d)
    {
        while (d != null)
        {
            if (d is Button) return true;
            // Visual and Visual3D elements are walked through the visual tree; other elements,
            // such as content elements inside a TextBlock, have no visual parent, so the logical
            // tree is used instead.
            d = d is Visual || d is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        }
        return false;
    }

    /// <summary>
    /// Values are truncated, not rounded: 119 seconds gives "1 min ago" and 150 minutes gives "2 h
    /// ago". A time in the future gives a negative span and falls into "just now". From 24 hours
    /// on, the current culture's short date and time are shown. The text is only computed when a
    /// row is built, so it goes stale until the next Rebuild.
    /// </summary>
    private static string Relative(DateTime t)
    {
        var d = DateTime.Now - t;
        if (d.TotalSeconds < 60) return Loc.T("just now", "gerade eben");
        if (d.TotalMinutes < 60) return Loc.T($"{(int)d.TotalMinutes} min ago", $"vor {(int)d.TotalMinutes} Min.");
        if (d.TotalHours < 24) return Loc.T($"{(int)d.TotalHours} h ago", $"vor {(int)d.TotalHours} Std.");
        return t.ToString("g");
    }
}

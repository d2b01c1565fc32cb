/*
 * Builds the drop panel: a header, a dashed drop well holding a scrolling list of dropped files, a
 * column of action buttons beside it, and a status line underneath. A file drop hands the paths to
 * DropStore.Set and does not touch the list itself. The view redraws from DropStore.Items whenever
 * that collection raises CollectionChanged, so the store is the single source of what is shown.
 * Each action button reads the current paths from the store when it is clicked, and FileOps does
 * the work. Every result or error is reported through the status line.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Notchy.Core;
using Notchy.Notch;
using Notchy.UI;

namespace Notchy.Modules;

/// <summary>Drag files onto the notch to act on them right away.</summary>
public class DropView : UserControl
{
    /// <summary>
    /// Outline of the well; its stroke switches to the theme accent while something is dragged over
    /// and back to the faint white on leave or drop.
    /// </summary>
    private readonly Rectangle dash;
    private readonly StackPanel fileList = new();
    /// <summary>
    /// Icon and hint centred in the well; Rebuild shows it only while the store is empty.
    /// </summary>
    private readonly StackPanel emptyState;
    private readonly WrapPanel actions = new();
    /// <summary>
    /// Single feedback line written by Say; every action reports success or failure here.
    /// </summary>
    private readonly TextBlock status;

    public DropView()
    {
        AllowDrop = true;
        // A transparent brush, unlike a null background, makes the whole control hit-testable, so
        // drag events fire even over empty areas.
        Background = Brushes.Transparent;

        var root = new Grid();
        // Rows: header sized to content, the middle takes all remaining height, status sized to
        // content.
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // header
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        head.Children.Add(Ui.Text(Loc.T("Drop", "Ablage"), 15, null, FontWeights.SemiBold));
        root.Children.Add(head);

        var mid = new Grid();
        mid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // With star widths of 1 and 1.25 the well gets 1/2.25, about 44% of the middle width, and
        // the actions about 56%.
        mid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star) });
        Grid.SetRow(mid, 1);

        // the drop well: dashed outline, file chips inside
        var well = new Grid { Margin = new Thickness(0, 0, 12, 0) };
        // StrokeDashArray is measured in stroke thicknesses, so 5 and 4 at thickness 1.5 give 7.5
        // px dashes with 6 px gaps.
        dash = new Rectangle { StrokeThickness = 1.5, RadiusX = 14, RadiusY = 14,
            Stroke = Ui.Solid(Color.FromArgb(85, 255, 255, 255)),
            StrokeDashArray = new DoubleCollection { 5, 4 } };
        well.Children.Add(dash);

        emptyState = new StackPanel { VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(12) };
        emptyState.Children.Add(Ui.Icon("\uE896", 28, Ui.Dim));
        var hint = Ui.Text(Loc.T("Drop a file here\nto act on it", "Datei hier ablegen,\num etwas damit zu tun"), 12, Ui.Dim, null, true);
        hint.TextAlignment = TextAlignment.Center;
        hint.Margin = new Thickness(0, 8, 0, 0);
        emptyState.Children.Add(hint);
        well.Children.Add(emptyState);

        // Added after the empty state in the same grid cell, so it draws on top; the 10 px margin
        // keeps the rows inside the rounded outline.
        well.Children.Add(new ScrollViewer { Content = fileList, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(10) });

        mid.Children.Add(well);

        // actions panel
        var actionsScroll = new ScrollViewer { Content = actions, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(actionsScroll, 1);
        mid.Children.Add(actionsScroll);
        root.Children.Add(mid);

        status = Ui.Text("", 11, Ui.Dim);
        status.Margin = new Thickness(0, 6, 0, 0);
        Grid.SetRow(status, 2);
        root.Children.Add(status);

        Content = root;

        BuildActions();

        // drag & drop
        DragEnter += (_, e) =>
        {
            // Only file-drop data gets the Copy cursor, other data gets None, but the outline is
            // highlighted on enter either way.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            dash.Stroke = Ui.Solid(Themes.CurrentAccent);
            e.Handled = true;
        };
        DragOver += (_, e) =>
        {
            // Repeated on every DragOver so the allowed effect stays the same while the pointer
            // moves.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        };
        DragLeave += (_, _) => dash.Stroke = Ui.Solid(Color.FromArgb(85, 255, 255, 255));
        Drop += (_, e) =>
        {
            dash.Stroke = Ui.Solid(Color.FromArgb(85, 255, 255, 255));
            // File drops arrive as a string array of full paths; any other payload leaves the
            // store unchanged.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
            {
                DropStore.Set(paths);
            }
            e.Handled = true;
        };

        // Any change to the store, whether from a drop, an action or elsewhere, rebuilds the list;
        // the direct call then shows items already stored.
        DropStore.Items.CollectionChanged += (_, _) => Rebuild();
        Rebuild();
    }

    /// <summary>
    /// Recomputed on every access, so each action sees the store as it is at click time.
    /// </summary>
    private string[] Paths => DropStore.Items.Select(i => i.Path).ToArray();

    private void Say(string s) => status.Text = s;

    private void BuildActions()
    {
        // Wraps every action: with nothing dropped it only shows a hint, and any exception becomes
        // the status text, so actions may assume at least one path exists.
        void Add(string label, string glyph, Action a)
        {
            var b = Ui.Button(label, glyph, () =>
            {
                if (DropStore.Items.Count == 0)
                {
                    Say(Loc.T("Drop a file first.", "Zuerst eine Datei ablegen."));
                    return;
                }
                try { a(); }
                catch (Exception ex) { Say(ex.Message); }
            });
            actions.Children.Add(b);
        }

        Add(Loc.T("Copy path", "Pfad kopieren"), "\uE71B", () =>
        {
            FileOps.CopyPaths(Paths);
            Say(Loc.T("Path copied.", "Pfad kopiert."));
        });
        Add(Loc.T("Copy file", "Datei kopieren"), "\uE8C8", () =>
        {
            FileOps.CopyFiles(Paths);
            Say(Loc.T("File copied – paste it anywhere with Ctrl+V.", "Datei kopiert – mit Strg+V überall einfügen."));
        });
        Add(Loc.T("Open", "Öffnen"), "\uE8A7", () => { foreach (var p in Paths) FileOps.Open(p); });
        // Only the first item is revealed; the empty-store guard makes Paths[0] valid.
        Add(Loc.T("Show in Explorer", "Im Explorer zeigen"), "\uE838", () => FileOps.Reveal(Paths[0]));
        Add(Loc.T("Share…", "Teilen …"), "\uE72D", () =>
        {
            // The share sheet needs the handle of the window hosting this control; a false return
            // means the share call threw.
            if (!FileOps.Share(new System.Windows.Interop.WindowInteropHelper(Window.GetWindow(this)!).Handle, Paths))
            {
                Say(Loc.T("Windows sharing isn't available here.", "Windows-Teilen ist hier nicht verfügbar."));
            }
        });
        Add(Loc.T("Move to…", "Verschieben nach …"), "\uE8DE", () =>
        {
            var dir = FileOps.PickFolder(Loc.T("Move to folder", "In Ordner verschieben"));
            if (dir == null) return;
            // The store is replaced with the new locations so the list follows the moved files; if
            // one of three fails, it holds two and reports "Moved 2 item(s)".
            var moved = FileOps.Transfer(Paths, dir, move: true);
            DropStore.Set(moved);
            Say(Loc.T($"Moved {moved.Count} item(s).", $"{moved.Count} Objekt(e) verschoben."));
        });
        Add(Loc.T("Copy to…", "Kopieren nach …"), "\uF413", () =>
        {
            var dir = FileOps.PickFolder(Loc.T("Copy to folder", "In Ordner kopieren"));
            if (dir == null) return;
            // Copying leaves the store pointing at the originals.
            var done = FileOps.Transfer(Paths, dir, move: false);
            Say(Loc.T($"Copied {done.Count} item(s).", $"{done.Count} Objekt(e) kopiert."));
        });
        Add(Loc.T("Compress (ZIP)", "Komprimieren (ZIP)"), "\uF012", () =>
        {
            var zip = FileOps.Zip(Paths);
            if (zip == null) return;
            // After zipping, the store holds only the archive, so further actions apply to it.
            DropStore.Set(new[] { zip });
            Say(Loc.T("ZIP created: ", "ZIP erstellt: ") + System.IO.Path.GetFileName(zip));
        });
        Add(Loc.T("Add to Shelf", "Ins Shelf legen"), "\uE7B8", () =>
        {
            ShelfStore.Add(Paths);
            Say(Loc.T("Added to Shelf.", "Ins Shelf gelegt."));
        });
        Add(Loc.T("Clear", "Leeren"), "\uE711", () =>
        {
            // Clearing raises CollectionChanged, so Rebuild brings the empty state back.
            DropStore.Items.Clear();
            Say("");
        });
    }

    private void Rebuild()
    {
        // Rows are rebuilt from scratch each time; each row carries the full path as tooltip and
        // caps the name at 180 px.
        fileList.Children.Clear();
        foreach (var item in DropStore.Items)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6), ToolTip = item.Path };
            row.Children.Add(new System.Windows.Controls.Image { Source = item.Icon, Width = 28, Height = 28, Margin = new Thickness(0, 0, 8, 0) });
            var name = Ui.Text(item.Name, 12, null);
            name.MaxWidth = 180;
            row.Children.Add(name);
            fileList.Children.Add(row);
        }
        emptyState.Visibility = DropStore.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}

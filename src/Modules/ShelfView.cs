/*
 * Builds the shelf panel: a toolbar with count, Clear and Drag all, above a dashed drop area that
 * holds an empty-state hint and a wrapping grid of file tiles. Files dropped on the control go
 * through ShelfStore.Add. Every change to ShelfStore.Items runs Rebuild, which recreates all tiles
 * and refreshes the count, hint, border opacity and Drag all button. Each tile drags its own path
 * out, opens on double-click, and has a context menu that can hand the file to DropStore and
 * switch to the drop tab.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Notchy.Core;
using Notchy.UI;

namespace Notchy.Modules;

/// <summary>Icon tiles; drag files in and back out.</summary>
public class ShelfView : UserControl {
  /// <summary>
  /// One tile per shelf item, refilled in collection order by Rebuild.
  /// </summary>
  readonly WrapPanel wrap = new();
  readonly Rectangle dash;
  readonly Grid emptyState = new();
  readonly TextBlock count;
  readonly Button dragAll;

  public ShelfView() {
    AllowDrop = true;
    // Transparent keeps the whole area hit-testable for drops.
    Background = Brushes.Transparent;

    var grid = new Grid();
    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    grid.RowDefinitions.Add(new RowDefinition());

    // Toolbar
    var toolbar = new DockPanel { Margin = new Thickness(0, 0, 0, 8), LastChildFill = false };
    toolbar.Children.Add(Ui.Text("Shelf", 15.0, null, FontWeights.SemiBold));
    count = Ui.Text("", 12.0, Ui.Dim);
    count.Margin = new Thickness(8, 2, 0, 0);
    toolbar.Children.Add(count);
    var clear = Ui.Button(Loc.T("Clear", "Leeren"), "\uE74D", () => ShelfStore.Items.Clear(),
      whiteIcon: true);
    DockPanel.SetDock(clear, Dock.Right);
    clear.Margin = new Thickness(4, 0, 0, 0);
    // Given no click action; it only starts a drag from the mouse-move handler below.
    dragAll = Ui.Button(Loc.T("Drag all", "Alle ziehen"), "\uE7C2", tooltip:
      Loc.T("Drag all files out at once", "Alle Dateien auf einmal herausziehen"), whiteIcon: true);
    DockPanel.SetDock(dragAll, Dock.Right);
    dragAll.Margin = new Thickness(4, 0, 0, 0);
    // Dragging the whole stack. Reads ToArray() at drag start so it tracks what's there now.
    dragAll.PreviewMouseMove += (_, e) => {
      // Starts on the first move while pressed, with no distance threshold, unlike single tiles.
      if (e.LeftButton == MouseButtonState.Pressed && ShelfStore.Items.Count > 0)
        DragDrop.DoDragDrop(dragAll, new DataObject(DataFormats.FileDrop,
          ShelfStore.Items.Select(i => i.Path).ToArray()),
          DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link);
    };
    toolbar.Children.Add(clear);
    toolbar.Children.Add(dragAll);
    grid.Children.Add(toolbar);

    // Content area with dashed border
    var area = new Grid();
    Grid.SetRow(area, 1);

    // Dashed border
    dash = new Rectangle {
      RadiusX = 14, RadiusY = 14,
      Stroke = Ui.Solid(System.Windows.Media.Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF)),
      StrokeThickness = 1.5,
      StrokeDashArray = [5, 4]
    };
    // Added first so it sits beneath the empty state and the scroll viewer in the same cell.
    area.Children.Add(dash);

    // Empty state
    var empty = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
    empty.Children.Add(Ui.Icon("\uE7B8", 30, Ui.Dim));
    var hint = Ui.Text(Loc.T("Drop files here to park them.\nDrag them out again whenever you need them.",
        "Dateien hier ablegen, um sie zu parken.\nBei Bedarf einfach wieder herausziehen."), 12.0, Ui.Dim, null, true);
    hint.TextAlignment = TextAlignment.Center;
    hint.Margin = new Thickness(0, 8, 0, 0);
    empty.Children.Add(hint);
    emptyState.Children.Add(empty);
    area.Children.Add(emptyState);

    var scroll = new ScrollViewer { Content = wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
      Margin = new Thickness(6) };
    // Added last, so it is on top; the empty state beneath it is collapsed whenever items exist.
    area.Children.Add(scroll);

    grid.Children.Add(area);

    Content = grid;

    DragEnter += (_, e) => {
      // Only file-list data is accepted, but the border takes the accent colour for any drag that
      // enters.
      e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
      dash.Stroke = Ui.Solid(Accent());
      e.Handled = true;
    };
    DragOver += (_, e) => { e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; };
    DragLeave += (_, _) => dash.Stroke = Ui.Solid(System.Windows.Media.Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF));
    Drop += (_, e) => {
      // Restores the same faint white stroke the border starts with.
      dash.Stroke = Ui.Solid(System.Windows.Media.Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF));
      // Data without a file list is ignored; paths already on the shelf are skipped by Add, so
      // dropping them again changes nothing.
      if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) ShelfStore.Add(paths);
      e.Handled = true;
    };

    // Every add, remove or clear rebuilds the entire grid instead of patching single tiles.
    ShelfStore.Items.CollectionChanged += (_, _) => Rebuild();
    Rebuild();
  }

  static System.Windows.Media.Color Accent() => Notch.Themes.CurrentAccent;

  /// <summary>
  /// Tiles are recreated each time, so per-tile hover and drag state is discarded.
  /// </summary>
  void Rebuild() {
    wrap.Children.Clear();
    foreach (var item in ShelfStore.Items) wrap.Children.Add(Tile(item));

    var empty = ShelfStore.Items.Count == 0;
    emptyState.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
    // Keep the drop target visible even when there's content scrolled away
    dash.Opacity = empty ? 1.0 : 0.35;
    count.Text = empty ? "" : $"{ShelfStore.Items.Count} " +
      (ShelfStore.Items.Count == 1 ? Loc.T("item", "Objekt") : Loc.T("items", "Objekte"));
    // Hidden with one file: there'd be nothing to drag away from.
    dragAll.Visibility = ShelfStore.Items.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
  }

  /// <summary>
  /// Every handler here closes over item, so a tile stays bound to that entry until the next
  /// Rebuild replaces it.
  /// </summary>
  UIElement Tile(FileItem item) {
    // Fixed tile (width only) so the grid has equal columns; height stays auto.
    var panel = new StackPanel { Width = 84 };
    panel.Children.Add(new System.Windows.Controls.Image {
      Source = item.Icon, Width = 40, Height = 40, Margin = new Thickness(0, 6, 0, 4)
    });
    panel.Children.Add(new TextBlock {
      Text = item.Name, FontSize = 11,
      Foreground = Ui.Fg, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
      TextTrimming = TextTrimming.CharacterEllipsis, MaxHeight = 30,
      Margin = new Thickness(4, 0, 4, 4)
    });

    // Small X badge in the corner. Hidden until the tile is hovered so the grid stays quiet.
    var remove = new Button {
      Content = Ui.Icon("\uE711", 9, null),
      Style = (Style)System.Windows.Application.Current.Resources["GhostButton"],
      Padding = new Thickness(4), HorizontalAlignment = HorizontalAlignment.Right,
      VerticalAlignment = VerticalAlignment.Top, Visibility = Visibility.Hidden,
      ToolTip = Loc.T("Remove from Shelf", "Aus dem Shelf entfernen")
    };
    // Removing raises CollectionChanged, which both saves the shelf and rebuilds this grid.
    remove.Click += (_, _) => ShelfStore.Items.Remove(item);

    var grid = new Grid();
    grid.Children.Add(panel);
    grid.Children.Add(remove);

    // Border as the tile: card backing you can drag from, double-click opens, right-click menu.
    // Transparent background still gets mouse events.
    var card = new Border {
      Child = grid, CornerRadius = new CornerRadius(10),
      Margin = new Thickness(0, 0, 6, 6), Background = Brushes.Transparent,
      ToolTip = item.Path, Cursor = Cursors.Hand
    };
    card.MouseEnter += (_, _) => { card.Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["CardHover"]; remove.Visibility = Visibility.Visible; };
    card.MouseLeave += (_, _) => { card.Background = Brushes.Transparent; remove.Visibility = Visibility.Hidden; };
    // Per-tile drag state: start is the press point, and down stays true from press until release
    // or until a drag begins.
    Point? start = null; bool down = false;
    card.PreviewMouseLeftButtonDown += (_, e) => {
      // The second press of a double-click opens the file and is handled, so it never arms a drag.
      if (e.ClickCount == 2) { FileOps.Open(item.Path); e.Handled = true; return; }
      start = e.GetPosition(this); down = true;
    };
    card.PreviewMouseLeftButtonUp += (_, _) => down = false;
    card.PreviewMouseMove += (_, e) => {
      if (!down || e.LeftButton != MouseButtonState.Pressed) return;
      var p = e.GetPosition(this);
      // Drag begins once horizontal plus vertical travel reaches 6; moving 3 right and 3 down
      // gives 6 and starts it, while 5 right and 0 down does not.
      if (Math.Abs(p.X - start!.Value.X) + Math.Abs(p.Y - start.Value.Y) < 6) return;
      // Cleared first so further moves cannot start another drag until the button is pressed
      // again.
      down = false;
      DragDrop.DoDragDrop(card, new DataObject(DataFormats.FileDrop, new[] { item.Path }),
        DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link);
    };

    var cm = new ContextMenu();
    // Adds one menu entry that runs the given action on click.
    void Item(string header, Action a) {
      var mi = new MenuItem { Header = header };
      mi.Click += (_, _) => a();
      cm.Items.Add(mi);
    }
    Item(Loc.T("Open", "Öffnen"), () => FileOps.Open(item.Path));
    Item(Loc.T("Show in Explorer", "Im Explorer zeigen"), () => FileOps.Reveal(item.Path));
    Item(Loc.T("Copy path", "Pfad kopieren"), () => FileOps.CopyPaths(new[] { item.Path }));
    // Replaces the drop list with just this file; the tab switch is skipped when no NotchManager
    // instance exists.
    Item(Loc.T("Send to Drop actions", "An Ablage-Aktionen senden"), () => {
      DropStore.Set(new[] { item.Path });
      Notch.NotchManager.Instance?.SwitchTab("drop");
    });
    Item(Loc.T("Remove from Shelf", "Aus dem Shelf entfernen"), () => ShelfStore.Items.Remove(item));
    card.ContextMenu = cm;

    return card;
  }
}

/*
 * Shows one borderless, topmost window per monitor, centred at the top of the screen, and draws a
 * black blob in it that grows from a small notch into a panel with tabbed module views. The owner
 * calls Tick every frame with the cursor position in physical pixels. Tick turns cursor nearness
 * into spring targets, opens through NotchManager after a hover, and collapses after the cursor
 * has been away for a while. When a spring moved or the dirty flag is set, Render rebuilds the
 * shared geometry and fades the content in or out. Place needs the window handle, so it first runs
 * on SourceInitialized.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Notchy.Core;
using Notchy.Modules;
using Notchy.UI;
using WF = System.Windows.Forms;

namespace Notchy.Notch;

/// <summary>One topmost, click-through window per monitor. Fixed per-DPI size at the notch; the black blob is animated inside it. When open it also hosts the tab module.</summary>
public class NotchWindow : Window
{
    /// <summary>
    /// Its Bounds are used both to place the window and to test whether the cursor is on this
    /// monitor.
    /// </summary>
    public readonly WF.Screen Screen;
    public nint Hwnd { get; private set; }
    public bool IsOpen { get; private set; }
    /// <summary>
    /// While set, Tick collapses and hides the window and does nothing else. The first Tick after
    /// it is cleared shows the window and places it again.
    /// </summary>
    public bool HiddenForFullscreen;

    /// <summary>
    /// nw/nh are the closed notch size and pw/ph the open panel size, in DIPs. The window leaves 45
    /// DIPs on each side of the panel and 60 below it.
    /// </summary>
    readonly double nw, nh, pw, ph, winW, winH;
    readonly ThemeDef theme;
    readonly Color accent;
    readonly Path basePath, themePath;
    readonly Canvas shapeLayer;
    readonly Border contentHost = new();
    readonly Grid moduleHost = new();
    readonly StackPanel tabBar = new() { Orientation = Orientation.Horizontal };
    readonly Dictionary<string, UserControl> views = [];
    readonly Dictionary<string, Border> tabButtons = [];
    /// <summary>
    /// This effect is shared by the whole shape layer. Its Opacity starts at 0 and Render scales it
    /// with how far the panel is open.
    /// </summary>
    readonly DropShadowEffect shadow = new() { BlurRadius = 26, ShadowDepth = 6, Direction = 270, Color = Colors.Black, Opacity = 0, RenderingBias = RenderingBias.Performance };
    readonly ScaleTransform contentScale = new(0.96, 0.96);

    /// <summary>
    /// open runs from 0 (closed) to 1 (open), drip is the downward drip length, dripX is the drip's
    /// horizontal offset and prox is cursor nearness from 0 to 1. Tick steps all of them.
    /// </summary>
    readonly Spring open = new(0, 190, 21), drip = new(0, 170, 13), dripX = new(0, 140, 18), prox = new(0, 160, 20);
    /// <summary>
    /// Set by Place in physical pixels. Tick uses them with scale to turn the cursor into
    /// window-local DIPs.
    /// </summary>
    int physLeft, physTop;
    double scale = 1;
    /// <summary>
    /// hoverTime counts seconds the cursor rests on the closed notch. leaveTime counts seconds it
    /// spends outside the open panel.
    /// </summary>
    double hoverTime, leaveTime;
    /// <summary>
    /// Set when the panel is opened by keyboard, so it stays open with the cursor outside until the
    /// cursor first enters the panel.
    /// </summary>
    bool sticky;
    /// <summary>
    /// Forces one Render even when no spring moved.
    /// </summary>
    bool dirty = true;
    string? currentTab;

    public NotchWindow(WF.Screen screen)
    {
        Screen = screen;
        AppSettings s = Settings.Current;
        nw = s.NotchWidth; nh = s.NotchHeight; pw = s.PanelWidth; ph = s.PanelHeight;
        winW = pw + 90; winH = ph + 60;
        theme = Themes.Get(s.Theme);
        accent = Themes.AccentColor(s.Accent);

        Title = "Notchy";
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        Topmost = true; ShowInTaskbar = false; ResizeMode = ResizeMode.NoResize; ShowActivated = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Width = winW; Height = winH;
        // Provisional position only. Place moves the window again in physical pixels once the
        // handle exists.
        Left = screen.Bounds.Left; Top = screen.Bounds.Top;
        UseLayoutRounding = true;

        basePath = new Path { Fill = Brushes.Black };
        themePath = new Path { Fill = theme.Fill(accent), Stroke = theme.Border(accent), StrokeThickness = 1, Opacity = 0 };
        shapeLayer = new Canvas { Width = winW, Height = winH };
        shapeLayer.Children.Add(basePath); shapeLayer.Children.Add(themePath);
        shapeLayer.Effect = (theme.Shadow || theme.Glow.HasValue) ? shadow : null;
        // A glow theme turns the drop shadow into a centred halo in the glow colour.
        if (theme.Glow.HasValue) { shadow.Color = theme.Glow.Value; shadow.ShadowDepth = 0; shadow.BlurRadius = 30; }

        BuildContent();

        Grid root = new();
        root.Children.Add(shapeLayer);
        // The Canvas wrapper lets the Canvas.SetLeft set in BuildContent position contentHost.
        root.Children.Add(new Canvas { Children = { contentHost } });
        Content = root;

        // add tool window + click-through (0x80 | 0x20), drop app window (0x40000)
        SourceInitialized += (_, _) => { Hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle; Native.AddExStyle(Hwnd, 0xA0, 0x40000); Place(); };
        // Deferred so that Place reads the new scale for this monitor.
        DpiChanged += (_, _) => Dispatcher.BeginInvoke(Place);
        Deactivated += (_, _) => { if (IsOpen && sticky) Collapse(); };
        PreviewKeyDown += OnKey;
    }

    public void Place()
    {
        if (Hwnd == IntPtr.Zero) return;
        System.Drawing.Rectangle b = Screen.Bounds;
        // Example: a 2560-pixel-wide screen at scale 1.5 with winW 490 gives winPw 735 and
        // physLeft = b.Left + 1825 / 2 = b.Left + 912.
        scale = Native.ScaleForPoint(b.Left + b.Width / 2, b.Top + b.Height / 2);
        int winPw = (int)Math.Round(winW * scale), winPh = (int)Math.Round(winH * scale);
        physLeft = b.Left + (b.Width - winPw) / 2; physTop = b.Top;
        Native.SetWindowPos(Hwnd, Native.HWND_TOPMOST, physLeft, physTop, winPw, winPh, 0x0010);
    }

    public void ReassertTopmost()
    {
        // Skipped while open so an open panel is not reordered.
        if (Hwnd != IntPtr.Zero && !IsOpen)
            Native.SetWindowPos(Hwnd, Native.HWND_TOPMOST, 0, 0, 0, 0, 0x0013);
    }

    void BuildContent()
    {
        contentHost.Width = pw; contentHost.Height = ph;
        Canvas.SetLeft(contentHost, (winW - pw) / 2); Canvas.SetTop(contentHost, 0);
        contentHost.Padding = new Thickness(20, 10, 20, 16);
        // Content stays invisible and takes no input until Render reveals it. The scale origin is
        // the top centre, so the content grows downward from the notch.
        contentHost.Opacity = 0; contentHost.IsHitTestVisible = false;
        contentHost.RenderTransformOrigin = new Point(0.5, 0);
        contentHost.RenderTransform = contentScale;
        TextElement.SetFontFamily(contentHost, new FontFamily("Segoe UI Variable Text, Segoe UI"));
        TextElement.SetForeground(contentHost, Ui.Fg);

        Grid inner = new();
        inner.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        inner.RowDefinitions.Add(new RowDefinition());

        DockPanel top = new() { Margin = new Thickness(0, 0, 0, 10), LastChildFill = false };
        Button gear = new() { Content = Ui.Icon("\uE713", 14), Style = (Style)Application.Current.Resources["GhostButton"], ToolTip = Loc.T("Settings (Ctrl+,)", "Einstellungen (Strg+,)"), Padding = new Thickness(7, 5, 7, 5) };
        gear.Click += (_, _) => { NotchManager.Instance.CloseAll(); App.ShowSettings(); };
        DockPanel.SetDock(gear, Dock.Right);
        top.Children.Add(gear);
        top.Children.Add(tabBar);
        inner.Children.Add(top);

        Grid.SetRow(moduleHost, 1);
        inner.Children.Add(moduleHost);
        contentHost.Child = inner;

        // Tabs are numbered from 1 in ModuleOrder, counting only enabled modules. This is the same
        // mapping OnKey uses for Ctrl+digit.
        int n = 1;
        foreach ((string id, string glyph, string name) in NotchManager.ModuleOrder)
            if (Settings.Current.Modules.Contains(id)) tabBar.Children.Add(TabButton(id, glyph, name, n++));
        string first = Settings.Current.LastTab;
        // Falls back to the first entry of Modules, or to null when none is enabled; ShowTab
        // ignores null. remember is false, so startup writes no settings.
        ShowTab(Settings.Current.Modules.Contains(first) ? first : (Settings.Current.Modules.Count > 0 ? Settings.Current.Modules[0] : null), false);
    }

    Border TabButton(string id, string glyph, string name, int index)
    {
        StackPanel sp = new() { Orientation = Orientation.Horizontal };
        sp.Children.Add(Ui.Icon(glyph, 13));
        // The minimal theme shows icons only.
        if (theme.Id != "minimal")
            sp.Children.Add(new TextBlock { Text = name, FontSize = 12, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = Ui.Fg });
        Border b = new()
        {
            Child = sp, Padding = new Thickness(11, 6, 11, 6),
            CornerRadius = new CornerRadius(theme.Id == "acrylic" ? 14 : 9),
            Margin = new Thickness(0, 0, 4, 0), Cursor = Cursors.Hand, Background = Brushes.Transparent,
            ToolTip = $"{name}  ({HotkeySpec.Display("Ctrl")}+{index})"
        };
        b.MouseLeftButtonUp += (_, _) => ShowTab(id, true);
        // The hover background applies only to inactive tabs. MouseLeave restores the proper look
        // through StyleTab.
        b.MouseEnter += (_, _) => { if (currentTab != id) b.Background = Ui.Solid(Color.FromArgb(20, 255, 255, 255)); };
        b.MouseLeave += (_, _) => StyleTab(id);
        tabButtons[id] = b;
        return b;
    }

    void StyleTab(string id)
    {
        if (!tabButtons.TryGetValue(id, out Border? b)) return;
        bool active = id == currentTab;
        Color a = theme.AccentColor(accent);
        // Border and effect are reset on every call, so a tab that turns inactive loses its
        // underline or glow.
        b.BorderThickness = new Thickness(0);
        b.Effect = null;
        // Inactive tabs are transparent at 70% opacity.
        if (!active) { b.Background = Brushes.Transparent; b.Opacity = 0.7; return; }
        b.Opacity = 1;
        switch (theme.Id)
        {
            case "accent":
                b.Background = Ui.Solid(Color.FromArgb(34, a.R, a.G, a.B));
                b.BorderBrush = Ui.Solid(a);
                b.BorderThickness = new Thickness(0, 0, 0, 2);
                break;
            case "neon":
                b.Background = Ui.Solid(Color.FromArgb(48, 255, 77, 204));
                b.Effect = new DropShadowEffect { Color = Color.FromRgb(255, 77, 204), BlurRadius = 12, ShadowDepth = 0, Opacity = 0.9 };
                break;
            case "acrylic":
                b.Background = new LinearGradientBrush(Color.FromArgb(72, 255, 255, 255), Color.FromArgb(24, 255, 255, 255), 90);
                b.BorderBrush = Ui.Solid(Color.FromArgb(80, 255, 255, 255));
                b.BorderThickness = new Thickness(1);
                break;
            default:
                b.Background = Ui.Solid(Color.FromArgb(42, 255, 255, 255));
                break;
        }
    }

    public void ShowTab(string? id, bool remember)
    {
        if (id is null) return;
        currentTab = id;
        // Each view is created once, on first use, and kept in moduleHost so its state survives
        // tab switches. An unknown id returns before any visibility change.
        if (!views.TryGetValue(id, out UserControl? v))
        {
            v = id switch
            {
                "shelf" => new ShelfView(),
                "drop" => new DropView(),
                "clipboard" => new ClipboardView(),
                "ai" => new AiView(pw - 40),
                _ => null
            };
            if (v is null) return;
            views[id] = v;
            moduleHost.Children.Add(v);
        }
        foreach (KeyValuePair<string, UserControl> kv in views)
            kv.Value.Visibility = kv.Key == id ? Visibility.Visible : Visibility.Collapsed;
        foreach (string k in tabButtons.Keys) StyleTab(k);
        // Settings are saved only when the remembered tab actually changes.
        if (remember && Settings.Current.LastTab != id) { Settings.Current.LastTab = id; Settings.Save(); }
    }

    void OnKey(object? _, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { Collapse(); e.Handled = true; return; }
        // Shortcuts apply only when Control is the sole modifier.
        if (Keyboard.Modifiers != ModifierKeys.Control) return;
        // D1–D9 or NumPad1–9 map to indices 0–8, and any other key maps to -1. For example, Ctrl+3
        // gives 2, the third enabled module in ModuleOrder.
        int n = e.Key is >= Key.D1 and <= Key.D9 ? e.Key - Key.D1 : e.Key is >= Key.NumPad1 and <= Key.NumPad9 ? e.Key - Key.NumPad1 : -1;
        List<string> ordered = NotchManager.ModuleOrder.Where(m => Settings.Current.Modules.Contains(m.Id)).Select(m => m.Id).ToList();
        if (n >= 0 && n < ordered.Count) { ShowTab(ordered[n], true); e.Handled = true; return; }
        if (e.Key == Key.OemComma) { NotchManager.Instance.CloseAll(); App.ShowSettings(); e.Handled = true; return; }
        if (e.Key == Key.F && currentTab == "clipboard" && views["clipboard"] is ClipboardView cv)
        { cv.FocusSearch(); e.Handled = true; }
    }

    public void Open(bool byKeyboard)
    {
        // A second open by keyboard only brings the panel back to the foreground.
        if (IsOpen)
        {
            if (byKeyboard) ActivateNow();
            return;
        }
        IsOpen = true; sticky = byKeyboard; leaveTime = 0; hoverTime = 0;
        open.Target = 1;
        Native.AddExStyle(Hwnd, 0, 0x20);  // no longer click-through while open
        // Brings the window back to the top of the z-order now that it takes clicks.
        Native.SetWindowPos(Hwnd, Native.HWND_TOPMOST, 0, 0, 0, 0, 0x0013);
        if (byKeyboard) ActivateNow();
        if (currentTab == "ai") Providers.RefreshIfStale();
        dirty = true;
    }

    void ActivateNow()
    {
        // The window is created with ShowActivated false, so a keyboard open must push it to the
        // foreground for key presses to reach OnKey.
        Activate();
        Native.SetForegroundWindow(Hwnd);
        Focus();
        if (currentTab == "clipboard" && views.TryGetValue("clipboard", out UserControl? v) && v is ClipboardView cv) cv.FocusSearch();
    }

    public void Collapse()
    {
        if (!IsOpen) return;
        IsOpen = false; sticky = false; hoverTime = 0;
        open.Target = 0;
        // Input is turned off at once rather than waiting for Render.
        contentHost.IsHitTestVisible = false;
        Native.AddExStyle(Hwnd, 0x20, 0);  // back to click-through
        dirty = true;
    }

    /// <summary>Per-frame update. dt seconds.</summary>
    public void Tick(double dt, Native.POINT cur, bool menuOpen)
    {
        if (Hwnd == IntPtr.Zero) return;
        AppSettings s = Settings.Current;

        if (HiddenForFullscreen) { if (IsVisible) { Collapse(); Hide(); } return; }
        // Place runs again after Show so the window sits at this monitor's notch.
        if (!IsVisible) { Show(); Place(); }

        bool inThisScreen = Screen.Bounds.Contains(cur.X, cur.Y);
        // The cursor in window-local DIPs. The notch is centred at winW / 2.
        double lx = (cur.X - physLeft) / scale, ly = (cur.Y - physTop) / scale;
        double notchLocalX = winW / 2;

        if (!IsOpen)
        {
            // px and py are the cursor's distance outside the notch rectangle; both are 0 inside
            // it.
            double px = Math.Max(0, Math.Abs(lx - notchLocalX) - nw / 2);
            double py = Math.Max(0, ly - nh);
            double dist = inThisScreen ? Math.Sqrt(px * px + py * py) : 1e9;
            // Nearness falls off linearly over 140 DIPs and is then smoothstepped. For example, 35
            // DIPs away gives 0.75 and then 0.84375. A cursor on another monitor gets a distance
            // of 1e9 and so a nearness of 0.
            double p = Math.Max(0, Math.Min(1, 1 - dist / 140));
            p = p * p * (3 - 2 * p);
            prox.Target = p;
            drip.Target = s.LiquidDrop ? p * 22 : 0;
            // The drip follows the cursor sideways, clamped to half the notch width and damped to
            // 70%.
            dripX.Target = p > 0 ? Math.Max(-nw / 2, Math.Min(nw / 2, lx - notchLocalX)) * 0.7 : 0;

            if (inThisScreen && dist <= 0.5)
            {
                hoverTime += dt;
                bool pressed = Native.LeftButtonDown;
                // With the mouse button held, the delay is 60 ms instead of HoverDelayMs.
                if (s.OpenOnHover && hoverTime * 1000 >= (pressed ? 60 : s.HoverDelayMs))
                    NotchManager.Instance.Open(this, false, pressed);
            }
            else hoverTime = 0;
        }
        else
        {
            prox.Target = 0; drip.Target = 0; dripX.Target = 0;
            // The keep-open area is the panel plus 12 DIPs on each side and 16 below.
            bool inner = inThisScreen && Math.Abs(lx - notchLocalX) <= pw / 2 + 12 && ly <= ph + 16;
            // Entering the panel clears sticky, so from then on a keyboard-opened panel closes
            // like a hovered one.
            if (inner) { leaveTime = 0; sticky = false; }
            else leaveTime += dt;
            // Collapses after 0.45 s outside the panel, unless the panel is sticky or a menu is
            // open.
            if (!sticky && leaveTime > 0.45 && !menuOpen) Collapse();
        }

        // The non-short-circuit | makes every spring step each frame. With || the later springs
        // would stop stepping once an earlier one reported a change.
        bool changed = open.Step(dt) | drip.Step(dt) | dripX.Step(dt) | prox.Step(dt);
        if (!changed && !dirty) return;
        dirty = false;
        Render();
    }

    void Render()
    {
        double o = Math.Max(0, open.Value);
        // The open spring can overshoot 1. Size may bounce up to 3.5% past the panel, while radii
        // and drip are capped at 1.
        double bounce = Math.Min(o, 1.035);
        double p = prox.Value;
        AppSettings s = Settings.Current;
        // The closed notch swells with nearness, by up to 16 DIPs in width and 3 in height.
        double closedW = nw + (s.LiquidDrop ? p * 16 : 0);
        double closedH = nh + (s.LiquidDrop ? p * 3 : 0);
        Geometry g = LiquidPath.Build(new LiquidShape
        {
            Width = closedW + (pw - closedW) * bounce,
            Height = closedH + (ph - closedH) * bounce,
            TopRadius = 6 + (theme.OpenTopRadius - 6) * Math.Min(1, o),
            BottomRadius = 12 + (theme.OpenBottomRadius - 12) * Math.Min(1, o),
            Drip = drip.Value * (1 - Math.Min(1, o)),
            DripX = dripX.Value
        }, winW);
        basePath.Data = g; themePath.Data = g;
        double oc = Math.Max(0, Math.Min(1, o));
        // The classic theme never shows themePath. Translucent themes fade the black base out as
        // the panel opens.
        themePath.Opacity = theme.Id == "classic" ? 0 : oc;
        basePath.Opacity = theme.Translucent ? 1 - oc : 1;
        shadow.Opacity = (theme.Glow.HasValue ? 0.85 : 0.5) * oc;

        // Content fades in while o goes from 0.5 to 0.9; for example, o = 0.7 gives 0.5.
        double reveal = Math.Max(0, Math.Min(1, (o - 0.5) / 0.4));
        // While closing, opacity can only fall, so a spring bounce does not flash the content back
        // in.
        contentHost.Opacity = IsOpen ? reveal : Math.Min(contentHost.Opacity, reveal);
        contentScale.ScaleX = contentScale.ScaleY = 0.95 + 0.05 * Math.Min(1, o);
        contentHost.IsHitTestVisible = IsOpen && o > 0.8;
        contentHost.Visibility = o < 0.05 ? Visibility.Hidden : Visibility.Visible;
        if (o > 0.05)
        {
            // The geometry is in window coordinates, so the clip is shifted left by the panel's
            // offset (45 DIPs). It is a clone because g is also the Data of both paths.
            Geometry clip = g.Clone();
            clip.Transform = new TranslateTransform(-(winW - pw) / 2, 0);
            contentHost.Clip = clip;
        }
    }
}

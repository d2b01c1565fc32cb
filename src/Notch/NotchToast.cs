/*
 * Shows one borderless, always-on-top card at the top centre of the primary screen with an icon, a
 * title, an optional body, an optional progress line and action buttons. The static Show builds
 * the window only when none is open and slides it down by animating the shared TranslateTransform
 * to 0. Later calls only rewrite the text, the buttons and the timer. A DispatcherTimer calls
 * Dismiss after the given seconds, and hovering pauses it. Dismiss slides the card up and closes
 * the window once that animation ends.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Notchy.UI;

namespace Notchy.Notch;

/// Floating "Dynamic Island" notification.
public class NotchToast : Window
{
    /// <summary>
    /// Holds the visible toast. It is null when none is open, and also while a dismissed one is
    /// still sliding out.
    /// </summary>
    private static NotchToast? current;
    private readonly TextBlock title, body, progress;
    private readonly StackPanel buttons;
    private readonly System.Windows.Threading.DispatcherTimer autoClose = new();
    /// <summary>
    /// Starts 140 units up, so the card sits out of view until the first Animate(0) brings it down.
    /// </summary>
    private readonly TranslateTransform slide = new(0, -140);

    private NotchToast()
    {
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        // ShowActivated = false keeps the toast from taking focus away from the window the user is
        // working in.
        Topmost = true; ShowInTaskbar = false; ResizeMode = ResizeMode.NoResize; ShowActivated = false;
        // Only the height follows the content. The fixed width is what the centring below depends
        // on.
        SizeToContent = SizeToContent.Height; Width = 420;

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var icon = new Image { Width = 36, Height = 36, Margin = new Thickness(0, 2, 12, 0), VerticalAlignment = VerticalAlignment.Top };
        try { icon.Source = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri("pack://application:,,,/Assets/notchy.png")); } catch { }
        grid.Children.Add(icon);

        var text = new StackPanel();
        title = Ui.Text("", 13, null, FontWeights.SemiBold);
        body = Ui.Text("", 12, Ui.Dim, null, true);
        progress = Ui.Text("", 11, Ui.Dim);
        progress.Visibility = Visibility.Collapsed;
        progress.Margin = new Thickness(0, 6, 0, 0);
        text.Children.Add(title); text.Children.Add(body); text.Children.Add(progress);
        buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0) };
        text.Children.Add(buttons);
        Grid.SetColumn(text, 1); grid.Children.Add(text);

        var card = new Border
        {
            Background = Brushes.Black,
            CornerRadius = new CornerRadius(0, 0, 22, 22),
            Padding = new Thickness(18, 14, 16, 14),
            Child = grid,
            BorderBrush = Ui.Solid(Color.FromArgb(48, 255, 255, 255)),
            BorderThickness = new Thickness(1, 0, 1, 1),
            RenderTransform = slide,
        };
        Content = card;
        // Centered horizontally at top (Dynamic Island style)
        Left = (SystemParameters.PrimaryScreenWidth - Width) / 2;
        Top = 0;

        autoClose.Tick += (_, _) => Dismiss();
        MouseEnter += (_, _) => autoClose.Stop();
        // The timer restarts only if a positive interval has been set and there are no buttons. A
        // toast with actions therefore stays open after being hovered until something dismisses
        // it.
        MouseLeave += (_, _) => { if (autoClose.Interval.TotalSeconds > 0 && buttons.Children.Count == 0) autoClose.Start(); };
    }

    /// Creates or updates the singleton toast. Actions are (label, action, isPrimary).
    public static NotchToast Show(string titleText, string? bodyText, int seconds = 8,
        params (string label, Action? action, bool primary)[] actions)
    {
        // Only one toast exists at a time. A new window is built and slid in only when none is
        // open. Later calls reuse the open card without sliding it again. Dismiss and Closed clear
        // the field so the next call builds a fresh window, even while the old one slides out.
        if (current == null) { current = new NotchToast(); current.Closed += (s, _) => { if (ReferenceEquals(current, s)) current = null; }; current.Show(); current.Animate(0); }
        var n = current;
        n.title.Text = titleText;
        n.body.Text = bodyText ?? "";
        n.body.Visibility = string.IsNullOrEmpty(bodyText) ? Visibility.Collapsed : Visibility.Visible;
        n.progress.Visibility = Visibility.Collapsed;
        n.buttons.Children.Clear();
        foreach (var a in actions)
        {
            // The lambda only runs the caller's action. Any closing of the toast is left to that
            // action.
            var btn = Ui.Button(a.label, null, () => a.action?.Invoke(), null, !a.primary);
            btn.Margin = new Thickness(6, 0, 0, 0); n.buttons.Children.Add(btn);
        }
        n.buttons.Visibility = actions.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Stopping first means each update restarts the countdown in full. With seconds of zero or
        // less, the timer stays stopped.
        n.autoClose.Stop();
        if (seconds > 0) { n.autoClose.Interval = TimeSpan.FromSeconds(seconds); n.autoClose.Start(); }
        return n;
    }

    /// <summary>
    /// Show hides this line on every call, so progress text must be set after Show. Null or empty
    /// text hides it.
    /// </summary>
    public void SetProgress(string? text)
    {
        progress.Text = text;
        progress.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Animate(double to, Action? done = null)
    {
        // For entry (to 0) the animation eases out with a slight overshoot. For exit it eases in.
        var animation = new DoubleAnimation(to, TimeSpan.FromMilliseconds(320))
        { EasingFunction = new BackEase { EasingMode = to == 0 ? EasingMode.EaseOut : EasingMode.EaseIn, Amplitude = 0.3 } };
        if (done != null) animation.Completed += (_, _) => done();
        slide.BeginAnimation(TranslateTransform.YProperty, animation);
    }

    public void Dismiss()
    {
        autoClose.Stop();
        // Clearing the field here lets Show build a new window while this one slides away. The
        // ReferenceEquals check in Closed stops this window's later close from clearing that new
        // one.
        if (current == this) current = null;
        Animate(-160, () => { try { Close(); } catch { } });
    }

    /// <summary>
    /// Does nothing when no toast is open.
    /// </summary>
    public static void DismissCurrent() => current?.Dismiss();
}

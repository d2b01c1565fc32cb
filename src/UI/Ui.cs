/*
 * Builds common WPF elements in code with the app's shared look, reading fonts, brushes and styles
 * from the Application resources by key. Text and icons default to the Fg brush. Buttons place an
 * optional glyph and label side by side, and cards wrap content in the Card background with
 * rounded corners.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Notchy.UI;

/// <summary>Small helpers for building UI in code.</summary>
public static class Ui
{
    /// <summary>
    /// These look up the resource on every access, so elements created after a resource is replaced
    /// get the new value; elements already built keep the old one.
    /// </summary>
    public static FontFamily IconFont => (FontFamily)Application.Current.Resources["IconFont"];
    public static Brush Fg => (Brush)Application.Current.Resources["Fg"];
    public static Brush Dim => (Brush)Application.Current.Resources["FgDim"];

    /// <summary>
    /// Non-wrapping text is cut off with an ellipsis, while wrapping text is never trimmed.
    /// </summary>
    public static TextBlock Text(string s, double size = 12, Brush? fg = null, FontWeight? weight = null, bool wrap = false) => new()
    {
        Text = s,
        FontSize = size,
        Foreground = fg ?? Fg,
        FontWeight = weight ?? FontWeights.Normal,
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        VerticalAlignment = VerticalAlignment.Center
    };

    public static TextBlock Icon(string glyph, double size = 14, Brush? fg = null) => new()
    {
        Text = glyph,
        FontFamily = IconFont,
        FontSize = size,
        Foreground = fg ?? Fg,
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center
    };

    /// <summary>
    /// small gives smaller text and padding; whiteIcon draws the glyph in pure white.
    /// </summary>
    public static Button Button(string label, string? glyph, Action? onClick = null, string? tooltip = null, bool ghost = false,
        bool small = false, bool whiteIcon = false)
    {
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // Glyph size follows small, 11 against 13, and the label gets a 6 px gap only when a glyph
        // comes before it.
        if (glyph is not null) panel.Children.Add(Icon(glyph, small ? 11 : 13, whiteIcon ? Brushes.White : null));
        if (!string.IsNullOrEmpty(label))
            panel.Children.Add(new TextBlock
            {
                Text = label,
                Margin = new Thickness(glyph is not null ? 6 : 0, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
        // Ghost picks the GhostButton style, otherwise FlatButton; the right and bottom margins
        // space buttons placed next to each other.
        var b = new Button
        {
            Content = panel,
            Style = (Style)Application.Current.Resources[ghost ? "GhostButton" : "FlatButton"],
            ToolTip = tooltip,
            Margin = new Thickness(0, 0, 6, 6)
        };
        if (small) { b.FontSize = 11; b.Padding = new Thickness(8, 3, 8, 3); }
        // A null onClick leaves a clickable button that does nothing.
        b.Click += (_, __) => onClick?.Invoke();
        return b;
    }

    /// <summary>A rounded surface card.</summary>
    public static Border Card(UIElement child, Thickness? pad = null) => new()
    {
        Background = (Brush)Application.Current.Resources["Card"],
        CornerRadius = new CornerRadius(12),
        Padding = pad ?? new Thickness(12),
        Child = child
    };

    public static Brush Solid(System.Windows.Media.Color c)
    {
        var b = new SolidColorBrush(c);
        // A frozen brush is read-only and can be shared across threads without change tracking.
        b.Freeze();
        return b;
    }
}

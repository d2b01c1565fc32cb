/*
 * Describes one visual theme for the notch blob: flags and radii that NotchWindow reads directly,
 * plus methods that choose brushes and the tab accent colour by matching Id. Fill and Border style
 * the blob, AccentColor styles the active tab, and Glow and Shadow decide the shape's drop-shadow
 * effect.
 */
using System.Windows.Media;
using Notchy.Core;

namespace Notchy.Notch;

public class ThemeDef
{
    /// <summary>
    /// Id drives every switch below. An unknown Id gets a black fill, no border and a white accent.
    /// </summary>
    public string Id = "", NameEn = "", NameDe = "";
    public string Name => Loc.T(NameEn, NameDe);
    public bool Translucent;
    public double OpenBottomRadius = 26, OpenTopRadius = 10;
    public Color? Glow;
    public bool Shadow = true;
    public bool Underline;

    public Brush Fill(Color accent) => Id switch
    {
        "glass" => new LinearGradientBrush(new GradientStopCollection { new(Color.FromArgb(200, 38, 40, 48), 0), new(Color.FromArgb(184, 18, 19, 24), 1) }, 90),
        "acrylic" => new LinearGradientBrush(new GradientStopCollection { new(Color.FromArgb(166, 58, 63, 78), 0), new(Color.FromArgb(153, 29, 32, 42), 0.55), new(Color.FromArgb(176, 20, 21, 28), 1) },
            new System.Windows.Point(0, 0), new System.Windows.Point(1, 1)),
        "accent" => new LinearGradientBrush(new GradientStopCollection
        {
            new(Color.FromArgb(255, (byte)(accent.R * 0.28), (byte)(accent.G * 0.28), (byte)(accent.B * 0.28)), 0),
            new(Color.FromRgb(11, 11, 14), 0.6)
        }, 90),
        "minimal" => new SolidColorBrush(Color.FromRgb(20, 20, 22)),
        "neon" => new LinearGradientBrush(new GradientStopCollection { new(Color.FromRgb(26, 6, 34), 0), new(Color.FromRgb(5, 2, 10), 1) }, 90),
        _ => Brushes.Black
    };

    /// <summary>
    /// Null leaves the blob unstroked.
    /// </summary>
    public Brush? Border(Color accent) => Id switch
    {
        "glass" => new SolidColorBrush(Color.FromArgb(64, 255, 255, 255)),
        "acrylic" => new LinearGradientBrush(Color.FromArgb(112, 255, 255, 255), Color.FromArgb(24, 255, 255, 255), 90),
        "neon" => new SolidColorBrush(Color.FromArgb(192, 224, 76, 255)),
        "accent" => new SolidColorBrush(Color.FromArgb(96, accent.R, accent.G, accent.B)),
        _ => null
    };

    /// <summary>
    /// Only the accent theme passes the user's accent through.
    /// </summary>
    public Color AccentColor(Color accent) => Id switch
    {
        "accent" => accent,
        "minimal" => Color.FromRgb(192, 192, 192),
        "neon" => Color.FromRgb(255, 77, 204),
        _ => Colors.White
    };
}

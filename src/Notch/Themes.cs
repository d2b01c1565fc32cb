/*
 * Holds the built-in notch themes and accent colours and resolves the ids stored in settings to
 * them. A lookup with an unknown id falls back to the first entry of the list, and CurrentAccent
 * joins the current theme to the chosen accent colour.
 */
using System.Windows.Media;

namespace Notchy.Notch;

public static class Themes
{
    public static readonly List<ThemeDef> All = new()
    {
        new() { Id = "classic", NameEn = "Classic Black", NameDe = "Klassisch Schwarz", OpenBottomRadius = 26 },
        new() { Id = "glass", NameEn = "Glass (translucent)", NameDe = "Glas (transluzent)", Translucent = true, OpenBottomRadius = 30 },
        new() { Id = "acrylic", NameEn = "Acrylic / Mica Glass", NameDe = "Acryl- / Mica-Glas", Translucent = true, OpenBottomRadius = 32 },
        new() { Id = "accent", NameEn = "Dark with Accent", NameDe = "Dunkel mit Akzent", OpenBottomRadius = 22, Underline = true },
        new() { Id = "minimal", NameEn = "Minimal", NameDe = "Minimal", OpenBottomRadius = 14, OpenTopRadius = 6, Shadow = false },
        new() { Id = "neon", NameEn = "Neon Glow", NameDe = "Neon-Glow", OpenBottomRadius = 24, Glow = Color.FromRgb(191, 77, 255) }
    };

    /// <summary>
    /// Any id that matches no theme, null included, yields All[0], the classic theme.
    /// </summary>
    public static ThemeDef Get(string id) => All.Find(t => t.Id == id) ?? All[0];

    public static readonly (string Id, string NameEn, string NameDe, Color C)[] Accents =
    {
        ("blue", "Blue", "Blau", Color.FromRgb(64, 140, 255)),
        ("purple", "Purple", "Lila", Color.FromRgb(158, 102, 255)),
        ("pink", "Pink", "Pink", Color.FromRgb(255, 89, 166)),
        ("orange", "Orange", "Orange", Color.FromRgb(255, 148, 51)),
        ("green", "Green", "Grün", Color.FromRgb(77, 217, 115)),
        ("teal", "Teal", "Türkis", Color.FromRgb(51, 204, 217))
    };

    public static Color AccentColor(string id)
    {
        // Linear search by id; an unknown id yields the first accent, blue.
        foreach (var a in Accents) if (a.Id == id) return a.C;
        return Accents[0].C;
    }

    /// <summary>
    /// Resolves the accent chosen in settings to a colour and passes it to the current theme's
    /// AccentColor method, whose result AiView uses for its meter bars.
    /// </summary>
    public static Color CurrentAccent => Get(Core.Settings.Current.Theme).AccentColor(AccentColor(Core.Settings.Current.Accent));
}

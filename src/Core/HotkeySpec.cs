namespace Notchy.Core;

/// <summary>A hotkey written as text, such as "Ctrl+Alt+N".</summary>
public static class HotkeySpec
{
    // Win32 MOD_* flags
    public const uint Alt = 0x1, Control = 0x2, Shift = 0x4, Win = 0x8;

    static uint Modifier(string part) => part.ToLowerInvariant() switch
    {
        "ctrl" or "control" or "strg" => Control,
        "alt" => Alt,
        "shift" or "umschalt" => Shift,
        "win" or "windows" => Win,
        _ => 0
    };

    static readonly Dictionary<string, uint> Named = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Space"] = 0x20, ["Leertaste"] = 0x20, ["Enter"] = 0x0D, ["Tab"] = 0x09, ["Esc"] = 0x1B, ["Escape"] = 0x1B,
        ["Backspace"] = 0x08, ["Insert"] = 0x2D, ["Delete"] = 0x2E, ["Home"] = 0x24, ["End"] = 0x23,
        ["PageUp"] = 0x21, ["PageDown"] = 0x22, ["Left"] = 0x25, ["Up"] = 0x26, ["Right"] = 0x27, ["Down"] = 0x28,
        ["PrintScreen"] = 0x2C, ["Pause"] = 0x13, [","] = 0xBC, ["."] = 0xBE, ["-"] = 0xBD,
    };

    /// <summary>
    /// Reads modifiers and exactly one key: a letter, a digit, F1–F24 or a named key. False for
    /// anything else.
    /// </summary>
    public static bool TryParse(string? spec, out uint modifiers, out uint vk)
    {
        modifiers = 0; vk = 0;
        if (string.IsNullOrWhiteSpace(spec)) return false;
        foreach (var raw in Parts(spec))
        {
            var p = raw.Trim();
            if (Modifier(p) is var m and > 0) { modifiers |= m; continue; }
            if (vk != 0) return false;
            if (p.Length == 1 && char.IsAsciiLetterOrDigit(p[0])) vk = char.ToUpperInvariant(p[0]);
            else if (p.Length > 1 && (p[0] is 'F' or 'f') && int.TryParse(p[1..], out var f) && f is >= 1 and <= 24) vk = (uint)(0x6F + f);
            else if (Named.TryGetValue(p, out var n)) vk = n;
            else return false;
        }
        return vk != 0;
    }

    /// <summary>The spec as the user reads it, modifier names in the UI language.</summary>
    public static string Display(string spec) => string.Join("+", Parts(spec).Select(raw =>
    {
        var p = raw.Trim();
        return Modifier(p) switch
        {
            Control => Loc.T("Ctrl", "Strg"),
            Alt => "Alt",
            Shift => Loc.T("Shift", "Umschalt"),
            Win => "Win",
            _ => p.Length == 1 ? p.ToUpperInvariant() : p
        };
    }));

    static string[] Parts(string spec) => spec.Split('+');
}

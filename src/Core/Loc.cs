using System.Globalization;

namespace Notchy.Core;

/// <summary>English or German UI text.</summary>
public static class Loc
{
    public static bool German { get; private set; }

    /// <summary>"auto" follows the Windows UI language, "de" is German, anything else English.</summary>
    public static void Init(string language) =>
        German = language == "de" || (language == "auto" && CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de");

    public static string T(string english, string german) => German ? german : english;
}

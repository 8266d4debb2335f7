using System.Globalization;

namespace Telranex.Core.Localization;

/// <summary>The languages the program's own text is shown in.</summary>
public enum InterfaceLanguage { English, Italian }

/// <summary>
/// Picks the English or Italian wording of the program's text by the interface language,
/// which the program sets from the <c>interface_language</c> setting.
/// </summary>
public static class Localized
{
    public static InterfaceLanguage Current { get; set; } = InterfaceLanguage.English;

    /// <summary>The interface language's code, as the services it is passed to expect it.</summary>
    public static string Code => Current == InterfaceLanguage.Italian ? "it" : "en";

    /// <summary>Dates and numbers are written the way the interface language writes them.</summary>
    public static CultureInfo Culture => CultureInfo.GetCultureInfo(Current == InterfaceLanguage.Italian ? "it-IT" : "en-GB");

    public static string T(string english, string italian) => Current == InterfaceLanguage.Italian ? italian : english;

    public static string Loc(this string english, string italian) => T(english, italian);
}

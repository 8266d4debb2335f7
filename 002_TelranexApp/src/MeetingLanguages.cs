namespace Telranex.App;

/// <summary>The languages a meeting can be held in, each under its own name.</summary>
internal static class MeetingLanguages
{
    /// <summary>ISO 639-1 code → the language's name.</summary>
    internal static IReadOnlyDictionary<string, string> Names { get; } = new Dictionary<string, string>
    {
        ["it"] = "Italiano", ["en"] = "English", ["de"] = "Deutsch", ["es"] = "Español", ["fr"] = "Français",
        ["pt"] = "Português", ["nl"] = "Nederlands", ["pl"] = "Polski", ["ro"] = "Română", ["sv"] = "Svenska",
        ["da"] = "Dansk", ["fi"] = "Suomi", ["cs"] = "Čeština", ["el"] = "Ελληνικά", ["ru"] = "Русский",
        ["uk"] = "Українська", ["tr"] = "Türkçe", ["ar"] = "العربية", ["zh"] = "中文", ["ja"] = "日本語", ["ko"] = "한국어",
    };

    /// <summary>The languages listed first in a menu.</summary>
    internal static IReadOnlyList<string> Pinned { get; } = ["it", "en"];

    /// <summary>The pinned languages, then the rest by name.</summary>
    internal static IReadOnlyList<string> Menu { get; } =
        [.. Pinned, .. Names.Keys.Except(Pinned).OrderBy(code => Names[code], StringComparer.InvariantCulture)];

    /// <summary>
    /// The languages the recogniser listens for under a language setting: none when it detects
    /// the language, English alone for English, else that language and English.
    /// </summary>
    internal static IReadOnlyList<string> Expected(string? code)
    {
        var key = code?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(key) || !Names.ContainsKey(key)) return [];
        return key == "en" ? ["en"] : [key, "en"];
    }
}

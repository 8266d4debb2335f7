using System.Globalization;
using System.Text.RegularExpressions;
using Telranex.Core.Localization;

namespace Telranex.Core.Processing;

/// <summary>
/// The labels transcript segments carry for their speakers: "me" for the microphone, "them"
/// for the system audio, "them N" once the voices of the call were told apart, a bare number
/// for the voices of an imported file, "unknown" for lines taken from a speaker, and single
/// capitals from older transcripts. Any other label is a person's name.
/// </summary>
public static partial class SpeakerLabels
{
    /// <summary>
    /// A side and a voice as one label: "them" and "2" give "them 2"; an empty voice leaves the
    /// side alone, and an empty side (an imported file) leaves the bare voice number.
    /// </summary>
    public static string Raw(string side, string voice = "") =>
        voice.Length == 0 ? side : side.Length == 0 ? voice : side + " " + voice;

    /// <summary>The label of a side's voice by its place, counted from 0: ("them", 0) gives "them 1".</summary>
    public static string Numbered(string side, int index) =>
        Raw(side, (index + 1).ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Turns the recogniser's raw labels into the transcript's: each side's voices are numbered
    /// in the order they first speak, "me" stays one speaker, and a segment with no label keeps none.
    /// </summary>
    public static IReadOnlyList<TranscriptSegment> Assign(IReadOnlyList<TranscriptSegment> segments)
    {
        var numbers = new Dictionary<string, string>(StringComparer.Ordinal);
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        return segments.Select(segment => segment with { Speaker = Cook(segment.Speaker) }).ToArray();

        string? Cook(string? raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            var match = RawVoice().Match(raw);
            if (!match.Success) return raw;
            var side = match.Groups[1].Value;
            if (side == "me") return "me";
            if (numbers.TryGetValue(raw, out var known)) return known;
            var index = counts.GetValueOrDefault(side);
            counts[side] = index + 1;
            return numbers[raw] = Numbered(side, index);
        }
    }

    /// <summary>What a label reads as where no name was given to it.</summary>
    public static string Display(string label) => Display(label, null, false);

    /// <summary>
    /// A given name wins; otherwise the label in words. "them" reads as unassigned in a call
    /// whose other voices were told apart.
    /// </summary>
    public static string Display(string label, string? name, bool unassigned)
    {
        if (!string.IsNullOrWhiteSpace(name)) return name;
        return Forms(label, unassigned) is { } forms ? Localized.T(forms.English, forms.Italian) : label;
    }

    /// <summary>A label that is a person's name rather than one the program gave.</summary>
    public static bool IsProperName(string? label) =>
        !string.IsNullOrWhiteSpace(label) && Forms(label, false) is null;

    /// <summary>
    /// The label that is the user: "me" where the microphone was heard, else a label named with
    /// the user's own name; null when there is neither.
    /// </summary>
    public static string? OwnLabel(IEnumerable<TranscriptSegment> segments, IReadOnlyDictionary<string, string> names, string ownName)
    {
        var labels = segments.Select(segment => segment.Speaker).OfType<string>().Distinct(StringComparer.Ordinal).ToArray();
        if (labels.Contains("me")) return "me";
        if (string.IsNullOrWhiteSpace(ownName)) return null;
        return labels.FirstOrDefault(label =>
            names.TryGetValue(label, out var name) && string.Equals(name.Trim(), ownName.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A call whose other voices were told apart but that still has lines under the shared
    /// "them" label, with no name given to it: those lines belong to nobody yet.
    /// </summary>
    public static bool HasUnassignedCallTurns(IEnumerable<string?> labels, bool themNamed)
    {
        var present = labels.OfType<string>().ToHashSet(StringComparer.Ordinal);
        return !themNamed && present.Contains("them") && present.Any(label => label.StartsWith("them ", StringComparison.Ordinal));
    }

    /// <summary>
    /// The places in a summary where a speaker is named by a label's words ("Speaker 2" or
    /// "Persona 2") that now has a name, with that name; longer references win over those they hold.
    /// </summary>
    public static IEnumerable<(int Start, int Length, string Replacement)> SummaryReferenceReplacements(
        string text, IReadOnlyDictionary<string, string> names)
    {
        var references = new List<(string Reference, string Name)>();
        foreach (var (label, name) in names)
        {
            if (string.IsNullOrWhiteSpace(name)) continue;
            foreach (var unassigned in new[] { false, true })
                if (Forms(label, unassigned) is { } forms)
                    foreach (var reference in new[] { forms.English, forms.Italian })
                        if (reference != name) references.Add((reference, name));
        }
        if (references.Count == 0) return [];
        var byReference = references.GroupBy(pair => pair.Reference, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First().Name, StringComparer.Ordinal);
        var pattern = new Regex(@"(?<![\p{L}\p{N}])(?:" + string.Join('|', byReference.Keys.OrderByDescending(key => key.Length)
            .Select(Regex.Escape)) + @")(?![\p{L}\p{N}])", RegexOptions.CultureInvariant);
        return pattern.Matches(text).Select(match => (match.Index, match.Length, byReference[match.Value])).ToArray();
    }

    /// <summary>The summary with every label reference that has a name replaced by the name.</summary>
    public static string? ResolveSummaryReferences(string? text, IReadOnlyDictionary<string, string> names)
    {
        if (text is null) return null;
        var resolved = new System.Text.StringBuilder();
        var position = 0;
        foreach (var (start, length, replacement) in SummaryReferenceReplacements(text, names))
        {
            resolved.Append(text, position, start - position).Append(replacement);
            position = start + length;
        }
        return resolved.Append(text, position, text.Length - position).ToString();
    }

    /// <summary>The speaker rule the summary prompts end with, in the interface language.</summary>
    public static string SummaryInstruction() => SummaryInstruction(Localized.Current);

    public static string SummaryInstruction(InterfaceLanguage language) => language == InterfaceLanguage.Italian
        ? "Alcuni partecipanti compaiono con un'etichetta invece che con un nome, come \"Persona 2\" o \"Persona A\": riporta l'etichetta esattamente com'è scritta e non sostituirla con un nome dedotto."
        : "Some speakers appear under a label instead of a name, such as \"Speaker 2\" or \"Speaker A\": write the label exactly as it is written and never replace it with a guessed name.";

    /// <summary>The English and Italian words for a label the program gave; null for a name.</summary>
    private static (string English, string Italian)? Forms(string label, bool unassigned)
    {
        if (label == "me") return ("Me", "Io");
        if (label == "them") return unassigned ? ("Unassigned", "Non assegnato") : ("Other side", "Altra parte");
        if (label == "unknown") return ("Unknown speaker", "Partecipante sconosciuto");
        var voice = label.StartsWith("them ", StringComparison.Ordinal) ? label[5..] : label;
        return voice.Length > 0 && (voice.All(char.IsAsciiDigit) || (label == voice && voice.All(char.IsAsciiLetterUpper)))
            ? ("Speaker " + voice, "Persona " + voice)
            : null;
    }

    /// <summary>A raw label: a side ("me", "them" or none) followed by a voice number.</summary>
    [GeneratedRegex(@"^(?:(me|them) )?[0-9]+$", RegexOptions.CultureInvariant)]
    private static partial Regex RawVoice();
}

using System.Text;
using System.Text.RegularExpressions;

namespace Telranex.Core.Processing;

// The transcript evidence a model needs to resolve diarization noise. A listener rarely says their
// own name, while everyone else addresses them by it through opening vocatives, greetings and
// requests. Without this the naming model has no anchors for who is who.
//
// One shared value so the prompt, its token budget and the accuracy harness cannot drift apart.
public static partial class SpeakerEvidence
{
    public const int ContextLines = 1;
    public const int MaximumCharacters = 16000;

    // A capitalised word following a lowercase letter or a clause break, which is where a proper
    // noun or an address shows up mid-sentence.
    [GeneratedRegex(@"[\p{Ll},;:]\s+\p{Lu}[\p{Ll}'’]+")]
    private static partial Regex MidSentenceCapital();

    // A capitalised word followed by a comma at the start of the text or after a sentence break.
    [GeneratedRegex(@"(?:^|[.!?…]\s+)(?<word>\p{Lu}[\p{Ll}'’]+),")]
    private static partial Regex OpeningVocative();

    // Greetings and discourse markers an opening vocative also matches. Left in as evidence they
    // would look like addresses to a name nobody in the recording has.
    private static readonly HashSet<string> CommonOpenings = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "Allora", "Ok", "Okay", "Sì", "Si", "No", "Ecco", "Quindi", "Comunque", "Bene", "Perfetto",
        "Grazie", "Ciao", "Dunque", "Però", "Infatti", "Cioè", "Esatto", "Certo", "Va", "Ah", "Eh",
        "Oh", "Beh", "Boh", "Senti", "Guarda", "Scusa", "Scusate", "Buongiorno", "Buonasera",
        "Prego", "Insomma", "Praticamente", "Sinceramente", "Poi", "Ora", "Adesso", "Intanto",
        "Anyway", "So", "Well", "Yes", "Yeah", "Right", "Sure", "Thanks", "Hi", "Hello", "Now",
        "Then", "Also", "Actually", "Basically", "Look", "Listen", "Sorry", "Please", "Great",
        "Perfect", "Exactly",
    };

    /// <summary>
    /// Flags a line by the phrase alone, even when no capitalised name follows it.
    /// </summary>
    [GeneratedRegex(@"\b(mi chiamo|il mio nome è|my name is|i'm called)\b", RegexOptions.IgnoreCase)]
    private static partial Regex Introduction();

    // Either an explicit introduction followed by a capitalised first name, or "sono" / "I am"
    // followed by a capitalised first and last name. The pair form needs the second name, because
    // "sono" followed by a single capitalised word is not otherwise an introduction.
    [GeneratedRegex(@"\b(?:(?i:mi chiamo|il mio nome è|my name is|i['’]m called)\s+(?<first>\p{Lu}\p{Ll}+)\b|(?i:sono|i am|i['’]m)\s+(?<first>\p{Lu}\p{Ll}+)\s+\p{Lu}\p{Ll}+\b)", RegexOptions.CultureInvariant)]
    private static partial Regex NamedIntroduction();

    // The first names each labelled speaker gives for themselves, plus the speakers that give two
    // different first names. A name is only kept when no other speaker introduces themselves with
    // it and some other speaker's utterance actually uses it.
    public static (Dictionary<string, string> Introductions, HashSet<string> Ambiguous) Introductions(
        IReadOnlyList<TranscriptSegment> segments)
    {
        var introductions = new Dictionary<string, string>(System.StringComparer.Ordinal);
        var ambiguous = new HashSet<string>(System.StringComparer.Ordinal);
        foreach (var segment in segments)
        {
            // Once a speaker is ambiguous, their later segments are not scanned at all.
            if (segment.Speaker is not { } speaker || ambiguous.Contains(speaker)) continue;
            foreach (Match match in NamedIntroduction().Matches(segment.Text))
            {
                var first = match.Groups["first"].Value;
                // Repeating the same name in different casing is not a conflict. The later casing
                // simply overwrites the earlier one.
                if (introductions.TryGetValue(speaker, out var previous)
                    && !first.Equals(previous, System.StringComparison.OrdinalIgnoreCase))
                {
                    ambiguous.Add(speaker);
                }
                else
                {
                    introductions[speaker] = first;
                }
            }
        }

        // Another speaker's utterances have to carry the evidence, so a lone speaker reading a
        // text that names a character cannot confirm their own introduction.
        var enrolled = new Dictionary<string, string>(System.StringComparer.Ordinal);
        foreach (var group in introductions.GroupBy(pair => pair.Value, System.StringComparer.OrdinalIgnoreCase))
        {
            // If two speakers introduce themselves with the same name, neither keeps it.
            if (group.Count() != 1) continue;
            var (label, first) = group.First();
            // A speaker marked ambiguous can still hold an entry from before the conflicting name,
            // so it has to be filtered here as well.
            if (ambiguous.Contains(label)) continue;
            if (segments.Any(segment =>
                segment.Speaker is { } other && other != label && SpeakerNameValidator.Addresses(segment.Text, first)))
            {
                enrolled[label] = first;
            }
        }
        return (enrolled, ambiguous);
    }

    // The lines worth reading, in transcript order, with their neighbouring lines. `null` when
    // nothing in the recording looks like an address: a recording with no name in it earns no
    // excerpt, so the model is told there is nothing to go on.
    public static string? Excerpt(IReadOnlyList<(string Speaker, string Text)> lines)
    {
        var keep = new bool[lines.Count];
        var any = false;
        for (var i = 0; i < lines.Count; i++)
        {
            if (!MayName(lines[i].Text)) continue;
            any = true;
            // Marks a window clamped to the list bounds. With ContextLines = 1, hits at lines 0
            // and 5 keep lines 0, 1, 4, 5 and 6.
            for (var j = System.Math.Max(0, i - ContextLines); j <= System.Math.Min(lines.Count - 1, i + ContextLines); j++)
            {
                keep[j] = true;
            }
        }
        // An empty transcript also yields null.
        if (!any) return null;

        // Whole turns only, so the size cap drops later lines instead of cutting one in half.
        var text = new StringBuilder();
        var lastKept = -1;
        for (var i = 0; i < lines.Count; i++)
        {
            if (!keep[i]) continue;
            var line = lines[i].Speaker + ": " + lines[i].Text;
            // The 3 covers the line's own newline plus a possible two-character gap marker, so a
            // kept line never pushes the text past the cap. For example, at 15990 characters a
            // 7-character line fits exactly (15990+7+3 = 16000). The loop breaks rather than
            // continues, so one oversized line drops every later line too.
            if (text.Length + line.Length + 3 > MaximumCharacters) break;
            // A gap marker goes wherever kept lines are not adjacent, including before the first
            // kept line when it is not line 0, since lastKept starts at -1.
            if (i != lastKept + 1) text.Append("…\n");
            text.Append(line).Append('\n');
            lastKept = i;
        }
        return text.ToString().TrimEnd('\n');
    }

    // Whether a line may name or address someone: a mid-sentence capital, an explicit
    // introduction, or an opening vocative that is not a common greeting or discourse marker.
    public static bool MayName(string text) =>
        MidSentenceCapital().IsMatch(text)
        || Introduction().IsMatch(text)
        || OpeningVocative().Matches(text).Any(match => !CommonOpenings.Contains(match.Groups["word"].Value));
}

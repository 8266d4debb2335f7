using System.Text.RegularExpressions;

namespace Telranex.Core.Processing;

/// <summary>
/// Spoken material that is presence rather than content: a filler ("uh", "mhm"), or the other
/// person's agreement taken while you were still speaking ("sì" said over you).
/// </summary>
/// <remarks>
/// Transcription keeps both, deliberately — faithful, losing nothing: a "yes" that a speaker
/// talked through may be the whole answer, and the spoken is what the whole pipeline works on.
/// Readable output is a different view of the same record, so this decides what that view shows.
/// </remarks>
public static partial class TranscriptFillers
{
    /// <summary>How soon the other speaker must carry on for the agreement to count as said over them.</summary>
    private const long ResumesWithinMs = 4000;

    /// <summary>A turn that starts more than this before the previous one ends was said over it.</summary>
    private const long OverlapMs = 500;

    /// <summary>
    /// Most agreed words: "Sì sì sì" and "Sì, esatto" are agreements, "Sì, ma aspetta" is not.
    /// </summary>
    private const int LongestAssent = 3;

    private static readonly HashSet<string> Assent = new(StringComparer.OrdinalIgnoreCase)
    {
        "ok", "okay", "okey", "sì", "si", "sisì", "già", "certo", "esatto", "giusto", "vabbè",
        "vabbe", "capito", "chiaro", "ecco", "yeah", "yes", "yep", "yup", "right", "sure", "exactly"
    };

    /// <summary>Which segments the readable text must not show, in the same order as the transcript.</summary>
    public static bool[] Hidden(IReadOnlyList<TranscriptSegment> segments)
    {
        var hidden = new bool[segments.Count];
        // Index of the last segment left shown. Hidden fillers and agreements never take this
        // place, so an agreement is judged against the last visible turn.
        var previous = -1;
        for (var index = 0; index < segments.Count; ++index)
        {
            var segment = segments[index];
            var words = Words(segment.Text);
            // A segment with no words stays shown but never becomes the previous turn.
            if (words.Length == 0) continue;

            // "Mhm" whatever is being said, and all it is saying is that someone is there.
            if (words.All(IsSound))
            {
                hidden[index] = true;
                continue;
            }

            // Agreement shown while someone else is talking to you — said *over* you, on your own
            // time — is not something they are saying, and no reader of the transcript is meant to
            // see it as a turn of theirs.
            //
            // A short turn of agreement is hidden when it overlaps the previous speaker, or when
            // that speaker carries on straight after it.
            if (previous >= 0 && IsAssent(words, segment.Text) && SaidOver(segments, hidden, previous, index))
            {
                hidden[index] = true;
            }

            if (!hidden[index]) previous = index;
        }
        return hidden;
    }

    /// <summary>The segments worth reading.</summary>
    public static IReadOnlyList<TranscriptSegment> Without(IReadOnlyList<TranscriptSegment> segments)
    {
        var hidden = Hidden(segments);
        // When nothing is hidden, the same list instance is returned; otherwise a new array is.
        return Array.IndexOf(hidden, true) < 0 ? segments : segments.Where((_, index) => !hidden[index]).ToArray();
    }

    /// <summary>
    /// "Sì sì sì" and "mhm, ok" qualify. "Sì, ma aspetta" fails on "ma". "Ok?" fails on the
    /// question mark in the raw text, because Words has already stripped it. At least one word must
    /// be an agreement, not only sounds.
    /// </summary>
    private static bool IsAssent(string[] words, string text)
        => words.Length <= LongestAssent && !text.Contains('?') && words.Any(word => !IsSound(word))
            && words.All(word => IsSound(word) || Assent.Contains(word));

    /// <summary>
    /// Whether the other speaker is still the one saying things straight after this turn.
    /// Fillers between them do not count as anyone speaking.
    /// </summary>
    private static bool SaidOver(IReadOnlyList<TranscriptSegment> segments, bool[] hidden, int previous, int index)
    {
        var before = segments[previous];
        var turn = segments[index];

        // Nobody is being talked over when either speaker is unknown or the same speaker has both
        // turns.
        if (before.Speaker is null || turn.Speaker is null || before.Speaker == turn.Speaker) return false;

        // "Sì?" is agreement asked for: they answer, the turn is theirs, and it shows.
        if (before.Text.TrimEnd().EndsWith('?')) return false;

        // Speaking at the same time is about as close to over as it gets.
        if (turn.StartMs < before.EndMs - OverlapMs) return true;

        // The first later segment with a real word decides alone; fillers and empty segments are
        // skipped. The gap is measured from the end of the previous turn, not of the agreement. If
        // that turn ends at 10000 ms, the same speaker resuming at 14000 ms hides the agreement,
        // and resuming at 14001 ms does not.
        for (var later = index + 1; later < segments.Count; ++later)
        {
            var next = segments[later];
            var words = Words(next.Text);
            if (words.Length == 0 || words.All(IsSound)) continue;

            // The same person picking the conversation up, having taken no breath in between.
            return next.Speaker == before.Speaker && !(next.StartMs - before.EndMs > ResumesWithinMs);
        }

        // An agreement with nothing spoken after it stays shown.
        return false;
    }

    /// <summary>Lower-cased words, with everything that is not a letter or a digit taken as a break.</summary>
    private static string[] Words(string text)
        => NotWord().Replace(text.ToLowerInvariant(), " ").Split(' ', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Nothing spoken: breaths, and every way a vowel or a nasal is held while thinking what comes
    /// next, with an edge on either side for breathing in and breathing out.
    /// </summary>
    private static bool IsSound(string word)
        => Sound().IsMatch(word);

    /// <summary>
    /// Apostrophes and hyphens split words too, while accented letters such as "è" stay inside
    /// them.
    /// </summary>
    [GeneratedRegex(@"[^\p{L}\p{N}]+")]
    private static partial Regex NotWord();

    /// <summary>
    /// Input is already lower-cased, so no case option is needed. The pattern must match the whole
    /// word, and a lone "a", "e" or "o" never matches, so each stays a word.
    /// </summary>
    [GeneratedRegex("^(?:h*m+h*m*|u+h*m*|e+h+m*|a+h+a*|o+h+|h+u+h+|h+m+|e{3,}|a{3,}|o{3,}|u{2,}|m+h+m+)$")]
    private static partial Regex Sound();
}

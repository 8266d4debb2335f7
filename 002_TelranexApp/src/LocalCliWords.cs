using System.Text.Json;
using Telranex.Core.Localization;
using Telranex.Core.Processing;

namespace Telranex.App;

/// <summary>
/// Reads what the speech CLI prints with <c>--timestamps word</c>: one JSON object with the
/// full "text" and the "words", each with "start_ms", "end_ms" and "text" relative to the file
/// it was given. Lines the runtime logs around the object are not part of it.
/// </summary>
internal static class LocalCliWords
{
    /// <summary>A silence at least this long between two words starts a new segment.</summary>
    const int PauseMs = 1000;

    /// <summary>The timed words; blank words are dropped and an end before its start is moved to it.</summary>
    internal static IReadOnlyList<TimedWord> Parse(string output)
    {
        using var json = Read(output);
        if (!json.RootElement.TryGetProperty("words", out var words) || words.ValueKind != JsonValueKind.Array)
            return [];
        var parsed = new List<TimedWord>();
        foreach (var word in words.EnumerateArray())
        {
            var text = word.TryGetProperty("text", out var value) ? value.GetString()?.Trim() : null;
            if (string.IsNullOrEmpty(text)) continue;
            var start = (long)Math.Round(word.GetProperty("start_ms").GetDouble());
            var end = (long)Math.Round(word.GetProperty("end_ms").GetDouble());
            parsed.Add(new TimedWord(start, Math.Max(start, end), text));
        }
        return parsed;
    }

    /// <summary>The whole text the CLI recognised, trimmed; empty when it gave none.</summary>
    internal static string FullText(string output)
    {
        using var json = Read(output);
        return json.RootElement.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String
            ? text.GetString()!.Trim()
            : "";
    }

    static JsonDocument Read(string output)
    {
        int start = output.IndexOf('{'), end = output.LastIndexOf('}');
        try
        {
            if (start >= 0 && end > start) return JsonDocument.Parse(output.AsMemory(start, end - start + 1));
        }
        catch (JsonException exception) { throw Unreadable(exception); }
        throw Unreadable(null);
    }

    static ProcessingFailure Unreadable(Exception? inner) => new(FailureKind.InvalidResponse, Localized.T(
        "Local transcription gave an answer that cannot be read.",
        "La trascrizione locale ha dato una risposta illeggibile."), inner);

    /// <summary>
    /// Groups words in time order into segments, moved by <paramref name="offsetMs"/> onto the
    /// session clock: a segment ends after a word closing a sentence or before a pause.
    /// </summary>
    internal static IReadOnlyList<TranscriptSegment> Segments(IReadOnlyList<TimedWord> words, long offsetMs, string speaker)
    {
        var segments = new List<TranscriptSegment>();
        var current = new List<TimedWord>();
        foreach (var word in words)
        {
            if (current.Count > 0 && (word.StartMs + offsetMs - current[^1].EndMs >= PauseMs || EndsSentence(current[^1].Text)))
            {
                segments.Add(TranscriptSegment.FromWords([.. current], speaker));
                current.Clear();
            }
            current.Add(word with { StartMs = word.StartMs + offsetMs, EndMs = word.EndMs + offsetMs });
        }
        if (current.Count > 0) segments.Add(TranscriptSegment.FromWords([.. current], speaker));
        return segments;
    }

    static bool EndsSentence(string text) => text.TrimEnd('"', '\'', ')', '»', '”') is { Length: > 0 } bare && ".?!…".Contains(bare[^1]);

    /// <summary>
    /// The words of a pass decoded over a cut, without those at its start that the pass before
    /// it already gave: a leading word is dropped while an earlier word of the same text overlaps
    /// it in time.
    /// </summary>
    internal static IReadOnlyList<TimedWord> WithoutRepeatedStart(IReadOnlyList<TimedWord> earlier, IReadOnlyList<TimedWord> next)
    {
        var skip = 0;
        while (skip < next.Count && Repeated(next[skip])) skip++;
        return next.Skip(skip).ToArray();

        bool Repeated(TimedWord word)
        {
            for (var index = earlier.Count - 1; index >= 0 && earlier[index].EndMs > word.StartMs - PauseMs; index--)
                if (Same(earlier[index], word))
                    return true;
            return false;
        }
    }

    /// <summary>
    /// The transcript without the microphone's words that are the call's words heard again: a
    /// word of "me" is left out where the call has a word of the same text at an overlapping time.
    /// </summary>
    internal static IReadOnlyList<TranscriptSegment> WithoutEcho(IReadOnlyList<TranscriptSegment> segments)
    {
        TimedWord[] call = [.. segments.Where(segment => segment.Speaker != "me").SelectMany(segment => segment.Words ?? [])];
        return [.. segments.Select(segment => segment.Speaker != "me" || segment.Words is not { Length: > 0 } words ? segment
                : words.Where(word => !call.Any(heard => Same(heard, word))).ToArray() is { Length: > 0 } kept
                    ? kept.Length == words.Length ? segment : TranscriptSegment.FromWords(kept, segment.Speaker) : null)
            .OfType<TranscriptSegment>()];
    }

    /// <summary>Two words of the same text, overlapping in time.</summary>
    static bool Same(TimedWord one, TimedWord other) => one.EndMs > other.StartMs && one.StartMs < other.EndMs
        && string.Equals(Bare(one.Text), Bare(other.Text), StringComparison.OrdinalIgnoreCase);

    static string Bare(string text) => text.Trim().Trim('.', ',', '?', '!', '…', ';', ':', '"', '\'');
}

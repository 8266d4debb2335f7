/*
 * Label splits each transcript segment into same-voice pieces and labels them with speaker names
 * built by SpeakerLabels.Raw. It samples the diarized turns at the midpoint of each word, using
 * the segment's word timing when present. Without word timing, it spreads the segment's duration
 * across words by character count. The last voice found is passed through VoiceAt, so overlapping
 * turns keep the current speaker. For estimated timing, AbsorbShortRuns smooths out few-word runs.
 * Voices with little total speech are then folded into the voice that spoke most.
 */
using System.Globalization;

namespace Telranex.Core.Processing;

/// <summary>
/// Assigns diarized voices to transcript segments. A segment is split where the voice changes
/// between its words.
/// </summary>
public static class SpeakerTurns
{
    /// <summary>
    /// Without word timing, same-voice runs shorter than this are absorbed into a neighbouring voice.
    /// </summary>
    private const int MinimumRunWords = 3;
    /// <summary>Voices with less total speech than this are relabelled as the main voice.</summary>
    private const long MinimumVoiceMs = 5000;

    public static IReadOnlyList<TranscriptSegment> Label(
        IReadOnlyList<TranscriptSegment> segments,
        IReadOnlyList<VoiceTurn> turns,
        string side,
        long offsetMs = 0,
        bool preserveShortVoices = false)
    {
        // Turns with zero or negative length are dropped and the rest sorted by start. VoiceAt
        // needs at least one turn, hence the early return below.
        var ordered = turns
            .Where(turn => turn.EndMs > turn.StartMs)
            .OrderBy(turn => turn.StartMs)
            .ToArray();
        if (ordered.Length == 0)
            return segments.Select(segment => segment with { Speaker = SpeakerLabels.Raw(side, "") }).ToArray();

        var pieces = new List<(TranscriptSegment Segment, int Voice)>();
        // Carries the last assigned voice across words and segments, so continuity wins when
        // several turns cover the same moment.
        var previous = 0;
        foreach (var segment in segments)
        {
            // Word boundaries are the preferred evidence: one segment can cover a pause and
            // a changeover. Character weighting is the fallback for engines without word timing.
            var words = segment.Words is { Length: > 0 }
                ? segment.Words.Select(word => word.Text).ToArray()
                : segment.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Segment times are moved into the turn timeline by subtracting offsetMs. The pieces
            // add it back.
            var start = segment.StartMs - offsetMs;
            var duration = Math.Max(0, segment.EndMs - segment.StartMs);
            if (words.Length == 0)
            {
                // A segment with no words is kept whole and gets the voice at its midpoint.
                pieces.Add((segment, previous = VoiceAt(ordered, start + duration / 2, previous)));
                continue;
            }

            var characters = words.Sum(word => word.Length);
            var wordStarts = new long[words.Length];
            var wordEnds = new long[words.Length];
            var voices = new int[words.Length];
            var seen = 0;
            for (var index = 0; index < words.Length; index++)
            {
                if (segment.Words is { Length: > 0 })
                {
                    wordStarts[index] = segment.Words[index].StartMs - offsetMs;
                    wordEnds[index] = segment.Words[index].EndMs - offsetMs;
                }
                else
                {
                    // Integer shares, multiplied before dividing. Example: start 1000, duration
                    // 900, words "ab", "cdefg", "hi" (9 characters) gives 1000–1200, 1200–1700 and
                    // 1700–1900.
                    wordStarts[index] = start + duration * seen / characters;
                    seen += words[index].Length;
                    wordEnds[index] = start + duration * seen / characters;
                }
                voices[index] = previous = VoiceAt(ordered, (wordStarts[index] + wordEnds[index]) / 2, previous);
            }
            // Run absorption applies only to character-estimated timing, since real word timing is
            // trusted as it is.
            if (!preserveShortVoices && segment.Words is null or { Length: 0 }) AbsorbShortRuns(voices);

            for (var index = 0; index < words.Length; index++)
            {
                // Extends next to the end of the run of words sharing this voice. The assignment
                // below then skips the loop past that run.
                var next = index;
                while (next + 1 < words.Length && voices[next + 1] == voices[index]) next++;
                pieces.Add((
                    segment with
                    {
                        StartMs = wordStarts[index] + offsetMs,
                        EndMs = wordEnds[next] + offsetMs,
                        Text = string.Join(' ', words[index..(next + 1)]),
                        Words = segment.Words is { Length: > 0 } ? segment.Words[index..(next + 1)] : null
                    },
                    voices[index]));
                index = next;
            }
            // The segment's last voice seeds the first lookup in the next segment.
            previous = voices[^1];
        }

        // Total milliseconds per voice, summed over all pieces in every segment.
        var spoken = pieces.GroupBy(piece => piece.Voice).ToDictionary(
            group => group.Key,
            group => group.Sum(piece => piece.Segment.EndMs - piece.Segment.StartMs));
        var main = spoken.Count == 0 ? 0 : spoken.MaxBy(pair => pair.Value).Key;
        return pieces.Select(piece => piece.Segment with
        {
            Speaker = SpeakerLabels.Raw(
                side,
                (!preserveShortVoices && spoken[piece.Voice] < MinimumVoiceMs ? main : piece.Voice)
                    .ToString(CultureInfo.InvariantCulture))
        }).ToArray();
    }

    /// <summary>
    /// Returns previous as soon as a turn containing ms has that voice. Otherwise it returns the
    /// last containing turn in start order. If no turn contains ms, it returns the nearest turn,
    /// with the earlier one winning ties. Turn ends are exclusive.
    /// </summary>
    private static int VoiceAt(VoiceTurn[] turns, long ms, int previous)
    {
        VoiceTurn? inside = null, closest = null;
        var distance = long.MaxValue;
        foreach (var turn in turns)
            if (turn.StartMs <= ms && ms < turn.EndMs)
            {
                if (turn.Voice == previous) return previous;
                inside = turn;
            }
            else
            {
                // Gap to the turn: before it, the distance to its start; after it, the distance
                // from its end.
                var current = ms < turn.StartMs ? turn.StartMs - ms : ms - turn.EndMs;
                if (current < distance) (distance, closest) = (current, turn);
            }
        return (inside ?? closest)!.Value.Voice;
    }

    /// <summary>
    /// Absorbs few-word runs into the preceding voice, or into the following one at the start.
    /// A single run covering all words is left as it is.
    /// </summary>
    private static void AbsorbShortRuns(int[] voices)
    {
        // Example: [1,2,2,2,3,1,1,1] first turns its leading 1 into the following 2. The lone 3
        // then takes the preceding 2, giving [2,2,2,2,2,1,1,1].
        var index = 0;
        while (index < voices.Length)
        {
            var end = index;
            while (end + 1 < voices.Length && voices[end + 1] == voices[index]) end++;
            if (index > 0 || end < voices.Length - 1)
            {
                if (end - index + 1 < MinimumRunWords)
                {
                    var replacement = index > 0 ? voices[index - 1] : voices[end + 1];
                    Array.Fill(voices, replacement, index, end - index + 1);
                    // At the start, the scan re-runs from 0, so the merged leading run is measured
                    // together with the run it joined.
                    if (index == 0) continue;
                }
            }
            index = end + 1;
        }
    }
}

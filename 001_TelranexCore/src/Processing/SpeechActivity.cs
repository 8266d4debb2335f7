/*
 * Turns audio levels into padded, merged speech ranges that are no longer than a given maximum.
 * FrameDb yields one dB level per 20 ms frame. Ranges gates those levels against Threshold and
 * keeps runs of at least two frames. It then passes them to Shape, which can also take speech
 * ranges found elsewhere. Shape pads and merges nearby ranges, then cuts over-long ones at the
 * quietest frame found by QuietestFrameMs.
 */
namespace Telranex.Core.Processing;

public readonly record struct SpeechRange(long StartMs, long EndMs)
{
    public long DurationMs => EndMs - StartMs;
}

/// <summary>Content-adaptive speech envelope for a silence-rich recording.</summary>
public static class SpeechActivity
{
    /// <summary>
    /// Range times are frame index multiplied by this length.
    /// </summary>
    public const int FrameMs = 20;
    /// <summary>
    /// The quietest decile is the recording's estimated noise floor; speech must rise the margin
    /// above it. The minimum keeps digital silence from lowering the gate too far, and the ceiling
    /// keeps a noisy recording from raising it above a normal voice level.
    /// </summary>
    private const double FloorPercentile = 0.1;
    private const double MarginDb = 10;
    private const double MinimumThresholdDb = -62;
    public const double CeilingDb = -45;
    private const int PadMs = 400;
    private const int MergeGapMs = 1500;
    private const int MinimumRunFrames = 2;
    private const int CutSearchMs = 10000;

    public static double FrameDb(ReadOnlySpan<float> frame)
    {
        if (frame.IsEmpty) return -100;
        double sum = 0;
        foreach (var sample in frame) sum += sample * sample;
        var rms = Math.Sqrt(sum / frame.Length);
        // 20·log10 of the RMS: RMS 0.1 gives −20 dB. Empty frames and RMS at or below 0.00001 both
        // return −100.
        return rms <= 0.00001 ? -100 : 20 * Math.Log10(rms);
    }

    public static IReadOnlyList<SpeechRange> Ranges(IReadOnlyList<double> frameDb, int maximumMs)
    {
        if (frameDb.Count == 0) return [];
        // With maximumMs at least twice CutSearchMs, each cut search window starts at least 10 s
        // after the chunk start, so every split advances.
        if (maximumMs < 2 * CutSearchMs) throw new ArgumentOutOfRangeException(nameof(maximumMs));
        var threshold = Threshold(frameDb);
        var raw = new List<SpeechRange>();
        var frames = 0;
        // Runs one past the last frame, so a run reaching the end is still flushed.
        for (var i = 0; i <= frameDb.Count; i++)
        {
            if (i < frameDb.Count && frameDb[i] >= threshold) frames++;
            else
            {
                // Example: frames 5–7 above threshold and frame 8 below gives 100–160 ms. A single
                // loud frame is discarded.
                if (frames >= MinimumRunFrames) raw.Add(new((i - frames) * (long)FrameMs, i * (long)FrameMs));
                frames = 0;
            }
        }
        return Shape(raw, frameDb, maximumMs);
    }

    public static IReadOnlyList<SpeechRange> Shape(
        IReadOnlyList<SpeechRange> speech,
        IReadOnlyList<double> frameDb,
        int maximumMs)
    {
        if (maximumMs < 2 * CutSearchMs) throw new ArgumentOutOfRangeException(nameof(maximumMs));
        var audioMs = frameDb.Count * (long)FrameMs;
        var ranges = new List<SpeechRange>();
        foreach (var range in speech.OrderBy(range => range.StartMs))
        {
            var start = Math.Max(0, range.StartMs - PadMs);
            var end = Math.Min(audioMs, range.EndMs + PadMs);
            if (end <= start) continue;
            // Merges when the padded gap is at most 1500 ms, so original gaps up to 2300 ms merge.
            // Example: 1000–2000 and 4000–5000 pad to 600–2400 and 3600–5400, which merge into
            // 600–5400.
            if (ranges.Count > 0 && start - ranges[^1].EndMs <= MergeGapMs)
                ranges[^1] = ranges[^1] with { EndMs = Math.Max(ranges[^1].EndMs, end) };
            else ranges.Add(new(start, end));
        }

        var bounded = new List<SpeechRange>();
        foreach (var range in ranges)
        {
            var start = range.StartMs;
            while (range.EndMs - start > maximumMs)
            {
                var target = start + maximumMs;
                // Each piece ends at the quietest frame in the 10 s before start + maximumMs.
                var cut = QuietestFrameMs(frameDb, target - CutSearchMs, target);
                bounded.Add(new(start, cut));
                start = cut;
            }
            bounded.Add(new(start, range.EndMs));
        }
        return bounded;
    }

    public static double Threshold(IReadOnlyList<double> frameDb)
    {
        var sorted = frameDb.ToArray();
        Array.Sort(sorted);
        // Example: with 11 frames, the floor is the second quietest (index 1). A floor of −70
        // gives −60, −80 is clamped to −62, and −30 is clamped to −45.
        var floor = sorted[(int)Math.Floor((sorted.Length - 1) * FloorPercentile)];
        return Math.Clamp(floor + MarginDb, MinimumThresholdDb, CeilingDb);
    }

    private static long QuietestFrameMs(IReadOnlyList<double> frameDb, long fromMs, long toMs)
    {
        var fromFrame = (int)(fromMs / FrameMs);
        var quietest = Math.Min(frameDb.Count - 1, (int)(toMs / FrameMs) - 1);
        // The scan starts at the last frame before toMs (capped to the final frame) and goes
        // backward. Strict < keeps the later frame on ties, and the cut is returned at that
        // frame's midpoint.
        for (var i = quietest; i >= fromFrame; i--) if (frameDb[i] < frameDb[quietest]) quietest = i;
        return quietest * (long)FrameMs + FrameMs / 2;
    }
}

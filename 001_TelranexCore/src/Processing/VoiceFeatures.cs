namespace Telranex.Core.Processing;

/// <summary>
/// What a voice sounds like over a longer stretch of it, and whether two of those stretches sound
/// like the same voice at all.
/// </summary>
public static class VoiceFeatures
{
    /// <summary>Frequency bands per 25 ms frame; frames one every 10 ms.</summary>
    public const int Bands = 80;
    /// <summary>
    /// Frame and shift lengths are counted at this rate: 400 samples is 25 ms and 160 is 10 ms.
    /// Audio at any other rate gets the wrong timing and bands.
    /// </summary>
    private const int SampleRate = 16_000;
    private const int FrameSamples = 400; // 25 ms
    private const int ShiftSamples = 160; // 10 ms
    /// <summary>
    /// This is the smallest power of two that holds a 400-sample frame. The last 112 points are
    /// zero padding, and bins come out 31.25 Hz apart.
    /// </summary>
    private const int FftSize = 512;
    /// <summary>
    /// HighHz is half of SampleRate, the highest frequency the spectrum holds.
    /// </summary>
    private const double LowHz = 20.0, HighHz = 8000.0;

    /// <summary>
    /// Hamming window, symmetric: dividing by FrameSamples - 1 makes the first and last weights
    /// both 0.08.
    /// </summary>
    private static readonly float[] Window = [.. Enumerable.Range(0, FrameSamples).Select(index => (float)(0.54 - 0.46 * Math.Cos(2 * Math.PI * index / (FrameSamples - 1))))];

    private static readonly (int First, float[] Weights)[] Filters = MelFilters();

    /// <summary>Triangular filters from LowHz to HighHz, spaced evenly in the scale a person hears.</summary>
    private static (int First, float[] Weights)[] MelFilters()
    {
        static double Mel(double hz) => 1127.0 * Math.Log(1.0 + hz / 700.0);

        var low = Mel(LowHz);
        // Bands + 1 steps give Bands + 2 evenly spaced mel points. Each band spans three
        // consecutive points, so neighbouring triangles overlap by half.
        var step = (Mel(HighHz) - low) / (Bands + 1);
        var filters = new (int, float[])[Bands];

        for (var band = 0; band < Bands; band++)
        {
            var left = low + band * step;
            var center = left + step;
            var right = center + step;
            var first = -1;
            var weights = new List<float>();

            for (var bin = 0; bin <= FftSize / 2; bin++)
            {
                // The bin's frequency converted to mel, so every comparison below happens in mel.
                var mel = Mel(bin * (double)SampleRate / FftSize);
                if (mel <= left || mel >= right) continue;
                // Mel rises with frequency, so a band's bins are consecutive, and a start index
                // plus a run of weights describes the band.
                first = first < 0 ? bin : first;
                weights.Add((float)(mel <= center ? (mel - left) / (center - left) : (right - mel) / (right - center)));
            }

            // A band with no bin strictly inside it keeps no weights; its energy is then zero and
            // hits the log floor.
            filters[band] = (Math.Max(0, first), weights.ToArray());
        }

        return filters;
    }

    /// <summary>Whole frames the span yields; everything the signature says is in frames of that number.</summary>
    public static int Frames(int samples)
        => samples >= FrameSamples ? 1 + (samples - FrameSamples) / ShiftSamples : 0;

    /// <summary>
    /// Log band energies, frame after frame, for the mono audio in this rate — row by row, not
    /// interleaved, because a voice is compared a frame of it at a time.
    /// </summary>
    public static float[] Compute(ReadOnlySpan<float> samples)
    {
        var frames = Frames(samples.Length);
        var result = new float[frames * Bands];
        // The empty case also keeps the per-band means below from dividing by zero.
        if (frames == 0) return result;

        var real = new double[FftSize];
        var imaginary = new double[FftSize];
        var power = new double[FftSize / 2 + 1];

        for (var frame = 0; frame < frames; frame++)
        {
            var offset = frame * ShiftSamples;
            var slice = samples.Slice(offset, FrameSamples);

            // Whatever DC the recording carries is none of this frame's business.
            var mean = 0.0;
            foreach (var value in slice) mean += value;
            // Samples are scaled by 32768 below, so the mean is taken on the same scale.
            mean = mean / FrameSamples * 32768.0;

            // Both arrays are cleared every frame because Transform overwrites all 512 points, and
            // the points past the frame must be zero padding.
            Array.Clear(real);
            Array.Clear(imaginary);
            for (var i = 0; i < FrameSamples; i++) real[i] = slice[i] * 32768.0 - mean;

            // Pre-emphasis.
            for (var i = FrameSamples - 1; i > 0; --i) real[i] -= 0.97 * real[i - 1];
            // The loop above runs backwards so each sample subtracts its predecessor before that
            // one changes. The first sample has no predecessor in the frame and keeps 0.03 of
            // itself.
            real[0] -= 0.97 * real[0];

            for (var i = 0; i < FrameSamples; i++) real[i] *= Window[i];

            Transform(real, imaginary);
            // Only bins 0 to 256 are kept; for real input the upper half mirrors them.
            for (var bin = 0; bin < power.Length; bin++)
                power[bin] = real[bin] * real[bin] + imaginary[bin] * imaginary[bin];

            for (var band = 0; band < Bands; band++)
            {
                var (first, weights) = Filters[band];
                var energy = 0.0;
                for (var bin = 0; bin < weights.Length; bin++) energy += weights[bin] * power[first + bin];
                // The floor keeps the log finite for silent frames and empty bands.
                result[frame * Bands + band] = (float)Math.Log(Math.Max(energy, 1.1920929e-07));
            }
        }

        // Cepstral mean removal, per band over the whole phrase: the recording's own level and
        // microphone response are constant across it, and a voice shows up in its shape.
        for (var band = 0; band < Bands; band++)
        {
            var sum = 0.0; for (var frame = 0; frame < frames; frame++) sum += result[frame * Bands + band];
            var mean = (float)(sum / frames);
            for (var frame = 0; frame < frames; frame++) result[frame * Bands + band] -= mean;
        }

        return result;
    }

    /// <summary>In-place radix-2 Cooley–Tukey, in double.</summary>
    private static void Transform(double[] real, double[] imaginary)
    {
        // count must be a power of two.
        var count = real.Length;

        for (int i = 1, j = 0; i < count; i++)
        {
            var bit = count >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            // Only the real parts are permuted, so imaginary must be all zeros on entry, as
            // Compute ensures.
            if (i < j) (real[i], real[j]) = (real[j], real[i]);
        }

        for (var length = 2; length <= count; length <<= 1)
        {
            var angle = -2 * Math.PI / length;
            double wr = Math.Cos(angle), wi = Math.Sin(angle);
            for (var start = 0; start < count; start += length)
            {
                // The twiddle restarts at 1 for each block and is advanced by rotation rather than
                // recomputed with Cos and Sin.
                double cr = 1, ci = 0;
                for (var step = 0; step < length / 2; step++)
                {
                    var index = start + step;
                    var other = start + step + length / 2;
                    var tr = real[other] * cr - imaginary[other] * ci;
                    var ti = real[other] * ci + imaginary[other] * cr;
                    real[other] = real[index] - tr;
                    imaginary[other] = imaginary[index] - ti;
                    real[index] += tr;
                    imaginary[index] += ti;
                    // next holds the new real part because ci still needs the old cr.
                    var next = cr * wr - ci * wi;
                    ci = cr * wi + ci * wr;
                    cr = next;
                }
            }
        }
    }
}

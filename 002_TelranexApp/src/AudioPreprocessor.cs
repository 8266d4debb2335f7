using System.IO;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Telranex.App;

/// <summary>A stretch of a recognition WAV cut out with context: the file holds
/// <see cref="OffsetMs"/> onwards, and only words centred in <see cref="StartMs"/>..<see cref="EndMs"/>
/// belong to it. All times are on the whole WAV's clock.</summary>
internal sealed record AudioChunk(string Path, long OffsetMs, long StartMs, long EndMs);

/// <summary>
/// Audio made ready for the speech models: 16 kHz mono, the channels averaged. Any file NAudio
/// reads goes in (WAV everywhere; MP3, M4A and the rest through Windows' decoders).
/// </summary>
internal static class AudioPreprocessor
{
    const int Rate = 16000;

    /// <summary>Writes <paramref name="source"/> as a 16 kHz mono 16-bit WAV.</summary>
    internal static void ConvertForRecognition(string source, string target, CancellationToken token)
    {
        using var reader = new AudioFileReader(source);
        var samples = Mono16k(reader);
        using var writer = new WaveFileWriter(target, new WaveFormat(Rate, 16, 1));
        var block = new float[Rate];
        var bytes = new byte[block.Length * sizeof(short)];
        int read;
        while ((read = samples.Read(block)) > 0)
        {
            token.ThrowIfCancellationRequested();
            for (var index = 0; index < read; index++)
                BitConverter.TryWriteBytes(bytes.AsSpan(index * sizeof(short)),
                    (short)Math.Clamp(block[index] * 32768f, short.MinValue, short.MaxValue));
            writer.Write(bytes, 0, read * sizeof(short));
        }
    }

    internal static void ConvertToMono16k(string source, string target) =>
        ConvertForRecognition(source, target, CancellationToken.None);

    /// <summary>The whole file as 16 kHz mono samples.</summary>
    internal static float[] ReadMonoSamples(string path, CancellationToken token)
    {
        using var reader = new AudioFileReader(path);
        var samples = Mono16k(reader);
        var all = new List<float>((int)Math.Min(int.MaxValue, (long)(reader.TotalTime.TotalSeconds * Rate) + Rate));
        var block = new float[Rate];
        int read;
        while ((read = samples.Read(block)) > 0)
        {
            token.ThrowIfCancellationRequested();
            all.AddRange(block.AsSpan(0, read));
        }
        return [.. all];
    }

    static ISampleProvider Mono16k(ISampleProvider source)
    {
        if (source.WaveFormat.Channels > 1) source = new Downmix(source);
        return source.WaveFormat.SampleRate == Rate ? source : new WdlResamplingSampleProvider(source, Rate);
    }

    /// <summary>
    /// Cuts a 16 kHz mono WAV into stretches of <paramref name="seconds"/>, each file reaching
    /// <paramref name="contextSeconds"/> into its neighbours so that no word is cut at a border.
    /// A WAV no longer than one stretch is its own single chunk; an empty one gives none.
    /// </summary>
    internal static IReadOnlyList<AudioChunk> SplitWithContext(string wave, string folder, int seconds, int contextSeconds)
    {
        using var reader = new WaveFileReader(wave);
        var total = reader.SampleCount;
        long step = seconds * (long)Rate, context = contextSeconds * (long)Rate;
        static long Ms(long samples) => samples * 1000 / Rate;
        if (total <= step) return total == 0 ? [] : [new AudioChunk(wave, 0, 0, Ms(total))];
        var chunks = new List<AudioChunk>();
        for (long start = 0; start < total; start += step)
        {
            var end = Math.Min(total, start + step);
            long from = Math.Max(0, start - context), to = Math.Min(total, end + context);
            var path = Path.Combine(folder, $"chunk-{chunks.Count:D4}.wav");
            reader.Position = from * sizeof(short);
            var bytes = new byte[(to - from) * sizeof(short)];
            reader.ReadExactly(bytes);
            using (var writer = new WaveFileWriter(path, reader.WaveFormat)) writer.Write(bytes, 0, bytes.Length);
            chunks.Add(new AudioChunk(path, Ms(from), Ms(start), Ms(end)));
        }
        return chunks;
    }

    internal static float SamplePeak(ReadOnlySpan<float> samples)
    {
        var peak = 0f;
        foreach (var sample in samples) peak = Math.Max(peak, Math.Abs(sample));
        return peak;
    }

    /// <summary>
    /// The gain that brings a quiet recording's peak up to half of full scale, at most eight
    /// times; a recording that reaches half already, or is silent, is left as it is.
    /// </summary>
    internal static float ListeningGain(float peak) =>
        peak is <= 0 or >= .5f ? 1 : Math.Min(8, .5f / peak);

    /// <summary>Averages every channel into one.</summary>
    sealed class Downmix(ISampleProvider source) : ISampleProvider
    {
        readonly int channels = source.WaveFormat.Channels;
        float[] frames = [];

        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 1);

        public int Read(Span<float> buffer)
        {
            if (frames.Length < buffer.Length * channels) frames = new float[buffer.Length * channels];
            var count = source.Read(frames.AsSpan(0, buffer.Length * channels)) / channels;
            for (var frame = 0; frame < count; frame++)
            {
                var sum = 0f;
                for (var channel = 0; channel < channels; channel++) sum += frames[frame * channels + channel];
                buffer[frame] = sum / channels;
            }
            return count;
        }
    }
}

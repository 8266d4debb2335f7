using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Telranex.Core.Processing;
using Telranex.Core.Localization;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Runtime.InteropServices;

namespace Telranex.App;

/// <summary>Creates speaker embeddings with an ONNX model; <see cref="Main"/> runs this work in a
/// child process.</summary>
internal static class VoicePrinter
{
    /// <summary>
    /// Passing this as the first argument makes the process run Main; the model path, thread count,
    /// audio path and ranges file follow in that order.
    /// </summary>
    internal const string Argument = "--voice-prints";
    /// <summary>
    /// Marks the single stdout line carrying the result, so the parent can tell it apart from
    /// progress output.
    /// </summary>
    private const string Prefix = "TelranexVoices:";
    /// <summary>
    /// Ranges are in milliseconds; at 16 samples per millisecond, 800 ms is 12,800 samples and 8000
    /// ms is 128,000.
    /// </summary>
    internal const int MinimumMs = 800, MaximumMs = 8000;
    private const int SamplesPerMs = 16, Dimensions = VoiceFeatures.Bands;

    /// <summary>Whether a voice-print model is present.</summary>
    internal static bool Available(ModelManager models) => models.VoicePrintPath is not null;

    /// <summary>One ONNX session serves every range; reloading the same model for each range only
    /// spends time and memory.</summary>
    internal static InferenceSession Open(string model, int threads)
    {
        // Disposing the options after the session is built is fine, since the session keeps its
        // settings.
        using var options = new SessionOptions { IntraOpNumThreads = Math.Max(1, threads), InterOpNumThreads = 1 };
        return new(model, options);
    }

    /// <summary>Computes a Base64 voice print for each range. Ranges that are too short or whose
    /// output is not finite get no print.</summary>
    internal static string?[] Prints(InferenceSession session, float[] samples, long[][] ranges,
        Action<int>? starting = null)
    {
        // The model is assumed to take a single input, fed under its first name.
        var input = session.InputMetadata.Keys.First();
        // Skipped ranges keep a null entry, so results line up with ranges by index.
        var results = new string?[ranges.Length];
        for (var index = 0; index < ranges.Length; index++)
        {
            starting?.Invoke(index);
            // Each range is cut to at most MaximumMs; shorter than MinimumMs is skipped.
            var first = (int)Math.Clamp(ranges[index][0] * SamplesPerMs, 0, samples.Length);
            // Clamping to the sample count and to first keeps the span valid when a range runs
            // past the audio or ends before it starts.
            var last = (int)Math.Clamp(Math.Min(ranges[index][1], ranges[index][0] + MaximumMs) * SamplesPerMs, first, samples.Length);
            if (last - first < MinimumMs * SamplesPerMs) continue;
            var features = VoiceFeatures.Compute(samples.AsSpan(first, last - first));
            // Features are read as rows of 80 values per frame, the shape the tensor below is
            // given.
            var frames = features.Length / Dimensions;
            if (frames == 0) continue;
            using var outputs = session.Run([NamedOnnxValue.CreateFromTensor(input,
                new DenseTensor<float>(features, [1, frames, Dimensions]))]);
            var vector = outputs.First().AsEnumerable<float>().ToArray();
            // A vector holding NaN or infinity gets no print.
            if (!vector.All(float.IsFinite)) continue;
            results[index] = Convert.ToBase64String(MemoryMarshal.AsBytes(vector.AsSpan()));
        }
        return results;
    }

    static ProcessingFailure Failure(string? detail, Exception? inner = null) => new(FailureKind.Operational,
        Localized.T("Recognizing the voices failed: ", "Non è stato possibile riconoscere le voci: ") + detail, inner);

    /// <summary>
    /// The prints of <paramref name="ranges"/> of the recording, made by <see cref="Main"/> in a
    /// copy of the program beside the speech runtime, which reports its progress as it goes.
    /// </summary>
    internal static async Task<string?[]> PrintsAsync(ModelManager models, string audio, long[][] ranges,
        CancellationToken token, Action<double>? progress)
    {
        var list = Path.Combine(Path.GetTempPath(), "Telranex", $"ranges-{Guid.NewGuid():N}.json");
        Directory.CreateDirectory(Path.GetDirectoryName(list)!);
        try
        {
            await File.WriteAllTextAsync(list, JsonSerializer.Serialize(ranges), token).ConfigureAwait(false);
            var start = new System.Diagnostics.ProcessStartInfo(Path.Combine(
                Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(models.RuntimeDirectory))!, "Telranex.exe"));
            foreach (var argument in new[] { Argument, models.VoicePrintPath!,
                ComputeBudget.BatchThreads.ToString(CultureInfo.InvariantCulture), audio, list })
                start.ArgumentList.Add(argument);
            string output;
            try { output = await LocalProcess.RunAsync(start, token, progress).ConfigureAwait(false); }
            catch (System.ComponentModel.Win32Exception exception) { throw Failure(exception.Message, exception); }
            var line = output.Split('\n').Select(row => row.Trim()).FirstOrDefault(row => row.StartsWith(Prefix, StringComparison.Ordinal))
                ?? throw Failure(Localized.T("no answer.", "nessuna risposta."));
            return JsonSerializer.Deserialize<string?[]>(line[Prefix.Length..]) ?? [];
        }
        finally { File.Delete(list); }
    }

    public static int Main(string[] arguments)
    {
        // UTF-8 without a byte-order mark keeps the prefixed line parseable for the parent
        // process.
        Console.OutputEncoding = new System.Text.UTF8Encoding(false);
        try
        {
            using var session = Open(arguments[1], int.Parse(arguments[2], CultureInfo.InvariantCulture));
            var samples = AudioPreprocessor.ReadMonoSamples(arguments[3], CancellationToken.None);
            var ranges = JsonSerializer.Deserialize<long[][]>(File.ReadAllText(arguments[4])) ?? [];
            var last = -1;
            var prints = Prints(session, samples, ranges,
                index => LocalProcess.ReportProgress(index, ranges.Length, ref last));
            Console.WriteLine(Prefix + JsonSerializer.Serialize(prints));
            // Flushed before returning so the result reaches the parent before the process exits.
            Console.Out.Flush();
            return 0;
        }
        catch (Exception e)
        {
            // Only the message goes to stderr, and the exit code 1 signals failure.
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }

    internal static float[]? Decode(string? print) =>
        print is null ? null : MemoryMarshal.Cast<byte, float>(Convert.FromBase64String(print)).ToArray();
}

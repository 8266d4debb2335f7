using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using Telranex.Core.Localization;
using Telranex.Core.Processing;
using Microsoft.ML.OnnxRuntime;
using NAudio.Wave;

namespace Telranex.App;

/// <summary>
/// A second copy of Telranex running the speech recogniser in the background, kept alive between calls,
/// so that the weights are not loaded again for every chunk.
/// <para/>
/// Requests and replies travel one JSON line each over the child's standard input and output.
/// </summary>
internal sealed class LocalSpeechWorker : IAsyncDisposable
{
    internal const string Argument = "--speech-worker";
    const string Prefix = "TelranexSpeech:";
    static readonly TimeSpan IdleLifetime = TimeSpan.FromMinutes(3);
    static readonly SemaphoreSlim pool = new(1, 1);
    static LocalSpeechWorker? current;
    static Timer? idle;

    readonly Process process;
    readonly StreamWriter input;
    readonly Task errors;
    readonly string key;

    /// <summary>whether this instance loaded the GPU.
    /// A crash is blamed on the GPU only for an instance that actually runs there.</summary>
    bool onGpu;

    LocalSpeechWorker(Process process, string key)
    {
        this.process = process;
        this.key = key;
        input = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true };

        // Draining keeps a chatty worker from blocking; what it says is not needed.
        errors = DrainAsync(process.StandardError);
    }

    static async Task DrainAsync(StreamReader reader)
    {
        var buffer = new char[4096];
        while (await reader.ReadAsync(buffer).ConfigureAwait(false) != 0) { }
    }

    internal static async Task<Reply> RecognizeAsync(
        string runtime, string model, GpuPolicy gpu, Request request, CancellationToken token)
    {
        await pool.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // A new request wants the worker again; the pending release must not take it away.
            idle?.Dispose();
            idle = null;

            // Holds the GPU's failure while re-running on the CPU.
            string? suspect = null;
            Exception? exception;
            while (true)
            {
                // Once a GPU failure is suspected, every further attempt in this call runs on the
                // CPU, so the loop starts at most one fallback worker.
                var backend = suspect is null ? gpu.Backend : "cpu";
                var key = $"{runtime}|{model}|{backend}";
                // A worker for another runtime, model or backend, or one that has exited, is
                // replaced; the key is the only thing that decides whether a running worker can be
                // reused.
                if (current is { } stale && (stale.key != key || stale.process.HasExited))
                {
                    // Cleared before disposal so that a failing DisposeAsync cannot leave a dead
                    // worker in place for the next call.
                    current = null;
                    await stale.DisposeAsync().ConfigureAwait(false);
                }
                try
                {
                    // Any start failure arrives as an UnavailableException; only on "auto" does it
                    // lead to a CPU attempt, and an explicit backend fails outright.
                    current ??= await StartAsync(runtime, model, request.Threads, backend, key, gpu, token)
                        .ConfigureAwait(false);
                }
                catch (UnavailableException error) when (backend == "auto")
                {
                    // A worker that could not start on the automatic choice is tried once more on the CPU;
                    // the reason is recorded as a GPU failure once that run succeeds.
                    suspect = "start: " + error.Message;
                    continue;
                }

                var worker = current;
                try
                {
                    await worker.input.WriteLineAsync(JsonSerializer.Serialize(request).AsMemory(), token)
                        .ConfigureAwait(false);
                    var reply = await worker.ReadAsync(token).ConfigureAwait(false);
                    // An answer finished after a failed GPU run is still used,
                    // but the failure is recorded, or the next call would fail the same way.
                    if ((reply.GpuFailure ?? suspect) is { } found)
                    {
                        gpu.MarkFailed(found);
                    }
                    return reply;
                }
                catch (ReplyException error)
                {
                    // A failure the worker reported isn't a backend problem; it surfaces as a processing failure.
                    throw new ProcessingFailure(
                        FailureKind.Transient,
                        Localized.T("Local transcription failed: ", "Trascrizione locale non riuscita: ")
                            + error.Message, error);
                }
                catch (Exception error)
                {
                    exception = error;
                    // The failed worker is dropped first, so the finally block schedules no idle
                    // release for it.
                    current = null;
                    // An IOException with the process gone within two seconds is read as a crash;
                    // a process still running after that wait is treated as hung or
                    // desynchronised, not as a GPU fault.
                    var crashed = error is IOException && worker.process.WaitForExit(2000);
                    await worker.DisposeAsync().ConfigureAwait(false);
                    if (error is OperationCanceledException)
                    {
                        throw;
                    }

                    // Only a crash traced to the GPU earns the retry. A worker that hangs or
                    // that is desynchronised says nothing about the GPU, so re-running the file on
                    // the CPU would hide the real event; it surfaces as it used to.
                    if (!worker.onGpu || !crashed || suspect is not null)
                    {
                        break;
                    }
                    // The next worker is started on the CPU; the crash is recorded as a GPU failure
                    // once that run succeeds.
                    suspect = "run: " + error.Message;
                }
            }

            throw new ProcessingFailure(
                FailureKind.Transient,
                Localized.T("Local transcription failed: ", "Trascrizione locale non riuscita: ")
                    + exception!.Message);
        }
        finally
        {
            // Finished quickly does not mean there will not be another source next: waiting
            // a little longer costs little, a process loading the weights again costs a lot.
            if (current is not null)
            {
                // The timer is only created while the pool is held, and any previous one is
                // disposed at the start of the next call, so at most one release is pending.
                idle = new Timer(_ => _ = ReleaseIdleAsync(), null, IdleLifetime, Timeout.InfiniteTimeSpan);
            }
            pool.Release();
        }
    }

    static async Task ReleaseIdleAsync()
    {
        // The timer gives way to recognition and never waits for it:
        // a worker busy with a request is not released.
        if (!await pool.WaitAsync(0).ConfigureAwait(false))
        {
            return;
        }
        try
        {
            // Read and cleared under the pool, so a request cannot pick up a worker that is being
            // disposed.
            var idle = current;
            current = null;
            if (idle is not null)
            {
                await idle.DisposeAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            pool.Release();
        }
    }

    static async Task<LocalSpeechWorker> StartAsync(
        string runtime, string model, int threads, string backend, string key, GpuPolicy gpu, CancellationToken token)
    {
        // The worker is this same executable, found in the parent folder of the runtime directory;
        // trimming the trailing separator makes a runtime path ending in a slash resolve the same
        // way.
        var executable = Path.Combine(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(runtime))!, "Telranex.exe");
        var start = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8
        };
        foreach (var argument in new[]
        {
            Argument, runtime, model, threads.ToString(CultureInfo.InvariantCulture), backend
        })
        {
            start.ArgumentList.Add(argument);
        }
        Process active;
        try
        {
            // A null return from Process.Start is turned into an IOException so it leaves as an
            // UnavailableException like any other launch failure.
            active = Process.Start(start) ?? throw new IOException("no process");
        }
        catch (Exception error) when (error is IOException or System.ComponentModel.Win32Exception)
        {
            throw new UnavailableException(error.Message, error);
        }

        ChildProcessJob.Attach(active);
        // Idle, like the other children: the app's own priority is whatever its GUI
        // calls for and says nothing about how much of the machine this worker may take.
        try
        {
            active.PriorityClass = ProcessPriorityClass.Idle;
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // It may already be gone, which the reply then reports.
        }

        var worker = new LocalSpeechWorker(active, key);
        try
        {
            // The readiness line also says which accelerator was loaded.
            var ready = await worker.ReadAsync(token).WaitAsync(TimeSpan.FromMinutes(3), token)
                .ConfigureAwait(false);
            // Any reported backend not starting with "cpu" counts as the GPU; an empty or missing
            // backend counts as the CPU, so a crash is never blamed on a GPU that was not shown to
            // load.
            worker.onGpu = ready.Backend is { Length: > 0 } used
                && !used.StartsWith("cpu", StringComparison.OrdinalIgnoreCase);
            if (ready.GpuFailure is { } found)
            {
                gpu.MarkFailed(found);
            }
            return worker;
        }
        catch (Exception error)
        {
            // A failed start must look the same to the caller whatever caused it:
            // an UnavailableException.
            await worker.DisposeAsync().ConfigureAwait(false);
            // Cancellation is rethrown as it is, so the caller sees a cancelled request rather
            // than an unavailable worker.
            if (token.IsCancellationRequested)
            {
                throw;
            }
            throw new UnavailableException(error.Message, error);
        }
    }

    async Task<Reply> ReadAsync(CancellationToken token)
    {
        // Native output is not rare here: the ONNX runtime writes its own warnings.
        // Those lines are not our protocol.
        string? line;
        do
        {
            // A null line means the child closed its output, which the caller reads as a crash
            // through the IOException.
            line = await process.StandardOutput.ReadLineAsync(token).ConfigureAwait(false);
            if (line is null)
            {
                throw new IOException(Localized.T(
                    "the transcription process exited unexpectedly.",
                    "il processo di trascrizione si è chiuso inaspettatamente."));
            }
        }
        while (!line.StartsWith(Prefix, StringComparison.Ordinal));
        // Everything after the prefix must be a single JSON object on that line; a reply spread
        // over several lines would be lost.
        var reply = JsonSerializer.Deserialize<Reply>(line[Prefix.Length..])
                    ?? throw new IOException("Empty transcription reply.");
        // A recognition failure is the worker's to report; it did not die.
        if (reply.Error is not null)
        {
            throw new ReplyException(reply.Error);
        }
        return reply;
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            if (!process.HasExited)
            {
                // Kill(true) also ends any processes the worker started.
                process.Kill(true);
            }
        }
        catch (InvalidOperationException)
        {
            // Already gone.
        }
        // Waiting for the exit before awaiting the stderr drain lets that drain finish at end of
        // stream instead of hanging.
        await process.WaitForExitAsync().ConfigureAwait(false);
        try
        {
            await errors.ConfigureAwait(false);
        }
        catch (IOException)
        {
            // The pipe closed with the process.
        }
        await input.DisposeAsync().ConfigureAwait(false);
        process.Dispose();
    }

    internal sealed class UnavailableException : Exception
    {
        public UnavailableException(string message, Exception? inner = null) : base(message, inner) { }
    }

    /// <summary>a failure the worker reported itself; the process is still alive.</summary>
    internal sealed class ReplyException : Exception
    {
        public ReplyException(string message) : base(message) { }
    }

    internal sealed record Request(
        string Path, long FromMs, long ToMs, string Language, bool Words, int Threads,
        string? VoiceModel = null, string? TurnsModel = null, string? PrintModel = null, long[][]? Ranges = null);
    internal sealed record Segment(long StartMs, long EndMs, string Text, int Voice = 0);
    internal sealed record Word(long StartMs, long EndMs, string Text);

    /// <summary>
    /// One answer per request. <see cref="Backend"/> is what was loaded; it is reported at start-up
    /// too, so that a CPU fallback is known rather than guessed at.
    /// </summary>
    internal sealed record Reply(
        IReadOnlyList<Segment> Segments, IReadOnlyList<Word> Words, string? Text,
        string? Error = null, string? Backend = null, string? GpuFailure = null,
        IReadOnlyList<string>? Prints = null);

    public static int Main(string[] arguments)
    {
        // Answers are read by another process on the other end of a pipe, and the console's own
        // encoding would garble them.
        Console.OutputEncoding = new UTF8Encoding(false);

        void Answer(Reply reply)
        {
            Console.WriteLine(Prefix + JsonSerializer.Serialize(reply));
            Console.Out.Flush();
        }

        NativeSpeechRuntime runtime;
        try
        {
            // On "auto" this probes whether the GPU really works, before the first file arrives.
            runtime = new NativeSpeechRuntime(arguments[1], arguments[2],
                int.Parse(arguments[3], CultureInfo.InvariantCulture), arguments[4]);
        }
        catch (Exception error)
        {
            // An error on the readiness line makes the parent's StartAsync throw, so the start is
            // reported as unavailable.
            Answer(new Reply(null, null, null, error.Message));
            return 1;
        }
        using var recognizer = runtime;
        // Says what was loaded before any request.
        Answer(new Reply(
            Array.Empty<Segment>(), Array.Empty<Word>(), "", null, runtime.Backend, runtime.GpuFailure));

        using var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        NativeSpeechRuntime.VoiceDetector? detector = null;
        NativeSpeechRuntime.Diarizer? diarizer = null;
        InferenceSession? printer = null;
        string? line;
        while ((line = input.ReadLine()) is not null)
        {
            try
            {
                var request = JsonSerializer.Deserialize<Request>(line)
                              ?? throw new InvalidDataException("Empty request.");
                // Voice turns and voice prints work on the whole file.
                if (request.TurnsModel is { } turns)
                {
                    // The diarizer, detector and printer are each built on first use and kept for
                    // the life of the process; later requests reuse them with whatever model the
                    // first request named.
                    diarizer ??= new(arguments[1], turns);
                    Answer(new(
                        diarizer.Turns(
                            AudioPreprocessor.ReadMonoSamples(request.Path, CancellationToken.None),
                            request.Threads, CancellationToken.None)
                        .Select(turn => new Segment(turn.StartMs, turn.EndMs, "", turn.Voice)).ToArray(),
                        Array.Empty<Word>(), "", null, runtime.Backend, null));
                    continue;
                }
                if (request.PrintModel is { } prints)
                {
                    printer ??= VoicePrinter.Open(prints, request.Threads);
                    Answer(new(
                        Array.Empty<Segment>(), Array.Empty<Word>(), "", null, runtime.Backend, null,
                        VoicePrinter.Prints(
                            printer, AudioPreprocessor.ReadMonoSamples(request.Path, CancellationToken.None),
                            request.Ranges ?? [])));
                    continue;
                }
                // Only from here on: the load cost is fixed, but each recognition's fan-out must
                // now be the share of the machine asked of it.
                runtime.UseThreads(request.Threads);
                // The range is read before the voice model branch, so speech detection only sees
                // the requested window.
                var samples = ReadRange(request.Path, request.FromMs, request.ToMs);
                if (request.VoiceModel is { } path)
                {
                    detector ??= new NativeSpeechRuntime.VoiceDetector(
                        arguments[1], path, request.Threads);
                    Answer(new Reply(detector.Speech(samples).Select(
                        range => new Segment(range.StartMs, range.EndMs, "")).ToArray(),
                        Array.Empty<Word>(), "", null, runtime.Backend));
                    continue;
                }
                string? failure = null;
                (var segments, var words, var text) =
                    RecognizeWithFallback(runtime, request.Language, request.Words, samples, ref failure);
                Answer(new Reply(
                    segments.Select(segment => new Segment(segment.StartMs, segment.EndMs, segment.Text)).ToArray(),
                    words.Select(word => new Word(word.StartMs, word.EndMs, word.Text)).ToArray(),
                    text, null, runtime.Backend, failure));
            }
            catch (Exception error)
            {
                // A failing request is answered with an error and the loop goes on, so one bad
                // file does not cost the loaded weights.
                Answer(new Reply(null, null, null, error.Message));
            }
        }
        return 0;
    }

    /// <summary>
    /// Runs one decode and, once, again on the CPU when the GPU rejects it.
    /// The reason is handed back so that the answer carries it and the GPU failure is recorded.
    /// </summary>
    static (IReadOnlyList<TranscriptSegment> Segments, IReadOnlyList<TimedWord> Words, string Text) RecognizeWithFallback(
        NativeSpeechRuntime runtime, string? language, bool words, ReadOnlySpan<float> samples,
        ref string? failure)
    {
        try
        {
            return runtime.Recognize(samples, language, words, CancellationToken.None);
        }
        catch (InvalidDataException error) when (runtime.OnGpu)
        {
            failure = "run: " + error.Message;
            // After this call the runtime stays on the CPU for every later request of this
            // process, and the failure reaches the parent through the reply.
            runtime.ReloadOnCpu(failure);
            return runtime.Recognize(samples, language, words, CancellationToken.None);
        }
    }

    /// <summary>
    /// One loudness value per 20 ms frame of 320 samples, taken the same way the on-device path takes
    /// it (<see cref="SpeechActivity.FrameDb"/>), read in blocks rather than the whole file held at once.
    /// </summary>
    internal static IReadOnlyList<double> FrameLoudness(string path, CancellationToken token)
    {
        using var reader = new WaveFileReader(path);
        if (reader.WaveFormat is not { SampleRate: 16000, Channels: 1, BitsPerSample: 16 })
        {
            throw new InvalidDataException("Expected 16 kHz mono PCM16 audio.");
        }
        // Ten seconds of audio per read: 16000 samples × 2 bytes × 10 = 320000 bytes, an exact
        // multiple of 320-sample frames, so frames only fall short at the end of the file.
        var bytes = new byte[16000 * sizeof(short) * 10];
        var batch = new float[320];
        var measured = new List<double>((int)(reader.SampleCount / 320) + 1);
        int read;
        while ((read = reader.Read(bytes, 0, bytes.Length)) > 0)
        {
            token.ThrowIfCancellationRequested();
            int samples = read / sizeof(short);
            for (int offset = 0; offset < samples; offset += 320)
            {
                // The last frame may be shorter than 320 samples and is still measured over what
                // it has.
                int count = Math.Min(320, samples - offset);
                for (int scan = 0; scan < count; scan++)
                {
                    batch[scan] = BitConverter.ToInt16(bytes, (offset + scan) * sizeof(short)) / 32768f;
                }
                measured.Add(SpeechActivity.FrameDb(batch.AsSpan(0, count)));
            }
        }
        return measured;
    }

    static float[] ReadRange(string path, long fromMs, long toMs)
    {
        using var reader = new WaveFileReader(path);
        if (reader.WaveFormat is not { SampleRate: 16000, Channels: 1, BitsPerSample: 16 })
        {
            throw new InvalidDataException("Expected 16 kHz mono PCM16 audio.");
        }

        // Sixteen samples per millisecond at 16 kHz; for example 2500 ms starts at sample 40000.
        // Both ends are clamped to the file, and the end is never before the start, so a reversed
        // range gives no samples rather than a negative length.
        var first = Math.Clamp(fromMs * 16, 0, reader.SampleCount);
        var last = Math.Clamp(toMs * 16, first, reader.SampleCount);
        reader.Position = first * sizeof(short);
        // checked throws if the range is too long for one array instead of wrapping to a wrong
        // size.
        var bytes = new byte[checked((int)(last - first) * sizeof(short))];
        reader.ReadExactly(bytes);
        var result = new float[bytes.Length / sizeof(short)];
        for (var index = 0; index < result.Length; index++)
        {
            result[index] = BitConverter.ToInt16(bytes, index * sizeof(short)) / 32768f;
        }
        return result;
    }
}

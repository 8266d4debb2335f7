/*
 * Wraps a native speech library through P/Invoke for speech recognition, voice-activity detection
 * and speaker diarization. A one-time, process-wide setup points the library name at a runtime
 * directory, checks the library's version and struct sizes, and loads its backends. A recognition
 * model and session are then built; an automatic-backend load falls back to the CPU when it fails.
 * Recognize passes float samples through RunOffline and copies segments, words and full text into
 * managed records. The nested Diarizer and VoiceDetector load their own CPU models through the
 * same setup, and every native handle is zeroed once freed, so a second Dispose does nothing.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Telranex.Core.Processing;

namespace Telranex.App;

internal sealed class NativeSpeechRuntime : IDisposable
{
    /// <summary>
    /// Native handle of the loaded model, zero when none. The session is built on it, so Dispose
    /// and ReloadOnCpu free the session first.
    /// </summary>
    private nint model;
    /// <summary>
    /// Recognition session built on model. UseThreads replaces it, and zero means none exists.
    /// </summary>
    private nint session;

    /// <summary>
    /// Setup must run before any load, because the resolver and backends are prepared there. If a
    /// load or session init throws, Dispose frees whatever handle was already made and the
    /// exception is rethrown, so a failed constructor keeps no native memory.
    /// </summary>
    internal NativeSpeechRuntime(string runtimeDirectory, string modelPath, int threads, string backend)
    {
        this.modelPath = modelPath;
        InitializeRuntime(runtimeDirectory);
        try
        {
            // Only the exact string "auto" tries the automatic backend. Any other value, including
            // "gpu" or "Auto", loads on the CPU.
            if (backend == "auto")
                LoadAutoModel(modelPath, out model);
            else
                LoadCpuModel(modelPath, out model);
            SessionParams parameters = new();
            Native.transcribe_session_params_init(ref parameters);
            // Zero or negative counts become 1, so -4 runs one thread.
            parameters.n_threads = Math.Max(1, threads);
            Check(Native.transcribe_session_init(model, ref parameters, out session));
            // Stores the count actually used, so UseThreads can skip a rebuild when asked for the
            // same count.
            sessionThreads = parameters.n_threads;
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// The version string reported by the library must equal this exactly, or setup throws before
    /// any struct check.
    /// </summary>
    private const string RuntimeVersion = "0.4.1";
    /// <summary>
    /// Guards initialized and resolverInstalled. The setup is static, so the main runtime, Diarizer
    /// and VoiceDetector share it, and the first runtimeDirectory given is the one the resolver
    /// keeps.
    /// </summary>
    private static readonly Lock initialization = new();
    private static bool initialized;
    /// <summary>
    /// Tracked apart from initialized because an assembly's import resolver can be set only once.
    /// If a later check throws, a retry skips reinstalling it and repeats only the checks.
    /// </summary>
    private static bool resolverInstalled;
    /// <summary>
    /// Kept so ReloadOnCpu can load the same file again.
    /// </summary>
    private readonly string modelPath;
    /// <summary>
    /// Thread count of the current session, compared by UseThreads.
    /// </summary>
    private int sessionThreads;

    /// <summary>
    /// Any failure leaves initialized false, so the next constructor runs the checks again.
    /// </summary>
    private static unsafe void InitializeRuntime(string runtimeDirectory)
    {
        using (initialization.EnterScope())
        {
            if (initialized) return;
            if (!resolverInstalled)
            {
                // Only the "telranex-transcribe" import name is redirected to transcribe.dll in the
                // runtime directory; returning zero for any other name leaves default probing in
                // place. The dependency search flag lets the runtime's own backend libraries load
                // from that same directory.
                NativeLibrary.SetDllImportResolver(typeof(NativeSpeechRuntime).Assembly,
                    (name, assembly, _) => name == Native.Library
                        ? NativeLibrary.Load(Path.Combine(runtimeDirectory, "transcribe.dll"),
                            assembly, DllImportSearchPath.UseDllDirectoryForDependencies)
                        : nint.Zero);
                resolverInstalled = true;
            }
            // This is the first native call, so it is the point where the resolver loads the
            // library.
            if (Marshal.PtrToStringUTF8(Native.transcribe_version()) != RuntimeVersion)
                throw new InvalidDataException("The speech runtime must be transcribe.cpp " + RuntimeVersion + ".");
            // For each id the library reports its own struct size, which must equal the managed
            // struct's size. Otherwise fields read or written through ref would land at the wrong
            // offsets.
            CheckSize(0, sizeof(ModelLoadParams));
            CheckSize(1, sizeof(SessionParams));
            CheckSize(2, sizeof(RunParams));
            CheckSize(6, sizeof(Segment));
            CheckSize(7, sizeof(Word));
            CheckSize(14, sizeof(SpeakerSegment));
            CheckSize(17, sizeof(DiarizeSessionParams));
            // Backends are loaded last, from the same directory, and only then is setup marked
            // done.
            Check(Native.transcribe_init_backends(runtimeDirectory));
            initialized = true;
        }
    }

    /// <summary>
    /// Static so Diarizer and VoiceDetector can share it. Native defaults fill the parameters, and
    /// only backend is changed, to 1 for the CPU. A nonzero status throws through Check.
    /// </summary>
    private static void LoadCpuModel(string modelPath, out nint model)
    {
        const int Cpu = 1;
        ModelLoadParams parameters = new();
        Native.transcribe_model_load_params_init(ref parameters);
        parameters.backend = Cpu;
        Check(Native.transcribe_model_load_file(modelPath, ref parameters, out model));
    }

    /// Why the GPU attempt failed, when it did.
    internal string? GpuFailure { get; private set; }

    /// <summary>
    /// Tries backend 0. On success GpuFailure stays null, even if the automatic choice turned out
    /// to be the CPU; OnGpu tells which. On failure the status text goes into GpuFailure and a CPU
    /// load is tried, which throws if it also fails.
    /// </summary>
    private void LoadAutoModel(string modelPath, out nint loaded)
    {
        const int Auto = 0;
        ModelLoadParams parameters = new();
        Native.transcribe_model_load_params_init(ref parameters);
        parameters.backend = Auto;
        int status = Native.transcribe_model_load_file(modelPath, ref parameters, out loaded);
        if (status == 0) return;
        // No GPU or the load broke mid-way: a working CPU model beats none.
        GpuFailure = "load: " + Marshal.PtrToStringUTF8(Native.transcribe_status_string(status));
        LoadCpuModel(modelPath, out loaded);
    }

    /// The backend the loaded model actually runs on ("cpu…" or a GPU device).
    internal string Backend => Marshal.PtrToStringUTF8(Native.transcribe_model_backend(model)) ?? "";
    /// <summary>
    /// An empty name counts as not on a GPU. So does any name starting with "cpu" in any case:
    /// "CPU" gives false, and any other non-empty name gives true. Each use of Backend calls into
    /// the library again.
    /// </summary>
    internal bool OnGpu => Backend.Length > 0 && !Backend.StartsWith("cpu", StringComparison.OrdinalIgnoreCase);

    /// Re-home everything to the CPU backend, after a GPU failure discovered
    /// at run time.
    internal void ReloadOnCpu(string reason)
    {
        GpuFailure = reason;
        // The count is saved before teardown so the new session gets the same thread count.
        int threads = sessionThreads;
        // The session is freed before the model it was built on.
        if (session != nint.Zero) { Native.transcribe_session_free(session); session = nint.Zero; }
        if (model != nint.Zero) { Native.transcribe_model_free(model); model = nint.Zero; }
        LoadCpuModel(modelPath, out model);
        // With session already zero, UseThreads rebuilds anyway. The reset means a failed rebuild
        // leaves 0 here instead of a count for a session that is gone.
        sessionThreads = 0;
        UseThreads(threads);
    }

    /// Speaker turns over the samples, from a model loaded on the CPU for
    /// this call only.
    internal static IReadOnlyList<SpeakerTurn> Diarize(string runtimeDirectory, string modelPath,
        ReadOnlySpan<float> samples, int threads, CancellationToken cancellationToken,
        Action<int>? chunkStarted = null)
    {
        // Empty input returns before any model is loaded, and a cancelled token throws before the
        // costly load.
        if (samples.IsEmpty) return [];
        cancellationToken.ThrowIfCancellationRequested();
        // The using statement frees the diarization model as soon as the turns are read.
        using var diarizer = new Diarizer(runtimeDirectory, modelPath);
        return diarizer.Turns(samples, threads, cancellationToken, chunkStarted);
    }

    /// <summary>
    /// Holds only a CPU model. Each Turns call creates and frees its own diarization session, so
    /// one instance can serve several calls.
    /// </summary>
    internal sealed class Diarizer : IDisposable
    {
        private nint model;

        internal Diarizer(string runtimeDirectory, string modelPath)
        {
            NativeSpeechRuntime.InitializeRuntime(runtimeDirectory);
            NativeSpeechRuntime.LoadCpuModel(modelPath, out model);
        }

        internal unsafe IReadOnlyList<SpeakerTurn> Turns(ReadOnlySpan<float> samples, int threads,
            CancellationToken cancellationToken, Action<int>? chunkStarted = null)
        {
            if (samples.IsEmpty) return [];
            // Starts at zero so the finally block has a defined handle to free even when session
            // init throws.
            nint diarization = nint.Zero;
            try
            {
                DiarizeSessionParams parameters = new();
                Native.transcribe_diarize_session_params_init(ref parameters);
                // Same clamp as recognition: a count below 1 becomes 1.
                parameters.n_threads = Math.Max(1, threads);
                Check(Native.transcribe_diarize_session_init(model, ref parameters, out diarization));
                // The runtime polls the callback during the run; a cancelled
                // token stops it.
                int asked = 0;
                // The first poll is skipped: the later ones report each chunk.
                Native.AbortCallback abort = _ =>
                {
                    // The first poll reports nothing; each later poll n calls chunkStarted with n
                    // - 2. For example, polls 1, 2 and 3 report nothing, 0, then 1.
                    if (asked++ > 0) chunkStarted?.Invoke(asked - 2);
                    return cancellationToken.IsCancellationRequested;
                };
                // The callback is registered before the run so it is in place for every poll.
                Native.transcribe_diarize_set_abort_callback(diarization, abort, nint.Zero);
                int status;
                fixed (float* pcm = samples)
                {
                    status = Native.transcribe_diarize_run(diarization, pcm, samples.Length, nint.Zero);
                }
                // The delegate reaches native code only as a function pointer. Keeping it
                // reachable until after the run stops the collector from reclaiming it while the
                // library may still call it.
                GC.KeepAlive(abort);
                // Cancellation is checked before the status, so a cancelled run throws
                // OperationCanceledException rather than an error built from the abort's status.
                cancellationToken.ThrowIfCancellationRequested();
                Check(status);
                int count = Native.transcribe_diarize_n_segments(diarization);
                List<SpeakerTurn> turns = new(count);
                for (int i = 0; i < count; i++)
                {
                    // The size field tells the library how large the receiving struct is.
                    SpeakerSegment segment = new() { size = (ulong)sizeof(SpeakerSegment) };
                    Check(Native.transcribe_diarize_get_segment(diarization, i, ref segment));
                    // Drops turns with speaker_id 0 or below and empty or reversed spans. A
                    // segment from 1000 to 1000 ms is skipped.
                    if (segment.speaker_id > 0 && segment.end_ms > segment.start_ms)
                        turns.Add(new SpeakerTurn(segment.start_ms, segment.end_ms, segment.speaker_id));
                }
                // The session is freed in finally whether the run succeeds, throws or is
                // cancelled.
                return turns;
            }
            finally { Native.transcribe_diarize_session_free(diarization); }
        }

        public void Dispose()
        {
            // Only the model is held here, since sessions live inside Turns.
            if (model != nint.Zero) { Native.transcribe_model_free(model); model = nint.Zero; }
        }
    }

    /// The voice detector: always on the CPU.
    internal sealed class VoiceDetector : IDisposable
    {
        /// <summary>
        /// Voice-detection model, loaded on the CPU.
        /// </summary>
        private nint model;
        /// <summary>
        /// Session built on model, reused by every Speech call.
        /// </summary>
        private nint session;

        internal unsafe VoiceDetector(string runtimeDirectory, string modelPath, int threads)
        {
            NativeSpeechRuntime.InitializeRuntime(runtimeDirectory);
            // These struct sizes are checked on each construction, outside the shared setup, so
            // recognition alone never checks them.
            CheckSize(25, sizeof(VadSessionParams));
            CheckSize(26, sizeof(VadParams));
            CheckSize(27, sizeof(VadResult));
            CheckSize(28, sizeof(VadSegment));
            try
            {
                LoadCpuModel(modelPath, out model);
                VadSessionParams parameters = new();
                Native.transcribe_vad_session_params_init(ref parameters);
                parameters.n_threads = Math.Max(1, threads);
                // If this or the load fails, Dispose frees what exists, in session-then-model
                // order.
                Check(Native.transcribe_vad_session_init(model, ref parameters, out session));
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// Speech intervals in the recording, in milliseconds.
        internal unsafe IReadOnlyList<SpeechRange> Speech(ReadOnlySpan<float> samples)
        {
            // Empty input returns with no native call.
            if (samples.IsEmpty) return [];
            VadParams parameters = new();
            // Native defaults are used unchanged for thresholds and durations.
            Native.transcribe_vad_params_init(ref parameters);
            fixed (float* pcm = samples)
                Check(Native.transcribe_vad_run(session, pcm, samples.Length, ref parameters));
            VadResult result = new();
            // The result struct is initialized by the library before it is filled.
            Native.transcribe_vad_result_init(ref result);
            Check(Native.transcribe_vad_get_result(session, ref result));
            // Sized from the reported segment count, so no list growth is needed.
            List<SpeechRange> kept = new(result.n_segments);
            for (int index = 0; index < result.n_segments; index++)
            {
                VadSegment segment = new();
                Native.transcribe_vad_segment_init(ref segment);
                Check(Native.transcribe_vad_get_segment(session, index, ref segment));
                // Samples at 16 kHz: sixteen to the millisecond.
                if (segment.end_sample > segment.start_sample)
                    kept.Add(new SpeechRange(segment.start_sample / 16, segment.end_sample / 16));
            }
            return kept;
        }

        public void Dispose()
        {
            // Session before model, as in the outer Dispose.
            if (session != nint.Zero) { Native.transcribe_vad_session_free(session); session = nint.Zero; }
            if (model != nint.Zero) { Native.transcribe_model_free(model); model = nint.Zero; }
        }
    }

    /// Moves the recognition session to a new thread count, keeping the
    /// loaded weights (the expensive part).
    internal void UseThreads(int threads)
    {
        // A count below 1 is raised to 1 before the comparison, so 0 and 1 count as the same
        // request.
        threads = Math.Max(1, threads);
        // An unchanged count keeps the current session; any other count, or no session, frees it
        // and builds a new one on the same model.
        if (threads == sessionThreads && session != nint.Zero) return;
        if (session != nint.Zero) { Native.transcribe_session_free(session); session = nint.Zero; }
        SessionParams parameters = new();
        Native.transcribe_session_params_init(ref parameters);
        parameters.n_threads = threads;
        // If init fails, session stays zero and sessionThreads keeps its old value; the next call
        // builds the session again, whatever its count.
        Check(Native.transcribe_session_init(model, ref parameters, out session));
        sessionThreads = threads;
    }

    /// Recognises the samples; `words` additionally returns the timing of
    /// each word.
    internal unsafe (IReadOnlyList<TranscriptSegment> Segments, IReadOnlyList<TimedWord> Words, string Text)
        Recognize(ReadOnlySpan<float> samples, string? language, bool words, CancellationToken token)
    {
        if (samples.IsEmpty)
            return ([], [], "");
        RunParams run = new();
        Native.transcribe_run_params_init(ref run);
        // Word-level timestamps are requested only when words is true; otherwise coarse ones are.
        run.timestamps = words ? Native.TranscribeTimestampsWords : Native.TranscribeTimestampsCoarse;
        // A null language passes a zero pointer, leaving the choice to the library's defaults.
        // Otherwise a UTF-8 copy is made in unmanaged memory.
        run.language = language == null ? nint.Zero : Marshal.StringToCoTaskMemUTF8(language);
        try
        {
            RunOffline(samples, ref run, token);
        }
        finally { Marshal.FreeCoTaskMem(run.language); }
        List<TranscriptSegment> segments = [];
        // The segment count is read from the session on each pass of the loop.
        for (int index = 0; index < Native.transcribe_n_segments(session); index++)
        {
            Segment segment = new() { size = (ulong)sizeof(Segment) };
            Check(Native.transcribe_get_segment(session, index, ref segment));
            // Text is trimmed, and null or blank segments are skipped.
            string? text = Marshal.PtrToStringUTF8(segment.text)?.Trim();
            if (text is { Length: > 0 })
                segments.Add(new TranscriptSegment(segment.start_ms, Math.Max(segment.start_ms, segment.end_ms), text));
        }
        List<TimedWord> timed = [];
        // Words are read only when requested, since only then were word timestamps asked for.
        if (words)
        {
            for (int index = 0; index < Native.transcribe_n_words(session); index++)
            {
                Word word = new() { size = (ulong)sizeof(Word) };
                Check(Native.transcribe_get_word(session, index, ref word));
                string? text = Marshal.PtrToStringUTF8(word.text)?.Trim();
                if (text is { Length: > 0 })
                    timed.Add(new TimedWord(word.start_ms, Math.Max(word.start_ms, word.end_ms), text));
            }
        }
        // The session's full text is trimmed separately; a null pointer gives "".
        return (segments, timed, Marshal.PtrToStringUTF8(Native.transcribe_full_text(session))?.Trim() ?? "");
    }

    /// Runs one decode: the abort callback reports when `token` is cancelled,
    /// so a stopped conversion abandons its recognition.
    private unsafe void RunOffline(ReadOnlySpan<float> samples, ref RunParams run,
        CancellationToken token)
    {
        // A new callback is set on the session before each run, bound to this call's token.
        Native.AbortCallback cancel = _ => token.IsCancellationRequested;
        Native.transcribe_set_abort_callback(session, cancel, nint.Zero);
        int status;
        fixed (float* pcm = samples)
        {
            status = Native.transcribe_run(session, pcm, samples.Length, ref run);
        }
        // Keeps the delegate reachable until the native run has returned.
        GC.KeepAlive(cancel);
        // A cancelled token throws before the status is checked, so cancellation is never reported
        // as a runtime error.
        token.ThrowIfCancellationRequested();
        Check(status);
    }

    public void Dispose()
    {
        // Handles are zeroed after freeing, so later calls skip them.
        if (session != nint.Zero) { Native.transcribe_session_free(session); session = nint.Zero; }
        if (model != nint.Zero) { Native.transcribe_model_free(model); model = nint.Zero; }
    }

    private static void CheckSize(int id, int expected)
    {
        // The native size is compared against the managed sizeof result. Any difference throws,
        // naming only the id.
        if ((nint)Native.transcribe_abi_struct_size(id) != expected)
            throw new InvalidDataException($"Speech runtime ABI mismatch (struct {id}).");
    }

    private static void Check(int status)
    {
        // Status 0 means success. Any other value throws with the library's own text for that
        // status.
        if (status == 0) return;
        throw new InvalidDataException("Local speech runtime: " + Marshal.PtrToStringUTF8(Native.transcribe_status_string(status)));
    }

    private static class Native
    {
        /// <summary>
        /// Every import below names this library. The resolver installed during setup maps the name
        /// to a file in the runtime directory.
        /// </summary>
        public const string Library = "telranex-transcribe";
        /// <summary>
        /// These values are written to RunParams.timestamps by Recognize.
        /// </summary>
        public const int TranscribeTimestampsCoarse = 1;
        public const int TranscribeTimestampsWords = 3;

        [DllImport(Library)]
        public static extern nint transcribe_version();
        [DllImport(Library)]
        public static extern nint transcribe_status_string(int status);
        [DllImport(Library)]
        public static extern nuint transcribe_abi_struct_size(int id);
        [DllImport(Library)]
        public static extern int transcribe_init_backends([MarshalAs(UnmanagedType.LPUTF8Str)] string directory);
        [DllImport(Library)]
        public static extern void transcribe_model_load_params_init(ref ModelLoadParams parameters);
        [DllImport(Library)]
        public static extern int transcribe_model_load_file([MarshalAs(UnmanagedType.LPUTF8Str)] string path,
            ref ModelLoadParams parameters, out nint model);
        [DllImport(Library)]
        public static extern void transcribe_model_free(nint model);
        [DllImport(Library)]
        public static extern nint transcribe_model_backend(nint model);
        [DllImport(Library)]
        public static extern void transcribe_session_params_init(ref SessionParams parameters);
        [DllImport(Library)]
        public static extern int transcribe_session_init(nint model, ref SessionParams parameters, out nint session);
        [DllImport(Library)]
        public static extern void transcribe_session_free(nint session);
        [DllImport(Library)]
        public static extern void transcribe_run_params_init(ref RunParams parameters);
        [DllImport(Library)]
        public static extern void transcribe_set_abort_callback(nint session, AbortCallback callback, nint userData);
        [DllImport(Library)]
        public static unsafe extern int transcribe_run(nint session, float* pcm, int count, ref RunParams run);
        [DllImport(Library)]
        public static extern nint transcribe_full_text(nint session);
        [DllImport(Library)]
        public static extern int transcribe_n_segments(nint session);
        [DllImport(Library)]
        public static extern int transcribe_get_segment(nint session, int index, ref Segment segment);
        [DllImport(Library)]
        public static extern int transcribe_n_words(nint session);
        [DllImport(Library)]
        public static extern int transcribe_get_word(nint session, int index, ref Word word);
        [DllImport(Library)]
        public static extern void transcribe_vad_session_params_init(ref VadSessionParams parameters);
        [DllImport(Library)]
        public static extern void transcribe_vad_params_init(ref VadParams parameters);
        [DllImport(Library)]
        public static extern void transcribe_vad_result_init(ref VadResult result);
        [DllImport(Library)]
        public static extern void transcribe_vad_segment_init(ref VadSegment segment);
        [DllImport(Library)]
        public static extern int transcribe_vad_session_init(nint model, ref VadSessionParams parameters,
            out nint session);
        [DllImport(Library)]
        public static extern void transcribe_vad_session_free(nint session);
        [DllImport(Library)]
        public static unsafe extern int transcribe_vad_run(nint session, float* pcm, int count, ref VadParams parameters);
        [DllImport(Library)]
        public static extern int transcribe_vad_get_result(nint session, ref VadResult result);
        [DllImport(Library)]
        public static extern int transcribe_vad_get_segment(nint session, int index, ref VadSegment segment);
        [DllImport(Library)]
        public static extern void transcribe_diarize_session_params_init(ref DiarizeSessionParams parameters);
        [DllImport(Library)]
        public static extern int transcribe_diarize_session_init(nint model, ref DiarizeSessionParams parameters,
            out nint session);
        [DllImport(Library)]
        public static extern void transcribe_diarize_session_free(nint session);
        [DllImport(Library)]
        public static extern void transcribe_diarize_set_abort_callback(nint session, AbortCallback callback,
            nint userData);
        [DllImport(Library)]
        public static unsafe extern int transcribe_diarize_run(nint session, float* pcm, int count, nint parameters);
        [DllImport(Library)]
        public static extern int transcribe_diarize_n_segments(nint session);
        [DllImport(Library)]
        public static extern int transcribe_diarize_get_segment(nint session, int index,
            ref SpeakerSegment segment);
        /// <summary>
        /// Cdecl, with the bool marshalled as one byte. Returning true asks the running decode or
        /// diarization to stop.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public delegate bool AbortCallback(nint userData);
    }

    /// <summary>
    /// Each struct below mirrors a native struct field for field. CheckSize compares total sizes
    /// only, so a reordered field of the same size would not be caught.
    /// </summary>
    private struct DiarizeSessionParams
    {
        /// <summary>
        /// Filled by the params init call, like size in the other parameter structs.
        /// </summary>
        public ulong size;
        public int n_threads;
    }

    private struct ModelLoadParams
    {
        public ulong size;
        public int backend;
        public nint device;
        public byte no_mmap;
    }

    private struct VadParams
    {
        public ulong size;
        public double threshold;
        public double neg_threshold;
        public int min_speech_ms;
        public int min_silence_ms;
        public int speech_pad_ms;
        public int max_speech_ms;
    }

    private struct SessionParams
    {
        public ulong size;
        public int n_threads;
        public int kv_type;
        public int n_ctx;
    }

    private struct RunParams
    {
        public ulong size;
        public int task;
        public int timestamps;
        public int pnc;
        public int itn;
        public int diarize;
        /// <summary>
        /// Pointer to a UTF-8 string owned by Recognize for the length of one run.
        /// </summary>
        public nint language;
        public nint target_language;
        public byte keep_special_tags;
        public nint family;
        public int spec_k_drafts;
        public nint vocabulary;
        public int n_vocabulary;
        public nint prompt;
        public nint prefix;
    }

    private struct Segment
    {
        public ulong size;
        public long start_ms;
        public long end_ms;
        public int first_word;
        public int n_words;
        public int first_token;
        public int n_tokens;
        /// <summary>
        /// Pointer to UTF-8 text read right after the segment is fetched; it is never freed here.
        /// </summary>
        public nint text;
        public int speaker_id;
    }
    private struct Word
    {
        public ulong size;
        public long start_ms;
        public long end_ms;
        public int seg_index;
        public int first_token;
        public int n_tokens;
        /// <summary>
        /// Read right after the word is fetched, like Segment.text.
        /// </summary>
        public nint text;
    }
    private struct SpeakerSegment
    {
        public ulong size;
        public long start_ms;
        public long end_ms;
        public int speaker_id;
        /// <summary>
        /// Not used when building SpeakerTurn.
        /// </summary>
        public float confidence;
    }
    private struct VadSessionParams
    {
        public ulong size;
        public int n_threads;
    }
    private struct VadResult
    {
        public ulong size;
        public int n_probs;
        public long first_frame;
        /// <summary>
        /// Number of segments that Speech reads one by one.
        /// </summary>
        public int n_segments;
    }
    private struct VadSegment
    {
        public ulong size;
        /// <summary>
        /// Sample offsets, turned into milliseconds by dividing by 16.
        /// </summary>
        public long start_sample;
        public long end_sample;
    }
}

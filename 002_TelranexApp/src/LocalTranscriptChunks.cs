using System.IO;
using Telranex.Core.Configuration;
using Telranex.Core.Processing;
using Telranex.Core.Services;
using Telranex.Core.Sessions;
using Telranex.Core.Storage;

namespace Telranex.App;

sealed partial class LocalTranscriptChunks : IAsyncDisposable
{
    /// <summary>
    /// Audio is cut into 60000 ms blocks; ContextMs and SharedMs are margins in milliseconds around
    /// a block boundary.
    /// </summary>
    const int BlockMs = 60_000, ContextMs = 3000, SharedMs = 300;
    const string MicrophoneCache = ".live-mic.json", SystemCache = ".live-system.json";
    const string SingleCache = ".live-source.json", SingleWave = ".live-source.wav";

    readonly IRecordingAudioSource capture;
    readonly Func<AppSettings> settings;
    readonly Func<AppSettings, ITranscriptionEngine> createEngine;
    readonly VoiceLibrary? knownVoices;
    /// <summary>
    /// Serialises starting and stopping so only one worker and one cancellation source exist at a
    /// time.
    /// </summary>
    readonly SemaphoreSlim transitions = new(1);
    (SessionHandle Session, string Engine, string? Language, bool RemoveEcho)? active;
    CancellationTokenSource? cancellation;
    Task worker = Task.CompletedTask;
    volatile bool disposed;
    const int MaximumBlockFailures = 3;

    internal event EventHandler<string>? CheckpointCommitted;

    internal LocalTranscriptChunks(
        IRecordingAudioSource capture,
        Func<AppSettings> settings,
        Func<AppSettings, ITranscriptionEngine> createEngine,
        VoiceLibrary? knownVoices = null)
    {
        this.capture = capture;
        this.settings = settings;
        this.createEngine = createEngine;
        this.knownVoices = knownVoices;
        capture.CaptureStarted += OnStarted;
        capture.CaptureStopping += StopAsync;
    }

    /// <summary>
    /// Fire-and-forget, because the capture event handler cannot await the refresh.
    /// </summary>
    void OnStarted(object? sender, EventArgs args) => _ = RefreshAsync();

    internal async Task RefreshAsync()
    {
        await transitions.WaitAsync().ConfigureAwait(false);
        try
        {
            var settings = this.settings();
            // A handle is taken only while transcription is enabled, capture runs and this object
            // is not disposed; otherwise the refresh just stops any worker.
            var handle = !disposed && settings.Transcription.Enabled && capture.IsRunning
                ? capture.Session : null;
            // A stop may be running while Record has started the next session.
            var engine = handle is null ? null : createEngine(settings);
            var language = LanguageKey(settings.Transcription.Language);
            var removeEcho = settings.TranscriptEchoFilter;
            // Leaves a live worker alone when session, engine name, language and echo setting all
            // match; any change restarts it.
            if (handle is not null && engine is not null && active is (var session, var name,
                var languageKey, var withoutEcho) && session == handle && name == engine.Name
                && languageKey == language && withoutEcho == removeEcho && !worker.IsCompleted) return;
            await StopCoreAsync().ConfigureAwait(false);
            // Capture state is checked again after the stop, because capture may have stopped or
            // moved to another session while the old worker was being awaited.
            if (handle is null || engine is null || !capture.IsRunning || capture.Session != handle) return;
            active = (handle, engine.Name, language, removeEcho);
            cancellation = new CancellationTokenSource();
            var token = cancellation.Token;
            // The token is copied first so the worker keeps its own token after the field is
            // replaced or set to null.
            worker = Task.Run(() => RunAsync(handle, engine, language, removeEcho, token));
        }
        finally { transitions.Release(); }
    }

    async Task StopAsync()
    {
        await transitions.WaitAsync().ConfigureAwait(false);
        try { await StopCoreAsync().ConfigureAwait(false); }
        finally { transitions.Release(); }
    }

    /// <summary>
    /// Callers must hold the transitions semaphore. It waits for the worker to finish before
    /// disposing the token source, so the worker never sees a disposed source.
    /// </summary>
    async Task StopCoreAsync()
    {
        if (cancellation is null) return;
        await cancellation.CancelAsync().ConfigureAwait(false);
        await worker.ConfigureAwait(false);
        cancellation.Dispose();
        cancellation = null;
        active = null;
    }

    public async ValueTask DisposeAsync()
    {
        // Set before unsubscribing and stopping, so a refresh already waiting on the semaphore
        // starts no new worker.
        disposed = true;
        capture.CaptureStarted -= OnStarted;
        capture.CaptureStopping -= StopAsync;
        await StopAsync().ConfigureAwait(false);
    }

    sealed record Checkpoint(
        string Engine,
        string Language,
        int ThroughMs,
        List<TranscriptSegment> Segments,
        bool? RemoveEcho,
        SpeakerCheckpoint? Speakers = null,
        TranscriptSegment? Boundary = null,
        int? UnverifiedFromMs = null,
        ImportSpeakerCheckpoint? ImportSpeakers = null);

    sealed record SpeakerCheckpoint(string Model, Dictionary<string, VoicePrint> Voices);

    sealed record ImportSpeakerCheckpoint(
        string Key,
        IReadOnlyList<VoiceTurn> Turns,
        IReadOnlyDictionary<int, VoicePrint> Voices);

    static string? LanguageKey(string? language) => string.IsNullOrWhiteSpace(language)
        ? null : language.Trim().ToLowerInvariant();

    /// <summary>
    /// Local models add their hash to the key, so a checkpoint written by another build of the same
    /// model name does not match.
    /// </summary>
    static string CheckpointEngine(ITranscriptionEngine engine) =>
        engine is LocalTranscriptionEngine
        && ModelCatalog.Models.TryGetValue(engine.Name, out var model)
        ? $"{engine.Name}:{model.Sha256}" : engine.Name;

    /// <summary>
    /// Speaker voices are tracked only for engines that implement IRecordingSpeakerEngine.
    /// </summary>
    static Checkpoint EmptyCheckpoint(ITranscriptionEngine engine, string language,
        bool removeEcho) =>
        new(CheckpointEngine(engine), language, 0, [], removeEcho,
            Speakers: engine is IRecordingSpeakerEngine
                ? new SpeakerCheckpoint(RecordingSpeakers.ModelKey,
                    new Dictionary<string, VoicePrint>(StringComparer.Ordinal))
                : null);
    sealed class Track(string cache, string? path, bool isMic)
    {
        internal string Cache { get; } = cache;
        internal string? Path { get; } = path;
        internal bool IsMic { get; } = isMic;
        internal Checkpoint Checkpoint { get; set; } = null!;
        internal long? DurationMs { get; init; }
        internal bool Done { get; set; }
    }
}

/*
 * Transcribes audio in one-minute blocks while it is still being recorded or imported. Progress is
 * kept in a JSON checkpoint per track beside the recording, so a draft can be read and a stopped
 * run resumes. Capture start and stop events drive RefreshAsync and StopAsync, which take the
 * transitions semaphore in turn so that only one worker loop runs at a time. RunAsync polls the
 * microphone and system WAV files and calls TranscribeBlockAsync, which copies a block with
 * context into a temporary WAV, transcribes it, drops repeated words and attributes speakers.
 * TranscribeImportAsync drives the same block step over a converted file, and each written
 * checkpoint raises CheckpointCommitted.
 */
using System.IO;
using Telranex.Core.Configuration;
using Telranex.Core.Processing;
using Telranex.Core.Services;
using Telranex.Core.Sessions;

namespace Telranex.App;

sealed partial class LocalTranscriptChunks : IAsyncDisposable
{
    /// <summary>
    /// Blocks are 60 s long and each is heard with 3 s of audio on either side. After the first
    /// block, words from 300 ms before the start are kept so that words cut at the boundary
    /// survive, and WithoutRepeats drops the ones heard twice.
    /// </summary>
    const int BlockMs = 60_000, ContextMs = 3000, SharedMs = 300;
    /// <summary>
    /// These checkpoint files sit in the recording directory, one per track, and ReadDraftAsync and
    /// RemoveCheckpoints use the same names.
    /// </summary>
    const string MicrophoneCache = ".live-mic.json", SystemCache = ".live-system.json";
    const string SingleCache = ".live-source.json", SingleWave = ".live-source.wav";

    readonly IRecordingAudioSource capture;
    readonly Func<AppSettings> settings;
    readonly Func<AppSettings, ITranscriptionEngine> createEngine;
    readonly VoiceLibrary? knownVoices;
    /// <summary>
    /// Serializes RefreshAsync and StopAsync so that starting a worker never overlaps stopping one.
    /// </summary>
    readonly SemaphoreSlim transitions = new(1);
    (SessionHandle Session, string Engine, string? Language, bool RemoveEcho)? active;
    /// <summary>
    /// Cancels the running worker. StopCoreAsync takes null here to mean nothing is running.
    /// </summary>
    CancellationTokenSource? cancellation;
    /// <summary>
    /// RefreshAsync treats a completed worker as not running and starts a new one even when the
    /// settings match.
    /// </summary>
    Task worker = Task.CompletedTask;
    /// <summary>
    /// DisposeAsync sets this outside the semaphore. It is volatile so that RefreshAsync on another
    /// thread sees it and starts no new worker.
    /// </summary>
    volatile bool disposed;
    /// <summary>
    /// This is the number of failures in a row on one block before RunAsync gives that block up.
    /// </summary>
    const int MaximumBlockFailures = 3;

    /// <summary>
    /// Raised with the recording directory after each checkpoint is written.
    /// </summary>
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
        // These handlers stay attached until DisposeAsync removes them.
        capture.CaptureStarted += OnStarted;
        capture.CaptureStopping += StopAsync;
    }

    /// <summary>
    /// The call is fire and forget because the event handler cannot await; RefreshAsync itself
    /// decides whether a worker is needed.
    /// </summary>
    void OnStarted(object? sender, EventArgs args) => _ = RefreshAsync();

    internal async Task RefreshAsync()
    {
        await transitions.WaitAsync().ConfigureAwait(false);
        try
        {
            var settings = this.settings();
            // No session is taken after disposal, with transcription off, or while capture is not
            // running, which turns the call into a stop.
            var handle = !disposed && settings.Transcription.Enabled && capture.IsRunning
                ? capture.Session : null;
            // A stop may be running while Record has started the next session.
            var engine = handle is null ? null : createEngine(settings);
            var language = LanguageKey(settings.Transcription.Language);
            var removeEcho = settings.TranscriptEchoFilter;
            // With the same session, engine, language and echo setting and a live worker, nothing
            // changes. Any difference restarts the worker, which resumes from the checkpoint only
            // if ReadAsync still accepts it.
            if (handle is not null && engine is not null && active is (var session, var name,
                var languageKey, var withoutEcho) && session == handle && name == engine.Name
                && languageKey == language && withoutEcho == removeEcho && !worker.IsCompleted) return;
            await StopCoreAsync().ConfigureAwait(false);
            // Stopping awaits the old worker, and meanwhile capture may have stopped or moved on
            // to another session. Starting then would transcribe the wrong session.
            if (handle is null || engine is null || !capture.IsRunning || capture.Session != handle) return;
            active = (handle, engine.Name, language, removeEcho);
            cancellation = new CancellationTokenSource();
            var token = cancellation.Token;
            // The worker receives the token itself, not the cancellation field, which
            // StopCoreAsync later disposes and clears.
            worker = Task.Run(() => RunAsync(handle, engine, language, removeEcho, token));
        }
        finally { transitions.Release(); }
    }

    async Task StopAsync()
    {
        // Waits for any RefreshAsync in progress so that a stop cannot interleave with a start.
        await transitions.WaitAsync().ConfigureAwait(false);
        try { await StopCoreAsync().ConfigureAwait(false); }
        finally { transitions.Release(); }
    }

    async Task StopCoreAsync()
    {
        if (cancellation is null) return;
        // RunAsync swallows the cancellation caused here, so awaiting the worker ends quietly; any
        // other exception from the worker surfaces at this await.
        await cancellation.CancelAsync().ConfigureAwait(false);
        await worker.ConfigureAwait(false);
        // The source is disposed only after the worker has ended, so the token it holds stays
        // valid throughout.
        cancellation.Dispose();
        cancellation = null;
        active = null;
    }

    public async ValueTask DisposeAsync()
    {
        // This is set before stopping, so a RefreshAsync queued behind the semaphore finds no
        // session and starts nothing.
        disposed = true;
        capture.CaptureStarted -= OnStarted;
        capture.CaptureStopping -= StopAsync;
        await StopAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The live loop: while the capture runs, each track's recording is transcribed one block at
    /// a time, as soon as the block and the context after it are in the file. Each block is heard
    /// with ContextMs of audio on either side and keeps the words whose centre falls inside it,
    /// from SharedMs before its start (words said twice across the cut are dropped). Its voices
    /// are matched to the voices heard so far, and the track's checkpoint is written and
    /// announced. A block that fails MaximumBlockFailures times is left to the full pass.
    /// </summary>
    async Task RunAsync(SessionHandle session, ITranscriptionEngine engine, string? language, bool removeEcho,
        CancellationToken token)
    {
        var directory = session.Directory;
        var engineKey = CheckpointEngine(engine);
        Track[] tracks =
        [
            new(MicrophoneCache, Path.Combine(directory, SessionAudio.MicrophoneFile), true),
            new(SystemCache, Path.Combine(directory, SessionAudio.SystemFile), false),
        ];
        try
        {
            // A stored checkpoint from the same engine, language and echo setting resumes its
            // track; anything else starts that track from zero.
            foreach (var track in tracks)
                track.Checkpoint = await ReadAsync(Path.Combine(directory, track.Cache), engineKey, language,
                        track.IsMic && removeEcho, track.IsMic, token).ConfigureAwait(false)
                    ?? EmptyCheckpoint(engine, language ?? "", track.IsMic && removeEcho);
            // Failures are counted per track, and a success clears the count.
            var failures = new Dictionary<Track, int>();
            while (true)
            {
                token.ThrowIfCancellationRequested();
                var advanced = false;
                foreach (var track in tracks)
                {
                    // ThroughMs is where the next block starts on the recording's clock.
                    var start = track.Checkpoint.ThroughMs;
                    // A block is taken once its end and the context after it are on disk. From 0
                    // the file must hold 63000 ms; from 60000 it must hold 123000 ms. A file that
                    // cannot be read yet just waits.
                    if (track.Path is not { } path || WaveMs(path) is not { } available
                        || available < start + BlockMs + ContextMs) continue;
                    // This is set on failure too, so a failed block is retried on the next pass
                    // without the one-second pause.
                    advanced = true;
                    try
                    {
                        track.Checkpoint = await TranscribeBlockAsync(track, path, engine, start, available, token)
                            .ConfigureAwait(false);
                        failures.Remove(track);
                    }
                    catch (Exception exception) when (!token.IsCancellationRequested && (SpeakerAnalysisFailed(exception)
                        || exception is InvalidOperationException))
                    {
                        failures[track] = failures.GetValueOrDefault(track) + 1;
                        // Below the limit the checkpoint is not written, and the same block is
                        // tried again.
                        if (failures[track] < MaximumBlockFailures) continue;
                        // The block is given up: the full pass after the recording hears it again.
                        failures.Remove(track);
                        // Giving up skips the block's 60 s, and UnverifiedFromMs keeps the start
                        // of the first skipped block. For example, failing at 120000 gives
                        // ThroughMs 180000 and UnverifiedFromMs 120000.
                        track.Checkpoint = track.Checkpoint with
                        {
                            ThroughMs = start + BlockMs,
                            UnverifiedFromMs = track.Checkpoint.UnverifiedFromMs ?? start
                        };
                    }
                    // The checkpoint is written after each block, whether it succeeded or was
                    // given up, so a restart resumes from here.
                    await AtomicFiles.WriteJsonAsync(Path.Combine(directory, track.Cache), track.Checkpoint, token)
                        .ConfigureAwait(false);
                    CheckpointCommitted?.Invoke(this, directory);
                }
                // Polls once a second while no track has a full block ready.
                if (!advanced) await Task.Delay(1000, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// An imported file transcribed block by block into its own checkpoint, so its transcript
    /// shows as it grows and a stopped import resumes where it was. The voices of the whole file
    /// are told apart alongside and kept with the checkpoint.
    /// </summary>
    internal async Task TranscribeImportAsync(string directory, string source, ITranscriptionEngine engine, string? language,
        Action<double>? progress, CancellationToken token)
    {
        // The converted audio is a scratch WAV deleted in the finally block. The checkpoint
        // outlives it, so a resumed import converts the source again.
        var wave = Path.Combine(directory, SingleWave);
        var cache = Path.Combine(directory, SingleCache);
        var engineKey = CheckpointEngine(engine);
        var track = new Track(SingleCache, wave, false);
        try
        {
            AudioPreprocessor.ConvertForRecognition(source, wave, token);
            var durationMs = WaveMs(wave) ?? 0;
            // A new import checkpoint has no per-block voice store, so TranscribeBlockAsync skips
            // block speaker attribution. The voices come from the whole-file analysis instead.
            track.Checkpoint = await ReadAsync(cache, engineKey, language, false, false, token).ConfigureAwait(false)
                ?? EmptyCheckpoint(engine, language ?? "", false) with { Speakers = null };
            // The whole-file analysis runs alongside the blocks, and only when the checkpoint does
            // not already hold its result.
            var analysis = track.Checkpoint.ImportSpeakers is null && engine is IRecordingSpeakerEngine speakers
                && speakers.AnalyzeImportSpeakersAsync(wave, token, null) is { } pending
                ? ReadImportAnalysisAsync(pending!, engineKey, token) : null;
            // The converted file is complete, so the last block ends at durationMs instead of
            // waiting for trailing context. A 0 ms file runs no block.
            while (track.Checkpoint.ThroughMs < durationMs)
            {
                track.Checkpoint = await TranscribeBlockAsync(track, wave, engine, track.Checkpoint.ThroughMs, durationMs, token)
                    .ConfigureAwait(false);
                await AtomicFiles.WriteJsonAsync(cache, track.Checkpoint, token).ConfigureAwait(false);
                CheckpointCommitted?.Invoke(this, directory);
                // Progress is a fraction: 90000 ms done of 150000 gives 0.6.
                progress?.Invoke(Math.Min(1, (double)track.Checkpoint.ThroughMs / durationMs));
            }
            // The analysis result is added only to the written checkpoint, after every block is
            // done.
            if (analysis is not null && await analysis.ConfigureAwait(false) is { } found)
                await AtomicFiles.WriteJsonAsync(cache, track.Checkpoint with { ImportSpeakers = found }, token).ConfigureAwait(false);
        }
        finally { DeleteScratch(wave); }
    }

    async Task<Checkpoint> TranscribeBlockAsync(Track track, string path, ITranscriptionEngine engine, int start,
        long available, CancellationToken token)
    {
        // The last block of a file that no longer grows ends where the file does.
        var end = (int)Math.Min(start + BlockMs, available);
        // For example, start 60000 with 200000 ms available gives end 120000 and from 57000, and
        // the copy covers 57000 to 123000 ms.
        var from = Math.Max(0, start - ContextMs);
        var scratch = Path.Combine(Path.GetTempPath(), $"Telranex-{Guid.NewGuid():N}.wav");
        try
        {
            // The block is copied to its own file, so the engine reads a fixed file while the
            // recording keeps growing.
            CopyWave(path, scratch, from, Math.Min(available, end + ContextMs));
            // The offset passed is from, the scratch file's start on the recording.
            var audio = track.IsMic ? new SessionAudio(scratch, null, MicrophoneOffsetMs: from)
                : new SessionAudio(null, scratch, SystemOffsetMs: from);
            // The block on the scratch file's clock, opening SharedMs early after the first block.
            var keep = new SpeechRange(start - from - (start > 0 ? SharedMs : 0), end - from);
            // Only the local engine takes the keep range; other engines transcribe the whole
            // scratch file and rely on the cut below. In the example, keep runs from 2700 to 63000
            // on the scratch clock.
            var document = engine is LocalTranscriptionEngine local
                ? await local.TranscribeBlockAsync(audio, token, keep).ConfigureAwait(false)
                : await engine.TranscribeAsync(audio, token).ConfigureAwait(false);
            // Segments starting at or after end belong to the next block. The rest lose any
            // leading words that the earlier segments already hold.
            IReadOnlyList<TranscriptSegment> segments = WithoutRepeats(track.Checkpoint.Segments,
                [.. document.Segments.Where(segment => segment.StartMs < end)]);
            // Speakers are attributed only when the checkpoint has a voice store, which the live
            // tracks of a speaker engine have.
            if (engine is IRecordingSpeakerEngine speakers && track.Checkpoint.Speakers is { } heard
                && await speakers.AnalyzeSpeakersAsync(audio, keep, segments, token).ConfigureAwait(false) is { } block)
                segments = RecordingSpeakers.Attribute(segments, block, track.IsMic, from, heard.Voices);
            // The block's segments are appended, and ThroughMs moves to end, where the next block
            // starts.
            return track.Checkpoint with { ThroughMs = end, Segments = [.. track.Checkpoint.Segments, .. segments] };
        }
        finally { DeleteScratch(scratch); }
    }

    /// <summary>The block's segments without the words at their start that the block before already holds.</summary>
    static IReadOnlyList<TranscriptSegment> WithoutRepeats(IReadOnlyList<TranscriptSegment> earlier,
        IReadOnlyList<TranscriptSegment> next)
    {
        // Only the words of the last three earlier segments are compared.
        TimedWord[] heard = [.. earlier.TakeLast(3).SelectMany(segment => segment.Words ?? [])];
        TimedWord[] words = [.. next.SelectMany(segment => segment.Words ?? [])];
        // skip is the number of leading words that WithoutRepeatedStart removed.
        var skip = words.Length - LocalCliWords.WithoutRepeatedStart(heard, words).Count;
        var kept = new List<TranscriptSegment>();
        foreach (var segment in next)
        {
            var count = segment.Words?.Length ?? 0;
            // Whole segments inside the repeat are dropped, and the first segment reaching past it
            // is cut. For example, skip 5 over segments of 3 and 4 words drops the first segment
            // and keeps the last 2 words of the second.
            if (skip >= count && count > 0) { skip -= count; continue; }
            kept.Add(skip > 0 ? TranscriptSegment.FromWords(segment.Words![skip..], segment.Speaker) : segment);
            skip = 0;
        }
        return kept;
    }

    /// <summary>How much audio a growing WAV file holds so far, in ms; null while it can't be read.</summary>
    static long? WaveMs(string path)
    {
        try
        {
            // The file is opened with ReadWrite and Delete sharing so the recorder can keep
            // writing to it.
            using var reader = new NAudio.Wave.WaveFileReader(new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete));
            return (long)reader.TotalTime.TotalMilliseconds;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or FormatException
            or InvalidDataException or ArgumentException) { return null; }
    }

    /// <summary>Copies the audio from fromMs to toMs of a growing WAV file into a WAV file of its own.</summary>
    static void CopyWave(string source, string target, long fromMs, long toMs)
    {
        using var reader = new NAudio.Wave.WaveFileReader(new FileStream(source, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete));
        var format = reader.WaveFormat;
        // Offsets round down to whole sample frames and are capped at the data length. For 16 kHz
        // 16-bit mono (32000 bytes/s, block 2), 57000 ms gives byte 1824000.
        long Bytes(long ms) => Math.Min(reader.Length, ms * format.AverageBytesPerSecond / 1000 / format.BlockAlign * format.BlockAlign);
        reader.Position = Bytes(fromMs);
        var remaining = Bytes(toMs) - reader.Position;
        using var writer = new NAudio.Wave.WaveFileWriter(target, format);
        // Each read takes one second of audio.
        var buffer = new byte[format.AverageBytesPerSecond];
        int read;
        // Copying ends when the range is done or the reader has no more data.
        while (remaining > 0 && (read = reader.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining))) > 0)
        {
            writer.Write(buffer, 0, read);
            remaining -= read;
        }
    }

    /// <summary>
    /// A track's checkpoint, when it was written by the same engine for the same language (and,
    /// for the microphone, the same echo setting); null when it is missing, unreadable or stale.
    /// </summary>
    static async Task<Checkpoint?> ReadAsync(string path, string engineKey, string? language, bool removeEcho,
        bool isMic, CancellationToken token)
    {
        // No file means no checkpoint, and nothing is opened.
        if (!File.Exists(path)) return null;
        try
        {
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var checkpoint = await System.Text.Json.JsonSerializer.DeserializeAsync<Checkpoint>(stream, AtomicFiles.JsonOptions, token)
                .ConfigureAwait(false);
            // Language is stored as "" for none. The echo setting counts only for the microphone,
            // and a missing value is read as off.
            return checkpoint is not null && checkpoint.Engine == engineKey && checkpoint.Language == (language ?? "")
                && (!isMic || (checkpoint.RemoveEcho ?? false) == removeEcho) ? checkpoint : null;
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or IOException
            or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// ThroughMs is the end of the transcribed audio and UnverifiedFromMs the start of the first
    /// given-up block, if any. Speakers holds the voices heard so far, and ImportSpeakers holds an
    /// import's whole-file analysis.
    /// </summary>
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

    /// <summary>
    /// Voices by speaker label, together with the key of the model that made them.
    /// </summary>
    sealed record SpeakerCheckpoint(string Model, Dictionary<string, VoicePrint> Voices);

    /// <summary>
    /// Key is the engine key of the checkpoint it belongs to.
    /// </summary>
    sealed record ImportSpeakerCheckpoint(
        string Key,
        IReadOnlyList<VoiceTurn> Turns,
        IReadOnlyDictionary<int, VoicePrint> Voices);

    /// <summary>
    /// " EN " gives "en", while blank or null gives null, which checkpoints store as "".
    /// </summary>
    internal static string? LanguageKey(string? language) => string.IsNullOrWhiteSpace(language)
        ? null : language.Trim().ToLowerInvariant();

    /// <summary>
    /// For a catalogued local model the key carries the model's hash, so a different model file no
    /// longer matches a stored checkpoint.
    /// </summary>
    static string CheckpointEngine(ITranscriptionEngine engine) =>
        engine is LocalTranscriptionEngine
        && ModelCatalog.Models.TryGetValue(engine.Name, out var model)
        ? $"{engine.Name}:{model.Sha256}" : engine.Name;

    /// <summary>
    /// The voice store is created only for engines that can tell speakers apart.
    /// </summary>
    static Checkpoint EmptyCheckpoint(ITranscriptionEngine engine, string language,
        bool removeEcho) =>
        new(CheckpointEngine(engine), language, 0, [], removeEcho,
            Speakers: engine is IRecordingSpeakerEngine
                ? new SpeakerCheckpoint(RecordingSpeakers.ModelKey,
                    new Dictionary<string, VoicePrint>(StringComparer.Ordinal))
                : null);
    /// <summary>
    /// One audio source with its checkpoint file name; path is the WAV file it reads.
    /// </summary>
    sealed class Track(string cache, string? path, bool isMic)
    {
        internal string Cache { get; } = cache;
        internal string? Path { get; } = path;
        internal bool IsMic { get; } = isMic;
        /// <summary>
        /// RunAsync or TranscribeImportAsync sets this before the first block.
        /// </summary>
        internal Checkpoint Checkpoint { get; set; } = null!;
        internal long? DurationMs { get; init; }
        internal bool Done { get; set; }
    }
}

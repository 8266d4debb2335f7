/*
 * Runs a single background worker that reads (folder, work) pairs from an unbounded channel and
 * carries each meeting from audio to transcript, speaker names, summary and title. The statuses
 * map serves as both the set of busy meetings and their live progress: Enqueue adds an entry,
 * Report updates it, and the worker removes it when the meeting ends. Every step records its own
 * state in session.json through UpdateAsync, so the next run can tell which steps still need
 * doing. A failing meeting is recorded and the worker moves on, and DisposeAsync stops both the
 * queue and the step in progress.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading.Channels;
using Telranex.Core.Configuration;
using Telranex.Core.Localization;
using Telranex.Core.Processing;

namespace Telranex.App;

/// <summary>
/// Takes finished recordings and imported files through the engines, one meeting at a time:
/// transcript, speakers, their names, the summary and a title. Each meeting's status passes
/// through the stages queued, preparing, transcribing, speakers, transcript-ready,
/// naming-speakers, summary and choosing-title; its steps and problems are kept in session.json.
/// </summary>
internal sealed class ProcessingCoordinator : IAsyncDisposable
{
    /// <summary>
    /// Finish runs only the steps not yet done; Retranscribe redoes the transcript and then the
    /// speaker names, summary and a generated title; Summary skips transcription and naming,
    /// rewrites the summary, and picks a title only when the meeting has none.
    /// </summary>
    internal enum Work { Finish, Retranscribe, Summary }

    internal static string SummaryPreparingMessage =>
        Localized.T("Preparing the summary model…", "Preparazione del modello per i riassunti…");

    /// <summary>
    /// Read once at the start of each meeting, so a settings change takes effect from the next
    /// meeting onwards.
    /// </summary>
    readonly Func<AppSettings> settings;
    readonly Func<AppSettings, ITranscriptionEngine> createEngine;
    readonly SummaryService summaries;
    readonly LanguageModels languageModels;
    readonly VoiceLibrary? voices;
    readonly LocalTranscriptChunks? chunks;
    /// <summary>
    /// The worker is its only reader, and Enqueue writes to it only after its status entry has been
    /// added.
    /// </summary>
    readonly Channel<(string Directory, Work Work)> queue = Channel.CreateUnbounded<(string, Work)>();
    /// <summary>
    /// Keyed by full path, ignoring case. An entry lives from Enqueue until the worker's finally
    /// block removes it, which is what Enqueue's duplicate check and IdleAsync rely on.
    /// </summary>
    readonly ConcurrentDictionary<string, ProcessingStatus> statuses = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cancelled by DisposeAsync; its token reaches every step of the meeting being processed.
    /// </summary>
    readonly CancellationTokenSource stopping = new();
    readonly Task worker;

    /// <summary>Raised with the meeting's folder whenever its status or its files change.</summary>
    internal event EventHandler<string>? Changed;

    /// <summary>Raised with the meeting's folder when its processing has ended, however it ended.</summary>
    internal event EventHandler<string>? Finished;

    internal ProcessingCoordinator(Func<AppSettings> settings, Func<AppSettings, ITranscriptionEngine> createEngine,
        SummaryService summaries, LanguageModels languageModels, VoiceLibrary? voices = null, LocalTranscriptChunks? chunks = null)
    {
        this.settings = settings;
        this.createEngine = createEngine;
        this.summaries = summaries;
        this.languageModels = languageModels;
        this.voices = voices;
        this.chunks = chunks;
        // The fields are assigned first because the worker starts reading the queue straight away.
        worker = Task.Run(RunAsync);
    }

    /// <summary>
    /// The path is made full so that "rec\a" and the absolute path Enqueue stored find the same
    /// entry.
    /// </summary>
    internal ProcessingStatus? StatusFor(string directory) => statuses.GetValueOrDefault(Path.GetFullPath(directory));

    /// <summary>Queues a meeting, unless it is already queued or being processed.</summary>
    internal void Enqueue(string directory, Work work = Work.Finish)
    {
        directory = Path.GetFullPath(directory);
        // TryAdd is the duplicate check: a request for a folder still present is dropped whatever
        // its kind, so a Summary request made while Finish runs is lost. The last argument marks
        // the status as a retranscription.
        if (!statuses.TryAdd(directory, new ProcessingStatus(true, "queued", Localized.T("Waiting to be processed…", "In attesa di elaborazione…"),
                work == Work.Retranscribe)))
            return;
        // An unbounded channel accepts the write at once; the worker picks it up when the meetings
        // ahead of it are done.
        queue.Writer.TryWrite((directory, work));
        Changed?.Invoke(this, directory);
    }

    /// <summary>Waits until every queued meeting has been processed.</summary>
    internal async Task IdleAsync()
    {
        while (!statuses.IsEmpty) await Task.Delay(50).ConfigureAwait(false);
    }

    async Task RunAsync()
    {
        try
        {
            // The loop ends with an OperationCanceledException once stopping is cancelled; the
            // outer catch swallows exactly that case.
            await foreach (var (directory, work) in queue.Reader.ReadAllAsync(stopping.Token).ConfigureAwait(false))
            {
                // The filter lets an OperationCanceledException through only when stopping caused
                // it; any other failure, including a cancellation from elsewhere, is written to
                // session.json.
                try { await ProcessAsync(directory, work, stopping.Token).ConfigureAwait(false); }
                // A meeting that fails is marked so, and the next one is processed.
                catch (Exception failure) when (failure is not OperationCanceledException || !stopping.IsCancellationRequested)
                {
                    // A transcript left Running or Replacing is marked Failed so it no longer
                    // looks in progress; other step states are kept and the message goes to
                    // Problem.
                    await UpdateAsync(directory, info => info with
                    {
                        Transcript = info.Transcript is ProcessingStep.Running or ProcessingStep.Replacing ? ProcessingStep.Failed : info.Transcript,
                        Problem = failure.Message
                    }).ConfigureAwait(false);
                }
                finally
                {
                    // Runs after success, failure or stop alike; the entry goes first, so Changed
                    // listeners and IdleAsync see the meeting as no longer busy.
                    statuses.TryRemove(directory, out _);
                    Changed?.Invoke(this, directory);
                    // Raised last, after the status entry has gone.
                    Finished?.Invoke(this, directory);
                }
            }
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested) { }
    }

    /// <summary>
    /// Keeps a ProgressTiming pair of (Stopwatch timestamp, first fraction) alongside the progress,
    /// from which the pace of a stage can be measured.
    /// </summary>
    void Report(string directory, string stage, string message, bool retranscription = false, double? progress = null)
    {
        // For example, "transcribing" at 0.1 and then at 0.3 keeps the pair taken at 0.1;
        // switching to "speakers" at 0.0 takes a new one; a report without progress drops the
        // pair, so the next progress restarts it.
        statuses.AddOrUpdate(directory,
            _ => new ProcessingStatus(true, stage, message, retranscription, progress,
                progress is { } first ? (Stopwatch.GetTimestamp(), first) : null),
            (_, old) => new ProcessingStatus(true, stage, message, retranscription, progress,
                // The pace is measured from the first progress of a stage.
                progress is not { } now ? null : old.Stage == stage && old.ProgressTiming is { } timing ? timing : (Stopwatch.GetTimestamp(), now)));
        Changed?.Invoke(this, directory);
    }

    /// <summary>
    /// A read-modify-write of session.json. CancellationToken.None lets a Stopped or Failed state
    /// still be written while the run is being cancelled.
    /// </summary>
    static async Task<SessionInventory.Info> UpdateAsync(string directory, Func<SessionInventory.Info, SessionInventory.Info> change)
    {
        var info = change(SessionInventory.ReadInfo(directory));
        await SessionInventory.WriteInfoAsync(directory, info, CancellationToken.None).ConfigureAwait(false);
        return info;
    }

    /// <summary>
    /// Example: Finish on a meeting with the transcript and names done and the summary Failed skips
    /// transcription and naming, writes the summary, then picks a title only if the title is blank.
    /// </summary>
    async Task ProcessAsync(string directory, Work work, CancellationToken token)
    {
        var current = settings();
        var item = await SessionInventory.ItemAsync(directory, token).ConfigureAwait(false);
        var retranscribe = work == Work.Retranscribe;
        if (work != Work.Summary && (retranscribe || item.Transcript != ProcessingStep.Done))
        {
            // With transcription off, the meeting is left untouched; the finally block in RunAsync
            // still clears its status.
            if (!current.Transcription.Enabled) return;
            // replacing is true when a finished transcript is being redone, which shows as
            // Replacing rather than Running.
            if (!await TranscribeAsync(directory, current, retranscribe, item.Transcript == ProcessingStep.Done, token).ConfigureAwait(false))
                return;
            // Read again because TranscribeAsync sets SpeakerNames to Waiting on retranscription,
            // which makes the naming step below run again.
            item = await SessionInventory.ItemAsync(directory, token).ConfigureAwait(false);
        }
        // Without a finished transcript, no later step runs, including for Summary work.
        if (item.Transcript != ProcessingStep.Done) return;
        if (work != Work.Summary && item.SpeakerNames != ProcessingStep.Done)
            await NameSpeakersAsync(directory, current, token).ConfigureAwait(false);
        // Failed, Stopped and Waiting summaries are written again; Done and Skipped ones are
        // rewritten only on Summary or Retranscribe.
        if (work == Work.Summary || retranscribe || item.Summary is not (ProcessingStep.Done or ProcessingStep.Skipped))
            await SummarizeAsync(directory, current, token).ConfigureAwait(false);
        // && binds tighter than ||: a title is chosen when none is set, or on retranscription of a
        // meeting whose title was generated.
        if (string.IsNullOrWhiteSpace(SessionInventory.ReadInfo(directory).Title) || retranscribe && item.HasGeneratedTitle)
            await ChooseTitleAsync(directory, current, token).ConfigureAwait(false);
    }

    /// <summary>Writes the meeting's transcript; false when it failed or heard no speech.</summary>
    async Task<bool> TranscribeAsync(string directory, AppSettings current, bool retranscribe, bool replacing, CancellationToken token)
    {
        Report(directory, "preparing", Localized.T("Preparing the audio…", "Preparazione dell'audio…"), retranscribe);
        // The info returned here is the source of the offsets and the title used further down.
        var info = await UpdateAsync(directory, info => info with
        {
            Transcript = replacing ? ProcessingStep.Replacing : ProcessingStep.Running, Problem = null
        }).ConfigureAwait(false);
        // A new engine is made for each meeting from that meeting's settings.
        var engine = createEngine(current);
        // A unique name in the temp folder; the finally block deletes it whether or not it was
        // used.
        var scratch = Path.Combine(Path.GetTempPath(), $"Telranex-{Guid.NewGuid():N}.wav");
        try
        {
            SessionAudio audio;
            // A meeting whose audio was kept as audio.m4a is heard again from it.
            var source = Directory.EnumerateFiles(directory, "source.*").FirstOrDefault()
                ?? (SessionAudio.Recorded(directory, 0, 0) is { Microphone: null, System: null }
                    && Path.Combine(directory, "audio.m4a") is var archive && File.Exists(archive) ? archive : null);
            // An imported source goes raw to the chunked import when chunks exist, otherwise it is
            // first converted into the scratch WAV; with no source, the recorded tracks are used
            // with the offsets from session.json. An imported source.* takes precedence over
            // audio.m4a.
            if (source is not null && chunks is not null)
                audio = new SessionAudio(null, source);
            else if (source is not null)
            {
                AudioPreprocessor.ConvertForRecognition(source, scratch, token);
                audio = new SessionAudio(null, scratch);
            }
            else audio = SessionAudio.Recorded(directory, info.MicrophoneOffsetMs, info.SystemOffsetMs);
            // Permanent, so the retry below does not apply; the catch further down marks the
            // transcript Failed.
            if (audio.Microphone is null && audio.System is null)
                throw new ProcessingFailure(FailureKind.Permanent, Localized.T("This meeting has no audio.", "Questa riunione non ha audio."));

            TranscriptDocument document;
            // At most two attempts: a Transient failure on the first is swallowed and retried,
            // while any other failure, or a second Transient one, goes to the catches below.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    document = source is not null && chunks is not null
                        ? await ImportAsync(directory, source, engine, current, retranscribe, token).ConfigureAwait(false)
                        : await RecognizeAsync(directory, engine, audio, retranscribe, token).ConfigureAwait(false);
                    break;
                }
                // A transient failure is tried once more.
                catch (ProcessingFailure failure) when (failure.Kind == FailureKind.Transient && attempt == 1) { }
            }
            // The echo filter runs before the check below, so a transcript made only of echoed
            // words counts as having no speech.
            if (current.TranscriptEchoFilter) document = document with { Segments = LocalCliWords.WithoutEcho(document.Segments) };
            // All is true on an empty list, so a document with no segments also ends as
            // "no-speech"; this check also guarantees the Max further down has segments to work
            // on.
            if (document.Segments.All(segment => string.IsNullOrWhiteSpace(segment.Text)))
            {
                // "no-speech" is stored as a code, not as a translated message.
                await UpdateAsync(directory, info => info with { Transcript = ProcessingStep.Failed, Problem = "no-speech" }).ConfigureAwait(false);
                return false;
            }
            Report(directory, "transcript-ready", Localized.T("Transcript ready", "Trascrizione pronta"), retranscribe);
            // Names already in the speakers file are kept, so a retranscription does not lose
            // names that were assigned before.
            var names = (await SpeakerFile.ReadAsync(directory, token).ConfigureAwait(false)).Names;
            await TranscriptWriter.WriteAsync(directory, document, SessionInventory.TitleOf(directory, info), names, SpeakerNamingService.OwnName(current), token)
                .ConfigureAwait(false);
            // Voice prints are saved only from the local engine, when a voice library exists and
            // voices were found; NameSpeakersAsync reads them back.
            if (engine is LocalTranscriptionEngine local && voices is not null && local.Voices.Count > 0)
                await AtomicFiles.WriteJsonAsync(Path.Combine(directory, "voices.json"), local.Voices, token).ConfigureAwait(false);
            // An existing duration is kept; otherwise it is the last segment end, for example
            // 1834500 ms giving 1834.5 s.
            await UpdateAsync(directory, info => info with
            {
                Transcript = ProcessingStep.Done,
                SpeakerNames = retranscribe ? ProcessingStep.Waiting : info.SpeakerNames,
                DurationSeconds = info.DurationSeconds ?? document.Segments.Max(segment => segment.EndMs) / 1000.0
            }).ConfigureAwait(false);
            // Checkpoints are removed only once Done is saved, so an interrupted import can still
            // resume from them.
            LocalTranscriptChunks.RemoveCheckpoints(directory);
            // The audio is compressed or deleted only after the transcript is safely written.
            SettleAudio(directory, current.KeepAudio, info.MicrophoneOffsetMs, info.SystemOffsetMs);
            return true;
        }
        catch (ProcessingFailure failure)
        {
            await UpdateAsync(directory, info => info with { Transcript = ProcessingStep.Failed, Problem = failure.Message }).ConfigureAwait(false);
            return false;
        }
        catch (OperationCanceledException)
        {
            // Stopped is recorded and the exception is rethrown, so RunAsync ends the loop on
            // disposal or records the problem otherwise.
            await UpdateAsync(directory, info => info with { Transcript = ProcessingStep.Stopped }).ConfigureAwait(false);
            throw;
        }
        finally { File.Delete(scratch); }
    }

    /// <summary>
    /// The meeting's audio once it is transcribed: with keep_audio on, the recorded tracks (or the
    /// imported source) become one audio.m4a, on the meeting's clock, and the originals stay only
    /// where it can't be written; with keep_audio off, the audio is deleted.
    /// </summary>
    static void SettleAudio(string directory, bool keep, int microphoneOffsetMs, int systemOffsetMs)
    {
        // Uses the recorded tracks with their offsets, or the source.* files at offset 0 when
        // nothing was recorded; audio.m4a does not match source.*.
        var recorded = SessionAudio.Recorded(directory, microphoneOffsetMs, systemOffsetMs);
        (string Path, int OffsetMs)[] tracks = recorded.Microphone is null && recorded.System is null
            ? [.. Directory.EnumerateFiles(directory, "source.*").Select(path => (path, 0))]
            : [.. new[] { (recorded.Microphone, microphoneOffsetMs), (recorded.System, systemOffsetMs) }
                .Where(track => track.Item1 is not null).Select(track => (track.Item1!, track.Item2))];
        var archive = Path.Combine(directory, "audio.m4a");
        // When audio.m4a already exists, for instance for a meeting heard again from it, no new
        // archive is made and the originals are simply deleted.
        if (keep && tracks.Length > 0 && !File.Exists(archive))
        {
            var readers = tracks.Select(track => new NAudio.Wave.AudioFileReader(track.Path)).ToArray();
            try
            {
                // The mixer needs one format for all inputs, so each track is made mono and
                // resampled to 48 kHz, then delayed by its offset; a system offset of 250 ms
                // starts that track 250 ms into the archive.
                var mix = new NAudio.Wave.SampleProviders.MixingSampleProvider(readers.Zip(tracks, (reader, track) =>
                    new NAudio.Wave.SampleProviders.OffsetSampleProvider(new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider(
                        reader.WaveFormat.Channels == 1 ? reader : new NAudio.Wave.SampleProviders.StereoToMonoSampleProvider(reader), 48000))
                    { DelayBy = TimeSpan.FromMilliseconds(track.OffsetMs) }));
                // 16-bit samples encoded as AAC at 96000 bit/s.
                NAudio.Wave.MediaFoundationEncoder.EncodeToAac(new NAudio.Wave.SampleProviders.SampleToWaveProvider16(mix), archive, 96000);
            }
            catch (Exception failure) when (failure is System.Runtime.InteropServices.COMException or DllNotFoundException
                or EntryPointNotFoundException or TypeInitializationException or PlatformNotSupportedException
                or InvalidOperationException or ArgumentException or IOException)
            {
                // Where the audio can't be compressed (no Media Foundation), the originals are kept.
                File.Delete(archive);
            }
            finally
            {
                foreach (var reader in readers) reader.Dispose();
            }
            // No archive was made, so the originals stay.
            if (!File.Exists(archive)) return;
        }
        foreach (var (path, _) in tracks) File.Delete(path);
        // With keep_audio off, any audio.m4a goes too, including one made earlier.
        if (!keep) File.Delete(archive);
    }

    /// <summary>
    /// The engine's full pass, reporting progress; words the live loop already recognized are
    /// reused rather than decoded again.
    /// </summary>
    async Task<TranscriptDocument> RecognizeAsync(string directory, ITranscriptionEngine engine, SessionAudio audio,
        bool retranscribe, CancellationToken token)
    {
        var transcribing = Localized.T("Transcribing…", "Trascrizione in corso…");
        Report(directory, "transcribing", transcribing, retranscribe);
        // Other engines get a single call with no progress and no speaker stage.
        if (engine is not LocalTranscriptionEngine local) return await engine.TranscribeAsync(audio, token).ConfigureAwait(false);
        void Started(object? sender, EventArgs args) =>
            Report(directory, "speakers", Localized.T("Telling speakers apart…", "Riconoscimento dei partecipanti…"), retranscribe);
        void Progressed(object? sender, double fraction) =>
            Report(directory, "speakers", Localized.T("Telling speakers apart…", "Riconoscimento dei partecipanti…"), retranscribe, fraction);
        // The handlers are detached in finally so the engine does not keep reporting into this
        // meeting once it is over.
        local.SpeakerRecognitionStarted += Started;
        local.SpeakerRecognitionProgressed += Progressed;
        try
        {
            // A live draft is reused only on a first transcription with chunks available; a
            // retranscription always decodes again.
            var draft = retranscribe || chunks is null ? null : await chunks.ReadDraftAsync(directory, token).ConfigureAwait(false);
            // The draft path is taken only when both microphone and system audio are present;
            // otherwise a full pass reports its fraction under "transcribing".
            return draft is not null && audio.BothSides
                ? await local.CompleteSpeakerLabelsAsync(audio, draft.Document, draft.VerifiedMs, token).ConfigureAwait(false)
                : await local.TranscribeAsync(audio, token, progress => Report(directory, "transcribing", transcribing, retranscribe, progress))
                    .ConfigureAwait(false);
        }
        finally
        {
            local.SpeakerRecognitionStarted -= Started;
            local.SpeakerRecognitionProgressed -= Progressed;
        }
    }

    /// <summary>An imported file through the live loop's blocks, which keep its draft and let a stopped import resume.</summary>
    async Task<TranscriptDocument> ImportAsync(string directory, string source, ITranscriptionEngine engine, AppSettings current,
        bool retranscribe, CancellationToken token)
    {
        // Removing the checkpoints makes a retranscription start the import from the beginning
        // instead of resuming it.
        if (retranscribe) LocalTranscriptChunks.RemoveCheckpoints(directory);
        var transcribing = Localized.T("Transcribing…", "Trascrizione in corso…");
        Report(directory, "transcribing", transcribing, retranscribe);
        await chunks!.TranscribeImportAsync(directory, source, engine, LocalTranscriptChunks.LanguageKey(current.Transcription.Language),
            progress => Report(directory, "transcribing", transcribing, retranscribe, progress), token).ConfigureAwait(false);
        // With no draft left, an empty document results, which TranscribeAsync then records as
        // "no-speech".
        return (await chunks.ReadDraftAsync(directory, token).ConfigureAwait(false))?.Document
            ?? new TranscriptDocument(engine.Name, engine.Name, DateTimeOffset.UtcNow, []);
    }

    /// <summary>
    /// Names the speakers: the user, voices the library knows, and names found in the transcript.
    /// A failure of the model leaves the names it found so far and marks the step failed.
    /// </summary>
    async Task NameSpeakersAsync(string directory, AppSettings current, CancellationToken token)
    {
        // Disabled naming is recorded as Skipped, so later runs do not try it again.
        if (!current.SpeakerNames.Enabled)
        {
            await UpdateAsync(directory, info => info with { SpeakerNames = ProcessingStep.Skipped }).ConfigureAwait(false);
            return;
        }
        Report(directory, "naming-speakers", Localized.T("Naming the speakers…", "Assegnazione dei nomi…"));
        // Without a transcript the step returns and keeps its previous state.
        if (await SpeakerFile.ReadTranscriptAsync(directory, token).ConfigureAwait(false) is not { } document) return;
        var file = await SpeakerFile.ReadAsync(directory, token).ConfigureAwait(false);
        var names = new Dictionary<string, string>(file.Names, StringComparer.Ordinal);
        var sources = new Dictionary<string, string>(file.Sources, StringComparer.Ordinal);
        var present = document.Segments.Select(segment => segment.Speaker).OfType<string>().ToHashSet(StringComparer.Ordinal);
        var step = ProcessingStep.Done;
        // The account name fills "me" only when the transcript has that speaker and no name is set
        // for it yet.
        if (present.Contains("me") && !names.ContainsKey("me") && SpeakerNamingService.OwnName(current) is { } own)
            (names["me"], sources["me"]) = (own, "account");
        if (voices is not null && File.Exists(Path.Combine(directory, "voices.json")))
        {
            var prints = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, VoicePrint>>(
                await File.ReadAllTextAsync(Path.Combine(directory, "voices.json"), token).ConfigureAwait(false), AtomicFiles.JsonOptions) ?? [];
            // Voices the library recognises are named with the source "model".
            foreach (var (label, name) in await SpeakerNamingService.RecognizeKnownAsync(voices, prints, present, names, token).ConfigureAwait(false))
                (names[label], sources[label]) = (name, "model");
        }
        if (LanguagePasses.Enabled(EgressPurpose.SpeakerNames, current))
        {
            try
            {
                // Assigned last, so names found in the transcript override those from the library
                // and the account.
                foreach (var (label, (name, source)) in await SpeakerNamingService.NameFromTranscriptAsync(languageModels, document, names, token).ConfigureAwait(false))
                    (names[label], sources[label]) = (name, source);
            }
            catch (ProcessingFailure) when (!token.IsCancellationRequested) { step = ProcessingStep.Failed; }
        }
        // The names are saved before transcript.md is rewritten with them.
        await SpeakerFile.WriteAsync(directory, new SpeakerFile.Contents(names, sources), token).ConfigureAwait(false);
        var info = SessionInventory.ReadInfo(directory);
        await TranscriptWriter.WriteAsync(directory, document, SessionInventory.TitleOf(directory, info),
            names, SpeakerNamingService.OwnName(current), token).ConfigureAwait(false);
        // The step state is recorded last, after both files are written.
        await UpdateAsync(directory, info => info with { SpeakerNames = step }).ConfigureAwait(false);
    }

    async Task SummarizeAsync(string directory, AppSettings current, CancellationToken token)
    {
        if (!current.Summary.Enabled)
        {
            await UpdateAsync(directory, info => info with { Summary = ProcessingStep.Skipped }).ConfigureAwait(false);
            return;
        }
        Report(directory, "summary", Localized.T("Writing the summary…", "Scrittura del riassunto…"));
        // Running is recorded before the model is called, and an earlier summary problem is
        // cleared.
        await UpdateAsync(directory, info => info with { Summary = ProcessingStep.Running, SummaryProblem = null }).ConfigureAwait(false);
        try
        {
            // A missing transcript.md is summarised as empty text.
            var markdown = await MeetingFiles.ReadAsync(Path.Combine(directory, "transcript.md"), token).ConfigureAwait(false) ?? "";
            var names = (await SpeakerFile.ReadAsync(directory, token).ConfigureAwait(false)).Names.Values.ToArray();
            await summaries.GenerateAsync(directory, markdown, token, SessionInventory.ReadInfo(directory).StartedAt, names).ConfigureAwait(false);
            await UpdateAsync(directory, info => info with { Summary = ProcessingStep.Done }).ConfigureAwait(false);
        }
        catch (ProcessingFailure failure) when (!token.IsCancellationRequested)
        {
            // The filter sends a failure during cancellation to the next catch, so it ends as
            // Stopped rather than Failed.
            await UpdateAsync(directory, info => info with { Summary = ProcessingStep.Failed, SummaryProblem = failure.Message }).ConfigureAwait(false);
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
            // Any exception while cancelled counts as a stop and is rethrown to the worker.
            await UpdateAsync(directory, info => info with { Summary = ProcessingStep.Stopped }).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Asks the model for a short title from the summary; a meeting keeps its folder's name without one.</summary>
    async Task ChooseTitleAsync(string directory, AppSettings current, CancellationToken token)
    {
        var summary = await MeetingFiles.ReadAsync(Path.Combine(directory, "summary.md"), token).ConfigureAwait(false);
        // No title is chosen without a summary or with the summary language pass turned off.
        if (string.IsNullOrWhiteSpace(summary) || !LanguagePasses.Enabled(EgressPurpose.Summary, current)) return;
        Report(directory, "choosing-title", Localized.T("Choosing a title…", "Scelta del titolo…"));
        try
        {
            var answer = await languageModels.AskAsync(EgressPurpose.Summary,
                "Give this meeting a title of at most eight words, in the language of its summary. Answer with the title alone, without quotes.",
                summary, token).ConfigureAwait(false);
            // Takes the first non-empty line and strips heading marks, bold marks and quotes: "##
            // \"Budget review\"" becomes Budget review.
            var title = answer.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .FirstOrDefault()?.Trim('#', '*', '"', ' ');
            if (string.IsNullOrWhiteSpace(title)) return;
            // Longer answers are cut to 80 characters.
            title = title.Length > 80 ? title[..80].TrimEnd() : title;
            await UpdateAsync(directory, info => info with { Title = title, HasGeneratedTitle = true }).ConfigureAwait(false);
            // transcript.md carries the title, so it is rewritten with the new one.
            if (await SpeakerFile.ReadTranscriptAsync(directory, token).ConfigureAwait(false) is { } document)
                await TranscriptWriter.WriteAsync(directory, document, title,
                    (await SpeakerFile.ReadAsync(directory, token).ConfigureAwait(false)).Names, SpeakerNamingService.OwnName(current), token)
                    .ConfigureAwait(false);
        }
        catch (ProcessingFailure) when (!token.IsCancellationRequested) { }
    }

    /// <summary>
    /// Makes an audio or video file a meeting of its own under the recordings folder, as
    /// source.* beside its session.json, and queues it.
    /// </summary>
    internal async Task<string> ImportAsync(string file, string recordingsDirectory, CancellationToken token)
    {
        // The folder name is the local time followed by the file's name.
        var directory = Path.Combine(recordingsDirectory, $"{DateTime.Now:yyyy-MM-dd HH-mm-ss} {Path.GetFileNameWithoutExtension(file)}".Trim());
        Directory.CreateDirectory(directory);
        // The extension is made lower case, and the "source.*" pattern is what finds the file
        // later.
        File.Copy(file, Path.Combine(directory, "source" + Path.GetExtension(file).ToLowerInvariant()));
        // Transcript starts as Waiting, so ProcessAsync transcribes it.
        await SessionInventory.WriteInfoAsync(directory, new SessionInventory.Info(
            Title: Path.GetFileNameWithoutExtension(file), StartedAt: DateTimeOffset.Now, IsImported: true,
            Transcript: ProcessingStep.Waiting), token).ConfigureAwait(false);
        Enqueue(directory);
        // Enqueue stores the full path, and the same form is returned so it matches StatusFor.
        return Path.GetFullPath(directory);
    }

    public async ValueTask DisposeAsync()
    {
        // Completing the writer first stops any further queuing; cancelling then interrupts the
        // step in progress.
        queue.Writer.TryComplete();
        await stopping.CancelAsync().ConfigureAwait(false);
        try { await worker.ConfigureAwait(false); } catch (OperationCanceledException) { }
        // Disposed only after the worker has ended, since its steps still hold this token.
        stopping.Dispose();
    }
}

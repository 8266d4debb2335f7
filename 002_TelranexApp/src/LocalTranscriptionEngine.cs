using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Telranex.Core.Localization;
using Telranex.Core.Processing;

namespace Telranex.App;

/// <summary>
/// Local transcription. Microphone and computer mix are recognized on separate tracks so a
/// recording comes back with a label per voice.
/// </summary>
public sealed class LocalTranscriptionEngine : ITranscriptionEngine, IRecordingSpeakerEngine
{
    public string Name => ModelCatalog.Parakeet;
    ModelManager models;
    string languagePin;
    internal bool TellsVoicesApart => SpeakerTurnDetector.Available(models);
    bool IRecordingSpeakerEngine.CanPrintVoices => VoicePrinter.Available(models);
    readonly ConcurrentDictionary<string, VoicePrint> heard;
    internal event EventHandler? SpeakerRecognitionStarted;
    internal event EventHandler<double>? SpeakerRecognitionProgressed;
    Action<double> SpeakerProgress(double from, double to) => fraction =>
        SpeakerRecognitionProgressed?.Invoke(this, from + (to - from) * Math.Clamp(fraction, 0, 1));
    static volatile bool voiceDetectorFailed;

    const int CutContextMs = 3000;
    const int CutSharedMs = 300;
    const int RangeMs = 60000;
    const double CallVoicesShare = 0.95;

    /// <summary>The printed voices of the last call side that was transcribed.</summary>
    internal IReadOnlyDictionary<string, VoicePrint> Voices { get; private set; } =
        new Dictionary<string, VoicePrint>();

    public LocalTranscriptionEngine(ModelManager models, string languagePin)
    {
        this.models = models;
        this.languagePin = languagePin;
        heard = new ConcurrentDictionary<string, VoicePrint>(StringComparer.Ordinal);
    }

    public Task<TranscriptDocument> TranscribeAsync(SessionAudio audio, CancellationToken cancellationToken)
        => TranscribeWithProgressAsync(audio, cancellationToken, null);

    internal Task<TranscriptDocument> TranscribeAsync(SessionAudio audio, CancellationToken cancellationToken,
        Action<double?> reportProgress)
    {
        // Null tells the listener that progress is indeterminate until the first real fraction
        // arrives.
        reportProgress(null);
        return TranscribeWithProgressAsync(audio, cancellationToken, reportProgress);
    }

    internal async Task<TranscriptDocument> TranscribeBlockAsync(SessionAudio audio, CancellationToken cancellationToken,
        SpeechRange? keep = null)
    {
        var (path, side, offset) = audio.Only;
        // The CPU batch slot is held for the whole recognition of the block.
        using var slot = await models.CpuTranscription.EnterBatchAsync(cancellationToken).ConfigureAwait(false);
        var recognized = await RecognizeFileAsync(path, side, offset, cancellationToken, null, keep).ConfigureAwait(false);
        return new TranscriptDocument(Name, Name, DateTimeOffset.UtcNow,
            SpeakerLabels.Assign(recognized.OrderBy(segment => segment.StartMs).ToArray()));
    }

    /// <summary>
    /// The centre uses integer division and the range is half-open, so a word on a boundary has
    /// exactly one owner. For example, a word from 2900 to 3200 ms has its centre at 3050 and
    /// belongs to a block starting at 3000, not to the block ending there. A null keep accepts
    /// every word.
    /// </summary>
    static bool Kept(SpeechRange? keep, long startMs, long endMs)
        // A word that begins before this block but seems briefly to continue into it must not
        // be decoded twice. The range containing the word's centre owns it.
        => !keep.HasValue || ((startMs + endMs) / 2 is var centre && centre >= keep.Value.StartMs && centre < keep.Value.EndMs);

    async Task<VoiceRegrouping?> IRecordingSpeakerEngine.AnalyzeSpeakersAsync(
        SessionAudio audio, SpeechRange block, IReadOnlyList<TranscriptSegment> segments, CancellationToken token)
    {
        if (!TellsVoicesApart || !VoicePrinter.Available(models)) return null;
        var (path, side, offset) = audio.Only;
        using var cpu = await models.CpuTranscription.EnterBatchAsync(token).ConfigureAwait(false);
        if (side == "them")
            return await SpeakerTurnDetector.VoicesAsync(models, path, token, keep: block).ConfigureAwait(false);
        // Segments are on the session clock. Subtracting the offset moves them onto the file
        // clock, and clamping keeps them inside the block.
        var owned = segments.Select(segment => new SpeechRange(
            Math.Max(block.StartMs, segment.StartMs - offset),
            Math.Min(block.EndMs, segment.EndMs - offset))).ToArray();
        var yours = await SpeakerTurnDetector.PrintOfAsync(models, path, owned, token, null, true).ConfigureAwait(false);
        // The print is stored under key 0 with no turns, because the microphone side carries a
        // single voice.
        return yours is null ? null : new VoiceRegrouping(Array.Empty<VoiceTurn>(), new Dictionary<int, VoicePrint>{ [0] = yours });
    }

    Task<VoiceRegrouping?>? IRecordingSpeakerEngine.AnalyzeImportSpeakersAsync(
        string source, CancellationToken token, Action<double>? progress)
        => TellsVoicesApart ? SpeakerTurnDetector.VoicesAsync(models, source, token, progress: progress) : null;

    /// <summary>
    /// The two tracks of a stored recording read again, for the voices that were not on it when
    /// the call ended. Words the checkpoint recognized before verifiedMs are reused rather than
    /// decoded again; the rest of each track is decoded.
    /// </summary>
    internal Task<TranscriptDocument> CompleteSpeakerLabelsAsync(SessionAudio audio,
        TranscriptDocument checkpoint, long verifiedMs, CancellationToken cancellationToken)
        => TranscribeWithProgressAsync(audio, cancellationToken, reportProgress: null, checkpoint, verifiedMs);

    async Task<TranscriptDocument> TranscribeWithProgressAsync(SessionAudio audio, CancellationToken cancellationToken,
        Action<double?>? reportProgress, TranscriptDocument? checkpoint = null, long verifiedMs = 0)
    {
        // Each speaker is heard once, and nobody is called a different name for the two tracks
        // they were recorded on, so one clustering chain spans both of them. It must reset here,
        // before either track contributes a voice.
        heard.Clear();
        var segments = new List<TranscriptSegment>();
        var detectsTurns = TellsVoicesApart;

        async Task<IReadOnlyList<TranscriptSegment>> TrackAsync(string path, string side, int offset,
            double start, double share, bool identify, double voicesShare = 1)
        {
            var publish = reportProgress;
            var track = await TranscribeFileAsync(path, side, offset, identify, Reusable(checkpoint, side, verifiedMs),
                cancellationToken, publish == null ? null : fraction => publish(start + share * fraction),
                SpeakerProgress(0, voicesShare), checkpoint is null ? null : verifiedMs);
            segments.AddRange(track);
            return track;
        }

        if (audio.BothSides)
        {
            var microphoneShare = 0d;

            // Progress is shared out only when both tracks can be measured and their total is
            // positive. Otherwise reportProgress is set to null. TrackAsync reads that variable
            // when it is called, so both tracks then run without progress.
            if (reportProgress != null &&
                await WorkMsAsync(audio.Microphone, cancellationToken).ConfigureAwait(false) is double measuredMicrophoneMs &&
                await WorkMsAsync(audio.System, cancellationToken).ConfigureAwait(false) is double measuredSystemMs &&
                measuredMicrophoneMs + measuredSystemMs > 0)
            {
                // For example, 30000 ms of microphone speech and 90000 ms of system speech give
                // the microphone a share of 0.25.
                microphoneShare = measuredMicrophoneMs / (measuredMicrophoneMs + measuredSystemMs);
            }
            else
                reportProgress = null;
            // When turn detection is available, the microphone track is not clustered on this
            // first pass. Its voice is printed later, either from the call-side branch or from the
            // re-run below.
            var mine = await TrackAsync(audio.Microphone, "me", audio.MicrophoneOffsetMs,
                0, microphoneShare, identify: !detectsTurns);
            if (reportProgress != null)
            {
                cancellationToken.ThrowIfCancellationRequested();
                reportProgress(microphoneShare);
            }

            var theirs = await TrackAsync(audio.System, "them", audio.SystemOffsetMs,
                microphoneShare, 1 - microphoneShare, identify: true, CallVoicesShare);

            // With no words on the system track, the microphone alone is re-clustered. Its
            // recognized words are passed back in so they are not decoded again, and the speaker
            // progress uses the full 0..1 span.
            if (detectsTurns && theirs.Count == 0 && mine.Count > 0)
            {
                segments.Clear();
                segments.AddRange(await TranscribeFileAsync(audio.Microphone, "me", audio.MicrophoneOffsetMs,
                    identifySpeakers: true, recognized: mine, cancellationToken, null,
                    reportSpeakers: SpeakerProgress(0, 1)));
            }
            else if (detectsTurns && theirs.Count > 0 && mine.Count > 0)
            {
                // The microphone voice is printed under the label of its first segment. That print
                // takes the last 5% of speaker progress, following the 95% given to the call side.
                var voice = mine[0].Speaker;
                if (voice != null)
                {
                    SpeakerRecognitionStarted?.Invoke(this, EventArgs.Empty);
                    var print = await SpeakerTurnDetector.PrintOfAsync(models, audio.Microphone,
                        mine.Select(segment => new SpeechRange(segment.StartMs - audio.MicrophoneOffsetMs,
                            segment.EndMs - audio.MicrophoneOffsetMs)).ToArray(),
                        cancellationToken, SpeakerProgress(CallVoicesShare, 1), false).ConfigureAwait(false);
                    if (print != null) heard[voice] = print;
                }
            }
        }
        else
        {
            var (path, side, offset) = audio.Only;
            await TrackAsync(path, side, offset, 0, 1, identify: true);
        }

        var (labeled, voices) = RecordingSpeakers.AssignLabels(segments, heard);
        Voices = voices;
        return new TranscriptDocument(Name, Name, DateTimeOffset.UtcNow, labeled);
    }

    async Task<IReadOnlyList<TranscriptSegment>> TranscribeFileAsync(string source, string side, int offsetMs,
        bool identifySpeakers, IReadOnlyList<TranscriptSegment>? recognized, CancellationToken cancellationToken,
        Action<double?>? reportProgress, Action<double>? reportSpeakers = null, long? decodeFromMs = null)
    {
        using var cpu = await models.CpuTranscription.EnterBatchAsync(cancellationToken).ConfigureAwait(false);
        // Recognized words are taken as they are; from decodeFromMs on (the file's clock), the track is decoded.
        IReadOnlyList<TranscriptSegment> segments = recognized is not null && decodeFromMs is null ? recognized
            : [.. recognized ?? [], .. await RecognizeFileAsync(source, side, offsetMs, cancellationToken, reportProgress,
                decodeFromMs is { } from ? new SpeechRange(from, long.MaxValue) : null).ConfigureAwait(false)];
        // Without speaker identification, or with no words to label, the segments come back with
        // their raw side label.
        if (!identifySpeakers || segments.Count == 0 || !SpeakerTurnDetector.Available(models)) return segments;

        SpeakerRecognitionStarted?.Invoke(this, EventArgs.Empty);
        var structural = await SpeakerTurnDetector.VoicesAsync(models, source, cancellationToken, progress: reportSpeakers)
            .ConfigureAwait(false);
        // Kept per source label, so two people in one window keep two clusters.
        foreach (var (at, print) in structural.Voices)
            heard[SpeakerLabels.Raw(side, at.ToString(System.Globalization.CultureInfo.InvariantCulture))] = print;
        return SpeakerTurns.Label(segments, structural.Turns, side, offsetMs, false);
    }

    /// <summary>
    /// The words of a checkpoint's <paramref name="side"/> recognized before verifiedMs, whatever
    /// voice of that side they were given, so a speaker probe can resume without decoding them
    /// again. Null when there is no checkpoint.
    /// </summary>
    static IReadOnlyList<TranscriptSegment>? Reusable(TranscriptDocument? checkpoint, string side, long verifiedMs)
    {
        // A non-null result, even an empty one, is passed on as already recognized, and only the
        // track from verifiedMs on is decoded. Null happens only when there is no checkpoint.
        return checkpoint?.Segments.Where(segment => (segment.Speaker == "me") == (side == "me")
            && segment.StartMs < verifiedMs).ToArray();
    }

    async Task<IReadOnlyList<TranscriptSegment>> RecognizeFileAsync(string source, string side, int offsetMs,
        CancellationToken cancellationToken, Action<double?>? reportProgress, SpeechRange? keep = null)
    {
        if (!models.HasRuntime(Name)) throw new ProcessingFailure(FailureKind.ModelFailure,
            Localized.T("The local transcription runtime is missing from this installation.",
                       "In questa installazione manca il motore di trascrizione locale."));
        var modelPath = models.ModelPath(Name);
        if (!File.Exists(modelPath)) throw new ProcessingFailure(FailureKind.ModelFailure,
            EngineResolver.MissingModel);
        // Every call gets its own temporary directory, so parallel tracks never share input.wav or
        // chunk files. The directory is removed in the finally block, whichever way the call ends.
        var temp = Path.Combine(Path.GetTempPath(), "Telranex", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            var wave = Path.Combine(temp, "input.wav");
            AudioPreprocessor.ConvertForRecognition(source, wave, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            if (UsesLoadedModel)
            {
                try { return await TranscribeLoadedAsync(modelPath, wave, side, offsetMs, cancellationToken, reportProgress, keep).ConfigureAwait(false); }
                catch (LocalSpeechWorker.UnavailableException)
                {
                    // Falling through to an ordinary short-lived CLI is slower but lets each
                    // invoked command decide its own working provider.
                    LoadedUnavailable.TryAdd(modelPath, true);
                    // Progress goes back to indeterminate because the CLI pass starts over from
                    // the beginning of the file.
                    reportProgress?.Invoke(null);
                }
            }
            var chunks = AudioPreprocessor.SplitWithContext(wave, temp, 60, 1);
            var durationMs = reportProgress != null && chunks.Count > 1 ? WaveDurationMs(wave) : null;
            var words = new List<TimedWord>();
            var fallback = new List<TranscriptSegment>();
            foreach (var chunk in chunks)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (keep.HasValue && (chunk.EndMs <= keep.Value.StartMs || chunk.StartMs >= keep.Value.EndMs)) continue;
                var arguments = new List<string>
                {
                    "-m", modelPath, "--backend", "cpu", "-q", "--timestamps", "word"
                };
                if (!string.IsNullOrWhiteSpace(languagePin))
                    arguments.AddRange(["--language", languagePin]);
                arguments.Add(chunk.Path);
                var json = await RunCliAsync(models.CliPath, arguments, cancellationToken).ConfigureAwait(false);
                var chunkWords = LocalCliWords.Parse(json);
                // Keep only the core window of this expanded pass; the context belongs to the
                // neighbouring chunks and must not create duplicate words.
                words.AddRange(chunkWords
                    .Select(word => word with { StartMs = word.StartMs + chunk.OffsetMs, EndMs = word.EndMs + chunk.OffsetMs })
                    .Where(word => ((word.StartMs + word.EndMs) / 2) >= chunk.StartMs
                        && ((word.StartMs + word.EndMs) / 2) < chunk.EndMs
                        && Kept(keep, word.StartMs, word.EndMs)));
                // A chunk whose output has text but no word timings becomes one segment spanning
                // the whole chunk window.
                if (chunkWords.Count == 0 && LocalCliWords.FullText(json) is { Length: > 0 } chunkText)
                    fallback.Add(new TranscriptSegment(chunk.StartMs + offsetMs, chunk.EndMs + offsetMs,
                        chunkText, SpeakerLabels.Raw(side)));
                if (reportProgress is { } publish && durationMs is { } total)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The last chunk reports exactly 1, because its end divided by the header
                    // duration can fall just short of 1.
                    publish(chunk.EndMs == chunks[^1].EndMs ? 1 : chunk.EndMs / total);
                }
            }
            return LocalCliWords.Segments(words.OrderBy(word => word.StartMs).ToArray(), offsetMs,
                    SpeakerLabels.Raw(side))
                .Concat(fallback)
                .OrderBy(segment => segment.StartMs)
                .ToArray();
        }
        finally { if (Directory.Exists(temp)) Directory.Delete(temp, recursive: true); }
    }
    /// <summary>
    /// LoadedUnavailable is static and keyed case-insensitively by model path. Once the loaded
    /// model fails for a path, every later file for that path goes straight to the CLI for the rest
    /// of the process.
    /// </summary>
    bool UsesLoadedModel => models.RuntimePresent && !LoadedUnavailable.ContainsKey(models.ModelPath(Name));
    static readonly ConcurrentDictionary<string, bool> LoadedUnavailable =
        new(StringComparer.OrdinalIgnoreCase);

    async Task<IReadOnlyList<SpeechRange>> SpeechRangesAsync(string modelPath, string wave,
        IReadOnlyList<double> loudness, int maximumMs, int threads, CancellationToken token)
    {
        // The flag is static, so after one detector failure every engine in the process uses the
        // loudness splitter until restart.
        if (!voiceDetectorFailed && loudness.Count > 0 &&
            models.VoiceDetectorPath is { } detector)
        {
            try
            {
                // The detector always runs over the whole track, 0 to Count * 20 ms, whatever
                // block is being kept.
                var reply = await LocalSpeechWorker.RecognizeAsync(models.RuntimeDirectory, modelPath, models.Gpu,
                    new(wave, 0, loudness.Count * (long)SpeechActivity.FrameMs, null, false, threads, detector), token).ConfigureAwait(false);
                var proposed = (reply.Segments ?? [])
                    .Select(row => new SpeechRange(row.StartMs, row.EndMs)).ToArray();
                return SpeechActivity.Shape(proposed, loudness, maximumMs);
            }
            catch (ProcessingFailure) when (!token.IsCancellationRequested)
            {
                // The loudness splitter still works without Silero.
                voiceDetectorFailed = true;
            }
        }
        return SpeechActivity.Ranges(loudness, maximumMs);
    }

    /// <summary>
    /// A range this short tells Parakeet almost nothing on its own. When there is
    /// neighbouring speech it is submitted together with a little surrounding context,
    /// then only its measured range owns the returned words.
    /// </summary>
    internal static SpeechRange ContextForShortRange(IReadOnlyList<SpeechRange> ranges, int index, long trackEndMs)
    {
        var range = ranges[index];
        if (range.DurationMs >= 6000) return range;

        var center = range.StartMs + (range.DurationMs / 2);
        // The window is 11 s centred on the short range and clipped to the track. For example, a
        // range from 1000 to 2000 ms has its centre at 1500 and expands to 0..7000. The wider
        // window is used only when a neighbouring range reaches into it; an isolated short range
        // is decoded as it stands.
        var expanded = new SpeechRange(Math.Max(0, center - 5500), Math.Min(trackEndMs, center + 5500));
        var beforeIsSpeech = index > 0 && ranges[index - 1].EndMs > expanded.StartMs;
        var afterIsSpeech = index + 1 < ranges.Count && ranges[index + 1].StartMs < expanded.EndMs;
        return beforeIsSpeech || afterIsSpeech ? expanded : range;
    }

    /// <summary>
    /// Select the words whose midpoint belongs to one owned block and translate them to the
    /// original recording's clock. The range containing a word's midpoint owns it.
    /// </summary>
    internal static IReadOnlyList<TimedWord> WordsInRange(IReadOnlyList<LocalSpeechWorker.Word>? words,
        long inputStartMs, SpeechRange owned, SpeechRange? keep)
        => (words ?? [])
            .Select(word => new TimedWord(word.StartMs + inputStartMs, word.EndMs + inputStartMs, word.Text))
            .Where(word => Kept(owned, word.StartMs, word.EndMs) && Kept(keep, word.StartMs, word.EndMs))
            .ToArray();

    async Task<IReadOnlyList<TranscriptSegment>> TranscribeLoadedAsync(
        string modelPath, string wave, string side, int offsetMs, CancellationToken token,
        Action<double?>? reportProgress, SpeechRange? keep)
    {
        var loudness = await Task.Run(() => LocalSpeechWorker.FrameLoudness(wave, token), token).ConfigureAwait(false);
        // This is one sequential batch pass, so it uses the fixed batch thread budget rather than
        // whatever value happened to be left on a shared model.
        var threads = ComputeBudget.BatchThreads;
        // A blank language pin becomes null so that the worker receives no language setting.
        var language = string.IsNullOrWhiteSpace(languagePin) ? null : languagePin;
        var timed = new List<TimedWord>();
        var segments = new List<TranscriptSegment>();
        var ranges = await SpeechRangesAsync(modelPath, wave, loudness,
            keep.HasValue ? 90_000 : RangeMs, threads, token).ConfigureAwait(false);
        double speechMs = ranges.Sum(range => range.DurationMs);
        long decodedMs = 0;
        // Each loudness frame covers 20 ms, so 500 frames give a 10000 ms track end. The voice
        // detector call and the short-range context use the same clock.
        var trackEndMs = loudness.Count * (long)SpeechActivity.FrameMs;
        for (var index = 0; index < ranges.Count; index++)
        {
            var range = ranges[index];
            token.ThrowIfCancellationRequested();
            // Speech detection continues across an engine-owned block so its hangover and short
            // windows stay identical. This loop then spends model time only on the newly accepted
            // part; one range can intentionally straddle that boundary.
            if (keep.HasValue && (range.EndMs <= keep.Value.StartMs || range.StartMs >= keep.Value.EndMs)) continue;

            // Where a neighbouring range begins exactly at this one, the boundary was a cut and
            // the decode window is widened on that side.
            var cutBefore = index > 0 && ranges[index - 1].EndMs == range.StartMs;
            // An exact equality between neighbouring ranges means the range was cut. A gap of any
            // size means the boundary was real silence and gets no extra context.
            var cutAfter = index + 1 < ranges.Count && ranges[index + 1].StartMs == range.EndMs;
            var fromMs = cutBefore ? Math.Max(0, range.StartMs - CutContextMs) : range.StartMs;
            var toMs = cutAfter ? range.EndMs + CutContextMs : range.EndMs;
            // Very short voiced ranges can lose their onset at Parakeet's strict timestamp
            // boundary. Widen only the ASR window; the words still belong to the exact range.
            var context = side == "me" && !cutBefore && !cutAfter
                ? ContextForShortRange(ranges, index, trackEndMs)
                : range;
            // Context was widened only when ContextForShortRange returned a different range. If
            // that decode fails or yields no owned words, the exact decode below runs instead.
            var receivedContext = !context.Equals(range);
            IReadOnlyList<TimedWord> withContext = [];
            if (receivedContext)
            {
                try
                {
                    var contextReply = await LocalSpeechWorker.RecognizeAsync(models.RuntimeDirectory, modelPath, models.Gpu,
                        new(wave, context.StartMs, context.EndMs, language, true, threads), token).ConfigureAwait(false);
                    withContext = WordsInRange(contextReply.Words, context.StartMs, range, keep);
                }
                catch (ProcessingFailure) when (!token.IsCancellationRequested)
                {
                    // Context is an audio-quality repair, not permission to lose the original range.
                    // Fall through to the exact decode.
                }
            }

            if (withContext.Count > 0)
                timed.AddRange(withContext);
            else
            {
                var reply = await LocalSpeechWorker.RecognizeAsync(models.RuntimeDirectory, modelPath, models.Gpu,
                    new(wave, fromMs, toMs, language, true, threads), token).ConfigureAwait(false);
                if (reply.Words is { Count: > 0 } words)
                {
                    // After a cut, ownership starts 300 ms before the range, so a word split by
                    // the cut can still be taken from this pass. WithoutRepeatedStart then drops
                    // what the previous range already contributed. Without a cut, the owned span
                    // is unbounded, and only keep limits it.
                    var owned = new SpeechRange(
                        cutBefore ? range.StartMs - CutSharedMs : 0,
                        cutAfter ? range.EndMs : long.MaxValue);
                    var rangeWords = WordsInRange(words, fromMs, owned, keep);
                    timed.AddRange(cutBefore
                        ? LocalCliWords.WithoutRepeatedStart(timed, rangeWords)
                        : rangeWords);
                }
                else if (reply.Text is { Length: > 0 } text)
                    segments.Add(new TranscriptSegment(
                        range.StartMs + offsetMs, range.EndMs + offsetMs, text, SpeakerLabels.Raw(side)));
            }
            // Only ranges that were actually decoded count, because ranges outside keep skip this
            // line. The Math.Min guards the ratio so the reported progress never exceeds 1.
            decodedMs += range.DurationMs;
            if (reportProgress != null && speechMs > 0)
            {
                token.ThrowIfCancellationRequested();
                reportProgress(Math.Min(1, decodedMs / speechMs));
            }
        }
        return LocalCliWords.Segments(timed, offsetMs, SpeakerLabels.Raw(side))
            .Concat(segments)
            .OrderBy(segment => segment.StartMs)
            .ToArray();
    }

    /// <summary>
    /// The amount of work this track's own transcription passes over, in milliseconds of speech.
    /// An unreadable file is left to the same failure path later, so the estimate degrades to null.
    /// </summary>
    async Task<double?> WorkMsAsync(string source, CancellationToken token)
    {
        // Without the loaded model, the CLI decodes the whole file, so the file's duration is the
        // measure of work. With it, only detected speech is decoded, and this measures speech the
        // same way.
        if (!UsesLoadedModel) return WaveDurationMs(source);
        var wave = Path.Combine(Path.GetTempPath(), "Telranex", $"work-{Guid.NewGuid():N}.wav");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(wave)!);
            return await Task.Run(() =>
            {
                AudioPreprocessor.ConvertToMono16k(source, wave);
                return SpeechActivity.Ranges(LocalSpeechWorker.FrameLoudness(wave, token), RangeMs)
                    .Sum(range => range.DurationMs);
            }, token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException
            or UnauthorizedAccessException or FormatException) { return null; }
        finally { File.Delete(wave); }
    }

    /// <summary>Length from a WAV file's header.</summary>
    static double? WaveDurationMs(string path)
    {
        try
        {
            using var wave = new NAudio.Wave.WaveFileReader(path);
            var milliseconds = wave.TotalTime.TotalMilliseconds;
            // A zero or negative length is treated as unknown.
            return milliseconds > 0 ? milliseconds : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidDataException or FormatException) { return null; }
    }

    async Task<string> RunCliAsync(string cli, IEnumerable<string> arguments, CancellationToken cancellationToken)
    {
        var listed = arguments.ToArray();
        // A one-off driver refusal of the configured backend should not leave the user without
        // transcription, so "auto" falls back to the CPU.
        var backend = models.Gpu.Backend;
        // "--threads" is put first. The value that follows "--backend" is replaced by the
        // requested device, and every other argument passes through unchanged.
        ProcessStartInfo Start(string device)
        {
            var start = new ProcessStartInfo(cli);
            start.ArgumentList.Add("--threads");
            start.ArgumentList.Add(ComputeBudget.BatchThreads.ToString(System.Globalization.CultureInfo.InvariantCulture));
            for (var index = 0; index < listed.Length; index++)
                start.ArgumentList.Add(index > 0 && listed[index - 1] == "--backend" ? device : listed[index]);
            return start;
        }
        try { return await LocalProcess.RunAsync(Start(backend), cancellationToken).ConfigureAwait(false); }
        catch (ProcessingFailure exception) when (backend == "auto" && !cancellationToken.IsCancellationRequested)
        {
            // The backend is marked failed only after the CPU retry succeeds. If the retry throws
            // too, that exception propagates and nothing is marked. The fallback is taken only
            // when the backend is "auto" and the caller has not cancelled.
            var output = await LocalProcess.RunAsync(Start("cpu"), cancellationToken).ConfigureAwait(false);
            models.Gpu.MarkFailed("cli: " + exception.Message);
            return output;
        }
    }
}

/*
 * Builds a transcript draft for a recording directory from the checkpoints that the live loop or
 * an import has written so far, without waiting for the full pass. ReadDraftAsync reads either the
 * single import checkpoint or the microphone and system checkpoints. It cuts them to the audio
 * that both tracks cover, assigns speakers and, with speaker names on, names the known voices. The
 * other members support the import and live paths and remove the checkpoint files afterwards.
 */
using System.IO;
using System.Linq;
using Telranex.Core.Configuration;
using Telranex.Core.Processing;
using Telranex.Core.Sessions;

namespace Telranex.App;

sealed partial class LocalTranscriptChunks
{
    internal async Task<RecordingTranscriptDraft?> ReadDraftAsync(
        string directory,
        CancellationToken token = default)
    {
        var microphone = Path.Combine(directory, MicrophoneCache);
        var system = Path.Combine(directory, SystemCache);
        var singleCache = Path.Combine(directory, SingleCache);
        var settings = this.settings();
        var imported = File.Exists(singleCache);
        // The result is null when transcription is off, when no checkpoint file exists, or when no
        // engine is made for the settings.
        if (!settings.Transcription.Enabled
            || (!File.Exists(microphone) && !File.Exists(system) && !imported)
            || createEngine(settings) is not { } engine) return null;
        var engineKey = CheckpointEngine(engine);
        var language = LanguageKey(settings.Transcription.Language);
        // An import has one checkpoint. A recording reads both tracks' checkpoints at once, and
        // only the microphone's is matched against the echo setting.
        Checkpoint?[] snapshots = imported
            ? [await ReadAsync(singleCache, engineKey, language, false, false, token)
                .ConfigureAwait(false)]
            :
        await Task.WhenAll(ReadAsync(microphone, engineKey, language,
                settings.TranscriptEchoFilter, true, token),
            ReadAsync(system, engineKey, language, false, false, token)).ConfigureAwait(false);
        // Both tracks are cut to the shorter checkpoint, so neither shows words the other has not
        // reached. A missing or stale checkpoint counts as 0 ms, which leaves no segments and a
        // null draft. For example, microphone through 180000 and system through 120000 keep only
        // segments starting before 120000.
        var throughMs = snapshots.Min(checkpoint => checkpoint?.ThroughMs ?? 0);
        IReadOnlyList<TranscriptSegment> segments = snapshots.OfType<Checkpoint>()
            .SelectMany(checkpoint => checkpoint.Segments).Where(segment => segment.StartMs < throughMs)
            .OrderBy(segment => segment.StartMs).ToArray();
        if (settings.TranscriptEchoFilter) segments = LocalCliWords.WithoutEcho(segments);
        if (segments.Count == 0) return null;
        Dictionary<string, VoicePrint> speakers;
        // An import with a stored whole-file speaker analysis is labelled from its turns.
        // Otherwise the voices gathered block by block are settled across the tracks.
        if (imported && snapshots[0]?.ImportSpeakers is { } analysis)
            (segments, speakers) = RecordingSpeakers.LabelImport(
                segments, analysis.Turns, analysis.Voices);
        else
        {
            (segments, speakers) = RecordingSpeakers.Settle(segments, CollectVoices(snapshots));
            if (imported)
            {
                // Imported audio has no microphone side, so the "them " prefix is dropped from the
                // segment labels and from the voice keys alike.
                segments = [.. segments.Select(AsImported)];
                speakers = speakers.ToDictionary(pair => ImportedLabel(pair.Key)!, pair => pair.Value,
                    StringComparer.Ordinal);
            }
        }

        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        if (settings.SpeakerNames.Enabled && knownVoices is not null)
        {
            var present = segments.Select(segment => segment.Speaker)
                .OfType<string>().ToHashSet(StringComparer.Ordinal);
            // "me" is named first, and the names so far go to the recognizer together with the
            // labels present.
            if (present.Contains("me"))
                names["me"] = SpeakerNamingService.OwnName(settings);
            foreach (var (label, name) in await SpeakerNamingService.RecognizeKnownAsync(
                knownVoices, speakers, present, names, token).ConfigureAwait(false))
                names[label] = name;
        }
        // The draft counts as unverified from the earliest point any track gave up on, or else
        // from that track's end. Microphone through 120000 with nothing given up and system
        // through 180000 unverified from 60000 give 60000.
        return new RecordingTranscriptDraft(new TranscriptDocument(
            engine.Name, engine.Name, DateTimeOffset.UtcNow, segments), names,
            snapshots.Min(checkpoint => checkpoint?.UnverifiedFromMs ?? checkpoint?.ThroughMs ?? 0));
    }

    static string? ImportedLabel(string? label)
    {
        // "them" alone becomes no speaker, "them 2" becomes "2", and other labels pass unchanged.
        if (label is null or "them") return null;
        const string prefix = "them ";
        return label.StartsWith(prefix, StringComparison.Ordinal) ? label[prefix.Length..] : label;
    }

    static TranscriptSegment AsImported(TranscriptSegment segment) =>
        segment with { Speaker = ImportedLabel(segment.Speaker) };

    static Dictionary<string, VoicePrint> CollectVoices(IEnumerable<Checkpoint?> checkpoints) =>
        checkpoints.Select(checkpoint => checkpoint?.Speakers).OfType<SpeakerCheckpoint>()
            .SelectMany(speakers => speakers.Voices).ToDictionary(
                pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);

    static Task<ImportSpeakerCheckpoint?> ReadImportAnalysisAsync(
        Task<VoiceRegrouping> pending, string key, CancellationToken token)
    {
        return Wait();

        async Task<ImportSpeakerCheckpoint?> Wait()
        {
            try
            {
                var regrouping = await pending.ConfigureAwait(false);
                // An analysis that found no turns gives null, the same as a failed one, so the
                // draft then settles speakers without it. A cancelled analysis is not caught and
                // surfaces to the caller.
                return regrouping.Turns.Count > 0 ? new ImportSpeakerCheckpoint(
                    key, regrouping.Turns, regrouping.Voices) : null;
            }
            catch (Exception exception) when (!token.IsCancellationRequested
                && SpeakerAnalysisFailed(exception)) { return null; }
        }
    }

    /// <summary>
    /// These are the failures a block or speaker analysis may end with. RunAsync also uses this
    /// test to decide which block errors are retried.
    /// </summary>
    static bool SpeakerAnalysisFailed(Exception exception) =>
        exception is ProcessingFailure or IOException or UnauthorizedAccessException
            or InvalidDataException or FormatException or System.Runtime.InteropServices.COMException;

    /// <summary>
    /// A scratch file that cannot be deleted is left in place without raising an error.
    /// </summary>
    static void DeleteScratch(string path)
    {
        try { File.Delete(path); }
        catch (Exception exception) when (exception
            is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Removes the track checkpoints and the import's converted audio. File.Delete treats a missing
    /// file as nothing to do, and a file that cannot be deleted is left.
    /// </summary>
    internal static void RemoveCheckpoints(string directory)
    {
        foreach (var name in new[]
        {
            MicrophoneCache, SystemCache,
            SingleCache, SingleWave
        })
            try { File.Delete(Path.Combine(directory, name)); }
            catch (Exception exception) when (exception is IOException
                or UnauthorizedAccessException) { }
    }
}

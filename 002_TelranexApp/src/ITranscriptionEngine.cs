using Telranex.Core.Processing;

namespace Telranex.App;

/// <summary>Something that turns a meeting's audio into a transcript.</summary>
public interface ITranscriptionEngine
{
    /// <summary>The engine's name, which checkpoints and transcripts are stamped with.</summary>
    string Name { get; }

    Task<TranscriptDocument> TranscribeAsync(SessionAudio audio, CancellationToken cancellationToken);
}

/// <summary>An engine that also tells the voices of a recording apart and prints them.</summary>
internal interface IRecordingSpeakerEngine
{
    /// <summary>Whether voice prints can be made, so voices can be matched across blocks.</summary>
    bool CanPrintVoices { get; }

    /// <summary>The voices of one block of a live recording; null when they cannot be told.</summary>
    Task<VoiceRegrouping?> AnalyzeSpeakersAsync(SessionAudio audio, SpeechRange block,
        IReadOnlyList<TranscriptSegment> segments, CancellationToken token);

    /// <summary>The voices of a whole imported file; null when the engine cannot tell them.</summary>
    Task<VoiceRegrouping?>? AnalyzeImportSpeakersAsync(string source, CancellationToken token, Action<double>? progress);
}

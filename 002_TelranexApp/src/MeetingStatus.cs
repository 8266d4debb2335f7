/*
 * Reduces a meeting's step states to a single need, then to the label and colour resource key the
 * list shows for it. Problem and IsNoSpeech turn the saved no-speech marker into readable text.
 */
using Telranex.Core.Localization;
using Telranex.Core.Processing;

namespace Telranex.App;

internal static class MeetingStatus
{
    /// <summary>
    /// The checks run in priority order and only the first match is reported: a stale summary with
    /// two unnamed speakers reports Summary, not Names.
    /// </summary>
    public static MeetingNeed Need(SessionListItem item)
    {
        if (item.Transcript is ProcessingStep.Recording or ProcessingStep.Live) return MeetingNeed.Recording;
        if (item.Transcript == ProcessingStep.Failed
            || item.Summary == ProcessingStep.Failed
            || item.SpeakerNames == ProcessingStep.Failed) return MeetingNeed.Failed;
        if (item.Transcript == ProcessingStep.Replacing) return MeetingNeed.Working;
        if (item.Transcript is ProcessingStep.Stopped or ProcessingStep.Waiting) return MeetingNeed.Waiting;
        if (item.Summary is ProcessingStep.Stopped or ProcessingStep.Waiting or ProcessingStep.Stale)
            return MeetingNeed.Summary;
        if (MissingNames(item) > 0) return MeetingNeed.Names;
        return MeetingNeed.Ready;
    }

    /// <summary>
    /// Null stays null, the no-speech marker in any stored form becomes the sentence in the current
    /// language, and other text passes through unchanged.
    /// </summary>
    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull(nameof(saved))]
    public static string? Problem(string? saved) =>
        IsNoSpeech(saved) ? Localized.T("No speech was heard in this recording.", "In questa registrazione non si sente nessuno parlare.") : saved;

    /// <summary>
    /// Both localized sentences are accepted, so a problem saved in either language is still
    /// recognized.
    /// </summary>
    public static bool IsNoSpeech(string? saved) =>
        saved is "no-speech" or "No speech was heard in this recording."
            or "In questa registrazione non si sente nessuno parlare.";

    /// <summary>
    /// Clamped at zero: 2 speakers with 3 named gives 0, not -1.
    /// </summary>
    public static int MissingNames(SessionListItem item) =>
        Math.Max(0, item.SpeakerCount - item.NamedSpeakerCount);

    /// <summary>
    /// Ready with a skipped summary reads as a ready transcript rather than a ready summary.
    /// </summary>
    public static string Text(SessionListItem item) => Need(item) switch
    {
        MeetingNeed.Recording => Localized.T("Recording", "In registrazione"),
        MeetingNeed.Failed => item.Transcript == ProcessingStep.Failed ? Localized.T("Transcription failed", "Trascrizione non riuscita")
            : item.Summary == ProcessingStep.Failed ? Localized.T("Summary failed", "Riassunto non riuscito")
            : Localized.T("Naming failed", "Nomi non riusciti"),
        MeetingNeed.Working => Localized.T("Transcribing…", "In trascrizione…"),
        MeetingNeed.Waiting => item.Transcript == ProcessingStep.Stopped ? Localized.T("Waiting to transcribe", "In attesa di trascrizione")
            : Localized.T("To transcribe", "Da trascrivere"),
        MeetingNeed.Summary => item.Summary == ProcessingStep.Stale ? Localized.T("Summary out of date", "Riassunto da aggiornare")
            : Localized.T("Summary to write", "Riassunto da fare"),
        MeetingNeed.Names => MissingNames(item) == 1 ? Localized.T("1 name missing", "1 nome mancante")
            : Localized.T($"{MissingNames(item)} names missing", $"{MissingNames(item)} nomi mancanti"),
        _ => item.Summary == ProcessingStep.Skipped ? Localized.T("Transcript ready", "Trascrizione pronta")
            : Localized.T("Summary ready", "Riassunto pronto"),
    };

    /// <summary>
    /// Summary and Waiting both fall to the default warning colour.
    /// </summary>
    public static string Color(SessionListItem item) => Need(item) switch
    {
        MeetingNeed.Recording or MeetingNeed.Failed => "TelranexRecord",
        MeetingNeed.Working => "TelranexInfo",
        MeetingNeed.Ready => "TelranexGood",
        MeetingNeed.Names => "TelranexWarnForeground",
        _ => "TelranexWarn",
    };
}

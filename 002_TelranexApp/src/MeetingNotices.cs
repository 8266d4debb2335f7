/*
 * Decides what the reading column says about a meeting's state and which action it offers.
 * NoticeFor picks at most one warning from the step states, MeetingStatus.Need and the settings,
 * and returns callbacks for the caller to run, while RetryFor offers the retry for failed work
 * separately. When the reader dismisses a warning, it is remembered as a hidden file in the
 * meeting directory that holds the revision it answered, so DismissalMatches can bring the warning
 * back when that revision changes.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Telranex.Core.Localization;
using Telranex.Core.Processing;
using Telranex.Core.Settings;

namespace Telranex.App;

internal static class MeetingNotices
{
    // What the reading column tells the reader about a meeting's state, and the answers to it
    // the reader asked to be remembered.

    internal static string FailureProblem(SessionListItem item) =>
        MeetingStatus.Problem(item.Summary == ProcessingStep.Failed && item.Transcript != ProcessingStep.Failed
            ? item.SummaryProblem
            : item.Problem)!;

    /// <summary>
    /// Returns null unless the meeting failed, nothing is busy and CanFinish finds a step to
    /// restart; otherwise the retry runs FinishProcessing on the folder.
    /// </summary>
    internal static Action? RetryFor(SessionListItem item, ProcessingStatus? status, TelranexRuntime runtime)
    {
        if (MeetingStatus.Need(item) != MeetingNeed.Failed || status?.IsBusy == true || !CanFinish(item, runtime))
            return null;
        // No speech is an answer the recording gave, not a failure a retry can overcome.
        var noSpeech = item.Transcript == ProcessingStep.Failed && MeetingStatus.IsNoSpeech(item.Problem);
        var folder = item.Directory;
        return noSpeech ? null : () => runtime.FinishProcessing(folder);
    }

    /// <summary>
    /// True when a step can still be resumed: any step stopped or failed, a stale summary, an
    /// untranscribed recording with audio, or a finished transcript whose naming or summary step
    /// waits with its setting on.
    /// </summary>
    private static bool CanFinish(SessionListItem item, TelranexRuntime runtime)
    {
        return item.Transcript is ProcessingStep.Stopped or ProcessingStep.Failed
            || item.SpeakerNames is ProcessingStep.Stopped or ProcessingStep.Failed
            || item.Summary is ProcessingStep.Stopped or ProcessingStep.Failed or ProcessingStep.Stale
            || (item.Transcript == ProcessingStep.Waiting && item.HasAudio)
            || (item.Transcript == ProcessingStep.Done && ((item.SpeakerNames == ProcessingStep.Waiting && runtime.Settings.SpeakerNames.Enabled)
                || (item.Summary == ProcessingStep.Waiting && runtime.Settings.Summary.Enabled)));
    }

    /// <summary>
    /// The branches are tried in order, so the speaker-name prompt wins over every other state, and
    /// a matched stale-summary dismissal yields no notice instead of falling through to later
    /// branches.
    /// </summary>
    internal static AppNotice? NoticeFor(SessionListItem item, ProcessingStatus? status, TelranexRuntime runtime,
        Action<string> regenerateSummary, Action<string> giveNames, Action<string, string> dismiss)
    {
        if (item.Transcript == ProcessingStep.Recording || IsActiveProcessing(status))
            return null;
        var need = MeetingStatus.Need(item);
        var busy = status?.IsBusy ?? false;
        var directory = item.Directory;
        var finishable = CanFinish(item, runtime);
        string? message = null;
        string? label = null;
        Action? action = null;
        (string File, string Dismissed)? remembered = null;
        // The prompt's value is the speaker-change revision and becomes the text stored on
        // dismissal, so a later name change asks again.
        if (SpeakerSummaryPrompt(item, runtime) is { } changed)
        {
            message = Localized.T("You changed the speaker names. Would you like to recreate the summary with the correct names?",
                "Hai cambiato i nomi dei partecipanti. Vuoi ricreare il riassunto con i nomi corretti?");
            label = RegenerateSummaryLabel;
            action = () => regenerateSummary(directory);
            remembered = (Path.Combine(directory, SpeakerSummaryDismissalFile), changed);
        }
        else if (need == MeetingNeed.Failed)
        {
            // Failed work is offered its retry by the processing notice, not here.
            return null;
        }
        else if (need == MeetingNeed.Summary && item.Summary == ProcessingStep.Stale)
        {
            // The stale mark's write time is the revision a dismissal answers, so a newer mark
            // brings the warning back.
            var summaryFile = Path.Combine(directory, StaleSummaryDismissalFile);
            // If the mark was written at T ticks, dismissal stores "T"; rewriting the mark changes
            // T and the warning returns.
            var revision = StaleSummaryRevision(directory);
            if (!DismissalMatches(summaryFile, revision))
            {
                message = MeetingFiles.TranscriptEditedByHand(directory)
                    ? Localized.T("You changed the transcript after this summary was written.",
                        "Hai modificato la trascrizione dopo che il riassunto è stato scritto.")
                    : Localized.T("The summary refers to an earlier transcript.",
                        "Il riassunto si riferisce a una trascrizione precedente.");
                label = RegenerateSummaryLabel;
                if (CanRegenerateSummary(item, runtime)) action = () => regenerateSummary(directory);
                remembered = (summaryFile, revision);
            }
        }
        else if ((need is MeetingNeed.Waiting or MeetingNeed.Summary) && finishable
            && !IsPreparingSummary(item, runtime))
        {
            // Waiting shows a saved problem first; otherwise a meeting without an engine is new
            // and one with an engine awaits retranscription.
            message = need == MeetingNeed.Waiting
                ? MeetingStatus.Problem(item.Problem) ?? (item.Engine is null
                    ? Localized.T("This meeting hasn’t been transcribed yet.", "Questa riunione non è ancora stata trascritta.")
                    : Localized.T("Retranscription is waiting.", "La ritrascrizione è in attesa."))
                : Localized.T("The summary hasn’t been written yet.", "Il riassunto non è ancora stato scritto.")
                  + (MeetingStatus.MissingNames(item) > 0 ? Localized.T(" Some speakers have no name either.", " Anche alcuni partecipanti sono senza nome.") : "");
            label = Localized.T("Finish processing", "Completa elaborazione");
            action = () => runtime.FinishProcessing(directory);
        }
        else if (need == MeetingNeed.Names && !File.Exists(Path.Combine(directory,
            NamesDismissalFile)))
        {
            // Dismissal writes an empty file and only its presence is checked, so unlike the other
            // two warnings this one never revives.
            var missing = MeetingStatus.MissingNames(item);
            message = missing == 1
                ? Localized.T("One speaker has no name yet.", "Un partecipante non ha ancora un nome.")
                : Localized.T($"{missing} speakers have no name yet.", $"{missing} partecipanti non hanno ancora un nome.");
            label = Localized.T("Give names", "Assegna i nomi");
            action = () => giveNames(directory);
            remembered = (Path.Combine(directory, NamesDismissalFile), "");
        }
        if (message is null) return null;
        // While other work runs, the buttons that would start another run wait for it instead
        // of colliding with it.
        var key = directory + "|" + message;
        // A busy status in a stage IsActiveProcessing does not list still shows the notice, but
        // with its button disabled.
        return new AppNotice(key, message, Ui.Tone.Warning, item.Title, directory, label, busy ? null : action,
            remembered is null ? null : () => dismiss(remembered.Value.File, remembered.Value.Dismissed));
    }

    /// <summary>
    /// Only these stage names suppress notices.
    /// </summary>
    internal static bool IsActiveProcessing(ProcessingStatus? status) =>
        status is
        {
            IsBusy: true,
            Stage: "queued" or "preparing" or "transcribing" or "speakers" or "transcript-ready"
                       or "naming-speakers" or "summary" or "choosing-title"
        };

    private static bool WaitingForSummary(SessionListItem item) =>
        item.Transcript == ProcessingStep.Done
        && item.Summary is ProcessingStep.Waiting or ProcessingStep.Stopped
        && MeetingStatus.Need(item) == MeetingNeed.Summary;

    internal static bool IsPreparingSummary(SessionListItem item, TelranexRuntime runtime) =>
        WaitingForSummary(item) && runtime.Settings.Summary.Enabled && runtime.IsSummaryModelPreparing;

    /// <summary>
    /// Transcription progress shows for imported meetings or retranscriptions, and the speakers
    /// stage shows it for any meeting, until the transcript is done.
    /// </summary>
    internal static bool ShowsTranscriptionProgress(SessionListItem item, ProcessingStatus? status) =>
        item.Transcript != ProcessingStep.Done
        && ((status is { IsBusy: true, Stage: "transcribing" } && (item.IsImported || status.IsRetranscription))
            || (status is { IsBusy: true, Stage: "speakers" }));

    /// <summary>
    /// A first transcription at progress 1 shows a finishing line instead of the runtime's message.
    /// </summary>
    internal static string TranscriptionProgressMessage(ProcessingStatus status) =>
        !status.IsRetranscription && status.TranscriptionProgress is 1
            ? Localized.T("Finishing transcription…", "Finalizzo la trascrizione…")
            : status.Message;

    /// <summary>
    /// Rounds up to whole seconds: 59.2 s becomes 60 and reads "1 min 0 s"; 3725 s reads "1 h 2
    /// min", with seconds dropped past an hour.
    /// </summary>
    internal static string? RemainingTime(ProcessingStatus status)
    {
        if (status.EstimatedRemaining(System.Diagnostics.Stopwatch.GetTimestamp()) is not { } remaining)
            return null;
        var seconds = (long)Math.Ceiling(remaining.TotalSeconds);
        var text = seconds >= 3600
            ? $"{seconds / 3600} h {seconds / 60 % 60} min"
            : seconds >= 60 ? $"{seconds / 60} min {seconds % 60} s" : $"{seconds} s";
        return Localized.T("About " + text + " left", "Circa " + text + " rimanenti");
    }

    internal static string RegenerateSummaryLabel =>
        Localized.T("Regenerate summary", "Rigenera riassunto");

    /// <summary>
    /// Asks only about a done or stale summary that can be regenerated, and returns null when the
    /// runtime has no revision or the dismissal file already holds it.
    /// </summary>
    private static string? SpeakerSummaryPrompt(SessionListItem item, TelranexRuntime runtime)
    {
        if (item.Summary is not (ProcessingStep.Done or ProcessingStep.Stale)
            || !CanRegenerateSummary(item, runtime))
            return null;
        var revision = runtime.SummarySpeakerChangeRevision(item.Directory);
        return revision is not null
            && !DismissalMatches(Path.Combine(item.Directory, SpeakerSummaryDismissalFile), revision)
            ? revision
            : null;
    }

    /// <summary>
    /// The file must hold exactly the revision; a missing or unreadable file counts as not
    /// dismissed.
    /// </summary>
    private static bool DismissalMatches(string path, string revision)
    {
        if (!File.Exists(path)) return false;
        try { return File.ReadAllText(path) == revision; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
    }

    private static string StaleSummaryRevision(string directory)
    {
        try
        {
            var observed = File.GetLastWriteTimeUtc(Path.Combine(directory, "summary.stale"));
            return observed.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return ""; }
    }

    /// <summary>
    /// Regeneration needs a finished transcript, summaries switched on and a readable
    /// configuration.
    /// </summary>
    internal static bool CanRegenerateSummary(SessionListItem item, TelranexRuntime runtime) =>
        item.Transcript == ProcessingStep.Done && runtime.Settings.Summary.Enabled && !runtime.ConfigUnreadable;
    private const string NamesDismissalFile = ".dismissed-names-warning";
    private const string StaleSummaryDismissalFile = ".dismissed-stale-summary";
    private const string SpeakerSummaryDismissalFile = ".dismissed-speaker-summary";

    /// <summary>
    /// Stores the revision DismissalMatches later compares against; the write cannot be cancelled.
    /// </summary>
    internal static Task WriteDismissalAsync(string path, string revision) =>
        AtomicFiles.WriteTextAsync(path, revision, CancellationToken.None);
}

using Telranex.Core.Configuration;
using Telranex.Core.Localization;
using Telranex.Core.Sessions;

namespace Telranex.Core.Recording;

/// <summary>
/// Text the recording view shows for one engine state; Elapsed is empty whenever nothing is
/// recording, and CanPause is true only while recording.
/// </summary>
public sealed record RecordingDisplay(
    string Heading, string RecordAction, string PauseAction, bool CanPause, string Elapsed)
{
    /// <summary>The words shown for the engine's state, worked out together
    /// so the clock, the heading and the actions cannot disagree.</summary>
    public static RecordingDisplay From(RecordingState state, TimeSpan elapsed) =>
        state.IsRecording
            ? new RecordingDisplay(state.IsPaused ? Localized.T("paused", "in pausa") : Localized.T("recording", "in registrazione"),
                                   Localized.T("Stop recording", "Interrompi"),
                                   state.IsPaused ? Localized.T("Resume", "Riprendi") : Localized.T("Pause", "Pausa"),
                                   CanPause: true, Elapsed: Clock(elapsed))
            : new RecordingDisplay(Localized.T("ready", "pronto"),
                                    Localized.T("Start recording", "Avvia registrazione"),
                                    Localized.T("Pause", "Pausa"),
                                    CanPause: false, Elapsed: "");

    /// <summary>Why the current session began, in the words shown next to
    /// an auto-recording's elapsed time.</summary>
    public static string StartReason(RecordingState state)
    {
        if (state.Trigger is SessionTrigger.Manual) {
            return Localized.T("Started manually", "avviata manualmente");
        }
        // A missing process family is passed as empty so matching still gets a string; a non-blank
        // saved name is returned unchanged.
        string app = AppName(state.ProcessFamily ?? "", state.AppName);

        // "Chrome" is how every device list already names it; "Google Chrome"
        // is jargon.
        if (app == "Google Chrome") { app = "Chrome"; }
        // An empty name, from a blank saved name and an unlisted empty process, falls back to the
        // generic wording.
        return app.Length > 0
            ? Localized.T("Started automatically by " + app, "Avviata in automatico da " + app)
            : Localized.T("Started automatically", "Avviata in automatico");
    }

    /// <summary>The user's name for a watched process; a recording the rule no
    /// longer matches still reads as something intelligible.</summary>
    public static string AppName(string process, string savedName)
    {
        // The saved name wins even when no default app lists the process.
        if (!string.IsNullOrWhiteSpace(savedName)) {
            return savedName;
        }
        // Both sides are normalized and compared ignoring case; when no default app lists the
        // executable, the normalized process name itself is shown.
        string executable = CallProcessMatcher.Normalize(process);
        return AutoRecordSettings.DefaultApps
                                 .FirstOrDefault(app => app.Executables.Any(candidate =>
                                     CallProcessMatcher.Normalize(candidate).Equals(executable, StringComparison.OrdinalIgnoreCase)))
                                 .Name
            ?? executable;
    }

    public static string Clock(TimeSpan elapsed)
    {
        // A negative elapsed time shows as 0:00.
        TimeSpan time = elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed;
        // Hours are not wrapped at a day: 65 s gives "1:05", 1 h 2 min 5 s gives "1:02:05", 26 h
        // gives "26:00:00".
        return time.TotalHours >= 1
            ? $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}"
            : $"{time.Minutes}:{time.Seconds:00}";
    }
}

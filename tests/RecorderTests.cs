/*
 * Checks the start and stop requests of AutoRecordWatcher by feeding it controlled inputs: the
 * settings, a recording state, the list of processes using the microphone, and a clock. The test
 * changes these fields between calls to Poll. Requests are collected from StartRequested and
 * StopRequested, and after each start the test sets the recording state itself, acting as the
 * recorder would.
 */
using Telranex.App;
using Telranex.Core.Configuration;
using Telranex.Core.Processing;
using Telranex.Core.Recording;
using Telranex.Core.Sessions;
using Xunit;

namespace Telranex.Tests;

public sealed class RecorderTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("telranex-recorder-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>
    /// One app is ignored, recordings shorter than 60 s are discarded, and 30 minutes is the
    /// maximum; the tests below rely on these numbers.
    /// </summary>
    private readonly AppSettings settings = new() { AutoRecord = { Enabled = true, IgnoreProcesses = ["slack.exe"], MinDurationSeconds = 60, MaxDurationMinutes = 30 } };
    private readonly List<string> microphoneUsers = [];
    private RecordingState state = RecordingState.Ready;
    /// <summary>
    /// A clock the tests advance by hand, so every duration is exact.
    /// </summary>
    private DateTimeOffset clock = new(2026, 1, 5, 10, 0, 0, TimeSpan.Zero);
    private readonly List<AutoRecordStart> starts = [];
    private readonly List<AutoRecordStop> stops = [];
    private const string Zoom = @"C:\Users\Ann\AppData\Roaming\Zoom\bin\Zoom.exe";

    private AutoRecordWatcher Watcher()
    {
        var watcher = new AutoRecordWatcher(() => settings, () => state, () => microphoneUsers, () => clock);
        watcher.StartRequested += (_, start) => starts.Add(start);
        watcher.StopRequested += (_, stop) => stops.Add(stop);
        return watcher;
    }

    /// <summary>
    /// Acts as the recorder having started: a running, unpaused state that begins now, in a folder
    /// named from the clock's ticks so that each one differs.
    /// </summary>
    private void Recording(SessionTrigger trigger, string? family) =>
        state = new RecordingState(true, false, clock, Path.Combine(root, clock.Ticks.ToString()), trigger, family);

    [Fact]
    public void ACallAppUsingTheMicrophoneStartsAndEndsARecordingAndAShortOneIsDiscarded()
    {
        var watcher = Watcher();
        microphoneUsers.AddRange([@"C:\Program Files\Slack\slack.exe", @"C:\Program Files\Telranex\Telranex.exe"]);
        // The ignored app and the program itself are both on the microphone, so no start is
        // expected.
        watcher.Poll();
        Assert.Empty(starts);

        microphoneUsers.Add(Zoom);
        watcher.Poll();
        // A second poll while the call app still holds the microphone must not request a second
        // start.
        watcher.Poll();
        Assert.Equal([new AutoRecordStart("Zoom.exe", "Zoom")], starts);

        Recording(SessionTrigger.Automatic, "Zoom.exe");
        clock += TimeSpan.FromSeconds(30);
        watcher.Poll();
        Assert.Empty(stops);
        microphoneUsers.Remove(Zoom);
        watcher.Poll();
        watcher.Poll();
        // 30 s is under the 60 s minimum, so the CallEnded stop marks the recording for
        // discarding, and the two polls give exactly one stop.
        Assert.Equal([new AutoRecordStop(AutoRecordStopReason.CallEnded, Discard: true)], stops);

        state = RecordingState.Ready;
        microphoneUsers.Add(Zoom);
        watcher.Poll();
        Recording(SessionTrigger.Automatic, "Zoom.exe");
        // Five minutes is past the minimum, so this stop keeps the recording.
        clock += TimeSpan.FromMinutes(5);
        microphoneUsers.Remove(Zoom);
        watcher.Poll();
        Assert.Equal(2, starts.Count);
        Assert.Equal(new AutoRecordStop(AutoRecordStopReason.CallEnded, Discard: false), stops[^1]);
    }

    [Fact]
    public void ARecordingStopsAtTheMaximumAndIsNotRestartedWhileTheAppHoldsTheMicrophone()
    {
        var watcher = Watcher();
        microphoneUsers.Add(Zoom);
        watcher.Poll();
        Recording(SessionTrigger.Automatic, "Zoom.exe");
        // Reaching exactly 30 minutes triggers a MaximumDuration stop, even though the app still
        // holds the microphone.
        clock += TimeSpan.FromMinutes(30);
        watcher.Poll();
        Assert.Equal([new AutoRecordStop(AutoRecordStopReason.MaximumDuration, Discard: false)], stops);

        state = RecordingState.Ready;
        // Back in Ready with the app still holding the microphone: no restart is expected until
        // the app releases the microphone and then takes it again.
        watcher.Poll();
        Assert.Single(starts);
        microphoneUsers.Clear();
        watcher.Poll();
        microphoneUsers.Add(Zoom);
        watcher.Poll();
        Assert.Equal(2, starts.Count);
    }

    [Fact]
    public void NothingHappensWhileDisabledOrDuringAManualRecording()
    {
        var watcher = Watcher();
        // While disabled, a call app on the microphone starts nothing. Once re-enabled during a
        // manual recording, neither two hours passing nor the app leaving the microphone produces
        // a stop.
        settings.AutoRecord.Enabled = false;
        microphoneUsers.Add(Zoom);
        watcher.Poll();
        settings.AutoRecord.Enabled = true;
        Recording(SessionTrigger.Manual, null);
        watcher.Poll();
        clock += TimeSpan.FromHours(2);
        microphoneUsers.Clear();
        watcher.Poll();
        Assert.Empty(starts);
        Assert.Empty(stops);
    }
}

using NAudio.Wave;
using Telranex.App;
using Telranex.Core.Configuration;
using Telranex.Core.Processing;
using Telranex.Core.Recording;
using Telranex.Core.Sessions;
using Telranex.Stubs;
using Xunit;

namespace Telranex.Tests;

public sealed class RecorderTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("telranex-recorder-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    private static long DataLength(string path)
    {
        if (!File.Exists(path)) return 0;
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new WaveFileReader(stream);
        return reader.Length;
    }

    private static async Task<long> GrowsPast(string path, long length)
    {
        for (var tries = 0; tries < 500; tries++, await Task.Delay(10))
            if (DataLength(path) is var now && now > length) return now;
        throw new TimeoutException(path + " stopped growing");
    }

    [Fact]
    public async Task ARecordingGrowsLiveLeavesThePauseOutAndIsCompleteAfterStop()
    {
        // Each sample holds the 10 ms step of the call it was heard at, so the file shows what it kept.
        var call = Path.Combine(root, "call.wav");
        using (var writer = new WaveFileWriter(call, new WaveFormat(8000, 16, 1)))
        {
            var samples = Enumerable.Range(0, 8000 * 20).Select(index => (short)(index / 80)).ToArray();
            writer.WriteSamples(samples, 0, samples.Length);
        }
        var meeting = Directory.CreateDirectory(Path.Combine(root, "meeting")).FullName;
        IRecorder recorder = new FileRecorder(call, call) { Speed = 20 };
        var started = 0;
        var stopping = new List<bool>();
        recorder.CaptureStarted += (_, _) => started++;
        for (var handler = 0; handler < 2; handler++)
            recorder.CaptureStopping += async () => { await Task.Delay(50); lock (stopping) stopping.Add(recorder.Session is not null); };

        var session = await recorder.StartAsync(meeting, default);
        Assert.Equal(new SessionHandle(meeting), recorder.Session);
        Assert.True(recorder.IsRunning);
        Assert.Equal(1, started);
        var system = Path.Combine(meeting, SessionAudio.SystemFile);
        await GrowsPast(system, await GrowsPast(system, 0));
        await recorder.PauseAsync();
        await Task.Delay(300);  // six seconds of the call go by unrecorded
        await recorder.ResumeAsync();
        var live = await GrowsPast(system, DataLength(system));
        Assert.InRange(recorder.TakeMicrophonePeak(), 0.001f, 1f);
        var offsets = await recorder.StopAsync();

        Assert.Equal([true, true], stopping);
        Assert.False(recorder.IsRunning);
        Assert.Null(recorder.Session);
        var audio = SessionAudio.Recorded(session.Directory, offsets.MicrophoneOffsetMs, offsets.SystemOffsetMs);
        Assert.True(audio.BothSides);
        using var reader = new WaveFileReader(audio.System!);
        Assert.True(reader.Length >= live);
        var bytes = new byte[reader.Length];
        reader.ReadExactly(bytes);
        var kept = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, short>(bytes).ToArray();
        var jumps = kept.Zip(kept.Skip(1), (before, after) => after - before).Where(step => step != 0 && step != 1).ToList();
        Assert.Equal(0, kept[0]);
        Assert.Single(jumps);
        Assert.True(jumps[0] > 100, $"the pause left out {jumps[0]} steps");
    }

    private readonly AppSettings settings = new() { AutoRecord = { Enabled = true, IgnoreProcesses = ["slack.exe"], MinDurationSeconds = 60, MaxDurationMinutes = 30 } };
    private readonly List<string> microphoneUsers = [];
    private RecordingState state = RecordingState.Ready;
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

    private void Recording(SessionTrigger trigger, string? family) =>
        state = new RecordingState(true, false, clock, Path.Combine(root, clock.Ticks.ToString()), trigger, family);

    [Fact]
    public void ACallAppUsingTheMicrophoneStartsAndEndsARecordingAndAShortOneIsDiscarded()
    {
        var watcher = Watcher();
        microphoneUsers.AddRange([@"C:\Program Files\Slack\slack.exe", @"C:\Program Files\Telranex\Telranex.exe"]);
        watcher.Poll();
        Assert.Empty(starts);

        microphoneUsers.Add(Zoom);
        watcher.Poll();
        watcher.Poll();
        Assert.Equal([new AutoRecordStart("Zoom.exe", "Zoom")], starts);

        Recording(SessionTrigger.Automatic, "Zoom.exe");
        clock += TimeSpan.FromSeconds(30);
        watcher.Poll();
        Assert.Empty(stops);
        microphoneUsers.Remove(Zoom);
        watcher.Poll();
        watcher.Poll();
        Assert.Equal([new AutoRecordStop(AutoRecordStopReason.CallEnded, Discard: true)], stops);

        state = RecordingState.Ready;
        microphoneUsers.Add(Zoom);
        watcher.Poll();
        Recording(SessionTrigger.Automatic, "Zoom.exe");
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
        clock += TimeSpan.FromMinutes(30);
        watcher.Poll();
        Assert.Equal([new AutoRecordStop(AutoRecordStopReason.MaximumDuration, Discard: false)], stops);

        state = RecordingState.Ready;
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

/*
 * Drives the whole runtime end to end with speech and summary runtimes installed by StandIns and
 * WAV files generated on the spot. The tests cover a manual recording through pause, stop,
 * transcription, summary and folder rename; an imported file transcribed in blocks; auto recording
 * set off by the microphone-user list; settings kept in the config file, and a broken one; and a
 * speaker rename. The microphone-user callback reads the shared microphoneUsers list under a lock,
 * so a test can make a call app appear and vanish while the runtime polls it. Processing runs in
 * the background, so tests await events or poll LoadSessionsAsync through WaitForAsync.
 */
using System.Text.Json.Nodes;
using Telranex.App;
using Telranex.Core.Processing;
using Telranex.Core.Recording;
using Telranex.Core.Sessions;
using Telranex.Stubs;
using Xunit;

namespace Telranex.Tests;

public sealed class RuntimeTests : IAsyncLifetime
{
    private readonly string root = Directory.CreateTempSubdirectory("telranex-runtime-").FullName;
    private string Data => Path.Combine(root, "data");
    private string Program => Path.Combine(root, "program");
    private string Recordings => Path.Combine(root, "Recordings");
    private readonly List<string> microphoneUsers = [];
    private FileRecorder recorder = null!;
    private TelranexRuntime runtime = null!;

    public Task InitializeAsync()
    {
        // The runtime, llama and model folders are created first so the installs below have
        // somewhere to write.
        var models = new ModelManager(Path.Combine(Program, "runtime"), Path.Combine(Program, "llama"), Path.Combine(Data, "Models"));
        foreach (var folder in new[] { models.RuntimeDirectory, models.SummaryRuntimeDirectory, models.ModelDirectory })
            Directory.CreateDirectory(folder);
        StandIns.InstallSpeech(models);
        StandIns.InstallSummary(models);
        var call = StandIns.Wav(Path.Combine(root, "call.wav"), 16000, 8, [(2.0, 2.6, 880)], .3f);
        // The tone in voice.wav is the one the transcript later shows as Ann's "tone440".
        var voice = StandIns.Wav(Path.Combine(root, "voice.wav"), 16000, 8, [(0.5, 1.1, 440)], .3f);
        recorder = new FileRecorder(call, voice) { Speed = 40 };
        // The callback copies the list under the same lock the tests use to change it, so the
        // runtime never reads it mid-change.
        runtime = new TelranexRuntime(Data, Program, recorder, () => { lock (microphoneUsers) return [.. microphoneUsers]; });
        // UserName is why the user's turns read as "Ann" in the transcript.
        runtime.Update(settings => { settings.RecordingsDirectory = Recordings; settings.UserName = "Ann"; });
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await runtime.DisposeAsync();
        Directory.Delete(root, recursive: true);
    }

    private async Task<SessionListItem> WaitForAsync(Func<SessionListItem, bool> done)
    {
        // 600 tries with 100 ms between them gives about a minute before TimeoutException.
        for (var tries = 0; tries < 600; tries++)
        {
            if ((await runtime.LoadSessionsAsync()).FirstOrDefault(done) is { } item) return item;
            await Task.Delay(100);
        }
        throw new TimeoutException();
    }

    [Fact]
    public async Task ManualRecordingIsProcessedIntoTranscriptAndSummary()
    {
        var states = new List<RecordingState>();
        var changes = 0;
        runtime.StateChanged += (_, state) => { lock (states) states.Add(state); };
        runtime.SessionsChanged += (_, _) => Interlocked.Increment(ref changes);
        // TrySetResult keeps only the first move, so a later event cannot throw.
        var moved = new TaskCompletionSource<(string From, string To)>();
        runtime.SessionMoved += (from, to) => moved.TrySetResult((from, to));

        await runtime.StartManualAsync();
        // Taken while still recording, so the folder can be compared with the move's source later.
        var recording = Assert.Single(await runtime.LoadSessionsAsync());
        // Pause then resume, which yields the second and third states checked below.
        await runtime.TogglePauseAsync();
        await runtime.TogglePauseAsync();
        await Task.Delay(400);
        await runtime.StopManualAsync();

        Assert.Equal((ProcessingStep.Live, MeetingNeed.Recording), (recording.Transcript, MeetingStatus.Need(recording)));
        // Four changes in order: recording, paused, resumed, then stopped with no trigger.
        Assert.Equal([(true, false, SessionTrigger.Manual), (true, true, SessionTrigger.Manual), (true, false, SessionTrigger.Manual), (false, false, null)],
            states.Select(state => (state.IsRecording, state.IsPaused, state.Trigger)));
        // Processed, the recording's folder takes the title it was given.
        var (from, to) = await moved.Task.WaitAsync(TimeSpan.FromMinutes(1));
        var item = Assert.Single(await runtime.LoadSessionsAsync());
        // The move starts from the folder listed during recording and ends at the folder listed
        // now.
        Assert.Equal((ProcessingStep.Done, ProcessingStep.Done, recording.Directory, to), (item.Transcript, item.Summary, from, item.Directory));
        // The new folder name is the old one, a space, then the title.
        Assert.Equal(Path.GetFileName(from) + " " + item.Title, Path.GetFileName(to));
        Assert.Contains("**[0:00] Ann:** tone440", File.ReadAllText(Path.Combine(item.Directory, "transcript.md")));
        Assert.True(File.Exists(Path.Combine(item.Directory, "summary.md")));
        Assert.True(changes >= 3);
    }

    [Fact]
    public async Task ImportedFileBecomesAMeetingTranscribedBlockByBlock()
    {
        runtime.Update(settings => settings.Summary.Enabled = false);
        // Summaries off need no summary model, not even one that is gone.
        File.Delete(Path.Combine(Data, "Models", ModelCatalog.Models[ModelCatalog.Summary].FileName));
        // With summaries off, the deleted model file is not reported as a problem.
        Assert.Null(runtime.SummaryModelProblem());
        var drafts = 0;
        runtime.TranscriptDraftChanged += (_, _) => Interlocked.Increment(ref drafts);
        // Two tones far apart in a longer file; the test expects two draft updates and one segment
        // per tone.
        var file = StandIns.Wav(Path.Combine(root, "interview.wav"), 16000, 70, [(1.0, 1.5, 440), (65.0, 65.5, 880)], .3f, .3f);

        // ImportAsync returns the meeting folder while transcription goes on, hence the polling
        // below.
        var directory = await runtime.ImportAsync(file);
        var item = await WaitForAsync(item => item.Transcript is ProcessingStep.Done or ProcessingStep.Failed);

        // The title is the file name without its extension.
        Assert.Equal((directory, true, "interview", ProcessingStep.Done), (item.Directory, item.IsImported, item.Title, item.Transcript));
        Assert.Equal(2, drafts);
        var document = await runtime.SelectedRepository.LoadMeetingTranscriptAsync(directory);
        Assert.Equal(["tone440", "tone880"], document!.Segments.Select(segment => segment.Text));
        // No ".live-*" files are left once the transcript is done.
        Assert.Empty(Directory.GetFiles(directory, ".live-*"));
    }

    [Fact]
    public async Task AutoRecordStartsForACallAppAndDiscardsAShortCall()
    {
        runtime.Update(settings => settings.AutoRecord.Enabled = true);
        var started = new TaskCompletionSource<RecordingState>();
        var stopped = new TaskCompletionSource();
        runtime.StateChanged += (_, state) =>
        {
            if (state.IsRecording) started.TrySetResult(state);
            else stopped.TrySetResult();
        };

        // The app's own process and Zoom both appear; the recording is attributed to Zoom.
        lock (microphoneUsers) microphoneUsers.AddRange([@"C:\Apps\Telranex.exe", @"C:\Program Files\Zoom\bin\Zoom.exe"]);
        var state = await started.Task.WaitAsync(TimeSpan.FromSeconds(20));
        // Emptying the list ends the call.
        lock (microphoneUsers) microphoneUsers.Clear();
        await stopped.Task.WaitAsync(TimeSpan.FromSeconds(20));

        Assert.Equal((SessionTrigger.Automatic, "Zoom"), (state.Trigger, RecordingDisplay.AppName(state.ProcessFamily ?? "", state.AppName ?? "")));
        // Shorter than auto_record.min_duration_seconds, the call is not kept.
        Assert.False(Directory.Exists(state.SessionDirectory));
    }

    [Fact]
    public async Task SettingsAreKeptInTheFileAndABrokenFileIsReported()
    {
        // The dotted key writes a nested "summary" object in the config file.
        runtime.SetValue("summary.language", JsonValue.Create("it"));
        runtime.Update(settings => settings.KeepAudio = false);

        var saved = JsonNode.Parse(File.ReadAllText(runtime.ConfigPath))!;
        Assert.Equal(("it", false), ((string?)saved["summary"]!["language"], (bool?)saved["keep_audio"]));

        // Disposed before the config is overwritten with truncated JSON.
        await runtime.DisposeAsync();
        File.WriteAllText(runtime.ConfigPath, "{ \"keep_audio\": ");
        // A fresh runtime over the broken file reports it unreadable, lists problems and falls
        // back to KeepAudio true rather than the false saved earlier.
        runtime = new TelranexRuntime(Data, Program, recorder, () => []);
        Assert.True(runtime.ConfigUnreadable);
        Assert.NotEmpty(runtime.ConfigProblems);
        Assert.True(runtime.Settings.KeepAudio);
    }

    [Fact]
    public async Task RenamingASpeakerChangesTheMeetingsFiles()
    {
        var directory = Path.Combine(Recordings, "call");
        Directory.CreateDirectory(directory);
        var document = new TranscriptDocument("parakeet", "parakeet", DateTimeOffset.UnixEpoch,
            [new TranscriptSegment(0, 900, "Hello there.", "them 1")]);
        await TranscriptWriter.WriteAsync(directory, document, "Call", new Dictionary<string, string>(), null, default);

        await runtime.SetSpeakerNameAsync(directory, "them 1", "Laura", default, "Call");

        // A name given through the runtime records its source as "manual".
        Assert.Equal("manual", (await SpeakerFile.ReadAsync(directory)).Sources["them 1"]);
        Assert.Contains("**[0:00] Laura:** Hello there.", File.ReadAllText(Path.Combine(directory, "transcript.md")));
    }
}

/*
 * Drives ProcessingCoordinator end to end on synthetic recordings. Each test writes microphone and
 * system WAV tones into a dated session folder under a temporary Recordings directory and installs
 * only the models it needs. It then enqueues the folder and waits on IdleAsync before reading the
 * results back through SessionInventory, SessionStore and SpeakerFile. The tests vary the
 * installed models and the settings to check the stages reported, the steps and problems recorded,
 * and what gets deleted. The last test hands live checkpoints from LocalTranscriptChunks to the
 * coordinator to show that the full pass reuses them.
 */
using Telranex.App;
using Telranex.Core.Configuration;
using Telranex.Core.Processing;
using Telranex.Core.Services;
using Telranex.Core.Sessions;
using Xunit;

namespace Telranex.Tests;

public sealed class ProcessingTests : IAsyncLifetime
{
    private readonly string root = Directory.CreateTempSubdirectory("telranex-processing-").FullName;
    /// <summary>
    /// The transcript is expected to show this UserName as the name of the microphone speaker.
    /// </summary>
    private readonly AppSettings settings = new() { UserName = "Ann" };
    private ModelManager models = null!;
    private LocalSummaryModel summaryModel = null!;

    public Task InitializeAsync()
    {
        models = StandIns.Models(root);
        summaryModel = new LocalSummaryModel(models);
        // Recordings go under root, so DisposeAsync removes them together with the models.
        settings.RecordingsDirectory = Path.Combine(root, "Recordings");
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await summaryModel.DisposeAsync();
        Directory.Delete(root, recursive: true);
    }

    /// <summary>
    /// A transcription engine is created for each run from the current settings' language, or an
    /// empty string when none is set. One LanguageModels is shared by the summary service and the
    /// coordinator. Only the live-checkpoint test passes chunks.
    /// </summary>
    private ProcessingCoordinator Coordinator(LocalTranscriptChunks? chunks = null)
    {
        var language = new LanguageModels(summaryModel, () => settings);
        return new ProcessingCoordinator(() => settings, current => new LocalTranscriptionEngine(models, current.Transcription.Language ?? ""),
            new SummaryService(language, () => settings), language, new VoiceLibrary(Path.Combine(root, "data")), chunks);
    }

    /// <summary>A stopped recording: the user's microphone (with the call's echo at 0:03) and the call's sound, as the recorder leaves them.</summary>
    private async Task<string> RecordingAsync(double seconds = 8)
    {
        // A fixed folder name, so each test has exactly one session under Recordings.
        var directory = Path.Combine(settings.RecordingsDirectory, "2026-12-14 10-00-00");
        Directory.CreateDirectory(directory);
        // Microphone tones at 1.0–1.6 s (440 Hz), at 3.0–3.8 s (880 Hz, the call's echo) and two
        // seconds before the end (300 Hz), which is 6.0–6.6 s for the default 8 s. The system
        // track carries only the 880 Hz tone. The assertions expect each tone to be transcribed as
        // tone plus its frequency.
        StandIns.Wav(Path.Combine(directory, SessionAudio.MicrophoneFile), 16000, seconds, [(1.0, 1.6, 440), (3.0, 3.8, 880), (seconds - 2, seconds - 1.4, 300)], .3f);
        StandIns.Wav(Path.Combine(directory, SessionAudio.SystemFile), 16000, seconds, [(3.0, 3.8, 880)], .3f);
        // The info file records the duration, which the test later expects back as DurationSeconds
        // 8.0.
        await SessionInventory.WriteInfoAsync(directory, new SessionInventory.Info(StartedAt: DateTimeOffset.Now, DurationSeconds: seconds), default);
        return directory;
    }

    [Fact]
    public async Task StoppedRecordingEndsWithTranscriptNamesSummaryAndTitle()
    {
        StandIns.InstallSpeech(models);
        StandIns.InstallSummary(models);
        var directory = await RecordingAsync();
        await using var coordinator = Coordinator();
        var stages = new List<string>();
        // Changed can fire from the worker thread, so the list is locked, and each stage is
        // recorded once in the order it is first seen.
        coordinator.Changed += (_, changed) =>
        {
            lock (stages) if (coordinator.StatusFor(changed)?.Stage is { } stage && !stages.Contains(stage)) stages.Add(stage);
        };

        coordinator.Enqueue(directory);
        await coordinator.IdleAsync();

        // "queued" is reported on the caller's thread, and the worker may already have moved on.
        Assert.Equal(["preparing", "transcribing", "transcript-ready", "naming-speakers", "summary", "choosing-title"],
            stages.Where(stage => stage != "queued"));
        // Exactly one session is expected: the folder written by RecordingAsync.
        var item = Assert.Single(await new SessionStore(settings.RecordingsDirectory).LoadSessionsAsync());
        Assert.Equal((ProcessingStep.Done, ProcessingStep.Done, ProcessingStep.Done, true, 8.0),
            (item.Transcript, item.SpeakerNames, item.Summary, item.HasGeneratedTitle, item.DurationSeconds));
        var markdown = File.ReadAllText(Path.Combine(directory, "transcript.md"));
        // The transcript's heading is expected to be the generated title, followed by a newline.
        Assert.StartsWith("# " + item.Title + "\n", markdown);
        Assert.Contains("**[0:01] Ann:** tone440", markdown);
        Assert.Contains("**[0:03] Other side:** tone880", markdown);
        // The microphone's echo of the call is left out.
        Assert.Equal(["tone440", "tone880", "tone300"], (await SpeakerFile.ReadTranscriptAsync(directory, default))!.Segments.Select(segment => segment.Text));
        // The me speaker's name is expected to be recorded with the source account.
        Assert.Equal("account", (await SpeakerFile.ReadAsync(directory)).Sources["me"]);
        Assert.Contains("[0:01]", File.ReadAllText(Path.Combine(directory, "summary.md")));

        // Asked again, the summary is written anew and no longer stale; a retranscription replaces the transcript
        // and names the speakers again.
        File.WriteAllText(Path.Combine(directory, "summary.stale"), "edited");
        // Only the summary is redone, and the step must read Done even though the stale marker is
        // present.
        coordinator.Enqueue(directory, ProcessingCoordinator.Work.Summary);
        await coordinator.IdleAsync();
        Assert.Equal(ProcessingStep.Done, (await SessionInventory.ItemAsync(directory, default)).Summary);
        var replacing = false;
        // Replacing is visible only while the retranscription runs, so it is latched from Changed
        // events instead of being read after IdleAsync.
        coordinator.Changed += (_, _) => replacing |= SessionInventory.ReadInfo(directory).Transcript == ProcessingStep.Replacing;
        lock (stages) stages.Clear();
        coordinator.Enqueue(directory, ProcessingCoordinator.Work.Retranscribe);
        await coordinator.IdleAsync();
        Assert.True(replacing);
        Assert.Contains("naming-speakers", stages);
        Assert.Equal(ProcessingStep.Done, (await SessionInventory.ItemAsync(directory, default)).Transcript);
    }

    [Fact]
    public async Task FailingStagesLeaveTheirProblemAndStep()
    {
        // No speech model is installed yet, so this first pass fails at transcription and the
        // summary stays Waiting.
        var directory = await RecordingAsync();
        await using (var coordinator = Coordinator())
        {
            coordinator.Enqueue(directory);
            await coordinator.IdleAsync();
        }
        var failed = await SessionInventory.ItemAsync(directory, default);
        // MeetingStatus.Need is expected to report Failed when the transcript has failed.
        Assert.Equal((ProcessingStep.Failed, ProcessingStep.Waiting, MeetingNeed.Failed), (failed.Transcript, failed.Summary, MeetingStatus.Need(failed)));
        Assert.False(string.IsNullOrEmpty(failed.Problem));

        // With the engine back but no summary model, the transcript is written and the summary fails,
        // after imports queued before it that can't be read have failed alone.
        StandIns.InstallSpeech(models);
        // One file is plain text and the other is zero bytes: two different inputs that can't be
        // read as audio.
        File.WriteAllText(Path.Combine(root, "text.wav"), "not audio");
        File.WriteAllText(Path.Combine(root, "empty.wav"), "");
        var imports = new List<string>();
        await using (var coordinator = Coordinator())
        {
            foreach (var file in new[] { "text.wav", "empty.wav" })
                imports.Add(await coordinator.ImportAsync(Path.Combine(root, file), settings.RecordingsDirectory, default));
            coordinator.Enqueue(directory);
            // The timeout turns a stuck queue into a test failure instead of a hang.
            await coordinator.IdleAsync().WaitAsync(TimeSpan.FromMinutes(1));
        }
        foreach (var import in imports)
            Assert.True(await SessionInventory.ItemAsync(import, default) is { Transcript: ProcessingStep.Failed, Problem.Length: > 0 });
        var item = await SessionInventory.ItemAsync(directory, default);
        // The summary's failure goes to SummaryProblem, leaving Problem null because the
        // transcript succeeded.
        Assert.Equal((ProcessingStep.Done, ProcessingStep.Failed, null), (item.Transcript, item.Summary, item.Problem));
        Assert.Equal(summaryModel.ReadinessProblem, item.SummaryProblem);
    }

    [Fact]
    public async Task SummariesOffLeaveTheSummarySkippedAndAudioOffDeletesTheRecording()
    {
        StandIns.InstallSpeech(models);
        settings.Summary.Enabled = false;
        settings.KeepAudio = false;
        var directory = await RecordingAsync();
        await using var coordinator = Coordinator();

        coordinator.Enqueue(directory);
        await coordinator.IdleAsync();

        var item = await SessionInventory.ItemAsync(directory, default);
        // With summaries off, the summary step is expected to be Skipped and no title is
        // generated.
        Assert.Equal((ProcessingStep.Done, ProcessingStep.Skipped, false), (item.Transcript, item.Summary, item.HasGeneratedTitle));
        Assert.False(File.Exists(Path.Combine(directory, "summary.md")));
        // With KeepAudio false, the system track is deleted after processing and HasAudio reads
        // false, while the transcript still completes.
        Assert.Equal((false, false), (item.HasAudio, File.Exists(Path.Combine(directory, SessionAudio.SystemFile))));
    }

    [Fact]
    public async Task LiveCheckpointsAreReusedByTheFullPass()
    {
        StandIns.InstallSpeech(models);
        settings.Summary.Enabled = false;
        // 65 seconds, so the recording spans more than one minute and its 300 Hz tone falls at
        // 63.0–63.6 s.
        var directory = await RecordingAsync(seconds: 65);
        var capture = new Capture(new SessionHandle(directory));
        await using var chunks = new LocalTranscriptChunks(capture, () => settings, current => new LocalTranscriptionEngine(models, ""));
        var committed = new TaskCompletionSource();
        var tracks = 0;
        // Counts committed checkpoints and completes on the second one, so the test waits until
        // both tracks have committed. Interlocked keeps the count exact if the events arrive
        // concurrently.
        chunks.CheckpointCommitted += (_, _) => { if (Interlocked.Increment(ref tracks) == 2) committed.TrySetResult(); };

        await chunks.RefreshAsync();
        await committed.Task.WaitAsync(TimeSpan.FromMinutes(2));
        // Stopping runs the CaptureStopping handlers, so the chunks can finish before the draft is
        // read.
        await capture.StopAsync();
        var draft = await chunks.ReadDraftAsync(directory);

        // The live draft holds only the first two tones; the 300 Hz tone at 63 s is not in it.
        Assert.Equal(["tone440", "tone880"], draft!.Document.Segments.Select(segment => segment.Text));
        // A voice told apart live keeps its words; the microphone's first minute can only come from
        // its checkpoint now, and the end of the recording, after the last block, is decoded.
        var system = Path.Combine(directory, ".live-system.json");
        // Renames the system voice in its checkpoint file from them to them 1, so the final
        // speaker shows whether the checkpoint was used.
        File.WriteAllText(system, File.ReadAllText(system).Replace("\"speaker\": \"them\"", "\"speaker\": \"them 1\""));
        // Overwrites the microphone file so that only the closing tone is left in its audio.
        StandIns.Wav(Path.Combine(directory, SessionAudio.MicrophoneFile), 16000, 65, [(63, 63.6, 300)], .3f);
        await using var coordinator = Coordinator(chunks);
        coordinator.Enqueue(directory);
        await coordinator.IdleAsync();
        Assert.Equal(["me tone440", "them 1 tone880", "me tone300"], (await SpeakerFile.ReadTranscriptAsync(directory, default))!
            .Segments.Select(segment => $"{segment.Speaker} {segment.Text}"));
    }

    /// <summary>
    /// Runs from construction until StopAsync. StopAsync awaits the CaptureStopping handlers before
    /// it marks the source stopped, so the handlers still see the session.
    /// </summary>
    private sealed class Capture(SessionHandle session) : IRecordingAudioSource
    {
        public event EventHandler? CaptureStarted;
        public event Func<Task>? CaptureStopping;
        public bool IsRunning { get; private set; } = true;
        public SessionHandle? Session => IsRunning ? session : null;

        public async Task StopAsync()
        {
            await (CaptureStopping?.Invoke() ?? Task.CompletedTask);
            IsRunning = false;
            CaptureStarted?.Invoke(this, EventArgs.Empty);
        }
    }
}

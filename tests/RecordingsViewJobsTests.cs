/*
 * Runs the runtime's jobs for the recordings view against a temporary folder tree. Each test
 * builds one meeting folder with an info record, a two-turn transcript and a summary, then calls
 * one runtime job and checks the files and the session list it leaves. xUnit builds a new instance
 * for each test and calls InitializeAsync before and DisposeAsync after, so every test gets its
 * own runtime and its own recycle bin folder under the same root. The undo test depends on the
 * caller reading the speaker files before a change and handing that snapshot to KeepSpeakerUndo.
 */
using Telranex.App;
using Telranex.Core.Processing;
using Telranex.Core.Sessions;
using Telranex.Stubs;
using Xunit;

namespace Telranex.Tests;

/// <summary>What the recordings view asks of the runtime for a meeting: rename, recycle, save edits, undo a speaker change.</summary>
public sealed class RecordingsViewJobsTests : IAsyncLifetime
{
    /// <summary>
    /// Made once per test instance; every folder the runtime and the recycle bin touch lies beneath
    /// it, so one recursive delete cleans up.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("telranex-view-").FullName;
    private string Recordings => Path.Combine(root, "Recordings");
    private string Bin => Path.Combine(root, "Recycle Bin");
    private TelranexRuntime runtime = null!;

    public Task InitializeAsync()
    {
        // An empty microphone-user list means no app ever looks busy on the microphone. Deletions
        // go to RecycleBin(Bin).Send, which is what lets the recycle test find the folder under
        // Bin.
        runtime = new TelranexRuntime(Path.Combine(root, "data"), Path.Combine(root, "program"),
            new FileRecorder(Path.Combine(root, "call.wav")), () => []) { RecycleBin = new RecycleBin(Bin).Send };
        // LoadSessionsAsync lists meetings from this folder, which is where MeetingAsync writes.
        runtime.Update(settings => settings.RecordingsDirectory = Recordings);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        // The runtime is disposed before the tree it works in is removed.
        await runtime.DisposeAsync();
        Directory.Delete(root, recursive: true);
    }

    private async Task<string> MeetingAsync()
    {
        var directory = Path.Combine(Recordings, "weekly");
        Directory.CreateDirectory(directory);
        // HasGeneratedTitle starts true so the rename test can see it turn false.
        await SessionInventory.WriteInfoAsync(directory,
            new SessionInventory.Info(Title: "Weekly", StartedAt: DateTimeOffset.UnixEpoch, HasGeneratedTitle: true), default);
        // The first turn carries a typo and word timings, so the edit test can check that the
        // timings go once its text is replaced; the second turn is the user's own.
        var document = new TranscriptDocument("parakeet", "parakeet", DateTimeOffset.UnixEpoch,
        [
            new TranscriptSegment(0, 900, "Hello thre.", "them 1", [new TimedWord(0, 400, "Hello"), new TimedWord(500, 900, "thre.")]),
            new TranscriptSegment(1000, 1900, "Fine.", "me"),
        ]);
        // Writes transcript.json and transcript.md with no speaker names given.
        await TranscriptWriter.WriteAsync(directory, document, "Weekly", new Dictionary<string, string>(), null, default);
        File.WriteAllText(Path.Combine(directory, "summary.md"), "# Weekly\n\nA short call.");
        return directory;
    }

    private string Text(string directory, string name) => File.ReadAllText(Path.Combine(directory, name));

    [Fact]
    public async Task RenamingAMeetingChangesItsTitleInTheList()
    {
        var directory = await MeetingAsync();

        // A title set by hand is no longer marked as generated.
        await runtime.RenameAsync(directory, "Budget review");

        var item = Assert.Single(await runtime.LoadSessionsAsync());
        Assert.Equal(("Budget review", false), (item.Title, item.HasGeneratedTitle));
    }

    [Fact]
    public async Task AMeetingSentToTheRecycleBinLeavesTheList()
    {
        var directory = await MeetingAsync();

        await runtime.MoveToRecycleBinAsync(directory);

        Assert.Empty(await runtime.LoadSessionsAsync());
        // The bin keeps the meeting's folder name, "weekly".
        Assert.True(File.Exists(Path.Combine(Bin, "weekly", "transcript.json")));
    }

    [Fact]
    public async Task SavingEditedTurnsRewritesTheTranscriptAndMarksTheSummaryEdited()
    {
        var directory = await MeetingAsync();

        // Edits are keyed by turn index: 0 replaces only the first turn's text.
        await runtime.SaveTranscriptEditsAsync(directory, new Dictionary<int, string> { [0] = "Hello there." }, "Weekly");

        var segments = (await SpeakerFile.ReadTranscriptAsync(directory, default))!.Segments;
        // The edited turn loses its Words, because the old timings no longer fit the new text; the
        // untouched turn keeps its text.
        Assert.Equal(("Hello there.", null, "Fine."), (segments[0].Text, segments[0].Words, segments[1].Text));
        // With no user name set, the user's own turn is copied and exported under "me" in words.
        var mine = new TranscriptTurn(segments[1].StartMs, TranscriptTurn.NameOf(segments[1].Speaker,
            new Dictionary<string, string>(), SpeakerNamingService.OwnName(runtime.Settings), false)!, true, segments[1].Text);
        // Both the English and the Italian word for the user are accepted.
        Assert.Contains(mine.Line, new[] { "[0:01] Me: Fine.", "[0:01] Io: Fine." });
        Assert.Contains(":** Hello there.", Text(directory, "transcript.md"));
        Assert.True(MeetingFiles.TranscriptEditedByHand(directory));
        // A hand edit marks the transcript as edited and turns the summary Stale.
        Assert.Equal(ProcessingStep.Stale, Assert.Single(await runtime.LoadSessionsAsync()).Summary);
    }

    [Fact]
    public async Task SavingTheSummaryWritesItsNewText()
    {
        var directory = await MeetingAsync();

        await runtime.SaveSummaryAsync(directory, "# Weekly\n\nThe budget was agreed.");

        Assert.Equal("# Weekly\n\nThe budget was agreed.", Text(directory, "summary.md"));
    }

    [Fact]
    public async Task TheLastSpeakerChangeIsUndoneUntilTheTranscriptIsWrittenAgain()
    {
        var directory = await MeetingAsync();
        var transcript = Text(directory, "transcript.json");
        // The snapshot must be read before the change, since KeepSpeakerUndo stores what the files
        // looked like then.
        var before = await SessionStore.ReadSpeakerFilesAsync(directory);
        await runtime.MoveSpeakerAsync(directory, "them 1", "unknown", default, "Weekly");
        runtime.KeepSpeakerUndo(directory, before);

        await runtime.UndoSpeakerChangeAsync(directory);

        // Undo restores transcript.json exactly and removes the summary.stale mark the move left;
        // only one undo is held, so none remains afterwards.
        Assert.Equal(transcript, Text(directory, "transcript.json"));
        Assert.False(File.Exists(Path.Combine(directory, "summary.stale")));
        Assert.False(runtime.CanUndoSpeakerChange(directory));

        before = await SessionStore.ReadSpeakerFilesAsync(directory);
        await runtime.SetSpeakerNameAsync(directory, "them 1", "Laura", default, "Weekly");
        runtime.KeepSpeakerUndo(directory, before);
        Assert.True(runtime.CanUndoSpeakerChange(directory));
        // Writing the transcript again drops the kept speaker undo.
        await runtime.SaveTranscriptEditsAsync(directory, new Dictionary<int, string> { [1] = "Fine, thanks." }, "Weekly");
        Assert.False(runtime.CanUndoSpeakerChange(directory));
    }
}

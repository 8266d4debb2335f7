/*
 * Tests the session file layer directly, with no runtime: listing meeting folders through
 * SessionStore, reading damaged files, naming and moving speakers, transcript markdown and its
 * localized labels, bookmarks, speaker label rules and DurableFile writes. Each test works in its
 * own temporary root, which Dispose deletes. The tests build folders through MeetingAsync and
 * Call, then read them back through the same public readers the app uses.
 */
using System.Text.Json;
using Telranex.App;
using Telranex.Core;
using Telranex.Core.Localization;
using Telranex.Core.Processing;
using Telranex.Core.Sessions;
using Xunit;

// Some tests switch the interface language, which is global.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telranex.Tests;

public sealed class SessionTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("telranex-sessions-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>
    /// Turns for "me", "them 1" and "them 2", then a late "them 1" turn at 3,700,000 ms, which
    /// formats as 1:01:40 and tests the hour form of a timestamp.
    /// </summary>
    private static TranscriptDocument Call() => new("local", "small", DateTimeOffset.UnixEpoch,
    [
        new TranscriptSegment(0, 2000, "Hello everyone.", "me"),
        new TranscriptSegment(2500, 5000, "Hi, I'm Laura.", "them 1"),
        new TranscriptSegment(5200, 7000, "And I'm Marco.", "them 2"),
        new TranscriptSegment(3_700_000, 3_702_000, "Bye.", "them 1"),
    ]);

    /// <summary>
    /// Info and transcript are each written only when given, so a folder can hold one without the
    /// other.
    /// </summary>
    private async Task<string> MeetingAsync(string name, TranscriptDocument? document, SessionInventory.Info? info = null)
    {
        var directory = Path.Combine(root, name);
        Directory.CreateDirectory(directory);
        if (info is not null) await SessionInventory.WriteInfoAsync(directory, info, default);
        if (document is not null)
            await TranscriptWriter.WriteAsync(directory, document, name, new Dictionary<string, string>(), null, default);
        return directory;
    }

    [Fact]
    public async Task ListsMeetingFoldersNewestFirstWithTheirSteps()
    {
        await MeetingAsync("old", Call(), new SessionInventory.Info("Old call", DateTimeOffset.UnixEpoch));
        // No transcript, but an info record saying transcription failed, dated a day later so it
        // lists first.
        var recent = await MeetingAsync("recent", null,
            new SessionInventory.Info("Board", DateTimeOffset.UnixEpoch.AddDays(1), Transcript: ProcessingStep.Failed, Problem: "no-speech"));
        Directory.CreateDirectory(Path.Combine(root, "not a meeting"));
        // An empty source.mp3 is enough for HasAudio.
        File.WriteAllText(Path.Combine(recent, "source.mp3"), "");

        var items = await new SessionStore(root).LoadSessionsAsync();

        Assert.Equal(["Board", "Old call"], items.Select(item => item.Title));
        Assert.Equal((ProcessingStep.Failed, true, MeetingNeed.Failed), (items[0].Transcript, items[0].HasAudio, MeetingStatus.Need(items[0])));
        var old = items[1];
        // No summary.md means the summary step is Waiting; the engine comes from the transcript
        // document.
        Assert.Equal((ProcessingStep.Done, ProcessingStep.Waiting, "local"), (old.Transcript, old.Summary, old.Engine));
        // "me" is the user: only the two voices of the call wait for names.
        Assert.Equal((2, 0, MeetingNeed.Summary), (old.SpeakerCount, old.NamedSpeakerCount, MeetingStatus.Need(old)));
        Assert.True(SessionInventory.IsSession(recent));
        Assert.False(SessionInventory.IsSession(Path.Combine(root, "not a meeting")));
    }

    [Fact]
    public async Task StaleMarkAndBrokenFilesAreReadAsTheyStand()
    {
        var directory = await MeetingAsync("meeting", Call());
        File.WriteAllText(Path.Combine(directory, "summary.md"), "## Summary");
        File.WriteAllText(Path.Combine(directory, "summary.stale"), "");
        File.WriteAllText(Path.Combine(directory, SessionInventory.InfoFile), "{ broken");
        File.WriteAllText(Path.Combine(directory, "speakers.json"), "[ broken");

        var item = Assert.Single(await new SessionStore(root).LoadSessionsAsync());

        // With info.json broken, the folder name stands as the title; summary.stale alone makes
        // the summary Stale.
        Assert.Equal(("meeting", ProcessingStep.Stale), (item.Title, item.Summary));
        // A summary that failed to be written again reads as failed, whatever summary.md is left.
        await SessionInventory.WriteInfoAsync(directory, new SessionInventory.Info(Summary: ProcessingStep.Failed), default);
        Assert.Equal(ProcessingStep.Failed, (await SessionInventory.ItemAsync(directory, default)).Summary);
        // The strict reader throws on a broken speakers.json while the lenient one returns no
        // names.
        await Assert.ThrowsAsync<InvalidOperationException>(() => SpeakerFile.ReadAsync(directory));
        Assert.Empty(await MeetingFiles.SpeakerNamesAsync(directory, default));
    }

    [Fact]
    public async Task NamingASpeakerRewritesTheTranscriptAndAsksForANewSummary()
    {
        var directory = await MeetingAsync("call", Call());
        File.WriteAllText(Path.Combine(directory, "summary.md"), "Speaker 1 will send the slides.");
        File.SetLastWriteTimeUtc(Path.Combine(directory, "summary.md"), DateTime.UtcNow.AddMinutes(-1));

        // The padded name is stored trimmed, and "Ann" is the user's name, so the "me" turns show
        // as Ann.
        await SpeakerFile.SetNameAsync(directory, "them 1", " Laura ", "manual", "Ann", default);

        var markdown = File.ReadAllText(Path.Combine(directory, "transcript.md"));
        Assert.Contains("**[0:00] Ann:** Hello everyone.", markdown);
        Assert.Contains("**[0:02] Laura:** Hi, I'm Laura.", markdown);
        Assert.Contains("**[1:01:40] Laura:** Bye.", markdown);
        Assert.NotNull(SpeakerFile.SummaryChangeRevision(directory));
        var item = Assert.Single(await new SessionStore(root).LoadSessionsAsync());
        // Summary text is shown with "Speaker 1" replaced by the name given to "them 1".
        Assert.Equal("Laura will send the slides.", await MeetingFiles.ReadSummaryAsync(item));
        // Only "them 2" is still unnamed.
        Assert.Equal(1, MeetingStatus.MissingNames(item));
    }

    [Fact]
    public async Task MovingASpeakersLinesRelabelsThemAndMarksTheSummaryStale()
    {
        var directory = await MeetingAsync("call", Call());
        File.WriteAllText(Path.Combine(directory, "summary.md"), "## Summary");
        await SpeakerFile.SetNameAsync(directory, "them 2", "Marco", "manual", null, default);

        // Moving "them 2" into "them 1" also drops the name "them 2" had.
        await SpeakerFile.MoveAsync(directory, "them 2", "them 1", null, default);

        var document = JsonSerializer.Deserialize<TranscriptDocument>(File.ReadAllText(Path.Combine(directory, "transcript.json")))!;
        Assert.DoesNotContain(document.Segments, segment => segment.Speaker == "them 2");
        Assert.Empty((await SpeakerFile.ReadAsync(directory)).Names);
        Assert.True(File.Exists(Path.Combine(directory, "summary.stale")));
        // Once relabelled, the turns at 2.5 s and 5.2 s belong to one speaker and are written as
        // one line.
        Assert.Contains("**[0:02] Speaker 1:** Hi, I'm Laura. And I'm Marco.", File.ReadAllText(Path.Combine(directory, "transcript.md")));
    }

    [Fact]
    public async Task WrittenTranscriptReadsBackWithoutItsPreamble()
    {
        var directory = await MeetingAsync("call", Call());
        var item = Assert.Single(await new SessionStore(root).LoadSessionsAsync());

        var markdown = await MeetingFiles.ReadAsync(Path.Combine(directory, "transcript.md"));
        // TranscriptBody cuts the preamble off, so the body starts at the first turn.
        var body = MeetingFiles.TranscriptBody(markdown!, item)!;

        Assert.StartsWith("**[0:00] Me:** Hello everyone.", body);
        Assert.Contains("speakers: Me, Speaker 1, Speaker 2", markdown);
        // The JSON reads back equal to what was written, compared by engine and segments only.
        Assert.Equal(Call(), await new SessionStore(root).LoadMeetingTranscriptAsync(directory), new DocumentComparer());
        // Names given later are shown in place of the words written, in the interface language.
        Localized.Current = InterfaceLanguage.Italian;
        try
        {
            // In Italian, unnamed "them 1" shows as "Persona 1", while a given name and the user's
            // name are shown as they are.
            var shown = TranscriptWriter.LocalizeSpeakerLabels(markdown!, Call(), new Dictionary<string, string> { ["them 2"] = "Marco" }, "Ann");
            Assert.Contains("**[0:00] Ann:**", shown);
            Assert.Contains("**[0:02] Persona 1:**", shown);
            Assert.Contains("**[0:05] Marco:**", shown);
        }
        finally { Localized.Current = InterfaceLanguage.English; }
    }

    [Fact]
    public void BookmarksToggleAndTellRowsAtTheSameTimeApart()
    {
        var ordinals = new Dictionary<long, int>();
        // The ordinals map counts rows per timestamp: two rows at 1000 ms get occurrences 0 and 1.
        var first = TranscriptBookmark.NextRow(1000, ordinals);
        var second = TranscriptBookmark.NextRow(1000, ordinals);
        Assert.Equal((0, 1), (first.Occurrence, second.Occurrence));

        Assert.Equal([second], SessionStore.ToggleTranscriptBookmark(root, second));
        // A new bookmark equal in value to first is added, and the list comes back ordered by
        // occurrence.
        Assert.Equal([first, second], SessionStore.ToggleTranscriptBookmark(root, new TranscriptBookmark(1000, 0)));
        Assert.Equal([first], SessionStore.ToggleTranscriptBookmark(root, second));
        // The toggles are kept under the root, so reading them back gives the last result.
        Assert.Equal([first], SessionStore.ReadTranscriptBookmarks(root));
    }

    [Fact]
    public void LabelsAreNumberedAndShownByTheirKind()
    {
        var cooked = SpeakerLabels.Assign(
        [
            new TranscriptSegment(0, 1, "a", "them 7"), new TranscriptSegment(1, 2, "b", "them 3"),
            new TranscriptSegment(2, 3, "c", "me 0"), new TranscriptSegment(3, 4, "d", "them 7"),
            new TranscriptSegment(4, 5, "e", "4"), new TranscriptSegment(5, 6, "f", ""),
            new TranscriptSegment(6, 7, "g", "them"),
        ]);
        // "them" labels are renumbered by first appearance (7 becomes 1, 3 becomes 2), "me 0"
        // becomes "me", a bare "4" becomes "1", an empty label becomes null and plain "them" is
        // kept.
        Assert.Equal(["them 1", "them 2", "me", "them 1", "1", null, "them"], cooked.Select(segment => segment.Speaker));

        Assert.Equal("Speaker 2", SpeakerLabels.Display("them 2"));
        Assert.Equal("Speaker A", SpeakerLabels.Display("A"));
        Assert.Equal("Unassigned", SpeakerLabels.Display("them", null, true));
        Assert.Equal("Laura", SpeakerLabels.Display("them 2", "Laura", false));
        Assert.True(SpeakerLabels.IsProperName("Laura"));
        Assert.False(SpeakerLabels.IsProperName("unknown"));
        // These two cases show a bare "them" turn reported as unassigned beside a numbered call
        // speaker, but not beside "me".
        Assert.True(SpeakerLabels.HasUnassignedCallTurns(["them", "them 1"], themNamed: false));
        Assert.False(SpeakerLabels.HasUnassignedCallTurns(["them", "me"], themNamed: false));
        // The user's label is the one whose given name matches the user's name, here differing
        // only in case.
        Assert.Equal("them 2", SpeakerLabels.OwnLabel([new TranscriptSegment(0, 1, "x", "them 2")],
            new Dictionary<string, string> { ["them 2"] = "ann" }, "Ann"));
        // "Speaker 1" inside "Speaker 10" is not a reference to the first speaker.
        Assert.Equal("Laura and Speaker 10", SpeakerLabels.ResolveSummaryReferences("Speaker 1 and Speaker 10",
            new Dictionary<string, string> { ["them 1"] = "Laura" }));
    }

    [Fact]
    public async Task DurableWriteReplacesTheFileAndLeavesNothingBeside()
    {
        var path = Path.Combine(root, "deep", "file.txt");
        // The missing "deep" folder is created by the write itself.
        await DurableFile.WriteAsync(path, [1, 2, 3], default);
        await DurableFile.WriteAsync(path, [4], default);

        Assert.Equal([4], File.ReadAllBytes(path));
        // Only the target file remains, with no temporary file beside it.
        Assert.Equal([path], Directory.GetFiles(Path.Combine(root, "deep")));
    }

    private sealed class DocumentComparer : IEqualityComparer<TranscriptDocument?>
    {
        /// <summary>
        /// Only Engine and the segment sequence are compared; other document fields are ignored.
        /// </summary>
        public bool Equals(TranscriptDocument? x, TranscriptDocument? y) =>
            x is not null && y is not null && x.Engine == y.Engine && x.Segments.SequenceEqual(y.Segments);
        /// <summary>
        /// A constant hash sends every comparison on to Equals.
        /// </summary>
        public int GetHashCode(TranscriptDocument? obj) => 0;
    }
}

using System.Text.Json;
using System.Text.Json.Serialization;
using Telranex.Core.Processing;

namespace Telranex.Core.Sessions;

/// <summary>
/// A bookmarked transcript row: its start, and which of the rows starting at that same
/// millisecond it is (null when only the position is known).
/// </summary>
public sealed record TranscriptBookmark(
    [property: JsonPropertyName("position_ms")] long PositionMs,
    [property: JsonPropertyName("occurrence")] int? Occurrence)
{
    /// <summary>The bookmark of the next row starting at ms, counting the rows already seen there.</summary>
    public static TranscriptBookmark NextRow(long ms, Dictionary<long, int> ordinals)
    {
        var occurrence = ordinals.GetValueOrDefault(ms);
        ordinals[ms] = occurrence + 1;
        return new TranscriptBookmark(ms, occurrence);
    }
}

/// <summary>A passage of the transcript as the player's timeline previews it; WordStart is -1 when no word is highlighted.</summary>
public sealed record TimelinePassage(string? Topic, string? Speaker, string Text, int WordStart, int WordLength, bool IsMe);

/// <summary>
/// The transcript so far of a recording still running, with the names found for its speakers;
/// its words before VerifiedMs were heard by every block, and the rest is left to the full pass.
/// </summary>
public sealed record RecordingTranscriptDraft(TranscriptDocument Document, IReadOnlyDictionary<string, string> Names, long VerifiedMs = 0);

/// <summary>The meetings of one recordings folder, and the files of each.</summary>
public sealed class SessionStore(string root)
{
    private const string BookmarksFile = "bookmarks.json";

    public string Root { get; } = root;

    public Task<IReadOnlyList<SessionListItem>> LoadSessionsAsync(CancellationToken cancellationToken = default) =>
        SessionInventory.ListAsync(Root, cancellationToken);

    /// <summary>The meeting's transcript.json; null when there is none yet.</summary>
    public Task<TranscriptDocument?> LoadMeetingTranscriptAsync(string directory, CancellationToken cancellationToken = default) =>
        SpeakerFile.ReadTranscriptAsync(directory, cancellationToken);

    /// <summary>The meeting's bookmarks in transcript order; a malformed file is a JsonException.</summary>
    public static IReadOnlyList<TranscriptBookmark> ReadTranscriptBookmarks(string directory)
    {
        var path = Path.Combine(directory, BookmarksFile);
        return File.Exists(path) ? JsonSerializer.Deserialize<TranscriptBookmark[]>(File.ReadAllBytes(path)) ?? [] : [];
    }

    /// <summary>Adds the bookmark, or takes it away when it is there, and returns the whole new list.</summary>
    public static IReadOnlyList<TranscriptBookmark> ToggleTranscriptBookmark(string directory, TranscriptBookmark bookmark)
    {
        var bookmarks = ReadTranscriptBookmarks(directory).ToList();
        if (bookmarks.RemoveAll(saved => saved == bookmark) == 0) bookmarks.Add(bookmark);
        TranscriptBookmark[] ordered = [.. bookmarks.OrderBy(saved => saved.PositionMs).ThenBy(saved => saved.Occurrence ?? -1)];
        DurableFile.WriteAsync(Path.Combine(directory, BookmarksFile), JsonSerializer.SerializeToUtf8Bytes(ordered),
            CancellationToken.None).GetAwaiter().GetResult();
        return ordered;
    }

    /// <summary>Gives the meeting the title the user chose, which no generated title replaces.</summary>
    public static Task RenameAsync(string directory, string title) =>
        SessionInventory.WriteInfoAsync(directory, SessionInventory.ReadInfo(directory) with { Title = title, HasGeneratedTitle = false },
            CancellationToken.None);

    /// <summary>Writes the summary as edited by hand.</summary>
    public static Task WriteSummaryAsync(string directory, string markdown) =>
        DurableFile.WriteAsync(Path.Combine(directory, "summary.md"), System.Text.Encoding.UTF8.GetBytes(markdown), CancellationToken.None);

    /// <summary>
    /// Gives the transcript's segments, by their index, the words written by hand: transcript.json
    /// and transcript.md are written again, and a summary is marked stale as `edited`.
    /// </summary>
    public async Task SaveTranscriptEditsAsync(string directory, IReadOnlyDictionary<int, string> texts, string title, string? ownName)
    {
        if (await LoadMeetingTranscriptAsync(directory).ConfigureAwait(false) is not { } document) return;
        // An edited segment's word timings no longer match its words.
        var segments = document.Segments.Select((segment, index) =>
            texts.TryGetValue(index, out var text) ? segment with { Text = text, Words = null } : segment).ToArray();
        var names = (await SpeakerFile.ReadAsync(directory).ConfigureAwait(false)).Names;
        await TranscriptWriter.WriteAsync(directory, document with { Segments = segments }, title, names, ownName, CancellationToken.None)
            .ConfigureAwait(false);
        if (File.Exists(Path.Combine(directory, "summary.md")))
            await DurableFile.WriteAsync(Path.Combine(directory, "summary.stale"), "edited"u8.ToArray(), CancellationToken.None).ConfigureAwait(false);
    }

    private static readonly string[] SpeakerChangeFiles = ["speakers.json", "transcript.json", "transcript.md", "summary.stale"];

    /// <summary>The files a change of speakers writes, as they are now; null for one that is missing.</summary>
    public static async Task<IReadOnlyDictionary<string, byte[]?>> ReadSpeakerFilesAsync(string directory)
    {
        var files = new Dictionary<string, byte[]?>();
        foreach (var name in SpeakerChangeFiles)
            files[name] = File.Exists(Path.Combine(directory, name)) ? await File.ReadAllBytesAsync(Path.Combine(directory, name)).ConfigureAwait(false) : null;
        return files;
    }

    /// <summary>Puts back the files as ReadSpeakerFilesAsync read them.</summary>
    public static async Task RestoreFilesAsync(string directory, IReadOnlyDictionary<string, byte[]?> files)
    {
        foreach (var (name, content) in files)
            if (content is null) File.Delete(Path.Combine(directory, name));
            else await DurableFile.WriteAsync(Path.Combine(directory, name), content, CancellationToken.None).ConfigureAwait(false);
    }
}

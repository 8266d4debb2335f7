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

/// <summary>The transcript so far of a recording still running, with the names found for its speakers.</summary>
public sealed record RecordingTranscriptDraft(TranscriptDocument Document, IReadOnlyDictionary<string, string> Names);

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
}

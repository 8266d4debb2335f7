using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telranex.Core.Processing;

/// <summary>
/// speakers.json: the names given to a meeting's speaker labels, and where each name came from
/// (manual, model, introduction or account).
/// </summary>
public static class SpeakerFile
{
    public sealed record Contents(
        [property: JsonPropertyName("names")] IReadOnlyDictionary<string, string> Names,
        [property: JsonPropertyName("sources")] IReadOnlyDictionary<string, string> Sources)
    {
        public static Contents Empty { get; } = new(new Dictionary<string, string>(), new Dictionary<string, string>());
    }

    private const string FileName = "speakers.json";

    /// <summary>
    /// The names of a meeting; none when the file is missing. A malformed file is an
    /// InvalidOperationException, so callers that pass over unreadable files catch it with IO errors.
    /// </summary>
    public static async Task<Contents> ReadAsync(string directory, CancellationToken cancellationToken = default)
    {
        var path = Path.Combine(directory, FileName);
        if (!File.Exists(path)) return Contents.Empty;
        var bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        try
        {
            var read = JsonSerializer.Deserialize<Contents>(bytes);
            return new Contents(
                new Dictionary<string, string>(read?.Names ?? Contents.Empty.Names, StringComparer.Ordinal),
                new Dictionary<string, string>(read?.Sources ?? Contents.Empty.Sources, StringComparer.Ordinal));
        }
        catch (JsonException malformed)
        {
            throw new InvalidOperationException($"The speaker names of {directory} can't be read.", malformed);
        }
    }

    public static Task WriteAsync(string directory, Contents contents, CancellationToken cancellationToken) =>
        DurableFile.WriteAsync(Path.Combine(directory, FileName),
            JsonSerializer.SerializeToUtf8Bytes(contents, TranscriptWriter.JsonOptions), cancellationToken);

    /// <summary>
    /// Gives a label a name (a blank name takes it away) and writes the transcript's text with it.
    /// </summary>
    public static async Task SetNameAsync(string directory, string label, string? name, string source, string? ownName,
        CancellationToken cancellationToken)
    {
        var contents = await ReadAsync(directory, cancellationToken).ConfigureAwait(false);
        var names = new Dictionary<string, string>(contents.Names, StringComparer.Ordinal);
        var sources = new Dictionary<string, string>(contents.Sources, StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(name))
        {
            names.Remove(label);
            sources.Remove(label);
        }
        else
        {
            names[label] = name.Trim();
            sources[label] = source;
        }
        await WriteAsync(directory, new Contents(names, sources), cancellationToken).ConfigureAwait(false);
        if (await ReadTranscriptAsync(directory, cancellationToken).ConfigureAwait(false) is { } document)
            await RewriteAsync(directory, document, names, ownName, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Moves every line of one speaker to another label ("unknown" takes them from anyone). The
    /// label moved away from loses its name, and the summary is marked stale, since it spoke of
    /// the lines as they were.
    /// </summary>
    public static async Task MoveAsync(string directory, string from, string to, string? ownName,
        CancellationToken cancellationToken)
    {
        if (from == to || await ReadTranscriptAsync(directory, cancellationToken).ConfigureAwait(false) is not { } document)
            return;
        var contents = await ReadAsync(directory, cancellationToken).ConfigureAwait(false);
        var names = contents.Names.Where(pair => pair.Key != from).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        var sources = contents.Sources.Where(pair => pair.Key != from).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        var moved = document with
        {
            Segments = document.Segments.Select(segment => segment.Speaker == from ? segment with { Speaker = to } : segment).ToArray()
        };
        await WriteAsync(directory, new Contents(names, sources), cancellationToken).ConfigureAwait(false);
        await RewriteAsync(directory, moved, names, ownName, cancellationToken).ConfigureAwait(false);
        if (File.Exists(Path.Combine(directory, "summary.md")))
            await DurableFile.WriteAsync(Path.Combine(directory, "summary.stale"), [], cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The revision of a change of names made by hand after the summary was written (the speaker
    /// file's write time), or null when the summary already knows the names.
    /// </summary>
    public static string? SummaryChangeRevision(string directory)
    {
        var summary = new FileInfo(Path.Combine(directory, "summary.md"));
        var speakers = new FileInfo(Path.Combine(directory, FileName));
        if (!summary.Exists || !speakers.Exists || speakers.LastWriteTimeUtc <= summary.LastWriteTimeUtc) return null;
        try
        {
            var read = JsonSerializer.Deserialize<Contents>(File.ReadAllBytes(speakers.FullName));
            if (read?.Sources?.Values.Contains("manual") != true) return null;
        }
        catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
        return speakers.LastWriteTimeUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public static async Task<TranscriptDocument?> ReadTranscriptAsync(string directory, CancellationToken cancellationToken)
    {
        var path = Path.Combine(directory, "transcript.json");
        if (!File.Exists(path)) return null;
        try
        {
            await using var stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<TranscriptDocument>(stream, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Writes transcript.json and transcript.md again, under the meeting's title.</summary>
    private static Task RewriteAsync(string directory, TranscriptDocument document,
        IReadOnlyDictionary<string, string> names, string? ownName, CancellationToken cancellationToken) =>
        TranscriptWriter.WriteAsync(directory, document, SessionInventory.TitleOf(directory, SessionInventory.ReadInfo(directory)),
            names, ownName, cancellationToken);
}

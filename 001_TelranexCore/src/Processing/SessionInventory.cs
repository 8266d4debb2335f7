using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telranex.Core.Processing;

/// <summary>
/// The meeting folders under the recordings folder. A folder is a meeting when it holds its
/// session.json, a transcript or the meeting's audio; listing and uninstalling share that rule.
/// </summary>
public static class SessionInventory
{
    /// <summary>session.json: what a meeting's files can't tell by themselves.</summary>
    public sealed record Info(
        [property: JsonPropertyName("title")] string? Title = null,
        [property: JsonPropertyName("started_at")] DateTimeOffset? StartedAt = null,
        [property: JsonPropertyName("imported")] bool IsImported = false,
        [property: JsonPropertyName("generated_title")] bool HasGeneratedTitle = false,
        [property: JsonPropertyName("transcript")] ProcessingStep? Transcript = null,
        [property: JsonPropertyName("summary")] ProcessingStep? Summary = null,
        [property: JsonPropertyName("speaker_names")] ProcessingStep? SpeakerNames = null,
        [property: JsonPropertyName("problem")] string? Problem = null,
        [property: JsonPropertyName("summary_problem")] string? SummaryProblem = null,
        [property: JsonPropertyName("duration_seconds")] double? DurationSeconds = null,
        [property: JsonPropertyName("microphone_offset_ms")] int MicrophoneOffsetMs = 0,
        [property: JsonPropertyName("system_offset_ms")] int SystemOffsetMs = 0);

    public const string InfoFile = "session.json";

    private static readonly JsonSerializerOptions Options = new(TranscriptWriter.JsonOptions)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.KebabCaseLower) },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static bool IsSession(string directory)
    {
        if (!Directory.Exists(directory)) return false;
        return new[] { InfoFile, "transcript.json", "transcript.md", "audio.m4a", SessionAudio.MicrophoneFile, SessionAudio.SystemFile }
                   .Any(name => File.Exists(Path.Combine(directory, name)))
               || Directory.EnumerateFiles(directory, "source.*").Any();
    }

    /// <summary>The folder's session.json; an empty one when it is missing or can't be read.</summary>
    public static Info ReadInfo(string directory)
    {
        try
        {
            return JsonSerializer.Deserialize<Info>(File.ReadAllBytes(Path.Combine(directory, InfoFile)), Options) ?? new Info();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            return new Info();
        }
    }

    /// <summary>A meeting's title: the one session.json holds, else its folder's name.</summary>
    public static string TitleOf(string directory, Info info) =>
        string.IsNullOrWhiteSpace(info.Title) ? Path.GetFileName(directory) : info.Title;

    public static Task WriteInfoAsync(string directory, Info info, CancellationToken cancellationToken) =>
        DurableFile.WriteAsync(Path.Combine(directory, InfoFile), JsonSerializer.SerializeToUtf8Bytes(info, Options),
            cancellationToken);

    /// <summary>Every meeting directly under the recordings folder, newest first.</summary>
    public static async Task<IReadOnlyList<SessionListItem>> ListAsync(string root, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(root)) return [];
        var items = new List<SessionListItem>();
        foreach (var directory in Directory.EnumerateDirectories(root))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsSession(directory)) continue;
            try { items.Add(await ItemAsync(directory, cancellationToken).ConfigureAwait(false)); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
        return [.. items.OrderByDescending(item => item.StartedAt)];
    }

    /// <summary>
    /// One meeting as its files describe it: the steps stored in session.json, else what the files
    /// show (a transcript is done once written, a summary is stale while summary.stale is there).
    /// </summary>
    public static async Task<SessionListItem> ItemAsync(string directory, CancellationToken cancellationToken)
    {
        var info = ReadInfo(directory);
        var document = await SpeakerFile.ReadTranscriptAsync(directory, cancellationToken).ConfigureAwait(false);
        IReadOnlyDictionary<string, string> names;
        try { names = (await SpeakerFile.ReadAsync(directory, cancellationToken).ConfigureAwait(false)).Names; }
        catch (InvalidOperationException) { names = SpeakerFile.Contents.Empty.Names; }

        var has = (string name) => File.Exists(Path.Combine(directory, name));
        var transcript = info.Transcript ?? (document is not null || has("transcript.md") ? ProcessingStep.Done : ProcessingStep.Waiting);
        // A summary being written again, or one that failed, stands over the summary.md left.
        var summary = info.Summary is ProcessingStep.Running or ProcessingStep.Failed ? info.Summary.Value
            : has("summary.md")
            ? has("summary.stale") ? ProcessingStep.Stale : ProcessingStep.Done
            : info.Summary ?? ProcessingStep.Waiting;
        var labels = document?.Segments.Select(segment => segment.Speaker).OfType<string>().Distinct(StringComparer.Ordinal).ToArray() ?? [];
        var unassigned = SpeakerLabels.HasUnassignedCallTurns(labels, names.ContainsKey("them"));
        // The user and lines that belong to nobody are not speakers waiting for a name.
        var speakers = labels.Where(label => label is not ("me" or "unknown") && !(unassigned && label == "them")).ToArray();
        return new SessionListItem(
            Directory: Path.GetFullPath(directory),
            Title: TitleOf(directory, info),
            StartedAt: info.StartedAt ?? new DateTimeOffset(Directory.GetCreationTimeUtc(directory), TimeSpan.Zero),
            Transcript: transcript,
            Summary: summary,
            SpeakerNames: info.SpeakerNames ?? (has("speakers.json") ? ProcessingStep.Done : ProcessingStep.Waiting),
            Problem: info.Problem,
            SummaryProblem: info.SummaryProblem,
            Engine: document?.Engine,
            HasAudio: has("audio.m4a") || has(SessionAudio.MicrophoneFile) || has(SessionAudio.SystemFile)
                      || Directory.EnumerateFiles(directory, "source.*").Any(),
            IsImported: info.IsImported,
            IsReplacingTranscript: transcript == ProcessingStep.Replacing,
            HasUnassignedCallTurns: unassigned,
            HasGeneratedTitle: info.HasGeneratedTitle,
            SpeakerCount: speakers.Length,
            NamedSpeakerCount: speakers.Count(label => names.TryGetValue(label, out var name) && !string.IsNullOrWhiteSpace(name)),
            DurationSeconds: info.DurationSeconds ?? (document is { Segments.Count: > 0 } ? document.Segments.Max(segment => segment.EndMs) / 1000.0 : 0));
    }
}

using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Telranex.Core.Processing;

/// <summary>
/// Writes a meeting's transcript: transcript.json holds the document, and transcript.md the
/// text people read: "# Title", a blank line, "engine: X (Y)", a "speakers:" line, a blank line,
/// then one paragraph per turn, "**[m:ss] Name:** text".
/// </summary>
public static partial class TranscriptWriter
{
    public static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>"m:ss" under an hour and "h:mm:ss" past it; a negative time reads as 0:00.</summary>
    public static string FormatTimestamp(long ms)
    {
        var time = TimeSpan.FromMilliseconds(Math.Max(0, ms));
        return time.TotalHours >= 1
            ? $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}"
            : $"{time.Minutes}:{time.Seconds:00}";
    }

    public static async Task WriteAsync(string directory, TranscriptDocument document, string title,
        IReadOnlyDictionary<string, string> names, string? ownName, CancellationToken cancellationToken)
    {
        await DurableFile.WriteAsync(Path.Combine(directory, "transcript.json"),
            JsonSerializer.SerializeToUtf8Bytes(document, JsonOptions), cancellationToken).ConfigureAwait(false);
        await DurableFile.WriteAsync(Path.Combine(directory, "transcript.md"),
            Encoding.UTF8.GetBytes(Markdown(document, title, names, ownName)), cancellationToken).ConfigureAwait(false);
    }

    public static string Markdown(TranscriptDocument document, string title,
        IReadOnlyDictionary<string, string> names, string? ownName)
    {
        var turns = Turns(document, names, ownName);
        var text = new StringBuilder().Append("# ").Append(title).Append("\n\n")
            .Append("engine: ").Append(document.Engine).Append(" (").Append(document.Model).Append(')');
        var speakers = turns.Select(turn => turn.Name).Where(name => name.Length > 0).Distinct(StringComparer.Ordinal).ToArray();
        if (speakers.Length > 0) text.Append("\nspeakers: ").Append(string.Join(", ", speakers));
        text.Append("\n\n");
        foreach (var turn in turns)
            text.Append("**[").Append(FormatTimestamp(turn.StartMs)).Append(']')
                .Append(turn.Name.Length > 0 ? " " + turn.Name + ":" : "").Append("** ").Append(turn.Text).Append("\n\n");
        return text.ToString();
    }

    /// <summary>
    /// The transcript's turn headings with the speakers' current names, in the interface
    /// language. Turns are paired with the document's in order; a file whose turns no longer
    /// match the document (edited by hand) is returned as it is.
    /// </summary>
    public static string LocalizeSpeakerLabels(string markdown, TranscriptDocument document,
        IReadOnlyDictionary<string, string> names, string? ownName)
    {
        var turns = Turns(document, names, ownName);
        var headings = Heading().Matches(markdown);
        if (headings.Count != turns.Count) return markdown;
        var index = 0;
        return Heading().Replace(markdown, match =>
        {
            var name = turns[index++].Name;
            return match.Groups[1].Value + (name.Length > 0 ? " " + name + ":" : "") + "** ";
        });
    }

    private static List<(long StartMs, string Name, string Text)> Turns(TranscriptDocument document,
        IReadOnlyDictionary<string, string> names, string? ownName)
    {
        var unassigned = SpeakerLabels.HasUnassignedCallTurns(document.Segments.Select(segment => segment.Speaker),
            names.ContainsKey("them"));
        var turns = new List<(long StartMs, string? Speaker, string Name, string Text)>();
        foreach (var segment in document.Segments.OrderBy(segment => segment.StartMs))
        {
            var text = segment.Text.Trim();
            if (text.Length == 0) continue;
            if (turns.Count > 0 && turns[^1].Speaker == segment.Speaker)
            {
                turns[^1] = turns[^1] with { Text = turns[^1].Text + " " + text };
                continue;
            }
            var name = segment.Speaker is not { } label ? ""
                : names.GetValueOrDefault(label) is { } given && !string.IsNullOrWhiteSpace(given) ? given
                : label == "me" && !string.IsNullOrWhiteSpace(ownName) ? ownName
                : SpeakerLabels.Display(label, null, unassigned);
            turns.Add((segment.StartMs, segment.Speaker, name, text));
        }
        return turns.Select(turn => (turn.StartMs, turn.Name, turn.Text)).ToList();
    }

    [GeneratedRegex(@"(?m)^(\*\*\[[0-9]+:[0-9]{2}(?::[0-9]{2})?\])(?: [^\r\n]*?:)?\*\* ", RegexOptions.CultureInvariant)]
    private static partial Regex Heading();
}

using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Telranex.Core.Processing;

namespace Telranex.App;

internal static class MeetingFiles
{
    // The meeting's files behind the reading column.

    internal static async Task<string?> ReadAsync(string path, CancellationToken cancellationToken = default)
    {
        try
        {
            // Sharing read and delete lets other readers, and a delete or rename, go ahead while
            // this read is open. A missing, locked or unreadable file returns null instead of
            // throwing.
            using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Delete, 4096, FileOptions.Asynchronous));
            return await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    internal static string? TranscriptBody(string markdown, SessionListItem item)
    {
        // The transcript's preamble — title, engine line, the speakers line — leads the file
        // itself; the reading column shows only what follows it. A plain heading naming the
        // meeting is dropped the same way.

        var preamble = TranscriptPreamble.Match(markdown);
        // The match includes the blank lines that end the field block, so the body starts at the
        // first line of speech.
        if (preamble.Success) return markdown[preamble.Length..];
        if (!markdown.StartsWith("# ", StringComparison.Ordinal)) return markdown;
        var line = markdown.IndexOfAny(['\r', '\n']);
        // The heading is the text after "# " up to the first line break. With no break, the whole
        // rest of the file is the heading.
        var heading = markdown[2..(line < 0 ? markdown.Length : line)];
        // Only a heading equal to the title or the folder name is dropped. Any other heading is
        // kept as part of the content.
        if (heading != item.Title && heading != Path.GetFileName(item.Directory)) return markdown;
        // A file that holds only the matching heading gives an empty body, not null.
        return line < 0 ? "" : markdown[line..].TrimStart('\r', '\n');
    }

    // The transcript preamble: the empty line that ends the field block is part of it, not of the
    // speech. An older transcript has no speakers: line, and meetings from before the header
    // start straight with the speech.
    private static readonly Regex TranscriptPreamble = new(
        @"\A# [^\r\n]*\r?\n(?:[ \t]*\r?\n)*engine: [^\r\n]+ \([^\r\n]*\)(?:\r?\nspeakers: [^\r\n]*)?(?:\r?\n(?:[ \t]*\r?\n)*|\z)");

    internal static string? SummaryBody(string markdown, SessionListItem item)
    {
        // A summary may open with an italic line naming the meeting's date, then a blank line,
        // then the real heading; the reading starts at the heading.
        if (!markdown.StartsWith('*')) return markdown;
        var line = markdown.IndexOfAny(['\r', '\n']);
        if (line < 0) return markdown;
        var after = markdown.AsSpan(line);
        // A blank line must follow the opener, written as two "\n" or two "\r\n". A single break
        // means the italic line runs into a paragraph and is kept.
        if (!after.StartsWith("\n\n", StringComparison.Ordinal) && !after.StartsWith("\r\n\r\n", StringComparison.Ordinal))
            return markdown;
        // It is a preamble only when it says what the app wrote. One in another language is the
        // model’s own paragraph, and paragraphs are what this reading shows whole.
        var local = item.StartedAt.ToLocalTime();
        // The opener is compared in local time, spelled in Italian and in British English:
        // weekday, unpadded day, month name, four-digit year.
        var written = local.ToString("dddd d MMMM yyyy", CultureInfo.GetCultureInfo("it-IT"));
        var otherWritten = local.ToString("dddd d MMMM yyyy", CultureInfo.GetCultureInfo("en-GB"));
        var opener = markdown[..line];
        if (opener != "*Riunione di " + written + "*" && opener != "*Meeting of " + otherWritten + "*")
            return markdown;
        // Every leading line break is dropped, so the reading opens on the heading itself.
        return markdown[line..].TrimStart('\r', '\n');
    }

    internal static async Task<string?> ReadSummaryAsync(SessionListItem item,
        CancellationToken cancellationToken = default)
    {
        // While the transcript is being replaced, the summary speaks of something the meeting
        // no longer shows.
        if (item.IsReplacingTranscript) return null;
        var text = await ReadAsync(Path.Combine(item.Directory, "summary.md"), cancellationToken).ConfigureAwait(false);
        if (text is null) return null;
        // A summary names the people it speaks of with anchors, resolved against the meeting's names.
        var body = SummaryBody(text, item);
        return SpeakerLabels.ResolveSummaryReferences(body, await SummaryNamesAsync(item, cancellationToken).ConfigureAwait(false));
    }

    internal static async Task<IReadOnlyDictionary<string, string>> SummaryNamesAsync(SessionListItem item,
        CancellationToken cancellationToken = default)
    {
        // A stale summary speaks of an older transcript, whose speakers the current names no
        // longer describe; a transcript edited by hand keeps them.
        var directory = item.Directory;
        // A stale mark alone clears the names. A mark whose content is `edited` keeps them.
        if (File.Exists(Path.Combine(directory, "summary.stale")) && !TranscriptEditedByHand(directory))
            return new Dictionary<string, string>();

        try
        {
            // A call with remote turns not assigned to anyone keeps its shared “them” label,
            // which answers by the unnamed name the transcript shows.
            var names = (await SpeakerFile.ReadAsync(directory, cancellationToken).ConfigureAwait(false)).Names;
            // The extra entry goes into a copy. When nothing is added, the dictionary as read is
            // returned unchanged.
            return item.HasUnassignedCallTurns && !names.ContainsKey("them")
                ? new Dictionary<string, string>(names) { ["them"] = SpeakerLabels.Display("them") }
                : names;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return new Dictionary<string, string>();
        }
    }

    internal static bool TranscriptEditedByHand(string directory)
    {
        // summary.stale holds `edited` when the transcript was changed by hand.
        try { return File.ReadAllText(Path.Combine(directory, "summary.stale")).Trim() == "edited"; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    internal static string? AudioOf(string directory)
    {
        try
        {
            // audio.m4a is the normal artifact. A preserved source can remain beside a rare
            // failed compression; prefer the app’s converted file when both exist.
            var audio = Path.Combine(directory, "audio.m4a");
            // When several source.* files exist, the first one enumerated is used. A missing
            // folder is an IOException and gives null.
            return File.Exists(audio) ? audio : Directory.EnumerateFiles(directory, "source.*").FirstOrDefault();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    internal static async Task<string?> SearchableTextAsync(string path, string stamp,
        Func<Task<string?>> read)
    {
        // The cached text is reused only while the stamp is unchanged. Keys are compared ignoring
        // case.
        if (searchableText.TryGetValue(path, out var cached) && cached.Stamp == stamp) return cached.Text;
        var text = await read().ConfigureAwait(false);
        // A failed read is never cached, so the next call tries the file again.
        if (text is not null) searchableText[path] = (stamp, text);
        return text;
    }

    internal static string FileStamp(string path)
    {
        var file = new FileInfo(path);
        // The stamp pairs write-time ticks with length: 1000 ticks and 512 bytes give "1000:512".
        // A rewrite that changes either one misses the cache.
        return file.Exists ? $"{file.LastWriteTimeUtc.Ticks}:{file.Length}" : "-";
    }

    private static readonly ConcurrentDictionary<string, (string Stamp, string Text)> searchableText =
        new(StringComparer.OrdinalIgnoreCase);

    internal static async Task<IEnumerable<string>> SpeakerNamesAsync(string directory,
        CancellationToken cancellationToken)
    {
        try
        {
            // A missing, unreadable or malformed speaker file gives no names instead of an error.
            return (await SpeakerFile.ReadAsync(directory, cancellationToken).ConfigureAwait(false)).Names.Values;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException
                                   or InvalidOperationException)
        {
            return [];
        }
    }
}

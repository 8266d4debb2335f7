/*
 * Resolves a playback position to the passage being spoken, the word to highlight and the current
 * chapter, and searches the transcript text. Create builds passages either from document segments
 * with aligned word timings or by parsing legacy Markdown turn headings, while chapters come from
 * topic bullets in the summary. Passages are kept twice: in transcript order for search and sorted
 * by start, with a running maximum of ends, for the position lookups. FindSearchHits caches its
 * last query, and both SearchPassage and the untimed anchor used by At read state left by the most
 * recent search.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Telranex.Core.Processing;
using Telranex.Core.Sessions;
using Markdig;
using Markdig.Extensions.TaskLists;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace Telranex.App;

/// <summary>
/// Resolves reopened-meeting positions to the moment's passage and topic.
/// Markdown stays source and export; live segment references drive navigation.
/// </summary>
internal sealed partial class TimelineContext
{
    /// <summary>
    /// Original order, so search hit indexes follow the transcript before hits are sorted by time.
    /// </summary>
    private readonly Passage[] transcriptOrder;
    private readonly Passage[] passages;
    /// <summary>
    /// latestEnd[i] is the largest End among passages[0..i]; ends 5000, 3000, 4000 give 5000, 5000,
    /// 5000. Being non-decreasing lets SpeakingRow stop scanning back once it falls below the
    /// position.
    /// </summary>
    private readonly long[] latestEnd;
    private readonly TimelineChapter[] chapters;
    private readonly bool legacy;

    /// <summary>
    /// Accepts m:ss or h:mm:ss with one to three leading digits.
    /// </summary>
    private const string Clock = "(?<time>[0-9]{1,3}:[0-5][0-9](?::[0-5][0-9])?)";

    private TimelineContext(IEnumerable<Passage> passages, string summaryMarkdown, bool legacy = false)
    {
        this.legacy = legacy;
        transcriptOrder = passages.ToArray();
        // OrderBy is stable, so passages sharing a start keep transcript order, which bookmark
        // occurrences count on.
        this.passages = transcriptOrder.OrderBy(p => p.Start).ToArray();
        latestEnd = new long[this.passages.Length];
        for (var i = 0; i < latestEnd.Length; i++)
            latestEnd[i] = Math.Max(i == 0 ? 0 : latestEnd[i - 1], this.passages[i].End);
        // Distinct drops chapters equal in both time and title.
        chapters = ReadTopics(summaryMarkdown).Distinct().OrderBy(t => t.Time).ToArray();
    }

    internal IReadOnlyList<TimelineChapter> Chapters => chapters;
    internal static TimelineContext Create(
        TranscriptDocument? document, IReadOnlyDictionary<string, string>? names,
        string ownName, string? transcriptMarkdown, string? summaryMarkdown)
    {
        // Version 1 meetings have no cue references. Keep their byte blocks
        // export-defined instead of stitching round-trip Markdig coordinates.
        if (document is null)
            return new(ReadLegacy(transcriptMarkdown, ownName), summaryMarkdown, legacy: true);

        names ??= new Dictionary<string, string>();
        var segments = document.Segments;
        var ownLabel = SpeakerLabels.OwnLabel(segments, names, ownName ?? "");
        var unassigned = SpeakerLabels.HasUnassignedCallTurns(segments.Select(s => s.Speaker), names.ContainsKey("them"));
        return new(TranscriptFillers.Without(segments)
            .Where(s => !string.IsNullOrWhiteSpace(s.Text)).Select(s =>
            {
                var text = s.Text.Trim();
                // End is clamped to Start, so a segment whose end precedes its start becomes
                // zero-length rather than negative.
                return new Passage(s.StartMs, Math.Max(s.StartMs, s.EndMs),
                    TranscriptTurn.NameOf(s.Speaker, names, ownName ?? "", unassigned),
                    text, AlignWords(text, s.Words), ownLabel is not null && s.Speaker == ownLabel);
            }), summaryMarkdown);
    }

    internal TimelinePassage? BookmarkPassage(TranscriptBookmark bookmark)
    {
        var index = BookmarkIndex(bookmark);
        if (index < 0) return null;
        var passage = passages[index];
        // No word highlight is given for a bookmark, only the whole passage text.
        return new(TopicAt(bookmark.PositionMs), passage.Speaker, passage.Text, -1, 0, passage.IsMe);
    }

    internal TranscriptBookmark? BookmarkRow(TranscriptBookmark bookmark)
    {
        var index = BookmarkIndex(bookmark);
        // Normalises a bookmark to start plus rank among passages sharing that start; the third of
        // three passages at 12000 yields (12000, 2).
        return index < 0 ? null : new(passages[index].Start, index - FirstWithSameStart(index));
    }

    private int BookmarkIndex(TranscriptBookmark bookmark)
    {
        // Without an occurrence the bookmark resolves through the speaking row, but is rejected
        // when that row and the one before it both start exactly at the position, since the
        // position alone cannot choose between them.
        int occurrence;
        if (bookmark.Occurrence is { } value) occurrence = value;
        else
        {
            var speaking = SpeakingRow(bookmark.PositionMs);
            return speaking > 0 && passages[speaking - 1].Start == bookmark.PositionMs
                && passages[speaking].Start == bookmark.PositionMs ? -1 : speaking;
        }
        var last = LastAt(passages, bookmark.PositionMs, p => p.Start);
        // With an occurrence, some passage must start exactly at the position, and the occurrence
        // is counted from the first passage with that start.
        if (last < 0 || passages[last].Start != bookmark.PositionMs) return -1;
        var first = FirstWithSameStart(last);
        return occurrence < 0 || occurrence > last - first ? -1 : first + occurrence;
    }

    private int FirstWithSameStart(int index)
    {
        while (index > 0 && passages[index - 1].Start == passages[index].Start)
            index--;
        return index;
    }

    internal string? TopicAt(long ms)
    {
        // Takes the last chapter starting at or before ms, or null before the first chapter.
        var last = LastAt(chapters, ms, t => t.Time);
        return last >= 0 ? chapters[last].Title : null;
    }

    internal TimelinePassage? At(long ms)
    {
        var topic = TopicAt(ms);
        var row = SpeakingRow(ms);
        // Between passages only the topic is reported, with empty text.
        if (row < 0)
            return topic is null ? null : new(topic, null, "", -1, 0, false);

        var passage = passages[row];
        var wordIndex = LastAt(passage.Words, ms, w => w.Start);
        var word = wordIndex < 0 ? default : passage.Words[wordIndex];
        // A word counts as spoken from its start until before its end; the ms == Start test keeps
        // zero-length words reachable.
        var inside = wordIndex >= 0 && (ms < word.End || ms == word.Start);
        // A passage without timed words anchors its excerpt on the first untimed match of the last
        // search, or offset 0 if there is none.
        var anchor = wordIndex >= 0 ? word.Offset : untimedMatchOffsets.GetValueOrDefault(passage);
        var (start, end) = Excerpt(passage.Text, anchor);
        // The highlight is dropped when the word runs past the excerpt's end.
        var highlight = inside && word.Offset + word.Length <= end ? word.Length : 0;
        return new(topic, passage.Speaker, passage.Text[start..end],
            highlight > 0 ? word.Offset - start : -1, highlight, passage.IsMe);
    }

    /// <summary>
    /// Walks back from the last passage starting at or before ms, returning the first one covering
    /// it. For passages [0,5000) and [3000,4000) at 4500, index 1 fails and index 0 matches; the
    /// loop stops once latestEnd shows no earlier passage reaches ms.
    /// </summary>
    private int SpeakingRow(long ms)
    {
        for (
            var i = LastAt(passages, ms, p => p.Start);
            i >= 0 && latestEnd[i] >= ms;
            i--)
        {
            var passage = passages[i];
            if (ms < passage.End || ms == passage.Start) return i;
        }
        return -1;
    }

    private string lastQuery = "";
    private IReadOnlyList<TimelineSearchHit> lastHits = [];
    private readonly List<(Passage Passage, int Offset, long Position)> searchPassages = [];
    /// <summary>
    /// Reference equality keeps two passages with identical values apart, as record equality would
    /// merge them.
    /// </summary>
    private readonly Dictionary<Passage, int> untimedMatchOffsets = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Legacy timelines have no word timings, so search is disabled for them.
    /// </summary>
    internal IReadOnlyList<TimelineSearchHit> SearchHits(string query) =>
        legacy ? [] : FindSearchHits(query);

    /// <summary>
    /// matchIndex is the index stored in a hit by the last search, so it is meaningful only for
    /// lastQuery.
    /// </summary>
    internal TimelinePassage? SearchPassage(int matchIndex) =>
        matchIndex < 0 || matchIndex >= searchPassages.Count ? null
            : searchPassages[matchIndex] is (var passage, var offset, var position)
                ? SearchExcerpt(passage.Text, offset, lastQuery.Length, TopicAt(position),
                    passage.Speaker, passage.IsMe)
                : null;

    /// Search matches the live ends while the highlight keeps its own length.
    internal static TimelinePassage SearchExcerpt(string text, int offset,
        int length, string? topic, string? speaker, bool isMe)
    {
        // The chunk around the match is widened so the match's whole length is included even where
        // it crosses a chunk boundary.
        var (start, end) = Excerpt(text, offset);
        // A sentence can exceed the snippet bound, but all its hits must fit.
        return new(topic, speaker, text[(start = Math.Min(start, offset))
            ..(end = Math.Max(end, offset + length))], offset - start, length, isMe);
    }

    /// <summary>
    /// Goes through the same cache as SearchHits, so it also replaces the state SearchPassage
    /// reads.
    /// </summary>
    internal IReadOnlyList<long> Matches(string query) =>
        FindSearchHits(query).Select(hit => hit.Time).Distinct().ToArray();

    private IReadOnlyList<TimelineSearchHit> FindSearchHits(string query)
    {
        // A repeated query returns the cached hits and leaves searchPassages and untimed offsets
        // intact.
        if (query == lastQuery) return lastHits;
        lastQuery = query;
        searchPassages.Clear();
        untimedMatchOffsets.Clear();
        if (query.Length == 0) return lastHits = [];
        var hits = new List<TimelineSearchHit>();
        // Each case-insensitive match is recorded, scanning past the end of each one so matches
        // never overlap.
        foreach (var passage in transcriptOrder)
        for (var offset = 0; offset < passage.Text.Length;)
        {
            var matchOffset = passage.Text.IndexOf(query, offset,
                StringComparison.OrdinalIgnoreCase);
            if (matchOffset < 0) break;
            var wordIndex = LastAt(passage.Words, matchOffset, w => w.Offset);
            var word = wordIndex < 0 ? default : passage.Words[wordIndex];
            // A match is timed only when it falls inside the last word starting at or before it;
            // matches in gaps or in passages without words take the passage start.
            var timed = wordIndex >= 0 && word.Offset + word.Length > matchOffset;
            var position = timed ? word.Start : passage.Start;
            if (!timed)
                untimedMatchOffsets.TryAdd(passage, matchOffset);
            // Each hit stores its index into searchPassages before sorting, so sorted hits still
            // resolve through SearchPassage.
            hits.Add(new(position, searchPassages.Count));
            searchPassages.Add((passage, matchOffset, position));
            offset = matchOffset + query.Length;
        }
        return lastHits = hits.OrderBy(hit => hit.Time).ToArray();
    }

    /// <summary>
    /// Walks the text skipping whitespace, and each trimmed word must prefix the rest
    /// case-insensitively; "Hi there" with words "Hi" and "there" gives offsets 0 and 3. An empty
    /// word, a negative duration, a start before the previous word, a mismatch or leftover
    /// non-space text discards every timing.
    /// </summary>
    private static Word[] AlignWords(string text, TimedWord[]? timings)
    {
        if (timings is not { Length: > 0 }) return [];
        var words = new Word[timings.Length];
        var offset = 0;
        for (var i = 0; i < timings.Length; i++)
        {
            var timing = timings[i];
            while (offset < text.Length && char.IsWhiteSpace(text[offset])) offset++;
            var trimmed = timing.Text?.Trim();
            if (string.IsNullOrEmpty(trimmed) || timing.EndMs < timing.StartMs
                || (i > 0 && timing.StartMs < words[i - 1].Start)
                || !text.AsSpan(offset).StartsWith(trimmed, StringComparison.OrdinalIgnoreCase))
                return [];
            words[i] = new(timing.StartMs, timing.EndMs, offset, trimmed.Length);
            offset += trimmed.Length;
        }
        return text.AsSpan(offset).Trim().IsEmpty ? words : [];
    }

    /// <summary>
    /// Breaks the text into chunks of at most 110 characters at the last space, and returns the
    /// chunk that holds focus. A chunk with no space is cut at exactly 110 characters, and spaces
    /// after a break are skipped.
    /// </summary>
    private static (int Start, int End) Excerpt(string text, int focus)
    {
        const int visible = 110;
        int start = 0;
        while (text.Length - start > visible)
        {
            var end = text.LastIndexOf(' ', start + visible, visible);
            // One very long cue may exist; keep going instead of looping forever.
            if (end <= start) end = start + visible;
            if (focus < end) return (start, end);
            start = end;
            while (start < text.Length && text[start] == ' ') start++;
        }
        return (start, text.Length);
    }

    /// <summary>
    /// Binary search over items sorted by key, returning the index of the last item whose key is at
    /// most position, or -1 when none is.
    /// </summary>
    private static int LastAt<T>(T[] items, long position, Func<T, long> key)
    {
        int low = 0, high = items.Length;
        while (low < high)
        {
            int middle = low + (high - low) / 2;
            if (key(items[middle]) <= position) low = middle + 1;
            else high = middle;
        }
        return low - 1;
    }

    /// <summary>
    /// Start and End are milliseconds; a final legacy passage has End long.MaxValue.
    /// </summary>
    private sealed record Passage(
        long Start, long End, string Speaker, string Text, Word[] Words, bool IsMe);

    /// <summary>
    /// Offset and Length locate the word in its passage's text.
    /// </summary>
    private readonly record struct Word(long Start, long End, int Offset, int Length);

    /// <summary>
    /// Only paragraphs opening with a ** bold run are turns; the bold text must match TurnHeading,
    /// and its time must also pass as a citation. The text after the bold becomes the passage, and
    /// each passage ends where the next turn starts.
    /// </summary>
    private static IEnumerable<Passage> ReadLegacy(string? markdown, string ownName)
    {
        if (markdown is null) yield break;
        Passage? current = null;
        var text = new System.Text.StringBuilder();
        foreach (var block in Markdown.Parse(markdown, MeetingMarkdown.Pipeline))
        {
            if (block is not ParagraphBlock { Inline.FirstChild: EmphasisInline { DelimiterChar: '*', DelimiterCount: 2 } heading })
                continue;
            text.Clear();
            AppendInline(text, heading);
            var match = MeetingMarkdown.TurnHeading.Match(text.ToString());
            if (!match.Success) continue;
            var time = match.Groups[1].Value;
            if (!MeetingMarkdown.Citation.IsMatch("[" + time + "]")) continue;
            var start = Milliseconds(time);
            var speaker = match.Groups[2].Success ? match.Groups[2].Value : null;
            text.Clear();
            for (Inline? sibling = heading.NextSibling; sibling is not null; sibling = sibling.NextSibling)
                AppendInline(text, sibling);
            // A passage is emitted only once the next turn's start is known, to serve as its end.
            if (current is not null) yield return current with { End = start };
            current = new(start, long.MaxValue, speaker, text.ToString().Trim(), [], speaker is not null && speaker == ownName);
        }
        if (current is not null) yield return current;
    }

    // GitHub task lists are a syntax alternative to special bullets: show
    // the same state glyph the person wrote. Any other unmodelled inline
    // adds nothing.
    private static void AppendInline(System.Text.StringBuilder text, Inline inline)
    {
        switch (inline)
        {
            case LiteralInline literal:
                text.Append(literal.Content.AsSpan());
                break;
            case CodeInline code:
                text.Append(code.Content);
                break;
            case AutolinkInline link:
                text.Append(link.Url);
                break;
            case LineBreakInline breakLine:
                text.Append(breakLine.IsHard ? '\n' : ' ');
                break;
            case TaskList task:
                text.Append(task.Checked ? '☑' : '☐');
                break;
            case ContainerInline children:
                foreach (var child in children)
                    AppendInline(text, child);
                break;
        }
    }

    /// <summary>
    /// Matches a bullet with a title, a bracketed time whose brackets may be backslash-escaped, and
    /// an optional colon-led description.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        "^[-*+]\\s+(?<title>.+?)\\s+\\\\?\\[" + Clock + @"\\?\]" +
        @"(?<description>:\s+.*)?$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex TopicRow();

    /// <summary>
    /// Collects timestamped bullets per section between headings. A section is kept only if its
    /// heading is a known topics word or one of its rows has a bold title with a description; rows
    /// elsewhere are ignored.
    /// </summary>
    private static IEnumerable<TimelineChapter> ReadTopics(string? markdown)
    {
        if (markdown is null) yield break;
        var topicsHeading = false;
        var describedTopics = false;
        var section = new List<TimelineChapter>();
        foreach (var line in markdown.Split('\n').Select(l => l.Trim()))
        {
            if (line.StartsWith('#'))
            {
                // A renamed topics heading abandons its old chapters.
                if (topicsHeading || describedTopics)
                    foreach (var chapter in section)
                        yield return chapter;
                // A new heading starts a new section, after the previous one has been emitted if
                // it qualified.
                section.Clear();
                var heading = line.TrimStart('#', ' ').TrimEnd(':').ToLowerInvariant();
                topicsHeading = heading is "topics" or "themen" or "thèmes" or "sujets" or "argomenti" or "tópicos" or "temas" or "chapters" or "capitoli";
                describedTopics = false;
                continue;
            }
            var match = TopicRow().Match(line);
            if (!match.Success) continue;
            var title = Markdown.ToPlainText(match.Groups["title"].Value).Trim();
            if (title.Length == 0) continue;
            // Adopted caption-start times carry no prose. A timestamped title
            // with an additional description is its topic, even when singular.
            describedTopics |= match.Groups["title"].Value.StartsWith("**", StringComparison.Ordinal)
                && match.Groups["description"].Success;
            section.Add(new(Milliseconds(match.Groups["time"].Value), title));
        }
        if (topicsHeading || describedTopics)
            foreach (var chapter in section)
                yield return chapter;
    }

    /// <summary>
    /// Reads colon-separated parts as base 60: "1:02:03" gives ((1*60+2)*60+3)*1000 = 3723000.
    /// </summary>
    private static long Milliseconds(string time)
    {
        long millis = 0;
        foreach (var part in time.Split(':'))
            millis = millis * 60 + int.Parse(part, CultureInfo.InvariantCulture);
        return millis * 1000;
    }
}

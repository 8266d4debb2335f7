/*
 * Turns Markdown into a WPF FlowDocument shown in a read-only RichTextBox. In transcript mode it
 * folds bold "speaker [time]" paragraphs into a two-column table whose rows are tagged with their
 * start times. When they render, the display entry points replace Document and set the
 * shownMarkdown/transcriptMarkdown pair, and search, sharing and bookmarks later rely on that pair
 * to re-render. Search highlights are written straight into the document's text, so clearing them
 * means rendering a fresh document. Bookmark buttons and sorted timestamp positions are cached per
 * FlowDocument in ConditionalWeakTables, so each cache lives only as long as the document it
 * indexes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Markdig;
using Markdig.Extensions.TaskLists;
using Markdig.Syntax;
using Telranex.Core.Localization;
using Telranex.Core.Processing;
using Telranex.Core.Sessions;

namespace Telranex.App;

// Renders the local models' real GitHub-flavored Markdown — headings, **bold**,
// bullets, numbered lists, tables, task lists, inline code and links — instead of
// the raw ## / ** / ``` characters the LLM actually emits. One RichTextBox owns the
// whole page so the meeting card keeps a single surface and window-wide text
// selection.
internal sealed partial class MarkdownPreview : RichTextBox
{
    /// <summary>
    /// Besides styling code, this exact instance marks code runs: EditSummary compares
    /// run.FontFamily against it to leave code untouched.
    /// </summary>
    static readonly FontFamily CodeFont = new("Cascadia Mono, Consolas");
    static readonly FontFamily BodyFont = new("Segoe UI");

    /// <summary>
    /// Used as the right padding of each transcript time cell in AddTranscriptTurn.
    /// </summary>
    const double TranscriptScrollGutter = 20; // keeps selection clear of the scrollbar

    /// <summary>
    /// The speaker treated as "me" in the last transcript render; part of ShowTranscriptMarkdown's
    /// skip check.
    /// </summary>
    string shownOwnName;
    /// <summary>
    /// Non-null only while a compact transcript is shown. At most one of this and shownMarkdown is
    /// non-null, and ShowText and EditSummary leave both null.
    /// </summary>
    string transcriptMarkdown;
    /// <summary>
    /// Read only by ShowTranscriptMarkdown's skip check, compared case-insensitively.
    /// </summary>
    string transcriptDirectory;
    string shownMarkdown;
    /// <summary>
    /// Whether bookmark buttons are shown and respond. Buttons are created only when this is true,
    /// and are later hidden rather than removed.
    /// </summary>
    bool canBookmark;
    IReadOnlySet<TranscriptBookmark> bookmarkedRows = new HashSet<TranscriptBookmark>();
    /// <summary>
    /// The document the current searchMatches point into. Once Document is replaced, SearchPassage,
    /// SetSearchQuery and RevealSearchMatch treat the matches as stale.
    /// </summary>
    FlowDocument searchedDocument;
    string searchQuery;
    IReadOnlyList<SearchMatch> searchMatches = [];
    /// <summary>
    /// Index into searchMatches of the match drawn in the active style, or -1 when none is.
    /// </summary>
    int activeSearchMatch = -1;
    /// <summary>
    /// Keyed weakly by document, so the buttons and their positions disappear along with a replaced
    /// document.
    /// </summary>
    readonly ConditionalWeakTable<FlowDocument, (TranscriptBookmark Entry, TimestampBookmarkButton Button, TextPointer Position)[]> timestampBookmarks = new();
    /// <summary>
    /// Each row's start time and the start of its words cell, sorted by time and built lazily by
    /// RevealTimestamp.
    /// </summary>
    readonly ConditionalWeakTable<FlowDocument, (TimeSpan Time, TextPointer Position)[]> indexedTimestamps = new();
    (FlowDocument Document, TimeSpan Time)? timestampReveal;

    /// <summary>
    /// Only matches inside time-tagged transcript rows appear here; each hit keeps its index into
    /// searchMatches so it can be passed back to RevealSearchMatch.
    /// </summary>
    internal IReadOnlyList<TimelineSearchHit> TimelineSearchHits { get; private set; } = [];
    /// <summary>
    /// Links are created only if this has a subscriber when markdown is rendered, because
    /// TimestampHandler is read at render time.
    /// </summary>
    public event Action<TimeSpan> TimestampRequested;
    // Save/unsave request for one table row from the bookmark rail.
    internal event Action<TranscriptBookmark> BookmarkToggleRequested;

    /// <summary>
    /// IsDocumentEnabled lets the hyperlinks and embedded bookmark buttons receive clicks inside
    /// the RichTextBox.
    /// </summary>
    public MarkdownPreview()
    {
        IsReadOnly = true;
        IsDocumentEnabled = true;
        FontFamily = BodyFont;
        FontSize = 14;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        BorderThickness = new Thickness(0);
        // A resource reference rather than a fixed brush, so the background follows theme changes.
        SetResourceReference(BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        Padding = new Thickness(0);
        // Replace context menu's Cut/Copy/Paste/Undo (irrelevant for read-only prose)
        // with one Copy item, so the menu offers what a read-only document supports.
        ContextMenu = new ContextMenu { Items =
        {
            new MenuItem { Header = Localized.T("Copy", "Copia"), Icon = Ui.MenuIcon("\uE8C8"),
                Command = ApplicationCommands.Copy, CommandTarget = this },
            new MenuItem { Header = Localized.T("Select all", "Seleziona tutto"), Icon = Ui.MenuIcon("\uE8B3"),
                Command = ApplicationCommands.SelectAll, CommandTarget = this },
        } };
        // Starts with a styled empty document, so Document is never the RichTextBox's default one.
        ShowText("");
    }

    public void ShowMarkdown(string markdown)
    {
        // Skipping an identical render keeps the scroll position and any search highlights.
        if (markdown == shownMarkdown) return;
        ShowMarkdown(markdown, false, null, TimestampHandler);
        // Set only after the private overload, because that overload clears shownMarkdown.
        shownMarkdown = markdown;
    }

    /// <summary>
    /// Null while editable or unsubscribed, and then citations render as plain text.
    /// </summary>
    Action<TimeSpan> TimestampHandler => IsReadOnly && TimestampRequested != null
        ? RequestTimestamp
        : null;
    void RequestTimestamp(TimeSpan moment) => TimestampRequested?.Invoke(moment);

    /// <summary>
    /// Returns null for an out-of-range index, a stale document, or a match outside a time-tagged
    /// row. Otherwise it looks up the topic and speaker at the match time and builds an excerpt
    /// from the paragraph text, the offset and the trimmed query length.
    /// </summary>
    internal TimelinePassage SearchPassage(int index, TimelineContext context)
    {
        if (index < 0 || index >= searchMatches.Count || Document != searchedDocument
            || searchMatches[index]?.Time is not { } milliseconds)
        {
            return null;
        }
        var passage = context.At(milliseconds);
        return TimelineContext.SearchExcerpt(
            searchMatches[index].Text, searchMatches[index].Offset, searchQuery.Length,
            passage?.Topic, passage?.Speaker, passage?.IsMe ?? false);
    }

    /// <summary>
    /// Returns the number of matches. Setting the same trimmed query again on the same document
    /// returns the old count without redoing anything.
    /// </summary>
    internal int SetSearchQuery(string query)
    {
        query = query.Trim();
        if (query == searchQuery && Document == searchedDocument)
            return searchMatches.Count;

        // Saved because replacing Document scrolls the view; it is restored after the clean
        // re-render.
        var scrollOffset = VerticalOffset;
        // Highlights were written into the text itself, so old matches are removed by swapping in
        // a freshly rendered document. It is assigned directly rather than through ShowMarkdown,
        // so the markdown fields stay set.
        if (searchMatches.Count > 0 && Document == searchedDocument)
        {
            if (shownMarkdown is not null)
                Document = RenderMarkdown(shownMarkdown, false, null, TimestampHandler);
            else if (transcriptMarkdown is not null)
            {
                Document = RenderMarkdown(transcriptMarkdown, true, shownOwnName);
                // The new document has no bookmark buttons yet; this creates them for it.
                UpdateTranscriptBookmarks();
            }
            ScrollToVerticalOffset(scrollOffset);
        }

        searchQuery = query;
        searchedDocument = Document;
        activeSearchMatch = -1;
        // Search runs only on rendered markdown in read-only mode. An empty query, an editable
        // box, or a ShowText/EditSummary page gives no matches.
        searchMatches = query.Length == 0 || !IsReadOnly || (shownMarkdown is null && transcriptMarkdown is null)
            ? []
            : FindSearchMatches(Document, query);
        // The Select keeps each match's original index before untimed matches are filtered out.
        // For example, matches with times [t1, none, t3] give hits (t1, 0) and (t3, 2).
        TimelineSearchHits = searchMatches
            .Select((match, index) => new { match.Time, index })
            .Where(match => match.Time is not null)
            .Select(match => new TimelineSearchHit(match.Time.Value, match.index))
            .ToArray();
        // Every match starts in the inactive style; RevealSearchMatch promotes one.
        foreach (var match in searchMatches) StyleSearchMatch(match.Range, false);
        return searchMatches.Count;
    }

    internal void RevealSearchMatch(int index)
    {
        if (Document != searchedDocument || index < 0 || index >= searchMatches.Count) return;
        // Cancels any queued playback reveal so it doesn't scroll away from the match.
        timestampReveal = null;
        // Only the previously active match is downgraded, so at most one match carries the active
        // style.
        if (activeSearchMatch >= 0 && activeSearchMatch != index)
            StyleSearchMatch(searchMatches[activeSearchMatch].Range, false);
        activeSearchMatch = index;
        var match = searchMatches[index].Range;
        StyleSearchMatch(match, true);
        RevealPosition(match.Start);
    }

    // With a bookmark, scroll to its exact transcript row; without one, or when that
    // row isn't in the shown document, fall back to the turn spoken at moment.
    internal void RevealTimestamp(TimeSpan moment, TranscriptBookmark? bookmark = null)
    {
        timestampReveal = null;
        // FirstOrDefault on the tuple array yields a default entry whose Position is null when the
        // row is absent, and that sends control to the time-based fallback.
        if (bookmark is { } row && timestampBookmarks.TryGetValue(Document, out var bookmarks)
            && bookmarks.FirstOrDefault(entry => entry.Entry == row).Position is { } target)
        {
            RevealPosition(target);
            return;
        }
        RevealTimestamp(moment, false);
    }

    // Every transcript turn is a TableRow whose Tag is its start time (stamped in AddTranscriptTurn).
    // Scroll to the last turn that started at or before moment — the one being spoken — placing
    // its first line a third of the way down, so you land on the words rather than at the start.
    // Rows are re-indexed once per document: a newly written live segment invalidates the next lookup.
    void RevealTimestamp(TimeSpan moment, bool keepVisible)
    {
        // DistinctBy keeps the first row in document order for each repeated start time, and the
        // result is then sorted for the binary search below.
        var positions = indexedTimestamps.GetValue(Document, document => Descendants<TableRow>(document)
            .Where(row => row.Tag is TimeSpan && row.Cells.Count > 0 && row.Cells[0].Blocks.FirstBlock is not null)
            .Select(row => ((TimeSpan)row.Tag, row.Cells[0].Blocks.FirstBlock.ContentStart))
            .DistinctBy(position => position.Item1)
            .OrderBy(position => position.Item1)
            .ToArray());
        if (positions.Length == 0) return;

        // Find the last row that started at or before the requested moment.
        var lower = 0;
        // Upper-bound search: lower ends at the count of rows with time <= moment. With times
        // 0:00, 0:30 and 1:10 and moment 0:45, lower becomes 2, so the 0:30 row is revealed.
        for (var upper = positions.Length; lower < upper;)
        {
            var middle = lower + ((upper - lower) / 2);
            if (positions[middle].Item1 <= moment) lower = middle + 1;
            else upper = middle;
        }

        // A moment earlier than the first row scrolls to the top instead.
        if (lower > 0) RevealPosition(positions[lower - 1].Item2, keepVisible);
        else if (VerticalOffset > 0) ScrollToHome();
    }

    void RevealPosition(TextPointer start, bool keepVisible = false)
    {
        // A forced layout pass makes the pointer measurable. When keepVisible is set and the
        // layout is already valid, the pass is skipped to keep live updates cheap.
        if (!keepVisible || !start.HasValidLayout) UpdateLayout();
        if (!start.HasValidLayout) return;
        var rect = start.GetCharacterRect(LogicalDirection.Forward);
        if (rect.IsEmpty) return;
        // A live row moving a few pixels is not sufficient reason to scroll a reader back
        // to the playback row. Outside this band (including after the user scrolled away),
        // use the ordinary bounded reveal from the placement completed by GetCharacterRect.
        if (keepVisible && rect.Top >= 0 && rect.Bottom <= ViewportHeight * 0.8) return;
        // rect.Top is treated as the distance from the viewport top. With VerticalOffset 400,
        // rect.Top 500 and ViewportHeight 600, the new offset is 400 + 500 - 200 = 700, which puts
        // the row 200 px (one third) down.
        ScrollToVerticalOffset(Math.Max(0, VerticalOffset + rect.Top - ViewportHeight / 3));
    }

    /// <summary>
    /// Consumes the pending reveal exactly once. It acts only while visible and only if the
    /// document it was queued for is still shown.
    /// </summary>
    void RevealPendingTimestamp()
    {
        var reveal = timestampReveal;
        timestampReveal = null;
        if (IsVisible && reveal is (var document, var moment) && Document == document) RevealTimestamp(moment, true);
    }

    /// <summary>
    /// In high contrast it uses system highlight and control colors. Otherwise it uses theme
    /// resources, with Gold and LemonChiffon as fallbacks when they are missing. The colors are
    /// applied onto the document's text, which is why clearing them needs a re-render.
    /// </summary>
    void StyleSearchMatch(TextRange match, bool active)
    {
        var background = SystemParameters.HighContrast
            ? active ? SystemColors.HighlightBrush : SystemColors.ControlBrush
            : TryFindResource(active ? "TelranexWarn" : "TelranexWarnSoft") as Brush ?? (active ? Brushes.Gold : Brushes.LemonChiffon);
        var foreground = SystemParameters.HighContrast
            ? active ? SystemColors.HighlightTextBrush : SystemColors.ControlTextBrush
            : TryFindResource("TelranexInk") as Brush ?? Brushes.Black;
        match.ApplyPropertyValue(TextElement.BackgroundProperty, background);
        match.ApplyPropertyValue(TextElement.ForegroundProperty, foreground);
    }

    /// <summary>
    /// Each paragraph is searched separately, so a match never spans paragraphs. Text from nested
    /// runs is concatenated with the offset where each run begins, and a LineBreak counts as one
    /// space that belongs to no run. The caller guarantees a non-empty query.
    /// </summary>
    static List<SearchMatch> FindSearchMatches(FlowDocument document, string query)
    {
        var matches = new List<SearchMatch>();
        foreach (var paragraph in Descendants<Paragraph>(document))
        {
            var runs = new List<(Run Run, int Offset)>();
            var text = new StringBuilder();
            foreach (var inline in Descendants<Inline>(paragraph))
            {
                if (inline is Run { Text.Length: > 0 } run)
                {
                    runs.Add((run, text.Length));
                    text.Append(run.Text);
                }
                else if (inline is LineBreak) text.Append(' ');
            }
            var paragraphText = text.ToString();
            // Only a paragraph sitting directly in a cell of a time-tagged row gets a time, in
            // milliseconds.
            var time = paragraph.Parent is TableCell { Parent: TableRow { Tag: TimeSpan moment } }
                ? (long)moment.TotalMilliseconds : (long?)null;

            // Advancing by the query length keeps matches non-overlapping: "aaaa" searched for
            // "aa" matches at 0 and 2.
            for (var start = 0; ; start += Math.Max(1, query.Length))
            {
                start = paragraphText.IndexOf(query, start, StringComparison.OrdinalIgnoreCase);
                if (start < 0) break;
                // The start maps into the last run beginning at or before it; the end maps into
                // the last run beginning before it, so a match spanning a bold span and plain text
                // becomes one TextRange.
                var startInline = runs.Last(entry => entry.Offset <= start);
                var endOffset = start + query.Length;
                var endInline = runs.Last(entry => entry.Offset < endOffset);
                matches.Add(new SearchMatch(new TextRange(
                    startInline.Run.ContentStart.GetPositionAtOffset(start - startInline.Offset, LogicalDirection.Forward),
                    endInline.Run.ContentStart.GetPositionAtOffset(endOffset - endInline.Offset, LogicalDirection.Backward)), time, paragraphText, start));
            }
        }
        return matches;
    }

    /// <summary>
    /// Lazy depth-first walk of the logical tree, parents before children. Callers that insert
    /// elements while iterating copy it first with ToArray.
    /// </summary>
    static IEnumerable<T> Descendants<T>(DependencyObject parent) where T : DependencyObject
    {
        foreach (var child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
        {
            if (child is T match) yield return match;
            foreach (var descendant in Descendants<T>(child)) yield return descendant;
        }
    }

    /// <summary>
    /// Time is the row's start in milliseconds, or null; Offset is the match's character index in
    /// Text, the paragraph's concatenated text.
    /// </summary>
    sealed record SearchMatch(TextRange Range, long? Time, string Text, int Offset);

    // True when query occurs in markdown's rendered prose. Punctuation and styling can
    // make "Acorn follows up" non-contiguous as Markdown, but it should still categorize
    // the visible transcript.
    internal static bool ContainsVisibleText(string markdown, string query)
    {
        query = query.Trim();
        return query.Length > 0 && VisibleText(markdown).Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Parses with the same pipeline as rendering and writes one line per leaf block. Container
    /// blocks such as lists and quotes are recursed into, and blocks without a case fall back to
    /// SourceText.
    /// </summary>
    internal static string VisibleText(string markdown)
    {
        var builder = new StringBuilder();
        AppendVisibleText(Markdig.Markdown.Parse(markdown, MeetingMarkdown.Pipeline), builder);
        return builder.ToString();

        void AppendVisibleText(ContainerBlock blocks, StringBuilder text)
        {
            foreach (var block in blocks)
            {
                if (block is ContainerBlock container) AppendVisibleText(container, text);
                else
                {
                    var value = block switch
                    {
                        HeadingBlock heading => InlineText(heading.Inline),
                        ParagraphBlock paragraph => InlineText(paragraph.Inline),
                        CodeBlock code => code.Lines.ToString(),
                        ThematicBreakBlock => "",
                        _ => SourceText(markdown, block),
                    };
                    text.Append(value).Append('\n');
                }
            }
        }
    }

    /// <summary>
    /// Emphasis and links are container inlines, so their inner text is kept, while autolinks
    /// contribute their URL. Task markers become ☑/☐ as in the rendered view, and any other inline
    /// type contributes nothing.
    /// </summary>
    internal static string InlineText(Markdig.Syntax.Inlines.ContainerInline container) =>
        container is null ? "" : string.Concat(container.Select(inline => inline switch
        {
            Markdig.Syntax.Inlines.LiteralInline literal => literal.Content.ToString(),
            Markdig.Syntax.Inlines.LineBreakInline => " ",
            Markdig.Syntax.Inlines.CodeInline code => code.Content,
            Markdig.Syntax.Inlines.AutolinkInline link => link.Url,
            TaskList task => task.Checked ? "☑" : "☐",
            Markdig.Syntax.Inlines.ContainerInline nested => InlineText(nested),
            _ => "",
        }));

    // Shows a summary with every speaker reference that names would rename wrapped in
    // a span tagged with the original and its replacement.
    internal void EditSummary(string markdown, IReadOnlyDictionary<string, string> names)
    {
        ShowMarkdown(markdown, false, null);
        foreach (var run in Descendants<Run>(Document).ToArray())
        {
            var text = run.Text;
            var replacements = SpeakerLabels.SummaryReferenceReplacements(text, names).ToArray();
            // Code runs are left alone, recognized by the shared CodeFont instance.
            if (replacements.Length == 0 || run.FontFamily == CodeFont) continue;
            var inlines = run.Parent is Paragraph paragraph ? paragraph.Inlines
                : ((Span)run.Parent).Inlines;
            var position = 0;
            // The slicing relies on replacements arriving in ascending, non-overlapping order. For
            // "Alice said hi" with (0, 5, "Bob"), a span showing "Bob" and tagged with ("Alice",
            // "Bob") is inserted, and the original run keeps " said hi".
            foreach (var (start, length, replacement) in replacements)
            {
                if (start > position) inlines.InsertBefore(run, TextRun(text[position..start]));
                inlines.InsertBefore(run, new Span(TextRun(replacement)) {
                    Background = Brushes.Transparent,
                    Tag = new SummaryMarkdown.Reference(text.Substring(start, length), replacement) });
                position = start + length;
            }
            run.Text = text[position..];
        }
    }

    // A meeting transcript: "**Speaker** [MM:SS]" paragraphs. When it's compact, lay
    // those paragraphs out as a two-column table — the times line up down one column,
    // their turn-taking rhythm scans at a glance. The source markdown keeps its
    // paragraph form; this view just draws it tidier.
    internal void ShowTranscriptMarkdown(
        string markdown, string ownSpeaker = null, string directory = null)
    {
        // A null directory always re-renders. Otherwise a render is skipped only if directory
        // (ignoring case), markdown and own speaker all match the last render.
        if (directory is not null && string.Equals(directory, transcriptDirectory, StringComparison.OrdinalIgnoreCase)
            && markdown == transcriptMarkdown && ownSpeaker == shownOwnName) return;
        ShowMarkdown(markdown, true, ownSpeaker);
        transcriptDirectory = directory;
        shownOwnName = ownSpeaker;
        // Adds bookmark buttons to the new document, if bookmarking is on.
        UpdateTranscriptBookmarks();
    }

    internal void SetBookmarks(IReadOnlySet<TranscriptBookmark> rows, bool enabled)
    {
        // Compares set contents, so passing a new set with the same rows does no work.
        if (bookmarkedRows.SetEquals(rows) && canBookmark == enabled) return;
        bookmarkedRows = rows;
        canBookmark = enabled;
        UpdateTranscriptBookmarks();
    }

    void UpdateTranscriptBookmarks()
    {
        // Buttons are created only when bookmarking is on or already exist for this document.
        // Disabling before any exist therefore adds nothing.
        if (transcriptMarkdown is null || (!canBookmark && !timestampBookmarks.TryGetValue(Document, out _))) return;
        var buttons = timestampBookmarks.GetValue(Document, AddTimestampBookmarks);
        foreach (var (entry, button, _) in buttons)
        {
            // Buttons are collapsed rather than removed, so re-enabling reuses them.
            button.Visibility = canBookmark ? Visibility.Visible : Visibility.Collapsed;
            button.SetSaved(bookmarkedRows.Contains(entry), TranscriptWriter.FormatTimestamp(entry.PositionMs));
        }
    }

    (TranscriptBookmark Entry, TimestampBookmarkButton Button, TextPointer Position)[] AddTimestampBookmarks(
        FlowDocument document)
    {
        var buttons = new List<(TranscriptBookmark, TimestampBookmarkButton, TextPointer)>();
        // Shared across the whole pass, so each NextRow call sees the rows already numbered in
        // this document.
        var ordinals = new Dictionary<long, int>();
        // The one row currently marked selected in this document, shared by the closures below.
        TimestampBookmarkButton selected = null;
        // Select the row as soon as focus enters its button, not when an eventual
        // Enter/Space click is routed to it. The Document guard ignores a first queued
        // activation whose underlying FlowDocument has since been replaced.
        void Select(TimestampBookmarkButton button)
        {
            if (!canBookmark || Document != document || selected == button) return;
            selected?.ClearValue(TimestampBookmarkButton.RowSelectedProperty);
            selected = button;
            button.SetValue(TimestampBookmarkButton.RowSelectedProperty, true);
        }
        // Copied because inlines are inserted while walking. Rows without a time tag, a second
        // cell, or a paragraph with content there are skipped.
        foreach (var row in Descendants<TableRow>(document).ToArray())
        {
            if (row.Tag is not TimeSpan start || row.Cells.Count < 2
                || row.Cells[1].Blocks.FirstBlock is not Paragraph transcriptFirst
                || transcriptFirst.Inlines.FirstInline is not { } first) continue;

            // Bookmarks are identified by the row's start time in milliseconds together with the
            // ordinals map.
            var bookmark = TranscriptBookmark.NextRow((long)start.TotalMilliseconds, ordinals);
            var button = new TimestampBookmarkButton();
            // The guard makes a button from a replaced document do nothing; the click is always
            // marked handled.
            button.Click += (_, args) =>
            {
                if (canBookmark && Document == document) BookmarkToggleRequested?.Invoke(bookmark);
                args.Handled = true;
            };
            // handledEventsToo lets a left press anywhere in the row select it even when the
            // RichTextBox or button already handled the mouse-down.
            row.AddHandler(Mouse.PreviewMouseDownEvent, new MouseButtonEventHandler((_, args) =>
            {
                if (args.ChangedButton == MouseButton.Left) Select(button);
            }), handledEventsToo: true);
            button.GotKeyboardFocus += (_, _) => Select(button);
            // A transcript table has real padding/rounded cell borders; an inline control
            // inside the turn's first paragraph inherits their vertical layout in both scroll
            // directions. Keep the marker to the left of the existing Speaker [time] text.
            transcriptFirst.Inlines.InsertBefore(first, new InlineUIContainer(button)
                { BaselineAlignment = BaselineAlignment.Center });
            // The reveal target is the words cell, not the button's cell.
            buttons.Add((bookmark, button, row.Cells[0].ContentStart));
        }
        return buttons.ToArray();
    }

    /// <summary>
    /// Clears shownMarkdown for the public ShowMarkdown to set afterward, and keeps
    /// transcriptMarkdown only for transcripts, which SetSearchQuery and DocumentForSharing read.
    /// </summary>
    void ShowMarkdown(string markdown, bool compactTranscript, string ownSpeaker, Action<TimeSpan> playTimestamp = null)
    {
        shownMarkdown = null;
        transcriptMarkdown = compactTranscript ? markdown : null;
        Document = RenderMarkdown(markdown, compactTranscript, ownSpeaker, playTimestamp);
        ScrollToHome();
    }

    /// <summary>
    /// A paragraph becomes a transcript turn only in compact mode, when it starts with ** emphasis
    /// and its bold text matches TurnHeading. Group 1 is the time and group 2 the optional speaker.
    /// </summary>
    static FlowDocument RenderMarkdown(string markdown, bool compactTranscript = false, string ownSpeaker = null, Action<TimeSpan> playTimestamp = null)
    {
        var document = NewDocument();
        TableRowGroup transcript = null;
        string transcriptSpeaker = null;
        foreach (var block in Markdig.Markdown.Parse(markdown, MeetingMarkdown.Pipeline))
        {
            var section = RenderBlock(block, markdown, playTimestamp);
            if (compactTranscript
                && block is ParagraphBlock { Inline.FirstChild: Markdig.Syntax.Inlines.EmphasisInline { DelimiterChar: '*', DelimiterCount: 2 } }
                && section is Paragraph paragraph && paragraph.Inlines is { } inlines
                && inlines.FirstInline is Span name && MeetingMarkdown.TurnHeading.Match(new TextRange(name.ContentStart, name.ContentEnd).Text) is { Success: true } match)
            {
                // The speaker label is shown only when the speaker changes: Anna, Anna, Ben puts a
                // label on the first and third rows.
                var speaker = match.Groups[2] is { Success: true } speakerGroup ? speakerGroup.Value : null;
                if (speaker != null && speaker != transcriptSpeaker)
                    inlines.InsertBefore(name, SpeakerRun(speaker, speaker == ownSpeaker, true));
                else if (name.NextInline is Run after) after.Text = after.Text.TrimStart();
                // The unknown-speaker names reset tracking, so every unknown turn shows its label.
                transcriptSpeaker = speaker is "Unknown" or "Sconosciuto" ? null : speaker;
                // The bold heading is dropped; its time goes to the time cell and its speaker to
                // the label.
                inlines.Remove(name);
                // Consecutive turns share one table; any other block ends it, so the next turn
                // starts a new table and shows its speaker again.
                transcript ??= AddTranscriptTable(document, true);
                AddTranscriptTurn(transcript, paragraph, match.Groups[1].Value);
                continue;
            }
            transcript = null;
            transcriptSpeaker = null;
            document.Blocks.Add(section);
        }
        return document;
    }

    /// <summary>
    /// Clearing both markdown fields makes search find nothing and makes sharing return this
    /// document as is.
    /// </summary>
    public void ShowText(string text)
    {
        shownMarkdown = null;
        transcriptMarkdown = null;
        Document = NewDocument();

        var paragraph = new Paragraph(TextRun(text)) { FontSize = 14, Margin = new Thickness(0) };
        paragraph.SetResourceReference(TextElement.ForegroundProperty, "TelranexMuted");
        Document.Blocks.Add(paragraph);
        ScrollToHome();
    }

    // Sharing and printing re-render from the source markdown, so the copy carries no
    // timestamp links, bookmark markers or search highlights; the transcript comes out
    // in its paragraph form.
    internal FlowDocument DocumentForSharing()
    {
        // Any other page comes back as the live Document object itself, for example after ShowText
        // or EditSummary.
        if (transcriptMarkdown != null) return RenderMarkdown(transcriptMarkdown, false, null, null);
        if (shownMarkdown is { } markdown && (TimestampHandler != null || searchMatches.Count > 0))
            return RenderMarkdown(markdown, false, null, null);
        return Document;
    }

    // A speaker title for anywhere — at the head of a transcript paragraph but also
    // inline, e.g. a decision that names who owns it.
    static Span SpeakerRun(string name, bool isMe, bool colorOtherSpeaker = false)
    {
        var span = new Span(TextRun(name + ":"))
        {
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
        };
        if (isMe) span.SetResourceReference(TextElement.ForegroundProperty, "TelranexBrand");
        else if (colorOtherSpeaker) span.Foreground = TranscriptTurnRow.SpeakerColor(name);
        return span;
    }

    // One turn per row: the words in a wide left column and the time in a narrow
    // right one, which leaves the measure short enough to follow.
    static TableRowGroup AddTranscriptTable(FlowDocument document, bool roomForBookmark = false)
    {
        // The words column takes all remaining width; the time column is a fixed 82 px, or 104 px
        // with a bookmark button.
        var table = new Table { CellSpacing = 0 };
        table.Columns.Add(new TableColumn { Width = new GridLength(100, GridUnitType.Star) });
        // Leave extra room for the bookmark marker when rows carry one.
        var gutterWidth = 82 + (roomForBookmark ? 22 : 0);
        table.Columns.Add(new TableColumn { Width = new GridLength(gutterWidth) });
        var turns = new TableRowGroup();
        table.RowGroups.Add(turns);
        document.Blocks.Add(table);
        return turns;
    }

    /// <summary>
    /// Times are left-padded to five characters: "3:07" becomes "03:07", while "1:02:03" is
    /// unchanged.
    /// </summary>
    static void AddTranscriptTurn(TableRowGroup turns, Paragraph body, string time)
    {
        body.Margin = new Thickness(0);
        var timestamp = new Paragraph(TextRun(time.PadLeft(5, '0'))) {
            Margin = new Thickness(0), TextAlignment = TextAlignment.Right,
            FontSize = 12, LineHeight = body.LineHeight };
        timestamp.SetResourceReference(TextElement.ForegroundProperty, "TelranexMuted");
        // The time is wrapped in brackets to reuse the Citation pattern. A row whose time doesn't
        // parse gets no Tag, so reveal, timed search hits and bookmarks all skip it.
        var moment = MeetingMarkdown.Citation.Match($"[{time}]");
        var row = new TableRow { Tag = moment.Success ? CitationTime(moment) : null };
        // The body paragraph moves into the words cell, and the time paragraph copies its
        // LineHeight so both first lines align.
        row.Cells.Add(new TableCell(body) { Padding = new Thickness(0, 8, 0, 8) });
        row.Cells.Add(new TableCell(timestamp) { Padding = new Thickness(12, 8, TranscriptScrollGutter, 8) });
        turns.Rows.Add(row);
    }

    static FlowDocument NewDocument()
    {
        // PagePadding is 12 px on every side; the text color comes from the Ui.Primary resource
        // key.
        var document = new FlowDocument
        {
            FontFamily = BodyFont,
            FontSize = 14,
            PagePadding = new Thickness(12),
            // Tables must own their column widths; FlowDocument's default multi-column
            // layout would split the page into several forced columns and clip content.
            ColumnWidth = double.PositiveInfinity,
        };
        document.SetResourceReference(TextElement.ForegroundProperty, Ui.Primary);
        return document;
    }

    /// <summary>
    /// Recursive for lists, quotes and table cells, passing the timestamp handler down so citations
    /// become links at any depth.
    /// </summary>
    static System.Windows.Documents.Block RenderBlock(Markdig.Syntax.Block block, string source, Action<TimeSpan> playTimestamp = null)
    {
        switch (block)
        {
            case HeadingBlock heading:
            {
                var paragraph = Paragraph(heading.Inline, playTimestamp);
                paragraph.Tag = heading.Level;
                // Level 1 is 24 px, level 2 is 22, down to level 6 at 14; Max keeps deeper levels
                // at 14.
                paragraph.FontSize = Math.Max(14, 26 - (heading.Level * 2));
                // NaN (automatic) overrides the fixed 20 px set by Paragraph, so large heading
                // text keeps its full line height.
                paragraph.LineHeight = double.NaN;
                paragraph.FontWeight = FontWeights.SemiBold;
                paragraph.Margin = new Thickness(0, 8, 0, 8);
                return paragraph;
            }
            case ParagraphBlock paragraphBlock:
                return Paragraph(paragraphBlock.Inline, playTimestamp);
            case CodeBlock code:
            {
                // The run also carries CodeFont, and EditSummary checks that instance to skip
                // code.
                var paragraph = new Paragraph(new Run(code.Lines.ToString()) { FontFamily = CodeFont })
                {
                    // Fenced blocks keep their info string in Tag; indented blocks get "".
                    Tag = (code as FencedCodeBlock)?.Info ?? "",
                    FontFamily = CodeFont,
                    FontSize = 13,
                    Padding = new Thickness(8),
                    Margin = new Thickness(0, 0, 0, 8),
                };
                paragraph.SetResourceReference(TextElement.BackgroundProperty, "ControlFillColorSecondaryBrush");
                return paragraph;
            }
            case ListBlock listBlock:
            {
                var list = new List
                {
                    MarkerStyle = listBlock.IsOrdered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc,
                    Margin = new Thickness(0, 0, 0, 8),
                    Padding = new Thickness(24, 0, 0, 0),
                };
                // Task lists show their own check boxes in place of a bullet.
                if (listBlock.All(itemBlock => itemBlock is ListItemBlock { Count: > 0 } entry
                    && entry[0] is ParagraphBlock { Inline.FirstChild: TaskList }))
                {
                    list.MarkerStyle = TextMarkerStyle.None;
                }
                // Digits only; "3." starts numbering at 3, while 0 or an unparsable value keeps
                // the default start.
                if (listBlock.IsOrdered && int.TryParse(listBlock.OrderedStart, NumberStyles.None,
                    CultureInfo.InvariantCulture, out var startIndex) && startIndex > 0)
                {
                    list.StartIndex = startIndex;
                }
                foreach (var item in listBlock.OfType<ListItemBlock>())
                {
                    var listItem = new ListItem { Margin = new Thickness(0, 0, 0, 4) };
                    foreach (var child in item) listItem.Blocks.Add(RenderBlock(child, source, playTimestamp));
                    list.ListItems.Add(listItem);
                }
                return list;
            }
            case QuoteBlock quote:
            {
                var section = new Section
                {
                    Padding = new Thickness(12, 0, 0, 0),
                    Margin = new Thickness(0, 0, 0, 8),
                    BorderThickness = new Thickness(3, 0, 0, 0),
                };
                section.SetResourceReference(System.Windows.Documents.Block.BorderBrushProperty, "ControlStrokeColorDefaultBrush");
                // Quotes render their children recursively inside a bordered section.
                foreach (var child in quote) section.Blocks.Add(RenderBlock(child, source, playTimestamp));
                return section;
            }
            case ThematicBreakBlock:
            {
                // A horizontal rule is an empty paragraph with only a bottom border.
                var rule = new Paragraph
                {
                    Margin = new Thickness(0, 8, 0, 8),
                    BorderThickness = new Thickness(0, 0, 0, 1),
                };
                rule.SetResourceReference(System.Windows.Documents.Block.BorderBrushProperty, "ControlStrokeColorDefaultBrush");
                return rule;
            }
            case Markdig.Extensions.Tables.Table table:
                return RenderTable(table, source, playTimestamp);
            default:
                // Block types without a case show their source text as a plain paragraph.
                return new Paragraph(TextRun(SourceText(source, block)))
                {
                    FontFamily = BodyFont,
                    Margin = new Thickness(0, 0, 0, 8),
                };
        }
    }

    static Paragraph Paragraph(Markdig.Syntax.Inlines.ContainerInline inline, Action<TimeSpan> playTimestamp = null)
    {
        // A fixed 20 px line height keeps body lines even; headings override it.
        var paragraph = new Paragraph { FontFamily = BodyFont, Margin = new Thickness(0, 0, 0, 8),
            LineHeight = 20 };
        AddInlines(paragraph.Inlines, inline, playTimestamp);
        return paragraph;
    }

    static void AddInlines(InlineCollection target, Markdig.Syntax.Inlines.ContainerInline container, Action<TimeSpan> playTimestamp = null)
    {
        // When no handler is given, literals are added one at a time and no links are made.
        if (container is null) return;
        // Markdig splits a "[20:09]" citation across several literals. Join those literals
        // without joining interleaved emphasis or line breaks, then insert
        // timestamp links while rendering.
        for (var inline = container.FirstChild; inline is not null;)
        {
            // Collects literals until the first non-literal, so a citation split by Markdig is
            // matched as one string.
            if (playTimestamp != null && inline is Markdig.Syntax.Inlines.LiteralInline)
            {
                var run = new StringBuilder();
                while (inline is Markdig.Syntax.Inlines.LiteralInline literal)
                {
                    run.Append(literal.Content.AsSpan());
                    inline = inline.NextSibling;
                }
                AddTimestampLinks(target, run.ToString(), playTimestamp);
                continue;
            }

            AddInline(target, inline, playTimestamp);
            inline = inline.NextSibling;
        }
    }

    static Run TextRun(string text) => new(text) { FontFamily = BodyFont };

    /// <summary>
    /// Inline types without a case add nothing.
    /// </summary>
    static void AddInline(InlineCollection target, Markdig.Syntax.Inlines.Inline inline, Action<TimeSpan> playTimestamp)
    {
        switch (inline)
        {
            case Markdig.Syntax.Inlines.LiteralInline literal:
                target.Add(TextRun(literal.Content.ToString()));
                break;
            case Markdig.Syntax.Inlines.LineBreakInline breakLine:
                // A soft line break becomes a space; only a hard break starts a new line.
                target.Add(breakLine.IsHard ? new LineBreak() : TextRun(" "));
                break;
            case Markdig.Syntax.Inlines.CodeInline code:
            {
                var run = new Run(code.Content) { FontFamily = CodeFont, FontSize = 13 };
                run.SetResourceReference(TextElement.BackgroundProperty, "ControlFillColorSecondaryBrush");
                target.Add(run);
                break;
            }
            case Markdig.Syntax.Inlines.EmphasisInline emphasis:
            {
                var span = new Span();
                // "~" gives strikethrough, double delimiters bold and single italic.
                if (emphasis.DelimiterChar == '~') span.TextDecorations = TextDecorations.Strikethrough;
                else if (emphasis.DelimiterCount == 2) span.FontWeight = FontWeights.Bold;
                else span.FontStyle = FontStyles.Italic;
                AddInlines(span.Inlines, emphasis, playTimestamp);
                target.Add(span);
                break;
            }
            // Only absolute http, https and mailto URLs become clickable; opening goes through
            // TelranexRuntime.Open.
            case Markdig.Syntax.Inlines.LinkInline { IsImage: false } link when Uri.TryCreate(link.Url, UriKind.Absolute, out var uri)
                && uri.Scheme is "http" or "https" or "mailto":
            {
                var hyperlink = new Hyperlink { NavigateUri = uri, ToolTip = uri.AbsoluteUri };
                hyperlink.SetResourceReference(TextElement.ForegroundProperty, "AccentTextFillColorPrimaryBrush");
                // Called without the timestamp handler, so citations inside link text stay plain
                // text.
                AddInlines(hyperlink.Inlines, link);
                hyperlink.RequestNavigate += static (_, args) => {
                    TelranexRuntime.Open(args.Uri.AbsoluteUri); args.Handled = true;
                };
                target.Add(hyperlink);
                break;
            }
            // Other links, images included, render only their inner text.
            case Markdig.Syntax.Inlines.LinkInline link:
                AddInlines(target, link);
                break;
            case Markdig.Syntax.Inlines.AutolinkInline autolink:
            {
                // Email autolinks get a mailto: prefix; text that doesn't form an allowed URL
                // stays plain.
                var href = autolink.IsEmail ? "mailto:" + autolink.Url : autolink.Url;
                if (Uri.TryCreate(href, UriKind.Absolute, out var uri)
                    && uri.Scheme is "http" or "https" or "mailto")
                {
                    var hyperlink = new Hyperlink(TextRun(autolink.Url)) { NavigateUri = uri, ToolTip = href };
                    hyperlink.SetResourceReference(TextElement.ForegroundProperty, "AccentTextFillColorPrimaryBrush");
                    hyperlink.RequestNavigate += static (_, args) => {
                        TelranexRuntime.Open(args.Uri.AbsoluteUri); args.Handled = true;
                    };
                    target.Add(hyperlink);
                }
                else target.Add(TextRun(autolink.Url));
                break;
            }
            case TaskList task:
                target.Add(TextRun(task.Checked ? "☑" : "☐"));
                break;
            case Markdig.Syntax.Inlines.ContainerInline nested:
                AddInlines(target, nested, playTimestamp);
                break;
        }
    }

    /// <summary>
    /// Splits the text around each citation, keeping the text between them as plain runs. The link
    /// shows the brackets, while the tooltip and accessible name use the label without them, e.g.
    /// "20:09" from "[20:09]".
    /// </summary>
    static void AddTimestampLinks(InlineCollection target, string text, Action<TimeSpan> playTimestamp)
    {
        var start = 0;
        foreach (Match match in MeetingMarkdown.Citation.Matches(text))
        {
            if (match.Index > start) target.Add(TextRun(text[start..match.Index]));
            var moment = CitationTime(match);
            var label = match.Value[1..^1];
            var tip = Localized.T($"Go to {label} in the transcript", $"Vai a {label} nella trascrizione");
            var link = new Hyperlink(TextRun(match.Value)) { ToolTip = tip, TextDecorations = TextDecorations.Underline };
            AutomationProperties.SetName(link, tip);
            link.SetResourceReference(TextElement.ForegroundProperty, "AccentTextFillColorPrimaryBrush");
            // Each link captures its own parsed moment.
            link.Click += (_, _) => playTimestamp(moment);
            target.Add(link);
            start = match.Index + match.Length;
        }
        if (start < text.Length) target.Add(TextRun(text[start..]));
    }

    /// <summary>
    /// Two groups mean minutes and seconds, three mean hours, minutes and seconds: [20:09] is 1209
    /// s and [1:02:03] is 3723 s.
    /// </summary>
    static TimeSpan CitationTime(Match match)
    {
        var first = int.Parse(match.Groups[1].ValueSpan, CultureInfo.InvariantCulture);
        var second = int.Parse(match.Groups[2].ValueSpan, CultureInfo.InvariantCulture);
        return TimeSpan.FromSeconds(match.Groups[3].Success
            ? first * 3600 + second * 60 + int.Parse(match.Groups[3].ValueSpan, CultureInfo.InvariantCulture)
            : first * 60 + second);
    }

    /// <summary>
    /// Each cell's column index advances by its ColumnSpan, so alignment is read from the column it
    /// starts in. Cells beyond the defined columns keep left alignment, and header rows are
    /// semi-bold.
    /// </summary>
    static Table RenderTable(Markdig.Extensions.Tables.Table table, string source, Action<TimeSpan> playTimestamp)
    {
        var rendered = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 8) };
        var group = new TableRowGroup();
        rendered.RowGroups.Add(group);
        foreach (var rowData in table.OfType<Markdig.Extensions.Tables.TableRow>())
        {
            var row = new System.Windows.Documents.TableRow();
            group.Rows.Add(row);
            var column = 0;
            foreach (var cellData in rowData.OfType<Markdig.Extensions.Tables.TableCell>())
            {
                var cell = new System.Windows.Documents.TableCell {
                    Padding = new Thickness(8, 4, 8, 4),
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    ColumnSpan = cellData.ColumnSpan,
                    RowSpan = cellData.RowSpan,
                };
                cell.SetResourceReference(System.Windows.Documents.TableCell.BorderBrushProperty,
                    "ControlStrokeColorDefaultBrush");
                if (rowData.IsHeader) cell.FontWeight = FontWeights.SemiBold;
                if (column < table.ColumnDefinitions.Count)
                {
                    cell.TextAlignment = table.ColumnDefinitions[column].Alignment switch
                    {
                        Markdig.Extensions.Tables.TableColumnAlign.Center => TextAlignment.Center,
                        Markdig.Extensions.Tables.TableColumnAlign.Right => TextAlignment.Right,
                        _ => TextAlignment.Left,
                    };
                }
                // Cell contents render recursively, so citations inside tables can become
                // timestamp links too.
                foreach (var content in cellData) cell.Blocks.Add(RenderBlock(content, source, playTimestamp));
                row.Cells.Add(cell);
                column += cellData.ColumnSpan;
            }
        }
        return rendered;
    }
}

using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Telranex.Core.Localization;
using Telranex.Core.Processing;
using Telranex.Core.Sessions;

namespace Telranex.App;

internal sealed partial class RecordingsView : UserControl, IDisposable
{
    private void UpdatePlayerTimeline()
    {
        var query = timelineQuery ?? "";
        var context = timeline;
        var draftMarks = bookmarks ?? Array.Empty<TranscriptBookmark>();
        var rows = new HashSet<TranscriptBookmark>();
        foreach (var draft in draftMarks)
        {
            // Bookmarks that map to no row get no row highlight but still reach the player through
            // draftMarks. The set collapses several bookmarks that resolve to the same row.
            var transcriptRow = context?.BookmarkRow(draft);
            if (transcriptRow is not { } row)
                continue;
            rows.Add(row);
        }
        turns.SetBookmarks(rows);
        // Row bookmarking is enabled only with a timeline, loaded audio and the plain transcript
        // view.
        transcript.SetBookmarks(
            rows,
            context is not null && player.HasAudio && turnsMarkdown is null);

        // Hits collected from the rendered transcript take precedence over the timeline's own
        // search, and then their passages are resolved through the transcript too.
        player.SetTimeline(
            context is null ? null : context.BookmarkPassage,
            legacyTimelineHits ?? context?.SearchHits(query) ?? Array.Empty<TimelineSearchHit>(),
            draftMarks,
            context?.Chapters ?? Array.Empty<TimelineChapter>(),
            context is null ? null
                : legacyTimelineHits is null ? context.SearchPassage
                : index => transcript.SearchPassage(index, context));
    }

    private void ClearPlayerTimeline()
    {
        timeline = null;
        timelineQuery = null;
        legacyTimelineHits = null;
        bookmarks = Array.Empty<TranscriptBookmark>();
        UpdatePlayerTimeline();
    }

    private void ToggleRowBookmark(TranscriptBookmark transcriptRow)
    {
        // Guards against the selection having moved away from the recording whose timeline is
        // loaded.
        if (timeline is null || !player.HasAudio || Selected is not { } selected
            || !SameDirectory(selected.Item.Directory, selectedRecordingDirectory))
            return;
        try
        {
            // Reuses the stored bookmark that equals this row or maps onto it, so the store
            // removes it rather than adding a second mark. With no match, the row itself is
            // toggled.
            var saved = (bookmarks ?? Array.Empty<TranscriptBookmark>())
                .FirstOrDefault(draft => draft == transcriptRow
                    || timeline.BookmarkRow(draft) == transcriptRow,
                    transcriptRow);
            // The store returns the whole updated list, which replaces the field. On failure the
            // old list is kept.
            bookmarks = SessionStore.ToggleTranscriptBookmark(selected.Item.Directory, saved);
            UpdatePlayerTimeline();
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException
            or JsonException)
        {
            Ui.ShowError(Window.GetWindow(this),
                Localized.T("Couldn’t update the bookmark", "Impossibile aggiornare il segnalibro"),
                caught.Message);
        }
    }

    private static IReadOnlyList<TranscriptBookmark> ReadBookmarks(string directory)
    {
        // A missing, locked or malformed bookmark file reads as no bookmarks.
        try { return SessionStore.ReadTranscriptBookmarks(directory); }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException or JsonException)
        {
            return Array.Empty<TranscriptBookmark>();
        }
    }

    private void FollowPlayheadWhenShown(object sender, DependencyPropertyChangedEventArgs args)
    {
        if (navigatingTranscript || sender is not FrameworkElement view || !view.IsVisible
            || !player.IsPlaying && !seekWhileTranscriptHidden)
            return;

        // Deferred to Loaded priority so the view has been laid out. Conditions are checked again
        // because visibility or playback can change before it runs.
        _ = Dispatcher.InvokeAsync(() =>
        {
            if (!view.IsVisible || !player.HasAudio
                || !player.IsPlaying && !seekWhileTranscriptHidden)
                return;
            // A seek made while the transcript was hidden is applied only once.
            seekWhileTranscriptHidden = false;
            if (view == turns)
                turns.ShowPosition(player.DisplayedPosition);
            else
                transcript.QueueTimestampReveal(player.DisplayedPosition);
        }, DispatcherPriority.Loaded);
    }

    private Button SearchArrow(string glyph, string label, int step)
    {
        var arrow = Ui.Styled("", "PlainIconButton", () => MoveSearchMatch(step));
        arrow.Content = Ui.Brush(ControlIcon(glyph), TextBlock.ForegroundProperty, "TelranexInk");
        arrow.MinWidth = 0;
        arrow.Width = 24;
        arrow.Height = 28;
        arrow.MinHeight = 0;
        arrow.Padding = new(0);
        arrow.Margin = new(0);
        arrow.ToolTip = label;
        AutomationProperties.SetName(arrow, label);
        return arrow;
    }

    private void ShowSearchMatches(bool showSummary, bool showTranscript, bool writing)
    {
        var (searchText, searchSummary, searchTranscript) = appliedSearch;
        UpdateSearchHits(summaryTab, Localized.T("Summary", "Riassunto"), summaryHits,
            summary.SetSearchQuery(searchSummary && hasSummaryToShare ? searchText : ""));
        var transcriptSearch = searchTranscript && hasTranscriptToShare ? searchText : "";
        // Only the transcript view on screen gets the query, so the tab count reflects what is
        // shown.
        var loadedCount = transcript.SetSearchQuery(turnsMarkdown is null ? transcriptSearch : "");
        var draftCount = turns.SetSearchQuery(turnsMarkdown is not null ? transcriptSearch : "");
        // While editing, the player shows no search marks.
        var timelineQueryText = writing ? "" : transcriptSearch;
        var timelineMarkdownHits = turnsMarkdown is null && timelineQueryText.Length > 0
            ? transcript.TimelineSearchHits : null;
        // Redraws only when the query or the hit list instance changed.
        if (timeline is not null && (timelineQueryText != timelineQuery
            || !ReferenceEquals(timelineMarkdownHits, legacyTimelineHits)))
        {
            timelineQuery = timelineQueryText;
            legacyTimelineHits = timelineMarkdownHits;
            UpdatePlayerTimeline();
        }
        UpdateSearchHits(transcriptTab, Localized.T("Transcript", "Trascrizione"), transcriptHits,
            turnsMarkdown is null ? loadedCount : draftCount);
        var active = showSummary ? summaryHits : transcriptHits;
        // Hidden while the search box holds text that hasn't been applied yet.
        var visible = (showSummary || showTranscript) && !writing && active.Count > 0
            && Selected is not null && search.Text.Trim() == searchText;
        searchNavigation.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (!visible)
            return;
        foreach (var arrow in searchNavigation.Children.OfType<Button>())
            arrow.IsEnabled = active.Count > 1;
        if (active.Index < 0)
            RevealSearchMatch(active, 0);
        else
            ShowSearchPosition(active);
    }

    private static void UpdateSearchHits(RadioButton tab, string label, SearchHits hits, int count)
    {
        // Unchanged counts return early so the current match index survives. A new count resets
        // Index to -1, which makes ShowSearchMatches jump to the first match.
        if (hits.Count == count)
            return;
        hits.Count = count;
        hits.Index = -1;
        var description = count == 1
            ? Localized.T("1 match", "1 risultato")
            : Localized.T($"{count} matches", $"{count} risultati");
        tab.Content = count > 0 ? ActionLabel("\uE721", label, "TelranexBrand") : label;
        tab.ToolTip = count > 0 ? description : null;
        AutomationProperties.SetName(tab, count > 0 ? label + ", " + description : label);
    }

    private void MoveSearchMatch(int step)
    {
        if (searchNavigation.Visibility != Visibility.Visible)
            return;
        var active = summaryTab.IsChecked == true ? summaryHits : transcriptHits;
        // Adding Count keeps the dividend non-negative, because C# % keeps the sign: Count 5,
        // Index 0, step -1 gives (0 - 1 + 5) % 5 = 4.
        RevealSearchMatch(active, (active.Index + step + active.Count) % active.Count);
    }

    private void RevealSearchMatch(SearchHits hits, int index)
    {
        hits.Index = index;
        if (hits == summaryHits)
            summary.RevealSearchMatch(index);
        else if (turnsMarkdown is not null)
            turns.RevealSearchMatch(index);
        else
            transcript.RevealSearchMatch(index);
        ShowSearchPosition(hits);
    }

    private void ShowSearchPosition(SearchHits hits)
    {
        var spoken = hits.Count == 1
            ? Localized.T("1 match", "1 risultato")
            : Localized.T($"{hits.Index + 1} of {hits.Count} matches", $"{hits.Index + 1} di {hits.Count} risultati");
        // Compact "2/5" form in a bar narrower than 330. Before layout (width 0) the full text is
        // used; tooltip and automation name always get the full text.
        searchMatchPosition.Text = SearchBar.ActualWidth is > 0 and < 330
            ? $"{hits.Index + 1}/{hits.Count}" : spoken;
        searchMatchPosition.ToolTip = spoken;
        AutomationProperties.SetName(searchMatchPosition, spoken);
    }

    private static StackPanel ActionLabel(string glyph, string text, string? iconBrush = null)
    {
        var icon = ControlIcon(glyph);
        // Without a resource key the icon is fixed white; a resource reference follows theme
        // changes.
        if (iconBrush is null) icon.Foreground = Brushes.White;
        else icon.SetResourceReference(TextBlock.ForegroundProperty, iconBrush);
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(icon);
        panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center,
            Margin = new(6, 0, 0, 0) });
        return panel;
    }

    /// <summary>
    /// Drafts are never editable; the turns must belong to this directory.
    /// </summary>
    private bool CanEditTranscript(string directory) => turnsMarkdown is not null && !turnsAreDraft
        && turns.Turns.Count > 0 && SameDirectory(directory, turns.Directory);

    private async Task ToggleEditingAsync()
    {
        if (editing != Editing.Nothing)
        {
            StopEditing();
            return;
        }
        if (Selected is not { } selected)
            return;
        var directory = selected.Item.Directory;
        if (summaryTab.IsChecked == true)
        {
            var written = await MeetingFiles.ReadAsync(Path.Combine(directory, "summary.md"));
            if (written is null)
                return;
            var speakerNames = await MeetingFiles.SummaryNamesAsync(selected.Item);
            // State is checked again after the awaits: the user may have switched recording or
            // tab, or started editing, meanwhile.
            if (editing != Editing.Nothing || summaryTab.IsChecked != true
                || Selected is not { } current || !SameDirectory(current.Item.Directory, directory))
                return;
            var preserved = MeetingFiles.SummaryBody(written, selected.Item);
            // The body is a suffix of the file, so the prefix is what comes before it: a
            // 120-character file with a 100-character body keeps the first 20.
            summaryPrefix = written[..^preserved.Length];
            summaryEditor.EditSummary(preserved, speakerNames);
            summaryAsSaved = SummaryMarkdown.Render(summaryEditor.Document);
            editing = Editing.Summary;
            editingDirectory = directory;
            // Read before ShowTab swaps views, so the editor opens at the same scroll position.
            var position = summary.VerticalOffset;
            ShowTab();
            summaryEditor.ScrollToVerticalOffset(position);
            summaryEditor.Focus();
        }
        else if (transcriptTab.IsChecked == true && CanEditTranscript(directory))
        {
            turns.BeginEdit();
            // BeginEdit can decline; then no editing state is entered.
            if (!turns.IsEditing)
                return;
            editing = Editing.Transcript;
            editingDirectory = directory;
            ShowTab();
        }
    }

    private void StopEditing()
    {
        if (editing == Editing.Nothing)
            return;
        // Read before the editor is cleared; it is applied to the read-only summary once it is
        // shown again.
        double? restore = editing == Editing.Summary ? summaryEditor.VerticalOffset : null;
        editing = Editing.Nothing;
        editingDirectory = null;
        turns.EndEdit();
        summaryEditor.ShowText("");
        ShowTab();
        if (restore is { } position)
            summary.ScrollToVerticalOffset(position);
    }

    private SharedContent ActiveContent => summaryTab.IsChecked == true
        ? new(summary.DocumentForSharing(), null)
        : turnsMarkdown is null
            ? new(transcript.DocumentForSharing(), null)
            : new(null, turns.Turns.Select(turn => (turn.Heading, turn.Text)).ToArray());

    private void ShowDraft(RecordingTranscriptDraft draft, string directory, bool arriving)
    {
        turns.Show(draft.Document, draft.Names, SpeakerNamingService.OwnName(runtime.Settings),
            directory, arriving);
        // An empty string, not null, marks the turns view as active. Drafts have no playable
        // audio.
        turnsMarkdown = "";
        turnsAreDraft = true;
        turns.CanPlay = false;
        seekWhileTranscriptHidden = false;
        player.Load(null);
    }

    private void ShowTranscriptAsText(bool keepPlayer = false)
    {
        turnsMarkdown = null;
        turnsAreDraft = false;
        turns.Clear();
        seekWhileTranscriptHidden = false;
        if (!keepPlayer)
            player.Load(null);
    }

    private ContextMenu BuildShareMenu()
    {
        var email = new MenuItem { Header = Localized.T("Send as email", "Invia come email"),
            Icon = Ui.MenuIcon("\uE715") };
        email.Click += (_, _) => ShareActiveTab(RecordingShare.EmailAsync);
        var txt = new MenuItem { Header = "TXT", Icon = Ui.MenuIcon("\uE8A5") };
        txt.Click += (_, _) => ShareActiveTab((owner, title, kind, content) =>
            RecordingShare.ExportAsync(owner, title, kind, content, false));
        var pdf = new MenuItem { Header = "PDF", Icon = Ui.MenuIcon("\uEA90") };
        pdf.Click += (_, _) => ShareActiveTab((owner, title, kind, content) =>
            RecordingShare.ExportAsync(owner, title, kind, content, true));
        var export = new MenuItem { Header = Localized.T("Export as", "Esporta come"),
            Icon = Ui.MenuIcon("\uE74E") };
        export.Items.Add(txt);
        export.Items.Add(pdf);
        var copy = new MenuItem { Header = Localized.T("Copy", "Copia"), Icon = Ui.MenuIcon("\uE8C8") };
        copy.Click += (_, _) => CopyActiveTab();
        var menu = new ContextMenu { PlacementTarget = share, Placement = PlacementMode.Bottom };
        menu.Items.Add(email);
        menu.Items.Add(export);
        menu.Items.Add(copy);
        return menu;
    }

    private async void ShareActiveTab(
        Func<Window, string, string, SharedContent, Task> action)
    {
        if (!share.IsEnabled || Selected is not { } selected)
            return;
        var kind = summaryTab.IsChecked == true
            ? Localized.T("Summary", "Riassunto")
            : Localized.T("Transcript", "Trascrizione");
        // Blocks repeated shares while the action runs. The finally block redraws the tab even if
        // the action throws.
        share.IsEnabled = false;
        try
        {
            await action(Window.GetWindow(this), selected.Item.Title, kind, ActiveContent);
        }
        finally
        {
            ShowTab();
        }
    }

    private string? GetTextToCopy()
    {
        if (!share.IsEnabled)
            return null;
        return RecordingShare.PlainText(ActiveContent);
    }

    private void CopyActiveTab()
    {
        var text = GetTextToCopy();
        if (string.IsNullOrWhiteSpace(text))
            return;
        // ExternalException covers the clipboard being held by another process.
        try { Clipboard.SetText(text); }
        catch (ExternalException)
        {
            Ui.ShowError(Window.GetWindow(this),
                Localized.T("Couldn’t copy", "Impossibile copiare"),
                Localized.T("The clipboard is busy. Try again.", "Gli appunti sono occupati. Riprova."));
        }
    }

    private async Task ReloadAsync()
    {
        if (disposed)
            return;
        // Overlapping calls collapse into one follow-up: the running load reruns once in its
        // finally block, however many requests arrived meanwhile.
        if (loading)
        {
            reloadRequested = true;
            return;
        }
        loading = true;
        try
        {
            var items = await runtime.LoadSessionsAsync();
            if (disposed)
                return;
            var activeDirectory = runtime.State.SessionDirectory;
            // Cancelled transcripts are hidden, except for the session the runtime is currently
            // on.
            var refreshed = items
                .Where(item => item.Transcript != ProcessingStep.Cancelled
                    || SameDirectory(item.Directory, activeDirectory))
                .Select(item => new Row(item, runtime.ProcessingStatusFor(item.Directory))).ToList();
            // Fast path: with no recording waiting to open and the same rows in the same order,
            // existing list entries are updated in place instead of rebuilt. An open title edit
            // always takes this path, so the list under the editor is never replaced.
            if (titleEdit is not null || (recordingToOpen is null && grid.Items.Count > 0
                && refreshed.Count == rows.Count
                && refreshed.Zip(rows).All(pair => pair.Item1.Shows(pair.Item2))))
            {
                foreach (var updated in refreshed)
                    if (rowEntries.TryGetValue(updated.Item.Directory, out var entry))
                        UpdateProcessingRow(entry, updated.Item, updated.Status);
                UpdateProgressClock();
                if (titleEdit is not null)
                {
                    // The rebuild is deferred, not dropped. The finally block skips the rerun
                    // while titleEdit is set, so the flag stays raised for a later reload.
                    reloadRequested = true;
                    return;
                }
                if (Selected is { } current)
                    ShowDetailStatus(current.Item, runtime.ProcessingStatusFor(current.Item.Directory));
                ShowTab();
                await RefreshNoticesAsync();
                return;
            }
            TrackTitleReveals(refreshed);
            rows = refreshed;
            var selectionRequest = recordingToOpen;
            var selectedRow = selectionRequest is { } request
                ? rows.FirstOrDefault(row => string.Equals(
                    Path.GetFullPath(row.Item.Directory), request.Directory, StringComparison.OrdinalIgnoreCase))
                : null;
            if (selectedRow is not null)
            {
                recordingToOpen = null;
                if (selectionRequest?.Transcript is { } openTranscript)
                    (openTranscript ? transcriptTab : summaryTab).IsChecked = true;
            }
            else if (!reloadRequested)
            {
                recordingToOpen = null;
            }
            await ShowRowsAsync(selectedRow?.Item.Directory);
        }
        finally
        {
            loading = false;
            if (reloadRequested && titleEdit is null)
            {
                reloadRequested = false;
                await ReloadAsync();
            }
        }
    }

    private void TrackTitleReveals(IReadOnlyList<Row> refreshed)
    {
        // Reveals run only while visible and with client-area animation on; otherwise any pending
        // ones are dropped.
        if (!IsVisible || !SystemParameters.ClientAreaAnimation)
        {
            titleReveals.Clear();
            return;
        }
        foreach (var path in titleReveals.Keys.ToArray())
            if (!titleReveals[path].IsRunning)
                titleReveals.Remove(path);

        var visible = grid.Items.OfType<ListBoxItem>().Select(entry => entry.Tag).OfType<Row>()
            .ToDictionary(row => row.Item.Directory, row => row.Item.Title, StringComparer.OrdinalIgnoreCase);
        foreach (var row in refreshed)
        {
            var item = row.Item;
            // A reveal starts only for generated titles that differ from the one currently listed.
            if (item.HasGeneratedTitle && visible.TryGetValue(item.Directory, out var shown) && shown != item.Title)
                titleReveals[item.Directory] = new(item.Title);
        }
    }

    private void RevealTitle(TextBlock label, SessionListItem item)
    {
        // A reveal applies only if it was started for this exact title.
        if (item.HasGeneratedTitle && titleReveals.TryGetValue(item.Directory, out var reveal) && reveal.Title == item.Title)
            reveal.ApplyTo(label);
    }

    private void ShowDetailTitle(SessionListItem item)
    {
        var sameRecording = SameDirectory(item.Directory, detailTitle?.Directory);
        if (sameRecording && detailTitle?.Title == item.Title)
            return;

        detailTitle = (item.Directory, item.Title);
        // Removes any running animation, whose value would otherwise override the new Text.
        recordingTitle.BeginAnimation(TextBlock.TextProperty, null);
        recordingTitle.Text = item.Title;
        // Animates only a retitle of the same recording, not a switch to another one.
        if (sameRecording)
            RevealTitle(recordingTitle, item);
    }
}

using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Telranex.Core.Localization;
using Telranex.Core.Processing;
using Telranex.Core.Settings;

namespace Telranex.App;

internal sealed partial class RecordingsView : UserControl, IDisposable
{
    private async Task ShowRowsAsync(string? selectDirectory = null, bool debounce = false)
    {
        if (disposed) return;
        // Cancel any search still running, so an older, slower search cannot replace the results
        // of this newer one.
        searchWork?.Cancel();
        var query = search.Text.Trim();
        var summaries = searchSummaries.IsChecked;
        var transcripts = searchTranscripts.IsChecked;
        var speakers = searchSpeakers.IsChecked;
        // Background search works on this snapshot, not on the live list.
        var candidates = rows.ToList();
        var filtered = candidates;
        if (query.Length > 0)
        {
            if (summaries || transcripts || speakers)
            {
                using var work = new CancellationTokenSource();
                // A newer call can replace searchWork before this one ends. The finally below
                // clears it only while it still points to this run, so it never drops a newer
                // run's source.
                searchWork = work;
                try
                {
                    // While typing, each keystroke cancels the previous delay, so only the last of
                    // a quick burst searches files.
                    if (debounce) await Task.Delay(180, work.Token);
                    filtered = await Task.Run(() => FindMatchesAsync(candidates, query, summaries, transcripts, speakers, work.Token), work.Token);
                    // A search that finished after being cancelled is discarded rather than shown.
                    if (work.IsCancellationRequested) return;
                }
                catch (OperationCanceledException) when (work.IsCancellationRequested) { return; }
                finally { if (ReferenceEquals(searchWork, work)) searchWork = null; }
            }
            else
            {
                // A title-only search reads no files, so it stays on this thread.
                filtered = [.. candidates.Where(row => row.Item.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase))];
            }
        }
        if (disposed) return;
        // Rebuilding the rows now would replace the row under the open title editor, so only the
        // wish to reload is recorded.
        if (titleEdit is not null)
        {
            reloadRequested = true;
            return;
        }
        // If the recording to select is hidden by the current query, the search is cleared so that
        // recording can be shown and selected.
        if (selectDirectory is not null && query.Length > 0
            && !filtered.Any(row => SameDirectory(row.Item.Directory, selectDirectory)))
        {
            search.Clear();
            query = "";
            filtered = candidates;
        }
        // The speaker toggle is not part of this key, so changing only that toggle keeps the
        // current hit positions.
        var nextSearch = (query, summaries, transcripts);
        if (appliedSearch != nextSearch)
        {
            appliedSearch = nextSearch;
            summaryHits.Index = transcriptHits.Index = -1;
        }
        var selected = selectDirectory ?? Selected?.Item.Directory;
        var items = new List<ListBoxItem>();
        // Days follow the order of the rows, because GroupBy keeps the order in which each key
        // first appears.
        foreach (var day in filtered.GroupBy(row => row.Item.StartedAt.ToLocalTime().Date))
        {
            var dayName = new TextBlock
            {
                Text = DayName(day.Key).ToUpper(Localized.Culture),
                FontSize = 14,
                FontWeight = FontWeights.Bold
            };
            dayName.SetResourceReference(TextBlock.ForegroundProperty, "TelranexMuted");
            var heading = new Border
            {
                Child = dayName,
                BorderThickness = new(0, 0, 0, 1),
                Padding = new(0, 0, 0, 4),
                Margin = new(10, items.Count == 0 ? 0 : 12, 10, 4)
            };
            heading.SetResourceReference(Border.BorderBrushProperty, "TelranexStroke");
            // Headings can be neither selected nor focused, so keyboard and click selection only
            // land on recordings.
            items.Add(new ListBoxItem { Content = heading, IsEnabled = false, Focusable = false, Template = headingTemplate });
            foreach (var row in day)
            {
                // A row that still shows the same data is reused, and only its processing status
                // is refreshed.
                if (rowEntries.TryGetValue(row.Item.Directory, out var existing)
                    && existing.Tag is Row tagged
                    && tagged.Shows(row))
                {
                    // While transcription progress is shown, the runtime's live status takes
                    // precedence over the status stored with the row.
                    var status = MeetingNotices.ShowsTranscriptionProgress(row.Item, row.Status)
                        ? runtime.ProcessingStatusFor(row.Item.Directory) ?? row.Status
                        : row.Status;
                    UpdateProcessingRow(existing, row.Item, status);
                    items.Add(existing);
                }
                else
                {
                    items.Add(RowEntry(row));
                }
            }
        }
        // The map is rebuilt to hold only the rows now listed.
        rowEntries.Clear();
        foreach (var entry in items)
            if (entry.Tag is Row row) rowEntries[row.Item.Directory] = entry;
        // Measurements for recordings that left the list are dropped, so the progress clock can
        // stop.
        foreach (var directory in measuredRecordings.Keys.Where(directory => !rowEntries.ContainsKey(directory)).ToArray())
            measuredRecordings.Remove(directory);
        UpdateProgressClock();
        // The flag covers the swap of the item source and the reselection. The finally resets it
        // even if either throws.
        rebuildingRows = true;
        try
        {
            grid.ItemsSource = items;
            // The same recording is reselected by directory. Otherwise the first real row is
            // chosen, skipping day headings.
            grid.SelectedItem = items.FirstOrDefault(entry => entry.Tag is Row row && SameDirectory(row.Item.Directory, selected))
                ?? items.FirstOrDefault(entry => entry.Tag is Row);
        }
        finally { rebuildingRows = false; }
        if (selectDirectory is not null && grid.SelectedItem is object selectedItem)
            grid.ScrollIntoView(selectedItem);
        empty.Text = rows.Count == 0
            ? Localized.T("No recordings yet. A meeting recorded by hand or by itself shows up here, and so does a file you import.", "Ancora nessuna registrazione. Qui compaiono le riunioni registrate a mano o in automatico, e i file che importi.")
            : filtered.Count == 0
                ? Localized.T("No meeting matches.", "Nessuna riunione corrisponde.")
                : "";
        empty.Visibility = empty.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        detail.Visibility = Selected is null ? Visibility.Collapsed : Visibility.Visible;
        welcome.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Notices start refreshing before the detail loads, and both run together.
        var noticing = RefreshNoticesAsync();
        await ShowSelectedAsync();
        await noticing;
    }

    private static async Task<List<Row>> FindMatchesAsync(List<Row> candidates, string query, bool summaries, bool transcripts, bool speakers, CancellationToken cancellationToken)
    {
        var matches = new List<Row>();
        foreach (var row in candidates)
        {
            // Checked once per recording, so a newer keystroke stops a long scan between files.
            cancellationToken.ThrowIfCancellationRequested();
            var item = row.Item;
            var matched = item.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase);
            // The summary is not searched while the transcript is being replaced.
            if (!matched && summaries && !item.IsReplacingTranscript)
            {
                var path = Path.Combine(item.Directory, "summary.md");
                // The cached searchable text is keyed by every input used to build it. A change to
                // any of these files, the start time or the unassigned-turn flag rebuilds the
                // text.
                var identity = $"{MeetingFiles.FileStamp(path)}|{MeetingFiles.FileStamp(Path.Combine(item.Directory, "speakers.json"))}|{MeetingFiles.FileStamp(Path.Combine(item.Directory, "summary.stale"))}|{item.StartedAt.UtcTicks}|{item.HasUnassignedCallTurns}";
                var text = await MeetingFiles.SearchableTextAsync(path, identity, async () =>
                {
                    var markdown = await MeetingFiles.ReadSummaryAsync(item, cancellationToken).ConfigureAwait(false);
                    return markdown is null ? null : MarkdownPreview.VisibleText(markdown);
                }).ConfigureAwait(false);
                // File text is compared ordinally ignoring case, while titles and speaker names
                // use the current culture.
                matched = text?.Contains(query, StringComparison.OrdinalIgnoreCase) == true;
            }
            if (!matched && transcripts)
            {
                var path = Path.Combine(item.Directory, "transcript.md");
                // Whether timing data exists changes how the text is built, so it is part of the
                // cache key.
                var timed = File.Exists(Path.Combine(item.Directory, "transcript.json"));
                var text = await MeetingFiles.SearchableTextAsync(path, $"{MeetingFiles.FileStamp(path)}|{timed}|{item.Title}", async () =>
                {
                    var raw = await MeetingFiles.ReadAsync(path, cancellationToken).ConfigureAwait(false);
                    if (raw is null) return null;
                    var markdown = MeetingFiles.TranscriptBody(raw, item);
                    // Timed transcripts with saved turn headings have the headings stripped. Other
                    // transcripts are reduced to their visible Markdown text.
                    return SavedTurnHeading.IsMatch(markdown) && timed
                        ? SavedTurnHeading.Replace(markdown, "")
                        : MarkdownPreview.VisibleText(markdown);
                }).ConfigureAwait(false);
                matched = text?.Contains(query, StringComparison.OrdinalIgnoreCase) == true;
            }
            if (!matched && speakers)
                matched = (await MeetingFiles.SpeakerNamesAsync(item.Directory, cancellationToken)
                    .ConfigureAwait(false)).Any(name => name.Contains(query, StringComparison.CurrentCultureIgnoreCase));
            if (matched) matches.Add(row);
        }
        return matches;
    }

    private static string DayName(DateTime day)
    {
        var today = DateTime.Today;
        if (day == today) return Localized.T("Today", "Oggi");
        if (day == today.AddDays(-1)) return Localized.T("Yesterday", "Ieri");
        // The year is omitted for days in the current year.
        return day.ToString(day.Year == today.Year ? "d MMMM" : "d MMMM yyyy", Localized.Culture);
    }

    private ListBoxItem RowEntry(Row row)
    {
        // A recording being transcribed live gets a status dot and no actions button, so it has no
        // menu and F2 does not rename it.
        var transcribing = row.Item.Transcript == ProcessingStep.Live;
        var name = new TextBlock
        {
            Text = row.Item.Title, FontSize = 13, FontWeight = FontWeights.Normal,
            TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = row.Item.Title
        };
        name.SetResourceReference(TextBlock.ForegroundProperty, "TelranexInk");
        RevealTitle(name, row.Item);
        var viewport = new RecordingTitleViewport(name);
        var nameHost = new Grid { Children = { viewport } };
        var body = new StackPanel { Children = { nameHost } };
        if (transcribing)
        {
            var dot = Ui.Dot(MeetingStatus.Text(row.Item), MeetingStatus.Color(row.Item));
            dot.Margin = new Thickness(0, 3, 0, 0);
            body.Children.Add(dot);
        }
        var entry = new ListBoxItem { Content = body, Tag = row };
        UpdateProcessingRow(entry, row.Item, row.Status);
        var actions = transcribing ? null : new Button { Content = Ui.MenuIcon("\uE712") };
        entry.MouseEnter += (_, _) => viewport.SetHovered(true);
        entry.MouseLeave += (_, _) => viewport.SetHovered(false);
        entry.PreviewMouseLeftButtonUp += (_, _) =>
        {
            // A click inside the already-selected row's open title box must not flip the tab;
            // the click that starts editing can still switch to Transcript.
            if (entry.IsSelected && titleEdit is null && transcriptTab.IsEnabled && actions?.IsMouseOver != true)
                transcriptTab.IsChecked = true;
        };
        if (actions is not null)
        {
            var menu = BuildTitleMenu(row, nameHost, name);
            // Put the row under the pointer before the menu opens so its actions always target that row.
            entry.ContextMenu = menu;
            entry.ContextMenuOpening += (_, _) => grid.SelectedItem = entry;
            actions.SetResourceReference(StyleProperty, "RecordingRowMenuButton");
            actions.Click += (_, _) =>
            {
                // Select the row first, so the menu's actions target it.
                grid.SelectedItem = entry;
                menu.PlacementTarget = actions;
                menu.Placement = PlacementMode.Custom;
                menu.IsOpen = true;
            };
            // Clearing the button placement lets a later right-click open the menu at the pointer
            // again.
            menu.Closed += (_, _) =>
            {
                menu.ClearValue(ContextMenu.PlacementTargetProperty);
                menu.ClearValue(ContextMenu.PlacementProperty);
            };
            var actionsName = Localized.T("Recording actions", "Azioni della registrazione");
            AutomationProperties.SetName(actions, actionsName);
            actions.ToolTip = actionsName;
            nameHost.ColumnDefinitions.Add(new ColumnDefinition());
            nameHost.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(actions, 1);
            nameHost.Children.Add(actions);
            entry.PreviewKeyDown += (_, args) =>
            {
                // F2 renames only the selected row, and only when no title edit is already open.
                if (args.Key != Key.F2 || titleEdit is not null || !ReferenceEquals(Selected, row)) return;
                args.Handled = true;
                EditTitle(row, nameHost, name);
            };
        }
        return entry;
    }

    private async Task ShowSelectedAsync()
    {
        var directory = Selected?.Item.Directory;
        transcriptShown++;
        pendingSavedTranscript = null;
        draftRevealPending = false;
        hasSummaryToShare = hasTranscriptToShare = false;
        share.IsEnabled = false;
        // The detail is reset only when the recording changes. Refreshing the same recording keeps
        // its player, hit positions, editing and tab.
        if (directory is null || !SameDirectory(directory, selectedRecordingDirectory))
        {
            selectedRecordingDirectory = directory;
            ClearPlayerTimeline();
            summaryHits.Index = transcriptHits.Index = -1;
            ShowTranscriptAsText(false);
            transcript.ShowText("");
            summary.ShowText("");
            ShowSpeakerNote(null);
            StopEditing();
            ShowTab();
        }
        if (titleEdit is TitleEdit editing && directory != editing.Row.Item.Directory)
            FinishTitleEdit(editing, true);
        detail.Visibility = Selected is null ? Visibility.Collapsed : Visibility.Visible;
        if (Selected is not { } row) return;
        var item = row.Item;
        var transcribing = item.Transcript == ProcessingStep.Live;
        ShowDetailTitle(item);
        recordingTime.ToolTip = recordingTime.Text = row.TimeAndLength;
        ShowDetailStatus(item, row.Status);
        if (transcribing)
        {
            summary.ShowText(Localized.T("The summary can be generated after the recording ends.", "Il riassunto sarà generato al termine della registrazione"));
            ShowSpeakerNote(Localized.T("Speaker labels appear in the transcript as each block finishes.", "Le etichette dei partecipanti compaiono nella trascrizione al termine di ogni blocco."));
            // Draft turns that already belong to this recording stay on screen. Otherwise a
            // placeholder is shown until the draft refreshes.
            if (!turnsAreDraft || !SameDirectory(item.Directory, turns.Directory))
            {
                ShowTranscriptAsText(false);
                transcript.ShowText(WaitingForDraft);
            }
            await RefreshDraftAsync(reveal: false);
            return;
        }
        await ShowTranscriptAsync(item);
    }

    private void ShowDetailStatus(SessionListItem item, ProcessingStatus? status)
    {
        // No dot is shown while work is in progress or a summary is being prepared or generated.
        var busy = status?.IsBusy == true
            || MeetingStatus.Need(item) is MeetingNeed.Recording or MeetingNeed.Working or MeetingNeed.Names;
        var shape = busy || MeetingNotices.IsPreparingSummary(item, runtime)
            || (MeetingStatus.Need(item) == MeetingNeed.Summary && item.Summary == ProcessingStep.Running)
            ? null as FrameworkElement
            : Ui.Dot(MeetingStatus.Text(item), MeetingStatus.Color(item));
        if (shape is not null) shape.Margin = new Thickness(0, 3, 0, 0);
        // A retry button is offered only for failed recordings that have a recovery action.
        if (shape is not null && MeetingStatus.Need(item) == MeetingNeed.Failed)
        {
            var problem = MeetingNotices.FailureProblem(item);
            if (!string.IsNullOrEmpty(problem)) shape.ToolTip = problem;
            var retry = RetryFor(item, status);
            if (retry is not null)
            {
                var again = new Button
                {
                    Content = Ui.LineIcon(RetryShape, "TelranexBrand"),
                    Width = 28, Height = 28, MinWidth = 0, MinHeight = 0,
                    Padding = new Thickness(0), Margin = new(6, 3, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = Localized.T("Try again", "Riprova")
                };
                again.SetResourceReference(StyleProperty, "PlainIconButton");
                AutomationProperties.SetName(again, Localized.T("Try again", "Riprova"));
                again.Click += (_, _) =>
                {
                    // Disabled on the first click, so a quick second click cannot start the retry
                    // twice.
                    again.IsEnabled = false;
                    retry();
                };
                shape = new StackPanel { Orientation = Orientation.Horizontal, Children = { shape, again } };
            }
        }
        recordingStatus.Content = shape;
        RefreshUndo();
    }

    /// <summary>Returns the recovery action for a failed recording, or null.</summary>
    internal Action? RetryFor(SessionListItem item, ProcessingStatus? status)
        => MeetingNotices.RetryFor(item, status, runtime);

    /// <summary>Surfaces whatever needs the user.</summary>
    internal AppNotice? NoticeFor(SessionListItem item, ProcessingStatus? status) =>
        MeetingNotices.NoticeFor(item, status, runtime, RegenerateSummary, directory =>
        {
            speakersTab.IsChecked = true;
            MeetingRequested?.Invoke(directory);
        }, Dismiss);

    private async void Dismiss(string path, string revision)
    {
        try { await MeetingNotices.WriteDismissalAsync(path, revision); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Ui.ShowError(Window.GetWindow(this), Localized.T("Couldn’t dismiss the notice", "Impossibile chiudere l’avviso"), error.Message);
            // Notices are not refreshed when the dismissal could not be written.
            return;
        }
        await RefreshNoticesAsync();
    }

    /// <summary>
    /// The clock ticks only while the view is visible and some recording is being measured.
    /// </summary>
    private void UpdateProgressClock()
        => sidebarProgressClock.IsEnabled = IsVisible && measuredRecordings.Count > 0;

    private void RefreshTranscriptionProgress()
    {
        // Iterates over a copy, because entries are removed inside the loop.
        foreach (var (directory, startedAt) in measuredRecordings.ToArray())
        {
            if (!rowEntries.TryGetValue(directory, out var entry)
                || ProcessingIndicator(entry) is not { } indicator)
                continue;
            // A recording with a timestamp keeps its indicator for two seconds from that
            // timestamp. After that it stops being measured and its indicator is hidden.
            if (startedAt is { } started)
            {
                if (Stopwatch.GetElapsedTime(started) >= TimeSpan.FromSeconds(2))
                {
                    measuredRecordings.Remove(directory);
                    indicator.Show(null, showsChecklist: false);
                }
                continue;
            }
            var status = runtime.ProcessingStatusFor(directory);
            // Only the transcribing and speakers stages report measured progress.
            if (status is { IsBusy: true, Stage: "transcribing" or "speakers" })
                ShowMeasuredProgress(indicator, status);
        }
        UpdateProgressClock();
    }

    private static RecordingProcessingRow? ProcessingIndicator(ListBoxItem entry)
    {
        // Row entries built by RowEntry hold a StackPanel. The processing indicator, when present,
        // is its last child, and null is returned otherwise.
        var children = ((StackPanel)entry.Content).Children;
        return children[^1] as RecordingProcessingRow;
    }
}

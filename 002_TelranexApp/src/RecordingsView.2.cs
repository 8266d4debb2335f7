using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using MenuItem = System.Windows.Controls.MenuItem;
using Panel = System.Windows.Controls.Panel;
using WpfButton = System.Windows.Controls.Button;
using ListBox = System.Windows.Controls.ListBox;
using Telranex.Core.Configuration;
using Telranex.Core.Localization;
using Telranex.Core.Processing;
using Telranex.Core.Protection;
using Telranex.Core.Sessions;
using Telranex.Diagnostics;
using Telranex.Services;
using IOPath = System.IO.Path;
using TextBox = System.Windows.Controls.TextBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Orientation = System.Windows.Controls.Orientation;
using Brushes = System.Windows.Media.Brushes;

namespace Telranex.App;

/// <summary>Every recording, its transcript and its summary, and everything that can be done to them.</summary>
internal sealed partial class RecordingsView : System.Windows.Controls.UserControl, IDisposable
{
    /// <summary>The search strip: a quiet back arrow and a search field showing the filter in force.</summary>
    private Border BuildSearchBar()
    {
        var back = new WpfButton
        {
            Content = Ui.BackArrow(),
            ToolTip = Localized.T("Back to all recordings", "Torna a tutte le registrazioni"),
            Visibility = Visibility.Collapsed,
            Width = 30,
            Height = 28,
            MinWidth = 0,
            MinHeight = 0,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        back.SetResourceReference(FrameworkElement.StyleProperty, "PlainIconButton");
        AutomationProperties.SetName(back, back.ToolTip.ToString()!);
        back.Click += async (_, _) => await ClearSearchAsync();
        search.TextChanged += async (_, _) =>
        {
            back.Visibility = search.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            searchNavigation.Visibility = Visibility.Collapsed;
            // ClearSearchAsync sets this flag so clearing the text does not trigger a second row
            // refresh. It refreshes once itself afterwards.
            if (!clearingSearch)
                await ShowRowsAsync(null, true);
        };

        searchSummaries.Header = Localized.T("Search in summaries", "Cerca nei riassunti");
        searchTranscripts.Header = Localized.T("Search in transcripts", "Cerca nelle trascrizioni");
        searchSpeakers.Header = Localized.T("Search in speakers", "Cerca nei partecipanti");
        searchSummaries.Click += async (_, _) => await ShowRowsAsync(null, false);
        searchTranscripts.Click += async (_, _) => await ShowRowsAsync(null, false);
        searchSpeakers.Click += async (_, _) => await ShowRowsAsync(null, false);
        var filterMenu = new ContextMenu { Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var filter in new MenuItem[] { searchSummaries, searchTranscripts, searchSpeakers })
            filterMenu.Items.Add(filter);

        var scope = Ui.Styled("", "RecorderToggleButton", () => { filterMenu.IsOpen = true; });
        scope.Width = 32;
        scope.Height = scope.MinHeight = 28;
        scope.Padding = new Thickness(0);
        scope.Margin = new Thickness(0, 0, 3, 0);
        scope.HorizontalAlignment = HorizontalAlignment.Right;
        scope.VerticalAlignment = VerticalAlignment.Center;
        scope.Background = Brushes.Transparent;
        scope.ToolTip = Localized.T("Search filters", "Filtri di ricerca");
        AutomationProperties.SetName(scope, scope.ToolTip!.ToString()!);
        scope.Content = Ui.Brush<System.Windows.Shapes.Path>(new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M1,2 H15 L10,8 V12 L6,14 V8 Z"),
            StrokeThickness = 1.3,
            StrokeLineJoin = PenLineJoin.Round
        }, System.Windows.Shapes.Path.StrokeProperty, "TelranexMuted");
        scope.ContextMenu = filterMenu;
        // The menu opens below the button on left click as well as by right click.
        filterMenu.PlacementTarget = scope;

        searchMatchPosition.SetResourceReference(TextBlock.ForegroundProperty, "TelranexMuted");
        // Polite lets screen readers announce a new match position without interrupting.
        AutomationProperties.SetLiveSetting(searchMatchPosition, AutomationLiveSetting.Polite);
        searchNavigation.Children.Add(searchMatchPosition);
        searchNavigation.Children.Add(SearchArrow("\uE70E", Localized.T("Previous match", "Risultato precedente"), -1));
        searchNavigation.Children.Add(SearchArrow("\uE70D", Localized.T("Next match", "Risultato successivo"), 1));

        // The back arrow shares column 0 with the search field, overlaying its left edge.
        var field = new Grid { Children = { search, back, searchNavigation, scope } };
        field.ColumnDefinitions.Add(new ColumnDefinition());
        field.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        field.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(searchNavigation, 1);
        Grid.SetColumn(scope, 2);
        var frame = new Border { VerticalAlignment = VerticalAlignment.Center, Child = field };
        frame.SetResourceReference(FrameworkElement.StyleProperty, "MeetingSearchFrame");
        frame.SizeChanged += (_, change) =>
        {
            // The match position text depends on the width, so it is recalculated using the hits
            // of whichever tab is showing.
            if (change.WidthChanged && searchNavigation.Visibility == Visibility.Visible)
                ShowSearchPosition(summaryTab.IsChecked == true ? summaryHits : transcriptHits);
        };
        return frame;
    }

    private async Task ClearSearchAsync()
    {
        clearingSearch = true;
        // The finally block resets the flag even if Clear throws, or typing would stop refreshing
        // the rows.
        try { search.Clear(); }
        finally { clearingSearch = false; }
        search.Focus();
        await ShowRowsAsync(null, false);
    }

    /// <summary>The recordings, one row per recording.</summary>
    private Border BuildSidebar()
    {
        grid.SetResourceReference(ItemsControl.ItemsPanelProperty, "RecordingRowsPanel");
        grid.SetResourceReference(ItemsControl.ItemContainerStyleProperty, "ListRow");
        // Selection changes made while the rows are rebuilt must not reload the detail.
        grid.SelectionChanged += async (_, _) => { if (!rebuildingRows) await ShowSelectedAsync(); };
        // Double-click is ignored during title editing. It only jumps to the transcript once
        // transcription has completed.
        grid.MouseDoubleClick += (_, _) => { if (titleEdit is not null || Selected is not { } row) return; if (row.Item.Transcript == ProcessingStep.Done) transcriptTab.IsChecked = true; };
        ScrollViewer.SetHorizontalScrollBarVisibility(grid, ScrollBarVisibility.Disabled);
        empty.SetResourceReference(TextBlock.ForegroundProperty, "TelranexMuted");
        var columns = new Grid { Margin = new Thickness(10, 12, 10, 10), Children = { empty, grid } };
        columns.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        columns.RowDefinitions.Add(new RowDefinition());
        Grid.SetRow(grid, 1);
        var sidebar = new Border { Child = columns, BorderThickness = new Thickness(0, 0, 1, 0) };
        sidebar.SetResourceReference(Border.BackgroundProperty, "TelranexSidebar");
        sidebar.SetResourceReference(Border.BorderBrushProperty, "TelranexStroke");
        return sidebar;
    }

    private Border BuildDetail()
    {
        recordingTitle.SetResourceReference(TextBlock.ForegroundProperty, "TelranexInk");
        recordingTime.SetResourceReference(TextBlock.ForegroundProperty, "TelranexMuted");
        var header = new StackPanel { Children = { recordingTitle, recordingTime, recordingStatus } };
        summaryTab.Content = Localized.T("Summary", "Riassunto");
        transcriptTab.Content = Localized.T("Transcript", "Trascrizione");
        speakersTab.Content = Localized.T("Speakers", "Partecipanti");
        var tabs = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var tab in new[] { transcriptTab, summaryTab, speakersTab })
        {
            tab.SetResourceReference(FrameworkElement.StyleProperty, "TabHeader");
            tab.Checked += (_, _) => ShowTab();
            tabs.Children.Add(tab);
        }
        // Subscribed after ShowTab in the loop above, so the tab is laid out before the draft
        // refreshes.
        transcriptTab.Checked += async (_, _) => await RefreshDraftAsync(false);
        share.Content = ActionLabel("\uE72D", Localized.T("Share", "Condividi"), null);
        share.SetResourceReference(FrameworkElement.StyleProperty, "AccentButton");
        share.FontWeight = FontWeights.Normal;
        share.ContextMenu = BuildShareMenu();
        share.Click += (_, _) => { share.ContextMenu.IsOpen = true; };
        edit.SetResourceReference(FrameworkElement.StyleProperty, "QuietButton");
        edit.Click += async (_, _) => await ToggleEditingAsync();
        save.Content = ActionLabel("\uE74E", Localized.T("Save", "Salva"), null);
        save.SetResourceReference(FrameworkElement.StyleProperty, "AccentButton");
        save.Click += async (_, _) => await SaveEditsAsync();
        AutomationProperties.SetName(save, Localized.T("Save changes", "Salva le modifiche"));
        undoSpeakers.Content = Ui.LineIcon("M9,14 L4,9 L9,4 M4,9 H15 A5,5 0 0 1 15,19 H11", "TelranexInk", 18);
        // The tooltip still explains the button when there is nothing to undo.
        ToolTipService.SetShowOnDisabled(undoSpeakers, true);
        undoSpeakers.SetResourceReference(FrameworkElement.StyleProperty, "QuietButton");
        undoSpeakers.ToolTip = Localized.T("Undo the last change to the speakers", "Annulla l'ultima modifica ai partecipanti");
        AutomationProperties.SetName(undoSpeakers, undoSpeakers.ToolTip.ToString()!);
        undoSpeakers.Click += async (_, _) => await UndoSpeakerChangeAsync();
        AutomationProperties.SetName(summaryEditor, Localized.T("Summary text", "Testo del riassunto"));
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 8), Children = { undoSpeakers, save, edit, share }, MinHeight = 36 };
        tabs.VerticalAlignment = VerticalAlignment.Bottom;
        var tabRow = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Margin = new Thickness(0, 12, 0, 14), Child = new Grid { Children = { tabs, actions } } };
        tabRow.SetResourceReference(Border.BorderBrushProperty, "TelranexStroke");
        // All panes share row 0 and ShowTab makes at most one visible. The player sits below them
        // in row 1.
        var text = new Grid { Children = { summary, summaryEditor, transcript, turns, speakersPanel, player } };
        text.RowDefinitions.Add(new RowDefinition());
        text.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(player, 1);
        detail.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        detail.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        detail.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        detail.Children.Add(header);
        Grid.SetRow(tabRow, 1);
        detail.Children.Add(tabRow);
        Grid.SetRow(text, 2);
        detail.Children.Add(text);
        detail.Margin = new Thickness(32, 24, 32, 20);
        ShowTab();
        var card = new Border { Child = detail };
        card.SetResourceReference(Border.BackgroundProperty, "TelranexCard");
        return card;
    }

    /// <summary>
    /// Rows may be bound directly or wrapped in a ListBoxItem that carries the Row in its Tag.
    /// </summary>
    private Row? Selected => (grid.SelectedItem as ListBoxItem)?.Tag as Row ?? grid.SelectedItem as Row;

    /// <summary>Opens this recording now if the view is showing, or when it next appears.</summary>
    public void OpenRecording(string directory, bool showTranscript)
    {
        // Normalising to a full path without a trailing separator lets "C:\Rec\a\" and "C:\Rec\a"
        // name the same recording. When hidden, the request is kept for the next appearance.
        recordingToOpen = (IOPath.TrimEndingDirectorySeparator(IOPath.GetFullPath(directory)), showTranscript);
        if (IsVisible)
            ReloadAsync();
    }

    internal void OpenRecording(string directory)
    {
        // A null second part leaves the choice of tab open.
        recordingToOpen = (IOPath.TrimEndingDirectorySeparator(IOPath.GetFullPath(directory)), null);
        if (IsVisible)
            ReloadAsync();
    }

    private void ShowTab()
    {
        var inSummary = summaryTab.IsChecked == true;
        var inTranscript = transcriptTab.IsChecked == true;
        // A saved transcript waiting to be shown is applied only when the transcript tab is open
        // or a speaker search is in force. It is cleared before use, so it is applied at most
        // once.
        if ((inTranscript || (appliedSearch.Text is { Length: > 0 } && appliedSearch.Speakers)) && pendingSavedTranscript is { } saved)
        {
            pendingSavedTranscript = null;
            if (saved.Document is { } document && Selected?.Item.Directory is { } recordingDirectory)
            {
                // Missing speaker names fall back to an empty map.
                turns.Show(document, saved.Names ?? new Dictionary<string, string>(), SpeakerNamingService.OwnName(runtime.Settings), recordingDirectory, false);
                turnsMarkdown = saved.Markdown;
                turnsAreDraft = false;
            }
            else
            {
                ShowTranscriptAsText(true);
                transcript.ShowTranscriptMarkdown(saved.Markdown, saved.OwnSpeaker, Selected?.Item.Directory);
            }
        }
        // Leaving the transcript drops any pending reveal of the draft.
        if (!inTranscript)
            draftRevealPending = false;
        // A non-null turnsMarkdown means the turn-by-turn view replaces the plain transcript text.
        var turned = turnsMarkdown is not null;
        summary.Visibility = inSummary && editing != Editing.Summary ? Visibility.Visible : Visibility.Collapsed;
        summaryEditor.Visibility = inSummary && editing == Editing.Summary ? Visibility.Visible : Visibility.Collapsed;
        transcript.Visibility = inTranscript && !turned ? Visibility.Visible : Visibility.Collapsed;
        turns.Visibility = inTranscript && turned ? Visibility.Visible : Visibility.Collapsed;
        player.Visibility = player.HasAudio ? Visibility.Visible : Visibility.Collapsed;
        speakersPanel.Visibility = speakersTab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        var isEditing = this.editing != Editing.None;
        ShowSearchMatches(inSummary, inTranscript, isEditing);
        share.Visibility = (inSummary || inTranscript) && !isEditing ? Visibility.Visible : Visibility.Collapsed;
        RefreshUndo();
        share.IsEnabled = inSummary ? hasSummaryToShare : inTranscript && hasTranscriptToShare;
        var shareName = inSummary ? Localized.T("Share summary", "Condividi riassunto") : Localized.T("Share transcript", "Condividi trascrizione");
        share.ToolTip = shareName;
        AutomationProperties.SetName(share, shareName);
        // Summary edits are detected by rendering the editor back to Markdown and comparing it
        // with the saved text.
        var hasEdits = this.editing == Editing.Summary
            ? SummaryMarkdown.Render(summaryEditor.Document) != summaryAsSaved
            : this.editing == Editing.Transcript && turns.HasEdits;
        // Tabs are disabled during any edit. SeekTranscript reads a disabled transcript tab as
        // having no text to land on.
        foreach (var tab in new[] { summaryTab, transcriptTab, speakersTab })
            tab.IsEnabled = !isEditing;
        // The list is locked only while there are unsaved edits, so the selection cannot move to
        // another recording and leave them behind.
        grid.IsEnabled = !hasEdits;
        save.Visibility = hasEdits ? Visibility.Visible : Visibility.Collapsed;
        // The editor is read-only during a save so the text being written cannot change underneath
        // it.
        save.IsEnabled = !saving;
        summaryEditor.IsReadOnly = saving;
        var process = Selected?.Item.Directory is { } directory && runtime.ProcessingStatusFor(directory)?.IsBusy == true;
        edit.Visibility = inSummary || inTranscript ? Visibility.Visible : Visibility.Collapsed;
        // While editing, the button only toggles editing off and waits for a save to finish.
        // Otherwise it needs idle processing and something to edit.
        edit.IsEnabled = isEditing ? !saving : !process && (inSummary ? hasSummaryToShare : inTranscript && Selected?.Item.Directory is { } selectedDirectory && CanEditTranscript(selectedDirectory));
        edit.Content = Ui.Brush<TextBlock>(ControlIcon(isEditing ? "\uE711" : "\uE70F"), TextBlock.ForegroundProperty, "TelranexInk");
        var editingName = isEditing
            ? hasEdits ? Localized.T("Discard changes", "Annulla le modifiche") : Localized.T("Stop editing", "Termina la modifica")
            : inSummary ? Localized.T("Edit summary", "Modifica riassunto") : Localized.T("Edit transcript", "Modifica trascrizione");
        edit.ToolTip = editingName;
        AutomationProperties.SetName(edit, editingName);
    }

    /// <summary>
    /// Jumps to a moment, showing the transcript first: until a recording has been opened there
    /// is nothing for a seek to land on, and switching would not bring the text into view.
    /// </summary>
    private void SeekTranscript(TimeSpan moment, TranscriptBookmark? bookmark = null, int? matchIndex = null)
    {
        if (Selected is null)
            return;

        // No text to land on, but the audio still has to jump to the moment it was asked about.
        if (transcriptTab.IsEnabled is false)
        {
            if (bookmark is not null && player.HasAudio)
                player.Seek(moment);
            return;
        }

        // Stays set only while the tab switch and scroll run, and the finally block clears it even
        // on an early return or an exception.
        navigatingTranscript = true;
        try
        {
            seekWhileTranscriptHidden = false;
            if (transcriptTab.IsChecked != true)
            {
                transcriptTab.IsChecked = true;
                // Checking the tab runs ShowTab through its Checked handler. Forcing layout here
                // measures the newly visible transcript before the seek and scroll below.
                UpdateLayout();
            }

            // Seek once the text is in place, or the view scrolls back to where it was.
            if (player.HasAudio)
                player.Seek(moment);
            // An index outside the current hits falls through to revealing the timestamp instead.
            if (matchIndex is >= 0 and var index && index < transcriptHits.Count)
            {
                RevealSearchMatch(transcriptHits, index);
                return;
            }
            // Without a timeline, the bookmark contributes no line and only the moment is used.
            var line = bookmark is { } anchor ? timeline?.BookmarkRow(anchor) : null;

            if (turnsMarkdown is not null)
                turns.ShowPosition(moment, scrollIntoView: true, openRun: true, line);
            else
                transcript.RevealTimestamp(moment, line);
        }
        finally { navigatingTranscript = false; }
    }
}

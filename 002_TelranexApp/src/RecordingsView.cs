using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using Telranex.Core;
using Telranex.Core.Processing;
using Telranex.Core.Sessions;
using static Telranex.App.Icon;
using Telranex.Core.Localization;
using MenuItem = System.Windows.Controls.MenuItem;
using Panel = System.Windows.Controls.Panel;
using ListBox = System.Windows.Controls.ListBox;
using Telranex.Core.Configuration;
using IOPath = System.IO.Path;
using TextBox = System.Windows.Controls.TextBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Orientation = System.Windows.Controls.Orientation;
using Brushes = System.Windows.Media.Brushes;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Windows.Input;
using Microsoft.Win32;
using Telranex.Core.Settings;
using System.Text.RegularExpressions;
using System.Windows.Documents;
using Button = System.Windows.Controls.Button;
using DataFormats = System.Windows.DataFormats;
using DataObjectPastingEventArgs = System.Windows.DataObjectPastingEventArgs;
using Key = System.Windows.Input.Key;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using System.Globalization;
using Clipboard = System.Windows.Clipboard;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Size = System.Windows.Size;

namespace Telranex.App;

/// <summary>Every recording, its transcript and its summary, and everything that can be done to them.</summary>
internal sealed partial class RecordingsView : UserControl, IDisposable {
    /// <summary>
    /// Path data for the retry icon that ShowDetailStatus puts beside a failed recording's status
    /// dot, drawn through Ui.LineIcon with the brand brush.
    /// </summary>
    const string RetryShape = "M20,12 A8,8 0 1 1 17.66,6.34 M20,4 V8.5 H15.5";

    readonly TelranexRuntime runtime;
    readonly ModelDownloadIndicator downloadIndicator;
    /// <summary>
    /// Holds ListBoxItem entries built by ShowRowsAsync: day headings are disabled items with no
    /// Tag, and each recording's item carries its Row in Tag, which is how Selected and rowEntries
    /// find it.
    /// </summary>
    readonly ListBox recordingList = new() { BorderThickness = new Thickness(0), Background = Brushes.Transparent, Padding = new Thickness(0) };
    readonly TextBox search;

    /// <summary>
    /// The three search scopes are read by ShowRowsAsync on every run; StaysOpenOnClick lets
    /// several be toggled in one opening of the filter menu, and each click reruns the filter at
    /// once, without the typing delay.
    /// </summary>
    readonly MenuItem searchSummaries = new() { IsCheckable = true, IsChecked = true, StaysOpenOnClick = true };
    readonly MenuItem searchTranscripts = new() { IsCheckable = true, IsChecked = true, StaysOpenOnClick = true };
    readonly MenuItem searchSpeakers = new() { IsCheckable = true, IsChecked = true, StaysOpenOnClick = true };
    readonly TextBlock empty = new() { FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12, 24, 12, 0), TextAlignment = TextAlignment.Center };
    readonly TextBlock recordingTitle = new() { FontSize = 24, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
    readonly TextBlock recordingTime = new() { FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis };
    readonly ContentControl recordingStatus = new();
    /// <summary>
    /// Runs only while the view is visible and measuredRecordings has entries (see
    /// UpdateProgressClock); each 250 ms tick updates the sidebar's transcription progress bars.
    /// </summary>
    readonly DispatcherTimer sidebarProgressClock = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Keyed by recording directory, case-insensitively. A null value means that row's
    /// transcription progress is being measured; a Stopwatch timestamp means it has just ended and
    /// the row shows "complete" until two seconds after that timestamp.
    /// </summary>
    readonly Dictionary<string, long?> measuredRecordings = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Coalesces bursts of SessionsChanged into one reload: the first event starts the timer, later
    /// ones are ignored while it runs, and the tick stops it and reloads 80 ms later.
    /// </summary>
    readonly DispatcherTimer reloadSoon = new(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(80) };
    /// <summary>
    /// Signature of the speaker cards last built; ShowSpeakersAsync leaves the cards alone when a
    /// new signature matches, and ShowSpeakerNote resets it so the next call rebuilds.
    /// </summary>
    string? speakersShown;
    /// <summary>
    /// Directories whose move to the Recycle Bin is in progress; DeleteAsync refuses a second move
    /// of the same one, and rename and move are disabled for them.
    /// </summary>
    readonly HashSet<string> recycling = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The last speaker save started by SpeakerPane.ChangeAsync; undo and retranscription await it
    /// so they act on the saved state, and RefreshUndo keeps undo disabled until it completes.
    /// </summary>
    Task speakerChange = Task.CompletedTask;
    readonly RadioButton transcriptTab = new() { GroupName = "tabs", IsChecked = true };
    readonly RadioButton summaryTab = new() { GroupName = "tabs" };
    readonly RadioButton speakersTab = new() { GroupName = "tabs" };
    readonly StackPanel searchNavigation = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
    readonly TextBlock searchMatchPosition = new() {
        VerticalAlignment = VerticalAlignment.Center,
        FontSize = 12,
        Margin = new Thickness(2, 0, 4, 0),
        MaxWidth = 132,
        TextTrimming = TextTrimming.CharacterEllipsis,
    };
    readonly SearchHits summaryHits = new();
    readonly SearchHits transcriptHits = new();
    readonly Button share = new() { MinWidth = 0, MinHeight = 36, Padding = new Thickness(11, 0, 13, 0), Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    readonly Button edit = new() { Width = 36, Height = 36, MinWidth = 0, MinHeight = 0, Padding = new Thickness(0), Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    readonly Button save = new() { MinWidth = 0, MinHeight = 36, Padding = new Thickness(11, 0, 13, 0), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
    readonly Button undoSpeakers = new() { Width = 36, Height = 36, MinWidth = 0, MinHeight = 0, Padding = new Thickness(0), Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
    /// <summary>
    /// What is open for editing; ShowTab, SaveEditsAsync and StopEditing branch on it, and
    /// editingDirectory records which recording it belongs to so a save is refused once the
    /// selection points elsewhere.
    /// </summary>
    RecordingsView.Editing editing;
    string? editingDirectory;
    /// <summary>
    /// summaryAsSaved is the editor's rendered markdown right after loading, so ShowTab counts only
    /// real changes as edits; summaryPrefix is the part of summary.md before the editable body,
    /// written back in front of it on save.
    /// </summary>
    string summaryAsSaved = "";
    string summaryPrefix = "";
    bool saving;
    /// <summary>
    /// The summary editor takes paste as plain text only (see PasteFilter) and rejects drops, tabs
    /// and document links.
    /// </summary>
    readonly MarkdownPreview summaryEditor = new() { AcceptsTab = false, AllowDrop = false, IsDocumentEnabled = false, ContextMenu = null, Visibility = Visibility.Collapsed };
    readonly MarkdownPreview summary = new();
    readonly MarkdownPreview transcript = new();
    readonly TranscriptTurnsView turns = new();
    readonly AudioPlayerBar player = new();
    /// <summary>
    /// The recording the detail pane was last reset for; ShowSelectedAsync clears the panes and the
    /// player only when the selection differs from it, so a refresh of the same recording keeps the
    /// playhead and scroll positions.
    /// </summary>
    string? selectedRecordingDirectory;
    /// <summary>
    /// Timeline data handed to the player: the context built from the saved transcript, the
    /// transcript search query it was last given, and hits taken from the plain markdown
    /// transcript, which when null leaves the context to compute hits from timelineQuery.
    /// </summary>
    TimelineContext? timeline;
    string? timelineQuery;
    IReadOnlyList<TimelineSearchHit> legacyTimelineHits = Array.Empty<TimelineSearchHit>();
    IReadOnlyList<TranscriptBookmark> bookmarks = Array.Empty<TranscriptBookmark>();
    /// <summary>
    /// Set when the player seeks while neither transcript view is visible, so
    /// FollowPlayheadWhenShown brings the text to the playhead once the transcript appears.
    /// </summary>
    bool seekWhileTranscriptHidden;
    /// <summary>
    /// True only inside SeekTranscript, so the position and visibility handlers do not scroll the
    /// transcript a second time while it already moves to the requested moment.
    /// </summary>
    bool navigatingTranscript;
    readonly StackPanel speakers = new() { Margin = new Thickness(0, 4, 0, 12) };
    readonly ScrollViewer speakersPanel;
    readonly Grid detail = new();
    readonly HomeWelcome welcome = new() { MaxWidth = 640, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
    /// <summary>
    /// Running letter-by-letter reveals of titles that changed to a generated one, by directory;
    /// row labels and the header consult it when they are built.
    /// </summary>
    readonly Dictionary<string, RecordingTitleReveal> titleReveals = new(StringComparer.OrdinalIgnoreCase);
    (string Directory, string Title)? detailTitle;
    /// <summary>
    /// Every row from the last reload, before the search filter; notices and the "same rows" fast
    /// path in ReloadAsync both work on it.
    /// </summary>
    IReadOnlyList<Row> rows = Array.Empty<Row>();
    IReadOnlyList<AppNotice> notices = Array.Empty<AppNotice>();
    /// <summary>
    /// Generation number of the latest notice refresh; a refresh that finishes under an older
    /// number throws its result away.
    /// </summary>
    int noticesAsked;
    /// <summary>
    /// The list item of each visible recording, by directory; ShowRowsAsync reuses an item whose
    /// Row still shows the same thing, so only changed rows get new controls.
    /// </summary>
    readonly Dictionary<string, ListBoxItem> rowEntries = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// loading keeps ReloadAsync single-flight and reloadRequested queues one more run;
    /// rebuildingRows mutes SelectionChanged while ItemsSource is swapped; disposed stops late
    /// async work from touching the view.
    /// </summary>
    bool loading, reloadRequested, rebuildingRows, disposed;
    (string Directory, bool? Transcript)? recordingToOpen;
    /// <summary>
    /// Cancels the previous search when a new one starts; ShowRowsAsync clears it only if it still
    /// holds its own source.
    /// </summary>
    CancellationTokenSource? searchWork;
    /// <summary>
    /// Set while ClearSearchAsync empties the box so the TextChanged handler does not start its own
    /// delayed search as well.
    /// </summary>
    bool clearingSearch;
    (string Text, bool Summaries, bool Transcripts) appliedSearch = ("", false, false);
    /// <summary>
    /// Raised on each selection change and on Dispose; detail loads capture it before awaiting and
    /// stop when it has moved on.
    /// </summary>
    int transcriptShown;
    /// <summary>
    /// A loaded transcript not yet rendered; ShowTab renders it the first time the transcript tab
    /// shows or a speaker-scoped search is applied, then clears it.
    /// </summary>
    SavedTranscript? pendingSavedTranscript;
    /// <summary>
    /// Non-null means the transcript is shown as turns in the turns view (an empty string for a
    /// live draft); null means it is plain markdown in the transcript view.
    /// </summary>
    string? turnsMarkdown;
    /// <summary>
    /// turnsAreDraft marks turns that come from a live draft and cannot be edited;
    /// draftRevealPending asks the next draft shown to ease its new turns in.
    /// </summary>
    bool turnsAreDraft, draftRevealPending;
    /// <summary>
    /// Whether the summary and the transcript have content; they gate the share and edit buttons
    /// and whether each tab is searched.
    /// </summary>
    bool hasSummaryToShare, hasTranscriptToShare;
    TitleEdit? titleEdit;
    /// <summary>
    /// A bare ContentPresenter template so day headings drop the list row's chrome and selection
    /// look.
    /// </summary>
    readonly ControlTemplate headingTemplate = new(typeof(ListBoxItem)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) };

    public RecordingsView(TelranexRuntime runtime) {
        this.runtime = runtime;
        downloadIndicator = new ModelDownloadIndicator(runtime) { Margin = new Thickness(0, 0, 8, 0) };
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        // Copies application styles under the local keys "PrimaryButton" and "TabHeader" so
        // children that look those keys up find the accent styles; a missing application or
        // resource leaves the key unset.
        foreach ((string name, string source) in new[] {
            ("PrimaryButton", "AccentButton"),
            ("TabHeader", "AccentTabHeader"),
        })
            if (Application.Current?.TryFindResource(source) is { } style) Resources[name] = style;
        search = new TextBox();
        search.SetResourceReference(FrameworkElement.StyleProperty, "MeetingSearchBox");
        AutomationProperties.SetName(search, Localized.T("Search for a meeting", "Cerca una riunione"));
        // Built only after search exists, because BuildSearchBar wires handlers onto that box.
        SearchBar = BuildSearchBar();
        sidebarProgressClock.Tick += OnProgressClockTick;
        reloadSoon.Tick += OnReloadSoonTick;
        speakersPanel = Ui.Scroll(speakers);
        // Play and bookmark requests from the turns and markdown views go to the player and
        // ToggleRowBookmark; the player's bookmark, search-hit and chapter clicks and the
        // summary's timestamps all come back through SeekTranscript.
        turns.PlayRequested += player.PlayFrom;
        turns.BookmarkToggleRequested += ToggleRowBookmark;
        transcript.BookmarkToggleRequested += ToggleRowBookmark;
        player.BookmarkRequested += OnTranscriptBookmarkRequested;
        player.SearchHitRequested += OnTimelineSearchHitRequested;
        player.ChapterRequested += OnTimelineTimeRequested;
        summary.TimestampRequested += OnTimelineMomentRequested;
        turns.Edited += ShowTab;
        summaryEditor.TextChanged += OnEditorTextChanged;
        DataObject.AddPastingHandler(summaryEditor, PasteFilter.PlainTextOnly);
        player.PositionChanged += OnPositionChanged;
        // Both transcript views bring the text to the playhead when they become visible, see
        // FollowPlayheadWhenShown.
        turns.IsVisibleChanged += FollowPlayheadWhenShown;
        transcript.IsVisibleChanged += FollowPlayheadWhenShown;

        var root = new Grid();
        // The sidebar takes 27 parts of the width against 73 for the detail, held between 230 and
        // 320 pixels.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(27, GridUnitType.Star), MinWidth = 230, MaxWidth = 320 });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(73, GridUnitType.Star) });
        root.Children.Add(BuildSidebar());
        Border editor = BuildDetail();
        Grid.SetColumn(editor, 1);
        root.Children.Add(editor);
        // The welcome panel shares the detail column and overlays it; ShowRowsAsync shows it only
        // when there are no recordings at all.
        Grid.SetColumn(welcome, 1);
        root.Children.Add(welcome);
        Content = root;

        // Dispose removes the same six runtime handlers and the visibility handler.
        runtime.SessionsChanged += OnSessionsChanged;
        runtime.SessionMoved += OnSessionMoved;
        runtime.DownloadProgressChanged += OnModelDownloadChanged;
        runtime.StateChanged += OnRecordingStateChanged;
        runtime.TranscriptDraftChanged += OnTranscriptDraftChanged;
        runtime.SettingsChanged += OnDraftSettingsChanged;
        IsVisibleChanged += OnVisibilityChanged;
    }

    void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs args) {
        // Hidden: the player lets go of its audio, the clocks and any running search stop, and
        // title reveals end with their labels back to the full text.
        if (!IsVisible) {
            draftRevealPending = false;
            measuredRecordings.Clear();
            player.Release();
            sidebarProgressClock.Stop();
            searchWork?.Cancel();
            titleReveals.Clear();
            recordingTitle.BeginAnimation(TextBlock.TextProperty, null);
            return;
        }
        // Shown again: the list reloads from disk, since runtime events met while hidden only
        // refreshed notices.
        _ = ReloadAsync();
        runtime.TrackArtifact("recordings_window");
    }

    void OnSessionsChanged(object? sender, EventArgs args) =>
        Dispatcher.InvokeAsync(() => {
            if (disposed || reloadSoon.IsEnabled) return;
            reloadSoon.Start();
        });

    void OnModelDownloadChanged(object? sender, DownloadProgress progress) {
        // Every download report should not start a database sweep. Reload when
        // the model appears, disappears, or gets its first completed byte so
        // "Not transcribed" changes once, not for every network packet.
        if (ModelCatalog.IsSummaryModel(progress.Model) &&
            (!progress.IsDownloading || progress.Received is 0))
            OnSessionsChanged(sender, EventArgs.Empty);
    }

    internal ModelDownloadIndicator DownloadIndicator => downloadIndicator;
    internal event EventHandler? NoticesChanged;
    internal event EventHandler? ModelsRequested;
    internal event Action<string>? MeetingRequested;
    internal IReadOnlyList<AppNotice> Notices() => notices;
    async Task RefreshNoticesAsync() {
        // The rows and their statuses are read on the UI thread, preferring the runtime's live
        // status to the one stored in the row, and only the notice building runs on the thread
        // pool. Two overlapping calls numbered 3 and 4: if 3 finishes last, 3 differs from
        // noticesAsked (4) and its result is dropped.
        int asked = ++noticesAsked;
        (SessionListItem Session, ProcessingStatus? PendingStatus)[] meetings = rows
            .Select(row => (row.Item, runtime.ProcessingStatusFor(row.Item.Directory) ?? row.Status)).ToArray();
        AppNotice[] next = await Task.Run(() => meetings
            .Select(meeting => NoticeFor(meeting.Session, meeting.PendingStatus))
            .OfType<AppNotice>().ToArray());
        // Do not restore an old answer over newer recorder or action state.
        if (asked != noticesAsked || disposed) return;
        notices = next;
        NoticesChanged?.Invoke(this, EventArgs.Empty);
    }

    void OnRecordingStateChanged(object? sender, Telranex.Core.Recording.RecordingState state) {
        // A running recorder owns its own row. Refreshing chunk sizes on every
        // state tick would compete with capture for the sessions folder. Only
        // reload disk facts when this state is a different meeting finishing.
        if (state.SessionDirectory is not { } directory) return;
        // Reloads only while visible and only when no row has this directory yet, so state ticks
        // of a recording the list already shows cause no disk read.
        Dispatcher.InvokeAsync(() =>
            IsVisible && rows.All(row => !SameDirectory(row.Item.Directory, directory))
                ? ReloadAsync()
                : Task.CompletedTask);
    }

    /// <summary>
    /// Only a draft of the selected recording is re-read, with its new turns easing in.
    /// </summary>
    void OnTranscriptDraftChanged(object? sender, string directory) =>
        Dispatcher.InvokeAsync(() =>
            Selected is { } selected && SameDirectory(selected.Item.Directory, directory)
                ? RefreshDraftAsync(reveal: true)
                : Task.CompletedTask);

    /// <summary>
    /// A settings change reaches notices and the live draft, which is shown with the own name taken
    /// from the settings.
    /// </summary>
    void OnDraftSettingsChanged(object? sender, EventArgs args) =>
        Dispatcher.InvokeAsync(() => {
            _ = RefreshNoticesAsync();
            return RefreshDraftAsync();
        });

    // Directory names are safe Windows filenames supplied by the runtime, so
    // the platform's usual path comparison is also right for row/state checks.
    static bool SameDirectory(string left, string right) =>
        string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    void OnSessionMoved(string from, string to) {
        // Remember which saved meeting the user was viewing before the
        // database refresh arrives.
        Dispatcher.InvokeAsync(() => {
            // Both paths are made full and lose any trailing separator, so "C:\x\" and "C:\x"
            // compare equal; with nothing selected the comparison is against null and fails.
            string oldPath = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(from));
            string? selectedPath = Selected?.Item.Directory;
            if (SameDirectory(oldPath, selectedPath is null ? null! :
                System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(selectedPath)))) {
                // The tab is left as it is (null), and the next reload reselects the recording
                // under its new path.
                recordingToOpen = (to, null);
            }
        });
    }

    /// <summary>
    /// Called from outside to start or stop the welcome panel's activity; Dispose stops it too.
    /// </summary>
    public void SetWelcomeActive(bool active) => welcome.SetActive(active);
    internal Border SearchBar { get; }

    public void Dispose() {
        disposed = true;
        reloadSoon.Stop();
        player.Dispose();
        sidebarProgressClock.Stop();
        searchWork?.Cancel();
        // Raising the counter makes any detail load still in flight stop at its next version
        // check.
        ++transcriptShown;
        // Clearing the title edit makes a pending FinishTitleEdit return without renaming.
        titleEdit = null;
        runtime.SessionsChanged -= OnSessionsChanged;
        runtime.SessionMoved -= OnSessionMoved;
        runtime.DownloadProgressChanged -= OnModelDownloadChanged;
        runtime.StateChanged -= OnRecordingStateChanged;
        runtime.TranscriptDraftChanged -= OnTranscriptDraftChanged;
        runtime.SettingsChanged -= OnDraftSettingsChanged;
        IsVisibleChanged -= OnVisibilityChanged;
        welcome.SetActive(false);
    }

    /// <summary>A session as the list shows it, with its processing status.</summary>
    private sealed class Row(SessionListItem Item, ProcessingStatus? Status) {
        /// <summary>
        /// The session as loaded; ReloadAsync and ShowRowsAsync compare Items with == to decide
        /// whether a row changed.
        /// </summary>
        public SessionListItem Item { get; } = Item;

        /// <summary>Two rows show the same thing, ignoring the transcription progress and its timing.</summary>
        public bool Shows(Row other) {
            // Progress and its timing are stripped from both statuses, so a row whose only change
            // is a moving progress value keeps its list item and is updated in place.
            return Item == other.Item && Equals(WithoutProgress(Status), WithoutProgress(other.Status));

            static ProcessingStatus? WithoutProgress(ProcessingStatus? status) =>
                status == null ? null : status with { TranscriptionProgress = null, ProgressTiming = null };
        }
        public ProcessingStatus? Status { get; } = Status;

        /// <summary>"Started: Monday, July 7, 2025 at 17:06 · Duration: X min", localized ("Imported on" for an imported file); the duration appears once an audio length is known.</summary>
        public string TimeAndLength {
            get {
                // The start time is shown in local time; the date pattern and the culture come
                // from the interface language.
                DateTimeOffset started = Item.StartedAt.ToLocalTime();
                string day = started.ToString(Localized.T("dddd, MMMM d, yyyy", "dddd d MMMM yyyy"), Localized.Culture);
                if (Localized.Current == InterfaceLanguage.Italian) {
                    day = Localized.Culture.TextInfo.ToTitleCase(day);   // .NET lowercases Italian weekday and month names
                }
                string arrival = Item.IsImported
                    ? Localized.T($"Imported on {day} at {started:H:mm}", $"Importata il {day} alle {started:H:mm}")
                    : Localized.T($"Started: {day} at {started:H:mm}", $"Iniziata: {day} alle {started:H:mm}");
                if (Item.DurationSeconds <= 0) {
                    return arrival;
                }
                // Rounded to whole minutes, never below one: 20 s gives 0.33, rounded 0, raised to
                // 1; 89 s gives 1.48, rounded 1; 150 s gives 2.5, which Math.Round takes to the
                // even 2.
                int minutes = Math.Max(1, (int)Math.Round(Item.DurationSeconds / 60.0));
                return arrival + Localized.T($" · Duration: {minutes} min", $" · Durata: {minutes} min");
            }
        }
    }

    /// <summary>The search strip: a quiet back arrow and a search field showing the filter in force.</summary>
    private Border BuildSearchBar()
    {
        var back = new Button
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
            // The back arrow shows only while there is text to clear.
            back.Visibility = search.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            // Match navigation hides until the new query's results are applied and
            // ShowSearchMatches shows it again.
            searchNavigation.Visibility = Visibility.Collapsed;
            // Typing searches after a short delay (debounce true); ClearSearchAsync sets
            // clearingSearch to run its own immediate search instead.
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

        // The funnel button opens the scope menu below itself.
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
        filterMenu.PlacementTarget = scope;

        // Polite live setting makes screen readers announce the match position when it changes.
        searchMatchPosition.SetResourceReference(TextBlock.ForegroundProperty, "TelranexMuted");
        AutomationProperties.SetLiveSetting(searchMatchPosition, AutomationLiveSetting.Polite);
        searchNavigation.Children.Add(searchMatchPosition);
        // Step -1 and +1 move through the current tab's matches, wrapping at both ends.
        searchNavigation.Children.Add(SearchArrow("\uE70E", Localized.T("Previous match", "Risultato precedente"), -1));
        searchNavigation.Children.Add(SearchArrow("\uE70D", Localized.T("Next match", "Risultato successivo"), 1));

        // The back arrow shares column 0 with the text box and overlays its left side; navigation
        // and the scope button get their own auto columns.
        var field = new Grid { Children = { search, back, searchNavigation, scope } };
        field.ColumnDefinitions.Add(new ColumnDefinition());
        field.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        field.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(searchNavigation, 1);
        Grid.SetColumn(scope, 2);
        var frame = new Border { VerticalAlignment = VerticalAlignment.Center, Child = field };
        frame.SetResourceReference(FrameworkElement.StyleProperty, "MeetingSearchFrame");
        // A width change may cross the 330 pixel threshold where ShowSearchPosition switches
        // between "3/7" and the spoken form.
        frame.SizeChanged += (_, change) =>
        {
            if (change.WidthChanged && searchNavigation.Visibility == Visibility.Visible)
                ShowSearchPosition(summaryTab.IsChecked == true ? summaryHits : transcriptHits);
        };
        return frame;
    }

    private async Task ClearSearchAsync()
    {
        // The flag is reset in finally so a throwing Clear cannot leave typing muted.
        clearingSearch = true;
        try { search.Clear(); }
        finally { clearingSearch = false; }
        search.Focus();
        // Runs the unfiltered list at once, without the typing delay.
        await ShowRowsAsync(null, false);
    }

    /// <summary>The recordings, one row per recording.</summary>
    private Border BuildSidebar()
    {
        // Rows and their panel are styled through application resources.
        recordingList.SetResourceReference(ItemsControl.ItemsPanelProperty, "RecordingRowsPanel");
        recordingList.SetResourceReference(ItemsControl.ItemContainerStyleProperty, "ListRow");
        // A selection set by ShowRowsAsync while rebuilding is ignored here, since ShowRowsAsync
        // loads the detail itself afterwards.
        recordingList.SelectionChanged += async (_, _) => { if (!rebuildingRows) await ShowSelectedAsync(); };
        // A double click opens the transcript tab, only for a transcribed recording and not while
        // a title is being edited.
        recordingList.MouseDoubleClick += (_, _) => { if (titleEdit is not null || Selected is not { } row) return; if (row.Item.Transcript == ProcessingStep.Done) transcriptTab.IsChecked = true; };
        ScrollViewer.SetHorizontalScrollBarVisibility(recordingList, ScrollBarVisibility.Disabled);
        empty.SetResourceReference(TextBlock.ForegroundProperty, "TelranexMuted");
        var layout = new Grid { Margin = new Thickness(10, 12, 10, 10), Children = { empty, recordingList } };
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition());
        Grid.SetRow(recordingList, 1);
        var sidebar = new Border { Child = layout, BorderThickness = new Thickness(0, 0, 1, 0) };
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
        // The transcript tab comes first and starts checked; each tab's Checked reruns ShowTab.
        foreach (var tab in new[] { transcriptTab, summaryTab, speakersTab })
        {
            tab.SetResourceReference(FrameworkElement.StyleProperty, "TabHeader");
            tab.Checked += (_, _) => ShowTab();
            tabs.Children.Add(tab);
        }
        // Returning to the transcript tab reads the live draft again, without easing it in.
        transcriptTab.Checked += async (_, _) => await RefreshDraftAsync(false);
        share.Content = ActionLabel("\uE72D", Localized.T("Share", "Condividi"), null);
        share.SetResourceReference(FrameworkElement.StyleProperty, "AccentButton");
        share.FontWeight = FontWeights.Normal;
        share.ContextMenu = BuildShareMenu();
        // Share has no default action; a click opens its menu of email, export and copy.
        share.Click += (_, _) => { share.ContextMenu.IsOpen = true; };
        edit.SetResourceReference(FrameworkElement.StyleProperty, "QuietButton");
        edit.Click += async (_, _) => await ToggleEditingAsync();
        save.Content = ActionLabel("\uE74E", Localized.T("Save", "Salva"), null);
        save.SetResourceReference(FrameworkElement.StyleProperty, "AccentButton");
        save.Click += async (_, _) => await SaveEditsAsync();
        AutomationProperties.SetName(save, Localized.T("Save changes", "Salva le modifiche"));
        undoSpeakers.Content = Ui.LineIcon("M9,14 L4,9 L9,4 M4,9 H15 A5,5 0 0 1 15,19 H11", "TelranexInk", 18);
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
        // All content views share the first row and ShowTab shows one at a time; the player sits
        // in the auto row beneath them.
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
    /// Items are normally ListBoxItems with a Row in Tag; a bare Row item is also accepted.
    /// </summary>
    private Row? Selected => (recordingList.SelectedItem as ListBoxItem)?.Tag as Row ?? recordingList.SelectedItem as Row;

    /// <summary>Opens this recording now if the view is showing, or when it next appears.</summary>
    public void OpenRecording(string directory, bool showTranscript)
    {
        // The path is made full and trimmed the way ReloadAsync compares it; when the view is
        // hidden the request waits for the reload that showing it starts.
        recordingToOpen = (IOPath.TrimEndingDirectorySeparator(IOPath.GetFullPath(directory)), showTranscript);
        if (IsVisible)
            ReloadAsync();
    }

    internal void OpenRecording(string directory)
    {
        // Same as the public overload but null leaves the tab as it is.
        recordingToOpen = (IOPath.TrimEndingDirectorySeparator(IOPath.GetFullPath(directory)), null);
        if (IsVisible)
            ReloadAsync();
    }

    private void ShowTab()
    {
        var inSummary = summaryTab.IsChecked == true;
        var inTranscript = transcriptTab.IsChecked == true;
        // A transcript loaded by ShowTranscriptAsync is rendered here only once needed, then
        // cleared: a parsed document goes to the turns view, otherwise the markdown goes to the
        // plain view with the player kept.
        if ((inTranscript || (appliedSearch.Text is { Length: > 0 } && searchSpeakers.IsChecked)) && pendingSavedTranscript is { } saved)
        {
            pendingSavedTranscript = null;
            if (saved.Document is { } document && Selected?.Item.Directory is { } recordingDirectory)
            {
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
        // Leaving the transcript cancels any pending ease-in of arriving draft turns.
        if (!inTranscript)
            draftRevealPending = false;
        // turnsMarkdown decides which of the two transcript views the transcript tab uses.
        var turned = turnsMarkdown is not null;
        // The summary and its editor exclude each other: the editor shows only while the summary
        // is being edited.
        summary.Visibility = inSummary && editing != Editing.Summary ? Visibility.Visible : Visibility.Collapsed;
        summaryEditor.Visibility = inSummary && editing == Editing.Summary ? Visibility.Visible : Visibility.Collapsed;
        transcript.Visibility = inTranscript && !turned ? Visibility.Visible : Visibility.Collapsed;
        turns.Visibility = inTranscript && turned ? Visibility.Visible : Visibility.Collapsed;
        player.Visibility = player.HasAudio ? Visibility.Visible : Visibility.Collapsed;
        speakersPanel.Visibility = speakersTab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // Editing hides sharing and search navigation, disables the tabs and, with unsaved edits,
        // the recording list.
        var isEditing = this.editing != Editing.Nothing;
        ShowSearchMatches(inSummary, inTranscript, isEditing);
        share.Visibility = (inSummary || inTranscript) && !isEditing ? Visibility.Visible : Visibility.Collapsed;
        RefreshUndo();
        share.IsEnabled = inSummary ? hasSummaryToShare : inTranscript && hasTranscriptToShare;
        var shareName = inSummary ? Localized.T("Share summary", "Condividi riassunto") : Localized.T("Share transcript", "Condividi trascrizione");
        share.ToolTip = shareName;
        AutomationProperties.SetName(share, shareName);
        // Summary edits are detected by rendering the editor again and comparing with the markdown
        // rendered when editing began; the turns view reports its own edits.
        var hasEdits = this.editing == Editing.Summary
            ? SummaryMarkdown.Render(summaryEditor.Document) != summaryAsSaved
            : this.editing == Editing.Transcript && turns.HasEdits;
        foreach (var tab in new[] { summaryTab, transcriptTab, speakersTab })
            tab.IsEnabled = !isEditing;
        // With unsaved edits the list is locked, so the selection cannot move to another recording
        // under an open edit.
        recordingList.IsEnabled = !hasEdits;
        save.Visibility = hasEdits ? Visibility.Visible : Visibility.Collapsed;
        save.IsEnabled = !saving;
        summaryEditor.IsReadOnly = saving;
        var busy = Selected?.Item.Directory is { } directory && runtime.ProcessingStatusFor(directory)?.IsBusy == true;
        edit.Visibility = inSummary || inTranscript ? Visibility.Visible : Visibility.Collapsed;
        // While editing, the button discards or stops and is blocked only by a save in progress;
        // otherwise the recording must not be busy, and the summary needs text while the
        // transcript needs saved turns of this recording (CanEditTranscript).
        edit.IsEnabled = isEditing ? !saving : !busy && (inSummary ? hasSummaryToShare : inTranscript && Selected?.Item.Directory is { } selectedDirectory && CanEditTranscript(selectedDirectory));
        // The icon and the name below switch between the edit and the stop/discard meanings.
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
        // With no recording selected there is nothing to seek in.
        if (Selected is null)
            return;

        // No text to land on, but the audio still has to jump to the moment it was asked about.
        if (transcriptTab.IsEnabled is false)
        {
            if (player.HasAudio)
                player.Seek(moment);
            return;
        }

        navigatingTranscript = true;
        try
        {
            // This seek comes from the transcript side, so no later catch-up is needed when the
            // text appears.
            seekWhileTranscriptHidden = false;
            if (transcriptTab.IsChecked != true)
            {
                transcriptTab.IsChecked = true;
                // Forces layout now so the newly shown view has measured text before the seek
                // scrolls it.
                UpdateLayout();
            }

            // Seek once the text is in place, or the view scrolls back to where it was.
            if (player.HasAudio)
                player.Seek(moment);
            // A timeline search hit with a valid index reveals that match and its position rather
            // than scrolling to the bare timestamp.
            if (matchIndex is >= 0 and var index && index < transcriptHits.Count)
            {
                RevealSearchMatch(transcriptHits, index);
                return;
            }
            // A bookmark is resolved to its transcript row so that row, not just the time, is
            // highlighted.
            var line = bookmark is { } anchor ? timeline?.BookmarkRow(anchor) : null;

            if (turnsMarkdown is not null)
                turns.ShowPosition(moment, scrollIntoView: true, jump: true, line);
            else
                transcript.RevealTimestamp(moment, line);
        }
        finally { navigatingTranscript = false; }
    }

    private void UpdatePlayerTimeline()
    {
        // Rebuilds the timeline from the current fields; callers change timeline, query, hits or
        // bookmarks first and then call this.
        var query = timelineQuery ?? "";
        var context = timeline;
        var marks = bookmarks ?? Array.Empty<TranscriptBookmark>();
        var rows = new HashSet<TranscriptBookmark>();
        // Each bookmark is resolved to its transcript row; the HashSet merges bookmarks that land
        // on the same row.
        foreach (var mark in marks)
        {
            // Bookmarks that map to no row get no row highlight but still reach the player through
            // marks. The set collapses several bookmarks that resolve to the same row.
            var transcriptRow = context?.BookmarkRow(mark);
            if (transcriptRow is not { } row)
                continue;
            rows.Add(row);
        }
        turns.SetBookmarks(rows);
        // The markdown view makes bookmarks clickable only with a timeline and audio and when it
        // is the view in use.
        transcript.SetBookmarks(
            rows,
            context is not null && player.HasAudio && turnsMarkdown is null);

        // The player gets the passage resolver, the search hits, all bookmarks, the chapters, and
        // a resolver for search passages that goes through the markdown view when its own hits are
        // used; with no timeline both resolvers are null.
        player.SetTimeline(
            context is null ? null : context.BookmarkPassage,
            legacyTimelineHits ?? context?.SearchHits(query) ?? Array.Empty<TimelineSearchHit>(),
            marks,
            context?.Chapters ?? Array.Empty<TimelineChapter>(),
            context is null ? null
                : legacyTimelineHits is null ? context.SearchPassage
                : index => transcript.SearchPassage(index, context));
    }

    private void ClearPlayerTimeline()
    {
        timeline = null;
        timelineQuery = null;
        // Null makes later search hits come from the timeline context, not from the markdown view.
        legacyTimelineHits = null;
        bookmarks = Array.Empty<TranscriptBookmark>();
        UpdatePlayerTimeline();
    }

    private void ToggleRowBookmark(TranscriptBookmark transcriptRow)
    {
        // Acts only on the recording whose detail is loaded, with a timeline and audio; a row
        // click from a stale view is ignored.
        if (timeline is null || !player.HasAudio || Selected is not { } selected
            || !SameDirectory(selected.Item.Directory, selectedRecordingDirectory))
            return;
        try
        {
            // Looks for a saved bookmark equal to the row or resolving to it; if there is none the
            // row itself is passed, so the toggle adds it, and otherwise the saved one is passed
            // and removed.
            var saved = (bookmarks ?? Array.Empty<TranscriptBookmark>())
                .FirstOrDefault(mark => mark == transcriptRow
                    || timeline.BookmarkRow(mark) == transcriptRow,
                    transcriptRow);
            // The store returns the bookmark list after the toggle, which becomes the view's list.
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
        // A missing, locked or malformed bookmark file reads as no bookmarks, so a recording still
        // opens.
        try { return SessionStore.ReadTranscriptBookmarks(directory); }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException or JsonException)
        {
            return Array.Empty<TranscriptBookmark>();
        }
    }

    private void FollowPlayheadWhenShown(object sender, DependencyPropertyChangedEventArgs args)
    {
        // Acts only when a view has just become visible and either audio is playing or a seek
        // happened while it was hidden.
        if (navigatingTranscript || sender is not FrameworkElement view || !view.IsVisible
            || !player.IsPlaying && !seekWhileTranscriptHidden)
            return;

        // Deferred to Loaded priority so the view has its layout before it scrolls; the conditions
        // are checked again since they may have changed meanwhile.
        _ = Dispatcher.InvokeAsync(() =>
        {
            if (!view.IsVisible || !player.HasAudio
                || !player.IsPlaying && !seekWhileTranscriptHidden)
                return;
            // The hidden seek is served once.
            seekWhileTranscriptHidden = false;
            if (view == turns)
                turns.ShowPosition(player.DisplayedPosition);
            else
                transcript.QueueTimestampReveal(player.DisplayedPosition);
        }, DispatcherPriority.Loaded);
    }

    private Button SearchArrow(string glyph, string label, int step)
    {
        // Each arrow moves the match index by step, wrapping, through MoveSearchMatch.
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
        // Uses the applied search, not the box's current text, so highlights match the list shown.
        var (searchText, searchSummary, searchTranscript) = appliedSearch;
        // The summary is searched only when that scope is on and a summary exists; an empty query
        // clears its highlights.
        UpdateSearchHits(summaryTab, Localized.T("Summary", "Riassunto"), summaryHits,
            summary.SetSearchQuery(searchSummary && hasSummaryToShare ? searchText : ""));
        var transcriptSearch = searchTranscript && hasTranscriptToShare ? searchText : "";
        // The query goes to whichever transcript view is in use and an empty one to the other,
        // clearing its old highlights; each returns its match count.
        var loadedCount = transcript.SetSearchQuery(turnsMarkdown is null ? transcriptSearch : "");
        var draftCount = turns.SetSearchQuery(turnsMarkdown is not null ? transcriptSearch : "");
        // While editing the timeline carries no search hits.
        var timelineQueryText = writing ? "" : transcriptSearch;
        var timelineMarkdownHits = turnsMarkdown is null && timelineQueryText.Length > 0
            ? transcript.TimelineSearchHits : null;
        // The player timeline is rebuilt only when its query or its markdown hit list really
        // changed, compared by reference.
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
        // Navigation shows only for a selected recording whose active tab has matches, not while
        // editing, and only when the box still holds the applied query, so a query still waiting
        // its debounce hides stale arrows.
        var visible = (showSummary || showTranscript) && !writing && active.Count > 0
            && Selected is not null && search.Text.Trim() == searchText;
        searchNavigation.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (!visible)
            return;
        // One match leaves nothing to step to.
        foreach (var arrow in searchNavigation.Children.OfType<Button>())
            arrow.IsEnabled = active.Count > 1;
        // A fresh result set (index -1) jumps to its first match.
        if (active.Index < 0)
            RevealSearchMatch(active, 0);
        else
            ShowSearchPosition(active);
    }

    private static void UpdateSearchHits(RadioButton tab, string label, SearchHits hits, int count)
    {
        // An unchanged count keeps the current index, so a rerun does not move the reader back to
        // the first match.
        if (hits.Count == count)
            return;
        hits.Count = count;
        hits.Index = -1;
        var description = count == 1
            ? Localized.T("1 match", "1 risultato")
            : Localized.T($"{count} matches", $"{count} risultati");
        // With matches, the tab carries a search icon and its tooltip and accessible name give the
        // count.
        tab.Content = count > 0 ? ActionLabel("\uE721", label, "TelranexBrand") : label;
        tab.ToolTip = count > 0 ? description : null;
        AutomationProperties.SetName(tab, count > 0 ? label + ", " + description : label);
    }

    private void MoveSearchMatch(int step)
    {
        if (searchNavigation.Visibility != Visibility.Visible)
            return;
        var active = summaryTab.IsChecked == true ? summaryHits : transcriptHits;
        // Adding Count keeps the left side non-negative before the modulo: with 5 matches, index 4
        // and step +1 gives (4+1+5)%5 = 0, and index 0 with step -1 gives (0-1+5)%5 = 4.
        RevealSearchMatch(active, (active.Index + step + active.Count) % active.Count);
    }

    private void RevealSearchMatch(SearchHits hits, int index)
    {
        hits.Index = index;
        // The summary has its own hits; transcript hits go to whichever transcript view is in use.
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
        // A narrow bar (measured, under 330 pixels) shows "3/7"; otherwise the full phrase shows,
        // and both tooltip and accessible name always carry the full phrase.
        searchMatchPosition.Text = SearchBar.ActualWidth is > 0 and < 330
            ? $"{hits.Index + 1}/{hits.Count}" : spoken;
        searchMatchPosition.ToolTip = spoken;
        AutomationProperties.SetName(searchMatchPosition, spoken);
    }

    private static StackPanel ActionLabel(string glyph, string text, string? iconBrush = null)
    {
        var icon = ControlIcon(glyph);
        // Without a brush resource the icon is white, for labels on accent buttons.
        if (iconBrush is null) icon.Foreground = Brushes.White;
        else icon.SetResourceReference(TextBlock.ForegroundProperty, iconBrush);
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(icon);
        panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center,
            Margin = new(6, 0, 0, 0) });
        return panel;
    }

    /// <summary>
    /// Only saved, non-draft turns of this very recording with at least one turn can be edited.
    /// </summary>
    private bool CanEditTranscript(string directory) => turnsMarkdown is not null && !turnsAreDraft
        && turns.Turns.Count > 0 && SameDirectory(directory, turns.Directory);

    private async Task ToggleEditingAsync()
    {
        // A second press stops editing, discarding changes.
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
            // The summary file on disk is what gets edited; a missing file leaves editing off.
            var written = await MeetingFiles.ReadAsync(Path.Combine(directory, "summary.md"));
            if (written is null)
                return;
            var speakerNames = await MeetingFiles.SummaryNamesAsync(selected.Item);
            // The reads took time: if an edit opened, the tab changed or the selection moved
            // meanwhile, nothing is opened.
            if (editing != Editing.Nothing || summaryTab.IsChecked != true
                || Selected is not { } current || !SameDirectory(current.Item.Directory, directory))
                return;
            // The body is a suffix of the file, so the prefix is the rest: with "header\nbody" and
            // body "body", summaryPrefix is "header\n", which SaveEditsAsync puts back.
            var preserved = MeetingFiles.SummaryBody(written, selected.Item);
            summaryPrefix = written[..^preserved.Length];
            summaryEditor.EditSummary(preserved, speakerNames);
            // The baseline is taken after loading so formatting the editor normalizes does not
            // count as an edit.
            summaryAsSaved = SummaryMarkdown.Render(summaryEditor.Document);
            editing = Editing.Summary;
            editingDirectory = directory;
            // The editor opens at the reader's scroll position.
            var position = summary.VerticalOffset;
            ShowTab();
            summaryEditor.ScrollToVerticalOffset(position);
            summaryEditor.Focus();
        }
        else if (transcriptTab.IsChecked == true && CanEditTranscript(directory))
        {
            // The turns view can decline to start editing, in which case the state stays
            // unchanged.
            turns.BeginEdit();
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
        // The editor's scroll position is carried back to the read-only summary.
        double? restore = editing == Editing.Summary ? summaryEditor.VerticalOffset : null;
        editing = Editing.Nothing;
        editingDirectory = null;
        turns.EndEdit();
        // The editor is emptied; unsaved text is discarded.
        summaryEditor.ShowText("");
        ShowTab();
        if (restore is { } position)
            summary.ScrollToVerticalOffset(position);
    }

    /// <summary>
    /// Sharing takes the summary's document, the markdown transcript's document, or the turns as
    /// heading and text pairs, depending on what is shown.
    /// </summary>
    private SharedContent ActiveContent => summaryTab.IsChecked == true
        ? new(summary.DocumentForSharing(), null)
        : turnsMarkdown is null
            ? new(transcript.DocumentForSharing(), null)
            : new(null, turns.Turns.Select(turn => (turn.Heading, turn.Text)).ToArray());

    private void ShowDraft(RecordingTranscriptDraft draft, string directory, bool arriving)
    {
        turns.Show(draft.Document, draft.Names, SpeakerNamingService.OwnName(runtime.Settings),
            directory, arriving);
        // An empty string marks the turns view as in use without any saved markdown behind it.
        turnsMarkdown = "";
        turnsAreDraft = true;
        // A draft has no playable audio here: play buttons are off and the player is emptied.
        turns.CanPlay = false;
        seekWhileTranscriptHidden = false;
        player.Load(null, TimeSpan.Zero);
    }

    private void ShowTranscriptAsText(bool keepPlayer = false)
    {
        // Goes back to the markdown view; keepPlayer leaves loaded audio in place.
        turnsMarkdown = null;
        turnsAreDraft = false;
        turns.Clear();
        seekWhileTranscriptHidden = false;
        if (!keepPlayer)
            player.Load(null, TimeSpan.Zero);
    }

    private ContextMenu BuildShareMenu()
    {
        var email = new MenuItem { Header = Localized.T("Send as email", "Invia come email"),
            Icon = Ui.MenuIcon("\uE715") };
        email.Click += (_, _) => ShareActiveTab(RecordingShare.EmailAsync);
        var txt = new MenuItem { Header = "TXT", Icon = Ui.MenuIcon("\uE8A5") };
        // The flag picks the export format: false for TXT, true for PDF.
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
        // A disabled share button means there is nothing to share on the current tab.
        if (!share.IsEnabled || Selected is not { } selected)
            return;
        var kind = summaryTab.IsChecked == true
            ? Localized.T("Summary", "Riassunto")
            : Localized.T("Transcript", "Trascrizione");
        // Sharing is blocked while the action runs; ShowTab in finally restores the button from
        // the has…ToShare flags even if the action throws.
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
        // Copy follows the share button's state, so it copies nothing when there is nothing to
        // share.
        if (!share.IsEnabled)
            return null;
        return RecordingShare.PlainText(ActiveContent);
    }

    private void CopyActiveTab()
    {
        var text = GetTextToCopy();
        if (string.IsNullOrWhiteSpace(text))
            return;
        // Another process holding the clipboard makes SetText throw, which is reported instead of
        // crashing.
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
        // One reload at a time: a call during a load only queues one more, run from finally.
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
            // Cancelled sessions are hidden, except the one the recorder is currently working on.
            var refreshed = items
                .Where(item => item.Transcript != ProcessingStep.Cancelled
                    || SameDirectory(item.Directory, activeDirectory))
                .Select(item => new Row(item, runtime.ProcessingStatusFor(item.Directory))).ToList();
            // Fast path when the same rows show the same things and no recording is waiting to
            // open, or when a title edit is open: rows are updated in place, so the list,
            // selection and any open title box survive.
            if (titleEdit is not null || (recordingToOpen is null && recordingList.Items.Count > 0
                && refreshed.Count == rows.Count
                && refreshed.Zip(rows).All(pair => pair.Item1.Shows(pair.Item2))))
            {
                foreach (var updated in refreshed)
                    if (rowEntries.TryGetValue(updated.Item.Directory, out var entry))
                        UpdateProcessingRow(entry, updated.Item, updated.Status);
                UpdateProgressClock();
                if (titleEdit is not null)
                {
                    // A title edit holds back the full rebuild; FinishTitleEdit runs it when the
                    // edit closes.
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
            // The selection request is matched by full path, the form OpenRecording stores.
            var selectionRequest = recordingToOpen;
            var selectedRow = selectionRequest is { } request
                ? rows.FirstOrDefault(row => string.Equals(
                    Path.GetFullPath(row.Item.Directory), request.Directory, StringComparison.OrdinalIgnoreCase))
                : null;
            if (selectedRow is not null)
            {
                recordingToOpen = null;
                // A request carrying a tab choice switches to that tab before the detail loads.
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
            // The queued reload runs unless a title edit holds it back.
            if (reloadRequested && titleEdit is null)
            {
                reloadRequested = false;
                await ReloadAsync();
            }
        }
    }

    private void TrackTitleReveals(IReadOnlyList<Row> refreshed)
    {
        // Without animations, or while hidden, no reveal is kept.
        if (!IsVisible || !SystemParameters.ClientAreaAnimation)
        {
            titleReveals.Clear();
            return;
        }
        // Finished reveals are dropped.
        foreach (var path in titleReveals.Keys.ToArray())
            if (!titleReveals[path].IsRunning)
                titleReveals.Remove(path);

        // Titles the list currently shows, by directory.
        var visible = recordingList.Items.OfType<ListBoxItem>().Select(entry => entry.Tag).OfType<Row>()
            .ToDictionary(row => row.Item.Directory, row => row.Item.Title, StringComparer.OrdinalIgnoreCase);
        foreach (var row in refreshed)
        {
            var item = row.Item;
            // A reveal starts only for a generated title that differs from the one shown, so a
            // brand-new row or an unchanged title does not animate.
            if (item.HasGeneratedTitle && visible.TryGetValue(item.Directory, out var shown) && shown != item.Title)
                titleReveals[item.Directory] = new(item.Title);
        }
    }

    private void RevealTitle(TextBlock label, SessionListItem item)
    {
        // The reveal applies only while it is for this exact title.
        if (item.HasGeneratedTitle && titleReveals.TryGetValue(item.Directory, out var reveal) && reveal.Title == item.Title)
            reveal.ApplyTo(label);
    }

    private void ShowDetailTitle(SessionListItem item)
    {
        // The header reveals a title only when the same recording's title changed; a new selection
        // shows its title at once.
        var sameRecording = SameDirectory(item.Directory, detailTitle?.Directory);
        if (sameRecording && detailTitle?.Title == item.Title)
            return;

        detailTitle = (item.Directory, item.Title);
        // Any running animation is removed first, or it would keep overriding the new text.
        recordingTitle.BeginAnimation(TextBlock.TextProperty, null);
        recordingTitle.Text = item.Title;
        if (sameRecording)
            RevealTitle(recordingTitle, item);
    }

    private async Task ShowRowsAsync(string? selectDirectory = null, bool debounce = false)
    {
        if (disposed) return;
        // A newer run cancels any search still going.
        searchWork?.Cancel();
        var query = search.Text.Trim();
        var summaries = searchSummaries.IsChecked;
        var transcripts = searchTranscripts.IsChecked;
        var speakers = searchSpeakers.IsChecked;
        var candidates = rows.ToList();
        var filtered = candidates;
        if (query.Length > 0)
        {
            if (summaries || transcripts || speakers)
            {
                // Disposed when this run ends; searchWork is cleared only if it still refers to
                // this run's source.
                using var work = new CancellationTokenSource();
                searchWork = work;
                try
                {
                    // Typing waits 180 ms, so a burst of keystrokes ends in one search.
                    if (debounce) await Task.Delay(180, work.Token);
                    filtered = await Task.Run(() => FindMatchesAsync(candidates, query, summaries, transcripts, speakers, work.Token), work.Token);
                    if (work.IsCancellationRequested) return;
                }
                catch (OperationCanceledException) when (work.IsCancellationRequested) { return; }
                finally { if (ReferenceEquals(searchWork, work)) searchWork = null; }
            }
            else
            {
                // With every scope off only titles are searched, on the UI thread.
                filtered = [.. candidates.Where(row => row.Item.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase))];
            }
        }
        if (disposed) return;
        // A title edit in progress holds back the rebuild, which would remove its box; the run is
        // queued instead.
        if (titleEdit is not null)
        {
            reloadRequested = true;
            return;
        }
        // A recording asked for but hidden by the search clears the search, so the requested
        // recording can be shown.
        if (selectDirectory is not null && query.Length > 0
            && !filtered.Any(row => SameDirectory(row.Item.Directory, selectDirectory)))
        {
            search.Clear();
            query = "";
            filtered = candidates;
        }
        var nextSearch = (query, summaries, transcripts);
        if (appliedSearch != nextSearch)
        {
            appliedSearch = nextSearch;
            // A new query or scope makes both tabs start from their first match.
            summaryHits.Index = transcriptHits.Index = -1;
        }
        var selected = selectDirectory ?? Selected?.Item.Directory;
        var items = new List<ListBoxItem>();
        // Rows are grouped by local calendar day, each group led by a disabled heading; the first
        // heading has no top margin.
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
            items.Add(new ListBoxItem { Content = heading, IsEnabled = false, Focusable = false, Template = headingTemplate });
            foreach (var row in day)
            {
                // A row that still shows the same thing keeps its list item; only its progress
                // line is updated, from the runtime's live status when progress is being shown.
                if (rowEntries.TryGetValue(row.Item.Directory, out var existing)
                    && existing.Tag is Row tagged
                    && tagged.Shows(row))
                {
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
        // rowEntries is rebuilt from the new items, so rows filtered out are forgotten and
        // measurements of rows no longer listed are dropped.
        rowEntries.Clear();
        foreach (var entry in items)
            if (entry.Tag is Row row) rowEntries[row.Item.Directory] = entry;
        foreach (var directory in measuredRecordings.Keys.Where(directory => !rowEntries.ContainsKey(directory)).ToArray())
            measuredRecordings.Remove(directory);
        UpdateProgressClock();
        // Setting ItemsSource and the selection would raise SelectionChanged; the flag mutes it
        // and the detail is loaded once below.
        rebuildingRows = true;
        try
        {
            recordingList.ItemsSource = items;
            // The previous or requested recording stays selected; otherwise the first recording
            // row, never a heading.
            recordingList.SelectedItem = items.FirstOrDefault(entry => entry.Tag is Row row && SameDirectory(row.Item.Directory, selected))
                ?? items.FirstOrDefault(entry => entry.Tag is Row);
        }
        finally { rebuildingRows = false; }
        // Only an explicit request scrolls the list to the selection.
        if (selectDirectory is not null && recordingList.SelectedItem is object selectedItem)
            recordingList.ScrollIntoView(selectedItem);
        // No recordings at all and nothing matching get different messages; otherwise the message
        // is hidden.
        empty.Text = rows.Count == 0
            ? Localized.T("No recordings yet. A meeting recorded by hand or by itself shows up here, and so does a file you import.", "Ancora nessuna registrazione. Qui compaiono le riunioni registrate a mano o in automatico, e i file che importi.")
            : filtered.Count == 0
                ? Localized.T("No meeting matches.", "Nessuna riunione corrisponde.")
                : "";
        empty.Visibility = empty.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        detail.Visibility = Selected is null ? Visibility.Collapsed : Visibility.Visible;
        welcome.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Notices are computed alongside the detail load and awaited after it.
        var noticing = RefreshNoticesAsync();
        await ShowSelectedAsync();
        await noticing;
    }

    private static async Task<List<Row>> FindMatchesAsync(List<Row> candidates, string query, bool summaries, bool transcripts, bool speakers, CancellationToken cancellationToken)
    {
        var matches = new List<Row>();
        // Each row is tested on the thread pool in order: title, then summary, transcript and
        // speaker names, stopping at the first hit; cancellation is checked before each row.
        foreach (var row in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var item = row.Item;
            var matched = item.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase);
            // The summary is skipped while its transcript is being replaced.
            if (!matched && summaries && !item.IsReplacingTranscript)
            {
                var path = Path.Combine(item.Directory, "summary.md");
                // Cache key of the summary's searchable text: the stamps of the summary, speaker
                // and stale-marker files, the start time and the unassigned-call flag; any change
                // makes the text read again.
                var identity = $"{MeetingFiles.FileStamp(path)}|{MeetingFiles.FileStamp(Path.Combine(item.Directory, "speakers.json"))}|{MeetingFiles.FileStamp(Path.Combine(item.Directory, "summary.stale"))}|{item.StartedAt.UtcTicks}|{item.HasUnassignedCallTurns}";
                // SearchableTextAsync takes the path, that key and a reader that produces the
                // visible text.
                var text = await MeetingFiles.SearchableTextAsync(path, identity, async () =>
                {
                    var markdown = await MeetingFiles.ReadSummaryAsync(item, cancellationToken).ConfigureAwait(false);
                    return markdown is null ? null : MarkdownPreview.VisibleText(markdown);
                }).ConfigureAwait(false);
                matched = text?.Contains(query, StringComparison.OrdinalIgnoreCase) == true;
            }
            if (!matched && transcripts)
            {
                var path = Path.Combine(item.Directory, "transcript.md");
                // A transcript.json beside the markdown means the turn headings follow the saved
                // format and can be stripped.
                var timed = File.Exists(Path.Combine(item.Directory, "transcript.json"));
                // The key for the transcript text adds the timed flag and the title.
                var text = await MeetingFiles.SearchableTextAsync(path, $"{MeetingFiles.FileStamp(path)}|{timed}|{item.Title}", async () =>
                {
                    var raw = await MeetingFiles.ReadAsync(path, cancellationToken).ConfigureAwait(false);
                    if (raw is null) return null;
                    var markdown = MeetingFiles.TranscriptBody(raw, item);
                    // Saved turn headings are removed so their times and names do not match a
                    // query, leaving only spoken text; other markdown is reduced to its visible
                    // text.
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
        // Today and yesterday get words; other days get day and month, with the year only when it
        // is not the current year.
        if (day == today) return Localized.T("Today", "Oggi");
        if (day == today.AddDays(-1)) return Localized.T("Yesterday", "Ieri");
        return day.ToString(day.Year == today.Year ? "d MMMM" : "d MMMM yyyy", Localized.Culture);
    }

    private ListBoxItem RowEntry(Row row)
    {
        // A live recording's row gets a status dot and no actions button, menu or F2 rename.
        var transcribing = row.Item.Transcript == ProcessingStep.Live;
        var name = new TextBlock
        {
            Text = row.Item.Title, FontSize = 13, FontWeight = FontWeights.Normal,
            TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = row.Item.Title
        };
        name.SetResourceReference(TextBlock.ForegroundProperty, "TelranexInk");
        RevealTitle(name, row.Item);
        // The viewport clips the title and scrolls it while the row is hovered.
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
        // Adds the progress line as the body's last child, where ProcessingIndicator looks for it.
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
            // Right-click selects the row first so the menu's actions target it.
            entry.ContextMenuOpening += (_, _) => recordingList.SelectedItem = entry;
            actions.SetResourceReference(StyleProperty, "RecordingRowMenuButton");
            actions.Click += (_, _) =>
            {
                // The actions button also selects its row, then places the menu under itself
                // through the custom placement.
                recordingList.SelectedItem = entry;
                menu.PlacementTarget = actions;
                menu.Placement = PlacementMode.Custom;
                menu.IsOpen = true;
            };
            // Closing drops the custom placement, so a later right-click opens the menu at the
            // pointer.
            menu.Closed += (_, _) =>
            {
                menu.ClearValue(ContextMenu.PlacementTargetProperty);
                menu.ClearValue(ContextMenu.PlacementProperty);
            };
            var actionsName = Localized.T("Recording actions", "Azioni della registrazione");
            AutomationProperties.SetName(actions, actionsName);
            actions.ToolTip = actionsName;
            // The actions button takes an auto column beside the title.
            nameHost.ColumnDefinitions.Add(new ColumnDefinition());
            nameHost.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(actions, 1);
            nameHost.Children.Add(actions);
            entry.PreviewKeyDown += (_, args) =>
            {
                // F2 renames the selected row when no title edit is open.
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
        // Raising the counter first makes every load still running for an earlier selection drop
        // its result.
        transcriptShown++;
        pendingSavedTranscript = null;
        draftRevealPending = false;
        hasSummaryToShare = hasTranscriptToShare = false;
        share.IsEnabled = false;
        // Only a different recording resets the panes, player, timeline and editing; refreshing
        // the same one keeps what is on screen until the new content arrives.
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
        // A title edit on another row is committed when the selection moves away from it.
        if (titleEdit is TitleEdit editing && directory != editing.Row.Item.Directory)
            FinishTitleEdit(editing, true);
        detail.Visibility = Selected is null ? Visibility.Collapsed : Visibility.Visible;
        if (Selected is not { } row) return;
        var item = row.Item;
        var transcribing = item.Transcript == ProcessingStep.Live;
        ShowDetailTitle(item);
        recordingTime.ToolTip = recordingTime.Text = row.TimeAndLength;
        ShowDetailStatus(item, row.Status);
        // A live recording has no summary or speakers yet; its transcript is the draft.
        if (transcribing)
        {
            summary.ShowText(Localized.T("The summary can be generated after the recording ends.", "Il riassunto sarà generato al termine della registrazione"));
            ShowSpeakerNote(Localized.T("Speaker labels appear in the transcript as each block finishes.", "Le etichette dei partecipanti compaiono nella trascrizione al termine di ogni blocco."));
            // The waiting text shows unless this recording's draft is already in the turns view.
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
        // No dot while something is at work, or while the summary is being prepared or written;
        // the progress line covers those states.
        var busy = status?.IsBusy == true
            || MeetingStatus.Need(item) is MeetingNeed.Recording or MeetingNeed.Working or MeetingNeed.Names;
        var shape = busy || MeetingNotices.IsPreparingSummary(item, runtime)
            || (MeetingStatus.Need(item) == MeetingNeed.Summary && item.Summary == ProcessingStep.Running)
            ? null as FrameworkElement
            : Ui.Dot(MeetingStatus.Text(item), MeetingStatus.Color(item));
        if (shape is not null) shape.Margin = new Thickness(0, 3, 0, 0);
        // A failed recording's dot gets the failure as its tooltip and, when a recovery action
        // exists, a retry button beside it.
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
                    // The button disables itself so one click starts one retry.
                    again.IsEnabled = false;
                    retry();
                };
                shape = new StackPanel { Orientation = Orientation.Horizontal, Children = { shape, again } };
            }
        }
        // RefreshUndo follows because a status change can lock or unlock undo.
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
        // The dismissal is written to disk; on failure the notice stays and an error is shown.
        try { await MeetingNotices.WriteDismissalAsync(path, revision); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Ui.ShowError(Window.GetWindow(this), Localized.T("Couldn’t dismiss the notice", "Impossibile chiudere l’avviso"), error.Message);
            return;
        }
        await RefreshNoticesAsync();
    }

    private void UpdateProgressClock()
        => sidebarProgressClock.IsEnabled = IsVisible && measuredRecordings.Count > 0;

    private void RefreshTranscriptionProgress()
    {
        // Works on a copy, since entries may be removed during the loop; entries without a list
        // row are left for ShowRowsAsync to prune.
        foreach (var (directory, startedAt) in measuredRecordings.ToArray())
        {
            if (!rowEntries.TryGetValue(directory, out var entry)
                || ProcessingIndicator(entry) is not { } indicator)
                continue;
            if (startedAt is { } started)
            {
                // An ended measurement shows "complete" for two seconds, then the line is cleared
                // and the entry dropped.
                if (Stopwatch.GetElapsedTime(started) >= TimeSpan.FromSeconds(2))
                {
                    measuredRecordings.Remove(directory);
                    indicator.Show("");
                }
                continue;
            }
            var status = runtime.ProcessingStatusFor(directory);
            // Live progress is read only in the transcribing and speakers stages.
            if (status is { IsBusy: true, Stage: "transcribing" or "speakers" })
                ShowMeasuredProgress(indicator, status);
        }
        // The clock stops once nothing is measured.
        UpdateProgressClock();
    }

    private static RecordingProcessingRow? ProcessingIndicator(ListBoxItem entry)
    {
        var children = ((StackPanel)entry.Content).Children;
        // The progress line is always added last to the row body, see UpdateProcessingRow.
        return children[^1] as RecordingProcessingRow;
    }

    /// <summary>
    /// Brings a row's processing line up to date. A transcription whose progress is measured is
    /// followed by the clock, and shows as complete for a moment once it ends.
    /// </summary>
    private void UpdateProcessingRow(ListBoxItem entry, SessionListItem item, ProcessingStatus? status)
    {
        // A row built without a progress line gets one appended.
        if (ProcessingIndicator(entry) is not { } indicator)
            ((StackPanel)entry.Content).Children.Add(indicator = new RecordingProcessingRow());
        // Three cases: progress measured now (entry set to null), measurement just ended
        // (timestamp taken once and "Transcribed" shown complete until the tick clears it), or
        // nothing measured (busy message or blank, marked queued in the queued stage).
        if (MeetingNotices.ShowsTranscriptionProgress(item, status))
        {
            measuredRecordings[item.Directory] = null;
            ShowMeasuredProgress(indicator, status!);
        }
        else if (measuredRecordings.TryGetValue(item.Directory, out var ended))
        {
            if (ended is null)
            {
                measuredRecordings[item.Directory] = Stopwatch.GetTimestamp();
                indicator.Show(item.Transcript == ProcessingStep.Done ? Localized.T("Transcribed", "Trascritta") : "", complete: true);
            }
        }
        else
            indicator.Show(status is { IsBusy: true } ? status.Message : "", queued: status?.Stage == "queued");
        UpdateProgressClock();
    }

    private static void ShowMeasuredProgress(RecordingProcessingRow row, ProcessingStatus status) =>
        row.Show(MeetingNotices.TranscriptionProgressMessage(status), progress: status.TranscriptionProgress,
            remaining: MeetingNotices.RemainingTime(status));

    private static string WaitingForDraft => Localized.T("The transcript appears here as the meeting goes on.",
        "La trascrizione compare qui man mano che la riunione procede.");

    private static string WaitingForSpeakers => Localized.T("The speakers appear here once the meeting is transcribed.",
        "I partecipanti compaiono qui quando la riunione è trascritta.");

    /// <summary>Puts a note in place of the speaker cards; null leaves the pane empty.</summary>
    private void ShowSpeakerNote(string? text)
    {
        // Stops any excerpt playing from the cards about to be removed, and clears speakersShown
        // so the next load rebuilds the cards.
        player.StopExcerpt();
        speakers.Children.Clear();
        speakersShown = null;
        if (text is not null)
            speakers.Children.Add(Ui.Detail(text));
    }

    /// <summary>
    /// Loads a finished meeting into the detail: its summary, its transcript and speakers, its
    /// audio, and the timeline and bookmarks the player shows.
    /// </summary>
    private async Task ShowTranscriptAsync(SessionListItem item)
    {
        // The counter at the start; each await is followed by a check that the selection has not
        // moved since.
        var version = transcriptShown;
        var directory = item.Directory;
        // While the transcript is being written, the speaker cards shown stay as they are.
        var awaitingTranscript = item.Transcript is ProcessingStep.Running or ProcessingStep.Replacing;
        // Audio is loaded at once so the player is ready while the text is still being read.
        player.Load(MeetingFiles.AudioOf(directory), TimeSpan.FromSeconds(item.DurationSeconds));
        var summaryText = await MeetingFiles.ReadSummaryAsync(item);
        var raw = await MeetingFiles.ReadAsync(Path.Combine(directory, "transcript.md"));
        if (version != transcriptShown)
            return;
        var markdown = raw is null ? null : MeetingFiles.TranscriptBody(raw, item);
        if (summaryText is not null)
            summary.ShowMarkdown(summaryText);
        else
            summary.ShowText(item.Summary == ProcessingStep.Running
                ? Localized.T("The summary is being written…", "Il riassunto è in preparazione…")
                : Localized.T("This meeting has no summary yet.", "Questa riunione non ha ancora un riassunto."));
        // The speaker cards are built and the transcript to show is returned; a changed selection
        // stops here.
        if (await ShowSpeakersAsync(directory, item.Title, markdown ?? "", version, awaitingTranscript, player.HasAudio) is not { } saved
            || version != transcriptShown)
            return;
        hasSummaryToShare = !string.IsNullOrWhiteSpace(summaryText);
        // A parsed document or any non-blank markdown counts as a transcript.
        hasTranscriptToShare = saved.Document is not null || !string.IsNullOrWhiteSpace(markdown);
        if (!hasTranscriptToShare)
        {
            ShowTranscriptAsText(true);
            transcript.ShowText(awaitingTranscript
                ? Localized.T("The transcript is being written…", "La trascrizione è in preparazione…")
                : Localized.T("This meeting has no transcript yet.", "Questa riunione non ha ancora una trascrizione."));
        }
        else
            pendingSavedTranscript = saved;
        turns.CanPlay = player.HasAudio;
        // The timeline links the parsed document, speaker names, own name, markdown and summary;
        // without a transcript there is none.
        timeline = hasTranscriptToShare
            ? TimelineContext.Create(saved.Document, saved.Names, SpeakerNamingService.OwnName(runtime.Settings) ?? "", saved.Markdown, summaryText)
            : null;
        bookmarks = ReadBookmarks(directory);
        UpdatePlayerTimeline();
        ShowTab();
    }

    /// <summary>Shows the draft transcript of the meeting being recorded, once it has words.</summary>
    private async Task RefreshDraftAsync(bool reveal = false)
    {
        // Only a live recording has a draft.
        if (Selected is not { Item.Transcript: ProcessingStep.Live } row)
            return;
        var version = transcriptShown;
        // Raised while the read runs: leaving the transcript, the meeting or the view meanwhile
        // lowers it, and the new turns then appear without easing in.
        draftRevealPending |= reveal && transcriptTab.IsChecked == true;
        var draft = await runtime.ReadDraftAsync(row.Item.Directory);
        var arriving = draftRevealPending;
        draftRevealPending = false;
        // Nothing is shown for an old selection, a disposed view or a draft without segments.
        if (version != transcriptShown || disposed || draft is not { Document.Segments.Count: > 0 })
            return;
        ShowDraft(draft, row.Item.Directory, arriving);
        hasTranscriptToShare = true;
        ShowTab();
    }

    /// <summary>The undo button shows on the speakers tab, and works while the last change can be undone.</summary>
    private void RefreshUndo()
    {
        // Undo is visible only on the speakers tab.
        undoSpeakers.Visibility = speakersTab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // Enabled only when no speaker save is pending, the recording is not busy and the runtime
        // holds an undo for it.
        undoSpeakers.IsEnabled = speakerChange.IsCompleted && Selected?.Item.Directory is { } directory
            && runtime.ProcessingStatusFor(directory)?.IsBusy != true && runtime.CanUndoSpeakerChange(directory);
    }

    private async Task UndoSpeakerChangeAsync()
    {
        if (Selected?.Item.Directory is not { } directory)
            return;
        // Disabled at once so a double click undoes once.
        undoSpeakers.IsEnabled = false;
        // A change still being written is undone once it is in.
        await speakerChange;
        try { await runtime.UndoSpeakerChangeAsync(directory); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Ui.ShowError(Window.GetWindow(this), Localized.T("Couldn’t undo the change", "Impossibile annullare la modifica"), error.Message);
        }
        // The detail is reloaded even after a failed undo, so it shows the files as they are.
        await ShowSelectedAsync();
        RefreshUndo();
    }

    /// <summary>Saves the summary or the transcript being edited, and shows it as saved.</summary>
    private async Task SaveEditsAsync()
    {
        // Nothing happens while a save runs or once the selection no longer matches the recording
        // being edited.
        if (saving || editingDirectory is not { } directory || Selected is not { } selected || !SameDirectory(directory, selected.Item.Directory))
            return;
        saving = true;
        // ShowTab now disables save and the edit button and makes the editor read-only.
        ShowTab();
        try
        {
            // The summary is saved as the kept prefix plus the rendered body; the transcript sends
            // only turns whose text changed, keyed by their source, with trimmed text.
            if (editing == Editing.Summary)
                await runtime.SaveSummaryAsync(directory, summaryPrefix + SummaryMarkdown.Render(summaryEditor.Document));
            else
                await runtime.SaveTranscriptEditsAsync(directory, turns.Turns.Where(turn => turn.Text != turn.SavedText)
                    .ToDictionary(turn => turn.Source, turn => turn.Text.Trim()), selected.Item.Title);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // The edits stay open, so nothing typed is lost.
            Ui.ShowError(Window.GetWindow(this), Localized.T("Couldn’t save the changes", "Impossibile salvare le modifiche"), error.Message);
            // The finally block still runs, so the buttons return and the edit stays open.
            return;
        }
        finally
        {
            saving = false;
            ShowTab();
        }
        // Success closes editing and reloads the recording so it shows as saved.
        StopEditing();
        await ShowSelectedAsync();
    }

    /// <summary>The row's menu; RowMenu makes its items when it first opens.</summary>
    private ContextMenu BuildTitleMenu(Row row, Grid host, TextBlock label)
    {
        // The placeholder lets the menu open; RowMenu replaces it.
        var menu = new ContextMenu { Items = { new MenuItem() } };
        // RowMenu builds the real items the first time the menu opens and re-enables them each
        // time.
        menu.Opened += new RowMenu { view = this, row = row, host = host, label = label, menu = menu }.OnOpened;
        // Opened from the actions button, the menu hangs below it, aligned to its right edge.
        menu.CustomPopupPlacementCallback = (popup, target, _) =>
            [new CustomPopupPlacement(new Point(target.Width - popup.Width, target.Height), PopupPrimaryAxis.Horizontal)];
        return menu;
    }

    /// <summary>Opens the row's title for editing in place: Enter or leaving the box renames the meeting, Escape keeps its title.</summary>
    private void EditTitle(Row row, Grid host, TextBlock label)
    {
        // One title edit at a time, and none for a recording going to the Recycle Bin.
        if (titleEdit is not null || recycling.Contains(row.Item.Directory))
            return;
        var input = new TextBox { Text = row.Item.Title, FontSize = label.FontSize, MinHeight = 0, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(input, Localized.T("Meeting title", "Titolo della riunione"));
        // Stored in titleEdit before any handler can fire; FinishTitleEdit compares against this
        // instance.
        var edit = titleEdit = new TitleEdit(row, host, label, input);
        input.KeyDown += (_, args) =>
        {
            if (args.Key is not (Key.Enter or Key.Escape))
                return;
            args.Handled = true;
            FinishTitleEdit(edit, args.Key == Key.Enter);
        };
        // Losing focus commits, the same as Enter.
        input.LostKeyboardFocus += (_, _) => FinishTitleEdit(edit, true);
        input.Loaded += (_, _) => { input.Focus(); input.SelectAll(); };
        // Hidden keeps the label's space, so the row does not change height while the box overlays
        // it.
        label.Visibility = Visibility.Hidden;
        host.Children.Add(input);
    }

    /// <summary>Closes the title box, renaming the meeting when asked to and the title changed.</summary>
    private async void FinishTitleEdit(TitleEdit edit, bool rename)
    {
        // Set first: taking the box away moves the focus, which would finish the edit again.
        if (titleEdit != edit)
            return;
        titleEdit = null;
        var title = edit.Input.Text.Trim();
        edit.Host.Children.Remove(edit.Input);
        edit.Label.Visibility = Visibility.Visible;
        // Renames only on commit and for a non-empty title that differs from the current one; the
        // label updates at once and reverts on failure.
        if (rename && title.Length > 0 && title != edit.Row.Item.Title)
        {
            edit.Label.Text = title;
            try { await runtime.RenameAsync(edit.Row.Item.Directory, title); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                edit.Label.Text = edit.Row.Item.Title;
                Ui.ShowError(Window.GetWindow(this), Localized.T("Couldn’t rename the meeting", "Impossibile rinominare la riunione"), error.Message);
            }
        }
        // The rebuild the edit held back runs now.
        if (reloadRequested)
        {
            reloadRequested = false;
            await ReloadAsync();
        }
    }

    private void RegenerateSummary(string directory) => runtime.RegenerateSummary(directory);

    private async Task RetranscribeAsync(Row row)
    {
        // A speaker change still being written goes in before the transcript is replaced.
        await speakerChange;
        runtime.Retranscribe(row.Item.Directory);
    }

    /// <summary>Moves the meeting's folder to the Recycle Bin.</summary>
    private async Task DeleteAsync(Row row)
    {
        var directory = row.Item.Directory;
        // Add returns false while the same folder is already being moved.
        if (!recycling.Add(directory))
            return;
        // The player lets go of the meeting's audio, which would keep its folder from moving.
        if (SameDirectory(directory, selectedRecordingDirectory))
            player.Release();
        try { await runtime.MoveToRecycleBinAsync(directory); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            Ui.ShowError(Window.GetWindow(this), Localized.T("Couldn’t move the recording to the Recycle Bin", "Impossibile spostare la registrazione nel Cestino"), error.Message);
        }
        finally { recycling.Remove(directory); }
    }

    /// <summary>
    /// Shows a card for each voice heard in the meeting's saved transcript: its name box,
    /// its first and longest lines and a short excerpt to listen to. Returns the transcript
    /// to show, with who "me" is when that is known.
    /// </summary>
    private async Task<SavedTranscript?> ShowSpeakersAsync(string directory, string meetingTitle, string markdown, int version,
                                                           bool awaitingTranscript, bool hasAudio)
    {
        // The saved transcript.json carries the speakers; without it there are no cards.
        string? saved = await MeetingFiles.ReadAsync(Path.Combine(directory, "transcript.json"));
        if (version != transcriptShown)
            return new SavedTranscript(markdown, null); // showing something else by now
        if (saved is null)
        {
            // While the transcript is being written, the speaker pane is left as it is.
            if (!awaitingTranscript)
                ShowSpeakerNote(WaitingForSpeakers);
            return new SavedTranscript(markdown, null);
        }

        string? ownName = SpeakerNamingService.OwnName(runtime.Settings);
        SpeakerPane pane = new() { saved = saved, directory = directory, markdown = markdown, ownName = ownName ?? SpeakerLabels.Display("me"), view = this, meetingTitle = meetingTitle };
        (TranscriptDocument, SpeakerFile.Contents, string)? read = await Task.Run(pane.ParseAsync);
        if (version != transcriptShown)
            return new SavedTranscript(markdown, null);
        if (read is not { } resolved)
        {
            if (!awaitingTranscript)
                ShowSpeakerNote(null);
            return new SavedTranscript(markdown, null);
        }

        (TranscriptDocument document, SpeakerFile.Contents file, string shownMarkdown) = resolved;
        // The own speaker comes from the file's name for "me", else from the settings; it is
        // dropped when no segment is labelled "me" or any label is already a proper name.
        string? ownSpeaker = file.Names.GetValueOrDefault("me") ?? ownName;
        HashSet<string> speakerLabels = document.Segments.Select(segment => segment.Speaker).OfType<string>().ToHashSet();
        if (!speakerLabels.Contains("me") || speakerLabels.Any(SpeakerLabels.IsProperName))
            ownSpeaker = null;
        (pane.file, pane.ownSpeaker) = (file, ownSpeaker!);
        SavedTranscript transcriptToShow = new(shownMarkdown, ownSpeaker, document, file.Names);
        if (awaitingTranscript)
            return transcriptToShow;

        bool busy = runtime.ProcessingStatusFor(directory)?.IsBusy is true;
        // The signature gathers everything the cards depend on; when it is unchanged the cards
        // stay, with any name being typed.
        string signature = string.Join('\n', directory, busy, hasAudio, ownName, Localized.Current, meetingTitle,
                                       string.Join('|', file.Names.Select(pane.Describe)), saved);
        if (signature == speakersShown && speakers.Children.Count > 0)
            return transcriptToShow;

        player.StopExcerpt();
        speakers.Children.Clear();
        speakersShown = signature;
        // Decides whether "them" is treated as an unassigned voice.
        pane.unassignedCall = SpeakerLabels.HasUnassignedCallTurns(speakerLabels, file.Names.ContainsKey("them"));
        // Filler lines are left out of the quotes. A voice whose every line is filler falls back
        // to all its lines, so lines is never empty and lines[0] below holds.
        ILookup<string, TranscriptSegment> withoutFillers = TranscriptFillers.Without(document.Segments).Where(segment => segment.Speaker is not null).ToLookup(segment => segment.Speaker!);
        var groups = document.Segments.Where(segment => segment.Speaker is not null).GroupBy(segment => segment.Speaker!).ToArray();
        // false sorts before true, so the "me" group comes first and the rest keep their order.
        foreach (var group in groups.OrderBy(group => group.Key != "me")) // you first
        {
            string label = group.Key;
            // Quotes use the voice's lines without fillers when it has any; otherwise all its
            // lines, so lines is never empty.
            TranscriptSegment[] lines = withoutFillers.Contains(label) ? withoutFillers[label].ToArray() : group.ToArray();
            string? name = file.Names.GetValueOrDefault(label);
            bool isMe = label == "me";
            bool isThem = pane.IsUnassigned(label);

            // Tells how the name was assigned; an unknown source adds nothing.
            string source = file.Sources.GetValueOrDefault(label) switch
            {
                "manual" => Localized.T(" · by hand", " · a mano"),
                "model" => Localized.T(" · by the model", " · dal modello"),
                "introduction" => Localized.T(" · self-introduction", " · autopresentazione"),
                "account" => Localized.T(" · your account", " · il tuo account"),
                _ => ""
            };
            TextBlock heading = new()
            {
                Text = pane.HeadingOf(label) + Localized.T($" · {lines.Length} turns", $" · {lines.Length} interventi") + source,
                FontSize = 12
            };
            heading.SetResourceReference(TextBlock.ForegroundProperty, "TelranexMuted");

            (Grid nameRow, TextBox box) = Ui.Field(isMe ? ownName : isThem ? Localized.T("Who was it?", "Chi era?") : Localized.T("Write a name", "Scrivi un nome"), 210, false);
            box.Text = name ?? "";
            // While the recording is busy, names are read-only and the choice button is disabled.
            box.IsReadOnly = busy;
            box.Width = double.NaN;
            nameRow.ColumnDefinitions.Add(new ColumnDefinition());
            nameRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            SpeakerEditor editor = new() { label = label, stored = box.Text, box = box, pane = pane };
            // Merge targets are the other voices, leaving out this one and unassigned ones.
            string[] otherLabels = editor.others = groups.Select(other => other.Key).Where(editor.IsOtherTarget).ToArray();
            Button choose = SpeakerChoices(nameRow, busy);
            Grid.SetColumn(choose, 1);
            nameRow.Children.Add(choose);
            nameRow.Margin = new Thickness(0, 6, 0, 0);

            StackPanel header = new();
            header.Children.Add(heading);
            header.Children.Add(nameRow);

            TranscriptSegment firstLine = lines[0];
            TranscriptSegment longest = lines.OrderByDescending(segment => segment.Text.Length).First();
            string spoken = firstLine.Text.Trim();
            string longestText = longest.Text.Trim();
            // The longest line shows as a second quote only when it differs from the first, and it
            // is then the one the listen button plays.
            bool split = longestText != spoken;
            StackPanel quotes = new() { Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            quotes.Children.Add(ListenToVoice(split ? longest : firstLine, hasAudio));
            quotes.Children.Add(Quote(Localized.T("First · ", "Primo intervento · "), spoken));
            if (split)
                quotes.Children.Add(Quote(Localized.T("Longest · ", "Il più lungo · "), longestText));
            Grid.SetColumn(quotes, 1);

            Grid row = new();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.Children.Add(header);
            row.Children.Add(quotes);
            Border card = new()
            {
                Child = row, Padding = new Thickness(16, 12, 16, 12), CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 10)
            };
            card.SetResourceReference(Border.BackgroundProperty, "TelranexCard");
            card.SetResourceReference(Border.BorderBrushProperty, "TelranexStroke");
            speakers.Children.Add(card);

            // Escape restores this value.
            string stored = box.Text;
            box.LostKeyboardFocus += editor.OnLostFocus;
            box.KeyDown += async (_, args) =>
            {
                // Enter clears focus, which raises LostKeyboardFocus and commits; Escape restores
                // the text first so the commit finds nothing changed.
                if (args.Key == Key.Enter) { Keyboard.ClearFocus(); args.Handled = true; }
                else if (args.Key == Key.Escape) { box.Text = stored; Keyboard.ClearFocus(); args.Handled = true; }
            };

            // The other choices: this voice is somebody else the meeting heard.
            ContextMenu menu = choose.ContextMenu!;
            if (otherLabels.Length > 0)
            {
                menu.Items.Add(new MenuItem { Header = isThem ? Localized.T("These lines are of…", "Queste frasi sono di…") : Localized.T("This is actually…", "In realtà è…"), IsEnabled = false });
                foreach (string other in otherLabels)
                {
                    // A single underscore would be taken as an access key marker in a menu header,
                    // so underscores are doubled.
                    var item = new MenuItem { Header = pane.NameOf(other).Replace("_", "__"), Icon = Ui.MenuIcon("\uE77B"), Tag = other };
                    item.Click += new MoveTarget { other = other, editor = editor }.OnClick;
                    menu.Items.Add(item);
                }
            }

            // Unassigned voices have no removal entry.
            if (!isThem)
            {
                if (menu.Items.Count > 0)
                    menu.Items.Add(new Separator());
                MenuItem forget = new()
                {
                    Header = Localized.T("Remove speaker", "Elimina partecipante"), Icon = Ui.MenuIcon("\uE74D"), Tag = "unknown",
                    ToolTip = Localized.T("The lines stay in the transcript, as an unknown speaker's.", "Le frasi restano nella trascrizione, attribuite a uno sconosciuto.")
                };
                forget.SetResourceReference(FrameworkElement.StyleProperty, "DestructiveMenuItem");
                forget.Click += editor.OnUnassign;
                menu.Items.Add(forget);
            }
            // With no entries the choice button is hidden.
            choose.Visibility = menu.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        return transcriptToShow;
    }

    private static Button SpeakerChoices(Grid field, bool busy)
    {
        string tooltip = Localized.T("Choose who this is", "Scegli chi è");
        // The menu opens under the whole name field, not just the button.
        ContextMenu menu = new() { Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, PlacementTarget = field, MinWidth = 210 };
        Button choose = Ui.Styled("", "RecorderToggleButton",
                                  () => menu.IsOpen = true);
        choose.Content = Ui.Brush(ControlIcon("\uE70D"), TextBlock.ForegroundProperty, "TelranexMuted");
        choose.Width = 30;
        choose.Height = choose.MinHeight = 26;
        choose.MinWidth = 0;
        choose.Padding = new Thickness(0);
        choose.Margin = new Thickness(4, 0, 0, 0);
        choose.HorizontalAlignment = HorizontalAlignment.Right;
        choose.VerticalAlignment = VerticalAlignment.Center;
        choose.Background = System.Windows.Media.Brushes.Transparent;
        choose.IsEnabled = !busy;
        choose.ToolTip = tooltip;
        AutomationProperties.SetName(choose, tooltip);
        choose.ContextMenu = menu;
        return choose;
    }

    private Button ListenToVoice(TranscriptSegment excerpt, bool hasAudio)
    {
        // The end bound keeps TimeSpan.FromMilliseconds within range, and EndMs > StartMs leaves
        // something to hear.
        bool validRange = excerpt.StartMs >= 0
                       && excerpt.EndMs > excerpt.StartMs
                       && excerpt.EndMs <= (long)TimeSpan.MaxValue.TotalMilliseconds;
        Button button = new()
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = 0,
            MinHeight = 32,
            Padding = new Thickness(10, 0, 12, 0),
            Margin = new Thickness(0, 0, 0, 5),
            IsEnabled = hasAudio && validRange
        };
        button.SetResourceReference(FrameworkElement.StyleProperty, "QuietButton");
        button.SetResourceReference(Control.ForegroundProperty, "TelranexBrand");
        ToolTipService.SetShowOnDisabled(button, true);
        ExcerptPlayback playback = new() { button = button, view = this, excerpt = excerpt, hasAudio = hasAudio, validRange = validRange };
        playback.SetListening(false);
        button.Click += playback.OnClick;
        return button;
    }

    private static TextBlock Quote(string lead, string text)
    {
        TextBlock quote = new() { FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
        Run leadRun = new(lead); leadRun.SetResourceReference(TextElement.ForegroundProperty, "TelranexFaint");
        // Quote body in typographic quotes, with the lead text in a fainter brush.
        Run body = new($"“{text}”"); body.SetResourceReference(TextElement.ForegroundProperty, "TelranexInk");
        quote.Inlines.Add(leadRun);
        quote.Inlines.Add(body);
        return quote;
    }

    /// <summary>
    /// Matches a saved turn heading at the start of a line: bold bracketed m:ss or h:mm:ss, an
    /// optional " name:" part, then "** ", so "**[12:05] Speaker A:** hello" leaves "hello".
    /// </summary>
    private static readonly Regex SavedTurnHeading = new(@"^\*\*\[[0-9]+:[0-9]{2}(?::[0-9]{2})?\](?: [^\r\n]*?:)?\*\* ", RegexOptions.Multiline);

    private void OnProgressClockTick(object? sender, EventArgs e) => RefreshTranscriptionProgress();

    private void OnReloadSoonTick(object? sender, EventArgs e)
    {
        // One-shot timer: stopped before reloading; while hidden only the notices refresh.
        reloadSoon.Stop();
        if (IsVisible) ReloadAsync(); else _ = RefreshNoticesAsync();
    }

    /// <summary>Jumps the player to this moment.</summary>
    private void OnTranscriptBookmarkRequested(TranscriptBookmark bookmark)
    {
        // The bookmark is passed on so its row is highlighted as well as the moment reached.
        SeekTranscript(TimeSpan.FromMilliseconds(bookmark.PositionMs), bookmark);
    }

    private void OnTimelineSearchHitRequested(TimelineSearchHit hit)
    {
        // The match index lets the transcript reveal that match, not just its time.
        SeekTranscript(TimeSpan.FromMilliseconds(hit.Time), matchIndex: hit.MatchIndex);
    }

    private void OnTimelineTimeRequested(long time)
    {
        SeekTranscript(TimeSpan.FromMilliseconds(time));
    }

    private void OnTimelineMomentRequested(TimeSpan moment)
    {
        SeekTranscript(moment);
    }

    /// <summary>TextChanged handler: while the summary is being edited, the tab is shown again (see ShowTab).</summary>
    private void OnEditorTextChanged(object? sender, TextChangedEventArgs args)
    {
        // A summary keystroke can make edits appear or vanish, which ShowTab turns into the save
        // button and locks.
        if (editing == Editing.Summary)
            ShowTab();
    }

    /// <summary>
    /// The player moved: the turns follow it. A seek that didn't come from the transcript also
    /// notes whether the transcript was hidden (<see cref="seekWhileTranscriptHidden"/>) and,
    /// when the transcript is shown, queues the moment to be revealed there.
    /// </summary>
    private void OnPositionChanged(TimeSpan moment, bool seek)
    {
        if (seek && !navigatingTranscript)
        {
            // Remembered so FollowPlayheadWhenShown catches up when a view appears.
            seekWhileTranscriptHidden = !turns.IsVisible && !transcript.IsVisible;
            if (transcript.IsVisible)
                transcript.QueueTimestampReveal(moment);
        }

        // The turns scroll along only while playing and jump only on a seek, in both cases not
        // during SeekTranscript's own navigation.
        turns.ShowPosition(moment, !navigatingTranscript && player.IsPlaying, !navigatingTranscript && seek);
    }

    private sealed partial record SavedTranscript(string Markdown, string? OwnSpeaker, TranscriptDocument? Document = null,
                                                  IReadOnlyDictionary<string, string>? Names = null);

    /// <summary>How many matches the transcript search found, and which one is current (-1 for none).</summary>
    private sealed class SearchHits {
        /// <summary>
        /// Set by UpdateSearchHits, which also resets Index to -1 when the count changes.
        /// </summary>
        public int Count { get; set; }
        public int Index { get; set; } = -1;
    }

    /// <summary>A title being edited in place on its row.</summary>
    private sealed record TitleEdit(Row Row, Grid Host, TextBlock Label, TextBox Input);

    /// <summary>Pasting into the transcript keeps plain text only.</summary>
    private static class PasteFilter {
        internal static void PlainTextOnly(object sender, DataObjectPastingEventArgs args) {
            // Unicode text forces the paste to plain text; a paste without it is cancelled.
            if (args.DataObject.GetDataPresent(DataFormats.UnicodeText)) {
                args.FormatToApply = DataFormats.UnicodeText;
                return;
            }
            args.CancelCommand();
        }
    }

    /// <summary>A row's context menu, built the first time it opens and re-enabled for the row's current state each time.</summary>
    private sealed class RowMenu {
        public MenuItem? rename;
        public MenuItem? retranscribe;
        public MenuItem? regenerate;
        public MenuItem? move;
        public RecordingsView view = null!;
        public Row row = null!;
        public Grid host = null!;
        public TextBlock label = null!;
        public ContextMenu menu = null!;

        internal void OnOpened(object sender, RoutedEventArgs args) {
            // The first opening replaces the placeholder item with the real entries and wires
            // their clicks.
            if (rename == null || retranscribe == null || regenerate == null || move == null) {
                rename = new MenuItem {
                    Header = Localized.T("Rename", "Rinomina"),
                    Icon = Ui.MenuIcon("\uE70F"),
                };
                retranscribe = new MenuItem {
                    Header = Localized.T("Transcribe again", "Ritrascrivi"),
                    Icon = Ui.LineIcon("M3,10 V14 M7.5,6 V18 M12,2 V22 M16.5,5 V19 M21,9 V15", null, 17),
                };
                ToolTipService.SetShowOnDisabled(retranscribe, true);
                regenerate = new MenuItem {
                    Header = MeetingNotices.RegenerateSummaryLabel,
                    Icon = Ui.LineIcon("M10,21 H5 Q3,21 3,19 V4 Q3,2 5,2 H13 L18,7 V10 M12,2 V8 H18 M21,16 A5,5 0 0 0 12,15 M21,12.5 V16 H17.5 M12,18 A5,5 0 0 0 21,19 M12,21.5 V18 H15.5", null, 17),
                };
                ToolTipService.SetShowOnDisabled(regenerate, true);
                move = new MenuItem {
                    Header = Localized.T("Move to the Recycle Bin", "Sposta nel Cestino"),
                    Icon = Ui.MenuIcon("\uE74D"),
                };
                move.SetResourceReference(FrameworkElement.StyleProperty, "DestructiveMenuItem");
                rename.Click += OnRename;
                retranscribe.Click += OnRetranscribe;
                regenerate.Click += OnRegenerate;
                move.Click += OnMove;
                menu.Items.Clear();
                menu.Items.Add(rename);
                menu.Items.Add(retranscribe);
                menu.Items.Add(regenerate);
                menu.Items.Add(new Separator());
                menu.Items.Add(move);
            }
            // Rename and move are off while the folder is going to the Recycle Bin.
            rename.IsEnabled = !view.recycling.Contains(row.Item.Directory);
            move.IsEnabled = rename.IsEnabled;
            // The runtime's live status wins over the status stored in the row.
            ProcessingStatus? status = view.runtime.ProcessingStatusFor(row.Item.Directory) ?? row.Status;
            bool idle = status == null || !status.IsBusy;
            string modelsMissing = Localized.T("The AI models need to be downloaded first.", "Prima vanno scaricati i modelli AI.");
            // Retranscription needs audio and an idle recording; with the model missing it stays
            // enabled and the click asks for models.
            retranscribe.IsEnabled = move.IsEnabled && row.Item.HasAudio && idle;
            retranscribe.ToolTip = view.runtime.IsLocalModelReady(ModelCatalog.Parakeet) ? null : modelsMissing;
            regenerate.IsEnabled = move.IsEnabled && idle && MeetingNotices.CanRegenerateSummary(row.Item, view.runtime);
            // The regenerate tooltip names the missing setting or model, and is empty when both
            // are ready.
            regenerate.ToolTip = !view.runtime.Settings.Summary.Enabled
                ? Localized.T("Enable summaries in Settings first.", "Attiva prima i riassunti nelle impostazioni.")
                : view.runtime.SummaryModelReady ? null : modelsMissing;
        }

        internal void OnRename(object sender, RoutedEventArgs args) {
            view.EditTitle(row, host, label);
        }

        internal async void OnRetranscribe(object sender, RoutedEventArgs args) {
            // Without the transcription model, the view raises ModelsRequested instead.
            if (!view.runtime.IsLocalModelReady(ModelCatalog.Parakeet)) {
                view.ModelsRequested?.Invoke(view, EventArgs.Empty);
                return;
            }
            await view.RetranscribeAsync(row);
        }

        internal void OnRegenerate(object sender, RoutedEventArgs args) {
            if (!view.runtime.SummaryModelReady) {
                view.ModelsRequested?.Invoke(view, EventArgs.Empty);
                return;
            }
            view.RegenerateSummary(row.Item.Directory);
        }

        internal async void OnMove(object sender, RoutedEventArgs args) {
            await view.DeleteAsync(row);
        }
    }

    /// <summary>The state the speaker column of an open transcript works on: its saved document, its speaker file and how labels read.</summary>
    private sealed class SpeakerPane {
        public string saved = null!;
        public string directory = null!;
        public string markdown = null!;
        public string ownName = null!;
        public SpeakerFile.Contents file = null!;
        public string ownSpeaker = null!;
        public bool unassignedCall;
        public RecordingsView view = null!;
        public string meetingTitle = null!;

        internal async Task<(TranscriptDocument, SpeakerFile.Contents, string)?> ParseAsync() {
            // Returns null on malformed JSON, a document without segments or an unreadable speaker
            // file, and the caller then shows no cards.
            TranscriptDocument? parsed;
            try {
                parsed = JsonSerializer.Deserialize<TranscriptDocument>(saved);
            } catch (JsonException) {
                return null;
            }
            if (parsed?.Segments == null) {
                return null;
            }
            SpeakerFile.Contents contents;
            try {
                contents = await SpeakerFile.ReadAsync(directory, CancellationToken.None).ConfigureAwait(false);
            } catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is InvalidOperationException) {
                return null;
            }
            // The markdown comes back with its speaker labels replaced by names from the speaker
            // file and the own name.
            return (parsed, contents, TranscriptWriter.LocalizeSpeakerLabels(markdown, parsed, contents.Names, ownName));
        }

        internal bool IsOwnSpeaker(string label) {
            // "me" is excluded; another label counts as own when its shown name equals ownSpeaker.
            if (label == "me") {
                return false;
            }
            string shown = file.Names.GetValueOrDefault(label) ?? SpeakerLabels.Display(label, null, false);
            return shown == ownSpeaker;
        }

        internal string Describe(KeyValuePair<string, string> pair) {
            // Part of the card signature: "A=name=manual" changes when a name or its source
            // changes.
            return $"{pair.Key}={pair.Value}={file.Sources.GetValueOrDefault(pair.Key)}";
        }

        internal bool IsUnassigned(string label) {
            // "unknown" is always unassigned; "them" only when the call has unassigned turns.
            return label == "unknown" || unassignedCall && label == "them";
        }

        internal string NameOf(string label) {
            string? name = file.Names.GetValueOrDefault(label);
            if (name != null) {
                return name;
            }
            // Without a saved name, "me" reads as the own name and other labels go through
            // SpeakerLabels.Display.
            return label == "me" ? ownName : SpeakerLabels.Display(label, null, unassignedCall);
        }

        internal string HeadingOf(string label) {
            // A label of uppercase ASCII letters without a name reads "Speaker B"; others fall
            // back to NameOf.
            if (label.Length > 0 && label.All(char.IsAsciiLetterUpper) && !file.Names.ContainsKey(label)) {
                return Localized.T("Speaker " + label, "Persona " + label);
            }
            return NameOf(label);
        }

        internal bool IsUnassignedGroup(IGrouping<string, TranscriptSegment> group) {
            return IsUnassigned(group.Key);
        }

        /// <summary>Runs a speaker change unless the session is busy, reporting a failed save, then refreshes the undo state.</summary>
        internal async Task ChangeAsync(Func<Task> change) {
            // A busy recording refuses speaker changes.
            if (view.runtime.ProcessingStatusFor(directory)?.IsBusy ?? false) {
                return;
            }
            Task saving = SaveAsync();
            // Published before awaiting, so undo and retranscription started meanwhile wait for
            // it.
            view.speakerChange = saving;
            await saving;
            // The transcript and the cards show the names as saved.
            await view.ShowSelectedAsync();
            view.RefreshUndo();

            async Task SaveAsync() {
                try {
                    // The speaker files as they were before the change are kept so the runtime can
                    // undo it; a failed change keeps no undo.
                    IReadOnlyDictionary<string, byte[]?> before = await SessionStore.ReadSpeakerFilesAsync(directory);
                    await change();
                    view.runtime.KeepSpeakerUndo(directory, before);
                } catch (Exception exception) when (exception is IOException || exception is JsonException || exception is UnauthorizedAccessException || exception is InvalidOperationException) {
                    Ui.ShowError(Window.GetWindow(view), Localized.T("Couldn’t save the speaker", "Impossibile salvare il partecipante"), exception.Message);
                }
            }
        }
    }

    /// <summary>The name box of one speaker: a typed name that matches another speaker merges into that one, otherwise it names this one.</summary>
    private sealed class SpeakerEditor {
        public string label = null!;
        public string stored = null!;
        public TextBox box = null!;
        public string[] others = null!;
        public SpeakerPane pane = null!;

        internal bool IsOtherTarget(string other) {
            // Any other voice that is not unassigned can take this one's lines.
            return other != label && !pane.IsUnassigned(other);
        }

        internal Task MoveToAsync(string to) {
            // stored is updated first so a focus loss that follows does not commit the same text
            // again.
            stored = box.Text.Trim();
            return pane.ChangeAsync(() => pane.view.runtime.MoveSpeakerAsync(pane.directory, label, to, default, pane.meetingTitle));
        }

        internal async Task CommitAsync() {
            string written = box.Text.Trim();
            if (written == stored) {
                return;
            }
            stored = written;
            // A typed name equal, ignoring case, to another voice's name merges this voice into
            // that one: typing B's shown name into A's box moves A's lines to B. Otherwise the
            // text names this voice.
            string? target = written.Length == 0
                ? null
                : others.FirstOrDefault(other => string.Equals(pane.NameOf(other), written, StringComparison.CurrentCultureIgnoreCase));
            if (target != null) {
                await MoveToAsync(target);
            } else {
                await pane.ChangeAsync(() => pane.view.runtime.SetSpeakerNameAsync(pane.directory, label, written, default, pane.meetingTitle));
            }
        }

        internal async void OnLostFocus(object sender, KeyboardFocusChangedEventArgs args) {
            await CommitAsync();
        }

        internal async void OnKeyDown(object sender, KeyEventArgs args) {
            if (args.Key == Key.Return) {
                await CommitAsync();
            }
        }

        internal async void OnUnassign(object sender, RoutedEventArgs args) {
            // The lines stay, under the unknown speaker.
            await MoveToAsync("unknown");
        }
    }

    /// <summary>A menu entry that merges the edited speaker into another one.</summary>
    private sealed class MoveTarget {
        public string other = null!;
        public SpeakerEditor editor = null!;

        internal async void OnClick(object sender, RoutedEventArgs args) {
            await editor.MoveToAsync(other);
        }
    }

    /// <summary>The button that plays a short excerpt of a speaker's audio, or stops it while it plays.</summary>
    private sealed class ExcerptPlayback {
        public Button button = null!;
        public bool listening;
        public RecordingsView view = null!;
        public TranscriptSegment excerpt = null!;
        public bool hasAudio;
        public bool validRange;

        internal void OnClick(object sender, RoutedEventArgs args) {
            // A disabled button ignores clicks.
            if (!button.IsEnabled) {
                return;
            }
            // A second click while playing stops the excerpt.
            if (listening) {
                view.player.StopExcerpt();
                return;
            }
            SetListening(true);
            // Plays from the line's start to its end, and OnEnded puts the label back.
            view.player.PlayExcerpt(TimeSpan.FromMilliseconds(excerpt.StartMs), TimeSpan.FromMilliseconds(excerpt.EndMs), OnEnded);
        }

        internal void OnEnded() {
            SetListening(false);
        }

        internal void SetListening(bool active)
        {
            listening = active;
            var label = active
                ? Localized.T("Stop", "Ferma")
                : Localized.T("Listen to voice", "Ascolta voce");
            button.Content = ActionLabel(active ? "\uE71A" : "\uE768", label, "TelranexBrand");
            AutomationProperties.SetName(button, label);
            // The tooltip explains a missing audio file or a missing excerpt, and otherwise
            // repeats the label.
            button.ToolTip = !hasAudio
                ? Localized.T("The audio was not kept for this recording.", "L'audio di questa registrazione non è stato conservato.")
                : !validRange
                    ? Localized.T("No audio excerpt is available.", "Nessun estratto audio disponibile.")
                    : label;
        }
    }

    /// <summary>
    /// What the detail is editing; one thing at a time.
    /// </summary>
    private enum Editing
    {
        Nothing,
        Summary,
        Transcript,
    }
}

internal sealed class RecordingTitleReveal
{
    /// <summary>
    /// Start indices of the title's text elements, so a reveal never splits a surrogate pair or a
    /// combined character.
    /// </summary>
    private readonly int[] textElements;
    private readonly TimeSpan duration;
    /// <summary>
    /// Taken at construction; ApplyTo works from this wall-clock start, so a label built later
    /// joins the reveal mid-way.
    /// </summary>
    private readonly long started = Stopwatch.GetTimestamp();

    internal RecordingTitleReveal(string title)
    {
        Title = title;
        textElements = StringInfo.ParseCombiningCharacters(title);
        // 16 ms per text element, held between 160 and 460 ms: 5 elements give 80, raised to 160;
        // 20 give 320; 40 give 640, capped at 460.
        duration = TimeSpan.FromMilliseconds(Math.Clamp(textElements.Length * 16, 160, 460));
    }

    internal string Title { get; }

    internal bool IsRunning => Stopwatch.GetElapsedTime(started) < duration;

    internal void ApplyTo(TextBlock label)
    {
        var elapsed = Stopwatch.GetElapsedTime(started);
        // Nothing to animate once finished, without animations, or for a title shorter than two
        // elements.
        if (!SystemParameters.ClientAreaAnimation || elapsed >= duration || textElements.Length < 2)
            return;
        var animation = new StringAnimationUsingKeyFrames
            {
                Duration = duration - elapsed,
                FillBehavior = FillBehavior.Stop,
            };

        // Rendering/input hitches can be longer than one 16 ms text element.
        // Always resume at the current wall-clock prefix, then fill the
        // remaining schedule with a constant CHARACTERS-per-SECOND keyframe
        // spacing. A proportional split between odd code-point boundaries
        // leaves alternate titles visibly stepping, especially with surrogate
        // pairs/grapheme clusters.
        var firstLength = (int)(elapsed.Ticks * textElements.Length / duration.Ticks) + 1;
        // Example: 20 elements over 320 ms with 100 ms elapsed gives 100·20/320 = 6.25, truncated
        // 6, plus 1 = 7, so the first frame already shows seven elements.
        for (var count = firstLength; count <= textElements.Length; count++)
        {
            // textElements[count] is where element count+1 starts, which ends a prefix of count
            // elements; the last frame uses the whole string.
            var end = count == textElements.Length ? Title.Length : textElements[count];
            // Frame count is due at (count−1)/n of the duration, measured from now: count 7 gives
            // 96 − 100 ms, held at 0; count 8 gives 112 − 100 = 12 ms.
            var due = duration.Ticks * (count - 1L) / textElements.Length - elapsed.Ticks;
            animation.KeyFrames.Add(new DiscreteStringKeyFrame(
                Title[..end],
                KeyTime.FromTimeSpan(TimeSpan.FromTicks(Math.Max(0L, due)))));
        }
        label.BeginAnimation(TextBlock.TextProperty, animation);
    }
}
/// <summary>Clips direct mouse-over scrolling within the transcript header.</summary>
/// <remarks>
/// Measure gives layout/hit containment an exact width while allowing the
/// visual to overflow; that overflow is clipped to the viewport across its
/// full height.
/// </remarks>
internal sealed class RecordingTitleViewport : Decorator
{
    private readonly TextBlock title;
    /// <summary>
    /// Moves the title as a render transform, so layout is untouched and ClipToBounds cuts off what
    /// slides out.
    /// </summary>
    private readonly TranslateTransform offset = new();
    private bool scrolling;
    private double scrollDistance;

    public RecordingTitleViewport(TextBlock title)
    {
        this.title = title;
        title.RenderTransform = offset;
        ClipToBounds = true;
        Child = title;
    }

    public void SetHovered(bool hovered)
    {
        // Scrolls only while hovered and with animations enabled; a repeated state does nothing.
        var scroll = hovered && SystemParameters.ClientAreaAnimation;
        if (scrolling == scroll)
            return;
        scrolling = scroll;
        // Trimming is dropped so the full text can slide past; leaving resets the scroll.
        title.TextTrimming = scrolling ? TextTrimming.None : TextTrimming.CharacterEllipsis;
        if (!scrolling)
            SetScrollDistance(0);
        InvalidateMeasure();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // While scrolling, the title measures at unbounded width so DesiredSize is its full
        // length, but the viewport never asks for more than the space it has.
        title.Measure(scrolling
            ? new(double.PositiveInfinity, availableSize.Height)
            : availableSize);
        return new(Math.Min(availableSize.Width, title.DesiredSize.Width), title.DesiredSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // The title is arranged at its full width and the overflow becomes the scroll distance: a
        // 180 pixel row with a 250 pixel title scrolls 70 pixels.
        var contentWidth = scrolling
            ? Math.Max(finalSize.Width, title.DesiredSize.Width)
            : finalSize.Width;
        title.Arrange(new(0, 0, contentWidth, finalSize.Height));
        SetScrollDistance(contentWidth - finalSize.Width);
        return finalSize;
    }

    private void SetScrollDistance(double distance)
    {
        // An unchanged distance keeps the running animation.
        if (scrollDistance == distance)
            return;
        scrollDistance = distance;
        // No overflow removes the animation. Otherwise it slides left after 350 ms at about 55
        // pixels a second, never under a quarter second: 70 pixels take 70/55 ≈ 1.27 s.
        offset.BeginAnimation(TranslateTransform.XProperty, distance <= 0
            ? null
            : new DoubleAnimation(0, -distance, TimeSpan.FromSeconds(Math.Max(.25, distance / 55)))
            {
                BeginTime = TimeSpan.FromMilliseconds(350),
            });
    }
}

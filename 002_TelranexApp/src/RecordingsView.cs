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
using Telranex.Core.Platform;
using static Telranex.App.Icon;
using Localization = Telranex.Core.Localization.Localized;

namespace Telranex.App;

internal sealed partial class RecordingsView : UserControl, IDisposable {
    const string RetryShape = "M20,12 A8,8 0 1 1 17.66,6.34 M20,4 V8.5 H15.5";

    readonly TelranexRuntime runtime;
    readonly ModelDownloadIndicator downloadIndicator;
    readonly ListBox grid = new() { BorderThickness = new Thickness(0), Background = Brushes.Transparent, Padding = new Thickness(0) };
    readonly TextBox search;

    /// <summary>
    /// All three search scopes start enabled; StaysOpenOnClick lets several be toggled without the
    /// menu closing.
    /// </summary>
    readonly MenuItem searchSummaries = new() { IsCheckable = true, IsChecked = true, StaysOpenOnClick = true };
    readonly MenuItem searchTranscripts = new() { IsCheckable = true, IsChecked = true, StaysOpenOnClick = true };
    readonly MenuItem searchSpeakers = new() { IsCheckable = true, IsChecked = true, StaysOpenOnClick = true };
    readonly TextBlock empty = new() { FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12, 24, 12, 0), TextAlignment = TextAlignment.Center };
    readonly TextBlock recordingTitle = new() { FontSize = 24, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
    readonly TextBlock recordingTime = new() { FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis };
    readonly ContentControl recordingStatus = new();
    readonly DispatcherTimer sidebarProgressClock = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Directory keys compare case-insensitively, matching SameDirectory.
    /// </summary>
    readonly Dictionary<string, long?> measuredRecordings = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Background priority lets the reload wait behind input and rendering.
    /// </summary>
    readonly DispatcherTimer reloadSoon = new(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(80) };
    string? speakersShown;
    readonly HashSet<string> recycling = new(StringComparer.OrdinalIgnoreCase);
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
    RecordingsView.Editing editing;
    string? editingDirectory;
    string summaryAsSaved = "";
    string summaryPrefix = "";
    bool saving;
    readonly MarkdownPreview summaryEditor = new() { AcceptsTab = false, AllowDrop = false, IsDocumentEnabled = false, ContextMenu = null, Visibility = Visibility.Collapsed };
    readonly MarkdownPreview summary = new();
    readonly MarkdownPreview transcript = new();
    readonly TranscriptTurnsView turns = new();
    readonly AudioPlayerBar player = new();
    string? selectedRecordingDirectory;
    TimelineContext? timeline;
    string? timelineQuery;
    IReadOnlyList<TimelineSearchHit> legacyTimelineHits = Array.Empty<TimelineSearchHit>();
    IReadOnlyList<TranscriptBookmark> bookmarks = Array.Empty<TranscriptBookmark>();
    bool seekWhileTranscriptHidden;
    bool navigatingTranscript;
    readonly StackPanel speakers = new() { Margin = new Thickness(0, 4, 0, 12) };
    readonly ScrollViewer speakersPanel;
    readonly Grid detail = new();
    readonly HomeWelcome welcome = new() { MaxWidth = 640, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
    readonly Dictionary<string, RecordingTitleReveal> titleReveals = new(StringComparer.OrdinalIgnoreCase);
    (string SpeakerName, string OldName)? detailTitle;
    IReadOnlyList<Row> rows = Array.Empty<Row>();
    IReadOnlyList<AppNotice> notices = Array.Empty<AppNotice>();
    int noticesAsked;
    readonly Dictionary<string, ListBoxItem> rowEntries = new(StringComparer.OrdinalIgnoreCase);
    bool loading, reloadRequested, rebuildingRows, disposed;
    (string Directory, bool? AutomaticFocus)? recordingToOpen;
    CancellationTokenSource? searchWork;
    bool clearingSearch;
    (string Text, bool Summaries, bool Transcripts) appliedSearch = ("", false, false);
    int transcriptShown;
    SavedTranscript? pendingSavedTranscript;
    string? turnsMarkdown;
    bool turnsAreDraft, draftRevealPending;
    bool hasSummaryToShare, hasTranscriptToShare;
    TitleEdit? titleEdit;
    /// <summary>
    /// A bare ContentPresenter gives heading items no selection or hover chrome.
    /// </summary>
    readonly ControlTemplate headingTemplate = new(typeof(ListBoxItem)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) };

    /// <summary>
    /// Null when nothing is selected or the selection is not a Row.
    /// </summary>
    Row? Selected => grid.SelectedItem as Row;

    public RecordingsView(TelranexRuntime runtime) {
        this.runtime = runtime;
        downloadIndicator = new ModelDownloadIndicator(runtime) { Margin = new Thickness(0, 0, 8, 0) };
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        // App-level accent styles are copied under local keys; a missing source or no current
        // application leaves the key unset.
        foreach ((string name, string source) in new[] {
            ("PrimaryButton", "AccentButton"),
            ("TabHeader", "AccentTabHeader"),
        })
            if (Application.Current?.TryFindResource(source) is { } style) Resources[name] = style;
        search = new TextBox();
        search.SetResourceReference(FrameworkElement.StyleProperty, "MeetingSearchBox");
        AutomationProperties.SetName(search, Localization.T("Search for a meeting", "Cerca una riunione"));
        SearchBar = BuildSearchBar();
        sidebarProgressClock.Tick += (_, _) => RefreshTranscriptionProgress();
        // The timer stops itself so it fires once per burst. When hidden, only the notices are
        // refreshed, because the home screen still shows them.
        reloadSoon.Tick += (_, _) => {
            reloadSoon.Stop();
            if (IsVisible) _ = ReloadAsync(); else _ = RefreshNoticesAsync();
        };
        speakersPanel = Ui.Scroll(speakers);
        turns.PlayRequested += player.PlayFrom;
        turns.BookmarkToggleRequested += ToggleRowBookmark;
        transcript.BookmarkToggleRequested += ToggleRowBookmark;
        player.BookmarkRequested += bookmark => SeekTranscript(
            TimeSpan.FromMilliseconds(bookmark.PositionMs), bookmark);
        player.SearchHitRequested += hit => SeekTranscript(
            TimeSpan.FromMilliseconds(hit.Time), MatchIndex: hit.MatchIndex);
        player.ChapterRequested += time => SeekTranscript(TimeSpan.FromMilliseconds(time));
        summary.TimestampRequested += moment => SeekTranscript(moment);
        turns.Edited += ShowTab;
        summaryEditor.TextChanged += (_, _) => {
            if (editing == Editing.Summary) ShowTab();
        };
        // Only plain Unicode text may be pasted into the summary editor; pastes without it, such
        // as images or files, are cancelled.
        DataObject.AddPastingHandler(summaryEditor, (_, args) => {
            if (args.DataObject.GetDataPresent(DataFormats.UnicodeText)) args.FormatToApply = DataFormats.UnicodeText;
            else args.CancelCommand();
        });
        player.PositionChanged += (moment, seek) => {
            // Only seeks not started by transcript navigation mark a hidden-transcript seek or
            // queue a reveal, so clicking a transcript timestamp does not scroll it back again.
            if (seek && !navigatingTranscript) {
                seekWhileTranscriptHidden = !turns.IsVisible && !transcript.IsVisible;
                if (transcript.IsVisible) transcript.QueueTimestampReveal(moment);
            }
            // The transcript follows the playhead only while playing and not during transcript
            // navigation.
            turns.ShowPosition(moment, player.IsPlaying && !navigatingTranscript, seek && !navigatingTranscript);
        };
        turns.IsVisibleChanged += FollowPlayheadWhenShown;
        transcript.IsVisibleChanged += FollowPlayheadWhenShown;

        var root = new Grid();
        // The sidebar takes 27 of 100 star parts, held between 230 and 320 pixels; the rest goes
        // to the detail.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(27, GridUnitType.Star), MinWidth = 230, MaxWidth = 320 });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(73, GridUnitType.Star) });
        root.Children.Add(BuildSidebar());
        Border editor = BuildDetail();
        Grid.SetColumn(editor, 1);
        root.Children.Add(editor);
        Grid.SetColumn(welcome, 1);
        root.Children.Add(welcome);
        Content = root;

        runtime.SessionsChanged += OnSessionsChanged;
        runtime.SessionMoved += OnSessionMoved;
        runtime.DownloadProgressChanged += OnModelDownloadChanged;
        runtime.StateChanged += OnRecordingStateChanged;
        runtime.TranscriptDraftChanged += OnTranscriptDraftChanged;
        runtime.SettingsChanged += OnDraftSettingsChanged;
        IsVisibleChanged += OnVisibilityChanged;
    }

    /// <summary>
    /// Hiding frees audio, stops timers and cancels search; per-visit caches are emptied so the
    /// next show measures and animates afresh.
    /// </summary>
    void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs args) {
        if (!IsVisible) {
            draftRevealPending = false;
            measuredRecordings.Clear();
            player.Release();
            sidebarProgressClock.Stop();
            searchWork?.Cancel();
            titleReveals.Clear();
            // Removing the animation lets the title show its base Text again instead of a frozen
            // animated value.
            recordingTitle.BeginAnimation(TextBlock.TextProperty, null);
            return;
        }
        _ = ReloadAsync();
        runtime.TrackArtifact("recordings_window");
    }

    /// <summary>
    /// Handled on the dispatcher because it touches the timer and view state.
    /// </summary>
    void OnSessionsChanged(object? sender, EventArgs args) =>
        Dispatcher.InvokeAsync(() => {
            // The timer coalesces bursts: while a reload is already pending, further change events
            // fold into it instead of restarting the 80 ms wait.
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
        // Each call takes a new ticket; only the newest ticket may publish, so a slow query cannot
        // overwrite notices from a later call. Rows and live statuses are copied here on the
        // dispatcher so the background work never reads the rows field, which a reload may
        // replace.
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
        // A state for a directory that already has a row is ignored; only an unlisted meeting
        // triggers a reload, and only while the view is visible.
        Dispatcher.InvokeAsync(() =>
            IsVisible && rows.All(row => !SameDirectory(row.Item.Directory, directory))
                ? ReloadAsync()
                : Task.CompletedTask);
    }

    /// <summary>
    /// Draft updates matter only for the meeting on screen; drafts for other meetings are ignored.
    /// </summary>
    void OnTranscriptDraftChanged(object? sender, string directory) =>
        Dispatcher.InvokeAsync(() =>
            Selected is { } selected && SameDirectory(selected.Item.Directory, directory)
                ? RefreshDraftAsync(reveal: true)
                : Task.CompletedTask);

    /// <summary>
    /// The notices refresh runs unawaited; the returned task is the draft refresh.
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
            // Both paths are made full and lose any trailing separator, so "C:\m\a\" and "C:\m\a"
            // count as the same meeting.
            string oldPath = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(from));
            string? selectedPath = Selected?.Item.Directory;
            if (SameDirectory(oldPath, selectedPath is null ? null! :
                System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(selectedPath)))) {
                // The next reload reopens the meeting under its new path instead of losing the
                // selection.
                recordingToOpen = (to, null);
            }
        });
    }

    public void SetWelcomeActive(bool active) => welcome.SetActive(active);
    internal Border SearchBar { get; }

    public void Dispose() {
        // Set first so dispatcher callbacks already queued by runtime events return early.
        disposed = true;
        reloadSoon.Stop();
        player.Dispose();
        sidebarProgressClock.Stop();
        searchWork?.Cancel();
        ++transcriptShown;
        titleEdit = null;
        // The runtime outlives this view, so every handler added in the constructor is removed
        // here.
        runtime.SessionsChanged -= OnSessionsChanged;
        runtime.SessionMoved -= OnSessionMoved;
        runtime.DownloadProgressChanged -= OnModelDownloadChanged;
        runtime.StateChanged -= OnRecordingStateChanged;
        runtime.TranscriptDraftChanged -= OnTranscriptDraftChanged;
        runtime.SettingsChanged -= OnDraftSettingsChanged;
        IsVisibleChanged -= OnVisibilityChanged;
        welcome.SetActive(false);
    }
}

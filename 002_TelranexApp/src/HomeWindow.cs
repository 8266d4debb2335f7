/*
 * The main application window: a borderless frame with its own title row, a toolbar that starts,
 * stops, pauses and imports recordings, and a drawer that switches between the recordings view and
 * a settings view created on first use. Runtime events for recording state, settings, download
 * progress and updates are moved onto the dispatcher and mostly end in Refresh. Refresh recomputes
 * the buttons, tooltips, the bell's app problem, taskbar presence and the timers. Overlays stacked
 * above the workspace appear one at a time through ShowNextNotice, which disables the workspace
 * and saves focus for the dismiss handlers to restore. Closing is cancelled and turned into a
 * confirmation until AllowClose has been called.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Windows.Controls.Primitives;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Win32;
using Velopack;
using Telranex.Core.Configuration;
using Telranex.Core.Recording;
using Telranex.Core.Localization;
using Telranex.Core.Output;
using Telranex.Core.Sessions;

namespace Telranex.App;

sealed class HomeWindow : Window
{
    /// <summary>
    /// Height of the custom title row. It sets the first workspace row, the caption drag strip (34
    /// - 5 = 29) and the header buttons (34 wide, 27 tall), and it is passed to the setup-download
    /// notice.
    /// </summary>
    const double HeaderHeight = 34;

    readonly TelranexRuntime runtime;
    /// <summary>
    /// With WindowStyle.None, this chrome supplies window dragging through the caption strip and
    /// resizing through a 5-unit border. The zero glass frame and disabled Aero buttons leave all
    /// drawing of the frame and its buttons to this window.
    /// </summary>
    readonly WindowChrome chrome = new()
    {
        CaptionHeight = HeaderHeight - 5,
        ResizeBorderThickness = new(5),
        GlassFrameThickness = new(0),
        CornerRadius = new(16),
        UseAeroCaptionButtons = false
    };
    readonly Grid workspace = new();
    readonly Button minimizeButton = new();
    readonly Button closeButton = new();
    /// <summary>
    /// Stays collapsed until ShowTrialDays receives a positive day count.
    /// </summary>
    readonly TextBlock trialDays = new()
    {
        Margin = new(10, 0, 0, 0),
        FontSize = 12,
        VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis,
        Visibility = Visibility.Collapsed
    };
    /// <summary>
    /// The four overlays share the root grid with the workspace, and each takes callbacks into this
    /// window for its buttons.
    /// </summary>
    readonly CloseConfirmation closeConfirmation;
    readonly UpdateOffer updateOffer;
    readonly LiteModeNotice liteModeNotice;
    readonly SetupDownloadNotice setupDownloadNotice;
    readonly Button record = new();
    readonly Button stop = new();
    readonly Button pause = new();
    readonly Button import = new();
    readonly Button settingsButton = new();
    /// <summary>
    /// Settings and back icons are swapped into settingsButton by SetPanel; the pause and resume
    /// icons are swapped into the pause button by Refresh.
    /// </summary>
    readonly TextBlock settingsIcon = Glyph("\uE713", 17, "TelranexInk");
    readonly Viewbox backIcon = Ui.BackArrow();
    readonly Viewbox pauseIcon = Ui.LineIcon(PauseShape, "TelranexInk", 18);
    readonly Viewbox resumeIcon = Ui.LineIcon(PlayShape, "TelranexInk", 18);
    readonly RecordingMeter meter = new();
    readonly TextBlock time = new() { FontSize = 20, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 8, 0) };
    /// <summary>
    /// Updates the elapsed-time text once a second. RefreshClocks enables it only while the window
    /// is shown, not minimized, recording and not paused.
    /// </summary>
    readonly DispatcherTimer clock = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Polls the microphone peak about 30 times a second for the meter. It runs only while clock
    /// runs and no showcase state is set.
    /// </summary>
    readonly DispatcherTimer meterClock = new() { Interval = TimeSpan.FromMilliseconds(33) };
    readonly ContentControl drawerContent = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
    readonly RecordingsView recordings;
    /// <summary>
    /// Null until the first switch to the settings panel.
    /// </summary>
    SettingsView? settingsView;
    /// <summary>
    /// Starts as Recordings, the enum's default value, which matches the drawer's initial content.
    /// </summary>
    Panel panel;
    /// <summary>
    /// Recording flag from the previous state event, used to detect the moment a recording starts.
    /// </summary>
    bool wasRecording;
    /// <summary>
    /// True while a start, stop or pause call is awaited. It disables those buttons and makes
    /// ChangeRecordingAsync drop further requests.
    /// </summary>
    bool operationPending;
    /// <summary>
    /// Meter level from 0 to 1. It decays between peaks in RefreshMicrophoneLevel.
    /// </summary>
    double microphoneLevel;
    /// <summary>
    /// When set, this replaces the runtime state everywhere StateNow is read. Refresh then skips
    /// the start and import problem checks, and the meter shows a fixed 0.7.
    /// </summary>
    RecordingState? showcaseState;
    RecordingState StateNow => showcaseState ?? runtime.State;
    readonly NotificationBell bell;
    /// <summary>
    /// Built by Refresh from the first applicable setup problem; RefreshNotices puts it ahead of
    /// the recordings' notices in the bell.
    /// </summary>
    AppNotice? appProblem;
    /// <summary>
    /// Set only by AllowClose. Once set, OnClosing lets the window close, and RequestClose and
    /// ShowNextNotice do nothing.
    /// </summary>
    bool allowClose;
    /// <summary>
    /// Callback that starts the setup downloads. While it is non-null, the setup notice counts as
    /// waiting; it is cleared once a start succeeds.
    /// </summary>
    Func<Task<bool>>? startSetupDownloads;
    /// <summary>
    /// Set when the user dismisses the setup notice, so ShowNextNotice skips it until
    /// ShowModelDownloads clears the flag.
    /// </summary>
    bool setupDownloadsPostponed;
    /// <summary>
    /// The latest update reported by the runtime that has not been offered yet; a newer report
    /// replaces it.
    /// </summary>
    UpdateInfo? pendingUpdate;
    bool liteModeNoticePending;
    /// <summary>
    /// Focus saved before each blocking overlay, restored when that overlay closes, with a fixed
    /// button as fallback.
    /// </summary>
    IInputElement? focusBeforeSetupDownloads, focusBeforeLiteMode, focusBeforeClose;

    /// <summary>
    /// Path markup for the toolbar line icons drawn by Ui.LineIcon.
    /// </summary>
    const string MicrophoneShape = "M9,5 a3,3 0 0 1 3,-3 a3,3 0 0 1 3,3 v5 a3,3 0 0 1 -3,3 a3,3 0 0 1 -3,-3 Z M5,10 a7,7 0 0 0 14,0 M8,21 H16 M12,17 V21";
    const string UploadShape = "M4,17 v2 a2,2 0 0 0 2,2 h12 a2,2 0 0 0 2,-2 v-2 M7,9 L12,4 L17,9 M12,4 V16";
    const string PauseShape = "M7,5 h2 a1,1 0 0 1 1,1 v12 a1,1 0 0 1 -1,1 h-2 a1,1 0 0 1 -1,-1 v-12 a1,1 0 0 1 1,-1 Z M15,5 h2 a1,1 0 0 1 1,1 v12 a1,1 0 0 1 -1,1 h-2 a1,1 0 0 1 -1,-1 v-12 a1,1 0 0 1 1,-1 Z";
    const string PlayShape = "M7,4 V20 L20,12 Z";

    public HomeWindow(TelranexRuntime runtime)
    {
        this.runtime = runtime;
        Title = "Telranex";
        var area = SystemParameters.WorkArea;
        // The size is clamped to the work area, and the minimum is clamped to that size so it can
        // never exceed it. For example, an 800×500 work area gives Width 800, Height 500, MinWidth
        // 800 and MinHeight 500.
        Width = Math.Min(1100, area.Width);
        Height = Math.Min(750, area.Height);
        MinWidth = Math.Min(820, Width);
        MinHeight = Math.Min(560, Height);
        ResizeMode = ResizeMode.CanResize;
        WindowStyle = WindowStyle.None;
        WindowChrome.SetWindowChrome(this, chrome);
        // The first Show does not take focus. Reveal sets this to true only for its own Show call.
        ShowActivated = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Icon = App.WindowIcon;
        Ui.Surface(this);
        Ui.KeepOnScreen(this);

        bell = new NotificationBell();
        bell.MeetingRequested += ShowMeeting;

        ButtonStyle(settingsButton, "Settings".Loc("Impostazioni"), "QuietButton", settingsIcon);
        settingsButton.Width = 36;
        settingsButton.Padding = new(0);
        settingsButton.Click += (_, _) =>
        {
            // While in settings, the button first lets the settings view step back within its own
            // pages. It leaves for the recordings panel only when there is nothing to step back
            // to.
            if (panel == Panel.Settings && settingsView?.TryGoBack() == true) return;
            SetPanel(panel == Panel.Settings ? Panel.Recordings : Panel.Settings);
        };

        // Created before the drawer and toolbar because both use it: the toolbar places its
        // SearchBar and DownloadIndicator.
        recordings = new(runtime);
        recordings.NoticesChanged += (_, _) => RefreshNotices();
        recordings.MeetingRequested += ShowMeeting;
        drawerContent.Content = recordings;
        var drawer = BuildDrawer();

        var toolbar = BuildToolbar(settingsButton);

        // Rows: the fixed title row, the toolbar at its natural height, and the drawer taking the
        // remaining space.
        workspace.RowDefinitions.Add(new() { Height = new(HeaderHeight) });
        workspace.RowDefinitions.Add(new() { Height = GridLength.Auto });
        workspace.RowDefinitions.Add(new());
        Grid.SetRow(toolbar, 1);
        Grid.SetRow(drawer, 2);
        workspace.Children.Add(BuildWindowHeader());
        workspace.Children.Add(toolbar);
        workspace.Children.Add(drawer);
        closeConfirmation = new CloseConfirmation(CancelClose, App.QuitAsync);
        liteModeNotice = new LiteModeNotice(DismissLiteModeNotice);
        // The setup notice is anchored to the download indicator; its two callbacks start the
        // downloads or postpone them.
        setupDownloadNotice = new SetupDownloadNotice(recordings.DownloadIndicator, HeaderHeight, ConfirmSetupDownloadsAsync, DismissSetupDownloadNotice);
        recordings.DownloadIndicator.StartRequested += (_, _) => ShowModelDownloads();
        recordings.ModelsRequested += (_, _) => ShowModelDownloads();
        // The first callback installs the update and the second records the version as skipped in
        // the data directory. The third is called with a version and sends a notification that it
        // installs at the next start.
        updateOffer = new UpdateOffer(App.InstallUpdateAsync, version =>
        {
            UpdateService.Skip(runtime.DataDirectory, version);
        },
        version => runtime.Notify("Telranex", Localized.T(
            $"Telranex {version} installs the next time Telranex starts.",
            $"Telranex {version} si installerà al prossimo avvio."), NotificationKind.Information));
        // The event can arrive off the UI thread. The handler stores the update and asks for the
        // next notice, which offers it only when no other overlay is open.
        runtime.UpdateAvailable += (_, update) => Dispatcher.InvokeAsync(() => { pendingUpdate = update; ShowNextNotice(); });
        // When the update offer closes, any other waiting notice gets its turn.
        updateOffer.IsVisibleChanged += (_, _) => { if (!updateOffer.IsOpen) ShowNextNotice(); };
        // Overlays cover the caption strip too; without this, clicks there would drag the window
        // instead of reaching the overlay's controls.
        WindowChrome.SetIsHitTestVisibleInChrome(updateOffer, true);
        WindowChrome.SetIsHitTestVisibleInChrome(closeConfirmation, true);
        WindowChrome.SetIsHitTestVisibleInChrome(liteModeNotice, true);
        WindowChrome.SetIsHitTestVisibleInChrome(setupDownloadNotice, true);

        // Children added later draw on top, so the close confirmation sits above every other
        // overlay.
        var all = new Grid();
        all.Children.Add(workspace);
        all.Children.Add(updateOffer);
        all.Children.Add(liteModeNotice);
        all.Children.Add(setupDownloadNotice);
        all.Children.Add(closeConfirmation);
        Content = all;

        clock.Tick += (_, _) => RefreshClock();
        meterClock.Tick += (_, _) => RefreshMicrophoneLevel();
        // Showing or hiding the window starts or stops the timers and lets a deferred notice
        // appear.
        IsVisibleChanged += (_, _) => { RefreshClocks(); ShowNextNotice(); };
        StateChanged += (_, _) => { RefreshTaskbar(); RefreshClock(); RefreshClocks(); };
        // Stops both timers and disposes the views; settingsView is disposed only if it was ever
        // created.
        Closed += (_, _) => { clock.Stop(); meterClock.Stop(); recordings.Dispose(); settingsView?.Dispose(); };
        runtime.StateChanged += (_, state) => Dispatcher.InvokeAsync(() =>
        {
            var recording = state.IsRecording;
            // This runs only on the transition into recording: it opens that session with its
            // transcript, restores a minimized window and shows a hidden one.
            if (recording && !wasRecording)
            {
                OpenRecordings(state.SessionDirectory, showTranscript: true);
                if (WindowState == WindowState.Minimized)
                    WindowState = WindowState.Normal;
                if (!IsVisible)
                    Show();
                if (state.Trigger == SessionTrigger.Automatic)
                {
                    // Briefly raise the window above other applications when a recording
                    // starts on its own.
                    Topmost = true;
                    Topmost = false;
                }
            }
            // Updated on every state event so the reveal above happens once per recording, not on
            // each later state change.
            wasRecording = recording;
            Refresh();
        });
        runtime.SettingsChanged += (_, _) => Dispatcher.InvokeAsync(Refresh);
        runtime.DownloadProgressChanged += (_, progress) =>
        {
            // Refresh when a download starts or stops, not on every progress step.
            if (!progress.IsDownloading || progress.Received == 0)
                Dispatcher.InvokeAsync(Refresh);
        };
        // Each activation re-runs Refresh, so start and import availability are checked again.
        Activated += (_, _) => Refresh();
        PreviewKeyDown += OnKey;
        // Initial pass so the buttons, notices and timers match the state before the first event
        // arrives.
        Refresh();
    }

    /// <summary>
    /// Zero or negative hides the label. 1 uses the singular wording, and for example 5 shows "5
    /// days left in trial".
    /// </summary>
    internal void ShowTrialDays(int daysRemaining)
    {
        if (daysRemaining <= 0)
        {
            trialDays.Visibility = Visibility.Collapsed;
            return;
        }
        trialDays.Text = daysRemaining == 1
            ? Localized.T("1 day left in trial", "1 giorno di prova rimanente")
            : Localized.T($"{daysRemaining} days left in trial", $"{daysRemaining} giorni di prova rimanenti");
        trialDays.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Builds the title row. The controls are docked right and added first, so the mark, title and
    /// trial text flow left to right in the remaining width. The last child, trialDays, fills the
    /// rest and trims with an ellipsis.
    /// </summary>
    FrameworkElement BuildWindowHeader()
    {
        var mark = Ui.Mark(22);
        mark.VerticalAlignment = VerticalAlignment.Center;
        var title = new TextBlock
        {
            Text = "Telranex",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Margin = new(7, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.SetResourceReference(TextBlock.ForegroundProperty, "TelranexInk");
        trialDays.SetResourceReference(TextBlock.ForegroundProperty, "TelranexMuted");

        ButtonStyle(minimizeButton, "Minimize Telranex".Loc("Minimizza Telranex"), "RecorderToggleButton", Glyph("\uE921", 12, "TelranexInk"));
        ButtonStyle(closeButton, "Close Telranex".Loc("Chiudi Telranex"), "RecorderToggleButton", Glyph("\uE8BB", 12, "TelranexInk"));
        foreach (var button in new[] { minimizeButton, closeButton })
        {
            button.Width = HeaderHeight;
            button.Height = HeaderHeight - 7;
            button.MinHeight = 0;
            button.Margin = new(0);
            button.Padding = new(0);
            button.Background = Brushes.Transparent;
            WindowChrome.SetIsHitTestVisibleInChrome(button, true);
        }
        // ShowInTaskbar is forced on so the minimized window stays reachable even when the taskbar
        // icon setting is off; RefreshTaskbar applies the same rule.
        minimizeButton.Click += (_, _) => { ShowInTaskbar = true; WindowState = WindowState.Minimized; };
        // The close button never closes directly; it goes through the confirmation overlay.
        closeButton.Click += (_, _) => RequestClose();
        var controls = new StackPanel { Orientation = Orientation.Horizontal, Children = { minimizeButton, closeButton } };

        var header = new DockPanel { Margin = new(10, 0, 14, 0) };
        header.Children.Add(controls);
        header.Children.Add(mark);
        header.Children.Add(title);
        header.Children.Add(trialDays);
        DockPanel.SetDock(controls, Dock.Right);

        void SizeHeader(double width)
        {
            // Below 380 units of width the mark shrinks from 22 to 18.
            var compact = width < 380;
            mark.Width = mark.Height = compact ? 18 : 22;
        }
        SizeChanged += (_, args) => SizeHeader(args.NewSize.Width);
        return header;
    }

    /// <summary>
    /// Builds the toolbar. Recording controls sit on the left, the search field in the middle and
    /// the indicator, bell and settings on the right. Condense rearranges them as the window width
    /// changes.
    /// </summary>
    Grid BuildToolbar(Button settingsButton)
    {
        var recordLabel = ToolbarLabel("Start recording".Loc("Inizia registrazione"));
        ButtonStyle(record, "Start recording".Loc("Inizia registrazione"), "AccentButton", IconLabel(Ui.LineIcon(MicrophoneShape, "TelranexCard", 18), recordLabel));
        record.HorizontalAlignment = HorizontalAlignment.Left;
        // Ctrl+R works from anywhere; the visible label tells keyboard users, too.
        ToolTipService.SetShowOnDisabled(record, true);
        // Start, stop and pause all go through ChangeRecordingAsync, which runs one change at a
        // time and reports failures.
        record.Click += async (_, _) => await ChangeRecordingAsync(runtime.StartManualAsync);
        ButtonStyle(stop, "Stop recording".Loc("Interrompi la registrazione"), "PillButton", meter);
        // The level meter is the stop button's content, and both are 64 units square.
        meter.Width = meter.Height = stop.Width = stop.Height = 64;
        stop.Background = Brushes.Transparent;
        stop.Click += async (_, _) => await ChangeRecordingAsync(runtime.StopManualAsync);
        ButtonStyle(pause, "Pause".Loc("Pausa"), "PillButton", pauseIcon);
        pause.MinHeight = pause.Height = pause.Width = 40;
        pause.BorderThickness = new(1);
        pause.SetResourceReference(Control.BackgroundProperty, "TelranexCard");
        pause.SetResourceReference(Control.BorderBrushProperty, "TelranexStroke");
        pause.Click += async (_, _) => await ChangeRecordingAsync(runtime.TogglePauseAsync);

        time.FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI");
        // Tabular numerals give every digit the same width, so the clock text does not shift as
        // the seconds change.
        Typography.SetNumeralAlignment(time, FontNumeralAlignment.Tabular);
        time.SetResourceReference(TextBlock.ForegroundProperty, "TelranexInk");
        var recordingControls = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, Children = { time, stop, pause } };

        var importTip = "Import audio or video".Loc("Importa un audio o video");
        var importLabel = ToolbarLabel("Import".Loc("Importa"));
        // Shown while recording too, so what the button will do doesn't change below the cursor.
        ToolTipService.SetShowOnDisabled(import, true);
        ButtonStyle(import, importTip, "QuietButton", IconLabel(Ui.LineIcon(UploadShape, "TelranexInk", 18), importLabel));
        import.Click += (_, _) => App.ImportAsync(this);
        var leftControls = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, Children = { record, recordingControls, import } };
        settingsButton.Margin = new(0);
        foreach (var button in new[] { record, import, settingsButton })
            button.Click += (_, _) =>
            {
                // Buttons keep keyboard focus after a mouse click, so Enter or Space on the
                // still-focused button would repeat the command. Keyboard commands never
                // produce a mouse event, and keep focus.
                if (InputManager.Current.MostRecentInputDevice is MouseDevice)
                    Keyboard.ClearFocus();
            };
        // The same settingsButton built in the constructor is placed here; the download indicator
        // comes from the recordings view.
        var rightControls = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { recordings.DownloadIndicator, bell, settingsButton } };
        // When the window is too narrow for all three in one row they stay together and the
        // search field gets a second row, below, centered.
        var search = recordings.SearchBar;
        search.MaxWidth = 420;

        var bar = new Grid { MinHeight = 64 };
        bar.Children.Add(leftControls);
        bar.Children.Add(search);
        bar.Children.Add(rightControls);

        // The side tracks share their width, so the search field stays centered.
        Grid.SetIsSharedSizeScope(bar, true);
        var left = new ColumnDefinition { Width = GridLength.Auto };
        var right = new ColumnDefinition { Width = GridLength.Auto };
        bar.ColumnDefinitions.Add(left);
        bar.ColumnDefinitions.Add(new ColumnDefinition());
        bar.ColumnDefinitions.Add(right);
        bar.RowDefinitions.Add(new());
        bar.RowDefinitions.Add(new() { Height = GridLength.Auto });
        // leftControls stays in column 0 and row 0 by default; Condense decides where the search
        // field goes.
        Grid.SetColumn(rightControls, 2);

        var buttons = new[] { record, stop, pause, import };
        // For example, width 900 keeps the search field in the middle column, with both side
        // columns in the shared group so it stays centred. Width 700 moves it to row 1, spanning
        // all three columns. Width 440 also hides the Start and Import labels. Below 380, the bar
        // margin, button padding and gaps tighten.
        void Condense(double width)
        {
            var narrow = width < 380;
            recordLabel.Visibility = importLabel.Visibility = width < 460 ? Visibility.Collapsed : Visibility.Visible;
            bar.Margin = new(narrow ? 6 : 10, 0, narrow ? 6 : 10, 6);
            var stacked = width < 780;
            left.SharedSizeGroup = right.SharedSizeGroup = stacked ? null : "ToolbarSides";
            Grid.SetRow(search, stacked ? 1 : 0);
            Grid.SetColumn(search, stacked ? 0 : 1);
            Grid.SetColumnSpan(search, stacked ? 3 : 1);
            search.Margin = stacked ? new(0, 4, 0, 2) : new(12, 0, 12, 0);
            foreach (var button in buttons)
            {
                button.Padding = new(narrow ? 6 : 9, 0, narrow ? 6 : 9, 0);
                button.Margin = new(0, 0, narrow ? 2 : 4, 0);
            }
        }
        SizeChanged += (_, args) => Condense(args.NewSize.Width);
        // Applies the layout once from the requested Width, before the first SizeChanged arrives.
        Condense(Width);
        return bar;
    }

    Border BuildDrawer()
    {
        // The top border line separates the drawer from the toolbar; its colours follow the theme
        // resources.
        var host = new Border { BorderThickness = new(0, 1, 0, 0), Child = drawerContent };
        host.SetResourceReference(Border.BorderBrushProperty, "TelranexStroke");
        host.SetResourceReference(Border.BackgroundProperty, "TelranexCard");
        return host;
    }

    /// <summary>
    /// The style is applied as a resource reference, so it follows theme changes. The same name
    /// becomes the tooltip and the accessible name.
    /// </summary>
    static void ButtonStyle(Button button, string name, string style, object content)
    {
        button.SetResourceReference(StyleProperty, style);
        button.Content = content;
        button.Padding = new(9, 0, 9, 0);
        button.MinHeight = 36;
        button.Margin = new(0, 0, 4, 0);
        button.VerticalAlignment = VerticalAlignment.Center;
        Label(button, name);
    }

    /// <summary>
    /// Sets the same text as the tooltip and the automation name. Refresh later replaces the record
    /// and import tooltips with problem text when there is a problem.
    /// </summary>
    static void Label(Button button, string name)
    {
        button.ToolTip = name;
        AutomationProperties.SetName(button, name);
    }

    static TextBlock ToolbarLabel(string text) => new() { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new(6, 0, 0, 0) };

    static StackPanel IconLabel(UIElement icon, TextBlock label) => new() { Orientation = Orientation.Horizontal, Children = { icon, label } };

    /// <summary>
    /// The font list falls back to the second icon font when the first is not installed.
    /// </summary>
    static TextBlock Glyph(string glyph, double size, string colorKey)
    {
        var icon = new TextBlock
        {
            Text = glyph,
            FontFamily = new("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = size,
            VerticalAlignment = VerticalAlignment.Center
        };
        icon.SetResourceReference(TextBlock.ForegroundProperty, colorKey);
        return icon;
    }

    /// <summary>
    /// This handler is attached to PreviewKeyDown on the window, so it sees keys before the focused
    /// control does. It needs Ctrl alone, so Ctrl+Shift+R is ignored. It mirrors the record button:
    /// nothing happens while that button is disabled or hidden.
    /// </summary>
    void OnKey(object sender, KeyEventArgs args)
    {
        // Ctrl+R: the discovery path for recording, from anywhere in the app.
        if (args.Key == Key.R && Keyboard.Modifiers == ModifierKeys.Control && record.IsEnabled && record.IsVisible)
        {
            args.Handled = true;
            // Not awaited; ChangeRecordingAsync catches its own failures and shows them.
            _ = ChangeRecordingAsync(runtime.StartManualAsync);
        }
    }

    /// <summary>
    /// A request is ignored while another is pending. Refresh runs before the await so the buttons
    /// are disabled during it. A failure shows an error dialog with the exception message. The
    /// finally block clears the flag and refreshes on success or failure.
    /// </summary>
    async Task ChangeRecordingAsync(Func<Task> change)
    {
        if (operationPending)
            return;
        operationPending = true;
        Refresh();
        try { await change(); }
        catch (Exception problem) { Ui.ShowError(this, "Couldn’t change the recording".Loc("Impossibile cambiare la registrazione"), problem.Message); }
        finally { operationPending = false; Refresh(); }
    }

    /// <summary>
    /// A null directory only switches the drawer to the recordings panel.
    /// </summary>
    public void OpenRecordings(string? directory = null, bool showTranscript = false)
    {
        SetPanel(Panel.Recordings);
        if (directory is not null)
            recordings.OpenRecording(directory, showTranscript);
    }

    /// <summary>
    /// SetPanel creates the settings view if needed, so it is non-null here.
    /// </summary>
    public void OpenSettings(string page)
    {
        SetPanel(Panel.Settings);
        settingsView!.ShowPage(page);
    }

    /// <summary>
    /// Does nothing when the panel is already shown. Otherwise it swaps the drawer content, toggles
    /// the search field, and updates the settings button's icon and label.
    /// </summary>
    void SetPanel(Panel next)
    {
        if (panel == next)
            return;
        if (next == Panel.Settings && settingsView is null)
        {
            settingsView = new SettingsView(runtime, App.BillingAccess);
            // The back label depends on which settings page is shown, so it is refreshed whenever
            // the subscription page changes.
            settingsView.SubscriptionPageChanged += (_, _) => LabelSettingsButton();
        }
        drawerContent.Content = next == Panel.Settings ? settingsView! : recordings;
        // The search belongs to the files: outside of them it would only keep showing
        // an active filter while there is nothing to filter.
        recordings.SearchBar.Visibility = next == Panel.Recordings ? Visibility.Visible : Visibility.Collapsed;
        panel = next;
        settingsButton.Content = next == Panel.Settings ? backIcon : settingsIcon;
        LabelSettingsButton();
        Refresh();
    }

    /// <summary>
    /// In settings the button reads "Back to General" while the subscription is being managed, and
    /// "Back to recordings" otherwise.
    /// </summary>
    void LabelSettingsButton()
    {
        Label(settingsButton, panel == Panel.Settings
            ? settingsView?.IsManagingSubscription == true
                ? "Back to General".Loc("Torna a Generale")
                : "Back to recordings".Loc("Torna alle registrazioni")
            : "Settings".Loc("Impostazioni"));
    }

    void Refresh()
    {
        var state = StateNow;
        var recording = state.IsRecording;
        string? settingsPage = null;
        var microphoneAccessSettings = false;
        // The start check is skipped while recording or in showcase; it also returns the settings
        // page to fix and whether the problem is microphone access.
        var recordingProblem = recording || showcaseState is not null
            ? null
            : runtime.RecordingStartProblem(out settingsPage, out microphoneAccessSettings);
        record.IsEnabled = recordingProblem is null && !operationPending;
        record.ToolTip = recordingProblem ?? "Start recording (Ctrl+R)".Loc("Inizia registrazione (Ctrl+R)");
        record.Visibility = recording ? Visibility.Collapsed : Visibility.Visible;
        // While recording, Start is replaced by the clock, stop and pause; otherwise only Start is
        // shown.
        pause.Visibility = time.Visibility = stop.Visibility = recording ? Visibility.Visible : Visibility.Collapsed;
        stop.IsEnabled = pause.IsEnabled = !operationPending;
        var importProblem = recording || showcaseState is not null ? null : runtime.ImportProblem();
        import.IsEnabled = !recording && importProblem is null;
        import.ToolTip = recording
            ? "Available when the recording ends".Loc("Disponibile al termine della registrazione")
            : importProblem ?? "Import audio or video".Loc("Importa un audio o video");
        pause.Content = state.IsPaused ? resumeIcon : pauseIcon;
        Label(pause, state.IsPaused ? "Resume recording".Loc("Riprendi la registrazione") : "Pause".Loc("Pausa"));
        string? noticeText = null;
        if (!recording && showcaseState is null)
        {
            // Only the first problem found becomes the bell notice, checked in this order: the
            // start problem, then the first configuration problem (general page), then the summary
            // model (summaries page). A microphone-access start problem still disables Start but
            // is not raised in the bell.
            noticeText = microphoneAccessSettings ? null : recordingProblem;
            if (noticeText is null && runtime.ConfigProblems.FirstOrDefault() is { } configProblem)
            {
                noticeText = configProblem.Headline;
                settingsPage = "general";
            }
            if (noticeText is null)
            {
                var summaryProblem = runtime.SummaryModelProblem();
                if (summaryProblem is not null)
                {
                    noticeText = Localized.T("Finish setting up summaries. Telranex needs " + summaryProblem + ".",
                        "Completa le impostazioni dei riassunti. Manca " + summaryProblem + ".");
                    settingsPage = "summaries";
                }
            }
        }
        // The notice gets a "Fix" action only when a settings page was found.
        appProblem = noticeText is null ? null : new AppNotice(
            "app|" + noticeText,
            noticeText,
            Ui.Tone.Critical,
            Action: settingsPage is null ? null : "Fix".Loc("Sistema"),
            Run: settingsPage is null
                ? null
                : () =>
                {
                    // The fix opens the setup window when setup is incomplete or that window is
                    // already open; otherwise it opens the settings page found above.
                    if (!runtime.IsSetupComplete || runtime.SetupWindowOpen)
                        App.ShowSetup();
                    else
                        App.ShowSettings(settingsPage);
                });
        RefreshNotices();
        RefreshTaskbar();
        RefreshClock();
        RefreshClocks();
    }

    /// <summary>
    /// The app problem, when present, comes first, followed by the recordings' notices.
    /// </summary>
    void RefreshNotices() => bell.Show([.. appProblem is null ? Array.Empty<AppNotice>() : [appProblem], .. recordings.Notices()]);

    void ShowMeeting(string directory)
    {
        SetPanel(Panel.Recordings);
        recordings.OpenRecording(directory);
    }

    /// <summary>
    /// Only writes while recording; otherwise the text is hidden and left as it was.
    /// </summary>
    void RefreshClock()
    {
        var state = StateNow;
        if (state.IsRecording)
            time.Text = RecordingDisplay.Clock(state.Elapsed(DateTimeOffset.Now));
    }

    /// <summary>
    /// Timers run only while the window is shown and not minimized. The welcome view is also held
    /// back while an overlay has disabled the workspace or a recording is running.
    /// </summary>
    void RefreshClocks()
    {
        var state = StateNow;
        var active = IsVisible && WindowState != WindowState.Minimized;
        recordings.SetWelcomeActive(active && workspace.IsEnabled && !state.IsRecording);
        clock.IsEnabled = active && state.IsRecording && !state.IsPaused;
        var metering = clock.IsEnabled && showcaseState is null;
        if (metering && !meterClock.IsEnabled)
            runtime.TakeMicrophonePeak();  // discard the window before the first repaint
        meterClock.IsEnabled = metering;
        if (!metering)
            microphoneLevel = showcaseState is null ? 0 : 0.7;
        meter.Update(microphoneLevel, state.IsPaused);
    }

    void RefreshMicrophoneLevel()
    {
        // The square root lifts quiet signals, so a peak of 0.04 reads as 0.2, and the value is
        // capped at 1.
        var peak = Math.Min(1, Math.Sqrt(runtime.TakeMicrophonePeak()));
        // The level falls by at most 0.04 per tick, so a full meter drains in 25 ticks, about 0.8
        // s at 33 ms, unless a louder peak arrives.
        microphoneLevel = Math.Max(peak, microphoneLevel - 0.04);
        meter.Update(microphoneLevel, false);
    }

    /// <summary>
    /// The window is in the taskbar when the setting asks for it, and always while minimized.
    /// </summary>
    void RefreshTaskbar() => ShowInTaskbar = runtime.Settings.TaskbarIcon || WindowState == WindowState.Minimized;

    /// <summary>
    /// Refreshes, restores a minimized window and shows a hidden one. ShowActivated is true only
    /// for that Show, and the finally block restores it even if Show throws.
    /// </summary>
    public void Reveal()
    {
        Refresh();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        if (!IsVisible)
        {
            var activate = ShowActivated;
            ShowActivated = true;
            try { Show(); }
            finally { ShowActivated = activate; }
        }
        Activate();
    }

    void RequestClose()
    {
        // Ignored once closing is allowed, during dispatcher shutdown, or while the confirmation
        // is already open.
        if (allowClose || Dispatcher.HasShutdownStarted || closeConfirmation.IsOpen)
            return;
        // The window might be hidden in the tray; the dialog needs to be visible, in front and
        // taking input: reveal the window before asking.
        if (!IsVisible || WindowState == WindowState.Minimized)
            Reveal();
        if (liteModeNotice.IsOpen)
            DismissLiteModeNotice();
        // With the setup notice open, the focus to restore is the one from before it.
        focusBeforeClose = setupDownloadNotice.IsOpen ? focusBeforeSetupDownloads : Keyboard.FocusedElement;
        // The setup notice is hidden without being marked postponed, so ShowNextNotice brings it
        // back after the close is cancelled.
        if (setupDownloadNotice.IsOpen)
            HideSetupDownloadNotice();
        // The workspace is disabled before RefreshClocks so the welcome view is paused while the
        // dialog is up.
        workspace.IsEnabled = false;
        RefreshClocks();
        // The current recording state is passed to the confirmation.
        closeConfirmation.Show(StateNow.IsRecording);
    }

    /// <summary>
    /// Keyboard.Focus returns the element that actually received focus; when that is not the saved
    /// target, or nothing was saved, focus goes to the close button.
    /// </summary>
    void CancelClose()
    {
        closeConfirmation.Hide();
        workspace.IsEnabled = true;
        RefreshClocks();
        if (focusBeforeClose is not { } target || Keyboard.Focus(target) != target)
            closeButton.Focus();
        focusBeforeClose = null;
        ShowNextNotice();
    }

    internal void ShowSetupDownloadNotice(Func<Task<bool>> startDownloads)
    {
        // Only the first callback is kept while one is waiting; later calls just ask for the next
        // notice.
        startSetupDownloads ??= startDownloads;
        ShowNextNotice();
    }

    async Task ConfirmSetupDownloadsAsync()
    {
        // When the callback reports failure the notice stays open and the callback is kept for
        // another try.
        if (startSetupDownloads is not { } startDownloads || !await startDownloads())
            return;
        startSetupDownloads = null;
        HideSetupDownloadNotice();
        // The workspace stays disabled if the close confirmation opened in the meantime.
        if (!closeConfirmation.IsOpen)
        {
            workspace.IsEnabled = true;
            RefreshClocks();
            if (focusBeforeSetupDownloads is not { } target || Keyboard.Focus(target) != target)
                settingsButton.Focus();
        }
        focusBeforeSetupDownloads = null;
        ShowNextNotice();
    }

    void HideSetupDownloadNotice()
    {
        setupDownloadNotice.Hide();
        recordings.DownloadIndicator.SetSetupNoticeAnchor(false);
    }

    /// <summary>
    /// Chooses in order: active local downloads show their progress; a waiting setup start reopens
    /// its notice, even after a postpone; otherwise the transcription settings page opens.
    /// </summary>
    void ShowModelDownloads()
    {
        if (runtime.ActiveLocalModelDownloads().Length > 0)
        {
            recordings.DownloadIndicator.ShowProgress();
            return;
        }
        if (startSetupDownloads is not null)
        {
            setupDownloadsPostponed = false;
            ShowNextNotice();
            return;
        }
        OpenSettings("transcription");
    }

    void DismissSetupDownloadNotice()
    {
        // Postponed notices are skipped by ShowNextNotice until ShowModelDownloads clears the
        // flag.
        setupDownloadsPostponed = true;
        HideSetupDownloadNotice();
        if (!closeConfirmation.IsOpen)
        {
            workspace.IsEnabled = true;
            RefreshClocks();
            if (focusBeforeSetupDownloads is not { } target || Keyboard.Focus(target) != target)
                settingsButton.Focus();
        }
        focusBeforeSetupDownloads = null;
        // Let the next waiting notice follow.
        Dispatcher.InvokeAsync(ShowNextNotice);
    }

    internal void ShowLiteModeNotice()
    {
        // A second request while the notice is open is ignored; otherwise it is queued behind any
        // setup notice.
        if (liteModeNotice.IsOpen)
            return;
        liteModeNoticePending = true;
        ShowNextNotice();
    }

    // One blocking notice at a time, in importance order: the setup downloads > the
    // lite-mode notice > the update. None of them preempts another: a deferred one waits
    // its turn when the user is done.
    void ShowNextNotice()
    {
        // Nothing new appears while the window is hidden, while closing, or while any overlay is
        // already open; each overlay's close path calls back here.
        if (!IsVisible || allowClose || Dispatcher.HasShutdownStarted || closeConfirmation.IsOpen
            || setupDownloadNotice.IsOpen || liteModeNotice.IsOpen || updateOffer.IsOpen)
            return;
        if (startSetupDownloads is not null && !setupDownloadsPostponed)
        {
            recordings.DownloadIndicator.SetSetupNoticeAnchor(true);
            // The focus is captured before the workspace is disabled, to restore it afterwards.
            focusBeforeSetupDownloads = Keyboard.FocusedElement;
            // The setup and lite-mode notices disable the workspace; the update offer below leaves
            // it enabled.
            workspace.IsEnabled = false;
            RefreshClocks();
            setupDownloadNotice.Show();
            return;
        }
        if (liteModeNoticePending)
        {
            liteModeNoticePending = false;
            focusBeforeLiteMode = Keyboard.FocusedElement;
            workspace.IsEnabled = false;
            RefreshClocks();
            liteModeNotice.Show();
        }
        else if (pendingUpdate is { } update)
        {
            // Cleared before showing, so the same update is offered once unless a new one is
            // reported.
            pendingUpdate = null;
            updateOffer.Show(update, UpdateService.CurrentVersion);
        }
    }

    /// <summary>
    /// Re-enables the workspace, restores the saved focus or falls back to the record button, then
    /// queues the next notice.
    /// </summary>
    void DismissLiteModeNotice()
    {
        liteModeNotice.Hide();
        workspace.IsEnabled = true;
        RefreshClocks();
        if (focusBeforeLiteMode is not { } target || Keyboard.Focus(target) != target)
            record.Focus();
        focusBeforeLiteMode = null;
        Dispatcher.InvokeAsync(ShowNextNotice);
    }

    /// <summary>
    /// After this call OnClosing lets the window close, and no more notices or close confirmations
    /// appear.
    /// </summary>
    public void AllowClose()
    {
        allowClose = true;
    }

    /// <summary>
    /// Every close attempt before AllowClose is cancelled and turned into RequestClose. It is
    /// posted to the dispatcher so the confirmation opens after the Closing event completes.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (!allowClose)
        {
            e.Cancel = true;
            Dispatcher.InvokeAsync(RequestClose);
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// The two contents the drawer can show.
    /// </summary>
    enum Panel { Recordings, Settings }
}

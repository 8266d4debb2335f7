/*
 * Implements a toolbar button that appears while local model downloads are active, or while a
 * setup notice anchors to it. It subscribes to the runtime's progress event only while loaded, and
 * each event queues a refresh on the dispatcher. The refresh re-reads the runtime's full list of
 * active downloads and sets visibility, the inline bar and the status text. Clicking toggles a
 * popup holding a ModelDownloadStrip with one row per download. With no downloads but the anchor
 * set, a click raises StartRequested instead.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Telranex.Core.Localization;

namespace Telranex.App;

internal sealed class ModelDownloadIndicator : Button
{
    private readonly TelranexRuntime runtime;
    private readonly Popup progressPopup;
    private readonly ProgressBar toolbarProgress = new() { Width = 38, Height = 4, VerticalAlignment = VerticalAlignment.Center, Margin = new(7, 0, 0, 0) };
    private readonly TextBlock toolbarStatus = new() { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new(7, 0, 0, 0) };
    /// <summary>
    /// Holds the action returned by Ui.TrackOwner; Unloaded invokes it and then clears it, so a
    /// later load starts fresh.
    /// </summary>
    private Action untrackOwner;
    /// <summary>
    /// While true, the button stays visible even with no downloads, its inline bar and text are
    /// hidden, and clicks can raise StartRequested.
    /// </summary>
    private bool setupNoticeAnchor;
    public ModelDownloadIndicator(TelranexRuntime runtime)
    {
        this.runtime = runtime;
        MinWidth = MinHeight = 36;
        Padding = new(8, 0, 8, 0);
        VerticalAlignment = VerticalAlignment.Center;
        Visibility = Visibility.Collapsed;
        SetResourceReference(StyleProperty, "QuietButton");
        AutomationProperties.SetName(this, Localized.T("Model download progress", "Avanzamento del download dei modelli"));
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(DownloadIcon("TelranexInk"));
        panel.Children.Add(toolbarProgress);
        panel.Children.Add(toolbarStatus);
        Content = panel;
        var border = Ui.Box(new ModelDownloadStrip(runtime) { Width = 252 });
        border.Padding = new(12, 12, 12, 6);
        progressPopup = new() { Child = border, AllowsTransparency = true, Placement = PlacementMode.Bottom, PlacementTarget = this, VerticalOffset = 6, StaysOpen = true };
        Click += (_, _) =>
        {
            // RefreshVisibility re-reads the downloads first, so a popup is never toggled open for
            // downloads that have already finished.
            if (RefreshVisibility()) progressPopup.IsOpen = !progressPopup.IsOpen;
            else if (setupNoticeAnchor) StartRequested?.Invoke(this, EventArgs.Empty);
        };
        // The popup has StaysOpen set and does not close on outside clicks, so losing focus is
        // what dismisses it.
        LostKeyboardFocus += (_, _) => progressPopup.IsOpen = false;
        PreviewKeyDown += (_, args) =>
        {
            // Escape is consumed only when it actually closes the popup, so other Escape handling
            // still runs otherwise.
            if (args.Key != Key.Escape || !progressPopup.IsOpen) return;
            progressPopup.IsOpen = false;
            args.Handled = true;
        };
        // Subscribing here rather than in the constructor pairs with the removal in Unloaded, so
        // repeated load and unload cycles neither leak nor double the handler.
        Loaded += (_, _) =>
        {
            var window = Window.GetWindow(this);
            // Without a hosting window, no tracking is set up and untrackOwner stays null.
            if (window is not null) untrackOwner = Ui.TrackOwner(window, progressPopup, () => Ui.FollowTarget(progressPopup), this);
            runtime.DownloadProgressChanged += OnProgressChanged;
            RefreshVisibility();
        };
        Unloaded += (_, _) =>
        {
            untrackOwner?.Invoke();
            untrackOwner = null;
            runtime.DownloadProgressChanged -= OnProgressChanged;
            progressPopup.IsOpen = false;
        };
    }
    internal static string ShowDownloadsLabel => Localized.T("Show downloads", "Mostra download");
    internal event EventHandler StartRequested;
    internal static Path DownloadIcon(string color)
    {
        var icon = new Path
        {
            Data = Geometry.Parse("M9,2 V12 M5,8 L9,12 L13,8 M3,12 V16 H15 V12"),
            Width = 17,
            Height = 17,
            Stretch = Stretch.Uniform,
            StrokeThickness = 1.25,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round
        };
        icon.SetResourceReference(Shape.StrokeProperty, color);
        return icon;
    }

    internal void SetSetupNoticeAnchor(bool visible)
    {
        setupNoticeAnchor = visible;
        // Showing the anchor closes any open popup, so the popup and the setup notice are never
        // both shown.
        if (visible) progressPopup.IsOpen = false;
        RefreshVisibility();
    }

    internal void ShowProgress()
    {
        // Does nothing before load or when nothing is downloading; focusing first lets
        // LostKeyboardFocus close the popup later.
        if (!IsLoaded || !RefreshVisibility()) return;
        Focus();
        progressPopup.IsOpen = true;
    }

    /// <summary>
    /// The event payload is ignored because each refresh reads the whole snapshot; the IsLoaded
    /// check drops refreshes queued before an unload.
    /// </summary>
    private void OnProgressChanged(object sender, DownloadProgress progress) => Dispatcher.InvokeAsync(() => { if (IsLoaded) RefreshVisibility(); }, DispatcherPriority.Background);

    private bool RefreshVisibility()
    {
        var downloads = runtime.ActiveLocalModelDownloads();
        var any = downloads.Length != 0;
        if (!any) progressPopup.IsOpen = false;
        Visibility = any || setupNoticeAnchor ? Visibility.Visible : Visibility.Collapsed;
        // For example, one download with Total 200 and Received 50 shows the bar at 25 and the
        // text "25%". Two downloads hide the bar and show "2 downloading". A single download with
        // Total 0 also hides the bar and falls to the count text.
        toolbarProgress.Visibility = !setupNoticeAnchor && downloads is [DownloadProgress { Total: > 0 }] ? Visibility.Visible : Visibility.Collapsed;
        toolbarStatus.Visibility = !setupNoticeAnchor && any ? Visibility.Visible : Visibility.Collapsed;
        if (downloads is [DownloadProgress { Total: > 0 } single])
        {
            toolbarProgress.Value = single.Percentage;
            toolbarStatus.Text = $"{single.Percentage}%";
        }
        else if (any) toolbarStatus.Text = Localized.T($"{downloads.Length} downloading", $"{downloads.Length} in download");
        return any;
    }
}

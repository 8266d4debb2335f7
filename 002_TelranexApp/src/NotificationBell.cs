/*
 * Shows a toolbar bell button with a count badge that opens a popup listing app notices; each
 * notice can be dismissed, run through its own action button, or clicked to ask for its meeting.
 * Show stores the latest notices, Visible filters out dismissed keys, and Refresh updates the
 * badge, tooltip and accessible name, rings the bell when a key appears that was not visible
 * before, and rebuilds the list if the popup is open. Build and Item recreate every row from
 * scratch, so no row state survives a refresh. A custom placement callback sets the popup beside
 * the bell, and AlignPointer then moves the rotated square so it points at the bell's centre;
 * Follow repeats both when Ui.TrackOwner calls it.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Telranex.Core.Localization;
using Point = System.Windows.Point;

namespace Telranex.App;

internal sealed class NotificationBell : Button
{
    const string BellShape = "M6,8 A6,6 0 0 1 18,8 C18,15 21,17 21,17 H3 C3,17 6,15 6,8 Z M10.3,21 A1.94,1.94 0 0 0 13.7,21";
    const string CloseShape = "M6,6 L18,18 M18,6 L6,18";
    const string ClearAllShape = "M3,12.5 L7,16.5 L15,8 M11,16.5 L19,8";
    const double CardWidth = 380;

    readonly RotateTransform swing = new();
    readonly Border badge;
    readonly TextBlock count = new()
    {
        FontSize = 10,
        FontWeight = FontWeights.SemiBold,
        Foreground = Brushes.White,
        HorizontalAlignment = HorizontalAlignment.Center
    };
    readonly Popup popup;
    readonly StackPanel list = new();
    readonly Button clearAll;
    readonly Border card;
    readonly Border pointer;
    /// <summary>
    /// Keys the user dismissed. Show trims this set to keys still present, so a notice that leaves
    /// and later returns under the same key is visible again.
    /// </summary>
    readonly HashSet<string> dismissed = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys that were visible at the last Refresh. Each Refresh compares against this set to decide
    /// whether to ring, then replaces it.
    /// </summary>
    HashSet<string> shown = new(StringComparer.Ordinal);
    IReadOnlyList<AppNotice> notices = [];
    /// <summary>
    /// Undo action returned by Ui.TrackOwner, kept so Unloaded can stop tracking the owner window.
    /// </summary>
    Action? untrackOwner;

    /// <summary>
    /// Raised with a notice's Directory string when its row is clicked outside any button; the
    /// popup is closed first.
    /// </summary>
    internal event Action<string>? MeetingRequested;

    public NotificationBell()
    {
        SetResourceReference(StyleProperty, "QuietButton");
        Height = MinHeight = 36;
        Width = 36;
        MinWidth = 0;
        Padding = new Thickness(0);
        Margin = new Thickness(0, 0, 8, 0);
        VerticalAlignment = VerticalAlignment.Center;

        var icon = Ui.LineIcon(BellShape, "TelranexInk", 18);
        icon.RenderTransform = swing;
        // Rotating about a point near the top centre makes the icon rock from its crown rather
        // than spin about its middle.
        icon.RenderTransformOrigin = new Point(0.5, 0.1);

        count.VerticalAlignment = VerticalAlignment.Center;
        // The negative margins push the badge 7 up and 9 right past the 20x20 grid's corner. It is
        // not hit-testable, so clicks on it reach the bell, and it stays collapsed until Refresh
        // finds visible notices.
        badge = new Border
        {
            Child = count,
            Width = 17,
            Height = 17,
            CornerRadius = new CornerRadius(8.5),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -7, -9, 0),
            BorderThickness = new Thickness(1.5),
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false
        };
        badge.SetResourceReference(Border.BackgroundProperty, "TelranexBrand");
        badge.SetResourceReference(Border.BorderBrushProperty, "TelranexCard");

        Content = new Grid { Width = 20, Height = 20, Children = { icon, badge } };

        var title = Ui.Title(Localized.T("Notifications", "Notifiche"));
        title.FontSize = 20;
        title.FontWeight = FontWeights.SemiBold;
        title.VerticalAlignment = VerticalAlignment.Center;
        title.SetResourceReference(TextBlock.ForegroundProperty, "TelranexInk");

        var emblem = new Border
        {
            Width = 42,
            Height = 42,
            CornerRadius = new CornerRadius(21),
            Margin = new Thickness(0, 0, 12, 0),
            Background = new SolidColorBrush(Color.FromRgb(238, 240, 255)),
            Child = Ui.LineIcon(BellShape, "TelranexBrand", 20)
        };

        clearAll = IconButton(ClearAllShape, Localized.T("Dismiss all", "Ignora tutte"), 18);
        clearAll.VerticalAlignment = VerticalAlignment.Center;
        // Visible returns a new list, so adding to dismissed inside the loop does not disturb the
        // enumeration. One Refresh then follows for the whole batch.
        clearAll.Click += (_, _) =>
        {
            foreach (var notice in Visible) Forget(notice);
            Refresh();
        };

        DockPanel.SetDock(emblem, Dock.Left);
        DockPanel.SetDock(clearAll, Dock.Right);
        // The last DockPanel child fills the remaining space, so the title takes the width between
        // the emblem and the clear-all button.
        var header = new DockPanel
        {
            Margin = new Thickness(0, 0, 0, 10),
            Children = { emblem, clearAll, title }
        };

        var scroll = new ScrollViewer
        {
            Content = list,
            MaxHeight = 420,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        DockPanel.SetDock(header, Dock.Top);
        // The header docks at the top and the scroll viewer, added last, fills the rest; its 420
        // cap makes long lists scroll instead of growing the card.
        card = Ui.Box(
            new DockPanel { Children = { header, scroll } });
        card.Width = CardWidth;
        card.Padding = new Thickness(18, 18, 14, 8);
        card.Effect = new DropShadowEffect { BlurRadius = 20, ShadowDepth = 4, Opacity = 0.17 };

        pointer = new Border
        {
            Width = 10,
            Height = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -5, 13, 0),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform(45)
        };
        pointer.SetResourceReference(Border.BackgroundProperty, "TelranexCard");

        // The 12-unit margin inside the transparent popup leaves room for the drop shadow and for
        // the pointer, which sits 5 units above the card's top. At 150% scaling, a 36-wide bell
        // reports 54 device pixels, so ratio is 1.5 and the 12 and 4 offsets become 18 and 6.
        // StaysOpen keeps outside clicks from closing it; only the bell, Escape, row actions and
        // Unloaded do.
        popup = new Popup
        {
            Child = new Grid
            {
                Margin = new Thickness(12),
                Children = { card, pointer }
            },
            AllowsTransparency = true,
            PlacementTarget = this,
            Placement = PlacementMode.Custom,
            CustomPopupPlacementCallback = (popupSize, targetSize, _) =>
            {
                // The sizes given here are in device pixels, so the fixed offsets
                // are scaled by the ratio between device pixels and the bell's width.
                var ratio = ActualWidth > 0 ? targetSize.Width / ActualWidth : 1;
                // Offsets are from the bell's top-left. The popup's right edge sits 12 units right
                // of the bell's right edge, cancelling the 12-unit margin around the card, and its
                // top sits 4 units above the bell's bottom so the pointer overlaps the bell.
                return [new CustomPopupPlacement(
                    new Point(targetSize.Width - popupSize.Width + 12 * ratio, targetSize.Height - 4 * ratio),
                    PopupPrimaryAxis.Horizontal)];
            },
            StaysOpen = true
        };
        // Aligning is deferred to Loaded priority so the card has been laid out and has an
        // ActualWidth and a presentation source.
        popup.Opened += (_, _) => Dispatcher.InvokeAsync(AlignPointer, System.Windows.Threading.DispatcherPriority.Loaded);
        // The list is built just before opening so it shows the current notices; when the popup is
        // already open, a click only closes it.
        Click += (_, _) =>
        {
            if (!popup.IsOpen) Build();
            popup.IsOpen = !popup.IsOpen;
        };
        PreviewKeyDown += (_, args) =>
        {
            // Escape is consumed only while the popup is open, so otherwise it keeps its normal
            // meaning elsewhere.
            if (args.Key != Key.Escape || !popup.IsOpen) return;
            popup.IsOpen = false;
            args.Handled = true;
        };
        Loaded += (_, _) =>
        {
            if (Window.GetWindow(this) is { } owner)
                untrackOwner = Ui.TrackOwner(owner, popup, Follow, this);
        };
        Unloaded += (_, _) =>
        {
            untrackOwner?.Invoke();
            untrackOwner = null;
            popup.IsOpen = false;
        };
        // Sets the initial tooltip, accessible name and hidden badge. Ring cannot fire here, since
        // there are no notices yet and the bell is not loaded.
        Refresh();
    }

    internal bool IsOpen => popup.IsOpen;

    /// <summary>
    /// Keeps the order of the supplied notices and builds a fresh list on each call.
    /// </summary>
    internal IReadOnlyList<AppNotice> Visible => [.. notices.Where(notice => !dismissed.Contains(notice.Key))];

    internal void Show(IReadOnlyList<AppNotice> current)
    {
        notices = current;
        // Example: with dismissed {a, b} and current keys {b, c}, dismissed becomes {b}, leaving c
        // visible.
        dismissed.IntersectWith(current.Select(notice => notice.Key));
        Refresh();
    }

    void Refresh()
    {
        // Example: shown {a, b} and visible {b, c} rings, because c is new; going from {a, b} to
        // {b} does not ring. Twelve visible notices show the badge text 9+.
        var visible = Visible;
        var keys = visible.Select(notice => notice.Key).ToHashSet(StringComparer.Ordinal);
        if (keys.Except(shown).Any()) Ring();
        shown = keys;

        count.Text = visible.Count > 9 ? "9+" : visible.Count.ToString(System.Globalization.CultureInfo.CurrentCulture);
        badge.Visibility = visible.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        var name = visible.Count == 0 ? Localized.T("Notifications", "Notifiche")
            : visible.Count == 1 ? Localized.T("1 notification", "1 notifica")
            : Localized.T($"{visible.Count} notifications", $"{visible.Count} notifiche");
        ToolTip = name;
        AutomationProperties.SetName(this, name);
        if (popup.IsOpen) Build();
    }

    void Ring()
    {
        // Drawing seven keyframes after someone has asked that motion be turned
        // off would spend processing on a distraction they said they don't
        // want. The badge itself still says what happened.
        if (!IsLoaded || !SystemParameters.ClientAreaAnimation) return;

        // The keyframes swing 18, -15, 11, -7 and 3 degrees, decaying to rest at 760 ms, then hold
        // at 0 for the last 140 ms of the 900 ms run. Starting a new animation replaces one still
        // running.
        var shake = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(900) };
        foreach (var (degrees, ms) in new (double degrees, int ms)[]
            { (0, 0), (18, 90), (-15, 220), (11, 350), (-7, 480), (3, 610), (0, 760) })
        {
            shake.KeyFrames.Add(new EasingDoubleKeyFrame(degrees, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms)), new SineEase()));
        }
        swing.BeginAnimation(RotateTransform.AngleProperty, shake);

        var pop = new DoubleAnimation(.6, 1, TimeSpan.FromMilliseconds(320))
        {
            EasingFunction = new BackEase { Amplitude = .6, EasingMode = EasingMode.EaseOut }
        };
        // A fresh scale transform is used on each ring. The badge grows from 0.6 to full size,
        // with BackEase adding a slight overshoot.
        var scale = new ScaleTransform();
        badge.RenderTransformOrigin = new Point(.5, .5);
        badge.RenderTransform = scale;
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, pop);
    }

    /// <summary>
    /// Calls the notice's own Dismiss callback, if it has one, each time it is forgotten. Callers
    /// follow with Refresh, which recomputes shown and the badge.
    /// </summary>
    void Forget(AppNotice notice)
    {
        dismissed.Add(notice.Key);
        shown.Remove(notice.Key);
        notice.Dismiss?.Invoke();
    }

    void Build()
    {
        list.Children.Clear();
        var visible = Visible;
        // The clear-all button is hidden when there is nothing to dismiss.
        clearAll.Visibility = visible.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (visible.Count == 0)
        {
            // A left margin of 54 lines the text up with the title: the 42-wide emblem plus its
            // 12-unit right margin.
            var empty = new TextBlock
            {
                Text = Localized.T("Nothing new.", "Nessuna novità."),
                FontSize = 13,
                Margin = new Thickness(54, 0, 0, 12)
            };
            empty.SetResourceReference(TextBlock.ForegroundProperty, "TelranexMuted");
            list.Children.Add(empty);
            return;
        }

        foreach (var notice in visible) list.Children.Add(Item(notice));
    }

    /// <summary>
    /// Builds one row: a tone-coloured dot, an optional meeting name, the notice text, an optional
    /// action button and a dismiss button. A Directory on the notice also makes the whole row a
    /// link to its meeting.
    /// </summary>
    FrameworkElement Item(AppNotice notice)
    {
        var dot = new Ellipse
        {
            Width = 8,
            Height = 8,
            Margin = new Thickness(0, 6, 12, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        dot.SetResourceReference(Shape.FillProperty, notice.Tone == Ui.Tone.Critical ? "TelranexRecord" : "TelranexBrand");

        var text = new StackPanel();
        if (notice.Meeting is { Length: > 0 } meeting)
        {
            var name = new TextBlock
            {
                Text = meeting,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 0, 2)
            };
            name.SetResourceReference(TextBlock.ForegroundProperty, "TelranexBrand");
            text.Children.Add(name);
        }
        var body = new TextBlock { Text = notice.Text, FontSize = 13, TextWrapping = TextWrapping.Wrap };
        body.SetResourceReference(TextBlock.ForegroundProperty, notice.Tone == Ui.Tone.Critical ? Ui.Critical : "TelranexInk");
        text.Children.Add(body);

        // The action button appears whenever the notice has an Action label, but it is enabled
        // only when Run is set; clicking it closes the popup before running.
        if (notice.Action is { } verb)
        {
            var act = new Button
            {
                Content = verb,
                FontSize = 13,
                MinHeight = 28,
                Padding = new Thickness(12, 2, 12, 3),
                Margin = new Thickness(0, 8, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                IsEnabled = notice.Run is not null
            };
            act.SetResourceReference(StyleProperty, "QuietButton");
            act.SetResourceReference(ForegroundProperty, "TelranexBrand");
            act.Click += (_, _) =>
            {
                popup.IsOpen = false;
                notice.Run?.Invoke();
            };
            text.Children.Add(act);
        }

        var dismiss = IconButton(CloseShape, Localized.T("Dismiss", "Ignora"), 14);
        dismiss.VerticalAlignment = VerticalAlignment.Top;
        dismiss.Click += (_, _) =>
        {
            // Refresh rebuilds this list while the popup is open, so the row disappears right
            // away.
            Forget(notice);
            Refresh();
        };

        DockPanel.SetDock(dot, Dock.Left);
        DockPanel.SetDock(dismiss, Dock.Right);
        var row = new Border
        {
            Child = new DockPanel { Children = { dot, dismiss, text } },
            Padding = new Thickness(4, 12, 0, 12),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Background = Brushes.Transparent
        };
        row.SetResourceReference(Border.BorderBrushProperty, "TelranexStroke");
        if (notice.Directory is { } directory)
        {
            row.Cursor = Cursors.Hand;
            row.ToolTip = Localized.T("Open the meeting", "Apri la riunione");
            row.MouseEnter += (_, _) => row.SetResourceReference(Border.BackgroundProperty, "TelranexSurface");
            row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
            // Walks up from the clicked element, using the visual parent for visuals and the
            // logical parent otherwise, since text elements such as runs are not visuals. The walk
            // stops at the row; any button found on the way cancels the meeting request.
            row.MouseLeftButtonUp += (_, args) =>
            {
                // A row may carry its own verb; clicking it is not asking for the meeting.
                for (DependencyObject? node = args.OriginalSource as DependencyObject;
                     node is not null && node != row;
                     node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
                {
                    if (node is ButtonBase) return;
                }
                popup.IsOpen = false;
                MeetingRequested?.Invoke(directory);
            };
        }
        return row;
    }

    /// <summary>
    /// The label serves as both tooltip and automation name, so screen readers announce these
    /// icon-only buttons.
    /// </summary>
    static Button IconButton(string shape, string label, double size)
    {
        var button = new Button
        {
            Content = Ui.LineIcon(shape, "TelranexMuted", size),
            ToolTip = label,
            Width = 30,
            Height = 30,
            MinWidth = 0,
            MinHeight = 0,
            Padding = new Thickness(0)
        };
        button.SetResourceReference(StyleProperty, "PlainIconButton");
        AutomationProperties.SetName(button, label);
        return button;
    }

    /// <summary>
    /// Passed to Ui.TrackOwner; it re-places the popup through Ui.FollowTarget and then re-points
    /// the pointer.
    /// </summary>
    void Follow()
    {
        Ui.FollowTarget(popup);
        AlignPointer();
    }

    void AlignPointer()
    {
        if (!popup.IsOpen || !IsVisible || !card.IsVisible
            || PresentationSource.FromVisual(card)?.CompositionTarget is not { } composition) return;

        // Measure this screen, not its neighbour's, or the pointer drifts on a
        // monitor whose scale differs from the one we opened on.
        var bell = PointToScreen(new Point(ActualWidth / 2, 0));
        var origin = card.PointToScreen(new Point(0, 0));
        // Both points are in screen device pixels, so their horizontal gap is converted back to
        // layout units through the card's composition target.
        var x = composition.TransformFromDevice.Transform(new Vector(bell.X - origin.X, 0)).X;
        // The pointer's right margin puts its 10-wide centre under the bell. For example, a
        // 380-wide card with the bell centre 350 units from its left gives 380 - 350 - 5 = 25. The
        // margin is clamped to 12 through card width minus 22, and never below 12 when the card is
        // narrow.
        var margin = Math.Clamp(card.ActualWidth - x - pointer.Width / 2, 12, Math.Max(12, card.ActualWidth - 22));
        pointer.Margin = new Thickness(0, -5, margin, 0);
    }
}

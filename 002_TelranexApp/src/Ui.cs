using IOException = System.IO.IOException;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Telranex.Core.Localization;

namespace Telranex.App;

/// <summary>
/// The pieces the screens are built from: text, buttons, rows, cards and sections, icons, and the
/// few window and popup habits every screen shares. Colours and styles are looked up by key in the
/// theme, so each piece follows it.
/// </summary>
internal static class Ui
{
    /// <summary>How much a notice or banner asks of the reader.</summary>
    internal enum Tone { Warning, Critical }

    // The text colours by what they say.
    internal const string Primary = "TextFillColorPrimaryBrush";
    internal const string Secondary = "TextFillColorSecondaryBrush";
    internal const string Good = "TelranexGood";
    internal const string Critical = "TelranexRecordText";

    static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    internal static TextBlock Title(string text) => Text(text, 14, "TelranexInk");

    internal static TextBlock Detail(string text) => Text(text, 13, "TelranexMuted");

    internal static TextBlock Status(string text, string brushKey) => Text(text, 12, brushKey);

    static TextBlock Text(string text, double size, string brushKey)
    {
        var block = new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap };
        block.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        return block;
    }

    /// <summary>A glyph of the icon font that leads a row.</summary>
    internal static TextBlock Symbol(string glyph)
    {
        var symbol = Glyph(glyph, 20);
        symbol.SetResourceReference(TextBlock.ForegroundProperty, "TelranexInk");
        return symbol;
    }

    /// <summary>A menu item's icon; it takes the item's own text colour.</summary>
    internal static TextBlock MenuIcon(string glyph) => Glyph(glyph, 14);

    static TextBlock Glyph(string glyph, double size) => new()
    {
        Text = glyph,
        FontFamily = IconFont,
        FontSize = size,
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
    };

    internal static System.Windows.Controls.Button Styled(string text, string styleKey, Action action)
    {
        var button = new System.Windows.Controls.Button { Content = text };
        button.SetResourceReference(FrameworkElement.StyleProperty, styleKey);
        button.Click += (_, _) => action();
        return button;
    }

    internal static System.Windows.Controls.Button Button(string text, Action action) => Styled(text, "QuietButton", action);

    /// <summary>An on/off switch; its row shows the words, so the text is what a screen reader says.</summary>
    internal static CheckBox Switch(string text)
    {
        var toggle = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(toggle, text);
        return toggle;
    }

    /// <summary>
    /// A text box with its label above it, or, without <paramref name="labelAbove"/>, with the label
    /// written inside the empty box. The box sits in the grid's first cell.
    /// </summary>
    internal static (Grid Row, TextBox Input) Field(string label, double width, bool labelAbove = true)
    {
        var input = new TextBox
        {
            Width = width,
            MinHeight = 32,
            Padding = new Thickness(6, 0, 6, 0),
            FontSize = 14,
            VerticalContentAlignment = VerticalAlignment.Center,
            // A box of a set width keeps to the left under its label; a box with its hint inside
            // fills its cell, which its host sizes.
            HorizontalAlignment = labelAbove && !double.IsNaN(width) ? HorizontalAlignment.Left : HorizontalAlignment.Stretch,
        };
        input.SetResourceReference(Control.BorderBrushProperty, "TelranexStroke");
        AutomationProperties.SetName(input, label);
        var row = new Grid();
        var caption = Status(label, labelAbove ? "TelranexInk" : "TelranexFaint");
        if (labelAbove)
        {
            caption.FontSize = 13;
            caption.Margin = new Thickness(0, 0, 0, 4);
            row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            row.RowDefinitions.Add(new RowDefinition());
            Grid.SetRow(input, 1);
        }
        else
        {
            // The hint lies over the box until something is written in it.
            caption.FontSize = 14;
            caption.IsHitTestVisible = false;
            caption.TextWrapping = TextWrapping.NoWrap;
            caption.VerticalAlignment = VerticalAlignment.Center;
            caption.Margin = new Thickness(9, 0, 9, 0);
            input.TextChanged += (_, _) => caption.Visibility = input.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        row.Children.Add(input);
        row.Children.Add(caption);
        return (row, input);
    }

    /// <summary>
    /// One line of a card: a lead (a switch, an icon) on the left, the title with its detail under
    /// it, and the content (buttons, pickers) on the right.
    /// </summary>
    internal static Grid Row(FrameworkElement? lead, FrameworkElement? title, FrameworkElement? detail = null, params FrameworkElement?[] content)
    {
        var row = new Grid { Margin = new Thickness(16, 12, 16, 12) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (lead is not null)
        {
            lead.Margin = new Thickness(0, 0, 12, 0);
            lead.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(lead);
        }
        var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        if (title is not null) words.Children.Add(title);
        if (detail is not null)
        {
            detail.Margin = new Thickness(0, 2, 0, 0);
            words.Children.Add(detail);
        }
        Grid.SetColumn(words, 1);
        row.Children.Add(words);
        var end = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        foreach (var part in content)
        {
            if (part is null) continue;
            // Side by side parts keep a gap unless they bring their own margin.
            if (end.Children.Count > 0 && part.Margin == default) part.Margin = new Thickness(8, 0, 0, 0);
            part.VerticalAlignment = VerticalAlignment.Center;
            end.Children.Add(part);
        }
        Grid.SetColumn(end, 2);
        row.Children.Add(end);
        return row;
    }

    /// <summary>One card holding its children one under the other, ruled apart.</summary>
    internal static Border Box(params UIElement[] children)
    {
        // The children always sit in a panel, so a host can take one out again.
        var panel = new StackPanel();
        foreach (var child in children)
        {
            if (panel.Children.Count > 0)
            {
                var rule = new Border { Height = 1 };
                rule.SetResourceReference(Border.BackgroundProperty, "TelranexStroke");
                panel.Children.Add(rule);
            }
            panel.Children.Add(child);
        }
        var box = new Border { Child = panel, CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1) };
        box.SetResourceReference(Border.BackgroundProperty, "TelranexCard");
        box.SetResourceReference(Border.BorderBrushProperty, "TelranexStroke");
        return box;
    }

    /// <summary>Each item on a card of its own, the cards close together as one group.</summary>
    internal static StackPanel Cards(params UIElement[] items)
    {
        var cards = new StackPanel();
        foreach (var item in items)
        {
            var card = Box(item);
            if (cards.Children.Count > 0) card.Margin = new Thickness(0, 4, 0, 0);
            cards.Children.Add(card);
        }
        return cards;
    }

    /// <summary>Children one under the other, <paramref name="spacing"/> apart.</summary>
    internal static StackPanel Group(double spacing, params UIElement[] children)
    {
        var group = new StackPanel();
        foreach (var child in children)
        {
            if (group.Children.Count > 0 && child is FrameworkElement element)
            {
                var margin = element.Margin;
                element.Margin = new Thickness(margin.Left, margin.Top + spacing, margin.Right, margin.Bottom);
            }
            group.Children.Add(child);
        }
        return group;
    }

    /// <summary>A titled part of a page; the title is the first child.</summary>
    internal static StackPanel Section(string title, UIElement element)
    {
        var heading = new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
        heading.SetResourceReference(TextBlock.ForegroundProperty, "TelranexInk");
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level2);
        return new StackPanel { Children = { heading, element } };
    }

    internal static ScrollViewer Scroll(UIElement content) => new()
    {
        Content = content,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Focusable = false,
    };

    /// <summary>
    /// A strip across a page that says what is wrong, with a button for it; an
    /// <paramref name="action"/> banner's button is the accented one.
    /// </summary>
    internal static (Border Banner, TextBlock Text, System.Windows.Controls.Button Action) Banner(Tone tone, bool action = false)
    {
        var text = Status("", tone == Tone.Critical ? Critical : "TelranexWarnForeground");
        text.FontSize = 13;
        text.VerticalAlignment = VerticalAlignment.Center;
        var button = new System.Windows.Controls.Button { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        button.SetResourceReference(FrameworkElement.StyleProperty, action ? "AccentButton" : "QuietButton");
        DockPanel.SetDock(button, Dock.Right);
        var banner = new Border
        {
            Child = new DockPanel { Children = { button, text } },
            Padding = new Thickness(14, 10, 10, 10),
            CornerRadius = new CornerRadius(10),
        };
        banner.SetResourceReference(Border.BackgroundProperty, tone == Tone.Critical ? "TelranexRecordSoft" : "TelranexWarnSoft");
        return (banner, text, button);
    }

    /// <summary>A coloured dot before a short status text.</summary>
    internal static StackPanel Dot(string text, string colorKey, double size = 12)
    {
        var dot = new Ellipse { Width = 8, Height = 8, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        dot.SetResourceReference(Shape.FillProperty, colorKey);
        var label = Status(text, "TelranexMuted");
        label.FontSize = size;
        label.VerticalAlignment = VerticalAlignment.Center;
        return new StackPanel { Orientation = Orientation.Horizontal, Children = { dot, label } };
    }

    /// <summary>Points a brush property of the element at a theme key, and hands the element back.</summary>
    internal static T Brush<T>(T element, DependencyProperty property, string key) where T : FrameworkElement
    {
        element.SetResourceReference(property, key);
        return element;
    }

    /// <summary>
    /// A drawn icon on a 24-unit grid, <paramref name="size"/> wide. Without a key the lines take
    /// the text colour around them, as a menu item's does.
    /// </summary>
    internal static Viewbox LineIcon(string pathData, string? brushKey, double size = 16)
    {
        var path = new Path
        {
            Data = Geometry.Parse(pathData),
            StrokeThickness = 1.8,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
        };
        if (brushKey is null)
            path.SetBinding(Shape.StrokeProperty, new Binding { Path = new PropertyPath(TextElement.ForegroundProperty), RelativeSource = RelativeSource.Self });
        else
            path.SetResourceReference(Shape.StrokeProperty, brushKey);
        return new Viewbox { Width = size, Height = size, Child = new Canvas { Width = 24, Height = 24, Children = { path } } };
    }

    internal static Viewbox BackArrow() => LineIcon("M19,12 H5 M11,6 L5,12 L11,18", "TelranexInk", 16);

    /// <summary>The Telranex mark: three sound bars on the brand colour.</summary>
    internal static Viewbox Mark(double size)
    {
        var bars = new Path
        {
            Data = Geometry.Parse("M8,9 V15 M12,6 V18 M16,9 V15"),
            Stroke = Brushes.White,
            StrokeThickness = 2.2,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
        };
        var tile = new Border { Width = 24, Height = 24, CornerRadius = new CornerRadius(6), Child = new Canvas { Children = { bars } } };
        tile.SetResourceReference(Border.BackgroundProperty, "TelranexBrand");
        AutomationProperties.SetName(tile, "Telranex");
        return new Viewbox { Width = size, Height = size, Child = tile };
    }

    /// <summary>A turning arc; it turns only while it is shown.</summary>
    internal static Path Spinner(string brushKey)
    {
        var turn = new RotateTransform();
        var spinner = new Path
        {
            Data = Geometry.Parse("M8,2 A6,6 0 1 1 2,8"),
            Width = 16,
            Height = 16,
            StrokeThickness = 1.6,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = turn,
        };
        spinner.SetResourceReference(Shape.StrokeProperty, brushKey);
        var spin = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever };
        spinner.IsVisibleChanged += (_, _) => turn.BeginAnimation(RotateTransform.AngleProperty, spinner.IsVisible ? spin : null);
        return spinner;
    }

    /// <summary>The window's own background, text colour and font.</summary>
    internal static void Surface(Window window)
    {
        window.SetResourceReference(Control.BackgroundProperty, "TelranexSurface");
        window.SetResourceReference(Control.ForegroundProperty, "TelranexInk");
        window.FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        window.UseLayoutRounding = true;
    }

    /// <summary>
    /// Brings the window back within the screens when it opens or is restored, so a monitor taken
    /// away since never leaves it out of reach.
    /// </summary>
    internal static void KeepOnScreen(Window window)
    {
        void Fit()
        {
            if (window.WindowState != WindowState.Normal) return;
            var left = SystemParameters.VirtualScreenLeft;
            var top = SystemParameters.VirtualScreenTop;
            window.Left = Math.Max(left, Math.Min(window.Left, left + SystemParameters.VirtualScreenWidth - window.ActualWidth));
            window.Top = Math.Max(top, Math.Min(window.Top, top + SystemParameters.VirtualScreenHeight - window.ActualHeight));
        }
        window.Loaded += (_, _) => Fit();
        window.StateChanged += (_, _) => Fit();
    }

    /// <summary>The size asked for, or the work area where that is smaller; the window opens centred.</summary>
    internal static void FitToWorkArea(Window window, double width, double height)
    {
        var area = SystemParameters.WorkArea;
        window.Width = Math.Min(width, area.Width);
        window.Height = Math.Min(height, area.Height);
        window.MinWidth = Math.Min(window.MinWidth, window.Width);
        window.MinHeight = Math.Min(window.MinHeight, window.Height);
        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
    }

    /// <summary>The window an element is in, else the program's main window.</summary>
    internal static Window? OwnerOf(DependencyObject element) => Window.GetWindow(element) ?? Application.Current?.MainWindow;

    internal static void ShowError(Window? owner, string title, string message)
    {
        if (owner is null) MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
        else MessageBox.Show(owner, message, title, MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>
    /// Makes a change to the settings; false when it could not be saved (the file could not be
    /// written, or the value was refused), after telling the user why.
    /// </summary>
    internal static bool TryUpdate(Window? owner, Action change)
    {
        try
        {
            change();
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or ArgumentException or InvalidOperationException)
        {
            ShowError(owner, Localized.T("Couldn’t save the setting", "Impossibile salvare l’impostazione"), exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Keeps an open popup with its window: it follows the window as it moves or resizes, and
    /// closes when the window loses activation or a press lands anywhere in it but on the allowed
    /// elements (the popup's own button, say). Returns the action that undoes this.
    /// </summary>
    internal static Action TrackOwner(Window owner, Popup popup, Action? follow = null, params UIElement[] allow)
    {
        follow ??= () => FollowTarget(popup);
        EventHandler moved = (_, _) => { if (popup.IsOpen) follow(); };
        SizeChangedEventHandler resized = (_, _) => { if (popup.IsOpen) follow(); };
        EventHandler deactivated = (_, _) => popup.IsOpen = false;
        System.Windows.Input.MouseButtonEventHandler pressed = (_, _) =>
        {
            if (popup.IsOpen && !allow.Any(element => element.IsMouseOver)) popup.IsOpen = false;
        };
        owner.LocationChanged += moved;
        owner.SizeChanged += resized;
        owner.Deactivated += deactivated;
        owner.PreviewMouseDown += pressed;
        return () =>
        {
            owner.LocationChanged -= moved;
            owner.SizeChanged -= resized;
            owner.Deactivated -= deactivated;
            owner.PreviewMouseDown -= pressed;
        };
    }

    /// <summary>Places an open popup against its target again, after the target has moved.</summary>
    internal static void FollowTarget(Popup popup)
    {
        if (!popup.IsOpen) return;
        // A changed offset makes the popup work out its place anew.
        var offset = popup.HorizontalOffset;
        popup.HorizontalOffset = offset + 1;
        popup.HorizontalOffset = offset;
    }

    /// <summary>A size in whole megabytes: 467,300,000 bytes read "467 MB".</summary>
    internal static string Megabytes(long bytes) => string.Format(Localized.Culture, "{0:0} MB", bytes / 1_000_000.0);
}

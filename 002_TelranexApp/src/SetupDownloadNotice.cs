/*
 * Shows a WPF overlay that dims the window below a header and displays a card offering to start
 * model downloads, with a small rotated square acting as a pointer toward an anchor element. The
 * constructor builds the dimming layer and the card, and routes both Escape and clicks on the
 * dimmed area to the dismiss callback. Show makes the overlay visible, focuses the button and
 * subscribes to LayoutUpdated, so PositionPanel re-aligns the card under the anchor after each
 * layout pass. Hide unsubscribes before collapsing.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Telranex.Core.Localization;

namespace Telranex.App;

internal sealed class SetupDownloadNotice : Grid
{
    /// <summary>
    /// Distance from the card's right edge to the pointer's centre: the right margin of 19 plus
    /// half the 10-wide pointer gives 24, which keeps the pointer's tip under the anchor's centre.
    /// </summary>
    private const double PointerInset = 24;

    private readonly FrameworkElement anchor;
    private readonly Grid panel;
    private readonly Button start;

    internal SetupDownloadNotice(FrameworkElement anchor, double headerHeight, Func<Task> beginDownloads, Action dismiss)
    {
        this.anchor = anchor;
        Visibility = Visibility.Collapsed;
        Focusable = true;
        PreviewKeyDown += (_, args) =>
        {
            // Escape is handled only while the notice is open, so otherwise the key passes through
            // to other handlers.
            if (args.Key != Key.Escape || !IsOpen)
            {
                return;
            }
            args.Handled = true;
            dismiss();
        };
        // Cycling keeps Tab and Ctrl+Tab focus inside the notice instead of letting it move to the
        // page behind.
        KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Cycle);
        KeyboardNavigation.SetControlTabNavigation(this, KeyboardNavigationMode.Cycle);

        var title = Ui.Title(Localized.T("Model downloads", "Download dei modelli"));
        title.FontSize = 20;
        title.FontWeight = FontWeights.SemiBold;
        title.VerticalAlignment = VerticalAlignment.Center;
        title.SetResourceReference(TextBlock.ForegroundProperty, "TelranexInk");
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        AutomationProperties.SetName(this, title.Text);
        var summary = Ui.Detail(Localized.T("Telranex will download the missing models for transcribing meetings and generating summaries. The download requires an internet connection and continues in the background.", "Telranex scaricherà i modelli mancanti per trascrivere le riunioni e generare i riassunti. Il download richiede una connessione Internet e prosegue in background."));
        summary.SetResourceReference(TextBlock.ForegroundProperty, "TelranexMuted");
        start = new Button { Content = Localized.T("Start downloads", "Avvia download"), HorizontalAlignment = HorizontalAlignment.Left };
        start.SetResourceReference(StyleProperty, "AccentButton");
        AutomationProperties.SetHelpText(start, title.Text + ". " + summary.Text);
        start.Click += async (_, _) =>
        {
            // Ignores a click while a previous download start is still being awaited.
            if (!start.IsEnabled)
            {
                return;
            }
            start.IsEnabled = false;
            try
            {
                await beginDownloads();
            }
            finally
            {
                start.IsEnabled = true;
                if (IsOpen)
                {
                    start.Focus();
                }
            }
        };

        var icon = new Border
        {
            Width = 42,
            Height = 42,
            CornerRadius = new CornerRadius(21),
            Margin = new Thickness(0, 0, 12, 0),
            Background = new SolidColorBrush(Color.FromRgb(238, 240, 255)),
            Child = ModelDownloadIndicator.DownloadIcon("TelranexBrand")
        };
        var header = new DockPanel { Children = { icon, title } };
        var content = Ui.Box(Ui.Group(14, header, summary, start));
        content.Padding = new Thickness(18);
        content.Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            BlurRadius = 20,
            ShadowDepth = 4,
            Opacity = 0.17
        };
        var pointer = new Border
        {
            Width = 10,
            Height = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -5, 19, 0),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new System.Windows.Media.RotateTransform(45)
        };
        pointer.SetResourceReference(Border.BackgroundProperty, "TelranexCard");
        // This initial margin only places the card until PositionPanel runs after the first layout
        // pass.
        panel = new Grid
        {
            MaxWidth = 385,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(8, headerHeight + 60, 54, 8),
            Children = { content, pointer }
        };

        // Starts below the header, so the header stays uncovered. An alpha of 38 out of 255 makes
        // the tint about 15% opaque.
        var scrim = new Border
        {
            Margin = new Thickness(0, headerHeight, 0, 0),
            Background = new SolidColorBrush(Color.FromArgb(38, 15, 26, 51))
        };
        scrim.MouseLeftButtonDown += (_, args) =>
        {
            args.Handled = true;
            dismiss();
        };
        Children.Add(scrim);
        Children.Add(panel);
    }

    internal bool IsOpen => Visibility == Visibility.Visible;

    internal void Show()
    {
        Visibility = Visibility.Visible;
        LayoutUpdated += PositionPanel;
        // If the button cannot take focus, the Grid itself is focused so that Escape still reaches
        // PreviewKeyDown.
        if (!start.Focus())
        {
            Focus();
        }
    }

    internal void Hide()
    {
        LayoutUpdated -= PositionPanel;
        Visibility = Visibility.Collapsed;
    }

    private void PositionPanel(object? sender, EventArgs args)
    {
        // Until the anchor is visible and measured, the card keeps its previous margin.
        if (!anchor.IsVisible || anchor.ActualWidth == 0)
        {
            return;
        }
        // Gets the bottom-centre of the anchor in this overlay's coordinates.
        var location = anchor.TranslatePoint(new Point(anchor.ActualWidth / 2, anchor.ActualHeight), this);
        // For example, with ActualWidth 1000 and location.X 900, the right margin is 76, which
        // puts the pointer centre at 1000 - 76 - 24 = 900. Near the right edge, the margin is
        // clamped to 8.
        var margin = new Thickness(8, location.Y + 8, Math.Max(8, ActualWidth - location.X - PointerInset), 8);
        // Assigning the margin triggers another layout pass and another LayoutUpdated event.
        // Writing only when the value changes prevents an endless loop.
        if (panel.Margin != margin)
        {
            panel.Margin = margin;
        }
    }
}

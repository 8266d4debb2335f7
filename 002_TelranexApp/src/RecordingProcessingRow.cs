/*
 * Shows a recording's processing status as a row of icon, trimmed message and optional percent,
 * with a thin progress bar spanning a second grid row beneath. The constructor builds every part
 * and the row itself collapsed, and ties their colours to app resources or, under high contrast,
 * to system colour keys. Show then drives everything: an empty message hides the row and clears
 * its accessible text, while any other message chooses the icon, the progress display, the tooltip
 * and the automation text from the queued, progress and complete arguments.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Telranex.App;

internal sealed class RecordingProcessingRow : Grid {
    readonly Path spinner;
    readonly Path clock;
    readonly TextBlock statusMessage;
    readonly TextBlock percent;
    readonly ProgressBar progressBar;

    internal RecordingProcessingRow() {
        spinner = Ui.Spinner("TelranexBrand");
        clock = new Path {
            Name = "clock",
            Width = 16,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center,
            Data = Geometry.Parse("M8,1.7 A6.3,6.3 0 1 1 8,14.3 A6.3,6.3 0 1 1 8,1.7 M8,4.4 V8.1 L10.8,9.7"),
            StrokeThickness = 1.35,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Visibility = Visibility.Collapsed
        };
        statusMessage = new() { Name = "statusMessage", FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        percent = new() { Name = "percent", FontSize = 12, Margin = new(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        // Maximum is 1, so the bar's value is a fraction from 0 to 1 rather than a percentage.
        progressBar = new() { Name = "progressBar", Maximum = 1, Height = 5, MinHeight = 0, BorderThickness = new(0), Margin = new(0, 3, 0, 0), Visibility = Visibility.Collapsed };
        Visibility = Visibility.Collapsed;
        Margin = new(0, 4, 0, 0);
        Background = Brushes.Transparent;
        // The columns are the icon (auto), the message (star, so it takes the leftover width and
        // trims with an ellipsis) and the percent (auto).
        ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        ColumnDefinitions.Add(new());
        ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        // High contrast is checked only here, so the choice of resource keys is fixed for the
        // row's lifetime; the resource references still follow changes to whichever key was
        // chosen.
        object muted = SystemParameters.HighContrast ? SystemColors.WindowTextBrushKey : "TelranexMuted";
        object brand = SystemParameters.HighContrast ? SystemColors.HighlightBrushKey : "TelranexBrand";
        spinner.Name = "spinner";
        spinner.StrokeThickness = 1.4;
        spinner.SetResourceReference(Shape.StrokeProperty, brand);
        // A fading motion trail on the spinner.  Under high contrast it
        // is left out entirely.
        if (!SystemParameters.HighContrast)
            spinner.OpacityMask = new LinearGradientBrush(Color.FromArgb(80, 0, 0, 0), Colors.Black, 135);
        clock.SetResourceReference(Shape.StrokeProperty, muted);
        // Spinner and clock both sit in column 0 and overlap; Show keeps at most one of them
        // visible, and neither once complete.
        spinner.Margin = clock.Margin = new(0, 0, 6, 0);
        statusMessage.SetResourceReference(TextBlock.ForegroundProperty, muted);
        percent.SetResourceReference(TextBlock.ForegroundProperty, muted);
        progressBar.SetResourceReference(Control.ForegroundProperty, brand);
        // The track uses a system colour under high contrast.
        progressBar.SetResourceReference(Control.BackgroundProperty, SystemParameters.HighContrast ? SystemColors.ControlDarkBrushKey : "TelranexStroke");
        // A polite live setting lets screen readers announce each new status message without
        // interrupting.
        AutomationProperties.SetLiveSetting(statusMessage, AutomationLiveSetting.Polite);
        SetColumn(statusMessage, 1);
        SetColumn(percent, 2);
        SetRow(progressBar, 1);
        SetColumnSpan(progressBar, 3);
        Children.Add(spinner);
        Children.Add(clock);
        Children.Add(statusMessage);
        Children.Add(percent);
        Children.Add(progressBar);
    }

    internal void Show(string message, bool queued = false, double? progress = null, string? remaining = null, bool complete = false) {
        if (string.IsNullOrEmpty(message)) {
            Visibility = Visibility.Collapsed;
            ToolTip = null;
            AutomationProperties.SetName(this, "");
            AutomationProperties.SetHelpText(this, "");
            return;
        }
        statusMessage.Text = message;
        clock.Visibility = queued ? Visibility.Visible : Visibility.Collapsed;
        // A queued recording is not being worked on: the spinner rests
        // and the clock face shows instead.
        spinner.Visibility = queued || complete ? Visibility.Collapsed : Visibility.Visible;
        // A bar appears only for complete work or a fraction in [0, 1): progress 0.5 shows it,
        // while null, negative or 1.0 without complete hide it.
        bool progressVisible = !queued && (complete || progress is >= 0 and < 1);
        percent.Visibility = progressBar.Visibility = progressVisible ? Visibility.Visible : Visibility.Collapsed;
        string details = message;
        if (progressVisible) {
            // progress cannot be null here: when complete is false, the pattern above already
            // required a value.
            progressBar.Value = complete ? 1 : progress!.Value;
            // The percent is capped at 99 until completion, so 0.996 rounds to 100 but reads 99%;
            // only complete shows 100%.
            percent.Text = $"{(complete ? 100 : Math.Min(99, Math.Round(progressBar.Value * 100)))}%";
            details += " · " + percent.Text;
            if (!string.IsNullOrEmpty(remaining) && !complete)
                details += " · " + remaining;
            // Screen readers describe the determinate meter from
            // its name, not from its pixels.
            AutomationProperties.SetName(progressBar, message);
        }
        ToolTip = details;
        AutomationProperties.SetName(this, details);
        // Help text carries the remaining time only while progress is shown and unfinished; a null
        // remaining becomes empty.
        AutomationProperties.SetHelpText(this, progressVisible && !complete ? remaining ?? "" : "");
        Visibility = Visibility.Visible;
    }
}

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Telranex.Core.Localization;

namespace Telranex.App;

/// <summary>
/// Full-window overlay that asks before Telranex quits, warning when a meeting is still being
/// recorded. It starts collapsed; Cancel runs the cancel action and Quit the quit action, and the
/// overlay itself stays until the caller hides it.
/// </summary>
internal sealed class CloseConfirmation : Grid
{
    private readonly TextBlock message;
    private readonly Button quitButton;
    private readonly Button cancelButton;

    internal CloseConfirmation(Action cancel, Func<Task> quit)
    {
        Visibility = Visibility.Collapsed;
        Background = new SolidColorBrush(Color.FromArgb(0x38, 0x0F, 0x1A, 0x33));
        // Tab stays inside the dialog while it is open.
        KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Cycle);
        TextBlock title = Ui.Title(Localized.T("Quit Telranex?", "Uscire da Telranex?"));
        title.FontSize = 19;
        title.FontWeight = FontWeights.SemiBold;
        message = Ui.Detail("");
        message.Margin = new Thickness(0, 6, 0, 0);
        cancelButton = Ui.Styled(Localized.T("Cancel", "Annulla"), "QuietButton", cancel);
        quitButton = Ui.Styled(Localized.T("Quit", "Esci"), "AccentButton", () => _ = QuitAsync(quit));
        quitButton.Margin = new Thickness(8, 0, 0, 0);
        PreviewKeyDown += (_, args) =>
        {
            if (args.Key != Key.Escape || !cancelButton.IsEnabled) return;
            args.Handled = true;
            cancel();
        };
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(16, 4, 16, 16),
            Children = { cancelButton, quitButton },
        };
        TextBlock badge = Ui.Symbol("\uE7E8");
        badge.Width = 34;
        Border box = Ui.Box(Ui.Group(0,
            Ui.Row(new Border { Padding = new Thickness(0, 7, 0, 7), Child = badge }, title, message),
            actions));
        box.Width = 460;
        box.HorizontalAlignment = HorizontalAlignment.Center;
        box.VerticalAlignment = VerticalAlignment.Center;
        Children.Add(box);
    }

    internal bool IsOpen => Visibility == Visibility.Visible;

    private async Task QuitAsync(Func<Task> quit)
    {
        // Both buttons wait while quitting, so a second click can't start it again.
        quitButton.IsEnabled = cancelButton.IsEnabled = false;
        try { await quit(); }
        finally { quitButton.IsEnabled = cancelButton.IsEnabled = true; }
    }

    internal void Show(bool recording)
    {
        // Only a recording under way needs a word of warning.
        message.Text = recording
            ? Localized.T("A meeting is being recorded. Quitting stops the recording; what was recorded so far is kept.",
                "È in corso la registrazione di una riunione. Uscendo la registrazione si ferma; quanto registrato finora viene conservato.")
            : "";
        message.Visibility = recording ? Visibility.Visible : Visibility.Collapsed;
        quitButton.Content = recording ? Localized.T("Stop and quit", "Ferma ed esci") : Localized.T("Quit", "Esci");
        AutomationProperties.SetHelpText(cancelButton, message.Text);
        Visibility = Visibility.Visible;
        // Cancel takes the focus, so Enter never quits by accident.
        cancelButton.Focus();
    }

    internal void Hide() => Visibility = Visibility.Collapsed;
}

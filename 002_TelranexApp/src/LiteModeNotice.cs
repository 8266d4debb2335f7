/*
 * Shows a modal-style notice over the window, collapsed until Show is called: a translucent
 * backdrop with a centred 460-wide card holding an icon, title, message and one button. Both the
 * button and Escape call the dismiss action the caller supplies, and the notice never hides
 * itself, so that action must call Hide.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Telranex.Core.Localization;

namespace Telranex.App;

internal sealed class LiteModeNotice : Grid
{
    private readonly Button acknowledge;

    internal LiteModeNotice(Action dismiss)
    {
        Visibility = Visibility.Collapsed;
        Background = new SolidColorBrush(Color.FromArgb(0x38, 0x0F, 0x1A, 0x33));
        // Cycle keeps Tab inside the notice, so keyboard focus cannot reach the controls
        // underneath while it is shown.
        KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Cycle);
        TextBlock title = Ui.Title(Localized.T("Lite mode", "Modalità lite"));
        title.FontSize = 19;
        title.FontWeight = FontWeights.SemiBold;
        title.SetResourceReference(TextBlock.ForegroundProperty, "TelranexInk");
        TextBlock message = Ui.Detail(Localized.T(
            "Your computer doesn’t meet all the requirements for Telranex’s full mode. All features are available, but transcription and summaries may take longer, especially for longer meetings.",
            "Il tuo computer non soddisfa tutti i requisiti per la modalità completa di Telranex. Le funzionalità restano invariate, ma trascrizioni e riassunti potrebbero richiedere più tempo, soprattutto per le riunioni più lunghe"));
        message.Margin = new Thickness(0, 6, 0, 0);
        message.SetResourceReference(TextBlock.ForegroundProperty, "TelranexMuted");
        acknowledge = Ui.Styled(Localized.T("Got it", "Ho capito"), "AccentButton", dismiss);
        // IsDefault lets Enter press the button, so Enter and Escape both reach dismiss.
        acknowledge.IsDefault = true;
        acknowledge.HorizontalAlignment = HorizontalAlignment.Right;
        acknowledge.Margin = new Thickness(16, 4, 16, 16);
        // Show focuses this button, so the help text lets a screen reader announce the whole
        // notice from it.
        AutomationProperties.SetHelpText(acknowledge, title.Text + ". " + message.Text);
        // PreviewKeyDown tunnels from the grid down, so Escape is caught before any child handles
        // it.
        PreviewKeyDown += (_, args) =>
        {
            if (args.Key != Key.Escape)
            {
                return;
            }
            args.Handled = true;
            dismiss();
        };
        TextBlock badge = Ui.Symbol("\uE946");
        badge.Width = 34;
        badge.SetResourceReference(TextBlock.ForegroundProperty, "TelranexInk");
        Border box = Ui.Box(Ui.Group(0,
            Ui.Row(new Border { Padding = new Thickness(0, 7, 0, 7), Child = badge }, title, message),
            acknowledge));
        box.Width = 460;
        box.HorizontalAlignment = HorizontalAlignment.Center;
        box.VerticalAlignment = VerticalAlignment.Center;
        Children.Add(box);
    }

    internal bool IsOpen => Visibility == Visibility.Visible;

    internal void Show()
    {
        Visibility = Visibility.Visible;
        // Focus must follow the change to Visible, because a collapsed element cannot take focus.
        acknowledge.Focus();
    }

    internal void Hide() => Visibility = Visibility.Collapsed;
}

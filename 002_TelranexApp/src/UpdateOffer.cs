/*
 * Builds a card overlay that stays hidden until Show and offers three choices, each handled by a
 * delegate the caller supplies. Yes calls the install delegate with a progress callback that is
 * marshalled to the UI thread, and all choices stay disabled meanwhile. If install returns false,
 * the card hides and the version goes to installsLater. If install throws, its message is shown
 * and the choices are enabled again. Skip records the version through skipVersion and hides, while
 * No and Escape only hide. Show sets the update field, and every handler reads it.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Telranex.Core.Localization;
using Velopack;

namespace Telranex.App;

/// <summary>
/// One calm inline card that offers an update found while the app is open. The
/// user decides; nothing touches their editing.
/// </summary>
internal sealed class UpdateOffer : Grid
{
    private readonly TextBlock versions;
    private readonly TextBlock detail;
    private readonly Button skip;
    private readonly Button no;
    private readonly Button yes;
    /// <summary>
    /// Null until the first Show, and the skip and yes handlers do nothing while it is null.
    /// </summary>
    private UpdateInfo? update;
    public bool IsOpen => Visibility == Visibility.Visible;

    public UpdateOffer(Func<UpdateInfo, Action<int>, Task<bool>> install,
                       Action<string> skipVersion,
                       Action<string> installsLater)
    {
        versions = new() { FontSize = 15, Margin = new Thickness(0, 8, 0, 0) };
        detail = Ui.Detail("");
        Visibility = Visibility.Collapsed;
        // A translucent backdrop behind the centred card covers the area the overlay fills.
        Background = new SolidColorBrush(Color.FromArgb(56, 15, 26, 51));
        // Tab cycles inside the overlay instead of leaving it while the card is open.
        KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Cycle);
        var title = Ui.Title(Localized.T("A new version of Telranex is available",
                                         "È disponibile una nuova versione di Telranex"));
        title.FontSize = 17;
        title.FontWeight = FontWeights.SemiBold;
        title.SetResourceReference(TextBlock.ForegroundProperty, "TelranexInk");
        versions.SetResourceReference(TextBlock.ForegroundProperty, "TelranexInk");
        // The current and offered patch versions are side-by-side data.
        Typography.SetNumeralAlignment(versions, FontNumeralAlignment.Tabular);
        detail.Margin = new Thickness(0, 6, 0, 0);
        detail.SetResourceReference(TextBlock.ForegroundProperty, "TelranexMuted");
        skip = Ui.Styled(Localized.T("Skip this version", "Salta questa versione"), "QuietButton",
            () =>
            {
                if (update is null) return;
                // A failure to record the skipped version is ignored, so the card still hides.
                try { skipVersion(UpdateService.VersionOf(update)); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
                Hide();
            });
        no = Ui.Styled(Localized.T("No", "No"), "QuietButton", Hide);
        no.MinWidth = 64;
        no.Margin = new Thickness(8, 0, 0, 0);
        yes = new() { Content = Localized.T("Yes", "Sì"), MinWidth = 64, IsDefault = true };
        yes.SetResourceReference(StyleProperty, "AccentButton");
        yes.Click += async (_, _) =>
        {
            // The offer is captured first, so a later Show during the await cannot change which
            // update gets its result reported.
            var offered = update;
            // The IsEnabled check stops a second click from starting another install while one is
            // running.
            if (offered is null || !yes.IsEnabled) return;
            SetChoicesEnabled(false);
            ShowProgress(0);
            try
            {
                // When install returns true, the card stays open with every choice disabled and
                // the last progress text.
                if (!await install(offered, percent => Dispatcher.InvokeAsync(() => ShowProgress(percent))))
                {
                    Hide();
                    installsLater(UpdateService.VersionOf(offered));
                }
            }
            catch (Exception exception)
            {
                // Choices are re-enabled below, so the user can retry or dismiss after the error.
                detail.Text = Localized.T("Couldn't download the update: ", "Impossibile scaricare l'aggiornamento: ")
                              + exception.Message;
                SetChoicesEnabled(true);
            }
        };
        PreviewKeyDown += (_, args) =>
        {
            // While an install runs, No is disabled, so Escape is left unhandled and does not
            // close the card.
            if (args.Key != Key.Escape || !no.IsEnabled) return;
            args.Handled = true;
            Hide();
        };
        var choices = new StackPanel { Orientation = Orientation.Horizontal };
        choices.Children.Add(yes);
        choices.Children.Add(no);
        // Without LastChildFill set to false, the last child would fill the remaining space and
        // would not stay docked to the right.
        var actions = new DockPanel { Margin = new Thickness(0, 18, 0, 0), LastChildFill = false };
        actions.Children.Add(choices);
        actions.Children.Add(skip);
        DockPanel.SetDock(skip, Dock.Right);
        var card = new Border
        {
            MaxWidth = 420, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12), Padding = new Thickness(18), CornerRadius = new CornerRadius(13), BorderThickness = new Thickness(1),
            Child = Ui.Group(0, title, versions, detail, actions)
        };
        card.SetResourceReference(Border.BackgroundProperty, "TelranexCard");
        card.SetResourceReference(Border.BorderBrushProperty, "TelranexStroke");
        Children.Add(card);
    }

    public void Show(UpdateInfo offered, string currentVersion)
    {
        update = offered;
        // Example: "1.2.3  →  1.2.4", with the current version first.
        versions.Text = currentVersion + "  →  " + UpdateService.VersionOf(offered);
        detail.Text = Localized.T("Install it now? Telranex restarts when it's done.",
                                  "Vuoi installarla ora? Al termine Telranex si riavvia.");
        // Re-enables the choices, which may still be disabled after an earlier install attempt.
        SetChoicesEnabled(true);
        Visibility = Visibility.Visible;
        yes.Focus();
    }

    public void Hide() => Visibility = Visibility.Collapsed;

    private void ShowProgress(int percent)
        => detail.Text = Localized.T($"Downloading the update… {percent}%",
                                     $"Download dell'aggiornamento… {percent}%");

    /// <summary>
    /// The chained assignment sets all three buttons to the same state.
    /// </summary>
    private void SetChoicesEnabled(bool enabled)
        => skip.IsEnabled = no.IsEnabled = yes.IsEnabled = enabled;
}

using System.Threading.Tasks;
using System.Windows;

namespace Telranex.App;

/// <summary>
/// A small window wrapping the shared <see cref="SubscriptionView"/>, reporting whether the license was unlocked.
/// </summary>
internal sealed class SubscriptionWindow : Window
{
    /// <summary>
    /// Continuations run asynchronously so a caller awaiting Completion does not resume inline
    /// inside the Closed handler while the window is still tearing down.
    /// </summary>
    private readonly TaskCompletionSource<bool> completion =
        new (TaskCreationOptions.RunContinuationsAsynchronously);

    public SubscriptionWindow(SubscriptionAccess access, SubscriptionStatus status, bool trialVerificationFailed = false)
    {
        Title = "Telranex";
        Icon = App.WindowIcon;
        MinWidth = 400;
        MinHeight = 360;
        Ui.FitToWorkArea(this, 880, 600);
        Ui.Surface(this);

        // Stays false unless the view reports an unlock, so any other close resolves Completion
        // with false.
        var granted = false;
        var view = new SubscriptionView(access, status, unlock: () =>
        {
            granted = true;
            Close();
        }, trialVerificationFailed) { MaxWidth = 660,
            Margin = new Thickness(34, 30, 34, 30) };   // more breathing room around the card

        var scroll = Ui.Scroll(view);
        // Stretch the content horizontally; the card's MaxWidth keeps it from growing past its width.
        scroll.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
        Content = scroll;

        // Complete with the outcome on close (an explicit close counts as cancel).
        Closed += (_, _) =>
        {
            // The view is disposed only here, once, after the window has closed.
            view.Dispose();
            // TrySetResult keeps a repeated Closed event from throwing once Completion is already
            // set.
            completion.TrySetResult(granted);
        };
    }

    /// <summary>Completes with true when the license was unlocked.</summary>
    internal Task<bool> Completion => completion.Task;
}

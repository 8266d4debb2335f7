/*
 * A WPF control that shows the user's subscription and guides them through buying a plan,
 * verifying an email to restore access, moving access to this computer, scheduling or undoing a
 * plan change, and abandoning a checkout. Every new server status passes through Apply, which
 * decides whether to accept it, keep or drop the open checkout link, and redraw. Render then
 * rebuilds the controls panel from the current step and status. User actions run through RunAsync,
 * which lets only one run at a time and disables the controls meanwhile. After a browser checkout
 * or portal opens, a five-second timer and window activation keep refreshing for up to five
 * minutes, so a finished payment can switch the view to its confirmation step.
 */
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Diagnostics;
using System.Windows.Threading;
using Telranex.Core.Localization;

namespace Telranex.App;

internal sealed class SubscriptionView : UserControl, IDisposable
{
    /// <summary>
    /// Every network call goes through this service and passes the view's cancellation token.
    /// </summary>
    private readonly SubscriptionAccess access;
    /// <summary>
    /// Only chooses the heading and text of the last fallback case in Summary.
    /// </summary>
    private readonly bool trialVerificationFailed;
    /// <summary>
    /// When set, the view acts as a gate: any status with access calls it at once, and the
    /// confirmation button continues into the app. When null, the view is a settings page that also
    /// shows subscription details and billing cards.
    /// </summary>
    private readonly Action? unlock;
    /// <summary>
    /// Token of lifetime, checked after each await so results that arrive after Dispose are dropped
    /// instead of touching the UI.
    /// </summary>
    private readonly CancellationToken cancellation;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Refreshes status while a payment is awaited; the tick handler stops it once pollUntil has
    /// passed.
    /// </summary>
    private readonly DispatcherTimer poll = new() { Interval = TimeSpan.FromSeconds(5) };
    private readonly TextBlock heading = Ui.Title(""), detail = Ui.Detail("");
    private readonly Button done;
    private readonly StackPanel controls = new();
    private readonly TextBlock message = Ui.Status("", Ui.Critical);
    /// <summary>
    /// Visible only when SetMessage is called with progress set, which RunAsync does only for
    /// actions given an activity text.
    /// </summary>
    private readonly FrameworkElement checkSpinner = Ui.Spinner("TelranexBrand");
    /// <summary>
    /// Window whose Activated event is subscribed, kept so DetachFromHost can unsubscribe from the
    /// same instance.
    /// </summary>
    private Window? host;
    private SubscriptionStatus status;
    /// <summary>
    /// Current screen. Summary is the landing screen, and the other values are sub-flows that
    /// Render draws with their own Show methods.
    /// </summary>
    private Step step = Step.Summary;
    /// <summary>
    /// Last address a code was sent to; it prefills the email box and is reused by "Send a new
    /// code".
    /// </summary>
    private string email = "";
    /// <summary>
    /// Plan picked before signing in; once the code is verified, VerifyCodeAsync uses it to open
    /// checkout.
    /// </summary>
    private string? plan;
    /// <summary>
    /// Token returned by RequestCodeAsync and required by VerifyCodeAsync. It is cleared only after
    /// a verification returns, so a failed attempt can be retried with the same challenge.
    /// </summary>
    private string? challenge;
    /// <summary>
    /// Open checkout session while payment is awaited. KeepCheckoutLink decides whether it survives
    /// each new status.
    /// </summary>
    private StripeLink? checkout;
    /// <summary>
    /// Deadline for polling. Its default value means polling was never started in this view, which
    /// Apply uses to start polling on a Pending status only once.
    /// </summary>
    private DateTimeOffset pollUntil;
    /// <summary>
    /// restoring is true when the email flow was entered to restore an earlier purchase rather than
    /// to buy. busy is true while a RunAsync action is running.
    /// </summary>
    private bool restoring, busy;
    /// <summary>
    /// A Back request on a checkout is remembered here when it arrives during another action, so it
    /// can run once that action finishes.
    /// </summary>
    private bool checkoutBackRequested;
    /// <summary>
    /// Attempt id captured when Back was pressed, so the cancel targets that checkout even if
    /// status changes before it runs.
    /// </summary>
    private string? checkoutBackAttempt;

    internal static string PageTitle =>
        Localized.T("Your Telranex plan", "Il tuo piano Telranex");

    private static string CheckingSubscription =>
        Localized.T("Checking your access…", "Verifica dell’accesso in corso…");

    private static string LifetimeBenefits =>
        Localized.T("Support and updates included for life.",
            "Assistenza e aggiornamenti inclusi a vita.");

    /// <summary>
    /// Only the Summary step counts, so sub-flows never show payment controls. A held link or a
    /// server-side Pending state is enough to count as waiting.
    /// </summary>
    private bool WaitingForPayment =>
        step == Step.Summary && (checkout is not null || status.State == SubscriptionState.Pending);

    /// <summary>
    /// Abandoning needs something that identifies the checkout: a held link, or an attempt id or
    /// plan remembered by the server.
    /// </summary>
    private bool CanAbandonCheckout => WaitingForPayment &&
        (checkout is not null || status.CheckoutAttemptId is not null || status.CheckoutPlan is not null);

    private enum Step { Summary, Email, Code, Transfer, PlanChange, KeepPlan, PaymentConfirmed }

    /// <summary>
    /// Builds the fixed layout and wires events. Render at the end draws the initial state before
    /// any refresh, and SetMessage("") collapses the empty message and the spinner.
    /// </summary>
    public SubscriptionView(SubscriptionAccess access, SubscriptionStatus status,
        Action? unlock = null, bool trialVerificationFailed = false)
    {
        this.access = access;
        this.status = status;
        this.trialVerificationFailed = trialVerificationFailed;
        this.unlock = unlock;
        cancellation = lifetime.Token;
        heading.FontSize = 21;
        heading.FontWeight = FontWeights.SemiBold;
        // In gate mode this button continues into the app. Otherwise it leaves the confirmation
        // screen for the summary, since that screen is the only one where it is visible.
        done = Ui.Styled(unlock is null ? Localized.T("Done", "Fatto") :
            Localized.T("Continue to Telranex", "Continua in Telranex"),
            "AccentButton", () =>
            {
                if (unlock is not null)
                    unlock();
                else
                    Go(Step.Summary);
            });
        done.HorizontalAlignment = HorizontalAlignment.Right;
        AutomationProperties.SetLiveSetting(heading, AutomationLiveSetting.Polite);
        AutomationProperties.SetLiveSetting(message, AutomationLiveSetting.Polite);
        checkSpinner.Margin = new Thickness(0, 0, 8, 0);
        var progress = new DockPanel { Margin = new(16, 0, 16, 0) };
        progress.Children.Add(checkSpinner);
        progress.Children.Add(message);
        Content = Ui.Group(12, [
            Ui.Row(Ui.Mark(34), heading, detail),
            controls, progress, done]);
        // After a confirmation in gate mode, Apply restarts the timer so that the next tick, about
        // five seconds later, calls unlock. Otherwise ticks past the deadline stop polling, and
        // ticks on other steps do nothing, so a sub-flow being filled in is never redrawn.
        poll.Tick += async (_, _) =>
        {
            if (step == Step.PaymentConfirmed)
                unlock?.Invoke();
            else if (DateTimeOffset.UtcNow > pollUntil)
                poll.Stop();
            else if (step == Step.Summary)
                await RunAsync(RefreshStatusAsync, quiet: true);
        };
        Loaded += OnLoaded;
        Unloaded += (_, _) => DetachFromHost();
        // Hidden views stop polling. RunAsync and Apply also ignore work while the control is not
        // visible.
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible)
                poll.Stop();
        };
        Render();
        SetMessage("");
    }

    /// <summary>
    /// Returns early once the token is cancelled, so a second call does not cancel or dispose the
    /// source again.
    /// </summary>
    public void Dispose()
    {
        if (cancellation.IsCancellationRequested)
            return;
        DetachFromHost();
        lifetime.Cancel();
        lifetime.Dispose();
    }

    /// <summary>
    /// Loaded can fire again after Unloaded has detached the host, so the window is looked up and
    /// subscribed each time. Signed-in settings pages with a settled state get a visible check;
    /// gate mode and pending states get a quiet refresh.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (cancellation.IsCancellationRequested)
            return;
        host = Window.GetWindow(this);
        if (host is not null)
            host.Activated += OnHostActivated;
        if (WaitingForPayment)
            StartPolling();
        if (unlock is null && status.IsSignedIn && status.State != SubscriptionState.Pending)
            await RunAsync(VerifyStatusAsync,
                activity: CheckingSubscription);
        else
            await RunAsync(RefreshStatusAsync, quiet: true);
    }

    /// <summary>
    /// Refreshes when the user switches back from the browser, but only while polling is active on
    /// the summary, so other steps are not redrawn.
    /// </summary>
    private async void OnHostActivated(object? sender, EventArgs e)
    {
        if (poll.IsEnabled && step == Step.Summary)
            await RunAsync(RefreshStatusAsync, quiet: true);
    }

    /// <summary>
    /// Unloaded and Dispose both call this. Clearing host keeps a later call from unsubscribing
    /// twice.
    /// </summary>
    private void DetachFromHost()
    {
        if (host is not null)
            host.Activated -= OnHostActivated;
        host = null;
        poll.Stop();
    }

    /// <summary>
    /// Redraws the step controls in place. Sub-steps return after their own Show method. The
    /// Summary path goes through ordered cases: offline, transfer, signed-in without purchase,
    /// waiting, then plan choice and a footer. Earlier cases win; for example, an offline status
    /// that also says TransferRequired only offers a connection check.
    /// </summary>
    private void Render()
    {
        controls.Children.Clear();
        (heading.Text, detail.Text) = Summary();
        // The settings page shows the details box for settled states. An active online status
        // hides the detail line, because the box already carries the same facts.
        if (unlock is null && step == Step.Summary && checkout is null &&
            status.State is SubscriptionState.Active or SubscriptionState.Expired or SubscriptionState.Suspended or
                SubscriptionState.PastDue or SubscriptionState.TransferRequired)
        {
            heading.Text = PageTitle;
            if (status is { State: SubscriptionState.Active, IsOffline: false })
                detail.Text = "";
            Add(SubscriptionDetails());
        }
        // An empty detail line is collapsed so it leaves no gap under the heading.
        detail.Visibility = detail.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // The confirmation screen shows only the Done button and makes it the default, so pressing
        // Enter continues.
        var confirmed = step == Step.PaymentConfirmed;
        heading.SetResourceReference(TextBlock.ForegroundProperty,
            confirmed ? Ui.Good : "TelranexInk");
        done.Visibility = confirmed ? Visibility.Visible : Visibility.Collapsed;
        done.IsDefault = confirmed;
        switch (step)
        {
            case Step.Email:
                ShowEmail();
                return;
            case Step.Code:
                ShowCode();
                return;
            case Step.Transfer:
                ShowTransfer();
                return;
            case Step.PlanChange:
                ShowPlanChange();
                return;
            case Step.KeepPlan:
                ShowKeepPlan();
                return;
            case Step.PaymentConfirmed:
                return;
        }
        if (status.IsOffline)
        {
            Add(Action(Localized.T("Check connection", "Verifica la connessione"),
                VerifyStatusAsync, true, activity: CheckingSubscription));
            // Restore is offered offline only to users who bought before but are not signed in on
            // this computer.
            if (status.HasSubscriptionHistory && !status.IsSignedIn)
                Add(Ui.Styled(Localized.T("Restore access", "Ripristina l’accesso"),
                    "QuietButton", BeginRestore));
            if (CanAbandonCheckout)
                AddCheckoutBack();
            return;
        }
        if (status.State == SubscriptionState.TransferRequired)
        {
            Add(Ui.Styled(Localized.T("Move access here", "Sposta l’accesso qui"),
                "AccentButton", () => Go(Step.Transfer)));
            return;
        }
        // A signed-in user who cannot buy again gets billing tools instead of plan cards. This
        // block returns before the footer, so the footer's billing branch is reached only for an
        // expired status that can still purchase.
        if (status.IsSignedIn && !status.CanPurchase &&
            status.State is SubscriptionState.Active or SubscriptionState.PastDue or
            SubscriptionState.Expired or SubscriptionState.Suspended)
        {
            AddBillingActions();
            return;
        }
        if (WaitingForPayment)
        {
            // An existing session is reopened directly. Otherwise, when the server remembers a
            // pending monthly or lifetime plan, a new session is created for that plan.
            if (checkout is { } openCheckout)
            {
                Add(Ui.Styled(Localized.T("Continue payment", "Continua il pagamento"),
                    "AccentButton", () => OpenPayment(openCheckout.Url)));
            }
            else if (status.CheckoutPlan is { } pendingPlan &&
                pendingPlan is "monthly" or "lifetime")
            {
                Add(Action(Localized.T("Continue payment", "Continua il pagamento"),
                    () => OpenCheckoutAsync(pendingPlan), true));
            }
            Add(Action(Localized.T("Check payment status", "Verifica il pagamento"),
                CheckPaymentAsync));
            if (CanAbandonCheckout)
                AddCheckoutBack();
            return;
        }
        if (CanChoosePlan)
        {
            var monthly = Ui.Row(null, Ui.Title(PlanName("monthly")),
                Ui.Detail(PlanPrice("monthly")),
                Action(Localized.T("Choose monthly", "Scegli mensile"),
                    () => SelectPlanAsync("monthly"), true));
            var lifetime = Ui.Row(null, Ui.Title(PlanName("lifetime")),
                Ui.Detail(PlanPrice("lifetime") + ". " + LifetimeBenefits),
                Action(Localized.T("Buy lifetime access", "Acquista a vita"),
                    () => SelectPlanAsync("lifetime"), true));
            // Gate mode uses a single box, while the settings page uses separate cards.
            FrameworkElement rows = unlock is null ? Ui.Cards(monthly, lifetime) : Ui.Box(monthly, lifetime);
            Add(rows);
            Add(Ui.Status(
                Localized.T("Tax included. You can cancel the monthly plan at any time.",
                    "Imposte incluse. Puoi disdire il piano mensile in qualsiasi momento."),
                "TextFillColorSecondaryBrush"));
        }
        // The restore link reads "Try another email" after a restore already ran, because
        // restoring stays true once the email flow returns to the summary.
        if (status.IsSignedIn && status.State == SubscriptionState.Expired)
            AddBillingActions();
        else
            Add(Ui.Styled(restoring ? Localized.T("Try another email", "Prova un’altra email") :
                Localized.T("Already purchased? Restore access", "Hai già acquistato? Ripristina l’accesso"),
                "QuietButton", BeginRestore));
    }

    /// <summary>
    /// Render calls this only for Active, Expired, Suspended, PastDue and TransferRequired, so the
    /// fallback arm stands for TransferRequired. Rows for plan, dates and scheduled change appear
    /// only when the status carries those values.
    /// </summary>
    private Border SubscriptionDetails()
    {
        var (label, color) = status.State switch
        {
            SubscriptionState.Active => (Localized.T("Active", "Attivo"), "TelranexGood"),
            SubscriptionState.PastDue => (Localized.T("Payment due", "Pagamento da aggiornare"), "TelranexWarn"),
            SubscriptionState.Expired => (Localized.T("Expired", "Scaduto"), "TelranexFaint"),
            SubscriptionState.Suspended => (Localized.T("Suspended", "Sospeso"), "TelranexWarn"),
            _ => (Localized.T("Transfer required", "Da trasferire"), "TelranexWarn")
        };
        var rows = new List<UIElement>
        {
            Ui.Row(null, Ui.Title(status.IsOffline ? Localized.T("Last known status", "Ultimo stato noto") :
                Localized.T("Status", "Stato")), null, Ui.Dot(label, color, 14)),
        };
        if (status.Plan is { } statusPlan)
            rows.Add(DetailRow(Localized.T("Current plan", "Piano attuale"), PlanWithPrice(statusPlan)));
        if (status.PaidThrough is { } date)
            rows.Add(DetailRow(Localized.T("Paid coverage through", "Copertura pagata fino al"), BillingDate(date)));
        if (status.BillingCycleEndsAt is { } cycle)
            rows.Add(DetailRow(Localized.T("End of billing period", "Fine del periodo di fatturazione"), BillingDate(cycle)));
        if (status.ScheduledPlan is { } scheduled && status.ScheduledPlanAt is { } changeDate)
        {
            rows.Add(DetailRow(Localized.T("Scheduled plan", "Piano programmato"), PlanWithPrice(scheduled)));
            rows.Add(DetailRow(Localized.T("Switch date", "Data del cambio"), BillingDate(changeDate)));
        }
        // Lifetime support is shown while the license is active or merely held on another
        // computer.
        var lifetimeOwner = status.Plan == "lifetime" && status.State is
            (SubscriptionState.Active or SubscriptionState.TransferRequired);
        if (lifetimeOwner)
            rows.Add(DetailRow(Localized.T("Support and updates", "Assistenza e aggiornamenti"),
                Localized.T("Included for life", "Inclusi a vita")));
        // Cancellation is meaningful only for recurring plans, so lifetime plans get no such row.
        if (status.State == SubscriptionState.Active && status.Plan != "lifetime")
        {
            rows.Add(DetailRow(Localized.T("Cancellation at period end", "Disdetta a fine periodo"),
                status.CancelAtPeriodEnd ? Localized.T("Scheduled", "Programmata") :
                Localized.T("Not scheduled", "Non programmata")));
        }
        // TransferRequired without access means the license is in use elsewhere, which is distinct
        // from having no access at all.
        var computer = status.HasAccess ? Localized.T("Available", "Disponibile") :
            status.State == SubscriptionState.TransferRequired ? Localized.T("On another computer", "Su un altro computer") :
            Localized.T("Unavailable", "Non disponibile");
        rows.Add(DetailRow(Localized.T("Access on this computer", "Accesso su questo computer"), computer));
        return Ui.Box([.. rows]);
    }

    private static Grid DetailRow(string label, string value) => Ui.Row(null,
        Ui.Title(label),
        null,
        Ui.Brush(Ui.Title(value), TextBlock.ForegroundProperty, "TelranexMuted"));

    /// <summary>
    /// Lifetime plans have nothing to manage in the billing portal, so they get only the check.
    /// Gate mode gets two plain buttons. The settings page gets explained cards and at most one
    /// plan-change row, since PlanChangeTarget needs no scheduled plan and CanKeepCurrentPlan needs
    /// one.
    /// </summary>
    private void AddBillingActions()
    {
        var manage = Action(status.State == SubscriptionState.PastDue ?
            Localized.T("Update payment method", "Aggiorna il metodo di pagamento") :
            Localized.T("Manage billing", "Gestisci la fatturazione"),
            OpenPortalAsync, true);
        var verify = Action(Localized.T("Check access", "Verifica l’accesso"),
            VerifyStatusAsync, activity: CheckingSubscription);
        if (status.Plan == "lifetime")
        {
            Add(verify);
            return;
        }
        if (unlock is not null)
        {
            Add(manage);
            Add(verify);
            return;
        }
        var moreActions = new List<UIElement>
        {
            Ui.Row(null, Ui.Title(Localized.T("Billing", "Fatturazione")),
                Ui.Detail(Localized.T("Open Stripe to view invoices, update your payment method, or manage renewal.",
                    "Apri Stripe per vedere le fatture, aggiornare il metodo di pagamento o gestire il rinnovo.")), manage),
            Ui.Row(null, Ui.Title(Localized.T("Verify status", "Verifica dello stato")),
                Ui.Detail(Localized.T("Check the latest subscription status and access on this computer.",
                    "Controlla lo stato dell’abbonamento e l’accesso su questo computer.")), verify),
        };
        if (PlanChangeTarget is { } changeTarget)
        {
            var targetName = PlanName(changeTarget);
            moreActions.Add(Ui.Row(null, Ui.Title(Localized.T("Plan change", "Cambio di piano")),
                Ui.Detail(Localized.T("Switch to " + targetName + " at the end of your current billing period.",
                    "Passa al piano " + targetName.ToLower(Localized.Culture) +
                    " alla fine del periodo di fatturazione attuale.")),
                Ui.Styled(Localized.T("Change plan", "Cambia piano"), "QuietButton",
                    () => Go(Step.PlanChange))));
        }
        else if (CanKeepCurrentPlan)
        {
            moreActions.Add(Ui.Row(null,
                Ui.Title(Localized.T("Scheduled plan change", "Cambio di piano programmato")),
                Ui.Detail(Localized.T(
                    "Undo the scheduled change to keep your current plan. You can then cancel your subscription in Stripe.",
                    "Annulla il cambio programmato per mantenere il piano attuale. Potrai quindi disdire l’abbonamento su Stripe.")),
                Ui.Styled(Localized.T("Keep current plan", "Mantieni il piano attuale"), "QuietButton",
                    () => Go(Step.KeepPlan))));
        }
        Add(Ui.Cards([.. moreActions]));
    }

    /// <summary>
    /// Plan management is limited to the settings page with an active, online, signed-in status
    /// that names a plan.
    /// </summary>
    private bool CanManagePlan => unlock is null && status is
        {
            State: SubscriptionState.Active,
            HasAccess: true,
            IsSignedIn: true,
            IsOffline: false,
            Plan: not null
        };

    /// <summary>
    /// The only change offered is yearly to monthly. It also needs no cancellation pending, the
    /// server's permission, both billing dates, and no change already scheduled. A yearly plan with
    /// monthly already scheduled yields null here and takes the keep-plan path instead.
    /// </summary>
    private string? PlanChangeTarget =>
        CanManagePlan && status is { CancelAtPeriodEnd: false, CanChangePlan: true,
            BillingCycleEndsAt: not null, PaidThrough: not null,
            ScheduledPlan: null } && status.Plan == "yearly" ? "monthly" : null;

    private bool CanKeepCurrentPlan => CanManagePlan &&
        status is { ScheduledPlan: not null, ScheduledPlanAt: not null };

    /// <summary>
    /// Any plan string other than the three listed throws, so callers must pass one of them.
    /// </summary>
    private static string PlanName(string plan) => plan switch
    {
        "monthly" => Localized.T("Monthly", "Mensile"),
        "yearly" => Localized.T("Yearly", "Annuale"),
        "lifetime" => Localized.T("Lifetime license", "Licenza a vita"),
        _ => throw new ArgumentOutOfRangeException(nameof(plan))
    };

    private static string PlanPrice(string plan) => plan switch
    {
        "monthly" => Localized.T("€6.99 per month", "6,99 € al mese"),
        "yearly" => Localized.T("€60 per year", "60 € all’anno"),
        "lifetime" => Localized.T("€75 one-time payment", "75 € una tantum"),
        _ => throw new ArgumentOutOfRangeException(nameof(plan))
    };

    private static string PlanWithPrice(string plan) =>
        PlanName(plan) + " · " + PlanPrice(plan);

    /// <summary>
    /// Converts to local time and formats with the short date pattern "d" of the UI culture.
    /// </summary>
    private static string BillingDate(System.DateTimeOffset date) =>
        date.ToLocalTime().ToString("d", Localized.Culture);

    /// <summary>
    /// Signed-out users may choose only as first-time buyers who are not restoring. For signed-in
    /// users the server's CanPurchase decides.
    /// </summary>
    private bool CanChoosePlan => !status.IsSignedIn ? !restoring && !status.HasSubscriptionHistory :
        status.CanPurchase;

    /// <summary>
    /// Checks run in order of precedence: the sub-step screens, then offline, then an abandonable
    /// checkout, then the subscription state. The last arms are guarded by restoring, history and
    /// trial failure before the generic fallback.
    /// </summary>
    private (string Title, string Detail) Summary()
    {
        if (step == Step.PaymentConfirmed)
            return (
                Localized.T("Payment confirmed", "Pagamento confermato"),
                status.Plan == "lifetime"
                    ? $"{Localized.T("Your lifetime license is active.", "La tua licenza a vita è attiva.")} {LifetimeBenefits}"
                    : Localized.T("Your Telranex subscription is active. You now have full access.",
                        "L’abbonamento a Telranex è attivo. Ora puoi usare tutte le funzioni."));
        if (step is Step.Email or Step.Code)
            return (
                restoring ? Localized.T("Restore your access", "Ripristina l’accesso") :
                    Localized.T("Verify your email", "Verifica la tua email"),
                step == Step.Code
                    ? Localized.T($"Enter the six-digit code sent to {email}.",
                        $"Inserisci il codice di sei cifre inviato a {email}.")
                    : Localized.T("We’ll send a one-time code to your email address.",
                        "Ti invieremo un codice monouso al tuo indirizzo email."));
        if (step == Step.Transfer)
            return (
                Localized.T("Move your access?", "Spostare l’accesso?"),
                Localized.T("This computer will become the active device. The previous computer will lose access.",
                    "Questo computer diventerà il dispositivo attivo. Il computer precedente perderà l’accesso."));
        if (step == Step.PlanChange)
            return (Localized.T("Schedule a plan change?", "Programmare il cambio di piano?"),
                Localized.T("Your current plan stays in place through the end of this billing period. There is no immediate charge.",
                    "Il piano attuale resta valido fino alla fine del periodo di fatturazione. Nessun addebito immediato."));
        if (step == Step.KeepPlan)
            return (Localized.T("Keep your current plan?", "Mantenere il piano attuale?"),
                Localized.T("The scheduled change will be canceled and your current plan will continue. You can then cancel your subscription in Stripe.",
                    "Il cambio programmato sarà annullato e continuerai con il piano attuale. Potrai quindi disdire l’abbonamento su Stripe."));
        if (status.IsOffline)
            return (Localized.T("Access check unavailable", "Verifica dell’accesso non disponibile"),
                Localized.T("Connect to the internet to verify your access.",
                    "Connettiti a Internet per verificare l’accesso."));
        // The paid-through date formatted once for the Active texts; null when the status has no
        // date.
        var paid = status.PaidThrough?.ToLocalTime().ToString("d", Localized.Culture);
        // An abandonable checkout overrides the state copy, so a user with an expired plan and an
        // open checkout reads the payment text.
        if (CanAbandonCheckout)
            return PendingCopy();
        return status.State switch
        {
            SubscriptionState.TransferRequired => (
                Localized.T("Access active on another computer", "Accesso attivo su un altro computer"),
                Localized.T("Your plan covers one computer at a time.",
                    "Il piano è valido su un computer alla volta.")),
            SubscriptionState.Active => status.Plan == "lifetime" ? (
                PlanName("lifetime"),
                LifetimeBenefits) : (
                PageTitle,
                status.CancelAtPeriodEnd && paid is not null
                    ? Localized.T($"Your access ends on {paid}.", $"L’accesso termina il {paid}.")
                : paid is not null
                    ? Localized.T($"Your subscription is active through {paid}.", $"L’abbonamento è attivo fino al {paid}.")
                    : Localized.T("Your subscription is active.", "L’abbonamento è attivo.")),
            SubscriptionState.PastDue => (
                Localized.T("Payment needs attention", "Pagamento da aggiornare"),
                Localized.T("Update your payment method to keep or restore access.",
                    "Aggiorna il metodo di pagamento per mantenere o ripristinare l’accesso.")),
            SubscriptionState.Expired when CanChoosePlan => (
                Localized.T("Choose a new plan", "Scegli un nuovo piano"),
                Localized.T("Choose a plan to use Telranex again.",
                    "Scegli un piano per tornare a usare Telranex.")),
            SubscriptionState.Expired or SubscriptionState.Suspended => status.Plan == "lifetime" ? (
                Localized.T("Lifetime license inactive", "Licenza a vita inattiva"),
                Localized.T("Verify the purchase using the email address you paid with.",
                    "Verifica l’acquisto usando l’email con cui hai pagato.")) : (
                Localized.T("Your subscription is inactive", "L’abbonamento non è attivo"),
                Localized.T("Open billing to check your subscription and payment options.",
                    "Apri la fatturazione per verificare l’abbonamento e le opzioni di pagamento.")),
            SubscriptionState.Pending => (
                Localized.T("Waiting for payment", "In attesa del pagamento"),
                Localized.T("Stripe is processing the payment. Telranex will check for confirmation automatically.",
                    "Stripe sta elaborando il pagamento. Telranex controllerà automaticamente la conferma.")),
            _ when restoring => (
                Localized.T("No purchase found", "Nessun acquisto trovato"),
                CanChoosePlan ? Localized.T("Choose a plan or try another email.", "Scegli un piano o prova un altro indirizzo email.") :
                    Localized.T("Try the email address used for the purchase.", "Prova l’indirizzo email usato per l’acquisto.")),
            _ when status.HasSubscriptionHistory && !CanChoosePlan => (
                Localized.T("Restore your access", "Ripristina l’accesso"),
            Localized.T("Verify the email address used for the purchase.",
                "Verifica l’indirizzo email usato per l’acquisto.")),
            _ when trialVerificationFailed => (
                Localized.T("Couldn’t verify the trial", "Impossibile verificare il periodo di prova"),
                Localized.T("Restore your access or choose a plan to continue using Telranex.",
                    "Ripristina l’accesso o scegli un piano per continuare a usare Telranex.")),
            _ => (unlock is null ? PageTitle : Localized.T("Your trial has ended", "Il periodo di prova è terminato"),
                Localized.T("Choose a plan to continue using Telranex on this computer.",
                    "Scegli un piano per continuare a usare Telranex su questo computer."))
        };
    }

    /// <summary>
    /// Shared by Summary for an open checkout, which differs from the Pending arm's text about
    /// Stripe processing.
    /// </summary>
    private static (string, string) PendingCopy() => (
        Localized.T("Waiting for payment", "In attesa del pagamento"),
        Localized.T("Complete payment in your browser. Telranex will check for confirmation automatically.",
            "Completa il pagamento nel browser. Telranex controllerà automaticamente la conferma."));

    /// <summary>
    /// The address is trimmed on send, then validated by SendCodeAsync. Back also forgets the
    /// chosen plan and any checkout link.
    /// </summary>
    private void ShowEmail()
    {
        var emailLabel = Localized.T("Email address", "Indirizzo email");
        var (row, input) = Ui.Field(emailLabel, 300);
        AutomationProperties.SetName(input, emailLabel);
        // 254 characters is the usual upper bound for an email address.
        input.MaxLength = 254;
        input.Text = email;
        Add(row);
        var send = Action(Localized.T("Send code", "Invia il codice"),
            () => SendCodeAsync(input.Text.Trim()), true);
        send.IsDefault = true;
        Add(send);
        Add(Ui.Styled(Localized.T("Back", "Indietro"), "QuietButton", BackToPlans));
        input.Focus();
    }

    /// <summary>
    /// "Send a new code" reuses the stored address rather than asking again. NaN width lets the
    /// field size itself.
    /// </summary>
    private void ShowCode()
    {
        var codeLabel = Localized.T("Six-digit code", "Codice di sei cifre");
        var (row, input) = Ui.Field(codeLabel, double.NaN);
        AutomationProperties.SetName(input, codeLabel);
        input.MaxLength = 6;
        Add(row);
        var verify = Action(Localized.T("Verify code", "Verifica il codice"),
            () => VerifyCodeAsync(input.Text.Trim()), true);
        verify.IsDefault = true;
        Add(verify);
        Add(Action(Localized.T("Send a new code", "Invia un nuovo codice"),
            () => SendCodeAsync(email)));
        Add(Ui.Styled(Localized.T("Change email", "Cambia email"), "QuietButton", () => Go(Step.Email)));
        input.Focus();
    }

    /// <summary>
    /// The transfer result resets the step, so the summary redraws with the new device state.
    /// </summary>
    private void ShowTransfer()
    {
        Add(Action(Localized.T("Confirm move", "Conferma lo spostamento"), async () =>
        {
            Apply(await access.TransferAsync(cancellation), resetStep: true);
        }, true));
        Add(Ui.Styled(Localized.T("Back", "Indietro"), "QuietButton", () => Go(Step.Summary)));
    }

    /// <summary>
    /// Preconditions are checked again because status can change while this step is open. When they
    /// no longer hold, only Back is shown.
    /// </summary>
    private void ShowPlanChange()
    {
        if (PlanChangeTarget is { } target && status.Plan is { } currentPlan &&
            status.PaidThrough is { } paidThrough && status.BillingCycleEndsAt is { } cycleEnds)
        {
            Add(Ui.Box(
                DetailRow(Localized.T("Current plan", "Piano attuale"), PlanWithPrice(currentPlan)),
                DetailRow(Localized.T("Paid coverage through", "Copertura pagata fino al"), BillingDate(paidThrough)),
                DetailRow(Localized.T("New plan", "Nuovo piano"), PlanWithPrice(target)),
                DetailRow(Localized.T("Switch date", "Data del cambio"), BillingDate(cycleEnds))));
            Add(Action(Localized.T("Schedule change", "Programma il cambio"),
                () => UpdatePlanChangeAsync(currentPlan, target), true,
                Localized.T("Scheduling your plan change…",
                    "Programmazione del cambio di piano in corso…")));
        }
        Add(Ui.Styled(Localized.T("Back", "Indietro"), "QuietButton", () => Go(Step.Summary)));
    }

    private void ShowKeepPlan()
    {
        if (CanKeepCurrentPlan && status.Plan is { } currentPlan)
        {
            Add(Ui.Box(
                DetailRow(Localized.T("Current plan", "Piano attuale"), PlanWithPrice(currentPlan))));
            Add(Action(Localized.T("Confirm current plan", "Conferma il piano attuale"),
                () => UpdatePlanChangeAsync(currentPlan, null), true,
                Localized.T("Canceling the scheduled change…",
                    "Annullamento del cambio programmato in corso…")));
        }
        Add(Ui.Styled(Localized.T("Back", "Indietro"), "QuietButton", () => Go(Step.Summary)));
    }

    /// <summary>
    /// Success is judged by comparing the returned status with the request: same plan, access,
    /// online, and ScheduledPlan equal to target (null when undoing). For example, a yearly plan
    /// scheduled to monthly must come back with Plan "yearly", ScheduledPlan "monthly" and a switch
    /// date before the success message appears.
    /// </summary>
    private async Task UpdatePlanChangeAsync(string currentPlan, string? target)
    {
        try
        {
            var latest = target is null
                ? await access.CancelPlanChangeAsync(cancellation)
                : await access.SchedulePlanChangeAsync(target, cancellation);
            if (!IsVisible || cancellation.IsCancellationRequested)
                return;
            Apply(latest, resetStep: true);
            if (!latest.HasAccess || latest.IsOffline || latest.Plan != currentPlan ||
                latest.ScheduledPlan != target)
            {
                ShowUnconfirmedPlanChange();
            }
            else if (target is null)
            {
                SetMessage(Localized.T("Scheduled change canceled. Your current plan remains active.",
                    "Cambio programmato annullato. Il piano attuale resta attivo."), Ui.Good);
            }
            else if (latest.ScheduledPlanAt is { } changeDate)
            {
                var formatted = BillingDate(changeDate);
                SetMessage(Localized.T($"Plan change scheduled for {formatted}.",
                    $"Cambio di piano programmato per il {formatted}."), Ui.Good);
            }
            else
            {
                ShowUnconfirmedPlanChange();
            }
        }
        catch (SubscriptionApiException exception) when (exception.StatusCode == HttpStatusCode.Conflict)
        {
            // On Conflict the status is refreshed so the summary shows why. An error from this
            // refresh is not caught by the next catch clause and reaches RunAsync instead.
            var latest = await access.RefreshAsync(cancellation);
            if (!IsVisible || cancellation.IsCancellationRequested)
                return;
            Apply(latest, resetStep: true);
            SetMessage(target is null
                ? Localized.T("The scheduled change could not be canceled. Check the latest billing details.",
                    "Non è stato possibile annullare il cambio programmato. Controlla i dati aggiornati di fatturazione.")
                : Localized.T("This subscription is no longer eligible for the requested change. Check the latest billing details.",
                    "L’abbonamento non consente più il cambio richiesto. Controlla i dati aggiornati di fatturazione."));
        }
        catch (SubscriptionApiException)
        {
            // Other API errors are handled here rather than in RunAsync, so the user sees the
            // plan-change warning instead of the generic error.
            if (!IsVisible || cancellation.IsCancellationRequested)
                return;
            Go(Step.Summary);
            ShowUnconfirmedPlanChange();
        }
    }

    private void ShowUnconfirmedPlanChange()
    {
        SetMessage(Localized.T(
            "The plan change could not be confirmed. Check your subscription status before trying again.",
            "Impossibile confermare il cambio di piano. Verifica lo stato dell’abbonamento prima di riprovare."));
    }

    /// <summary>
    /// Signed-in users go straight to checkout. Others are remembered with their plan and must
    /// verify an email first.
    /// </summary>
    private async Task SelectPlanAsync(string selected)
    {
        restoring = false;
        plan = selected;
        if (status.IsSignedIn)
            await OpenCheckoutAsync(selected);
        else
            Go(Step.Email);
    }

    /// <summary>
    /// The parsed address must equal the input exactly, which rejects forms such as a display name
    /// around an address, where MailAddress would extract only the address part.
    /// </summary>
    private async Task SendCodeAsync(string address)
    {
        if (!MailAddress.TryCreate(address, out var parsedAddress) ||
            !string.Equals(parsedAddress.Address, address, System.StringComparison.Ordinal))
        {
            SetMessage(Localized.T("Enter a valid email address.", "Inserisci un indirizzo email valido."));
            return;
        }
        try
        {
            challenge = await access.RequestCodeAsync(address, Localized.Code, cancellation);
        }
        catch (SubscriptionApiException exception) when (
            exception.StatusCode != HttpStatusCode.TooManyRequests)
        {
            if (!cancellation.IsCancellationRequested)
            {
                SetMessage(exception.IsUnavailable ||
                    exception.StatusCode == HttpStatusCode.NotFound
                        ? Localized.T("Email verification is currently unavailable. Try again later.",
                            "La verifica via email al momento non è disponibile. Riprova più tardi.")
                        : Localized.T("Telranex couldn’t send the email code. Try again in a moment.",
                            "Telranex non ha potuto inviare il codice via email. Riprova tra poco."));
            }
            return;
        }
        // If the view was hidden while the request ran, the step is left alone.
        if (!IsVisible)
            return;
        email = address;
        Go(Step.Code);
    }

    /// <summary>
    /// Requires exactly six ASCII digits, so "12 345" or a five-digit entry is rejected before any
    /// call. Errors from the server reach RunAsync, where ErrorText maps rejected codes to the
    /// invalid-code message because step is still Code.
    /// </summary>
    private async Task VerifyCodeAsync(string code)
    {
        if (code.Length != 6 || code.Any(digit => !char.IsAsciiDigit(digit)))
        {
            SetMessage(Localized.T("Enter the six-digit code.", "Inserisci il codice di sei cifre."));
            return;
        }
        if (challenge is not { } pending)
            return;
        var latest = await access.VerifyCodeAsync(pending, code, cancellation);
        if (!IsVisible)
            return;
        challenge = null;
        // Resetting to the summary also lets gate mode unlock at once if the verified account
        // already has access.
        Apply(latest, resetStep: true);
        // A plan picked before verification leads directly to checkout, if the new status still
        // allows buying.
        if (IsVisible && CanChoosePlan && latest.IsSignedIn && !latest.IsOffline &&
            plan is { } selected)
        {
            await OpenCheckoutAsync(selected);
        }
    }

    /// <summary>
    /// Render runs before the browser opens, so the waiting controls are in place when the user
    /// returns. A null result means no session was created; the status is refreshed without
    /// resetting the step to show why.
    /// </summary>
    private async Task OpenCheckoutAsync(string selected)
    {
        var created = await access.CreateCheckoutAsync(selected, Localized.Code, cancellation);
        if (!IsVisible || cancellation.IsCancellationRequested)
            return;
        if (created is { } link)
        {
            checkout = link;
            Render();
            OpenPayment(link.Url);
        }
        else
        {
            Apply(await access.RefreshAsync(cancellation), resetStep: false);
        }
    }

    private async Task OpenPortalAsync()
    {
        var url = await access.CreatePortalAsync(cancellation);
        if (IsVisible && !cancellation.IsCancellationRequested)
            OpenPayment(url);
    }

    /// <summary>
    /// Shell execution opens the URL in the default browser. Polling starts even if that fails, so
    /// a payment completed another way is still detected.
    /// </summary>
    private void OpenPayment(Uri url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception exception) when
            (exception is System.ComponentModel.Win32Exception or InvalidOperationException
                or FileNotFoundException)
        {
            SetMessage(Localized.T("Telranex couldn’t open your browser. Try again.",
                "Telranex non ha potuto aprire il browser. Riprova."));
        }
        StartPolling();
    }

    /// <summary>
    /// Returns the fetched status whether or not Apply accepted it, so callers can read the
    /// server's answer directly.
    /// </summary>
    private async Task<SubscriptionStatus> RefreshStatusAsync()
    {
        var latest = await access.RefreshAsync(cancellation);
        Apply(latest);
        return latest;
    }

    /// <summary>
    /// Messages are shown only on the summary. State None means the account was verified but holds
    /// no purchase.
    /// </summary>
    private async Task VerifyStatusAsync()
    {
        var latest = await RefreshStatusAsync();
        if (!IsVisible || cancellation.IsCancellationRequested || step != Step.Summary)
            return;
        if (latest.IsOffline)
            SetMessage(Localized.T("Couldn’t verify your access. Try again shortly.",
                "Non è stato possibile verificare l’accesso. Riprova tra poco."));
        else if (!latest.IsSignedIn)
            SetMessage(Localized.T("Verify your email to check your access.",
                "Verifica il tuo indirizzo email per controllare l’accesso."));
        else if (latest.State == SubscriptionState.None)
            SetMessage(Localized.T("No purchase was found for this account.",
                "Nessun acquisto trovato per questo account."), Ui.Secondary);
        else
        {
            // Short time pattern "t" in the UI culture.
            var checkedAt = DateTimeOffset.Now.ToString("t", Localized.Culture);
            SetMessage(Localized.T($"Access checked at {checkedAt}.",
                $"Accesso verificato alle {checkedAt}."), Ui.Good);
        }
    }

    /// <summary>
    /// The message is set only when the refresh left the view still waiting online; a confirmation
    /// or change has already redrawn the view.
    /// </summary>
    private async Task CheckPaymentAsync()
    {
        await RefreshStatusAsync();
        if (IsVisible && !status.IsOffline && WaitingForPayment)
            SetMessage(Localized.T("Payment is awaiting confirmation.",
                "Il pagamento è in attesa di conferma."), Ui.Secondary);
    }

    /// <summary>
    /// Status updates are ignored while hidden, after disposal, and on the confirmation screen, so
    /// polling cannot replace that screen. Order matters: payment confirmation is detected first,
    /// then gate unlocking, then Pending polling, then checkout-link pruning, and only then the
    /// stored status and redraw.
    /// </summary>
    private void Apply(SubscriptionStatus latest, bool resetStep = false)
    {
        if (!IsVisible || cancellation.IsCancellationRequested ||
            step == Step.PaymentConfirmed)
            return;
        // A payment counts as confirmed only when this view was waiting for one on the summary and
        // the new status is active, online and grants access. Restore flows are excluded, so
        // restoring an old purchase does not show a payment confirmation.
        if (!restoring && step == Step.Summary && latest.State == SubscriptionState.Active &&
            latest.HasAccess && !latest.IsOffline && WaitingForPayment)
        {
            status = latest;
            checkout = null;
            poll.Stop();
            Go(Step.PaymentConfirmed);
            done.Focus();
            // In gate mode the timer is restarted only to call unlock on its next tick, about five
            // seconds after the confirmation appears.
            if (unlock is not null)
                poll.Start();
            return;
        }
        if (unlock is not null && latest.HasAccess)
        {
            unlock();
            return;
        }
        // A Pending status starts polling only if polling never ran in this view and no Back
        // request is pending, so the five-minute window is not renewed indefinitely.
        if (latest.State == SubscriptionState.Pending && !poll.IsEnabled &&
            pollUntil == default && !checkoutBackRequested)
        {
            StartPolling();
        }
        var retained = checkout;
        if (checkout is not null && !KeepCheckoutLink(latest))
            checkout = null;
        // When the status compares equal with ==, the link is unchanged and no reset was asked,
        // nothing is redrawn.
        if (latest == status && checkout == retained && !resetStep)
            return;
        status = latest;
        if (resetStep)
            step = Step.Summary;
        Render();
    }

    /// <summary>
    /// Offline statuses keep the link because nothing can be decided. A move out of Pending drops
    /// it, as does losing the ability to buy. Under Pending, a known attempt id must match the held
    /// link, and without an id a remembered plan is enough to keep it.
    /// </summary>
    private bool KeepCheckoutLink(SubscriptionStatus latest)
    {
        if (!latest.IsSignedIn)
            return false;
        if (latest.IsOffline)
            return true;
        if (latest.State != SubscriptionState.Pending)
            return status.State != SubscriptionState.Pending && (!latest.HasSubscriptionHistory || latest.CanPurchase);
        if (latest.CheckoutAttemptId is { } attempt)
            return checkout?.AttemptId == attempt;
        return latest.CheckoutPlan is not null;
    }

    /// <summary>
    /// Each call pushes the deadline five minutes ahead of now.
    /// </summary>
    private void StartPolling()
    {
        pollUntil = DateTimeOffset.UtcNow.AddMinutes(5);
        poll.Start();
    }

    private void AddCheckoutBack()
    {
        Add(Ui.Styled(Localized.T("Back", "Indietro"), "QuietButton", () => TryBackFromCheckout()));
    }

    /// <summary>
    /// Returns true whenever a checkout can be abandoned, including while an earlier request is
    /// still in progress, and false when there is nothing to abandon. The first request captures
    /// the attempt and stops polling so no refresh races the cancel.
    /// </summary>
    internal bool TryBackFromCheckout()
    {
        if (!CanAbandonCheckout)
            return false;
        if (!checkoutBackRequested)
        {
            checkoutBackRequested = true;
            checkoutBackAttempt = checkout?.AttemptId ?? status.CheckoutAttemptId;
            poll.Stop();
            CancelCheckoutWhenIdle();
        }
        return true;
    }

    /// <summary>
    /// Also called from RunAsync's finally block, so a Back pressed during another action runs once
    /// that action ends. If the checkout can no longer be abandoned, for example because the
    /// payment went through, the request is simply dropped.
    /// </summary>
    private void CancelCheckoutWhenIdle()
    {
        if (!checkoutBackRequested || busy || !IsVisible || cancellation.IsCancellationRequested)
            return;
        if (CanAbandonCheckout)
            _ = RunAsync(CancelCheckoutAsync, activity: Localized.T("Canceling checkout…", "Annullamento del pagamento…"));
        else
            ClearCheckoutBack();
    }

    /// <summary>
    /// Without an attempt id nothing can be targeted, so the status is refreshed instead. Because
    /// the finally block clears the request before RunAsync calls CancelCheckoutWhenIdle again, the
    /// cancel does not repeat.
    /// </summary>
    private async Task CancelCheckoutAsync()
    {
        try
        {
            if (checkoutBackAttempt is not { } attempt)
            {
                await RefreshStatusAsync();
                if (IsVisible && !cancellation.IsCancellationRequested && CanAbandonCheckout)
                    SetMessage(Localized.T("Couldn’t confirm which checkout to cancel. Try again.",
                        "Non è stato possibile confermare quale pagamento annullare. Riprova."));
                return;
            }
            var latest = await access.CancelCheckoutAsync(attempt, cancellation);
            if (!IsVisible || cancellation.IsCancellationRequested)
                return;
            // The link is kept only when the result shows active access. That keeps
            // WaitingForPayment true so Apply can still show the payment confirmation for a
            // checkout that completed before the cancel reached the server.
            if (latest.State != SubscriptionState.Active || !latest.HasAccess || latest.IsOffline)
                checkout = null;
            restoring = false;
            plan = null;
            Apply(latest, resetStep: true);
            if (latest.State == SubscriptionState.Pending)
                SetMessage(CanAbandonCheckout
                    ? Localized.T("Another checkout is open.", "È aperto un altro pagamento.")
                    : Localized.T("Stripe is processing the payment.",
                        "Stripe sta elaborando il pagamento."), Ui.Secondary);
        }
        finally
        {
            ClearCheckoutBack();
        }
    }

    /// <summary>
    /// If the view is still waiting afterwards, for example because another checkout is open,
    /// polling resumes for a fresh five minutes.
    /// </summary>
    private void ClearCheckoutBack()
    {
        checkoutBackRequested = false;
        checkoutBackAttempt = null;
        if (WaitingForPayment && IsVisible && !cancellation.IsCancellationRequested)
            StartPolling();
    }

    /// <summary>
    /// Forgets the purchase intent entirely, so the summary shows plan choice again.
    /// </summary>
    private void BackToPlans()
    {
        restoring = false;
        plan = null;
        checkout = null;
        Go(Step.Summary);
    }

    /// <summary>
    /// Clears any chosen plan, so a successful verification does not lead on to checkout.
    /// </summary>
    private void BeginRestore()
    {
        restoring = true;
        plan = null;
        Go(Step.Email);
    }

    /// <summary>
    /// Clears the previous message so it does not carry into the next screen.
    /// </summary>
    private void Go(Step next)
    {
        step = next;
        SetMessage("");
        Render();
    }

    /// <summary>
    /// Every control after the first gets an 8-unit top gap. Buttons are left-aligned, while wider
    /// rows keep their own alignment.
    /// </summary>
    private void Add(FrameworkElement control)
    {
        control.Margin = new(0, controls.Children.Count == 0 ? 0 : 8, 0, 0);
        if (control is Button button)
            button.HorizontalAlignment = HorizontalAlignment.Left;
        controls.Children.Add(control);
    }

    /// <summary>
    /// Wrapping in RunAsync gives every button the busy guard, disabled controls and error
    /// messages.
    /// </summary>
    private Button Action(string text, Func<Task> action, bool primary = false, string? activity = null) =>
        Ui.Styled(text, primary ? "AccentButton" : "QuietButton",
            () => RunAsync(action, activity: activity));

    /// <summary>
    /// Only one action runs at a time; a call made while busy, hidden or disposed is dropped, not
    /// queued. Quiet runs show neither the working text nor errors. In the finally block the
    /// working text is cleared only if nothing replaced it, so messages set by the action survive.
    /// </summary>
    private async Task RunAsync(Func<Task> action, bool quiet = false, string? activity = null)
    {
        if (busy || !IsVisible || cancellation.IsCancellationRequested)
            return;
        busy = true;
        controls.IsEnabled = false;
        var working = activity ?? Localized.T("Working…", "Operazione in corso…");
        if (!quiet)
            SetMessage(working, Ui.Secondary, progress: activity is not null);
        try
        {
            await action();
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (SubscriptionApiException exception)
        {
            if (!quiet && !cancellation.IsCancellationRequested)
                SetMessage(ErrorText(exception));
        }
        finally
        {
            busy = false;
            if (!cancellation.IsCancellationRequested)
            {
                controls.IsEnabled = true;
                if (message.Text == working)
                    SetMessage("");
                CancelCheckoutWhenIdle();
            }
        }
    }

    /// <summary>
    /// The invalid-code text applies only on the Code step, because the when clause guards the
    /// whole or-pattern. For example, a 401 on the Email step gets the generic text.
    /// </summary>
    private string ErrorText(SubscriptionApiException exception)
    {
        if (exception.IsUnavailable)
            return Localized.T("The billing service is unavailable. Check your connection and try again.",
                "Il servizio di fatturazione non è disponibile. Controlla la connessione e riprova.");
        return exception.StatusCode switch
        {
            HttpStatusCode.TooManyRequests => Localized.T("Too many attempts. Wait a moment and try again.",
                "Troppi tentativi. Attendi e riprova."),
            HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.Gone
                or HttpStatusCode.UnprocessableEntity when step == Step.Code => Localized.T(
                    "This code is invalid or has expired. Check it or request a new one.",
                    "Il codice non è valido o è scaduto. Controllalo o richiedine uno nuovo."),
            _ => Localized.T("Telranex couldn’t complete this action. Check your access and try again.",
                "Telranex non ha potuto completare l’operazione. Verifica l’accesso e riprova.")
        };
    }

    /// <summary>
    /// Messages default to the critical color. A live-region event is raised only while the message
    /// is visible, so screen readers announce it without hearing empty updates.
    /// </summary>
    private void SetMessage(string text, string? color = null, bool progress = false)
    {
        message.Text = text;
        message.SetResourceReference(TextBlock.ForegroundProperty, color ?? Ui.Critical);
        message.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        checkSpinner.Visibility = progress ? Visibility.Visible : Visibility.Collapsed;
        if (message.IsVisible)
            UIElementAutomationPeer.FromElement(message)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }
}

using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Telranex.Core.Localization;
using Telranex.Core.Processing;
using Velopack;

namespace Telranex.App;

/// <summary>
/// The program: its only entry point, the trial and subscription gate before any window of its
/// own, then one runtime, the home window and the tray icon, and what the windows ask of it.
/// </summary>
public sealed class App : Application
{
    static TelranexRuntime? runtime;
    static HomeWindow? home;
    static TrayIcon? tray;
    static DispatcherTimer? trialCheck;
    static bool quitting;

    /// <summary>The billing service's address, fixed as the update feed's is.</summary>
    const string BillingAddress = "https://billing.vendor.example/telranex/";

    /// <summary>The billing service while the trial applies; null otherwise.</summary>
    internal static SubscriptionAccess? BillingAccess { get; private set; }

    static ImageSource? windowIcon;

    /// <summary>The program's icon, loaded once the application runs.</summary>
    internal static ImageSource WindowIcon =>
        windowIcon ??= BitmapFrame.Create(new Uri("pack://application:,,,/Telranex;component/Assets/Telranex.ico"));

    [STAThread]
    public static int Main(string[] args)
    {
        // The speech worker and the voice printer are this program started again as a child.
        if (args is [LocalSpeechWorker.Argument, ..]) return LocalSpeechWorker.Main(args);
        if (args is [VoicePrinter.Argument, ..]) return VoicePrinter.Main(args);
        VelopackApp.Build().OnBeforeUninstallFastCallback(_ => UninstallCleanup.Run()).Run();
        return new App { ShutdownMode = ShutdownMode.OnExplicitShutdown }.Run();
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/Telranex;component/src/Theme.xaml", UriKind.Relative) });
        // Earlier releases kept language model credentials; none is needed any more.
        LegacyCredentials.Forget();
        var trial = TrialAccess.ForCurrentUser();
        var days = 0;
        if (TrialAccess.Enabled)
        {
            BillingAccess = new SubscriptionAccess(TelranexRuntime.DefaultDataDirectory, BillingAddress);
            var status = trial.Check();
            if (!await UnlockedAsync(status))
            {
                Shutdown();
                return;
            }
            days = status.CanRun ? status.DaysRemaining : 0;
        }
        runtime = TelranexRuntime.Create();
        home = new HomeWindow(runtime);
        tray = new TrayIcon(runtime, () => home?.Reveal(), (directory, transcript) => { home?.Reveal(); home?.OpenRecordings(directory, transcript); }, QuitAsync);
        home.Closed += async (_, _) =>
        {
            home = null;
            await QuitAsync();
        };
        home.Show();
        if (days > 0) home.ShowTrialDays(days);
        if (TrialAccess.Enabled)
        {
            // The trial is checked again while the program runs, one check at a time: the timer
            // waits while a check, and any subscription window it opens, is under way.
            trialCheck = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
            trialCheck.Tick += async (_, _) =>
            {
                trialCheck?.Stop();
                await CheckRunningAsync(trial);
                if (!quitting) trialCheck?.Start();
            };
            trialCheck.Start();
        }
        OfferSetupDownloads();
        if (await LiteModeProbe.HasUsableGpuAsync(Path.Combine(AppContext.BaseDirectory, "runtime"), CancellationToken.None) == false)
            home?.ShowLiteModeNotice();
    }

    /// <summary>
    /// Whether the program may run: a trial that still can, else a subscription with access,
    /// which the subscription window may bring about. A refused status request counts as no access.
    /// </summary>
    static async Task<bool> UnlockedAsync(TrialStatus status)
    {
        if (status.CanRun) return true;
        SubscriptionStatus subscription;
        try { subscription = await BillingAccess!.RefreshAsync(); }
        catch (SubscriptionApiException) { subscription = BillingAccess!.CheckCached(); }
        if (subscription.HasAccess) return true;
        var window = new SubscriptionWindow(BillingAccess, subscription, status.VerificationFailed);
        window.Show();
        return await window.Completion;
    }

    static async Task CheckRunningAsync(TrialAccess trial)
    {
        var status = await trial.CheckRunningAsync();
        if (status.CanRun)
        {
            home?.ShowTrialDays(status.DaysRemaining);
            return;
        }
        home?.ShowTrialDays(0);
        if (!await UnlockedAsync(status)) await QuitAsync();
    }

    /// <summary>With the transcription model missing, the home window offers to download it, and the summary model where summaries are on.</summary>
    static void OfferSetupDownloads()
    {
        if (runtime is null || home is null || runtime.IsLocalModelReady(ModelCatalog.Parakeet)
            || !runtime.CanDownloadLocalModel(ModelCatalog.Parakeet)) return;
        home.ShowSetupDownloadNotice(() =>
        {
            _ = DownloadAsync();
            return Task.FromResult(true);
        });

        static async Task DownloadAsync()
        {
            try
            {
                await runtime!.EnsureLocalModelAsync(ModelCatalog.Parakeet);
                if (runtime.Settings.Summary.Enabled) await runtime.EnsureLocalModelAsync(ModelCatalog.Summary);
            }
            catch (Exception failure) when (failure is HttpRequestException or IOException or InvalidDataException
                or UnauthorizedAccessException or OperationCanceledException)
            {
                runtime!.Notify("Telranex", Localized.T("The models could not be downloaded: ", "Non è stato possibile scaricare i modelli: ") + failure.Message,
                    Core.Output.NotificationKind.Error);
            }
        }
    }

    /// <summary>
    /// One quit at a time: closing the home window calls this again, and that call leaves the
    /// first to shut the program down once the runtime is disposed.
    /// </summary>
    internal static async Task QuitAsync()
    {
        if (quitting) return;
        quitting = true;
        trialCheck?.Stop();
        if (home is { } window)
        {
            home = null;
            window.AllowClose();
            window.Close();
        }
        tray?.Dispose();
        tray = null;
        if (runtime is { } stopping)
        {
            runtime = null;
            await stopping.DisposeAsync();
        }
        Current.Shutdown();
    }

    /// <summary>Downloads the update, then installs it and restarts; false when a recording runs, and it installs at the next start.</summary>
    internal static async Task<bool> InstallUpdateAsync(UpdateInfo update, Action<int> progress)
    {
        await UpdateService.DownloadAsync(update, progress);
        if (runtime?.State.IsRecording == true) return false;
        home?.AllowClose();
        if (runtime is { } stopping)
        {
            runtime = null;
            await stopping.DisposeAsync();
        }
        UpdateService.RestartInto(update);
        return true;
    }

    /// <summary>Asks for an audio or video file and makes it a meeting that is then processed.</summary>
    internal static async Task ImportAsync(Window owner)
    {
        if (runtime is null) return;
        var dialog = new OpenFileDialog
        {
            Title = Localized.T("Import audio or video", "Importa un audio o video"),
            Filter = Localized.T("Audio and video", "Audio e video") + "|*.mp3;*.m4a;*.wav;*.aac;*.flac;*.ogg;*.wma;*.mp4;*.mov;*.mkv;*.webm;*.avi|"
                     + Localized.T("All files", "Tutti i file") + "|*.*"
        };
        if (dialog.ShowDialog(owner) != true) return;
        try
        {
            var directory = await runtime.ImportAsync(dialog.FileName);
            home?.OpenRecordings(directory, showTranscript: true);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            Ui.ShowError(owner, Localized.T("Couldn’t import the file", "Impossibile importare il file"), failure.Message);
        }
    }

    /// <summary>The first-run setup in a window of its own.</summary>
    internal static void ShowSetup()
    {
        if (runtime is null) return;
        var form = new SetupForm(runtime, showsConfigProblems: true, inWizard: true);
        var window = new Window { Title = "Telranex", Icon = WindowIcon, Owner = home, Content = Ui.Scroll(form.View) };
        Ui.FitToWorkArea(window, 720, 640);
        Ui.Surface(window);
        runtime.SetupWindowOpen = true;
        window.Closed += (_, _) =>
        {
            form.Detach();
            if (runtime is not null) runtime.SetupWindowOpen = false;
        };
        window.Show();
    }

    internal static void ShowSettings(string page)
    {
        home?.Reveal();
        home?.OpenSettings(page);
    }

    internal static void ShowAbout() =>
        MessageBox.Show(home!, $"Telranex {TelranexRuntime.DisplayVersion}", Localized.T("About Telranex", "Informazioni su Telranex"));
}

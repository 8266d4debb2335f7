using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json.Nodes;
using Telranex.Core.Configuration;
using Telranex.Core.Localization;
using Telranex.Core.Output;
using Telranex.Core.Processing;
using Telranex.Core.Recording;
using Telranex.Core.Sessions;
using Telranex.Core.Settings;
using Velopack;

namespace Telranex.App;

/// <summary>
/// The program's backend, one for the whole run: the settings, the recorder and auto-record,
/// the meetings and their processing, the models, updates and notifications. It holds no window
/// of its own, so it runs wherever the recorder it is given runs.
/// </summary>
public sealed class TelranexRuntime : IAsyncDisposable
{
    /// <summary>Where the program keeps its own data: %LOCALAPPDATA%\Telranex Data.</summary>
    public static string DefaultDataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Telranex Data");

    public static string DisplayVersion { get; } =
        typeof(TelranexRuntime).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? typeof(TelranexRuntime).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>Installed from the Microsoft Store, which updates the program itself.</summary>
    public static bool StoreDistribution { get; } =
        AppContext.BaseDirectory.Contains(Path.DirectorySeparatorChar + "WindowsApps" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    readonly SettingsFile settingsFile;
    readonly IRecorder recorder;
    readonly ModelManager models;
    readonly LocalSummaryModel summaryModel;
    readonly LocalTranscriptChunks chunks;
    readonly ProcessingCoordinator coordinator;
    readonly CancellationTokenSource stopping = new();
    readonly Task watching;
    readonly ConcurrentDictionary<string, DownloadProgress> downloads = new();
    readonly SemaphoreSlim recording = new(1, 1);
    readonly Timer updates;
    readonly HashSet<string> announcedUpdates = [];
    SessionStore? repository;

    public string DataDirectory { get; }
    public string ConfigPath => settingsFile.Path;
    public RecordingState State { get; private set; } = RecordingState.Ready;

    public event EventHandler<RecordingState>? StateChanged;
    public event EventHandler? SessionsChanged;
    public event Action<string, string>? SessionMoved;
    /// <summary>Raised with a meeting's folder when its live transcript has grown.</summary>
    public event EventHandler<string>? TranscriptDraftChanged;
    public event EventHandler<DownloadProgress>? DownloadProgressChanged;
    public event EventHandler? SettingsChanged;
    public event EventHandler<UpdateInfo>? UpdateAvailable;
    /// <summary>A notification to show the user; the tray icon shows it.</summary>
    public event EventHandler<AppNotification>? Notified;

    /// <param name="programDirectory">The program's folder: the speech runtime is in its runtime folder, the summary server in its llama folder.</param>
    /// <param name="microphoneUsers">The processes using the microphone now, which auto-record watches.</param>
    /// <param name="customAppName">The name Windows gives an app the catalogue doesn't know.</param>
    internal TelranexRuntime(string dataDirectory, string programDirectory, IRecorder recorder,
        Func<IReadOnlyCollection<string>> microphoneUsers, Func<AutoRecordSettings, string, string?>? customAppName = null)
    {
        DataDirectory = dataDirectory;
        Directory.CreateDirectory(dataDirectory);
        settingsFile = new SettingsFile(Path.Combine(dataDirectory, "config.json"));
        settingsFile.SettingsChanged += (_, _) => SettingsChanged?.Invoke(this, EventArgs.Empty);
        this.recorder = recorder;
        models = new ModelManager(Path.Combine(programDirectory, "runtime"), Path.Combine(programDirectory, "llama"),
            Path.Combine(dataDirectory, "Models"));
        models.DownloadProgressChanged += OnDownloadProgress;
        summaryModel = new LocalSummaryModel(models);
        summaryModel.PreparationChanged += (_, _) => SettingsChanged?.Invoke(this, EventArgs.Empty);
        var languageModels = new LanguageModels(summaryModel, () => Settings);
        var voices = new VoiceLibrary(dataDirectory);
        chunks = new LocalTranscriptChunks(recorder, () => Settings, CreateEngine, voices);
        chunks.CheckpointCommitted += (_, directory) => TranscriptDraftChanged?.Invoke(this, directory);
        // A change of transcription settings during a recording restarts the live transcription with them.
        settingsFile.SettingsChanged += (_, _) => _ = chunks.RefreshAsync();
        coordinator = new ProcessingCoordinator(() => Settings, CreateEngine, new SummaryService(languageModels, () => Settings),
            languageModels, voices, chunks);
        coordinator.Changed += (_, _) => SessionsChanged?.Invoke(this, EventArgs.Empty);
        coordinator.Finished += (_, directory) => _ = NotifyProcessedAsync(directory);
        // Auto-record looks at the apps using the microphone every two seconds.
        var autoRecord = new AutoRecordWatcher(() => Settings, () => State, microphoneUsers, () => DateTimeOffset.Now, customAppName);
        autoRecord.StartRequested += (_, start) => _ = StartAsync(SessionTrigger.Automatic, start.ProcessFamily, start.AppName);
        autoRecord.StopRequested += (_, stop) => _ = StopAsync(stop.Discard);
        watching = autoRecord.RunAsync(TimeSpan.FromSeconds(2), stopping.Token);
        updates = new Timer(_ => _ = CheckForUpdatesAsync(), null, TimeSpan.FromMinutes(1), TimeSpan.FromHours(6));
    }

    /// <summary>The program's own runtime: its data folder, its program folder and the computer's audio devices.</summary>
    public static TelranexRuntime Create() => new(DefaultDataDirectory, AppContext.BaseDirectory, new AudioRecorder(),
        MicrophoneAccess.ProcessesInUse, MonitoredApps.CustomAppName);

    ITranscriptionEngine CreateEngine(AppSettings settings) => new LocalTranscriptionEngine(models, settings.Transcription.Language ?? "");

    // Settings

    public AppSettings Settings => settingsFile.Settings;
    public IReadOnlyList<ConfigProblem> ConfigProblems => settingsFile.ConfigProblems;
    public bool ConfigUnreadable => settingsFile.ConfigUnreadable;

    /// <summary>Changes the settings and saves them; start at login follows its setting.</summary>
    public void Update(Action<AppSettings> change)
    {
        var startAtLogin = Settings.StartAtLogin;
        settingsFile.Update(change);
        if (Settings.StartAtLogin != startAtLogin) StartupRegistration.SetEnabled(Settings.StartAtLogin);
    }

    public void SetValue(string path, JsonNode? value) => settingsFile.SetValue(path, value);

    /// <summary>Setup is complete once the transcription model, and the summary model where summaries are on, are ready.</summary>
    public bool IsSetupComplete => IsLocalModelReady(ModelCatalog.Parakeet) && (!Settings.Summary.Enabled || SummaryModelReady);

    public bool SetupWindowOpen { get; set; }

    // Recording

    public float TakeMicrophonePeak() => recorder.TakeMicrophonePeak();

    /// <summary>Why a recording can't start now, with the settings page that can fix it; null when it can.</summary>
    public string? RecordingStartProblem(out string? page, out bool microphoneAccess)
    {
        page = null;
        microphoneAccess = false;
        if (MicrophoneAccess.RecordingProblem() is { } problem)
        {
            (page, microphoneAccess) = ("general", true);
            return problem;
        }
        return null;
    }

    /// <summary>Why an audio file can't be imported now; null when it can.</summary>
    public string? ImportProblem() =>
        !Settings.Transcription.Enabled
            ? Localized.T("Turn on transcription to import a file.", "Attiva la trascrizione per importare un file.")
            : !IsLocalModelReady(ModelCatalog.Parakeet)
                ? Localized.T("Download the transcription model to import a file.", "Scarica il modello di trascrizione per importare un file.")
                : null;

    public Task StartManualAsync() => StartAsync(SessionTrigger.Manual, null, null);

    public Task StopManualAsync() => StopAsync(discard: false);

    public async Task TogglePauseAsync()
    {
        await recording.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!State.IsRecording) return;
            var now = DateTimeOffset.Now;
            if (State.IsPaused)
            {
                await recorder.ResumeAsync().ConfigureAwait(false);
                SetState(State with { IsPaused = false, PausedAt = null, PausedFor = State.PausedFor + (now - (State.PausedAt ?? now)) });
            }
            else
            {
                await recorder.PauseAsync().ConfigureAwait(false);
                SetState(State with { IsPaused = true, PausedAt = now });
            }
        }
        finally { recording.Release(); }
    }

    async Task StartAsync(SessionTrigger trigger, string? processFamily, string? appName)
    {
        await recording.WaitAsync().ConfigureAwait(false);
        try
        {
            if (State.IsRecording) return;
            var started = DateTimeOffset.Now;
            var directory = Path.Combine(Settings.RecordingsDirectory, started.ToString("yyyy-MM-dd HH-mm-ss"));
            Directory.CreateDirectory(directory);
            await SessionInventory.WriteInfoAsync(directory, new SessionInventory.Info(StartedAt: started), CancellationToken.None)
                .ConfigureAwait(false);
            await recorder.StartAsync(directory, CancellationToken.None).ConfigureAwait(false);
            SetState(new RecordingState(true, false, started, Path.GetFullPath(directory), trigger, processFamily, appName));
            SessionsChanged?.Invoke(this, EventArgs.Empty);
        }
        finally { recording.Release(); }
    }

    /// <summary>Stops the recording; a discarded one is removed, a kept one goes to processing.</summary>
    async Task StopAsync(bool discard)
    {
        await recording.WaitAsync().ConfigureAwait(false);
        try
        {
            if (State is not { IsRecording: true, SessionDirectory: { } directory } stopped) return;
            var offsets = await recorder.StopAsync().ConfigureAwait(false);
            var seconds = stopped.Elapsed(DateTimeOffset.Now).TotalSeconds;
            if (discard) Directory.Delete(directory, recursive: true);
            else
            {
                await SessionInventory.WriteInfoAsync(directory, SessionInventory.ReadInfo(directory) with
                {
                    MicrophoneOffsetMs = offsets.MicrophoneOffsetMs, SystemOffsetMs = offsets.SystemOffsetMs,
                    DurationSeconds = seconds, Transcript = Settings.Transcription.Enabled ? ProcessingStep.Waiting : ProcessingStep.Stopped
                }, CancellationToken.None).ConfigureAwait(false);
                if (Settings.Transcription.Enabled) coordinator.Enqueue(directory);
            }
            SetState(RecordingState.Ready);
            SessionsChanged?.Invoke(this, EventArgs.Empty);
        }
        finally { recording.Release(); }
    }

    void SetState(RecordingState state)
    {
        State = state;
        StateChanged?.Invoke(this, state);
    }

    // Meetings

    /// <summary>The meetings of the recordings folder the settings name.</summary>
    public SessionStore SelectedRepository =>
        repository is { } current && current.Root == Settings.RecordingsDirectory ? current : repository = new SessionStore(Settings.RecordingsDirectory);

    /// <summary>The meetings, the one being recorded shown as such.</summary>
    public async Task<IReadOnlyList<SessionListItem>> LoadSessionsAsync()
    {
        var items = await SelectedRepository.LoadSessionsAsync().ConfigureAwait(false);
        if (State is not { IsRecording: true, SessionDirectory: { } active }) return items;
        return [.. items.Select(item => string.Equals(item.Directory, active, StringComparison.OrdinalIgnoreCase)
            ? item with { Transcript = Settings.Transcription.Enabled ? ProcessingStep.Live : ProcessingStep.Recording }
            : item)];
    }

    public ProcessingStatus? ProcessingStatusFor(string directory) => coordinator.StatusFor(directory);

    /// <summary>Takes a meeting through whatever processing it still lacks.</summary>
    public void FinishProcessing(string directory) => coordinator.Enqueue(directory);

    public void Retranscribe(string directory) => coordinator.Enqueue(directory, ProcessingCoordinator.Work.Retranscribe);

    public void RegenerateSummary(string directory) => coordinator.Enqueue(directory, ProcessingCoordinator.Work.Summary);

    /// <summary>Makes an audio or video file a meeting of its own and processes it.</summary>
    public async Task<string> ImportAsync(string file)
    {
        var directory = await coordinator.ImportAsync(file, Settings.RecordingsDirectory, CancellationToken.None).ConfigureAwait(false);
        SessionsChanged?.Invoke(this, EventArgs.Empty);
        return directory;
    }

    public async Task SetSpeakerNameAsync(string directory, string label, string? name, CancellationToken token, string meetingTitle)
    {
        await SpeakerFile.SetNameAsync(directory, label, name, "manual", SpeakerNamingService.OwnName(Settings), token).ConfigureAwait(false);
        SessionsChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task MoveSpeakerAsync(string directory, string from, string to, CancellationToken token, string meetingTitle)
    {
        await SpeakerFile.MoveAsync(directory, from, to, SpeakerNamingService.OwnName(Settings), token).ConfigureAwait(false);
        SessionsChanged?.Invoke(this, EventArgs.Empty);
    }

    public string? SummarySpeakerChangeRevision(string directory) => SpeakerFile.SummaryChangeRevision(directory);

    // Models

    void OnDownloadProgress(object? sender, DownloadProgress progress)
    {
        if (progress.IsDownloading) downloads[progress.Model] = progress;
        else downloads.TryRemove(progress.Model, out _);
        DownloadProgressChanged?.Invoke(this, progress);
    }

    public DownloadProgress[] ActiveLocalModelDownloads() => [.. downloads.Values];
    public bool IsLocalModelReady(string model) => models.HasRuntime(model) && models.IsReady(model);
    public bool IsLocalModelDownloading(string model) => downloads.ContainsKey(model);
    public DownloadProgress? LocalModelDownloadProgress(string model) => downloads.GetValueOrDefault(model);
    public bool CanDownloadLocalModel(string model) => models.HasRuntime(model) && !IsLocalModelDownloading(model);

    /// <summary>Downloads a transcription model, or chooses and prepares the summary model for this computer.</summary>
    public Task EnsureLocalModelAsync(string model) => ModelCatalog.IsSummaryModel(model)
        ? summaryModel.ChooseForThisComputerAsync(CancellationToken.None)
        : models.EnsureReadyAsync(model, CancellationToken.None);

    public bool SummaryModelReady => summaryModel.Ready;
    public bool IsSummaryModelPreparing => summaryModel.IsPreparing;
    public DownloadProgress? SummaryModelDownloadProgress => downloads.Values.FirstOrDefault(progress => ModelCatalog.IsSummaryModel(progress.Model));

    /// <summary>What summaries still need, as words that follow "Telranex needs"; null when nothing, as with summaries off.</summary>
    public string? SummaryModelProblem() => !Settings.Summary.Enabled || SummaryModelReady ? null
        : !models.HasRuntime(ModelCatalog.Summary) ? Localized.T("its summary engine, which is missing from this installation", "il motore dei riassunti, assente da questa installazione")
        : Localized.T("the summary model", "il modello per i riassunti");

    // Windows and the outside

    /// <summary>Opens a folder, a file or an address the way the shell does.</summary>
    public static void Open(string target)
    {
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose(); }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or PlatformNotSupportedException) { }
    }

    public void Notify(string title, string message, NotificationKind kind) => Notified?.Invoke(this, new AppNotification(title, message, kind));

    /// <summary>
    /// Tells the user that a meeting's transcript is ready, or why it isn't; the notice opens the
    /// meeting. A recording's folder, named by its start, takes the title the meeting was given.
    /// </summary>
    async Task NotifyProcessedAsync(string directory)
    {
        if (!Directory.Exists(directory)) return;
        var item = await SessionInventory.ItemAsync(directory, CancellationToken.None).ConfigureAwait(false);
        var named = Path.Combine(Path.GetDirectoryName(directory)!,
            Path.GetFileName(directory) + " " + string.Concat(item.Title.Split("\\/:*?\"<>|".ToCharArray())).Trim());
        if (item.HasGeneratedTitle && Path.GetFileName(directory) == item.StartedAt.ToLocalTime().ToString("yyyy-MM-dd HH-mm-ss")
            && !Directory.Exists(named))
        {
            try
            {
                Directory.Move(directory, named);
                SessionMoved?.Invoke(directory, named);
                (directory, item) = (named, item with { Directory = named });
                SessionsChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
        if (item.Transcript == ProcessingStep.Done)
            Notified?.Invoke(this, new AppNotification(item.Title, Localized.T("The transcript is ready.", "La trascrizione è pronta."),
                NotificationKind.Information, directory, ShowTranscript: true));
        else if (item.Transcript == ProcessingStep.Failed)
            Notified?.Invoke(this, new AppNotification(item.Title, MeetingStatus.Problem(item.Problem) ?? "", NotificationKind.Warning, directory));
    }

    async Task CheckForUpdatesAsync()
    {
        if (!Settings.CheckForUpdates || StoreDistribution || await UpdateService.FindAsync().ConfigureAwait(false) is not { } update) return;
        var version = UpdateService.VersionOf(update);
        // A skipped version stays skipped, and each version is offered once a run.
        if (UpdateService.IsSkipped(DataDirectory, version) || !announcedUpdates.Add(version)) return;
        UpdateAvailable?.Invoke(this, update);
    }

    /// <summary>Usage analytics: no service exists for them, so nothing is sent anywhere, whatever the setting.</summary>
    public void TrackArtifact(string name) { }

    public void TrackSettingsOpened() { }

    public async ValueTask DisposeAsync()
    {
        await updates.DisposeAsync().ConfigureAwait(false);
        await stopping.CancelAsync().ConfigureAwait(false);
        await watching.ConfigureAwait(false);
        if (State.IsRecording) await StopAsync(discard: false).ConfigureAwait(false);
        await chunks.DisposeAsync().ConfigureAwait(false);
        await coordinator.DisposeAsync().ConfigureAwait(false);
        await summaryModel.DisposeAsync().ConfigureAwait(false);
    }

    // What the recordings view does to a meeting

    /// <summary>The draft transcript of a meeting being recorded; null when there is none.</summary>
    internal Task<RecordingTranscriptDraft?> ReadDraftAsync(string directory) => chunks.ReadDraftAsync(directory);

    public async Task RenameAsync(string directory, string title)
    {
        await SessionStore.RenameAsync(directory, title).ConfigureAwait(false);
        SessionsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Sends a folder to the Windows Recycle Bin; the tests put a stand-in in its place.</summary>
    internal Action<string> RecycleBin { get; init; } = directory => Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(directory,
        Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);

    public async Task MoveToRecycleBinAsync(string directory)
    {
        await Task.Run(() => RecycleBin(directory)).ConfigureAwait(false);
        SessionsChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task SaveSummaryAsync(string directory, string markdown)
    {
        await SessionStore.WriteSummaryAsync(directory, markdown).ConfigureAwait(false);
        SessionsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Saves the transcript's segments edited by hand, by their index.</summary>
    public async Task SaveTranscriptEditsAsync(string directory, IReadOnlyDictionary<int, string> texts, string title)
    {
        await SelectedRepository.SaveTranscriptEditsAsync(directory, texts, title, SpeakerNamingService.OwnName(Settings)).ConfigureAwait(false);
        SessionsChanged?.Invoke(this, EventArgs.Empty);
    }

    // The meeting's files before its last change of speakers, and its transcript's write time after it.
    readonly ConcurrentDictionary<string, (IReadOnlyDictionary<string, byte[]?> Files, DateTime Written)> speakerUndo =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Keeps the files as they were before a change of speakers just made, to undo it.</summary>
    public void KeepSpeakerUndo(string directory, IReadOnlyDictionary<string, byte[]?> before) =>
        speakerUndo[directory] = (before, File.GetLastWriteTimeUtc(Path.Combine(directory, "transcript.json")));

    /// <summary>Whether the last change of speakers can be undone: nothing has written the transcript since.</summary>
    public bool CanUndoSpeakerChange(string directory) => speakerUndo.TryGetValue(directory, out var undo)
        && undo.Written == File.GetLastWriteTimeUtc(Path.Combine(directory, "transcript.json"));

    public async Task UndoSpeakerChangeAsync(string directory)
    {
        if (!CanUndoSpeakerChange(directory) || !speakerUndo.TryRemove(directory, out var undo)) return;
        await SessionStore.RestoreFilesAsync(directory, undo.Files).ConfigureAwait(false);
        SessionsChanged?.Invoke(this, EventArgs.Empty);
    }
}

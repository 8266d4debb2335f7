using Telranex.Core.Configuration;
using Telranex.Core.Localization;
using Telranex.Core.Processing;

using System.IO;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

using Microsoft.Win32;

using Separator = System.Windows.Controls.Separator;

namespace Telranex.App;

/// <summary>
/// How Telranex is set up: when it starts, what it needs, what it does while you meet, and where it
/// shows. It is both the first tab of Settings and the wizard's business.
///
/// The wizard adds no choices of its own; it is this screen, built with only its relevant sections.
/// </summary>
sealed class SetupForm {
  readonly TelranexRuntime runtime;
  readonly bool showsConfigProblems, inWizard;
  bool refreshing;

  readonly TextBlock configProblem = Ui.Status("", "TelranexInk");
  readonly CheckBox launch = Ui.Switch(Localized.T("Start when you sign in", "Avvia all'accesso"));

  readonly TextBlock micStatus = Ui.Status("", Ui.Secondary);
  readonly Button micSettings;
  readonly Border? microphoneIssue;
  readonly TextBlock microphoneIssueText = Ui.Detail("");
  readonly Dictionary<string, (TextBlock Status, Button Download)> modelControls = new();
  readonly Dictionary<string, (DockPanel Panel, ProgressBar Bar, TextBlock Text)> downloadProgress = new();

  readonly Dictionary<string, string> downloadErrors = new();

  readonly ComboBox language;
  readonly TextBlock languageNote = Ui.Detail("");
  readonly ComboBox summaryLanguage;

  readonly TextBlock folderPath = new() {
    FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 13,
    TextTrimming = TextTrimming.CharacterEllipsis
  };
  readonly TextBlock folderDetail = Ui.Detail("");

  readonly CheckBox keepAudio = Ui.Switch(Localized.T("Keep the audio after transcribing", "Conserva l'audio dopo la trascrizione"));
  readonly CheckBox summaries = Ui.Switch(Localized.T("Write summaries", "Scrivi i riassunti"));
  readonly FrameworkElement? summaryModel;

  readonly StackPanel view = new() { Margin = new Thickness(24, 20, 24, 8) };
  FrameworkElement? anchor;

  public StackPanel View => view;

  /// <summary>The two independent icons: the clock area, and the window on the taskbar.</summary>
  readonly CheckBox tray = Ui.Switch(Localized.T("In the notification area", "Nell'area di notifica"));
  readonly CheckBox taskbar = Ui.Switch(Localized.T("On the taskbar", "Sulla barra delle applicazioni"));
  readonly TextBlock noIconsNote = Ui.Detail("");
  readonly CheckBox autoRecord;
  readonly MonitoredApps monitoredApps;
  readonly CheckBox analytics = Ui.Switch(Localized.T("Send usage statistics", "Invia statistiche d'uso"));
  /// <summary>
  /// Groups other views refer to, named rather than indexed. On the wizard, which reuses this
  /// class with only its relevant sections, the optional ones aren't built.
  /// </summary>
  public FrameworkElement AccessSection { get; }
  public FrameworkElement TranscriptionSection { get; }
  public FrameworkElement FilesSection { get; }
  public FrameworkElement RecordingsFolderRow { get; }
  public FrameworkElement KeepAudioRow { get; }
  public FrameworkElement SummariesSection { get; }
  /// <summary>
  /// The language summaries are written in, as a card of its own that the host places.
  /// </summary>
  public FrameworkElement SummaryLanguageCard { get; }
  public FrameworkElement PresenceSection { get; }
  public FrameworkElement AutoRecordSection { get; }
  public FrameworkElement AnalyticsSection { get; }

  /// <summary>
  /// Takes the shared rows out of the parents they were moved into and empties this view, so a
  /// later page can take its children instead.
  /// </summary>
  public void Release() {
    // Only the Settings view puts the shared rows into its own panels; a row still inside a parent
    // can't be added to another page.
    if (!inWizard && view.Children.Count > 0) {
      foreach (var c in new[] {
        RecordingsFolderRow, KeepAudioRow,
      }) {
        if (c.Parent is Panel p)
          p.Children.Remove(c);
      }
    }
    this.view.Children.Clear();
    // After release, Owner is found through the transcription section, which may now live in
    // another page's window.
    anchor = TranscriptionSection;
  }

  public event EventHandler StateChanged;

  /// <summary>
  /// When a speaker name field is given, it goes beside where the meeting's language is picked,
  /// so the two go together.
  /// </summary>
  public SetupForm(TelranexRuntime runtime, bool showsConfigProblems = true, bool inWizard = false, FrameworkElement speakerNameField = null) {
    this.runtime = runtime;
    this.showsConfigProblems = showsConfigProblems;
    this.inWizard = inWizard;

    var autoRecordLabel = inWizard
      ? Localized.T("Record automatically when a call starts", "Registra in automatico quando inizia una chiamata")
      : Localized.T("Record meetings automatically", "Registra in automatico");
    autoRecord = Ui.Switch(autoRecordLabel);

    // The wizard opens the general microphone page; Settings opens the recording one.
    micSettings = Ui.Button(Localized.T("Open settings", "Apri impostazioni"), inWizard
      ? MicrophoneAccess.OpenSettings
      : MicrophoneAccess.OpenRecordingSettings);

    configProblem.Margin = new Thickness(0, 0, 0, 16);
    configProblem.Visibility = Visibility.Collapsed;
    view.Children.Add(configProblem);

    var startRow = Ui.Row(launch, Ui.Title(Localized.T("Start when you sign in to Windows", "Avvia all'accesso a Windows")),
      Ui.Detail(Localized.T("So a meeting is never missed because nobody opened Telranex.", "Così nessuna riunione va persa perché nessuno ha aperto Telranex.")));

    if (inWizard) {
      AccessSection = Ui.Section(Localized.T("Access", "Permessi"), Ui.Cards(
        startRow,
        Ui.Row(Ui.Symbol("\ue720"), Ui.Title(Localized.T("Microphone", "Microfono")),
          Ui.Detail(Localized.T("Telranex needs access to your microphone. Enable it in Windows Settings under Privacy & security > Microphone.", "Telranex deve poter accedere al microfono, abilitalo dalle Impostazioni di Windows in Privacy & Sicurezza > Microfono")), micStatus, micSettings)));
    } else {
      microphoneIssue = Ui.Box(Ui.Row(Ui.Symbol("\ue720"), Ui.Title(Localized.T("Microphone", "Microfono")),
        Ui.Brush(microphoneIssueText, TextBlock.ForegroundProperty, Ui.Critical), micSettings));
      microphoneIssue.Visibility = Visibility.Collapsed;
      AccessSection = Ui.Section(Localized.T("Access", "Permessi"), Ui.Group(10, Ui.Box(startRow), microphoneIssue));
    }
    view.Children.Add(AccessSection);

    var languageTitle = Localized.T("Meetings are mostly in", "Le riunioni sono per lo più in");
    language = LanguagePicker(languageTitle, Localized.T("Detect automatically", "Riconosci da solo"), (string code) => code);
    var languageRow = Ui.Row(null, Ui.Title(languageTitle), inWizard ? null : languageNote, language);
    var transcriptionFields = speakerNameField is null
      ? (FrameworkElement) Ui.Box(languageRow)
      : Ui.Cards(languageRow, speakerNameField);
    // The wizard shows just the language fields; the model box is built only on Settings, so model
    // controls exist only there.
    view.Children.Add(TranscriptionSection = Ui.Section(Localized.T("Transcription", "Trascrizione"), inWizard ? transcriptionFields : Ui.Group(14,
      // One model, no choice to explain.
      ModelBox(ModelCatalog.Parakeet, Localized.T(
        "Transcribes meetings on this computer, including meetings that switch languages.", "Trascrive le riunioni su questo computer, anche quando si passa da una lingua all'altra.")),
      transcriptionFields)));

    var summaryLanguageSetting = SettingsSchema.Find("summary.language");
    summaryLanguage = LanguagePicker(
      summaryLanguageSetting.Label, summaryLanguageSetting.DescribedAs, (string code) => MeetingLanguages.Names[code]);
    SummaryLanguageCard = Ui.Box(Ui.Row(null, Ui.Title(summaryLanguageSetting.Label), Ui.Detail(summaryLanguageSetting.Help), summaryLanguage));

    UpdateFolderDetail();
    var folderButton = Ui.Button(Localized.T("Choose…", "Scegli…"), ChooseFolder);
    RecordingsFolderRow = Ui.Row(Ui.Symbol("\ue8b7"), folderPath, folderDetail, folderButton);

    var keepAudioSetting = SettingsSchema.Find("keep_audio");
    KeepAudioRow = Ui.Row(keepAudio, Ui.Title(keepAudioSetting.Label), Ui.Detail(keepAudioSetting.Help));

    view.Children.Add(FilesSection = Ui.Section(Localized.T("Files", "File"), inWizard
      // Only the recordings folder.
      ? Ui.Box(RecordingsFolderRow)
      : Ui.Box(RecordingsFolderRow, KeepAudioRow)));

    if (!inWizard) {
      summaryModel = ModelBox(ModelCatalog.Summary, Localized.T(
        "Meeting content stays on this computer.", "Il contenuto delle riunioni resta su questo computer."));

      SummariesSection = Ui.Group(10,
        Ui.Box(Ui.Row(summaries, Ui.Title(Localized.T("Write summaries", "Scrivi i riassunti")), null)),
        summaryModel);
      view.Children.Add(SummariesSection);
    }

    noIconsNote.Margin = new Thickness(0, 8, 0, 0);
    var trayRow = Ui.Row(tray, Ui.Title(Localized.T("In the notification area", "Nell'area di notifica")), Ui.Detail(Localized.T("The icon by the clock, with a red dot while a meeting records.", "L'icona vicino all'orologio, con un punto rosso mentre registra.")));
    var taskbarRow = Ui.Row(taskbar, Ui.Title(Localized.T("On the taskbar", "Sulla barra delle applicazioni")), Ui.Detail(Localized.T("The Telranex window on the taskbar.", "La finestra di Telranex sulla barra delle applicazioni.")));
    view.Children.Add(PresenceSection = Ui.Section(Localized.T("Where to show Telranex", "Dove mostrare Telranex"), Ui.Group(0,
      Ui.Cards(trayRow, taskbarRow), noIconsNote)));

    var autoRecordDetail = Localized.T("Stops recording when the app releases the microphone.", "Smette di registrare quando l'app rilascia il microfono.");
    var autoRecordRow = Ui.Row(autoRecord, Ui.Title(autoRecordLabel), Ui.Detail(autoRecordDetail));

    // The list of apps to watch sits inside this same group, below the switch.
    monitoredApps = new MonitoredApps(runtime, SettingsSchema.Find("auto_record.apps")) {
      Margin = new Thickness(16, 12, 16, 12),
    };
    // The app list sits in the same card group as the switch, so the two read as one setting.
    AutoRecordSection = Ui.Cards(autoRecordRow, monitoredApps);
    view.Children.Add(AutoRecordSection);

    var analyticsRow = Ui.Row(analytics, Ui.Title(Localized.T("Send usage statistics", "Invia statistiche d'uso")), Ui.Detail(Localized.T("Feature usage with a random installation identifier; no meeting content.", "Uso delle funzioni con un identificativo casuale dell'installazione; nessun contenuto delle riunioni.")));
    AnalyticsSection = Ui.Box(analyticsRow);

    Wire();
    // Settings events refresh every view; download progress matters only where model boxes exist,
    // which the wizard lacks.
    runtime.SettingsChanged += OnSettingsChanged;
    if (!inWizard)
      runtime.DownloadProgressChanged += OnDownloadProgress;
    Refresh();
  }

  /// <summary>Stops listening to the runtime; call this before discarding the view.</summary>
  public void Detach() {
    // Removing the download handler is harmless on the wizard, where it was never added.
    runtime.SettingsChanged -= OnSettingsChanged;
    runtime.DownloadProgressChanged -= OnDownloadProgress;
  }

  /// <remarks>
  /// The runtime may raise this off the UI thread, so the refresh is marshalled back.
  /// </remarks>
  void OnSettingsChanged(object sender, EventArgs _) {
    // InvokeAsync queues Refresh instead of running it inside the runtime's call.
    view.Dispatcher.InvokeAsync(Refresh);
  }

  /// <remarks>
  /// Looked up lazily: this view is built before the window it ends up in exists.
  /// </remarks>
  Window Owner => Ui.OwnerOf(this.anchor ?? view);

  /// <summary>
  /// One model: what it does, what it needs, and whether this computer has it.
  /// </summary>
  FrameworkElement ModelBox(string model, string detail) {
    var status = Ui.Status("", Ui.Secondary);
    var download = Ui.Button(Localized.T("Download model", "Scarica modello"), () => {
      _ = DownloadAsync(model);
    });
    download.HorizontalAlignment = HorizontalAlignment.Left;
    modelControls.Add(model, (status, download));
    if (!ModelCatalog.IsSummaryModel(model))
      detail += Localized.T(
        $" About {ModelDownloadSize(model)}.", $" Circa {ModelDownloadSize(model)}.");
    var stack = Ui.Group(6,
      Ui.Title(ModelDownloadStrip.ModelName(model)), Ui.Detail(detail),
      status, DownloadProgressRow(model), download);
    stack.Margin = new Thickness(16, 12, 16, 12);
    return Ui.Box(stack);
  }

  DockPanel DownloadProgressRow(string model) {
    var bar = new ProgressBar {
      Height = 4,
      Minimum = 0,
      Maximum = 100,
      VerticalAlignment = VerticalAlignment.Center
    };
    var downloadName = ModelDownloadStrip.ModelName(model);
    AutomationProperties.SetName(bar, Localized.T(
          "Download progress for " + downloadName, "Avanzamento del download di " + downloadName));
    var text = Ui.Status("", Ui.Secondary);
    text.Margin = new Thickness(0, 4, 0, 0);
    var panel = new DockPanel { Visibility = Visibility.Collapsed };
    DockPanel.SetDock(bar, Dock.Top);
    panel.Children.Add(bar);
    panel.Children.Add(text);
    downloadProgress.Add(model, (panel, bar, text));
    return panel;
  }

  /// <summary>
  /// Rounded to the nearest 10 MB under a gigabyte, and to a tenth of a gigabyte above.
  /// </summary>
  static string ModelDownloadSize(string model) {
    // For example, 467,300,000 bytes round to 470,000,000 and show as megabytes; 1,640,000,000
    // shows as "1.6 GB".
    var size = ModelCatalog.DownloadSizeBytes(model);
    return size < 1_000_000_000
      ? Ui.Megabytes(Convert.ToInt64(Math.Round(size / 10_000_000.0) * 10_000_000))
      : (size / 1e9).ToString("0.#", Localized.Culture) + " GB";
  }

  /// <summary>
  /// An automatic choice, then the pinned languages, then a separator and the rest.
  /// <c>Tag</c> carries the value the setting takes, so Refresh can select it wherever it is,
  /// pinned or not.
  /// </summary>
  static ComboBox LanguagePicker(string title, string automatic, Func<string, string> value) {
    var picker = new ComboBox { MinWidth = 186, MaxDropDownHeight = 340 };
    // The automatic item's empty tag is what both handlers store as no value.
    picker.Items.Add(new ComboBoxItem { Content = automatic, Tag = "" });
    foreach (var (code, index) in MeetingLanguages.Menu.Select((code, index) => (code, index))) {
      // The separator goes before the first language past the pinned ones, so pinned languages
      // stay on top; with none pinned it comes right after the automatic item.
      if (index == MeetingLanguages.Pinned.Count) picker.Items.Add(new Separator());
      picker.Items.Add(new ComboBoxItem { Content = MeetingLanguages.Names[code], Tag = value(code) });
    }
    AutomationProperties.SetName(picker, title);
    return picker;
  }

  void Wire() {
    launch.Click += (_, _) => {
      Change(settings => settings.StartAtLogin = launch.IsChecked == true);
    };
    language.SelectionChanged += (_, _) => {
      // SelectLanguage in Refresh changes the selection too; without this guard every Refresh
      // would write the shown language back as a change.
      if (refreshing || language.SelectedItem is not ComboBoxItem { Tag: string code }) return;
      // An empty tag is the automatic choice, stored as no value at all rather than as an empty
      // string.
      Set("transcription.language", code.Length == 0 ? null : JsonValue.Create(code));
    };
    summaryLanguage.SelectionChanged += (_, _) => {
      if (refreshing || summaryLanguage.SelectedItem is not ComboBoxItem { Tag: string code }) return;
      Set("summary.language", code.Length == 0 ? null : JsonValue.Create(code));
    };
    keepAudio.Click += (_, _) => {
      Change(settings => settings.KeepAudio = keepAudio.IsChecked == true);
    };
    summaries.Click += (_, _) => {
      Change(settings => settings.Summary.Enabled = summaries.IsChecked == true);
    };
    tray.Click += (_, _) => {
      Change(settings => settings.TrayIcon = tray.IsChecked == true);
    };
    taskbar.Click += (_, _) => {
      Change(settings => settings.TaskbarIcon = taskbar.IsChecked == true);
    };
    autoRecord.Click += (_, _) => {
      Change(settings => settings.AutoRecord.Enabled = autoRecord.IsChecked == true);
    };
    analytics.Click += (_, _) => {
      Change(settings => settings.Analytics = analytics.IsChecked == true);
    };
  }

  void Change(Action<AppSettings> change) {
    // Mutating what comes back is enough; the event does the rest.
    if (!Ui.TryUpdate(Owner, () => runtime.Update(change)))
      Refresh();
  }

  /// <summary>
  /// Like <see cref="Change(Action{AppSettings})"/>; for leaf values.
  /// </summary>
  void Set(string path, JsonNode? value) {
    if (!Ui.TryUpdate(Owner, () => runtime.SetValue(path, value)))
      Refresh();
  }

  void ChooseFolder() {
    var dialog = new OpenFolderDialog {
      Title = Localized.T("Where recordings go", "Dove vanno le registrazioni"),
      InitialDirectory = runtime.Settings.RecordingsDirectory
    };
    // A cancelled dialog changes nothing.
    if (dialog.ShowDialog(Owner) != true) return;

    Change(settings => settings.RecordingsDirectory = dialog.FolderName);
    // The note uses the recording state at the time of the choice; a later Refresh doesn't
    // recompute it.
    UpdateFolderDetail(runtime.State.IsRecording);
  }

  /// <summary>
  /// The note under the recordings folder: what happens to a recording in progress after a
  /// change, or else why the folder is where it is.
  /// </summary>
  void UpdateFolderDetail(bool recording = false) {
    folderDetail.Text = recording
      ? Localized.T("The recording in progress stays in the old folder; the next one goes here.", "La registrazione in corso resta nella vecchia cartella; la prossima andrà qui.")
      : inWizard
        ? Localized.T("Outside Documents, so OneDrive doesn’t copy meetings anywhere by itself.", "Fuori da Documenti, così OneDrive non copia le riunioni altrove da solo.")
        : SettingsSchema.Find("recordings_dir").Help;
    // Never an empty line.
    folderDetail.Visibility = folderDetail.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
  }

  /// <summary>
  /// Downloads a model with its own progress bar and state, keeping a failure's message for
  /// the model's status line.
  /// </summary>
  async Task DownloadAsync(string model) {
    // A second click while the same model is already on its way does nothing, so no two downloads
    // of one model overlap.
    if (ModelCatalog.IsSummaryModel(model)
      ? runtime.IsSummaryModelPreparing
      : runtime.IsLocalModelDownloading(model)) return;

    // An earlier failure's message is dropped before retrying, so a retry that succeeds doesn't
    // keep showing it.
    downloadErrors.Remove(model);
    if (modelControls.TryGetValue(model, out var control))
      control.Download.IsEnabled = false;
    try {
      await runtime.EnsureLocalModelAsync(model);
    } catch (Exception exception) when (
      exception is HttpRequestException || exception is IOException
      || exception is InvalidDataException || exception is InvalidOperationException
      || exception is UnauthorizedAccessException || exception is TaskCanceledException) {
      downloadErrors[model] = Localized.T("download failed: ", "download non riuscito: ") + exception.Message;
    } finally {
      // Refresh runs on success and failure alike, so the button comes back and the status shows
      // ready or the kept error.
      Refresh();
    }
  }

  void OnDownloadProgress(object sender, DownloadProgress progress) {
    view.Dispatcher.InvokeAsync(() => {
      // Any progress from a summary model part is shown on the one summary model box, whose key is
      // ModelCatalog.Summary.
      var model = ModelCatalog.IsSummaryModel(progress.Model) ? ModelCatalog.Summary : progress.Model;
      // A model with no box here, such as any model on the wizard, where ModelBox is never called,
      // gets no update.
      if (!modelControls.ContainsKey(model)) return;

      // Final, ready or error, from either a local model or the summary model. Refresh
      // replaces the bar with the real status; RefreshDownload only handles what keeps
      // this control in its "downloading" look.
      if (!progress.IsDownloading || progress.Received == 0) {
        Refresh();
        return;
      }
      RefreshDownload(model);
    });
  }

  /// <summary>
  /// Re-reads the model's own progress state rather than taking its values from the event
  /// that triggered this: the summary model and a local transcription model may both be
  /// downloading at once.
  /// </summary>
  void RefreshDownload(string model) {
    var download = modelControls[model].Download;
    var isSummaryModel = ModelCatalog.IsSummaryModel(model);
    var progressState = isSummaryModel
      ? runtime.SummaryModelDownloadProgress
      : runtime.LocalModelDownloadProgress(model);
    // The summary model counts as busy while preparing even before it reports progress, so its
    // button can't start a second download.
    var busy = progressState is not null || (isSummaryModel && runtime.IsSummaryModelPreparing);

    var (row, bar, text) = downloadProgress[model];
    if (progressState is not null) {
      bar.Value = progressState.Percentage;
      // A summary model at zero bytes shows sizes rather than this text, since Refresh already
      // puts the preparing message on its status line.
      text.Text = progressState.Received == 0 && !isSummaryModel
        ? Localized.T("preparing download…", "preparo il download…")
        : Ui.Megabytes(progressState.Received) + " / " + Ui.Megabytes(progressState.Total);
    }
    row.Visibility = progressState is not null ? Visibility.Visible : Visibility.Collapsed;
    download.IsEnabled = !busy;
    // The button is only hidden here, never shown again; Refresh sets its visibility first and
    // then calls this.
    if (busy) download.Visibility = Visibility.Collapsed;
  }

  public void Refresh() {
    // Set before any control is touched so the selection handlers ignore what this method does;
    // the finally clears it even if a read throws.
    refreshing = true;
    try {
      var settings = runtime.Settings;
      var problems = runtime.ConfigProblems;
      // Problems are still read and joined when hidden, so the text is ready if a host shows it.
      configProblem.Visibility = showsConfigProblems && problems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
      configProblem.Text = string.Join(Environment.NewLine, problems.Select(problem => problem.Explanation));

      launch.IsChecked = settings.StartAtLogin;

      // A problem this computer has right now, or nothing.
      if (microphoneIssue is not null) {
        var microphoneProblem = MicrophoneAccess.RecordingProblem();
        microphoneIssueText.Text = microphoneProblem ?? "";
        microphoneIssue.Visibility = microphoneProblem is null ? Visibility.Collapsed : Visibility.Visible;
      } else {
        var microphone = MicrophoneAccess.Read();
        micStatus.Text = microphone switch {
          MicrophoneAccess.State.Allowed => Localized.T("allowed", "consentito"),
          MicrophoneAccess.State.DeniedForDesktopApps => Localized.T("off for desktop apps", "disattivato per le app desktop"),
          MicrophoneAccess.State.DeniedForEveryone => Localized.T("off", "disattivato"),
          _ => ""
        };
        micStatus.SetResourceReference(TextBlock.ForegroundProperty,
          microphone is MicrophoneAccess.State.Allowed or MicrophoneAccess.State.Unknown ? Ui.Good : Ui.Critical);
        micSettings.Visibility = microphone is MicrophoneAccess.State.Allowed
          ? Visibility.Collapsed : Visibility.Visible;
      }

      foreach (var (model, (status, download)) in modelControls) {
        var isSummaryModel = ModelCatalog.IsSummaryModel(model);
        var ready = isSummaryModel ? runtime.SummaryModelReady : runtime.IsLocalModelReady(model);
        var canDownload = runtime.CanDownloadLocalModel(model);
        var preparing = isSummaryModel && runtime.IsSummaryModelPreparing;
        // While the summary model prepares, an old failure is hidden so it doesn't contradict the
        // work in progress.
        var downloadError = preparing ? null : downloadErrors.GetValueOrDefault(model);
        status.Text = preparing
          ? (runtime.SummaryModelDownloadProgress is null ? ProcessingCoordinator.SummaryPreparingMessage : "")
          : ready
            ? Localized.T("Model downloaded", "Modello scaricato")
            : downloadError ?? (canDownload ? "" : Localized.T("The local engine is unavailable in this build.", "Il motore locale non è disponibile in questa versione."));
        status.Visibility = status.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Secondary is the colour of anything neither ready nor failed, including the preparing
        // message.
        status.SetResourceReference(TextBlock.ForegroundProperty, ready && !preparing ? Ui.Good
          : downloadError != null ? Ui.Critical : Ui.Secondary);
        // A model this build can't download has no download button.
        download.Visibility = ready || !canDownload ? Visibility.Collapsed : Visibility.Visible;
        RefreshDownload(model);
      }

      // The picker highlights whatever the setting names, in and out of the short list.
      SelectLanguage(language, settings.Transcription.Language ?? "");
      // Trimmed so a stored value with stray spaces still matches its pinned item instead of
      // adding a new one.
      SelectLanguage(summaryLanguage, settings.Summary.Language?.Trim() ?? "");
      var expected = MeetingLanguages.Expected(settings.Transcription.Language);
      // The count of expected languages picks the note: none means detection, one means English
      // only, more names the first with English.
      languageNote.Text = expected.Count switch {
        0 => Localized.T("The language is detected from the audio.", "La lingua viene riconosciuta dall'audio."),
        1 => Localized.T("The model transcribes in English.", "Il modello trascrive in inglese."),
        _ => Localized.T(
          $"The model detects {MeetingLanguages.Names[expected[0]]} or English from the audio.", $"Il modello riconosce {MeetingLanguages.Names[expected[0]]} o l'inglese dall'audio.")
      };

      folderPath.Text = settings.RecordingsDirectory;
      keepAudio.IsChecked = settings.KeepAudio;
      summaries.IsChecked = settings.Summary.Enabled;
      // Nothing to write with summaries off, so the model row steps back too.
      if (summaryModel != null)
        summaryModel.IsEnabled = settings.Summary.Enabled;
      tray.IsChecked = settings.TrayIcon;
      taskbar.IsChecked = settings.TaskbarIcon;
      noIconsNote.Text = settings.TrayIcon || settings.TaskbarIcon ? ""
        : Localized.T("Telranex keeps recording with no icon anywhere. To bring the window back, open Telranex again from the Start menu.", "Telranex continua a registrare senza icone. Per far tornare la finestra, riapri Telranex dal menu Start.");
      noIconsNote.Visibility = noIconsNote.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

      autoRecord.IsChecked = settings.AutoRecord.Enabled;
      monitoredApps.Refresh();
      analytics.IsChecked = settings.Analytics;
    } finally {
      refreshing = false;
    }
    // Raised outside the try, once the controls agree with the settings, so listeners see the
    // state this pass left.
    StateChanged?.Invoke(this, EventArgs.Empty);
  }

  /// <remarks>
  /// A value nothing in the menu offers still gets an item: the control's text would otherwise
  /// say it and reflect nothing, and the reverse.
  /// </remarks>
  static void SelectLanguage(ComboBox picker, string value) {
    // Tags are compared as strings, so the separator, not being a ComboBoxItem, is skipped.
    var item = picker.Items.OfType<ComboBoxItem>().FirstOrDefault(item => (string)item.Tag == value);
    if (item is null) {
      // An unknown value is added at the end with its code as its text, and stays there for later
      // refreshes.
      item = new ComboBoxItem { Content = value, Tag = value };
      picker.Items.Add(item);
    }
    picker.SelectedItem = item;
  }

  /// <summary>
  /// What Next stays disabled on the wizard for, or the banner above the footer for anywhere else,
  /// by what each is missing. Mirrors Refresh's own conditions, not a second model of them.
  /// </summary>
  public IReadOnlyList<(string What, string Needs)> OutstandingParts() {
    var settings = runtime.Settings;
    var missing = new List<(string What, string Needs)>();
    bool general;
    if (inWizard) {
      var microphone = MicrophoneAccess.Read();
      // On the wizard only a definite denial holds Next back; an unknown state lets the user go
      // on.
      general = microphone is MicrophoneAccess.State.DeniedForDesktopApps
        or MicrophoneAccess.State.DeniedForEveryone;
    } else {
      // Elsewhere this reads what the last Refresh showed, so it matches the banner only once
      // Refresh has run.
      general = microphoneIssue?.Visibility == Visibility.Visible;
    }
    if (general)
      missing.Add((Localized.T("the microphone", "il microfono"), StepBanner.General));
    // A model already downloading isn't reported as missing, so the message doesn't appear while
    // it arrives.
    if (settings.Transcription.Enabled
      && !runtime.IsLocalModelReady(ModelCatalog.Parakeet)
      && !runtime.IsLocalModelDownloading(ModelCatalog.Parakeet))
      missing.Add((Localized.T("a local transcription model", "un modello di trascrizione locale"), StepBanner.Transcription));
    // Summaries switched off need no model, whatever its state.
    if (settings.Summary.Enabled && runtime.SummaryModelProblem() is { } summaryProblem)
      missing.Add((summaryProblem, StepBanner.Summaries));
    return missing;
  }
}

/*
 * Lists one row per active model download inside the indicator's popup. Rows are kept in a
 * dictionary keyed by model name. Each progress event queues a refresh that removes rows for
 * finished downloads, adds rows for new ones and updates every row's text and bar. The strip
 * collapses when nothing is downloading.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using Telranex.Core.Localization;
using Telranex.Core.Processing;

namespace Telranex.App;

internal sealed class ModelDownloadStrip : StackPanel
{
    private readonly TelranexRuntime runtime;
    /// <summary>
    /// Keys compare case-insensitively, so model names differing only in case share one row; the
    /// removal pass uses the same comparer.
    /// </summary>
    private readonly Dictionary<string, (StackPanel Root, TextBlock Text, ProgressBar Progress)> rows = new(StringComparer.OrdinalIgnoreCase);
    public ModelDownloadStrip(TelranexRuntime runtime)
    {
        this.runtime = runtime;
        Visibility = Visibility.Collapsed;
        Loaded += (_, _) => { runtime.DownloadProgressChanged += OnProgressChanged; Refresh(); };
        Unloaded += (_, _) => runtime.DownloadProgressChanged -= OnProgressChanged;
    }
    /// <summary>
    /// Only two labels exist: summary models get one, and every other model is labelled as a
    /// transcription model.
    /// </summary>
    internal static string ModelName(string model) => ModelCatalog.IsSummaryModel(model) ? Localized.T("AI model for summary generation", "Modello AI per generazione riassunto") : Localized.T("AI model for local transcription", "Modello AI per trascrizione locale");
    private void OnProgressChanged(object sender, DownloadProgress progress) => Dispatcher.InvokeAsync(() => { if (IsLoaded) Refresh(); }, DispatcherPriority.Background);
    private void Refresh()
    {
        var downloads = runtime.ActiveLocalModelDownloads();
        // ToArray copies the stale keys before removing them, because changing the dictionary
        // while enumerating its Keys would throw.
        foreach (var model in rows.Keys.Except(downloads.Select(progress => progress.Model), rows.Comparer).ToArray())
        {
            Children.Remove(rows[model].Root);
            rows.Remove(model);
        }
        foreach (var progress in downloads)
        {
            var text = ModelName(progress.Model);
            if (!rows.TryGetValue(progress.Model, out var row))
            {
                var progressBar = new ProgressBar { Height = 4, Maximum = 100, Margin = new(0, 4, 0, 0) };
                AutomationProperties.SetName(progressBar, Localized.T($"Download progress for {text}", $"Avanzamento del download di {text}"));
                var status = Ui.Status("", Ui.Secondary);
                status.TextWrapping = TextWrapping.Wrap;
                var panel = new StackPanel { Margin = new(0, 0, 0, 6) };
                panel.Children.Add(status);
                panel.Children.Add(progressBar);
                rows[progress.Model] = row = (panel, status, progressBar);
                Children.Add(panel);
            }
            // A non-summary model at 0 bytes reads "Preparing download". Otherwise, a known Total
            // gives "name · received / total", and an unknown Total gives only the received
            // amount. A summary model at 0 bytes therefore skips the preparing text.
            row.Text.Text = progress.Received == 0 && !ModelCatalog.IsSummaryModel(progress.Model) ? Localized.T($"Preparing download: {text}", $"Preparazione del download: {text}") : progress.Total > 0 ? $"{text} · {Ui.Megabytes(progress.Received)} / {Ui.Megabytes(progress.Total)}" : $"{text} · {Ui.Megabytes(progress.Received)}";
            // With an unknown Total, Percentage is 0, so the bar is switched to indeterminate
            // instead of sitting empty.
            row.Progress.IsIndeterminate = progress.Total <= 0;
            row.Progress.Value = progress.Percentage;
        }
        Visibility = downloads.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }
}

using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using Telranex.Core.Localization;
using Telranex.Core.Processing;

namespace Telranex.App;

/// <summary>
/// The local models and the runtimes that run them: where each lives, whether it is there, and
/// the download of a <see cref="ModelCatalog"/> entry with its helpers. The folders come from the
/// creator: the speech runtime (the native library and <c>transcribe-cli.exe</c>), the summary
/// runtime (<c>llama-server.exe</c>) and the models folder.
/// </summary>
public sealed class ModelManager(string runtimeDirectory, string summaryRuntimeDirectory, string modelDirectory)
{
    static readonly HttpClient http = new();

    public string RuntimeDirectory { get; } = runtimeDirectory;
    public string SummaryRuntimeDirectory { get; } = summaryRuntimeDirectory;
    public string ModelDirectory { get; } = modelDirectory;

    /// <summary>The backend the speech models ask for, and the one the summary model asks for.</summary>
    public GpuPolicy Gpu { get; } = new();
    public GpuPolicy SummaryGpu { get; } = new();

    /// <summary>The one gate every batch transcription and summary passes through.</summary>
    public CpuTranscriptionGate CpuTranscription { get; } = new();

    /// <summary>Each step of a download, and its end (<see cref="DownloadProgress.IsDownloading"/> false).</summary>
    public event EventHandler<DownloadProgress>? DownloadProgressChanged;

    /// <summary>Whether the native speech library is installed; without it speech goes through the CLI.</summary>
    public bool RuntimePresent => File.Exists(Path.Combine(RuntimeDirectory, "transcribe.dll"));

    public string CliPath => Path.Combine(RuntimeDirectory, "transcribe-cli.exe");

    public string SummaryServerPath => Path.Combine(SummaryRuntimeDirectory, "llama-server.exe");

    /// <summary>Whether the runtime that runs <paramref name="model"/> is installed.</summary>
    public bool HasRuntime(string model) => ModelCatalog.IsSummaryModel(model)
        ? File.Exists(SummaryServerPath)
        : RuntimePresent || File.Exists(CliPath);

    public string ModelPath(string model) => Path.Combine(ModelDirectory, ModelCatalog.Models[model].FileName);

    /// <summary>A model is ready once its file is in place: only a verified download is ever put there.</summary>
    public bool IsReady(string model) => File.Exists(ModelPath(model));

    /// <summary>The helpers, each null until downloaded.</summary>
    public string? VoiceDetectorPath => Present(ModelCatalog.VoiceDetector);
    public string? VoicePrintPath => Present(ModelCatalog.VoicePrint);
    public string? SpeakerDiarizerPath => Present(ModelCatalog.SpeakerDiarizer);

    string? Present(DownloadArtifact helper) =>
        Path.Combine(ModelDirectory, helper.FileName) is var path && File.Exists(path) ? path : null;

    /// <summary>Downloads the model and its helpers that are not there yet, reporting as it goes.</summary>
    public async Task EnsureReadyAsync(string model, CancellationToken token)
    {
        Directory.CreateDirectory(ModelDirectory);
        foreach (var retired in ModelCatalog.RetiredFiles)
            try { File.Delete(Path.Combine(ModelDirectory, retired)); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        // The model comes last, so a model in place means its helpers came down before it.
        DownloadArtifact[] missing = [.. ModelCatalog.Helpers(model).Append(ModelCatalog.Models[model])
            .Where(artifact => !File.Exists(Path.Combine(ModelDirectory, artifact.FileName)))];
        if (missing.Length == 0) return;
        var total = missing.Sum(artifact => artifact.Size);
        long received = 0;
        var percent = 0L;
        void Report(bool downloading) =>
            DownloadProgressChanged?.Invoke(this, new DownloadProgress(model, received, total, downloading));
        Report(true);
        try
        {
            foreach (var artifact in missing)
                await DownloadAsync(artifact, read =>
                {
                    received += read;
                    // One report per whole percent keeps a multi-gigabyte download to a hundred steps.
                    if (received * 100 / total == percent) return;
                    percent = received * 100 / total;
                    Report(true);
                }, token).ConfigureAwait(false);
        }
        finally { Report(false); }
    }

    /// <summary>
    /// Fetches one pinned file into the models folder. The bytes go to a file of their own and take
    /// the file's name only once their size and SHA-256 are the catalog's; any other download is
    /// deleted and refused.
    /// </summary>
    internal async Task DownloadAsync(DownloadArtifact artifact, Action<int>? advanced, CancellationToken token)
    {
        Directory.CreateDirectory(ModelDirectory);
        var target = Path.Combine(ModelDirectory, artifact.FileName);
        var partial = $"{target}.{Guid.NewGuid():N}.part";
        try
        {
            using var response = await http.GetAsync(artifact.Url, HttpCompletionOption.ResponseHeadersRead, token)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long length = 0;
            await using (var source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
            await using (var file = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 16, true))
            {
                var buffer = new byte[1 << 16];
                int read;
                while ((read = await source.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
                {
                    length += read;
                    // More bytes than the catalog's size is already another file.
                    if (length > artifact.Size) break;
                    hash.AppendData(buffer, 0, read);
                    await file.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                    advanced?.Invoke(read);
                }
            }
            if (length != artifact.Size
                || !Convert.ToHexString(hash.GetHashAndReset()).Equals(artifact.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(Localized.T(
                    $"The download of {artifact.FileName} did not match its expected contents. Try again.",
                    $"Il download di {artifact.FileName} non corrisponde al contenuto atteso. Riprova."));
            File.Move(partial, target, overwrite: true);
        }
        finally { File.Delete(partial); }
    }
}

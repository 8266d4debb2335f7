using System.IO;
using Velopack;
using Velopack.Sources;

namespace Telranex.App;

/// <summary>
/// Finds, downloads and applies Telranex updates through Velopack.
/// </summary>
public static class UpdateService
{
    private const string SkippedFile = "skipped-update.txt";
    /// <summary>
    /// Trial and unlimited builds read separate feeds, so each only ever offers its own kind of
    /// release.
    /// </summary>
    private static readonly string FeedUrl =
        "https://updates.vendor.example/telranex/" + (TrialAccess.Enabled ? "trial" : "unlimited");
    private static UpdateManager? manager;
    /// <summary>
    /// Created on first use, so merely loading the type doesn't build an update manager.
    /// </summary>
    private static UpdateManager Manager => manager ??= new(
        new SimpleWebSource(FeedUrl),
        new UpdateOptions { ExplicitChannel = "stable" });

    /// <summary>
    /// Falls back to the runtime display version when Velopack reports no installed version, such
    /// as in a development run.
    /// </summary>
    public static string CurrentVersion => Manager.CurrentVersion?.ToString()
                                           ?? TelranexRuntime.DisplayVersion;

    public static string VersionOf(UpdateInfo update) => update.TargetFullRelease.Version.ToString();

    /// <summary>The newer release, or null when none is found, the app is not
    /// installed, or the check fails.</summary>
    public static async Task<UpdateInfo?> FindAsync()
    {
        try
        {
            // An uninstalled app never checks, and any check failure counts as no update.
            return Manager.IsInstalled ? await Manager.CheckForUpdatesAsync() : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static bool IsSkipped(string dataDirectory, string version)
    {
        // Only the last skipped version is stored; an unreadable or missing file means nothing is
        // skipped.
        try { return File.ReadAllText(Path.Combine(dataDirectory, SkippedFile)).Trim() == version; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return false; }
    }

    public static void Skip(string dataDirectory, string version)
        => File.WriteAllText(Path.Combine(dataDirectory, SkippedFile), version);

    /// <summary>Downloads the update package, reporting progress.</summary>
    public static Task DownloadAsync(UpdateInfo update, Action<int>? progress)
        => Manager.DownloadUpdatesAsync(update, progress);

    /// <summary>Applies the downloaded package and restarts into the new version.</summary>
    public static void RestartInto(UpdateInfo update) => Manager.ApplyUpdatesAndRestart(update);
}

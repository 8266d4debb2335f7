using System.Diagnostics;
using System.IO;
using Telranex.Core.Localization;
using Telranex.Core.Processing;
using Velopack.Locators;

namespace Telranex.App;

internal static class UninstallCleanup
{
    /// <summary>
    /// Velopack runs this while removing the installation. Recordings are kept;
    /// the rest of the app's own data, its regular log and the startup entry
    /// are removed.
    /// </summary>
    internal static void Run()
    {
        var locator = VelopackLocator.Current;
        // Cleanup runs only for an installed, non-portable Telranex with a known install root;
        // anything else leaves the disk untouched.
        if (locator is not { AppId: "Telranex", IsPortable: false }
            || string.IsNullOrEmpty(locator.RootAppDir)) return;

        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (local.Length > 0)
        {
            var data = Path.Combine(local, "Telranex Data");
            var installRoot = locator.RootAppDir;
            RemoveFiles(data, Path.GetTempPath(), installRoot);

            Try(() =>
            {
                var log = new DirectoryInfo(Path.Combine(local, "velopack"));
                if (log.Exists && !IsLink(log))
                    RemoveFile(new FileInfo(Path.Combine(log.FullName, "velopack_Telranex.log")));
            });
        }

        Try(() => StartupRegistration.SetEnabled(false));
        LegacyCredentials.Forget();
    }

    internal static void RemoveFiles(string dataDirectory, string tempDirectory, string installRoot)
    {
        // Recordings under the install folder are moved out first, before Velopack deletes that
        // folder with everything in it.
        Try(() => RescueInstallRecordings(new(installRoot)));
        // These folders are Telranex-owned, but a reparse point at this exact
        // location belongs to its target and is left alone.
        Try(() => RemoveExceptRecordings(new(dataDirectory)));
        Try(() => RemoveExceptRecordings(new(Path.Combine(tempDirectory, "Telranex"))));

        // Only files with this fixed prefix and a GUID suffix are removed.
        // Other .wav files and folders stay.
        Try(() =>
        {
            foreach (var file in new DirectoryInfo(tempDirectory).EnumerateFiles("Telranex-*.wav"))
            {
                var id = Path.GetFileNameWithoutExtension(file.Name);
                // The text after the prefix must be a 32-digit GUID in "N" form, so a file such as
                // "Telranex-notes.wav" is kept.
                if (!Guid.TryParseExact(id["Telranex-".Length..], "N", out _)) continue;
                Try(() => RemoveFile(file));
            }
        });
    }

    private static void RemoveExceptRecordings(DirectoryInfo directory)
    {
        // A session folder is kept whole, and a link is never followed, so recordings and link
        // targets survive.
        if (!directory.Exists || IsLink(directory) || SessionInventory.IsSession(directory.FullName)) return;

        foreach (var item in directory.GetFileSystemInfos())
        {
            if (item is DirectoryInfo child)
                Try(() => RemoveExceptRecordings(child));
            else if (item is FileInfo file)
                Try(() => RemoveFile(file));
        }

        // The folder is deleted only once empty; a kept session or a file that failed to delete
        // leaves it in place.
        if (!directory.EnumerateFileSystemInfos().Any()) directory.Delete();
    }

    private static void RescueInstallRecordings(DirectoryInfo installRoot)
    {
        var parent = installRoot.Parent;
        if (parent is null) return;
        DirectoryInfo? recovery = null;
        // Walks the install tree and moves each session folder out whole; its contents are not
        // searched further.
        Rescue(installRoot);

        void Rescue(DirectoryInfo directory)
        {
            if (!directory.Exists || IsLink(directory)) return;
            if (directory.FullName != installRoot.FullName
                && SessionInventory.IsSession(directory.FullName))
            {
                // The recovery folder sits beside the install root, is created only once a session
                // is found, and is shared by all moved sessions.
                recovery ??= parent.CreateSubdirectory(
                    $"Telranex Recovered Recordings {Guid.NewGuid():N}");
                if (IsLink(recovery))
                    throw new IOException("The recordings recovery folder is a link.");
                var destination = Path.Combine(recovery.FullName, directory.Name);
                // Two sessions with the same folder name get a GUID suffix so neither move fails.
                if (Path.Exists(destination))
                    destination += $"-{Guid.NewGuid():N}";
                directory.MoveTo(destination);
                return;
            }

            foreach (var child in directory.GetDirectories())
                Try(() => Rescue(child));
        }
    }

    private static bool IsLink(FileSystemInfo item)
        => (item.Attributes & FileAttributes.ReparsePoint) != 0;

    private static void RemoveFile(FileInfo file)
    {
        // Read-only files would make Delete throw, so the flag is cleared first; links are deleted
        // without touching their target.
        if (file.Exists && !IsLink(file) && file.IsReadOnly) file.IsReadOnly = false;
        file.Delete();
    }

    /// <summary>
    /// File-system and permission failures are logged and swallowed so one stuck item doesn't stop
    /// the rest of the cleanup.
    /// </summary>
    private static void Try(Action action)
    {
        try
        {
            action();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Security.SecurityException)
        {
            Trace.TraceWarning("Telranex uninstall cleanup: {0}", exception.Message);
        }
    }
}

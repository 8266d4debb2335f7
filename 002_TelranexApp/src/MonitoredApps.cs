/*
 * Shows the auto-record process list as a panel of app cards with switches, kept in step with
 * runtime.Settings.AutoRecord. Refresh derives the custom entries from the call and ignore lists
 * and rebuilds the cards only when that derived list changes. It then sets every switch from a
 * CallProcessMatcher built over the same settings. A switch click or a file picked through Add
 * goes through SetMonitored into runtime.Update. For apps outside the built-in catalogue, the name
 * and icon come from the executable that FindExecutable locates.
 */
using Telranex.Core.Configuration;
using Telranex.Core.Localization;
using Telranex.Core.Recording;
using Microsoft.Win32;
using System.Drawing;
using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using System.Security;
using Controls = System.Windows.Controls;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Telranex.App;

/// <summary>
/// Every captured process, with its switch.
/// </summary>
internal sealed class MonitoredApps : Controls.StackPanel
{
    private readonly TelranexRuntime runtime;
    private readonly Controls.Primitives.UniformGrid appList = new() { Columns = 2, Margin = new Thickness(0, 10, 0, 0) };
    /// <summary>
    /// Refresh shows this notice only when no call-process entry names a concrete app.
    /// </summary>
    private readonly Controls.TextBlock wildcard = Ui.Detail(Localized.T(
        "The previous configuration also monitors apps outside this list. Editing the list limits monitoring to the enabled apps shown here.",
        "La configurazione precedente monitora anche le app fuori elenco. Modificando l'elenco, verranno monitorate solo le app attive qui."));

    public MonitoredApps(TelranexRuntime runtime, SettingEntry entry)
    {
        this.runtime = runtime;
        // The constructor builds only the header and empty grid; cards appear on the first
        // Refresh.
        Margin = new Thickness(0, 12, 0, 0);

        var header = new Controls.DockPanel();
        var add = Ui.Button(Localized.T("Add app…", "Aggiungi app…"), Add);
        add.VerticalAlignment = VerticalAlignment.Center;
        add.Margin = new Thickness(12, 0, 0, 0);
        Controls.DockPanel.SetDock(add, Controls.Dock.Right);
        // The button is docked right and added before the text group, so the group, as the last
        // child, fills the remaining width.
        header.Children.Add(add);
        header.Children.Add(Ui.Group(4, Ui.Title(entry.Label), Ui.Detail(entry.Help)));
        Children.Add(header);
        Children.Add(wildcard);
        Children.Add(appList);
    }

    public void Refresh()
    {
        var value = runtime.Settings.AutoRecord;
        // Entries from both lists that normalize to the same key, compared case-insensitively,
        // form one group. A group keeps its first full .exe path if it has one, and otherwise
        // becomes its key plus ".exe". Bare names of catalogue apps are dropped, but catalogue
        // paths stay, so a changed path still counts as a change below.
        var processes = value.CallProcesses.Concat(value.IgnoreProcesses)
            .GroupBy(CallProcessMatcher.Normalize, ProcessComparer)
            .Where(group => group.Key.Length > 0 && !ProcessComparer.Equals(group.Key, "Telranex"))
            .Select(group => group.FirstOrDefault(IsExecutablePath) ?? group.Key + ".exe")
            .Where(process => IsExecutablePath(process) || !Defaults.Contains(CallProcessMatcher.Normalize(process)))
            .OrderBy(process => process, ProcessComparer)
            .ToArray();
        // shownProcesses is null before the first call, so the first Refresh always builds the
        // cards; later calls rebuild only when the ordered list differs.
        if (shownProcesses is null || !shownProcesses.SequenceEqual(processes, ProcessComparer))
        {
            shownProcesses = processes;
            switches.Clear();
            appList.Children.Clear();
            // Catalogue apps always come first. Custom rows skip catalogue keys again because
            // catalogue paths survived the filter above.
            foreach (var (name, processNames) in AutoRecordSettings.DefaultApps)
                AddRow(name, processNames);
            foreach (var process in processes.Where(process => !Defaults.Contains(CallProcessMatcher.Normalize(process))))
                AddRow(null, [process]);
        }

        var matcher = new CallProcessMatcher(value.CallProcesses, value.IgnoreProcesses);
        // A row is on if any of its process names matches the combined call and ignore rules.
        foreach (var (toggle, processNames) in switches)
            toggle.IsChecked = processNames.Any(process => matcher.Match(process) is not null);
        // All is true for an empty list, so the notice also shows when no call processes are
        // stored.
        wildcard.Visibility = value.CallProcesses.All(process => CallProcessMatcher.Normalize(process).Length == 0)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void AddRow(string? name, IReadOnlyList<string> processes)
    {
        var process = processes[0];
        var key = CallProcessMatcher.Normalize(process);
        ImageSource icon;
        if (name is not null)
        {
            // Catalogue icons are packaged resources named by the lower-cased normalized key.
            icon = new BitmapImage(new Uri($"pack://application:,,,/Telranex;component/Assets/Apps/{key.ToLowerInvariant()}.png"));
        }
        else
        {
            var executable = FindExecutable(process, key);
            // Without a readable version description, the normalized key is shown as the name.
            name = FileDescription(executable) ?? key;
            icon = ExecutableIcon(executable);
        }
        var image = new Controls.Image { Source = icon, Width = 24, Height = 24, SnapsToDevicePixels = true };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        var toggle = Ui.Switch(name);
        // A click sets every process name of the row at once, so a catalogue app with several
        // executables is switched as a whole.
        toggle.Click += (_, _) => SetMonitored(processes, toggle.IsChecked == true);
        // Refresh later walks this list to set each switch from the settings.
        switches.Add((toggle, processes));

        var row = Ui.Row(image, Ui.Title(name), content: [toggle]);
        image.Margin = new Thickness(0, 0, 8, 0);
        row.Margin = new Thickness(9, 7, 9, 7);
        var card = new Controls.Border { Child = row, CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 6, 6) };
        // A resource reference rather than a fixed brush lets the card follow a change of the
        // TelranexSurface resource.
        card.SetResourceReference(Controls.Border.BackgroundProperty, "TelranexSurface");
        appList.Children.Add(card);
    }

    /// <summary>Name of an application the catalogue does not know.</summary>
    internal static string? CustomAppName(AutoRecordSettings settings, string process)
    {
        var name = CallProcessMatcher.Normalize(process);
        // Catalogue apps have their own names, so only custom ones are looked up.
        if (Defaults.Contains(name))
            return null;
        // Only the call list is searched, so a process found only in the ignore list yields null.
        var exe = settings.CallProcesses.FirstOrDefault(value =>
            ProcessComparer.Equals(CallProcessMatcher.Normalize(value), name));
        return exe is null ? null : FileDescription(FindExecutable(exe, name));
    }

    private static string? FileDescription(string? path)
    {
        if (path is null)
            return null;
        try
        {
            var description = FileVersionInfo.GetVersionInfo(path).FileDescription;
            // A blank description is treated as missing, so callers fall back to their own name.
            return string.IsNullOrWhiteSpace(description) ? null : description.Trim();
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or Win32Exception or ArgumentException)
        {
            // No readable version resource.
            return null;
        }
    }

    /// <summary>The icon Windows Explorer would draw for the file.</summary>
    private static ImageSource ExecutableIcon(string? path)
    {
        if (path is not null)
        {
            try
            {
                // The extracted icon is disposed once IconImage has turned it into a bitmap
                // source.
                using var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
                if (icon is not null)
                    return IconImage(icon);
            }
            catch (Exception exception) when (exception is IOException
                or UnauthorizedAccessException or Win32Exception or ArgumentException)
            {
                // Fall back to the stock application icon below.
            }
        }
        // Reached when the path is null, extraction fails, or no icon comes back.
        return IconImage(SystemIcons.Application);
    }

    private static BitmapSource IconImage(System.Drawing.Icon icon) => Imaging.CreateBitmapSourceFromHIcon(
        icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());

    private void Add()
    {
        var dialog = new OpenFileDialog
        {
            Title = Localized.T("Choose an app to monitor", "Scegli un'app da monitorare"),
            Filter = Localized.T("Applications (*.exe)|*.exe", "Applicazioni (*.exe)|*.exe"),
        };
        var owner = Ui.OwnerOf(this);
        // Cancelling the dialog leaves the settings untouched.
        if (dialog.ShowDialog(owner) is not true)
            return;
        var path = dialog.FileName;
        var process = CallProcessMatcher.Normalize(path);
        // Rejects paths without a drive letter, such as network shares, names that normalize to
        // nothing, and Telranex itself.
        if (!IsExecutablePath(path) || process.Length == 0 || ProcessComparer.Equals(process, "Telranex"))
        {
            Ui.ShowError(owner, Localized.T("Choose another app", "Scegli un'altra app"), Localized.T(
                "Choose a local application executable (.exe).",
                "Scegli l'eseguibile locale (.exe) di un'applicazione."));
            return;
        }
        // The full path is stored, so FindExecutable can later use it directly for the name and
        // icon.
        SetMonitored([path], true);
    }

    private void SetMonitored(IReadOnlyList<string> processes, bool enabled)
    {
        // The click has already flipped the switch; when the update is not applied, Refresh sets
        // it back from the stored settings.
        if (!Ui.TryUpdate(Ui.OwnerOf(this), () => runtime.Update(settings =>
        {
            foreach (var process in processes)
                settings.AutoRecord.SetMonitored(process, enabled);
        })))
            Refresh();
    }

    /// <summary>A fully qualified Windows path ending in <c>.exe</c>.</summary>
    private static bool IsExecutablePath(string path) =>
        path.Length >= 3 && path[1] == ':' && Path.IsPathFullyQualified(path)
        && Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>The executable a process name refers to.</summary>
    /// <remarks>
    /// A path stored in the settings comes first, then the application's
    /// registration under App Paths, and otherwise the running process itself.
    /// </remarks>
    private static string? FindExecutable(string process, string name)
    {
        // Example: a stored "C:\Tools\foo.exe" that still exists is returned at once, with no
        // registry lookup or process scan.
        if (IsExecutablePath(process) && File.Exists(process))
            return process;
        const string AppPathsKey = @"Software\Microsoft\Windows\CurrentVersion\App Paths";
        // The per-user registration is tried before the machine-wide one, so it wins when both
        // exist.
        foreach (var hive in new[] { "HKEY_CURRENT_USER", "HKEY_LOCAL_MACHINE" })
        {
            try
            {
                // A null value name reads the key's default value; a missing key gives null and
                // the next hive is tried.
                if (Microsoft.Win32.Registry.GetValue($@"{hive}\{AppPathsKey}\{name}.exe", null, null) is string path
                    && IsExecutablePath(path) && File.Exists(path))
                    return path;
            }
            catch (Exception exception) when (exception is ArgumentException or SecurityException or IOException
                or UnauthorizedAccessException)
            {
                // Unreadable registration: the running copy remains to be asked instead.
            }
        }
        Process[] processes;
        try
        {
            // When the name can't be resolved from a path or the registry, a running copy of the
            // process is asked for its path instead.
            processes = Process.GetProcessesByName(name);
        }
        catch (Win32Exception)
        {
            return null;
        }
        try
        {
            foreach (var running in processes)
            {
                try
                {
                    // One of ours may have exited since it was listed.
                    if (running.MainModule?.FileName is { } path && IsExecutablePath(path))
                        return path;
                }
                catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or NotSupportedException)
                {
                    // Another user's or elevated process hides its path.
                }
            }
        }
        finally
        {
            // Every Process object returned is disposed, including those not inspected after an
            // early return.
            foreach (var running in processes)
                running.Dispose();
        }
        return null;
    }

    /// <summary>
    /// Process names are compared ignoring case throughout, both for grouping and for the catalogue
    /// set.
    /// </summary>
    private static readonly StringComparer ProcessComparer = StringComparer.OrdinalIgnoreCase;
    /// <summary>
    /// Normalized keys of the catalogue's call processes, used to keep catalogue apps out of the
    /// custom rows.
    /// </summary>
    private static readonly HashSet<string> Defaults = AutoRecordSettings.DefaultCallProcesses
        .Select(CallProcessMatcher.Normalize).ToHashSet(ProcessComparer);
    /// <summary>
    /// Holds one entry per card, cleared together with the grid when the cards are rebuilt.
    /// </summary>
    private readonly List<(Controls.CheckBox Switch, IReadOnlyList<string> Processes)> switches = [];
    /// <summary>
    /// Holds the custom list the current cards were built from, used to detect a change.
    /// </summary>
    private string[]? shownProcesses;
}

using System.Diagnostics;
using Microsoft.Win32;
using Telranex.Core.Localization;

namespace Telranex.App;

/// <summary>
/// Whether Windows lets Telranex use the microphone, read from the privacy consent store ("Allow"
/// or "Deny" for the machine, for the user and for desktop apps), and which desktop apps are using
/// it now. Away from Windows, or where nothing can be read, the answer is Unknown.
/// </summary>
internal static class MicrophoneAccess
{
    internal enum State { Allowed, DeniedForDesktopApps, DeniedForEveryone, Unknown }

    const string Store = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";
    const string DesktopApps = Store + @"\NonPackaged";

    internal static State Read()
    {
        if (!OperatingSystem.IsWindows()) return State.Unknown;
        var machine = Value(Registry.LocalMachine, Store);
        var user = Value(Registry.CurrentUser, Store);
        var desktop = Value(Registry.CurrentUser, DesktopApps);
        if (machine is null && user is null && desktop is null) return State.Unknown;
        if (IsDeny(machine) || IsDeny(user)) return State.DeniedForEveryone;
        return IsDeny(desktop) ? State.DeniedForDesktopApps : State.Allowed;
    }

    /// <summary>What keeps a recording from hearing the user on this computer now, or null.</summary>
    internal static string? RecordingProblem() => Read() switch
    {
        State.DeniedForEveryone => Localized.T(
            "Windows has microphone access turned off, so recordings can't hear you. Turn it on in Windows privacy settings.",
            "Windows ha disattivato l'accesso al microfono, quindi le registrazioni non ti sentono. Attivalo nelle impostazioni di privacy di Windows."),
        State.DeniedForDesktopApps => Localized.T(
            "Windows doesn't let desktop apps use the microphone, so recordings can't hear you. Turn on \"Let desktop apps access your microphone\" in Windows privacy settings.",
            "Windows non consente alle app desktop di usare il microfono, quindi le registrazioni non ti sentono. Attiva \"Consenti alle app desktop di accedere al microfono\" nelle impostazioni di privacy di Windows."),
        _ => null
    };

    /// <summary>Windows' microphone privacy page.</summary>
    internal static void OpenSettings() => OpenShell("ms-settings:privacy-microphone");

    /// <summary>Windows' sound page, where the recording device is chosen.</summary>
    internal static void OpenRecordingSettings() => OpenShell("ms-settings:sound");

    /// <summary>
    /// The desktop apps using the microphone now, by executable path: in the consent store each
    /// has a key named after its path ('#' for '\'), whose LastUsedTimeStop is 0 while in use.
    /// </summary>
    internal static IReadOnlyCollection<string> ProcessesInUse()
    {
        if (!OperatingSystem.IsWindows()) return [];
        try
        {
            using var apps = Registry.CurrentUser.OpenSubKey(DesktopApps);
            if (apps is null) return [];
            var inUse = new List<string>();
            foreach (var name in apps.GetSubKeyNames())
            {
                using var app = apps.OpenSubKey(name);
                if (app?.GetValue("LastUsedTimeStop") is long stop && stop == 0) inUse.Add(name.Replace('#', '\\'));
            }
            return inUse;
        }
        catch (Exception error) when (error is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException)
        {
            return [];
        }
    }

    static string? Value(RegistryKey root, string path)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var key = root.OpenSubKey(path);
            return key?.GetValue("Value") as string;
        }
        catch (Exception error) when (error is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException)
        {
            return null;
        }
    }

    static bool IsDeny(string? value) => string.Equals(value, "Deny", StringComparison.OrdinalIgnoreCase);

    static void OpenShell(string address)
    {
        if (OperatingSystem.IsWindows()) Process.Start(new ProcessStartInfo(address) { UseShellExecute = true })?.Dispose();
    }
}

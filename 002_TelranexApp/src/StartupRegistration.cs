using Microsoft.Win32;

namespace Telranex.App;

/// <summary>Starting Telranex when the user signs in to Windows: its entry under the user's Run key.</summary>
internal static class StartupRegistration
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string Name = "Telranex";

    /// <summary>Adds the entry for this program's executable, or removes it; nothing away from Windows.</summary>
    internal static void SetEnabled(bool enabled)
    {
        if (!OperatingSystem.IsWindows()) return;
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled && Environment.ProcessPath is { } executable)
            key.SetValue(Name, $"\"{executable}\"");
        else if (!enabled)
            key.DeleteValue(Name, throwOnMissingValue: false);
    }
}

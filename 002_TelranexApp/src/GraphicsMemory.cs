using System.IO;
using Microsoft.Win32;

namespace Telranex.App;

/// <summary>How much memory of its own the graphics card has.</summary>
internal static class GraphicsMemory
{
    /// <summary>The display adapters' device class, under which each adapter records its memory.</summary>
    const string Adapters = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    /// <summary>The largest dedicated memory of the display adapters, in megabytes; 0 when none is known.</summary>
    internal static long DedicatedMegabytes()
    {
        if (!OperatingSystem.IsWindows()) return 0;
        long largest = 0;
        try
        {
            using var adapters = Registry.LocalMachine.OpenSubKey(Adapters);
            foreach (var name in adapters?.GetSubKeyNames() ?? [])
            {
                // Only the numbered subkeys ("0000", "0001"…) are adapters.
                if (!name.All(char.IsAsciiDigit)) continue;
                using var adapter = adapters!.OpenSubKey(name);
                var bytes = adapter?.GetValue("HardwareInformation.qwMemorySize") switch
                {
                    long quad => quad,
                    byte[] { Length: 8 } raw => BitConverter.ToInt64(raw),
                    _ => adapter?.GetValue("HardwareInformation.MemorySize") switch
                    {
                        int word => (uint)word,
                        byte[] { Length: 4 } raw => BitConverter.ToUInt32(raw),
                        _ => 0L,
                    },
                };
                largest = Math.Max(largest, bytes / (1024 * 1024));
            }
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        return largest;
    }
}

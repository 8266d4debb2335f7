using System.Runtime.InteropServices;

namespace Telranex.App;

/// <summary>
/// Deletes the generic credentials that earlier releases stored for the
/// language model services.
/// </summary>
internal static class LegacyCredentials
{
    /// <summary>
    /// CredTypeGeneric is the Windows CRED_TYPE_GENERIC value, and it must match the type the
    /// credentials were stored with.
    /// </summary>
    private const uint CredTypeGeneric = 1;

    private static readonly string[] Targets =
    {
        "Telranex/openai", "Telranex/anthropic", "Telranex/openai-compatible"
    };

    /// <summary>
    /// Forgets every credential these targets hold. A target for a credential
    /// that was never written is not an error.
    /// </summary>
    public static void Forget()
    {
        foreach (var target in Targets)
        {
            // The result is ignored, so a missing credential or a failed delete never stops the
            // loop or throws.
            CredDelete(target, CredTypeGeneric, 0);
        }
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CredDeleteW")]
    private static extern bool CredDelete(string target, uint type, uint flags);
}

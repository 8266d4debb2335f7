using Telranex.Core.Configuration;

namespace Telranex.Core.Processing;

/// <summary>Whether a language pass should run at all: every pass needs the
/// summary enabled, and speaker naming also needs its own setting.</summary>
public static class LanguagePasses
{
    /// <summary>
    /// With summary disabled, speaker naming stays off even if its own setting is on.
    /// </summary>
    public static bool Enabled(EgressPurpose purpose, AppSettings settings)
    {
        return settings.Summary.Enabled
            && (purpose != EgressPurpose.SpeakerNames || settings.SpeakerNames.Enabled);
    }
}

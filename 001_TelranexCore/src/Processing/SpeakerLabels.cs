using Telranex.Core.Localization;

namespace Telranex.Core.Processing;

/// <summary>
/// The labels transcript segments carry for their speakers: the side of the call ("me" for the
/// microphone, "them" for the system audio), followed by a voice number where the voices were
/// told apart.
/// </summary>
public static class SpeakerLabels
{
    /// <summary>
    /// A side and a voice as one label: "them" and "2" give "them 2"; an empty voice leaves the
    /// side alone, and an empty side (an imported file) leaves the bare voice number.
    /// </summary>
    public static string Raw(string side, string voice = "") =>
        voice.Length == 0 ? side : side.Length == 0 ? voice : side + " " + voice;

    /// <summary>The speaker rule the summary prompts end with, in the interface language.</summary>
    public static string SummaryInstruction() => SummaryInstruction(Localized.Current);

    public static string SummaryInstruction(InterfaceLanguage language) => language == InterfaceLanguage.Italian
        ? "Alcuni partecipanti compaiono con un'etichetta invece che con un nome, come \"Speaker A\" o \"them 2\": riporta l'etichetta esattamente com'è scritta e non sostituirla con un nome dedotto."
        : "Some speakers appear under a label instead of a name, such as \"Speaker A\" or \"them 2\": write the label exactly as it is written and never replace it with a guessed name.";
}

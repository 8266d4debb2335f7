using Telranex.Core.Localization;

namespace Telranex.App;

/// <summary>What the transcription engines say when they cannot run.</summary>
internal static class EngineResolver
{
    internal static string MissingModel => Localized.T(
        "The local transcription model is not downloaded. Download it in Settings, then try again.",
        "Il modello di trascrizione locale non è scaricato. Scaricalo dalle Impostazioni, poi riprova.");
}

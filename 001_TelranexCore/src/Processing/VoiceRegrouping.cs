using System.Collections.Generic;

namespace Telranex.Core.Processing;

/// <summary>
/// The recording regrouped into its turns, together with the print of
/// every voice and the turns whose voice remained uncertain.
/// </summary>
/// <param name="Turns">The turns of the recording.</param>
/// <param name="Voices">
/// Every voice's print, keyed by voice.
/// </param>
/// <param name="Unsure">
/// The turns whose voice assignment was left uncertain, if any.
/// </param>
public sealed record VoiceRegrouping (
	IReadOnlyList<VoiceTurn> Turns,
	IReadOnlyDictionary<int, VoicePrint> Voices,
	IReadOnlySet<int>? Unsure = null);

namespace Telranex.App;

/// <summary>One mark of the voice-check playback.</summary>
internal readonly record struct SpeakerTurn(long StartMs, long EndMs, int Voice);

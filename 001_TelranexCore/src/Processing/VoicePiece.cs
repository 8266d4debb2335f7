namespace Telranex.Core.Processing;

/// <summary>
/// A stretch of speech and the turn it belongs to.
/// </summary>
public readonly record struct VoicePiece(SpeechRange Range, int Turn);

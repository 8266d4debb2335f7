namespace Telranex.Core.Processing;

/// A span of one voice as produced by a diarizer, used to attribute a transcribed segment to that
/// voice. Milliseconds from the start of the recording.
public readonly record struct VoiceTurn(long StartMs, long EndMs, int Voice);

namespace Telranex.Core.Processing;

using System.Text.Json.Serialization;

/// <summary>
/// One recognised word with its times in milliseconds; stored in transcript.json beside its
/// segment with the same snake_case names.
/// </summary>
public sealed record TimedWord(
    [property: JsonPropertyName("start_ms")] long StartMs,
    [property: JsonPropertyName("end_ms")] long EndMs,
    [property: JsonPropertyName("text")] string Text);

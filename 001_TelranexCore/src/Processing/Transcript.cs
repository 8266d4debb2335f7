/*
 * Defines the JSON shape of a transcript: a document naming the engine and model that produced it,
 * its creation time and its timed segments, with snake_case property names fixed by the
 * attributes.
 */
namespace Telranex.Core.Processing;

using System.Text.Json.Serialization;

/// <summary>
/// One stretch of speech with times in milliseconds; the words field is ignored when null, so
/// segments without word timing omit it from the written JSON.
/// </summary>
public sealed record TranscriptSegment(
    [property: JsonPropertyName("start_ms")] long StartMs,
    [property: JsonPropertyName("end_ms")] long EndMs,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("speaker")] string? Speaker = null,
    // Word timestamps, when the recogniser produced them.
    [property: JsonPropertyName("words"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] TimedWord[]? Words = null)
{
    // A segment spanning the given words, its text rebuilt from them.
    public static TranscriptSegment FromWords(TimedWord[] words, string? speaker) =>
        new TranscriptSegment(words[0].StartMs, words[^1].EndMs, string.Join(' ', words.Select(word => word.Text)), speaker, words);
}

public sealed record TranscriptDocument(
    [property: JsonPropertyName("engine")] string Engine,
    [property: JsonPropertyName("model")] string Model,
    [property: JsonPropertyName("created_at")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("segments")] IReadOnlyList<TranscriptSegment> Segments);

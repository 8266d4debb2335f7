/*
 * Question text and time, mapped to JSON properties text and time.
 */
using System.Text.Json.Serialization;

namespace Telranex.Core.Processing;

public sealed record SummaryQuestion(
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("time")] string Time);

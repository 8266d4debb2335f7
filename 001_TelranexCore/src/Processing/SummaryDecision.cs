/*
 * A decision with its time and quote, mapped to JSON properties text, time and quote.
 */
using System.Text.Json.Serialization;

namespace Telranex.Core.Processing;

public sealed record SummaryDecision(
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("time")] string Time,
    [property: JsonPropertyName("quote")] string Quote);

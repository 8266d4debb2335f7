using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telranex.Core.Processing
{
    /// <summary>
    /// Summary is optional, so a topic may carry only a time and a title.
    /// </summary>
    public sealed record SummaryTopic(
        [property: JsonPropertyName("time")] string Time,
        [property: JsonPropertyName("title")] string Title,
        [property: JsonPropertyName("summary")] string Summary = null
    );

    public sealed record SummaryPerson(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("about")] string About
    );

    /// <summary>Display labels for the summary's sections, written by the chat model into the JSON
    /// alongside the summary itself. Topics, people and takeaway labels are optional.</summary>
    public sealed record SummaryLabels(
        [property: JsonPropertyName("context")] string Context,
        [property: JsonPropertyName("key_points")] string KeyPoints,
        [property: JsonPropertyName("decisions")] string Decisions,
        [property: JsonPropertyName("actions")] string Actions,
        [property: JsonPropertyName("open_questions")] string OpenQuestions,
        [property: JsonPropertyName("no_decisions")] string NoDecisions,
        [property: JsonPropertyName("no_actions")] string NoActions,
        [property: JsonPropertyName("to_be_decided")] string ToBeDecided,
        [property: JsonPropertyName("topics")] string Topics = null,
        [property: JsonPropertyName("people")] string People = null,
        [property: JsonPropertyName("takeaway")] string Takeaway = null
    );

    /// <summary>Structured summary the chat model extracts as JSON: context, key points, decisions, actions,
    /// open questions, and optionally <see cref="Labels"/>, topics, people and a takeaway.</summary>
    public sealed record SummaryFacts(
        [property: JsonPropertyName("context")] string Context,
        [property: JsonPropertyName("key_points")] [property: JsonConverter(typeof(KeyPointsConverter))] IReadOnlyList<string> KeyPoints,
        [property: JsonPropertyName("decisions")] IReadOnlyList<SummaryDecision> Decisions,
        [property: JsonPropertyName("actions")] IReadOnlyList<SummaryAction> Actions,
        [property: JsonPropertyName("open_questions")] IReadOnlyList<SummaryQuestion> OpenQuestions,
        [property: JsonPropertyName("labels")] SummaryLabels Labels = null,
        [property: JsonPropertyName("topics")] IReadOnlyList<SummaryTopic> Topics = null,
        [property: JsonPropertyName("people")] IReadOnlyList<SummaryPerson> People = null,
        [property: JsonPropertyName("takeaway")] string Takeaway = null
    );

    /// <summary>Accepts both shapes the key_points field can have: an array of one-liner objects
    /// ({title, text}) and a plain string array. For objects, the title is trimmed of trailing ':' and '.',
    /// any ": " inside it becomes ", ", and it is joined to the text with ": "; objects without text are skipped.
    /// A non-array value reads as an empty list. Writing always produces a string array.</summary>
    public sealed class KeyPointsConverter : JsonConverter<IReadOnlyList<string>>
    {
        public override IReadOnlyList<string> Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
        {
            // A JSON null gives a null list rather than an empty one, so callers must handle both.
            if (reader.TokenType == JsonTokenType.Null) return null;
            // ParseValue consumes the whole value, including nested objects, so the reader is left
            // just past key_points whatever shape it had.
            using var doc = JsonDocument.ParseValue(ref reader);
            // A string or object in place of the array reads as an empty list instead of failing
            // the whole summary.
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return System.Array.Empty<string>();
            var points = new List<string>();
            foreach (var e in doc.RootElement.EnumerateArray())
                if (e.ValueKind == JsonValueKind.String) points.Add(e.GetString() ?? "");
                else if (e.ValueKind == JsonValueKind.Object)
                {
                    // The title is cleaned so it cannot add a second ": " separator. For example,
                    // "Budget: Q3." becomes "Budget, Q3", and with text "approved" the point reads
                    // "Budget, Q3: approved".
                    string title = e.TryGetProperty("title", out var t) ? t.GetString()?.Trim().TrimEnd(':', '.').Replace(": ", ", ") : null;
                    string text = e.TryGetProperty("text", out var x) ? x.GetString()?.Trim() : null;
                    // An item with no text is dropped even if it has a title. An item with no
                    // title keeps its text alone.
                    if (!string.IsNullOrEmpty(text)) points.Add(string.IsNullOrEmpty(title) ? text : title + ": " + text);
                }
            return points;
        }
        /// <summary>
        /// Serializing as a string array makes the output always plain strings, and the array type
        /// does not route back into this converter.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, IReadOnlyList<string> value, JsonSerializerOptions options)
            => JsonSerializer.Serialize(writer, value?.ToArray(), options);
    }
}

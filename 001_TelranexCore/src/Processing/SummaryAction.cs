using System.Text.Json.Serialization;

namespace Telranex.Core.Processing;

/// <summary>
/// An action item from the summary with owner, task, deadline, time and quote.
/// </summary>
public sealed record SummaryAction(
    [property: JsonPropertyName("owner")] string Owner,
    [property: JsonPropertyName("task")] string Task,
    [property: JsonPropertyName("deadline")] string Deadline,
    [property: JsonPropertyName("time")] string Time,
    [property: JsonPropertyName("quote")] string Quote)
{
    /// Marks an action whose deadline still needs confirmation. Internal, so it is not serialized.
    internal bool RequiresConfirmation { get; init; }
}

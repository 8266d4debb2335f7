namespace Telranex.Core.Processing;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// The summary model chosen for the available GPU memory, with its measured speed.
/// </summary>
/// <param name="Model">The model the measurement was made with.</param>
/// <param name="DedicatedMegabytes">The dedicated GPU memory in megabytes.</param>
/// <param name="HourSeconds">Measured time for one hour of audio, if known.</param>
/// <param name="Rejected">True when the model was rejected as too slow.</param>
public sealed record SummaryModelChoice(
    string Model,
    long DedicatedMegabytes,
    double? HourSeconds,
    bool Rejected)
{
    // Below this much dedicated GPU memory the 4B model is chosen.
    public const long LargeModelMegabytes = 10000;

    /// <summary>
    /// A measured hour of audio taking longer than this many seconds is what marks a model as too
    /// slow.
    /// </summary>
    public const double HourLimitSeconds = 120;

    private const string FileName = "summary-model.json";
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// Exactly 10000 megabytes already selects the 9B model.
    /// </summary>
    public static string For(long dedicatedMegabytes) =>
        dedicatedMegabytes >= LargeModelMegabytes ? ModelCatalog.SummaryLarge : ModelCatalog.Summary;

    /// <summary>
    /// Only the 9B model on enough memory gets the larger chunk and merge sizes; the 9B name with
    /// less memory falls back to the 4B sizes.
    /// </summary>
    public static (int ChunkSeconds, int MergeGroup) Reading(string model, long dedicatedMegabytes) =>
        model == ModelCatalog.SummaryLarge && dedicatedMegabytes >= LargeModelMegabytes ? (49152, 110000) : (24576, 40000);

    /// <summary>
    /// Fixed budget per hour of audio: 15000 tokens read and 1200 written. At 500 read and 20
    /// written per second that is 30 + 60 = 90 seconds. The positive tests also send NaN and zero
    /// rates to infinity.
    /// </summary>
    public static double SecondsForAnHour(double readPerSecond, double writtenPerSecond) =>
        readPerSecond > 0 && writtenPerSecond > 0 ? 15000 / readPerSecond + 1200 / writtenPerSecond : double.PositiveInfinity;

    // A stored choice that is missing, unreadable or without a model is no choice.
    public static SummaryModelChoice? Load(string dataDirectory)
    {
        string path = Path.Combine(dataDirectory, FileName);
        if (!File.Exists(path)) return null;
        try
        {
            SummaryModelChoice? choice = JsonSerializer.Deserialize<SummaryModelChoice>(File.ReadAllText(path), Options);
            // A record with an empty or absent model counts as no choice, so a blank file never
            // selects a model.
            return choice is { Model.Length: > 0 } ? choice : null;
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException) { return null; }
    }

    public static void Save(string dataDirectory, SummaryModelChoice choice)
    {
        try
        {
            Directory.CreateDirectory(dataDirectory);
            string path = Path.Combine(dataDirectory, FileName);
            // Writing to a temporary file and then moving it over the target means a failed write
            // never leaves a half-written choice behind.
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(choice, Options));
            File.Move(path + ".tmp", path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}

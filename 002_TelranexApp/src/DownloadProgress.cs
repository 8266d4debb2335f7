/*
 * Holds one model's byte counts and derives a whole-number percentage, clamped to 100.
 */
namespace Telranex.App;

public sealed record DownloadProgress(string Model, long Received, long Total, bool IsDownloading = true)
{
    public int Percentage => Total > 0 ? (int)Math.Min(100, Received * 100 / Total) : 0;
}

namespace Telranex.App;

/// <summary>
/// Which backend a local model asks for: "auto" lets the runtime use the graphics card, "cpu"
/// keeps it off. A card that failed once is not tried again while the program runs.
/// </summary>
public sealed class GpuPolicy
{
    volatile string backend = "auto";

    public string Backend => backend;

    /// <summary>Why the card was given up, once it was.</summary>
    public string? Failure { get; private set; }

    public void MarkFailed(string reason)
    {
        Failure = reason;
        backend = "cpu";
    }
}

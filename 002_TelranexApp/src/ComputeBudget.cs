namespace Telranex.App;

/// <summary>The threads a local model may use.</summary>
internal static class ComputeBudget
{
    /// <summary>
    /// A batch pass runs alone (CpuTranscriptionGate) at idle priority, so it may spread over
    /// every core.
    /// </summary>
    internal static int BatchThreads => Math.Max(1, Environment.ProcessorCount);
}

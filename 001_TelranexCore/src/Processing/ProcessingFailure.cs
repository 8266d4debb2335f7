namespace Telranex.Core.Processing;

/// <summary>What kind of failure stopped a processing step, which decides whether it is worth retrying.</summary>
public enum FailureKind
{
    /// <summary>May pass on its own: a retry can succeed.</summary>
    Transient,
    /// <summary>Will fail the same way until something changes.</summary>
    Permanent,
    /// <summary>A local model or its runtime is missing or unusable.</summary>
    ModelFailure,
    /// <summary>The model ran and failed.</summary>
    Model,
    /// <summary>A step of the program's own around the model failed.</summary>
    Operational,
    /// <summary>An answer came back in a form that cannot be read.</summary>
    InvalidResponse,
}

/// <summary>A processing step that failed, with a message fit to show the user.</summary>
public sealed class ProcessingFailure(FailureKind kind, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public FailureKind Kind { get; } = kind;
}

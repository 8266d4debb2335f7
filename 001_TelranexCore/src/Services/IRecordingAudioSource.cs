using Telranex.Core.Sessions;

namespace Telranex.Core.Services;

/// <summary>
/// The recorder as the live transcription follows it: the session being captured while it
/// runs, a signal when a capture starts, and a stop that waits for its listeners.
/// </summary>
public interface IRecordingAudioSource
{
    event EventHandler? CaptureStarted;

    /// <summary>Awaited before the capture's files are closed, so a listener can finish with them.</summary>
    event Func<Task>? CaptureStopping;

    bool IsRunning { get; }

    SessionHandle? Session { get; }
}

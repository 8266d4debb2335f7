using Telranex.Core.Recording;
using Telranex.Core.Services;
using Telranex.Core.Sessions;

namespace Telranex.App;

/// <summary>
/// What records a meeting: the microphone into <c>SessionAudio.MicrophoneFile</c> and the system
/// audio into <c>SessionAudio.SystemFile</c> of a meeting folder the caller has made. The files
/// are flushed at least every second, so a live reader sees them grow.
/// </summary>
internal interface IRecorder : IRecordingAudioSource
{
    /// <summary>Starts capturing into the folder and raises CaptureStarted.</summary>
    Task<SessionHandle> StartAsync(string sessionDirectory, CancellationToken token);

    /// <summary>Audio heard while paused is left out of the files.</summary>
    Task PauseAsync();

    Task ResumeAsync();

    /// <summary>
    /// Ends the capture, awaits every CaptureStopping handler, then closes the files; gives the
    /// offset at which each track starts on the meeting clock.
    /// </summary>
    Task<CaptureStopResult> StopAsync();

    /// <summary>The loudest microphone sample (0..1) since the last call.</summary>
    float TakeMicrophonePeak();
}

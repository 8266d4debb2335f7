/*
 * Immutable records for capture offsets, live recording state and a finished recording's outcome.
 */
using Telranex.Core.Sessions;

namespace Telranex.Core.Recording;

public sealed record CaptureStopResult(int MicrophoneOffsetMs,int SystemOffsetMs);

public sealed record RecordingState(
  bool IsRecording,
  bool IsPaused,
  DateTimeOffset? StartedAt,
  string? SessionDirectory,
  SessionTrigger? Trigger,
  string? ProcessFamily,
  string? AppName=null,
  DateTimeOffset? PausedAt=null,
  TimeSpan PausedFor=default
){
  /// <summary>
  /// Idle state with no start time, so Elapsed returns zero.
  /// </summary>
  public static RecordingState Ready{get;}=new(false,false,null,null,null,null);
  public TimeSpan Elapsed(DateTimeOffset now){
    if(StartedAt is not {} started)return TimeSpan.Zero;
    var pausedNow=IsPaused&&PausedAt is {} paused&&now>paused?now-paused:TimeSpan.Zero;
    // Excludes both finished pauses and the one still running, e.g. start 0s, now 100s, PausedFor
    // 20s, paused at 90s gives 70s; negative results clamp to zero.
    var elapsed=now-started-PausedFor-pausedNow;
    return elapsed>TimeSpan.Zero?elapsed:TimeSpan.Zero;
  }
}

public sealed record CompletedRecording(SessionHandle Session,string Reason,bool Discarded,bool Settled);

namespace Telranex.Core.Sessions;

/// <summary>Why a recording began: the user started it, or a call app using the microphone did.</summary>
public enum SessionTrigger { Manual, Automatic }

/// <summary>
/// One recording session, named by its folder. Two handles of the same folder are equal, so a
/// worker can tell whether the capture it follows is still the session it started on.
/// </summary>
public sealed record SessionHandle(string Directory);

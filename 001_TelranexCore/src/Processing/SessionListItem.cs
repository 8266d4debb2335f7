using System.Diagnostics;

namespace Telranex.Core.Processing;

/// <summary>Where one step of a meeting's processing stands.</summary>
public enum ProcessingStep
{
    Waiting, Recording, Live, Running, Replacing, Done, Stopped, Failed, Cancelled, Skipped, Stale
}

/// <summary>What a meeting needs next, most urgent first.</summary>
public enum MeetingNeed { Recording, Failed, Working, Waiting, Summary, Names, Ready }

/// <summary>
/// One meeting folder as the list shows it. Records compare by value, so a list can tell
/// whether a refreshed item changed.
/// </summary>
public sealed record SessionListItem(
    string Directory,
    string Title,
    DateTimeOffset StartedAt,
    ProcessingStep Transcript,
    ProcessingStep Summary,
    ProcessingStep SpeakerNames,
    string? Problem = null,
    string? SummaryProblem = null,
    string? Engine = null,
    bool HasAudio = false,
    bool IsImported = false,
    bool IsReplacingTranscript = false,
    bool HasUnassignedCallTurns = false,
    bool HasGeneratedTitle = false,
    int SpeakerCount = 0,
    int NamedSpeakerCount = 0,
    double DurationSeconds = 0);

/// <summary>
/// What the processing of one meeting is doing now. Stage is one of queued, preparing,
/// transcribing, speakers, transcript-ready, naming-speakers, summary and choosing-title.
/// ProgressTiming holds the Stopwatch timestamp and the progress when progress was first seen,
/// from which the time left is estimated.
/// </summary>
public sealed record ProcessingStatus(
    bool IsBusy,
    string Stage,
    string Message,
    bool IsRetranscription = false,
    double? TranscriptionProgress = null,
    (long Timestamp, double Progress)? ProgressTiming = null)
{
    /// <summary>The time left at the pace seen so far; null until progress has moved.</summary>
    public TimeSpan? EstimatedRemaining(long timestamp)
    {
        if (TranscriptionProgress is not { } progress || ProgressTiming is not { } start || progress <= start.Progress
            || progress >= 1)
            return null;
        var elapsed = Stopwatch.GetElapsedTime(start.Timestamp, timestamp);
        if (elapsed <= TimeSpan.Zero) return null;
        return elapsed * ((1 - progress) / (progress - start.Progress));
    }
}

/// <summary>
/// The audio of one meeting: the microphone and the system audio of a recording, each with the
/// offset at which it starts on the meeting's clock, or a single file (an import or one block).
/// </summary>
public sealed record SessionAudio(string? Microphone, string? System, int MicrophoneOffsetMs = 0, int SystemOffsetMs = 0)
{
    /// <summary>The files a recording captures into, in the meeting folder.</summary>
    public const string MicrophoneFile = "microphone.wav", SystemFile = "system.wav";

    /// <summary>The audio a recording left in <paramref name="directory"/>: each of its two files that exists.</summary>
    public static SessionAudio Recorded(string directory, int microphoneOffsetMs, int systemOffsetMs)
    {
        string? Existing(string name) => File.Exists(Path.Combine(directory, name)) ? Path.Combine(directory, name) : null;
        return new(Existing(MicrophoneFile), Existing(SystemFile), microphoneOffsetMs, systemOffsetMs);
    }

    public bool BothSides => Microphone is not null && System is not null;

    /// <summary>The single track with its side label: "me" for the microphone, "them" for the rest.</summary>
    public (string Path, string Side, int OffsetMs) Only => Microphone is { } microphone && System is null
        ? (microphone, "me", MicrophoneOffsetMs)
        : (System ?? throw new InvalidOperationException("The session has no audio."), "them", SystemOffsetMs);
}

public static class TranscriptSegments
{
    /// <summary>
    /// Joins consecutive segments of the same speaker into one, keeping their words, so a turn
    /// cut into pieces by the recogniser reads as one.
    /// </summary>
    public static IReadOnlyList<TranscriptSegment> Rejoin(IReadOnlyList<TranscriptSegment> segments)
    {
        var joined = new List<TranscriptSegment>();
        foreach (var segment in segments.OrderBy(segment => segment.StartMs))
        {
            if (joined.Count > 0 && joined[^1].Speaker == segment.Speaker)
            {
                var last = joined[^1];
                joined[^1] = last with
                {
                    EndMs = Math.Max(last.EndMs, segment.EndMs),
                    Text = (last.Text.TrimEnd() + " " + segment.Text.TrimStart()).Trim(),
                    Words = last.Words is null && segment.Words is null ? null : [.. last.Words ?? [], .. segment.Words ?? []]
                };
            }
            else joined.Add(segment);
        }
        return joined;
    }
}

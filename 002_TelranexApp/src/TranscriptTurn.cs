using System.Collections.Generic;
using System.ComponentModel;
using Telranex.Core.Processing;
using Telranex.Core.Sessions;

namespace Telranex.App;

/// <summary>
/// One turn of a transcript as the transcript view shows it. It is a small
/// reference type so its state can be updated in place while it is on screen.
/// </summary>
internal sealed class TranscriptTurn : INotifyPropertyChanged
{
    public TranscriptTurn(long startMs, string speaker, bool isMe, string text, int source = -1)
    {
        StartMs = startMs;
        Speaker = speaker;
        IsMe = isMe;
        Text = text;
        // SavedText is fixed at construction, so comparing it with Text tells whether this turn
        // has been edited since it was made.
        SavedText = text;
        // -1 is the value used when no source index is given.
        Source = source;
        // The timestamp is padded to at least five characters with leading zeros, so a short stamp
        // lines up in the time column with longer ones.
        Time = TranscriptWriter.FormatTimestamp(startMs).PadLeft(5, '0');
        // Starts empty rather than null so SetSearchMatches can read Count without a check.
        MatchOffsets = System.Array.Empty<int>();
    }

    /// <summary>
    /// The name a speaker label reads as: the name given to it, the user's own name for "me" (with
    /// none, "me" in words), otherwise the label in words; null for a turn with no speaker.
    /// </summary>
    internal static string? NameOf(string? speaker, IReadOnlyDictionary<string, string> names, string? ownName, bool unassigned)
    {
        if (speaker is null) return null;
        if (names.GetValueOrDefault(speaker) is { } name) return name;
        return SpeakerLabels.Display(speaker, speaker == "me" ? ownName : null, unassigned);
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public int? Arrives { get; set; }

    public long StartMs { get; }

    /// <summary>The bookmark anchored here, when there is one.</summary>
    internal TranscriptBookmark Bookmark { get; set; }

    public string Speaker { get; }
    public bool IsMe { get; }

    /// <summary>True when this turn is the first of a run by its speaker, so the
    /// view draws the header + indent; consecutive turns by the same person read
    /// as one paragraph.</summary>
    public bool ShowSpeaker { get; set; }

    /// <summary>The transcript text. Mutable so an edit can be made in place.</summary>
    public string Text { get; set; }

    /// <summary>The text as it was when the turn was created, to tell whether
    /// this turn has been edited.</summary>
    public string SavedText { get; }

    /// <summary>The index of the transcript source this turn came from.</summary>
    public int Source { get; }

    private bool isEditing;

    /// <summary>True while this turn is showing its text box instead of the text block.</summary>
    public bool IsEditing
    {
        get => isEditing;
        set
        {
            // Each setter raises PropertyChanged only on a real change, so setting the same value
            // again does not make the view redraw.
            if (isEditing == value) return;
            isEditing = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEditing)));
        }
    }

    public string Time { get; }

    private bool isBookmarked;
    private bool showBookmarkButton;

    /// <summary>True when this turn carries an existing bookmark.</summary>
    internal bool IsBookmarked
    {
        get => isBookmarked;
        set
        {
            if (isBookmarked == value) return;
            isBookmarked = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsBookmarked)));
        }
    }

    /// <summary>True while the view should draw the hover chip on this row.</summary>
    public bool ShowBookmarkButton
    {
        get => showBookmarkButton;
        internal set
        {
            if (showBookmarkButton == value) return;
            showBookmarkButton = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowBookmarkButton)));
        }
    }

    // Where each find-match begins in the text, and how long every one is, kept
    // here as offsets rather than spelled out in runs.

    /// <summary>The character offsets of the find-matches in this turn.</summary>
    internal IReadOnlyList<int> MatchOffsets { get; private set; }

    /// <summary>How long each of them is.</summary>
    internal int MatchLength { get; private set; }

    /// <summary>
    /// -1 means no match in this turn is the current one.
    /// </summary>
    private int activeMatchOffset = -1;

    /// <summary>The offset of the find-match that's current, which gets a
    /// stronger highlight than ordinary search matches; -1 when none here.</summary>
    internal int ActiveMatchOffset
    {
        get => activeMatchOffset;
        set
        {
            if (activeMatchOffset == value) return;
            activeMatchOffset = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActiveMatchOffset)));
        }
    }

    internal void SetSearchMatches(List<int> offsets, int length)
    {
        // The common case: nothing here had any highlight either way, so say nothing.
        if (offsets is null && MatchOffsets.Count == 0)
        {
            return;
        }

        // A null list clears the highlights: an empty list replaces the old offsets, so the view
        // stops drawing them.
        MatchOffsets = offsets ?? new List<int>();
        MatchLength = length;
        // A new set of matches drops the current match, since its old offset may not be among
        // them; the field is written directly so only one change is raised.
        activeMatchOffset = -1;
        // MatchLength and the reset active match are not announced on their own, so the view reads
        // all three when MatchOffsets changes.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MatchOffsets)));
    }

    private bool isCurrent;

    /// <summary>True for the line playback is on right now, so the transcript can
    /// highlight it and scroll to it.</summary>
    public bool IsCurrent
    {
        get => isCurrent;
        set
        {
            if (isCurrent == value) return;
            isCurrent = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCurrent)));
        }
    }

    /// <summary>The "[h:mm:ss] Speaker:" part of the line, as it is copied.</summary>
    public string Heading => $"[{TranscriptWriter.FormatTimestamp(StartMs)}]" +
        (Speaker is null ? "" : $" {Speaker}:");

    /// <summary>The line as it would read out of the transcript: "[h:mm:ss] Speaker: text".</summary>
    public string Line => Heading + " " + Text;
}

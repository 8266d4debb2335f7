using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Telranex.Core.Localization;
using Telranex.Core.Processing;
using Telranex.Core.Sessions;

namespace Telranex.App;

/// <summary>
/// A transcript as a list of turns, one <see cref="TranscriptTurnRow"/> each: a finished meeting's
/// or the growing draft of one being recorded. It marks the turn playback is on, finds words,
/// carries the bookmarks, and lets the chosen turn be edited in place. The turns are the
/// readable ones (<see cref="TranscriptFillers"/>), each bookmarked as the timeline counts rows.
/// </summary>
internal sealed class TranscriptTurnsView : ListBox
{
    internal static readonly DependencyProperty CanPlayProperty = DependencyProperty.Register(
        nameof(CanPlay), typeof(bool), typeof(TranscriptTurnsView), new PropertyMetadata(false));

    readonly ObservableCollection<TranscriptTurn> turns = [];
    IReadOnlySet<TranscriptBookmark> bookmarked = new HashSet<TranscriptBookmark>();
    readonly List<(TranscriptTurn Turn, int Offset)> matches = [];
    string searchQuery = "";
    bool searchStale;
    TranscriptTurn? activeMatch;
    TranscriptTurn? current;
    ScrollViewer? scroller;
    bool editing;

    /// <summary>A turn's time was clicked: play from there.</summary>
    public event Action<TimeSpan>? PlayRequested;
    internal event Action<TranscriptBookmark>? BookmarkToggleRequested;
    /// <summary>The words of a turn being edited changed.</summary>
    internal event Action? Edited;

    public TranscriptTurnsView()
    {
        ItemsSource = turns;
        ItemTemplate = new DataTemplate(typeof(TranscriptTurn)) { VisualTree = new FrameworkElementFactory(typeof(TranscriptTurnRow)) };
        ItemContainerStyle = TurnStyle();
        BorderThickness = new Thickness(0);
        Background = Brushes.Transparent;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // Rows are reused as the list scrolls, so a long meeting holds only the rows in sight.
        ScrollViewer.SetHorizontalScrollBarVisibility(this, ScrollBarVisibility.Disabled);
        VirtualizingPanel.SetIsVirtualizing(this, true);
        VirtualizingPanel.SetVirtualizationMode(this, VirtualizationMode.Recycling);
        VirtualizingPanel.SetScrollUnit(this, ScrollUnit.Pixel);
        AutomationProperties.SetName(this, Localized.T("Transcript", "Trascrizione"));
        // The chosen turn shows its bookmark button, and is the one being edited while editing.
        SelectionChanged += (_, args) =>
        {
            foreach (var turn in args.RemovedItems.OfType<TranscriptTurn>())
                turn.ShowBookmarkButton = turn.IsEditing = false;
            foreach (var turn in args.AddedItems.OfType<TranscriptTurn>())
            {
                turn.ShowBookmarkButton = true;
                if (editing) Edit(turn);
            }
        };
    }

    /// <summary>Whether the turns' times play the audio and their bookmarks show; rows bind to it.</summary>
    public bool CanPlay
    {
        get => (bool)GetValue(CanPlayProperty);
        set => SetValue(CanPlayProperty, value);
    }

    internal IReadOnlyList<TranscriptTurn> Turns => turns;

    /// <summary>The meeting whose transcript is shown, or null.</summary>
    internal string? Directory { get; private set; }

    internal bool IsEditing => editing;

    internal bool HasEdits => turns.Any(turn => turn.Text != turn.SavedText);

    /// <summary>
    /// Shows a transcript. Shown again for the same meeting, the turns that are unchanged stay as
    /// they are (with any edit, and the scroll position), and with <paramref name="arriving"/> the
    /// new ones ease in, as a live draft grows.
    /// </summary>
    internal void Show(TranscriptDocument document, IReadOnlyDictionary<string, string> names, string ownName, string directory, bool arriving)
    {
        var segments = document.Segments;
        var hidden = TranscriptFillers.Hidden(segments);
        var ownLabel = SpeakerLabels.OwnLabel(segments, names, ownName);
        var unassigned = SpeakerLabels.HasUnassignedCallTurns(segments.Select(segment => segment.Speaker), names.ContainsKey("them"));
        var ordinals = new Dictionary<long, int>();
        var next = new List<TranscriptTurn>();
        string? previous = null;
        for (var index = 0; index < segments.Count; index++)
        {
            var segment = segments[index];
            if (hidden[index] || string.IsNullOrWhiteSpace(segment.Text)) continue;
            var name = TranscriptTurn.NameOf(segment.Speaker, names, ownName, unassigned);
            var turn = new TranscriptTurn(segment.StartMs, name!, ownLabel is not null && segment.Speaker == ownLabel, segment.Text.Trim(), index)
            {
                // A speaker's name heads only the first of their consecutive turns.
                ShowSpeaker = next.Count == 0 || name != previous,
                Bookmark = TranscriptBookmark.NextRow(segment.StartMs, ordinals),
            };
            turn.IsBookmarked = bookmarked.Contains(turn.Bookmark);
            previous = name;
            next.Add(turn);
        }

        var sameMeeting = string.Equals(directory, Directory, StringComparison.OrdinalIgnoreCase);
        if (!sameMeeting) Clear();
        Directory = directory;
        var arrived = 0;
        for (var index = 0; index < next.Count; index++)
        {
            if (index < turns.Count && Same(turns[index], next[index])) continue;
            if (arriving && sameMeeting) next[index].Arrives = arrived++;
            if (index < turns.Count) turns[index] = next[index];
            else turns.Add(next[index]);
        }
        while (turns.Count > next.Count) turns.RemoveAt(turns.Count - 1);
        if (current is not null && !turns.Contains(current)) current = null;
        // The matches are found again in the turns now shown.
        searchStale = true;
        SetSearchQuery(searchQuery);
    }

    static bool Same(TranscriptTurn shown, TranscriptTurn next) =>
        shown.StartMs == next.StartMs && shown.Speaker == next.Speaker && shown.IsMe == next.IsMe
        && shown.SavedText == next.SavedText && shown.Source == next.Source && shown.ShowSpeaker == next.ShowSpeaker;

    internal void Clear()
    {
        turns.Clear();
        Directory = null;
        editing = false;
        current = activeMatch = null;
        matches.Clear();
        searchStale = true;
    }

    /// <summary>
    /// Marks the turn spoken at <paramref name="moment"/> (the bookmarked <paramref name="line"/>,
    /// when given and shown). <paramref name="scrollIntoView"/> brings it into sight if it is out
    /// of it; <paramref name="jump"/> moves the view to it even when in sight, a third of the way down.
    /// </summary>
    internal void ShowPosition(TimeSpan moment, bool scrollIntoView = true, bool jump = false, TranscriptBookmark? line = null)
    {
        var ms = (long)moment.TotalMilliseconds;
        var turn = line is null ? null : turns.FirstOrDefault(each => each.Bookmark == line);
        // Otherwise the last turn begun by then: the one being spoken.
        turn ??= turns.LastOrDefault(each => each.StartMs <= ms);
        if (current != turn)
        {
            if (current is not null) current.IsCurrent = false;
            current = turn;
            if (turn is not null) turn.IsCurrent = true;
        }
        if (turn is null || !IsVisible || !(scrollIntoView || jump)) return;
        Reveal(turn, jump);
    }

    void Reveal(TranscriptTurn turn, bool jump)
    {
        if (ItemContainerGenerator.ContainerFromItem(turn) is not ListBoxItem shown)
        {
            // A turn out of sight has no row yet: bring it in first.
            ScrollIntoView(turn);
            UpdateLayout();
            if (ItemContainerGenerator.ContainerFromItem(turn) is not ListBoxItem brought) return;
            shown = brought;
            jump = true;
        }
        if ((scroller ??= Descendant<ScrollViewer>(this)) is not { } view) return;
        var top = shown.TranslatePoint(new Point(), view).Y;
        // A turn already in the upper part of the view stays where it is unless asked to jump.
        if (!jump && top >= 0 && top + shown.ActualHeight <= view.ViewportHeight * 0.8) return;
        view.ScrollToVerticalOffset(Math.Max(0, view.VerticalOffset + top - view.ViewportHeight / 3));
    }

    internal void SetBookmarks(IReadOnlySet<TranscriptBookmark> rows)
    {
        bookmarked = rows;
        foreach (var turn in turns) turn.IsBookmarked = rows.Contains(turn.Bookmark);
    }

    /// <summary>Highlights every place the query is written, ignoring case; returns how many there are.</summary>
    internal int SetSearchQuery(string query)
    {
        query = query.Trim();
        if (query == searchQuery && !searchStale) return matches.Count;
        searchQuery = query;
        searchStale = false;
        matches.Clear();
        activeMatch = null;
        foreach (var turn in turns)
        {
            var offsets = new List<int>();
            for (var start = query.Length == 0 ? -1 : turn.Text.IndexOf(query, StringComparison.OrdinalIgnoreCase);
                 start >= 0; start = turn.Text.IndexOf(query, start + query.Length, StringComparison.OrdinalIgnoreCase))
            {
                offsets.Add(start);
                matches.Add((turn, start));
            }
            // No match clears what an earlier search highlighted.
            turn.SetSearchMatches(offsets.Count == 0 ? null! : offsets, query.Length);
        }
        return matches.Count;
    }

    internal void RevealSearchMatch(int index)
    {
        if (index < 0 || index >= matches.Count) return;
        if (activeMatch is not null) activeMatch.ActiveMatchOffset = -1;
        var (turn, offset) = matches[index];
        activeMatch = turn;
        turn.ActiveMatchOffset = offset;
        ScrollIntoView(turn);
        UpdateLayout();
        RowOf(turn)?.RevealActiveMatch();
    }

    /// <summary>Starts editing the chosen turn, else the one being played, else the first.</summary>
    internal void BeginEdit()
    {
        if (turns.Count == 0) return;
        editing = true;
        var turn = SelectedItem as TranscriptTurn ?? current ?? turns[0];
        if (SelectedItem != turn) SelectedItem = turn;
        else Edit(turn);
    }

    void Edit(TranscriptTurn turn)
    {
        turn.IsEditing = true;
        ScrollIntoView(turn);
        UpdateLayout();
        if (RowOf(turn) is { } row) Descendant<TextBox>(row)?.Focus();
    }

    /// <summary>Stops editing, and the turns read as they were saved again.</summary>
    internal void EndEdit()
    {
        editing = false;
        for (var index = 0; index < turns.Count; index++)
        {
            var turn = turns[index];
            turn.IsEditing = false;
            if (turn.Text == turn.SavedText) continue;
            // A fresh turn with the saved words takes the edited one's place, so its row is drawn anew.
            turns[index] = new TranscriptTurn(turn.StartMs, turn.Speaker, turn.IsMe, turn.SavedText, turn.Source)
            {
                ShowSpeaker = turn.ShowSpeaker,
                Bookmark = turn.Bookmark,
                IsBookmarked = turn.IsBookmarked,
                IsCurrent = turn.IsCurrent,
            };
            if (current == turn) current = turns[index];
        }
        searchStale = true;
        SetSearchQuery(searchQuery);
    }

    /// <summary>A row's words changed under editing.</summary>
    internal void NoteEdited()
    {
        // The edited turn's highlights no longer fit its words; the matches are found again on the
        // next search.
        if (SelectedItem is TranscriptTurn turn) turn.SetSearchMatches(null!, 0);
        searchStale = true;
        Edited?.Invoke();
    }

    internal void ToggleBookmark(TranscriptTurn turn) => BookmarkToggleRequested?.Invoke(turn.Bookmark);

    internal void Play(TranscriptTurn turn) => PlayRequested?.Invoke(TimeSpan.FromMilliseconds(turn.StartMs));

    TranscriptTurnRow? RowOf(TranscriptTurn turn) =>
        ItemContainerGenerator.ContainerFromItem(turn) is ListBoxItem container ? Descendant<TranscriptTurnRow>(container) : null;

    static T? Descendant<T>(DependencyObject node) where T : DependencyObject
    {
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(node); index++)
        {
            var child = VisualTreeHelper.GetChild(node, index);
            if ((child as T ?? Descendant<T>(child)) is { } found) return found;
        }
        return null;
    }

    /// <summary>A turn's place in the list: no selection chrome, a soft fill while it is being played.</summary>
    static Style TurnStyle()
    {
        var face = new FrameworkElementFactory(typeof(Border), "Face");
        face.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        face.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        face.SetValue(Border.PaddingProperty, new Thickness(10, 0, 0, 4));
        face.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        var template = new ControlTemplate(typeof(ListBoxItem)) { VisualTree = face };
        var playing = new DataTrigger { Binding = new Binding(nameof(TranscriptTurn.IsCurrent)), Value = true };
        playing.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("TelranexSurface"), "Face"));
        template.Triggers.Add(playing);
        var style = new Style(typeof(ListBoxItem));
        style.Setters.Add(new Setter(TemplateProperty, template));
        style.Setters.Add(new Setter(HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        return style;
    }
}

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Telranex.Core.Localization;

namespace Telranex.App;

/// <summary>
/// One line of the meeting transcript: who said it and when.
/// </summary>
internal sealed class TranscriptTurnRow : Grid
{
    /// <summary>15 pt electronically — 11.25 pt as a print point (75/96 pt per
    /// Windows pixel). <c>TelranexMuted</c> failed WCAG at that size (3.7:1), so
    /// the name is as legible as the words under it now.</summary>
    internal const double SpeakerFontSize = 15;

    private static readonly SolidColorBrush[] SpeakerColors = new[]
    {
        "#0F6E56", "#993C1D", "#993556", "#854F0B", "#534AB7",
    }.Select(hex =>
    {
        var brush = (SolidColorBrush)new BrushConverter().ConvertFrom(hex)!;
        // Frozen so every row can share one brush.
        brush.Freeze();
        return brush;
    }).ToArray();

    /// <summary>
    /// A hand-rolled hash is used instead of string.GetHashCode, which .NET randomises per process,
    /// so a name keeps its colour between runs. The sum may wrap negative under default unchecked
    /// arithmetic, and the uint cast keeps the index in range. For "A": 17 * 31 + 65 = 592, and 592
    /// % 5 = 2, the third colour.
    /// </summary>
    internal static SolidColorBrush SpeakerColor(string name) =>
        SpeakerColors[(uint)name.Aggregate(17, (hash, letter) => (hash * 31) + letter) % SpeakerColors.Length];

    private readonly TextBlock speaker = new()
    {
        FontSize = SpeakerFontSize,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 8, 0, 2),
    };
    private readonly TextBlock body = new()
    {
        FontSize = 14,
        // Deliberately spacious: the transcript is text you study, not a chat
        // to skim. ~1.45x the 14 pt size (half a point more here vanishes
        // into rounding).
        LineHeight = 20,
        TextWrapping = TextWrapping.Wrap,
    };
    // A row edits one contiguous block. Adjacent turns with the same speaker
    // remain separate structural turns, even when the UI groups them. Save is
    // one block rewrite in a transaction — the same structure-level merge/split
    // primitive used by sentence editing, at a coarser row granularity.
    private readonly TextBox editor = new()
    {
        FontSize = 14,
        TextWrapping = TextWrapping.Wrap,
        AcceptsReturn = false,
        Margin = new Thickness(0, 4, 0, 0),
        Visibility = Visibility.Collapsed,
    };
    private TranscriptTurn? listening;
    private bool filling;

    private readonly TimestampBookmarkButton bookmark = new();
    private readonly TextBlock time = new()
    {
        FontSize = 12,
        // Digits line up down the column, so a list of times reads cleanly.
        TextAlignment = TextAlignment.Right,
        Margin = new Thickness(2, 2, 20, 0),
        VerticalAlignment = VerticalAlignment.Top,
        MinWidth = 42,
    };

    public TranscriptTurnRow()
    {
        ColumnDefinitions.Add(new ColumnDefinition());
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        body.SetResourceReference(TextBlock.ForegroundProperty, Ui.Primary);

        var words = new StackPanel();
        words.Children.Add(speaker);
        words.Children.Add(body);
        words.Children.Add(editor);
        Children.Add(words);

        AutomationProperties.SetName(editor, Localized.T("Words of this turn", "Parole di questo intervento"));

        editor.TextChanged += (_, _) =>
        {
            // Fill writes editor.Text with filling set. Without this guard, emptying the box for a
            // row not being edited would overwrite the turn's text.
            if (filling || DataContext is not TranscriptTurn turn)
            {
                return;
            }

            turn.Text = editor.Text;
            Ancestor()?.NoteEdited();
        };

        time.SetResourceReference(TextBlock.ForegroundProperty, "TelranexMuted");

        var corner = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Top,
        };
        corner.Children.Add(bookmark);
        corner.Children.Add(time);
        Grid.SetColumn(corner, 1);
        Children.Add(corner);

        // Follows the nearest TranscriptTurnsView's CanPlay. False collapses the button.
        bookmark.SetBinding(
            VisibilityProperty,
            new Binding(nameof(TranscriptTurnsView.CanPlay))
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(TranscriptTurnsView), 1),
                Converter = new BooleanToVisibilityConverter(),
            });
        bookmark.SetBinding(
            TimestampBookmarkButton.RowSelectedProperty,
            new Binding(nameof(TranscriptTurn.ShowBookmarkButton)));
        bookmark.Click += (_, args) =>
        {
            if (DataContext is TranscriptTurn turn)
            {
                Ancestor()?.ToggleBookmark(turn);
            }

            // Marked handled even without a turn, so the click never travels on to elements above
            // the row.
            args.Handled = true;
        };

        // Jump straight into the passage, like a YouTube chapter.
        time.MouseLeftButtonUp += (_, args) =>
        {
            // Needs both a turn and a view that can play. Hover applies the same test, so the hand
            // cursor appears only where a click works.
            if (DataContext is TranscriptTurn turn && Ancestor() is { CanPlay: true } view)
            {
                view.Play(turn);
                args.Handled = true;
            }
        };
        time.MouseEnter += (_, _) => Hover(true);
        time.MouseLeave += (_, _) => Hover(false);

        // A turn joined out of fragments changes speaker, text and time in one
        // move. Listen whichever turn the row is showing — never unhooking the
        // old one would keep editing a turn that is no longer on screen.
        DataContextChanged += (_, _) =>
        {
            if (listening is not null)
            {
                listening.PropertyChanged -= OnTurnChanged;
            }

            listening = DataContext as TranscriptTurn;
            if (listening is not null)
            {
                listening.PropertyChanged += OnTurnChanged;
            }

            Fill();
        };

        Fill();
    }

    private void OnTurnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Entering or leaving edit mode swaps text and box, so the whole row is rebuilt.
        if (args.PropertyName == nameof(TranscriptTurn.IsEditing))
        {
            Fill();
            return;
        }

        // A bookmark toggle touches only the button, not the words.
        if (sender is TranscriptTurn saved && args.PropertyName == nameof(TranscriptTurn.IsBookmarked))
        {
            bookmark.SetSaved(saved.IsBookmarked, saved.Time);
            return;
        }

        if (sender is TranscriptTurn match && args.PropertyName is nameof(TranscriptTurn.MatchOffsets) or nameof(TranscriptTurn.ActiveMatchOffset))
        {
            FillWords(match);
        }
    }

    internal void RevealActiveMatch() => activeMatch?.BringIntoView();

    // The current hit is underlined as a second, non-color indicator.
    private Run? activeMatch;

    private void FillWords(TranscriptTurn turn)
    {
        // Reset first, so RevealActiveMatch never scrolls to a run from an earlier build.
        activeMatch = null;

        // Only a search hit needs its spans rebuilt. When a single turn is
        // reloaded, replacing the inline collection can retain the old hit
        // highlight until a full scroll happens. Force a fresh measure for the
        // display case only — never while the block is being edited.
        if (turn.IsEditing || turn.MatchOffsets.Count == 0)
        {
            // Setting Text replaces any hit runs left from an earlier search.
            body.Text = turn.IsEditing ? "" : turn.Text;
            return;
        }

        body.InvalidateMeasure();

        body.Inlines.Clear();
        var previousMatchEnd = 0;
        // Offsets must ascend, and each hit must end within Text, or a slice throws. For "one two
        // one", offsets 0 and 8 with length 3: hit "one", plain " two ", hit "one", no tail.
        foreach (var offset in turn.MatchOffsets)
        {
            if (offset > previousMatchEnd)
            {
                body.Inlines.Add(new Run(turn.Text[previousMatchEnd..offset]));
            }

            previousMatchEnd = offset + turn.MatchLength;
            var hit = new Run(turn.Text[offset..previousMatchEnd]);
            var isActive = offset == turn.ActiveMatchOffset;

            // High contrast takes the system highlight; otherwise the current
            // hit is louder than the other hits.
            if (SystemParameters.HighContrast)
            {
                hit.SetResourceReference(TextElement.BackgroundProperty, SystemColors.HighlightBrushKey);
                hit.SetResourceReference(TextElement.ForegroundProperty, SystemColors.HighlightTextBrushKey);
            }
            else
            {
                hit.SetResourceReference(TextElement.BackgroundProperty, isActive ? "TelranexWarn" : "TelranexWarnSoft");
                hit.SetResourceReference(TextElement.ForegroundProperty, "TelranexInk");
            }

            if (isActive)
            {
                hit.TextDecorations = System.Windows.TextDecorations.Underline;
                activeMatch = hit;
            }

            body.Inlines.Add(hit);
        }

        if (previousMatchEnd < turn.Text.Length)
        {
            body.Inlines.Add(new Run(turn.Text[previousMatchEnd..]));
        }
    }

    /// <summary>
    /// Returns null while the row is not under a TranscriptTurnsView, so every caller checks the
    /// result.
    /// </summary>
    private TranscriptTurnsView? Ancestor()
    {
        DependencyObject? node = this;
        while (node is not null and not TranscriptTurnsView)
        {
            node = VisualTreeHelper.GetParent(node);
        }

        return node as TranscriptTurnsView;
    }

    private void Hover(bool over)
    {
        var active = over && Ancestor() is { CanPlay: true };
        time.Cursor = active ? Cursors.Hand : null;
        time.TextDecorations = active ? System.Windows.TextDecorations.Underline : null;
        time.ToolTip = active ? Localized.T("Play from here", "Ascolta da qui") : null;
    }

    private void Fill()
    {
        if (DataContext is not TranscriptTurn turn)
        {
            return;
        }

        var name = turn.ShowSpeaker ? turn.Speaker : null;
        speaker.Text = name ?? "";
        speaker.Visibility = name is null ? Visibility.Collapsed : Visibility.Visible;
        // The reader's own color is neutral, not a speaker's assignment.
        if (turn.IsMe || name is null)
        {
            // The reader's color stays fixed too; speaker colors are not globals.
            speaker.SetResourceReference(TextBlock.ForegroundProperty, "TelranexBrand");
        }
        else
        {
            // Assigning a brush replaces any resource reference a reused row still carries from
            // the branch above.
            speaker.Foreground = SpeakerColor(name);
        }

        FillWords(turn);

        // Only the block actually being edited gets a box — every other row
        // stays plain text, so a long transcript is never full of controls.
        filling = true;
        try
        {
            editor.Text = turn.IsEditing ? turn.Text : "";
        }
        finally
        {
            filling = false;
        }

        editor.Visibility = turn.IsEditing ? Visibility.Visible : Visibility.Collapsed;
        time.Text = turn.Time;
        bookmark.SetSaved(turn.IsBookmarked, turn.Time);

        // New turns ease in as the live transcript grows, so new speech has a
        // place to arrive — once each.
        if (turn.Arrives is { } step)
        {
            // Cleared before animating, so a later Fill of this turn never fades it in again. Step
            // 0 starts at once, and step 8 or later waits 720 ms. Stop returns Opacity to its base
            // value when the fade ends.
            turn.Arrives = null;

            // The staircase is for a few new turns arriving together — not a
            // batch reload; a delay on turn 41 would make the tail of a long
            // meeting lag the appended speech. The step count is capped.
            BeginAnimation(
                OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220))
                {
                    BeginTime = TimeSpan.FromMilliseconds(Math.Min(step, 8) * 90),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
                    FillBehavior = FillBehavior.Stop,
                });
        }
        else if (HasAnimatedProperties)
        {
            // A reused row may still be mid-fade from a previous turn. Removing the animation
            // shows this turn at its base opacity.
            BeginAnimation(OpacityProperty, null);
        }
    }
}

/// <summary>Outline ribbon / filled ribbon: add / remove bookmark.</summary>
internal sealed class TimestampBookmarkButton : System.Windows.Controls.Button
{
    internal static readonly System.Windows.DependencyProperty RowSelectedProperty =
        System.Windows.DependencyProperty.Register(
            "RowSelected",
            typeof(bool),
            typeof(TimestampBookmarkButton),
            new System.Windows.PropertyMetadata(false, static (System.Windows.DependencyObject button, System.Windows.DependencyPropertyChangedEventArgs _) =>
            {
                ((TimestampBookmarkButton)button).ShowIcon();
            }));
    internal const double Size = 22;

    private bool isSaved;
    private readonly System.Windows.Shapes.Path icon;

    public TimestampBookmarkButton()
    {
        icon = new System.Windows.Shapes.Path
        {
            Data = System.Windows.Media.Geometry.Parse("M2,1 L12,1 L12,15 L7,11 L2,15 Z"),
            Stretch = System.Windows.Media.Stretch.Uniform,
            Width = 10,
            Height = 14,
            StrokeThickness = 1.5,
        };
        Width = Height = Size;
        // Local values outrank style setters, so the RecorderToggleButton style cannot grow the
        // 22-pixel square.
        MinWidth = MinHeight = 0;
        Padding = new System.Windows.Thickness(0);
        Background = System.Windows.Media.Brushes.Transparent;
        Cursor = System.Windows.Input.Cursors.Hand;
        Content = icon;

        SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "RecorderToggleButton");
        icon.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "TelranexBrand");
        ShowIcon();
    }

    internal void SetSaved(bool saved, string timestamp)
    {
        isSaved = saved;
        // The timestamp in the name tells apart the many bookmark buttons a screen reader lists.
        var name = (saved ? Telranex.Core.Localization.Localized.T("Remove bookmark", "Rimuovi segnalibro") : Telranex.Core.Localization.Localized.T("Add bookmark", "Aggiungi segnalibro")) +
                   " · " + timestamp;
        ToolTip = name;
        System.Windows.Automation.AutomationProperties.SetName(this, name);
        if (saved)
        {
            icon.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "TelranexBrand");
        }
        else
        {
            icon.Fill = System.Windows.Media.Brushes.Transparent;
        }

        ShowIcon();
    }

    private void ShowIcon()
    {
        // Hidden by opacity rather than visibility, so the ribbon keeps its slot and the times
        // stay aligned. Hit testing goes off with it, so an invisible button cannot be clicked.
        var show = isSaved || (bool)GetValue(RowSelectedProperty);
        Opacity = show ? 1 : 0;
        IsHitTestVisible = show;
    }
}

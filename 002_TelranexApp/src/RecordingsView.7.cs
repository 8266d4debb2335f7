using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Telranex.Core;
using Telranex.Core.Localization;
using Telranex.Core.Processing;
using Microsoft.Win32;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Size = System.Windows.Size;

namespace Telranex.App;

internal sealed partial class RecordingsView : UserControl, IDisposable
{
    private sealed partial class ListenAction
    {
        internal void SetListening(bool active)
        {
            listening = active;
            var label = active
                ? Localized.T("Stop", "Ferma")
                : Localized.T("Listen to voice", "Ascolta voce");
            button.Content = ActionLabel(active ? "\uE71A" : "\uE768", label, "TelranexBrand");
            AutomationProperties.SetName(button, label);
            // Missing audio takes precedence over an invalid range in the tooltip. The automation
            // name always stays the action label.
            button.ToolTip = !hasAudio
                ? Localized.T("The audio was not kept for this recording.", "L'audio di questa registrazione non è stato conservato.")
                : !validRange
                    ? Localized.T("No audio excerpt is available.", "Nessun estratto audio disponibile.")
                    : label;
        }
    }

    private enum Editing
    {
        Nothing,
        Summary,
        Transcript,
    }
}

internal sealed class RecordingTitleReveal
{
    private readonly int[] textElements;
    private readonly TimeSpan duration;
    /// <summary>
    /// The start is fixed at construction, so a later ApplyTo resumes mid-reveal instead of
    /// restarting.
    /// </summary>
    private readonly long started = Stopwatch.GetTimestamp();

    internal RecordingTitleReveal(string title)
    {
        Title = title;
        textElements = StringInfo.ParseCombiningCharacters(title);
        // 16 ms per text element, clamped to 160–460 ms. Five elements get 160 ms; forty get 460
        // ms.
        duration = TimeSpan.FromMilliseconds(Math.Clamp(textElements.Length * 16, 160, 460));
    }

    internal string Title { get; }

    internal bool IsRunning => Stopwatch.GetElapsedTime(started) < duration;

    internal void ApplyTo(TextBlock label)
    {
        var elapsed = Stopwatch.GetElapsedTime(started);
        // Below two elements there is nothing to step through. With animations off or time up, the
        // label keeps its own text.
        if (!SystemParameters.ClientAreaAnimation || elapsed >= duration || textElements.Length < 2)
            return;
        var animation = new StringAnimationUsingKeyFrames
            {
                Duration = duration - elapsed,
                FillBehavior = FillBehavior.Stop,
            };

        // Rendering/input hitches can be longer than one 16 ms text element.
        // Always resume at the current wall-clock prefix, then fill the
        // remaining schedule with a constant CHARACTERS-per-SECOND keyframe
        // spacing. A proportional split between odd code-point boundaries
        // leaves alternate titles visibly stepping, especially with surrogate
        // pairs/grapheme clusters.
        var firstLength = (int)(elapsed.Ticks * textElements.Length / duration.Ticks) + 1;
        for (var count = firstLength; count <= textElements.Length; count++)
        {
            // Each entry is the start index of a text element, so a prefix of count elements ends
            // where the next one starts. The final prefix is the whole title.
            var end = count == textElements.Length ? Title.Length : textElements[count];
            // Keyframe for count elements is due at duration*(count-1)/N, shifted by elapsed. With
            // N=10, 160 ms and 40 ms elapsed, count 3 is due at 32-40 ms, clamped to 0, and count
            // 4 at 8 ms.
            var due = duration.Ticks * (count - 1L) / textElements.Length - elapsed.Ticks;
            animation.KeyFrames.Add(new DiscreteStringKeyFrame(
                Title[..end],
                KeyTime.FromTimeSpan(TimeSpan.FromTicks(Math.Max(0L, due)))));
        }
        label.BeginAnimation(TextBlock.TextProperty, animation);
    }
}
/// <summary>Clips direct mouse-over scrolling within the transcript header.</summary>
/// <remarks>
/// Measure gives layout/hit containment an exact width while allowing the
/// visual to overflow; that overflow is clipped to the viewport across its
/// full height.
/// </remarks>
internal sealed class RecordingTitleViewport : Decorator
{
    private readonly TextBlock title;
    private readonly TranslateTransform offset = new();
    private bool scrolling;
    private double scrollDistance;

    public RecordingTitleViewport(TextBlock title)
    {
        this.title = title;
        title.RenderTransform = offset;
        ClipToBounds = true;
        Child = title;
    }

    public void SetHovered(bool hovered)
    {
        var scroll = hovered && SystemParameters.ClientAreaAnimation;
        if (scrolling == scroll)
            return;
        scrolling = scroll;
        title.TextTrimming = scrolling ? TextTrimming.None : TextTrimming.CharacterEllipsis;
        if (!scrolling)
            SetScrollDistance(0);
        InvalidateMeasure();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Infinite width while scrolling makes DesiredSize the full text width, which is the
        // overflow source.
        title.Measure(scrolling
            ? new(double.PositiveInfinity, availableSize.Height)
            : availableSize);
        // The reported width never exceeds the available width, so the header layout does not
        // grow.
        return new(Math.Min(availableSize.Width, title.DesiredSize.Width), title.DesiredSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var contentWidth = scrolling
            ? Math.Max(finalSize.Width, title.DesiredSize.Width)
            : finalSize.Width;
        title.Arrange(new(0, 0, contentWidth, finalSize.Height));
        SetScrollDistance(contentWidth - finalSize.Width);
        return finalSize;
    }

    private void SetScrollDistance(double distance)
    {
        // Arrange runs repeatedly; restarting an unchanged animation would snap the title back to
        // the start.
        if (scrollDistance == distance)
            return;
        scrollDistance = distance;
        // Null removes the animation, returning X to 0.
        offset.BeginAnimation(TranslateTransform.XProperty, distance <= 0
            ? null
            : new DoubleAnimation(0, -distance, TimeSpan.FromSeconds(Math.Max(.25, distance / 55)))
            {
                BeginTime = TimeSpan.FromMilliseconds(350),
            });
    }
}

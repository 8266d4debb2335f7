using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Telranex.App;

/// The recording indicator: a ring of short lines that swell with the voice around a disc with a stop
/// mark in the middle, in one set of colours while recording and another while paused. Vector marks, so
/// it stays sharp at any scale; the colours are the app's theme resources, so it follows the theme
/// without being rebuilt.
internal sealed class RecordingMeter : Viewbox
{
    /// <summary>
    /// Every bar is rotated by 360/44 degrees more than the previous one, so they are spread evenly
    /// around the whole circle.
    /// </summary>
    private const int BarCount = 44;
    private const double Center = 50, InnerRadius = 34;
    private readonly Rectangle[] bars = new Rectangle[BarCount];
    private readonly RotateTransform[] turns = new RotateTransform[BarCount];
    private readonly Ellipse disk = new() { Width = 58, Height = 58 };
    private readonly Rectangle stop = new() { Width = 18, Height = 18, RadiusX = 3, RadiusY = 3 };
    /// <summary>
    /// Null until the first Update, so the first call always sets the colours.
    /// </summary>
    private bool? pausedState;

    public RecordingMeter()
    {
        Width = Height = 64;
        // It sits over other controls, and this lets clicks go through to them.
        IsHitTestVisible = false;     // it only shows the state; it never takes the mouse
        var canvas = new Canvas { Width = 100, Height = 100 };
        for (int i = 0; i < BarCount; i++)
        {
            turns[i] = new RotateTransform(i * 360.0 / BarCount);
            var bar = new Rectangle { Width = 3, RadiusX = 1.5, RadiusY = 1.5, RenderTransform = turns[i] };
            bars[i] = bar;
            Canvas.SetLeft(bar, Center - bar.Width / 2);
            canvas.Children.Add(bar);
        }
        Canvas.SetLeft(disk, Center - disk.Width / 2);
        Canvas.SetTop(disk, Center - disk.Height / 2);
        canvas.Children.Add(disk);
        Canvas.SetLeft(stop, Center - stop.Width / 2);
        Canvas.SetTop(stop, Center - stop.Height / 2);
        canvas.Children.Add(stop);
        Child = canvas;
        Update(0, paused: false);
    }

    /// Redraws the indicator to the current level (0..1); all it does is resize a few shapes.
    public void Update(double level, bool paused)
    {
        // Resource references are set only when the state changes, not on every frame; the theme
        // brushes then follow theme changes on their own.
        if (pausedState != paused)
        {
            pausedState = paused;
            string tone = paused ? "TelranexWarn" : "TelranexRecord";
            disk.SetResourceReference(Shape.FillProperty, paused ? "TelranexWarnSoft" : "TelranexRecordSoft");
            stop.SetResourceReference(Shape.FillProperty, paused ? "TelranexInk" : "TelranexRecord");
            foreach (Rectangle bar in bars) bar.SetResourceReference(Shape.FillProperty, tone);
        }

        // Speech is usually far below full level, so the level is stretched before it sets the length
        // of the lines, with a floor so the ring never disappears.
        double emphasis = Math.Clamp(0.1 + (level - 0.1) * 2.2, 0.1, 1), t = Environment.TickCount64 / 260.0;
        for (int i = 0; i < BarCount; i++)
        {
            // Each bar is out of phase by 1.7 radians and the phase moves with time, so the ring
            // ripples even when the level holds still; the factor stays between 0.45 and 1.
            double wiggle = 0.45 + 0.55 * Math.Abs(Math.Sin(i * 1.7 + t));
            // Paused, every bar is held at the 4-unit minimum.
            double length = 4 + (paused ? 0 : emphasis * 13 * wiggle);
            bars[i].Height = length;
            // The bottom of the bar sits 16 units from the top, which is 34 (InnerRadius) above
            // the centre at 50.
            Canvas.SetTop(bars[i], 16 - length);      // grows outward from the rim, whatever its height
            turns[i].CenterX = bars[i].Width / 2;
            // The pivot is the canvas centre written relative to the bar, so the rotation turns
            // the bar around the disc.
            turns[i].CenterY = InnerRadius + length;
        }
    }
}

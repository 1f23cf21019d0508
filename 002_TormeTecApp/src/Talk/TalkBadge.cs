/*
 * A small rounded WPF badge with a microphone glyph and four bars whose heights track the most
 * recent voice levels. Push shifts the level history one place left, appends the newest value
 * clamped to 0..1, and relayouts; Reset zeroes every level and relayouts. The badge starts hidden
 * and takes no hit tests.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

using Color = System.Windows.Media.Color;
using Rectangle = System.Windows.Shapes.Rectangle;
using FontFamily = System.Windows.Media.FontFamily;

namespace TormeTec.App.Talk;

using Canvas = System.Windows.Controls.Canvas;

/// <summary>
/// What listening looks like: a microphone and bars beside it that move with the voice, so
/// speaking visibly does something.
/// </summary>
sealed class TalkBadge : Border
{
    /// <summary>
    /// Bar heights run from BarLeast (3) at level 0 to BarMost (14) at level 1.
    /// </summary>
    const double BarWidth = 3, BarGap = 2.5, BarMost = 14, BarLeast = 3;

    readonly Rectangle[] bars = new Rectangle[4];
    /// <summary>
    /// levels[i] drives bars[i], with the oldest at index 0 and the newest last, so the motion
    /// scrolls leftward.
    /// </summary>
    readonly float[] levels = new float[4];

    public TalkBadge()
    {
        Width = 58;
        Height = 26;
        CornerRadius = new CornerRadius(13);
        Background = new SolidColorBrush(Color.FromArgb(0xDB, 0x14, 0x14, 0x14));
        BorderBrush = new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF));
        BorderThickness = new Thickness(0.5);
        IsHitTestVisible = false;
        Visibility = Visibility.Hidden;
        // It takes no clicks; it announces itself instead.
        AutomationProperties.SetName(this, "Listening");

        var canvas = new Canvas();
        canvas.Children.Add(new TextBlock
        {
            Text = "\uE720",
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x52, 0x4D)),
            Margin = new Thickness(9, 5.5, 0, 0),
        });
        for (int i = 0; i < bars.Length; i++)
            canvas.Children.Add(bars[i] = new Rectangle
            {
                Width = BarWidth, RadiusX = BarWidth / 2, RadiusY = BarWidth / 2,
                Fill = new SolidColorBrush(Color.FromArgb(0xF2, 0xFF, 0xFF, 0xFF)),
            });
        Child = canvas;
        Layout();
    }

    /// <summary>One frame of the voice.</summary>
    public void Push(float level)
    {
        // Example: {0.1, 0.2, 0.3, 0.4} then Push(0.9) gives {0.2, 0.3, 0.4, 0.9}.
        Array.Copy(levels, 1, levels, 0, levels.Length - 1);
        levels[^1] = Math.Clamp(level, 0, 1);
        Layout();
    }

    public void Reset()
    {
        Array.Clear(levels);
        Layout();
    }

    /// <summary>Bar heights.</summary>
    public IReadOnlyList<float> Levels => levels;

    void Layout()
    {
        // Bars start right of the glyph and step 5.5 apart (width 3 plus gap 2.5), so the lefts
        // are 28.5, 34, 39.5 and 45.
        double x = 28.5;
        for (int i = 0; i < bars.Length; i++)
        {
            // Level 0.5 gives 3 + 11 × 0.5 = 8.5, which Math.Round takes to the even 8.
            double height = Math.Round(BarLeast + (BarMost - BarLeast) * levels[i]);
            bars[i].Height = height;
            Canvas.SetLeft(bars[i], x);
            // Centres the bar within the badge height less one: a height of 8 gives (25 − 8) / 2 =
            // 8.5, rounded to 8.
            Canvas.SetTop(bars[i], Math.Round((Height - 1 - height) / 2));
            x += BarWidth + BarGap;
        }
    }
}

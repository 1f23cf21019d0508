/*
 * Draws a thick accent ring, padded out from the edges, around one control at a time as an
 * adorner. A single static current holds the ring. Show removes any old ring before adding a new
 * one, Hide removes it, and Away only hides or shows it in place.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TormeTec.App.Canvas;

/// A ring around a control, for the tour.
internal sealed class TourRing : Adorner
{
    static readonly Color Accent = Color.FromRgb(10, 132, 255);
    static TourRing? current;

    public static void Away(bool away)
    { if (current != null) current.Visibility = away ? Visibility.Hidden : Visibility.Visible; }

    public static bool Shown => current != null;

    TourRing(UIElement target)
        : base(target)
    {
        // The ring takes no hits, so clicks still reach the control beneath it.
        IsHitTestVisible = false;
        Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Accent, BlurRadius = 8, ShadowDepth = 0, Opacity = 0.7 };
        if (PulseOn)
        {
            var pulse = new DoubleAnimation(1, 0.45, TimeSpan.FromSeconds(0.9)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
            BeginAnimation(OpacityProperty, pulse);
        }
    }

    /// Override for tests. Null means follow the OS.
    internal static bool? AnimationsForTest { get; set; }

    /// <summary>
    /// The test override wins when it is set. Otherwise pulsing needs client area animation on and
    /// autopilot off, because ?? binds more loosely than &amp;&amp;.
    /// </summary>
    static bool PulseOn => AnimationsForTest ?? SystemParameters.ClientAreaAnimation && !Updates.IsAutopilot;

    public static bool Pulsing => current != null && current.HasAnimatedProperties;

    /// Put a ring around this control.
    public static void Show(UIElement target)
    {
        Hide();
        var layer = AdornerLayer.GetAdornerLayer(target);
        // With no adorner layer, nothing is shown and current stays null.
        if (layer == null) return;
        current = new TourRing(target);
        layer.Add(current);
    }

    public static void Hide()
    {
        if (current == null) return;
        AdornerLayer.GetAdornerLayer(current.AdornedElement)?.Remove(current);
        current = null;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var e = AdornedElement;
        var size = e.RenderSize;
        const double pad = 5;
        var box = new Rect(-pad, -pad, size.Width + pad * 2, size.Height + pad * 2);
        // Round ends for buttons and pills.
        var corner = Math.Min(18, Math.Min(box.Width, box.Height) * 0.3);
        dc.DrawRoundedRectangle(null, new Pen(new SolidColorBrush(Accent), 3), box, corner, corner);
    }
}

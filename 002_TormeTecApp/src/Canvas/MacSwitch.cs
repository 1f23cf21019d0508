using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using TormeTec.App.Native;

namespace TormeTec.App.Canvas;

/// <summary>A Mac switch: the knob slides along a rounded track.</summary>
internal sealed class MacSwitch : ToggleButton
{
    public const double TrackWidth = 38;
    public const double TrackHeight = 22;
    public const double KnobWidth = 22;
    public const double KnobHeight = 18;
    public const double KnobInset = 2;

    readonly Border track;
    readonly Border knob;
    readonly TranslateTransform slide;
    readonly SolidColorBrush fill;
    Theme theme = Theme.Current;
    static readonly Duration Slide = new(TimeSpan.FromMilliseconds(160));

    public MacSwitch()
    {
        Focusable = true;
        // The focus ring's radius is half the track height, matching the pill's rounded ends.
        FocusVisualStyle = KeyboardReach.Ring(TrackHeight / 2);
        Cursor = System.Windows.Input.Cursors.Hand;
        // The size is set explicitly: left as Auto inside a panel whose width is unbounded,
        // the switch would measure 0x0.
        Width = TrackWidth;
        Height = TrackHeight;
        VerticalAlignment = VerticalAlignment.Center;
        track = new Border { Width = TrackWidth, Height = TrackHeight, CornerRadius = new CornerRadius(TrackHeight / 2),
            BorderThickness = new Thickness(0.5) };
        knob = new Border
        {
            Width = KnobWidth, Height = KnobHeight, CornerRadius = new CornerRadius(KnobHeight / 2),
            Background = Brushes.White, HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(KnobInset, 0, 0, 0),
            Effect = new DropShadowEffect { BlurRadius = 3, ShadowDepth = 1, Direction = 270, Opacity = 0.22 }
        };
        slide = new TranslateTransform();
        knob.RenderTransform = slide;
        fill = new SolidColorBrush();
        track.Background = fill;
        track.Child = knob;
        // The template is only a ContentPresenter, so none of ToggleButton's own chrome is drawn;
        // the track, passed in as Content, is the whole look.
        Template = new ControlTemplate(typeof(ToggleButton))
        {
            VisualTree = new FrameworkElementFactory(typeof(ContentPresenter))
        };
        Content = track;
        IsChecked = false;
        // Every change of state repaints: the colour and the knob always agree with IsChecked.
        IsEnabledChanged += (_, _) => Paint(animate: false);
        MouseEnter += (_, _) => Paint(animate: false);   // the warmer track says "this one"
        MouseLeave += (_, _) => Paint(animate: false);
        Paint(animate: false);
    }

    /// <summary>The spot the knob rests at when on.</summary>
    static double OnX => TrackWidth - KnobWidth - 2 * KnobInset;

    /// <summary>How far the knob has slid along the track, in the control's own units.</summary>
    public double KnobX => slide.X;

    /// <summary>Repaints under another theme.</summary>
    public void Apply(Theme t)
    {
        theme = t;
        Paint(animate: false);
    }

    protected override void OnChecked(RoutedEventArgs e)
    {
        base.OnChecked(e);
        // Before the switch is loaded, a change jumps straight to its state instead of sliding.
        Paint(animate: IsLoaded);
    }

    protected override void OnUnchecked(RoutedEventArgs e)
    {
        base.OnUnchecked(e);
        Paint(animate: IsLoaded);
    }

    /// <summary>The track's colour for every situation: on, hovered on, off, and hovered off.</summary>
    public static Color TrackColor(Theme t, bool on, bool hot)
    {
        if (!on)
            return t.Dark
                ? Color.FromArgb(hot ? (byte)0x4D : (byte)0x3D, 255, 255, 255)
                : Color.FromArgb(hot ? (byte)0x2E : (byte)0x22, 0, 0, 0);
        if (!hot) return t.Accent;
        // The accent a touch deeper on hover, whatever the accent is.
        return Mix(t.Accent, Colors.Black, 0.08);
    }

    /// <summary>
    /// Each channel moves a fraction f of the way from a to b. With black and f = 0.08, 255 becomes
    /// 234. Alpha is not carried, so the result is always opaque.
    /// </summary>
    static Color Mix(Color a, Color b, double f)
        => Color.FromRgb((byte)(a.R + (b.R - a.R) * f), (byte)(a.G + (b.G - a.G) * f), (byte)(a.B + (b.B - a.B) * f));

    void Paint(bool animate)
    {
        bool on = IsChecked == true;
        // The hover colour only applies while the switch is enabled.
        var color = TrackColor(theme, on, IsMouseOver && IsEnabled);
        // On, the knob slides 38 − 22 − 2·2 = 12. Starting from its 2 px margin, it ends with a 2
        // px gap at the right.
        double x = on ? OnX : 0;
        track.BorderBrush = Theme.B(theme.Dark ? Color.FromArgb(0x1A, 255, 255, 255) : Color.FromArgb(0x12, 0, 0, 0));
        // A disabled switch is drawn at 45% opacity, not with separate colours.
        Opacity = IsEnabled ? 1 : 0.45;
        if (animate)
        {
            // Colour and position as one: they never reach their homes at different moments.
            fill.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(color, Slide));
            slide.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(x, Slide)
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            });
        }
        else
        {
            // Running animations are dropped first, so the values set here take hold.
            fill.BeginAnimation(SolidColorBrush.ColorProperty, null);
            slide.BeginAnimation(TranslateTransform.XProperty, null);
            fill.Color = color;
            slide.X = x;
        }
    }

    /// <summary>The colour the track settles at for its state, unhovered.</summary>
    public System.Windows.Media.Color TrackNow => TrackColor(theme, IsChecked == true, false);
}

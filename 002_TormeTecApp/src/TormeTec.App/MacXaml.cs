using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TormeTec.App.Canvas;
using Style = System.Windows.Style;

namespace TormeTec.App;

/// <summary>
/// What the Mac toolkit's scrollbars do, to the point of showing. Not at
/// load, narrower on the very rest, and wider the instant one could be
/// grabbed, with no animation of the width: overlay scrollers just
/// reappear, faded back out a second after the scrolling stops.
///
/// Achieved by restyling WPF's <c>ScrollViewer</c> template. Stateless
/// triggers can't say when the bars should show, so the viewer keeps a
/// thin fader of its own.
/// </summary>
internal static class MacScroll
{
    /// <summary>
    /// How long the bars stay up after the scrolling stops.
    /// </summary>
    public static readonly TimeSpan Linger = TimeSpan.FromSeconds(1);

    /// <summary>The grey of the system scroller on a light surface.</summary>
    private static readonly Color OnLight = Color.FromArgb(0x73, 0, 0, 0);

    /// <summary>And on a dark one.</summary>
    private static readonly Color OnDark = Color.FromArgb(0x80, 0xFF, 0xFF, 0xFF);

    /// <summary>
    /// The {IDLE}, {HOVER} and {STRIP} tokens are replaced with numbers before parsing and are not
    /// markup extensions. Both bars start at opacity 0 and ignore hit testing, so nothing shows or
    /// can be grabbed at load. Tag="mac" is the mark Bars looks for. The vertical track is reversed
    /// so that its minimum sits at the top.
    /// </summary>
    private const string TemplateXaml = """
        <ControlTemplate TargetType="ScrollViewer" xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                         xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
          <Grid Background="{TemplateBinding Background}">
            <ScrollContentPresenter x:Name="PART_ScrollContentPresenter" Margin="{TemplateBinding Padding}"
                                    CanContentScroll="{TemplateBinding CanContentScroll}" />
            <ScrollBar x:Name="PART_VerticalScrollBar" Tag="mac" OverridesDefaultStyle="True" Orientation="Vertical"
                       HorizontalAlignment="Right" Width="{STRIP}" MinWidth="0" Margin="0,6,2,6" Opacity="0" IsHitTestVisible="False"
                       Foreground="#73000000" Cursor="Arrow" Minimum="0"
                       Maximum="{TemplateBinding ScrollableHeight}" Value="{TemplateBinding VerticalOffset}"
                       ViewportSize="{TemplateBinding ViewportHeight}" Visibility="{TemplateBinding ComputedVerticalScrollBarVisibility}">
              <ScrollBar.Template>
                <ControlTemplate TargetType="ScrollBar">
                  <Track x:Name="PART_Track" IsDirectionReversed="True">
                    <Track.Thumb>
                      <Thumb OverridesDefaultStyle="True" MinHeight="28" Background="{TemplateBinding Foreground}">
                        <Thumb.Template>
                          <ControlTemplate TargetType="Thumb">
                            <Grid Background="Transparent">
                              <Border x:Name="knob" Width="{IDLE}" HorizontalAlignment="Right" CornerRadius="5" Background="{TemplateBinding Background}" />
                            </Grid>
                            <ControlTemplate.Triggers>
                              <Trigger Property="IsMouseOver" Value="True"><Setter TargetName="knob" Property="Width" Value="{HOVER}" /></Trigger>
                              <Trigger Property="IsDragging" Value="True"><Setter TargetName="knob" Property="Width" Value="{HOVER}" /></Trigger>
                            </ControlTemplate.Triggers>
                          </ControlTemplate>
                        </Thumb.Template>
                      </Thumb>
                    </Track.Thumb>
                  </Track>
                </ControlTemplate>
              </ScrollBar.Template>
            </ScrollBar>
            <ScrollBar x:Name="PART_HorizontalScrollBar" Tag="mac" OverridesDefaultStyle="True" Orientation="Horizontal"
                       VerticalAlignment="Bottom" Height="{STRIP}" MinHeight="0" Margin="6,0,6,2" Opacity="0" IsHitTestVisible="False"
                       Foreground="#73000000" Cursor="Arrow" Minimum="0"
                       Maximum="{TemplateBinding ScrollableWidth}" Value="{TemplateBinding HorizontalOffset}"
                       ViewportSize="{TemplateBinding ViewportWidth}" Visibility="{TemplateBinding ComputedHorizontalScrollBarVisibility}">
              <ScrollBar.Template>
                <ControlTemplate TargetType="ScrollBar">
                  <Track x:Name="PART_Track">
                    <Track.Thumb>
                      <Thumb OverridesDefaultStyle="True" MinWidth="28" Background="{TemplateBinding Foreground}">
                        <Thumb.Template>
                          <ControlTemplate TargetType="Thumb">
                            <Grid Background="Transparent">
                              <Border x:Name="knob" Height="{IDLE}" VerticalAlignment="Bottom" CornerRadius="5" Background="{TemplateBinding Background}" />
                            </Grid>
                            <ControlTemplate.Triggers>
                              <Trigger Property="IsMouseOver" Value="True"><Setter TargetName="knob" Property="Height" Value="{HOVER}" /></Trigger>
                              <Trigger Property="IsDragging" Value="True"><Setter TargetName="knob" Property="Height" Value="{HOVER}" /></Trigger>
                            </ControlTemplate.Triggers>
                          </ControlTemplate>
                        </Thumb.Template>
                      </Thumb>
                    </Track.Thumb>
                  </Track>
                </ControlTemplate>
              </ScrollBar.Template>
            </ScrollBar>
          </Grid>
        </ControlTemplate>
        """;

    /// <summary>The knob's thickness at rest.</summary>
    public const double Idle = 6;

    /// <summary>The knob's thickness under the pointer or while dragged.</summary>
    public const double Hover = 10;

    /// <summary>The bar's thickness: wide enough for the grown knob plus its margin.</summary>
    public const double Strip = 12;

    /// <summary>
    /// Sets the style as the implicit <c>ScrollViewer</c> style of these
    /// resources, so that every scroll view under them gets the same bar
    /// rather than WPF's wide, permanently grey one.
    /// </summary>
    public static void Install(ResourceDictionary resources)
        => resources[typeof(ScrollViewer)] = Style();

    /// <summary>The shared style, built once ever.</summary>
    private static Style? style;

    /// <summary>
    /// The shared style: the template below, and a fader attached to every
    /// <c>ScrollViewer</c> as it loads.
    /// </summary>
    public static Style Style()
    {
        // Built once and then shared, so every installed dictionary hands out the same sealed
        // instance.
        if (style != null) return style;
        var s = new Style(typeof(ScrollViewer));
        s.Setters.Add(new Setter(Control.TemplateProperty, Template()));
        // The fader is attached on Loaded, which fires again whenever the viewer re-enters the
        // tree; Attach ignores the repeats.
        s.Setters.Add(new EventSetter(FrameworkElement.LoadedEvent,
            new RoutedEventHandler((o, _) => { if (o is ScrollViewer sv) Attach(sv); })));
        // A sealed style cannot be changed afterwards, which is what lets one instance serve every
        // dictionary.
        s.Seal();
        return style = s;
    }

    /// <summary>
    /// One <c>ScrollViewer.Template</c> every viewer here shares: WPF's
    /// <c>ScrollViewer</c>/<c>ScrollBar</c>/<c>Thumb</c> controls and the
    /// caller's content presenter, with the two bars restyled into
    /// overlay scrollers - transparent, Ink on pointer entry, the
    /// 6px/10px knob - instead of WPF's wide grey
    /// ones. Drops each bar's repeat buttons.
    /// </summary>
    public static ControlTemplate Template()
        => template ??= (ControlTemplate)XamlReader.Parse(TemplateXaml
            .Replace("{IDLE}", Idle.ToString(CultureInfo.InvariantCulture))
            .Replace("{HOVER}", Hover.ToString(CultureInfo.InvariantCulture))
            .Replace("{STRIP}", Strip.ToString(CultureInfo.InvariantCulture)));

    /// <summary>The template, built on first use: every viewer shares one.</summary>
    private static ControlTemplate? template;

    /// <summary>
    /// The fader behind this viewer, created on first contact.
    /// </summary>
    public static void Attach(ScrollViewer sv)
    {
        // Without this check a second Loaded would add a second fader, and the viewer's events
        // would be handled twice.
        if (sv.GetValue(FaderProperty) != null) return;
        sv.SetValue(FaderProperty, new Fader(sv));
    }

    /// <summary>Shows this viewer's bars.</summary>
    public static void Wake(ScrollViewer sv) => Of(sv).Wake();

    /// <summary>Hides them again, unless the pointer or a knob says otherwise.</summary>
    public static void Rest(ScrollViewer sv) => Of(sv).Rest();

    /// <summary>Whether this viewer's bars are up - for the swipe, which starts them fading if they aren't.</summary>
    public static bool Showing(ScrollViewer sv) => Of(sv).Shown;

    /// <summary>
    /// Attaches on demand, so Wake, Rest and Showing work even before the viewer has loaded.
    /// </summary>
    private static Fader Of(ScrollViewer sv)
    {
        Attach(sv);
        return (Fader)sv.GetValue(FaderProperty);
    }

    /// <summary>The bars this viewer's template holds, those restyled here.</summary>
    public static IEnumerable<ScrollBar> Bars(ScrollViewer sv)
    {
        // A viewer with no template yields nothing. The Tag check skips bars with the same part
        // names that this template did not create.
        foreach (var name in new[] { "PART_VerticalScrollBar", "PART_HorizontalScrollBar" })
            if (sv.Template?.FindName(name, sv) is ScrollBar bar && bar.Tag is string tag && tag == "mac")
                yield return bar;
    }

    /// <summary>
    /// Stored on the viewer itself, so each viewer has its own fader and keeps it for as long as
    /// the viewer lives.
    /// </summary>
    private static readonly DependencyProperty FaderProperty =
        DependencyProperty.RegisterAttached("MacFader", typeof(Fader),
            typeof(MacScroll), new PropertyMetadata(null));

    /// <summary>
    /// One viewer's bars: woken by its ScrollChanged and the pointer, and
    /// whether they're up now - whose end is decided on the timer, not
    /// the pointer, so that a manoeuvre up the bar still finds it showing.
    /// </summary>
    private sealed class Fader
    {
        private readonly ScrollViewer sv;
        private readonly DispatcherTimer timer;

        public bool Shown { get; private set; }

        public Fader(ScrollViewer sv)
        {
            this.sv = sv;
            // At Background priority the tick waits behind input and rendering, so hiding never
            // competes with scrolling.
            timer = new DispatcherTimer(DispatcherPriority.Background, sv.Dispatcher) { Interval = Linger };
            timer.Tick += (_, _) => Rest();
            sv.ScrollChanged += (_, e) => {
                // ScrollChanged bubbles up from nested viewers, and only this viewer's own
                // scrolling should wake its bars.
                if (e.OriginalSource != sv) return;
                // Extent and viewport changes also raise ScrollChanged with zero offset change;
                // those do not count as scrolling.
                if (e.VerticalChange != 0 || e.HorizontalChange != 0) Wake();
            };
            sv.MouseEnter += (_, _) => Wake();
            // Restarting rather than resting keeps the bars up for a full Linger after the pointer
            // leaves.
            sv.MouseLeave += (_, _) => { timer.Stop(); timer.Start(); };
        }

        public void Wake()
        {
            // When both bars are collapsed because the content fits, there is nothing to show:
            // Shown and the timer are left as they are.
            if (!MacScroll.Bars(sv).Any(b => b.Visibility == Visibility.Visible)) return;
            // The ink is picked again on each wake because the background behind the viewer may
            // have changed. It is frozen so both bars share one brush.
            var ink = new SolidColorBrush(OnDarkPanel(sv) ? OnDark : OnLight);
            ink.Freeze();
            foreach (var b in MacScroll.Bars(sv))
            {
                b.Foreground = ink;
                // Hit testing is on only while shown, so a hidden bar never takes clicks meant for
                // the content at the edge.
                b.IsHitTestVisible = true;
                Fade(b, 1, 0.12);
            }
            Shown = true;
            // Stop then Start restarts the countdown from zero, so each scroll pushes the hide a
            // second further away.
            timer.Stop();
            timer.Start();
        }

        public void Rest()
        {
            // When the pointer is over the viewer or a knob is dragged, this returns with the
            // timer stopped. The bars then stay up until MouseLeave or the next Wake starts the
            // countdown again.
            timer.Stop();
            if (sv.IsMouseOver || MacScroll.Bars(sv).Any(b => b.Track?.Thumb?.IsDragging is true)) return;
            foreach (var b in MacScroll.Bars(sv))
            {
                b.IsHitTestVisible = false;
                Fade(b, 0, 0.35);
            }
            Shown = false;
        }

        /// <summary>Fades a bar to <paramref name="to"/>; a bar that isn't visible jumps there at once.</summary>
        private static void Fade(ScrollBar bar, double to, double seconds)
        {
            // Clearing the animation drops its held value; without that, the local Opacity set
            // here would stay hidden behind the animation's last frame.
            if (!bar.IsVisible) { bar.BeginAnimation(UIElement.OpacityProperty, null); bar.Opacity = to; return; }
            // The animation starts from the current animated value, so a fade interrupted halfway
            // carries on from where it is.
            bar.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(to, TimeSpan.FromSeconds(seconds))
                { EasingFunction = new QuadraticEase() });
        }
    }

    /// <summary>
    /// Whether the nearest mostly opaque background behind this element is
    /// dark, under the Rec. 709 weighting of what reads as light; the
    /// theme's answer where no such background is found.
    /// </summary>
    public static bool OnDarkPanel(DependencyObject d)
    {
        // Each step takes the visual parent and falls back to the logical parent where there is
        // none. Non-visual objects are walked through the logical tree only.
        for (DependencyObject? o = d; o != null; o = o is Visual ? VisualTreeHelper.GetParent(o) ?? LogicalTreeHelper.GetParent(o) : LogicalTreeHelper.GetParent(o))
            if ((o is Panel p ? p.Background : o is Border b ? b.Background : o is Control c ? c.Background : null) is SolidColorBrush sc && sc.Color.A >= 160)
                return 0.2126 * sc.Color.R + 0.7152 * sc.Color.G + 0.0722 * sc.Color.B < 128;
        return Theme.Current.Dark;
    }
}

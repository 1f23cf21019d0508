/*
 * Posts the window's background notifications (update ready, limits, plan, projects, devices) onto
 * the UI dispatcher, and builds the account card that shows sync standing. CardView condenses a
 * sync standing into a status line, synced and syncing flags, and an optional progress fraction.
 * SignedInCard.Show takes that view and swaps the status line between two stacked slots with a
 * cross-fade. It also shows the ring or spinner around the photo and sizes the progress bar. Show
 * stores the last view in `was` and the last fraction in `fraction`; the bar's SizeChanged handler
 * reads `fraction` to size the fill once layout gives the bar a width.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Net.NetworkInformation;
using System.Collections.Concurrent;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TormeTec.App.History;
using TormeTec.App.Shell;
using TormeTec.App.Talk;
using TormeTec.Core;
using SkiaSharp;

namespace TormeTec.App.Canvas;

/// <summary>The open window — the surface the user draws on.</summary>
sealed partial class CanvasWindow : Window, ITalkView
{
    private void OnFirstPaint(object? sender, EventArgs e)
    {
        // Unsubscribing first means FirstPaint runs once, on the first ContentRendered only, and
        // not on every later render.
        ContentRendered -= OnFirstPaint;
        FirstPaint();
    }

    /// <summary>Loaded, visible and not minimized.</summary>
    internal static bool IsShowing(CanvasWindow w)
        => w.IsLoaded && w.IsVisible && w.WindowState != WindowState.Minimized;

    private void OnUpdateReady()
    {
        // BeginInvoke posts to the dispatcher, so IsLoaded and IsVisible are read when the posted
        // work runs on the UI thread, not when the update event fires.
        Dispatcher.BeginInvoke(new Action(() => ShowUpdateCard(IsLoaded && IsVisible)));
    }

    /// <summary>The invite button sits closer to the ad slot while the slot shows.</summary>
    private void PlaceInvite()
    {
        invite.Margin = new Thickness(12, 0, 12, butterSlot.Visibility == Visibility.Visible ? 4 : 12);
    }

    private void OnLimitsChanged(IReadOnlyList<string> projects)
    {
        // The null-conditional skips the refresh when limitNote does not exist yet; the project
        // list itself is not passed on.
        Dispatcher.BeginInvoke(new Action(() => limitNote?.Refresh()));
    }

    private void OnPlanChanged()
    {
        Dispatcher.BeginInvoke(new Action(() => limitNote?.Refresh()));
    }

    private void OnProjectsChanged()
    {
        Dispatcher.BeginInvoke(new Action(projectStrip.Redraw));
    }

    private void OnDevicesChanged()
    {
        // The device list is reloaded before PlaceDevices and the rail reload, so both of those
        // see the fresh devices.
        OnUi(() =>
        {
            devices.Reload();
            PlaceDevices();
            rail.Reload(EntryId);
        });
    }

    private void OnDevicesSeen()
    {
        OnUi(DevicesSeen);
    }

    private void OnArchivedElsewhere(IReadOnlyList<string> names, string from)
    {
        OnUi(() => ArchivedElsewhere(names, from));
    }

    private sealed partial record Kept(string Id, Markup Markup, SKBitmap[] Images, bool Half, DateTime? Stamp);

    /// <summary>What the account card shows for one sync standing.</summary>
    internal readonly record struct CardView(string Line, string Whole,
        bool Synced, bool Syncing, double? Moved)
    {
        public static CardView Of(SyncClient c) => Of(c.Stands);
        public static CardView Of(SyncClient.Standing s)
        {
            bool uploading = s.Now == SyncClient.Status.Syncing;
            // A fraction exists only while syncing and only with a positive total. For example, 30
            // of 120 gives 0.25, and 150 of 120 clamps to 1. A zero total gives null, which makes
            // Show fall back to the spinner.
            double? moved = uploading && s.Progress is { Item2: > 0 } p
                ? Math.Clamp((double) p.Item1 / p.Item2, 0, 1) : null;
            // Synced is true only for the Idle status, which is what puts the tick in front of the
            // line.
            return new(s.CardLine, s.StatusLine, s.Now == SyncClient.Status.Idle,
                uploading, moved);
        }

        /// <summary>
        /// The full sentence rides the tip, and never duplicates itself when the
        /// line already is it.
        /// </summary>
        public string Tip => Whole == Line ? SignedInTip : Whole;
    }

    /// <summary>
    /// The account card's contents: the user's photo, name and email, and a
    /// status line under them that cross-fades between sync states, with a ring
    /// around the photo and a bar below while an upload is in progress.
    /// </summary>
    internal sealed class SignedInCard
    {
        /// <summary>
        /// BarHeight is also the smallest fill width, so a tiny fraction still draws a short
        /// rounded stub instead of nothing.
        /// </summary>
        public const double BarHeight = 4, BarGap = 6, BarRoom = 10;
        public const double LineText = 12.5;
        public const double MinText = 9;
        public const double FadeSeconds = 0.25;
        /// <summary>
        /// TickRoom is the tick's 13 plus its 6 right margin, so a synced line fits into 230 − 19 =
        /// 211.
        /// </summary>
        public const double LineRoom = 230, TickSize = 13, TickRoom = 19;   // the tick and its gap ride with the measure

        public readonly Grid Root = new();

        private readonly FrameworkElement photo;
        public FrameworkElement Face { get; }
        /// <summary>A track, a ring that climbs with the bytes already over, and the spinner while the total is still unknown.</summary>
        private readonly System.Windows.Shapes.Ellipse track;
        private readonly System.Windows.Shapes.Path arc;
        private readonly FrameworkElement spinner;
        public string ChevronText => chevron.Text;
        private readonly TextBlock chevron;
        /// <summary>Two slots cross-dissolve.</summary>
        private LineSlot shown, other;
        /// <summary>
        /// Null until the first Show, so the first line is set without a fade.
        /// </summary>
        private CardView? was;
        private readonly Grid bar; private readonly Border fill; private double fraction;

        public bool BarShown => bar.Visibility == Visibility.Visible;
        internal FrameworkElement BarForTest => bar;

        public void Show(CardView v, bool panelOpen)
        {
            chevron.Text = panelOpen ? "\uE70E" : "\uE70D";
            var previous = was;
            was = v;
            // The line is rewritten only on the first call or when its text or synced flag
            // changes. A progress-only update leaves the text alone, so a running fade is not
            // restarted. The else binds to the inner if.
            if (previous is not { } was0 || was0.Line != v.Line || was0.Synced != v.Synced)
                if (previous != null && Fade)
                {
                    // The hidden slot takes the new text and fades in while the visible one fades
                    // out. The swap then makes `shown` name the incoming slot, so the next change
                    // writes into the one now hidden.
                    other.Set(v.Line, v.Synced);
                    other.Opacity(1, 0);
                    shown.Opacity(0, 1);
                    (shown, other) = (other, shown);
                }
                else
                {
                    // Without a fade, the text goes straight into the visible slot and the other
                    // slot is forced to opacity 0.
                    shown.Set(v.Line, v.Synced);
                    shown.Opacity(1); other.Opacity(0);
                }

            // the photo sits a little smaller while syncing
            var syncing = v.Syncing;
            photo.RenderTransform = syncing ? Smaller : Transform.Identity;
            track.Visibility = syncing ? Visibility.Visible : Visibility.Collapsed;
            // With an unknown total the track and spinner show; with a known fraction the track,
            // arc and bar show instead.
            spinner.Visibility = syncing && v.Moved == null ? Visibility.Visible : Visibility.Collapsed;
            arc.Visibility = v.Moved != null ? Visibility.Visible : Visibility.Collapsed;
            // Hidden rather than Collapsed keeps the bar's row height, so the card does not jump
            // when an upload starts or ends.
            bar.Visibility = v.Moved != null ? Visibility.Visible : Visibility.Hidden;
            if (v.Moved is not { } f) return;
            arc.Data = Ring(f); fraction = f;
            // Before layout the bar's ActualWidth is 0, so the fill is left to the SizeChanged
            // handler, which uses the stored fraction. For example, a 200-wide bar at 0.25 gets
            // 50, and at 0.01 gets max(4, 2) = 4.
            if (bar.ActualWidth > 0) fill.Width = Math.Max(BarHeight, bar.ActualWidth * f);
        }

        /// <summary>
        /// The arc starts at 12 o'clock and runs clockwise. Clamped off 0 and 1
        /// both: a full circle's arc has no start and end to connect.
        /// </summary>
        private static System.Windows.Media.Geometry Ring(double f)
        {
            const double Radius = 18, Center = 20;
            // The clamp keeps the arc short of a full turn and gives a minimum visible sliver at
            // the bottom.
            f = Math.Clamp(f, 0.03, 0.999);
            double a = f * 2 * Math.PI;
            // Sine gives x and minus cosine gives y because screen y grows downward. For example,
            // f = 0.25 gives an angle of π/2 and an end point of (38, 20), the 3 o'clock point of
            // the 40-unit box.
            var end = new System.Windows.Point(Center + Radius * Math.Sin(a), Center - Radius * Math.Cos(a));
            var fig = new System.Windows.Media.PathFigure { StartPoint = new System.Windows.Point(Center, Center - Radius) };
            // The large-arc flag turns on past one half, so a ring beyond 50% sweeps the long way
            // round.
            fig.Segments.Add(new System.Windows.Media.ArcSegment(end, new System.Windows.Size(Radius, Radius),
                0, f > 0.5, System.Windows.Media.SweepDirection.Clockwise, true));
            return new System.Windows.Media.PathGeometry(new[] { fig });
        }

        /// <summary>
        /// The lines grid is exactly this tall, so both slots sit in one fixed row and the card
        /// height does not change with the text.
        /// </summary>
        public static readonly double LineHeight = Math.Ceiling(LineText * Theme.Ui.LineSpacing);

        /// <summary>Lets a test force the fade on or off; null follows the system animation setting and the card's visibility.</summary>
        internal static bool? FadeForTest { get; set; }
        /// <summary>
        /// The card fades only when client-area animation is on and the card is visible; otherwise
        /// lines switch instantly.
        /// </summary>
        private bool Fade => FadeForTest ?? (SystemParameters.ClientAreaAnimation && Root.IsVisible);

        /// <summary>A test reads back the same numbers the screen does.</summary>
        internal (string Text, double Size, bool Fits) LineForTest
        {
            get
            {
                // This repeats Set's room calculation, so a test measures against the same width
                // the slot was fitted to.
                var room = LineRoom - (shown.Tick.Visibility == Visibility.Visible ? TickRoom : 0);
                return (shown.Text.Text, shown.Text.FontSize,
                    TextWidth(shown.Text.Text, shown.Text.FontSize) <= room
                    && shown.Text.TextWrapping == TextWrapping.NoWrap);
            }
        }
        internal (string? Entering, string Showing, bool OverOne) FadeStateForTest
            => (other.Panel.Visibility == Visibility.Visible && other.Panel.HasAnimatedProperties
                ? other.Text.Text : null, shown.Text.Text,
                Grid.GetRow(other.Panel) == Grid.GetRow(shown.Panel) && other.Panel.Margin == shown.Panel.Margin);
        /// <summary>
        /// One slot: the synced tick and the text fitted to its measure; two
        /// slots share one position so stacking them for a cross-fade is only a
        /// z-order.
        /// </summary>
        private sealed class LineSlot
        {
            /// <summary>
            /// LastChildFill lets the text take whatever width is left after the left-docked tick.
            /// </summary>
            public readonly DockPanel Panel = new() { LastChildFill = true, VerticalAlignment = VerticalAlignment.Center };
            public readonly TextBlock Text;
            public readonly FrameworkElement Tick = AccountPanel.SyncedTick(TickSize);

            public LineSlot(Brush dim)
            {
                Tick.VerticalAlignment = VerticalAlignment.Center;
                Tick.Margin = new Thickness(0, 0, 6, 0);
                DockPanel.SetDock(Tick, Dock.Left);
                Panel.Children.Add(Tick);
                Text = new TextBlock
                {
                    FontFamily = Theme.Ui, FontSize = LineText, Foreground = dim,
                    TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.None,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Panel.Children.Add(Text);
            }

            public void Set(string text, bool synced)
            {
                Tick.Visibility = synced ? Visibility.Visible : Visibility.Collapsed;
                // The room handed to FitLine shrinks by TickRoom only when the tick is visible.
                FitLine(Text, text, LineRoom - (synced ? TickRoom : 0));
            }

            /// <summary>from = null moves straight to to; otherwise ride from → to and rest there.</summary>
            public void Opacity(double to, double? from = null)
            {
                if (from is { } at)
                {
                    // The panel is made visible before animating so the fade-in can be seen. A
                    // finished animation holds its end value, so a faded-out slot stays Visible at
                    // opacity 0.
                    Panel.Visibility = Visibility.Visible;
                    Panel.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(
                        at, to, System.TimeSpan.FromSeconds(FadeSeconds)));
                    return;
                }
                // Clearing the animation first is needed because a held animated value would
                // otherwise override the local Opacity set next.
                Panel.BeginAnimation(UIElement.OpacityProperty, null);
                Panel.Opacity = to;
                // Hidden keeps the slot's layout space, as both slots share one position.
                Panel.Visibility = to > 0 ? Visibility.Visible : Visibility.Hidden;
            }
        }

        private static readonly System.Windows.Media.Color Blue = System.Windows.Media.Color.FromRgb(66, 133, 244);
        private static readonly System.Windows.Media.ScaleTransform Smaller = new(0.825, 0.825);

        public SignedInCard(AccountsLayout.Profile me, Theme theme)
        {
            var name = Theme.B(theme.Label);
            var email = Theme.B(theme.Secondary);
            // The three rows are the photo-and-name row, the status line, and the progress bar.
            Root.RowDefinitions.Add(new() { Height = GridLength.Auto });
            Root.RowDefinitions.Add(new() { Height = GridLength.Auto });
            Root.RowDefinitions.Add(new() { Height = GridLength.Auto });

            var row = new Grid();
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

            // The 40 by 40 box stacks the photo, track, arc and spinner in one cell; Face exposes
            // the whole box.
            var photoBox = new Grid { Width = 40, Height = 40, VerticalAlignment = VerticalAlignment.Center };
            Face = photoBox;
            photo = AccountPanel.Face(me, 40);
            photo.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
            photoBox.Children.Add(photo);
            track = new()     // a faint ring around the photo
            {
                Stroke = new SolidColorBrush(System.Windows.Media.Color.FromArgb(46, Blue.R, Blue.G, Blue.B)),
                StrokeThickness = 2, Margin = new Thickness(1),
                Visibility = Visibility.Collapsed, IsHitTestVisible = false,
            };
            arc = new()
            {
                Stroke = Theme.B(Blue), StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                Visibility = Visibility.Collapsed, IsHitTestVisible = false,
            };
            spinner = AccountPanel.Spinner(38, Blue);
            spinner.Margin = new Thickness();
            spinner.HorizontalAlignment = HorizontalAlignment.Center;
            spinner.Visibility = Visibility.Collapsed;
            spinner.IsHitTestVisible = false;
            photoBox.Children.Add(track);
            photoBox.Children.Add(arc);
            photoBox.Children.Add(spinner);
            row.Children.Add(photoBox);

            var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 6, 0) };
            // An empty name falls back to the email. The separate email line is then added only
            // when a name exists, so the email never appears twice.
            texts.Children.Add(new TextBlock
            {
                Text = me.Name.Length > 0 ? me.Name : me.Email,
                FontFamily = Theme.Ui, FontSize = CardName, FontWeight = FontWeights.SemiBold,
                Foreground = name, TextWrapping = TextWrapping.Wrap,
            });
            if (me.Name.Length > 0)
                texts.Children.Add(new Viewbox
                {
                    Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 1, 0, 0),
                    Child = new TextBlock {
                        Text = me.Email, FontFamily = Theme.Ui, FontSize = 12,
                        Foreground = email,
                    },
                });
            Grid.SetColumn(texts, 1);
            row.Children.Add(texts);

            // a chevron says the card opens a menu
            chevron = new TextBlock
            {
                FontFamily = Theme.Icons, FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 2, 0), Foreground = theme.Dark ? email : new SolidColorBrush(System.Windows.Media.Color.FromRgb(115, 115, 115)),
            };
            Grid.SetColumn(chevron, 2);
            row.Children.Add(chevron);
            Root.Children.Add(row);

            // `other` is added before `shown`, so `shown` starts on top; after later swaps the
            // z-order stays put and only opacity decides which line is seen.
            var lines = new Grid { Height = LineHeight, Margin = new Thickness(0, 8, 0, 0) };
            shown = new LineSlot(email);
            other = new LineSlot(email);
            other.Opacity(0);
            lines.Children.Add(other.Panel);
            lines.Children.Add(shown.Panel);
            Grid.SetRow(lines, 1);
            Root.Children.Add(lines);

            // a translucent blue trough under the progress fill
            bar = new Grid { Height = BarHeight, Margin = new Thickness(0, BarGap, 0, 0), Visibility = Visibility.Hidden };
            bar.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(2),
                Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(38, Blue.R, Blue.G, Blue.B)),
            });
            fill = new Border
            {
                CornerRadius = new CornerRadius(2), Background = Theme.B(Blue), HorizontalAlignment = HorizontalAlignment.Left,
            };
            bar.Children.Add(fill);
            // A width change recomputes the fill from the fraction stored by the last Show, with
            // the same BarHeight minimum.
            bar.SizeChanged += (_, e) => fill.Width = Math.Max(BarHeight, e.NewSize.Width * fraction);
            Grid.SetRow(bar, 2);
            Root.Children.Add(bar);
        }
    }
}

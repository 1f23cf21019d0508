/*
 * Shows a centred, scrollable card for the rail's empty state: a butter stick with a knife over
 * it, then a headline, body, start hint with key caps, and an optional note. The constructor
 * builds the parts once and stacks them in a WordStack inside a Place panel, which is the
 * ScrollViewer's content. On each size change the viewport height goes into Place.Room, so the
 * next measure can centre the stack vertically. Show lays new words and then Paint sets the
 * brushes and rebuilds the caps. Apply repaints only on a theme change, and only once words exist.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using TormeTec.Core;

namespace TormeTec.App.Canvas;

/// <summary>The rail's empty state: a drawn butter stick with a knife over the headline, the body,
/// the start hint with its key caps and a note, centred in a scrolling view of its own.</summary>
sealed class RailEmptyCard : ScrollViewer
{
    /// <summary>
    /// Both paths, their box and the clip rectangle use this size; with Stretch.None the geometry's
    /// coordinates are drawn unscaled inside it.
    /// </summary>
    public const double ArtSize = 72;
    public const double MaxWide = 300;
    public static readonly Geometry Butter = Frozen("M7,51 L65,51 L63.4,56 C63,57.2 61.8,58 60.4,58 L11.6,58 C10.2,58 9,57.2 8.6,56 Z " +
        "M13,51 L13,37 C13,35.3 14.3,34 16,34 L42,34 C43.7,34 45,35.3 45,37 L45,51 " +
        "M45,41 L55,41 C56.7,41 58,42.3 58,44 L58,51 " +
        "M27.5,34 L27.5,41 C27.5,43.3 31,43.3 31,41 L31,36.5 " +
        "M38.5,36.5 L38.5,44 C38.5,46.3 42,46.3 42,44 L42,34");
    public static readonly Geometry Knife = Frozen("M31.5,34 L42,23.5 L51.5,14 C52.5,13 54.2,13 55.2,14 C56.2,15 56.2,16.7 55.2,17.7 L45.6,27.3 L38.9,34 M42,23.5 L45.6,27.3");
    /// <summary>
    /// MakeUnder builds its own closed copy of the Knife outline, so the two must be changed
    /// together.
    /// </summary>
    static readonly Geometry Under = MakeUnder();

    sealed class Place : Panel
    {
        /// <summary>
        /// The viewport height, set from the card's SizeChanged handler; it is 0 until the first
        /// size change, and then measuring puts the stack at the top margin of 28.
        /// </summary>
        public double Room;
        double top;
        /// <summary>
        /// Leaves 20 on each side, clamped to 40..300: an available 250 gives 210, 500 gives 300,
        /// 60 gives 40.
        /// </summary>
        static double Wide(double avail) => Math.Min(MaxWide, Math.Max(40, avail - 40));

        protected override Size MeasureOverride(Size available)
        {
            // An unbounded width falls back to MaxWide.
            double w = double.IsInfinity(available.Width) ? MaxWide : Wide(available.Width), h = 0;
            foreach (UIElement child in InternalChildren)
            {
                // Unbounded height lets each child report its full wrapped height.
                child.Measure(new Size(w, double.PositiveInfinity));
                h = Math.Max(h, child.DesiredSize.Height);
            }
            // Centres slightly above middle, but never closer than 28 to the top. Room 600 with h
            // 300 gives 126; Room 300 with h 280 gives -14, which becomes 28. ArrangeOverride
            // reuses this value.
            top = Math.Max(28, Math.Round((Room - h) / 2 - 24));
            // The panel is at least as tall as the viewport; taller content adds a 28 bottom
            // margin, and the ScrollViewer scrolls.
            return new Size(double.IsInfinity(available.Width) ? w : available.Width,
                Math.Max(Room, top + h + 28));
        }
        protected override Size ArrangeOverride(Size final)
        {
            // Recomputed from the final width and centred on a whole pixel.
            double w = Wide(final.Width);
            foreach (UIElement child in InternalChildren)
                child.Arrange(new Rect(Math.Round((final.Width - w) / 2), top, w, child.DesiredSize.Height));
            return final;
        }
    }

    /// <summary>The stack of the art and the words, read out as one text element by its spoken line.</summary>
    sealed class WordStack : StackPanel
    {
        /// <summary>
        /// Set by Show; the automation peer returns it as the element's name.
        /// </summary>
        public string Spoken = "";
        protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
            => new Peer(this);

        /// <summary>Announces the card as a single Text element named by its spoken line, with no
        /// children of its own.</summary>
        sealed class Peer(WordStack owner) : System.Windows.Automation.Peers.FrameworkElementAutomationPeer(owner)
        {
            /// <summary>
            /// With no children, screen readers read the card as one element instead of walking
            /// each text block.
            /// </summary>
            protected override List<System.Windows.Automation.Peers.AutomationPeer>? GetChildrenCore()
                => null;
            protected override System.Windows.Automation.Peers.AutomationControlType GetAutomationControlTypeCore()
                => System.Windows.Automation.Peers.AutomationControlType.Text;
            protected override string GetClassNameCore() => "RailEmptyCard";
            protected override string? GetNameCore() => ((WordStack)Owner).Spoken;
            protected override bool IsContentElementCore() => true;
            protected override bool IsControlElementCore() => true;
        }
    }

    readonly Place place;
    readonly WordStack stack;
    readonly Path art, knife;
    readonly Grid artBox;
    readonly TextBlock headline, body, start, note;
    readonly StackPanel caps;
    readonly TextBlock startAfter;
    /// <summary>
    /// Compared by reference in Show and Apply, so only a different Theme instance counts as a
    /// change.
    /// </summary>
    Theme theme = Theme.Light;

    /// <summary>The words currently laid, null until one is.</summary>
    public EmptyCardWords? Words { get; private set; }

    public RailEmptyCard()
    {
        place = new Place();
        stack = new WordStack();
        art = new Path { Data = Butter, Width = ArtSize, Height = ArtSize,
            Stretch = Stretch.None, StrokeThickness = 2.4, StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round, SnapsToDevicePixels = false,
            Clip = Under };
        knife = new Path { Data = Knife, Width = ArtSize, Height = ArtSize,
            Stretch = Stretch.None, StrokeThickness = 2.4, StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round, SnapsToDevicePixels = false };
        artBox = new Grid { Width = ArtSize, Height = ArtSize, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        headline = Text(17, FontWeights.Bold, 8);
        body = Text(13, FontWeights.Normal, 16);
        start = Text(13, FontWeights.Medium, 7);
        caps = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 7) };
        startAfter = Text(13, FontWeights.Medium, 10);
        note = Text(11.5, FontWeights.Normal, 0);
        Focusable = false;
        IsTabStop = false;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        PanningMode = System.Windows.Controls.PanningMode.VerticalOnly;
        Template = Sidebar.OverlayScrollTemplate();
        Background = System.Windows.Media.Brushes.Transparent;
        artBox.Margin = new Thickness(0, 0, 0, 14);
        artBox.Children.Add(art);
        artBox.Children.Add(knife);
        // The body keeps an even line height however it wraps.
        body.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        // 13.5 × 1.47 = 19.845, rounded to 20.
        body.LineHeight = Math.Round(13.5 * 1.47);
        foreach (FrameworkElement child in new FrameworkElement[] { artBox, headline, body, start,
            caps, startAfter, note })
            stack.Children.Add(child);
        place.Children.Add(stack);
        Content = place;
        // ViewportHeight is 0 until the scroll template is laid out, so ActualHeight stands in.
        // Room is a plain field, so the measure must be invalidated by hand.
        SizeChanged += (_, _) => { place.Room = ViewportHeight > 0 ? ViewportHeight : ActualHeight; place.InvalidateMeasure(); };
    }

    static TextBlock Text(double size, FontWeight weight, double gap) => new TextBlock
    {
        FontSize = size, FontWeight = weight, FontFamily = Theme.Ui, TextWrapping = TextWrapping.Wrap,
        TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, gap), Focusable = false,
    };

    public void Show(EmptyCardWords words, Theme t)
    {
        // Words with the same Spoken line count as unchanged here, even if their other text
        // differs.
        if (Words is { } have && have.Spoken == words.Spoken && ReferenceEquals(t, theme))
            return;
        Words = words;
        theme = t;
        stack.Spoken = words.Spoken;
        // Also sets the attached Name property, alongside the peer's GetNameCore.
        System.Windows.Automation.AutomationProperties.SetName(stack, words.Spoken);
        headline.Text = words.Headline;
        body.Text = words.Body;
        note.Text = words.Note;
        note.Visibility = words.Note.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        startAfter.Margin = new Thickness(0, 0, 0, words.Note.Length == 0 ? 0 : 10);
        // The body's bottom gap is 16 before a start hint, 10 when only a note follows, and 0 when
        // nothing follows.
        body.Margin = new Thickness(0, 0, 0, words.Start.Length == 0
            ? (words.Note.Length == 0 ? 0 : 10) : 16);
        Paint();
    }

    public void Apply(Theme t)
    {
        // Before any Show this only records the theme; the first Show paints.
        if (ReferenceEquals(t, theme)) return;
        theme = t;
        if (Words != null) Paint();
    }

    void Paint()
    {
        Theme t = theme;
        art.Stroke = Theme.B(Ink(t));
        knife.Stroke = art.Stroke;
        headline.Foreground = Theme.B(RailLook.Label(t));
        body.Foreground = Theme.B(RailLook.Secondary(t));
        start.Foreground = Theme.B(RailLook.Label(t));
        startAfter.Foreground = Theme.B(RailLook.Label(t));
        note.Foreground = Theme.B(RailLook.Tertiary(t));
        // The caps are rebuilt on every paint because Sidebar.InlineKey takes the theme.
        caps.Children.Clear();
        // The hint parts show only when Start is non-empty; StartBefore and StartAfter are
        // trimmed, and each part is collapsed when it is empty.
        bool any = Words is { Start.Length: > 0 };
        string lead = any ? Words!.StartBefore.Trim() : "", tail = any ? Words!.StartAfter.Trim() : "";
        start.Text = lead;
        startAfter.Text = tail;
        start.Visibility = lead.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        startAfter.Visibility = tail.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (any)
            foreach (string key in Words!.Keys)
            {
                FrameworkElement cap = Sidebar.InlineKey(key, t, start.FontSize);
                // Caps after the first get a 4-unit left gap.
                if (caps.Children.Count > 0) cap.Margin = new Thickness(4, 0, 0, 0);
                caps.Children.Add(cap);
            }
        caps.Visibility = caps.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // When start is the last visible hint line, its gap becomes 10 before a note or 0;
        // otherwise it keeps 7 above the caps or the text after them.
        if (tail.Length == 0 && caps.Children.Count == 0)
            start.Margin = new Thickness(0, 0, 0, Words?.Note.Length > 0 ? 10 : 0);
        else
            start.Margin = new Thickness(0, 0, 0, 7);
    }

    /// <summary>
    /// Stroke colour for both paths: light grey on dark themes, near-black on light ones.
    /// </summary>
    public static Color Ink(Theme t) => t.Dark
        ? System.Windows.Media.Color.FromRgb(219, 219, 219)
        : System.Windows.Media.Color.FromRgb(36, 36, 36);

    /// <summary>The stick's clip: everything but the knife's blade, so the stick's lines stop where
    /// the knife crosses them.</summary>
    static Geometry MakeUnder()
    {
        // The same points as Knife, closed with Z so it encloses the blade as an area.
        Geometry strokeShape = Geometry.Parse("M31.5,34 L42,23.5 L51.5,14 " +
            "C52.5,13 54.2,13 55.2,14 C56.2,15 56.2,16.7 55.2,17.7 L45.6,27.3 L38.9,34 Z");
        // The rectangle reaches 4 past each edge of the art box, so the stick's round caps near
        // the edges stay visible; Exclude cuts out only the blade.
        var g = new CombinedGeometry(GeometryCombineMode.Exclude,
            new RectangleGeometry(new Rect(-4, -4, ArtSize + 8, ArtSize + 8)), strokeShape);
        g.Freeze();
        return g;
    }

    static Geometry Frozen(string data)
    {
        Geometry g = Geometry.Parse(data);
        g.Freeze();
        return g;
    }

    internal FrameworkElement CardForTest => stack;
    /// <summary>
    /// Only the text blocks currently visible, in top-to-bottom order.
    /// </summary>
    internal IEnumerable<TextBlock> TextsForTest
        => new[] { headline, body, start, startAfter, note }.Where(x => x.Visibility == Visibility.Visible);
    internal StackPanel CapsForTest => caps;
    internal Path ArtForTest => art;
}

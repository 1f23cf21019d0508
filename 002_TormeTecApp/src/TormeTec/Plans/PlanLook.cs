/*
 * Builds the plans page's WPF pieces in code from a fixed palette: text, tag capsules, pill and
 * link buttons, a spinner, usage meters and two layout helpers. Pill and Link share one sealed
 * template from Plain, and Pill adds a Spinner to its title row while busy. Two static caches live
 * for the whole process: the trimmed butter bitmaps keyed by stage, and the plain button template.
 * Each factory call returns a new element with its own handlers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using MediaColors = System.Windows.Media.Colors;

namespace TormeTec.App.Plans;

/// <summary>The plans page's look: pills with an optional second line, "Recommended" /
/// "Renews" tags, meters against a quiet gradient cover. Colours are fixed values, not
/// WPF system ones.</summary>
internal static class PlanLook
{
    /// <summary>
    /// Line is black at alpha 0x14, about 8% opacity, so it tints whatever it sits on rather than
    /// painting a solid grey.
    /// </summary>
    public static readonly Color Ink = Color.FromRgb(0x1D, 0x1D, 0x1F),
        Soft = Color.FromRgb(0x6E, 0x6E, 0x73),
        Body = Color.FromRgb(0x3A, 0x35, 0x50),
        Yellow = Color.FromRgb(0xF5, 0xC5, 0x42),
        ButterSoft = Color.FromRgb(0xFF, 0xF4, 0xCF),
        ButterInk = Color.FromRgb(0x3A, 0x2A, 0x05),
        Purple = Color.FromRgb(0x4B, 0x1F, 0xB0),
        PurpleDeep = Color.FromRgb(0x2E, 0x0F, 0x7A),
        Line = Color.FromArgb(0x14, 0x00, 0x00, 0x00),
        YourPlanGreen = Color.FromRgb(0x15, 0x7A, 0x41),
        Red = Color.FromRgb(0xC6, 0x28, 0x28);

    /// <summary>
    /// Every brush in this class goes through here, so brush creation stays in the one
    /// Canvas.Theme.B call.
    /// </summary>
    public static SolidColorBrush B(Color c) => Canvas.Theme.B(c);

    /// <summary>
    /// Runs diagonally from top-left to bottom-right, through a lighter violet, Purple at the
    /// midpoint, and PurpleDeep.
    /// </summary>
    public static Brush Cover()
    {
        // Deep violet.
        var b = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        b.GradientStops.Add(new GradientStop(Color.FromRgb(140, 107, 237), 0));
        b.GradientStops.Add(new GradientStop(Purple, 0.5));
        b.GradientStops.Add(new GradientStop(PurpleDeep, 1));
        // Freezing makes the brush immutable, so it can be shared and read off its creating
        // thread; each call still builds a new brush.
        b.Freeze();
        return b;
    }

    /// <summary>
    /// The height is 0.925 of the width, so size 80 gives an 80 × 74 box, and Uniform keeps the
    /// art's own aspect inside it.
    /// </summary>
    public static Image ButterArt(int stage, double size) => new()
    {
        Source = SettingsWindow.ButterStage(stage), Width = size, Height = size * 0.925,
        Stretch = Stretch.Uniform, IsHitTestVisible = false
    };

    // The reference PNGs keep their full canvas, which left a clear margin above and
    // below every stage. `TrimmedButter` crops each stage (computed once) to its opaque
    // bounds, so the stage HEIGHT is the butter itself.
    public static Image TrimmedButter(int stage, double height) => new()
    {
        Source = Trimmed(stage), Height = height, Stretch = Stretch.Uniform, IsHitTestVisible = false
    };

    /// <summary>
    /// Holds one bitmap per stage for the process's lifetime, so each image is scanned only the
    /// first time its stage is asked for.
    /// </summary>
    private static readonly Dictionary<int, BitmapSource> trimmed = new();
    private static BitmapSource Trimmed(int stage)
    {
        if (trimmed.TryGetValue(stage, out var hit)) return hit;
        var full = SettingsWindow.ButterStage(stage);
        if (full is not null)
        {
            // Conversion to Bgra32 fixes the byte layout, so every pixel is 4 bytes and its alpha
            // is byte 3.
            var bgra = full.Format == PixelFormats.Bgra32 ? full
                : new FormatConvertedBitmap(full, PixelFormats.Bgra32, null, 0);
            int w = bgra.PixelWidth, h = bgra.PixelHeight;
            var px = new byte[w * h * 4];
            bgra.CopyPixels(px, w * 4, 0);
            // The bounds start inverted (min at the far edge, max at -1), so the first pixel that
            // counts sets both ends.
            int minX = w, maxX = -1, minY = h, maxY = -1;
            // Pixels with alpha above 12 count as butter, so faint edge haze or a near-clear
            // shadow does not widen the box.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if (px[(y * w + x) * 4 + 3] > 12)
                    {
                        minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                        minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
                    }
            // The crop needs at least two distinct columns and rows. An image with no qualifying
            // pixels, or a single line of them, keeps its full canvas. For a 200 × 200 image whose
            // qualifying pixels span x 20–179 and y 30–169, the crop is (20, 30, 160, 140).
            if (maxX > minX && maxY > minY)
            {
                var cropped = new CroppedBitmap(bgra, new Int32Rect(minX, minY, maxX - minX + 1, maxY - minY + 1));
                cropped.Freeze();
                full = cropped;
            }
        }
        // The result is cached even when the source is null or left uncropped, so later calls
        // return it without scanning again.
        trimmed[stage] = full;
        return full;
    }

    /// <summary>
    /// Weight defaults to Normal, and text always wraps, so a long label grows downward inside its
    /// parent's width.
    /// </summary>
    public static TextBlock Text(string text, double size, Color color, FontWeight? weight = null, TextAlignment align = TextAlignment.Left) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = weight ?? FontWeights.Normal,
        Foreground = B(color),
        TextWrapping = TextWrapping.Wrap,
        TextAlignment = align,
        FontFamily = Canvas.Theme.Ui
    };

    /// <summary>The "Recommended" / "Renews" capsule.</summary>
    public static Border Tag(string text, Color fill, Color ink, double size = 10.5) => new()
    {
        CornerRadius = new CornerRadius(20), Background = B(fill),
        Padding = new Thickness(7, 2, 7, 3), VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Left,
        Child = new TextBlock { Text = text, FontSize = size, FontWeight = FontWeights.Heavy, Foreground = B(ink), FontFamily = Canvas.Theme.Ui }
    };

    /// <summary>
    /// Pill's switch treats White as the fallback arm, so any Kind without its own arm there gets a
    /// white surface and dark ink.
    /// </summary>
    public enum Kind { Butter, Black, White, Violet }

    public static Button Pill(string title, Kind kind, Action click, double size = 13.5,
        bool wide = false, bool busy = false, bool enabled = true, string? detail = null)
    {
        var (surface, ink) = kind switch
        {
            Kind.Butter => (Yellow, ButterInk),
            Kind.Black => (Ink, MediaColors.White),
            Kind.Violet => (Purple, MediaColors.White),
            _ => (MediaColors.White, Ink)
        };
        // Disabled overrides whatever Kind chose: grey ink on a 6%-black wash. The same flag below
        // also drops White's border and the shadow.
        if (!enabled) { ink = Soft; surface = Color.FromArgb(0x0F, 0, 0, 0); }
        // detail (optional): a smaller second line so a label can name package and
        // price without a separate paragraph.
        var content = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        var titleRow = new DockPanel { HorizontalAlignment = HorizontalAlignment.Center, LastChildFill = true };
        if (busy)
        {
            // The spinner is one unit smaller than the label font: at the default 13.5 it is 12.5
            // square.
            var spinner = Spinner(ink, size - 1);
            DockPanel.SetDock(spinner, Dock.Left);
            titleRow.Children.Add(spinner);  // before the label, so the centred group reads spinner · text
        }
        titleRow.Children.Add(new TextBlock { Text = title, FontSize = size, FontWeight = FontWeights.Bold, Foreground = B(ink), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, FontFamily = Canvas.Theme.Ui, VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(titleRow);
        if (detail is not null)
            content.Children.Add(new TextBlock
            {
                Text = detail, FontSize = size - 2.5, Foreground = B(ink), Opacity = 0.8,
                TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, FontFamily = Canvas.Theme.Ui,
                Margin = new Thickness(0, 1, 0, 0)
            });
        // Wide pills use 10 horizontal padding instead of 14, and a detail line takes one unit off
        // the top and bottom to balance the extra height.
        var face = new Border
        {
            Background = B(surface),
            Padding = new Thickness(wide ? 10 : 14, detail is null ? 7 : 6, wide ? 10 : 14, detail is null ? 8 : 7),
            BorderBrush = kind == Kind.White && enabled ? B(Color.FromArgb(0x1F, 0, 0, 0)) : null,
            BorderThickness = new Thickness((kind == Kind.White && enabled) ? 1 : 0),
            Child = content
        };
        // Corner radius is half the height, so the ends stay round.
        face.SetBinding(Border.CornerRadiusProperty, new System.Windows.Data.Binding("ActualHeight")
        {
            RelativeSource = System.Windows.Data.RelativeSource.Self,
            Converter = KeyboardReach.HalfHeight.Instance
        });
        // Only enabled non-White pills get a shadow. White relies on the 1px border set above.
        if (enabled && kind != Kind.White)
            face.Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = MediaColors.Black, Opacity = 0.14, BlurRadius = 10, ShadowDepth = 3, Direction = 270 };

        // A busy pill can't be clicked, but it keeps its enabled colours because only `enabled`
        // drives the styling. Tag and the automation name both carry the title.
        var cp = new Button { Content = face, Tag = title, IsEnabled = enabled && !busy,
            Cursor = System.Windows.Input.Cursors.Hand, Focusable = true, FocusVisualStyle = KeyboardReach.CapsuleRing(),
            HorizontalAlignment = wide ? HorizontalAlignment.Stretch : HorizontalAlignment.Left,
            Template = Plain() };
        AutomationProperties.SetName(cp, title);
        // Hover fades only the face, so the focus ring drawn around the button stays fully opaque.
        cp.MouseEnter += (_, _) => face.Opacity = 0.9;
        cp.MouseLeave += (_, _) => face.Opacity = 1;
        cp.Click += (_, _) => click();
        return cp;
    }

    /// <summary>A link (not a button): the plans page's escape hatch.</summary>
    public static Button Link(string title, Action click, Color? color = null, double size = 13) 
    {
        // The underline and SemiBold weight set this apart from body text. Colour defaults to Ink
        // when none is given.
        var text = new TextBlock
        {
            Text = title, 
            FontSize = size,
             Foreground = B(color ?? Ink), 
            FontWeight = FontWeights.SemiBold, 
            TextDecorations = TextDecorations.Underline, 
            TextWrapping = TextWrapping.Wrap, 
            FontFamily = Canvas.Theme.Ui, 
            VerticalAlignment = VerticalAlignment.Center
        };
        // The plain template drops the default button chrome, so only the underlined text shows
        // while keyboard focus and Click still work.
        var b = new Button
        {
            Content = text, 
            Tag = title, 
            Cursor = System.Windows.Input.Cursors.Hand, 
            Template = Plain(), 
            FocusVisualStyle = KeyboardReach.Ring(3),
            VerticalAlignment = VerticalAlignment.Center, 
            Padding = new Thickness(0)
        };
        AutomationProperties.SetName(b, title);
        b.MouseEnter += (_, _) => text.Opacity = 0.75;
        b.MouseLeave += (_, _) => text.Opacity = 1;
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Built on first use and then reused by every Pill and Link.
    /// </summary>
    private static ControlTemplate? plain;
    public static ControlTemplate Plain()
    {
        if (plain is not null) return plain;
        var root = new FrameworkElementFactory(typeof(Border));
        // A transparent background still receives hit tests, so clicks in the padding around the
        // content reach the button.
        root.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        root.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        plain = new ControlTemplate(typeof(Button)) { VisualTree = root };
        // Sealing fixes the template, so one instance can be shared by every button.
        plain.Seal();
        return plain;
    }

    /// <summary>A small spinning arc: the pill's loading state.</summary>
    public static FrameworkElement Spinner(Color color, double size)
    {
        // Stretch.None keeps the geometry in its own coordinates, so the path must fit inside size
        // × size.
        var arc = new System.Windows.Shapes.Path
        {
            Width = size, Height = size,
            Stroke = B(color), StrokeThickness = 1.8,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            Stretch = Stretch.None,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Data = Geometry.Parse(string.Create(CultureInfo.InvariantCulture,
                $"M {size / 2},1 A {size / 2 - 1},{size / 2 - 1} 0 1 1 1,{size / 2}")),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform()
        };
        // The animation starts on Loaded, one turn every 0.9 s, repeating for as long as it runs.
        arc.Loaded += (_, _) =>
        {
            ((RotateTransform)arc.RenderTransform).BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(.9)) { RepeatBehavior = RepeatBehavior.Forever });
        }; 

        return arc;
    }

    public static Border Meter(string title, string used, string? limit, double? fraction)
    {
        var inner = new StackPanel();
        inner.Children.Add(new TextBlock { Text = title, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = B(ButterInk), Opacity = .75, FontFamily = Canvas.Theme.Ui, TextWrapping = TextWrapping.Wrap });
        var num = new TextBlock { Foreground = B(Ink), FontFamily = Canvas.Theme.Ui, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 7) };
        num.Inlines.Add(new Run(used) { FontSize = 16, FontWeight = FontWeights.Bold });
        // A null limit reads "12 so far" instead of "12 of 50".
        num.Inlines.Add(new Run(limit is null ? " so far" : " of " + limit) { FontSize = 13, FontWeight = FontWeights.Medium });
        inner.Children.Add(num);
        // A null fraction means no cap, so the bar is replaced by an "Unlimited" caption.
        if (fraction is { } f)
        {
            // Grid, not a DockPanel: a DockPanel stretches its LAST child (the fill) to
            // the track's width, so the bar was full however small the count.
            var track = new Grid { Height = 10 };
            track.Children.Add(new Border { CornerRadius = new CornerRadius(5), Background = B(Color.FromRgb(0xF5, 0xE0, 0x9E)) });
            // From 90% usage the fill switches to the orange gradient.
            bool danger = f >= .9;
            var fillBorder = new Border
            {
                CornerRadius = new CornerRadius(5), HorizontalAlignment = HorizontalAlignment.Left, Width = 10,
                Background = new LinearGradientBrush(danger ? Color.FromRgb(250, 158, 51) : Color.FromRgb(250, 209, 64),
                                                     danger ? Color.FromRgb(237, 115, 31) : Color.FromRgb(242, 179, 26), 0)
            };
            track.Children.Add(fillBorder);
            // Fill width is track width × fraction, capped at 1, with a 10px floor so the rounded
            // end stays visible. With a 200px track: 0.35 gives 70, 0.02 gives 10, and 1.3 gives
            // 200. The fill stays at its initial 10 until the first layout pass.
            track.SizeChanged += (_, e) => fillBorder.Width = Math.Max(10, e.NewSize.Width * Math.Min(1, f));
            inner.Children.Add(track);
        }
        else
            inner.Children.Add(new TextBlock { Text = "Unlimited", FontSize = 11.5, Foreground = B(Soft), FontFamily = Canvas.Theme.Ui, Height = 14 });
        return new Border { CornerRadius = new CornerRadius(14), Background = B(ButterSoft), Padding = new Thickness(13, 11, 13, 12), Child = inner };
    }

    /// <summary>Two+ equal-width columns with GAPS between them. Each part sits in its own
    /// star column, so every one takes an equal share of the width.</summary>
    public static Grid Columns(double gap, params UIElement[] parts)
    {
        var g = new Grid();
        for (int i = 0; i < parts.Length; i++)
        {
            // Gap columns sit between the parts, so part i lands in column i × 2. Three parts use
            // columns 0, 2 and 4, with gaps in 1 and 3. No parts gives an empty grid.
            if (i > 0) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(gap) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(parts[i], i * 2);
            g.Children.Add(parts[i]);
        }
        return g;
    }

    public static WrapPanel Row(double gap, params UIElement[] parts)
    {
        // Independent-width chips WRAPPING to the next line, rather than stretching
        // them into N equal columns.
        var panel = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var part in parts)
        {
            // Each part's existing margin is replaced with right = gap and bottom = 6, which also
            // spaces wrapped lines. Elements that are not FrameworkElements get no spacing.
            if (part is FrameworkElement fe) fe.Margin = new Thickness(0, 0, gap, 6);
            panel.Children.Add(part);
        }
        return panel;
    }
}

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace TormeTec.App.Canvas;

/// <summary>A guide label: a rounded plate whose small point, on its left edge, aims at
/// the item it explains. The point is drawn as part of the plate's outline, so it takes
/// the plate's own fill with no seam. Two lines of text: a title and a quieter detail.</summary>
internal sealed class TileTip : Decorator
{
    /// <summary>
    /// This offset is shared by layout and by the outline.
    /// </summary>
    const double PointWidth = 6;   // outward distance to the point tip
    const double PadX = 11, PadY = 7, Radius = 8;

    /// <summary>Readable copies of the shown text.</summary>
    public string Title { get; }
    public string Detail { get; }

    private static readonly SolidColorBrush Plate = new(Color.FromRgb(33, 33, 33));
    static readonly Thickness Room = new(0, 6, 8, 10);   // room for the drop shadow

    TileTip(string title, string detail)
    {
        Title = title;
        Detail = detail;
        Child = new StackPanel
        {
            MaxWidth = 280,
            Children =
            {
                new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = detail, FontSize = 11,
                    Foreground = new SolidColorBrush(Color.FromArgb(173, 255, 255, 255)),
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) },
            },
        };
        // Direction 270 casts the shadow downward, which is why Room leaves more space below than
        // above.
        Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 2, Opacity = 0.30, Direction = 270 };
        TextElement.SetFontFamily(this, Theme.Ui);
        Margin = Room;   // inset the content box so the shadow fits the popup window
    }

    protected override Size MeasureOverride(Size available)
    {
        // Size rejects negative dimensions, so each subtraction is floored at 0. A 300-wide slot
        // leaves the text 300 − 6 − 22 = 272.
        var inner = new Size(Math.Max(0, available.Width - PointWidth - 2 * PadX),
                             Math.Max(0, available.Height - 2 * PadY));
        Child.Measure(inner);
        // The point width and padding added here must match the offsets in ArrangeOverride and
        // Outline, or the text slides off the plate.
        return new Size(Child.DesiredSize.Width + PointWidth + 2 * PadX,
                        Child.DesiredSize.Height + 2 * PadY);
    }

    protected override Size ArrangeOverride(Size size)
    {
        Child.Arrange(new Rect(PointWidth + PadX, PadY,
                               Math.Max(0, size.Width - PointWidth - 2 * PadX),
                               Math.Max(0, size.Height - 2 * PadY)));
        return size;
    }

    /// <summary>Filled outline of the guide: a rounded rectangle with a left point, so
    /// plate and point are one shape with one fill. The point sits at mid-height.
    /// The geometry is frozen before it is returned.</summary>
    public static StreamGeometry Outline(Size size)
    {
        double pointOut = PointWidth, left = 0, right = size.Width, top = 0, bottom = size.Height;
        // Below a height of 28 the clamp bounds would cross (14 > height − 14), and Math.Clamp
        // throws in that case, so the plain midpoint is used instead. At height 40, pointY is 20
        // and the point spans y 14 to 26.
        double pointY = size.Height < 28 ? size.Height / 2 : Math.Clamp(size.Height / 2, 14, size.Height - 14);
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            var corner = new Size(Radius, Radius);
            // Starts at the upper base of the point, runs to the tip at x = 0, then goes round the
            // plate. Closing the figure draws the last edge back down the left side to this start.
            ctx.BeginFigure(new Point(pointOut, pointY - 6), isFilled: true, isClosed: true);
            ctx.LineTo(new Point(left, pointY), isStroked: true, isSmoothJoin: true);
            ctx.LineTo(new Point(pointOut, pointY + 6), isStroked: true, isSmoothJoin: true);
            ctx.LineTo(new Point(pointOut, bottom - Radius), isStroked: true, isSmoothJoin: true);
            ctx.ArcTo(new Point(pointOut + Radius, bottom), corner, 0, false, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: true);
            ctx.LineTo(new Point(right - Radius, bottom), isStroked: true, isSmoothJoin: true);
            ctx.ArcTo(new Point(right, bottom - Radius), corner, 0, false, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: true);
            ctx.LineTo(new Point(right, top + Radius), isStroked: true, isSmoothJoin: true);
            ctx.ArcTo(new Point(right - Radius, top), corner, 0, false, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: true);
            ctx.LineTo(new Point(pointOut + Radius, top), isStroked: true, isSmoothJoin: true);
            ctx.ArcTo(new Point(pointOut, top + Radius), corner, 0, false, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: true);
        }
        // A new geometry is built on every render. Freezing it makes it read-only, so WPF does not
        // track it for changes.
        g.Freeze();
        return g;
    }

    protected override void OnRender(DrawingContext dc)
        => dc.DrawGeometry(Plate, null, Outline(RenderSize));

    /// <summary>A guide tooltip that places itself past the item it explains instead of
    /// following the mouse.</summary>
    public static ToolTip Make(string title, string detail) => new()
    {
        Content = new TileTip(title, detail),
        Background = Brushes.Transparent,   // the plate is drawn by us, shadow included
        BorderThickness = new Thickness(0),
        Padding = new Thickness(0),
        HasDropShadow = false,
        Placement = PlacementMode.Custom,
        // Content only: the stock chrome is replaced, the plate is drawn by TileTip itself.
        Template = new ControlTemplate(typeof(ToolTip))
        {
            VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)),
        },
        // Right of the target with a 2 px gap, the plate centred on the target's midline.
        CustomPopupPlacementCallback = (popup, target, _) => new[] { new CustomPopupPlacement(
            new Point(target.Width + 2, target.Height / 2 - Room.Top - (popup.Height - Room.Top - Room.Bottom) / 2),
            PopupPrimaryAxis.Horizontal) },
    };
}

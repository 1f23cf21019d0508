using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using TormeTec.App.Canvas;
using TormeTec.Core;

namespace TormeTec.App.Pdf;

using Path = System.Windows.Shapes.Path;

/// <summary>
/// The drag target shown when a file arrives — drawn ON TOP of whatever the window holds, in its own
/// adorner layer, so taking it away puts the content back exactly as it was.
///
/// It takes no input, and an <see cref="AutomationProperties"/> name keeps the drop target nameable.
/// </summary>
internal static class PdfDropHint
{
    private sealed class HintAdorner : Adorner
    {
        public FrameworkElement View { get; }
        public ImportKind Kind { get; }
        public bool Leaving;
        protected override int VisualChildrenCount => 1;
        protected override Visual GetVisualChild(int index) => View;

        public HintAdorner(UIElement over, ImportKind kind) : base(over)
        {
            IsHitTestVisible = false; // a drag cue that catches the click would stop the window from doing anything else
            Kind = kind;
            View = Build(kind);
            AddVisualChild(View);
        }

        protected override Size MeasureOverride(Size constraint)
        {
            View.Measure(AdornedElement.RenderSize); // the whole window, which is what the content beneath it is measured at
            return AdornedElement.RenderSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            View.Arrange(new Rect(AdornedElement.RenderSize));
            return finalSize;
        }
    }

    private static HintAdorner? shown;
    private static DispatcherTimer? hiding;

    /// <summary>Whether the cue is on screen and not fading away.</summary>
    public static bool IsShown => shown is { Opacity: > 0.5, Leaving: false };

    /// <summary>The cue's view, the kind it shows and the element it covers (null while none is shown), for checks.</summary>
    public static FrameworkElement? ViewForChecks => shown?.View;
    public static ImportKind? KindShown => shown?.Kind;
    public static UIElement? OverForChecks => shown?.AdornedElement;

    /// <summary>Shows the cue over the window's content (a no-op while that is not a <see cref="UIElement"/>).</summary>
    public static void Show(Window window, ImportKind kind = ImportKind.Pdf)
    {
        if (window?.Content is UIElement over) ShowOver(over, kind);
    }

    /// <summary>Shows the cue in <b>content</b>'s own adorner layer.</summary>
    public static void ShowOver(UIElement content, ImportKind kind = ImportKind.Pdf)
    {
        // A pending delayed hide is cancelled first, so a drag that leaves and comes back within
        // 120 ms keeps the cue without a flicker.
        hiding?.Stop();
        var layer = AdornerLayer.GetAdornerLayer(content);
        if (layer == null) return;
        // For the same element and kind, the cue is kept. Clearing Leaving makes a fade-out
        // already under way leave it in place when it ends, and the new fade brings it back to
        // full.
        if (shown is { } already && ReferenceEquals(already.AdornedElement, content) && already.Kind == kind)
        {
            if (already.Leaving)
            {
                already.Leaving = false;
                Fade(already, 1, 0.16);
            }
            return;
        }
        // A cue over another element or of another kind goes at once, with no fade. Only one is
        // ever held in shown.
        Remove();
        // It starts at zero opacity, and IsShown reads true only once the fade passes half.
        var added = new HintAdorner(content, kind) { Opacity = 0 };
        layer.Add(added);
        shown = added;
        Fade(added, 1, 0.16);
    }

    /// <summary>Takes the cue off again. <b>now</b> is for the abort path, which must leave nothing behind — a dissolve timer there could put it back on after the window has moved on.</summary>
    public static void Hide(bool now = false)
    {
        if (shown == null) return;
        hiding ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        hiding.Stop();
        // Removing before adding keeps exactly one handler however often Hide is called.
        hiding.Tick -= HideWhenLeft;
        hiding.Tick += HideWhenLeft;
        // Passing now skips the 120 ms wait, but the fade itself still runs.
        if (now) HideWhenLeft(null, EventArgs.Empty);
        else hiding.Start();
    }

    private static void HideWhenLeft(object? sender, EventArgs e)
    {
        hiding?.Stop();
        if (shown is not { } leaving) return;
        leaving.Leaving = true;
        Fade(leaving, 0, 0.2, () =>
        {
            // A ShowOver during the fade clears Leaving, and then the cue stays.
            if (!leaving.Leaving) return;
            AdornerLayer.GetAdornerLayer(leaving.AdornedElement)?.Remove(leaving);
            // A newer cue may already be in shown, so only this one is cleared.
            if (ReferenceEquals(shown, leaving)) shown = null;
        });
    }

    private static void Remove()
    {
        if (shown is not { } one) return;
        AdornerLayer.GetAdornerLayer(one.AdornedElement)?.Remove(one);
        shown = null;
    }

    private static void Fade(UIElement e, double to, double seconds, Action? done = null)
    {
        // Under autopilot every fade takes 0.01 s instead.
        var fade = new DoubleAnimation(to, TimeSpan.FromSeconds(Updates.IsAutopilot ? 0.01 : seconds))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        if (done != null) fade.Completed += (_, _) => done();
        e.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    /// <summary>Which kind an arriving drag carries — null while it carries no file we take.</summary>
    public static ImportKind? Carried(IDataObject data)
    {
        // This returns null unless the drag holds a file list with at least one file that Takes
        // accepts. The kind then comes from the whole list, not only the accepted files.
        if (!data.GetDataPresent(DataFormats.FileDrop)
            || data.GetData(DataFormats.FileDrop) is not string[] all
            || !all.Any(ImportKinds.Takes))
            return null;
        return ImportKinds.Dragged(all);
    }

    public static FrameworkElement Build(ImportKind kind = ImportKind.Pdf)
    {
        var grid = new Grid
        {
            IsHitTestVisible = false,
            Background = new LinearGradientBrush(Color.FromArgb(0xE6, 0x1C, 0x0E, 0x46), Color.FromArgb(0xE6, 0x34, 0x1C, 0x86), 90)
        };
        grid.Children.Add(new Rectangle { Margin = new Thickness(26), RadiusX = 28, RadiusY = 28, StrokeThickness = 4, StrokeDashArray = [4, 3], Stroke = new SolidColorBrush(Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF)) });
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(60) };
        var mark = new Grid { Width = 92, Height = 100, HorizontalAlignment = HorizontalAlignment.Left == HorizontalAlignment.Left ? HorizontalAlignment.Center : HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 18) };
        if (kind == ImportKind.Video)
        {
            // A film frame with sprocket holes down both sides.
            mark.Children.Add(new Path { Data = Geometry.Parse("M8,14 H72 Q78,14 78,20 V78 Q78,84 72,84 H8 Q2,84 2,78 V20 Q2,14 8,14 Z M20,14 V84 M60,14 V84"),
                Stroke = Brushes.White, StrokeThickness = 5, StrokeLineJoin = PenLineJoin.Round, HorizontalAlignment = HorizontalAlignment.Left });
            // Three rows by two columns make six holes. Placed at x 7 and 66 and seven wide, they
            // sit inside the side strips that run from 2 to 20 and from 60 to 78.
            foreach (var over in new double[] { 24, 42, 60 })
                foreach (var across in new double[] { 7, 66 })
                    mark.Children.Add(new Rectangle { Width = 7, Height = 8, RadiusX = 1.5, RadiusY = 1.5, Fill = Brushes.White, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(across, over, 0, 0) });
        }
        else if (kind == ImportKind.Document)
        {
            // Two sheets, one behind the other.
            mark.Children.Add(new Path { Data = Geometry.Parse("M14,18 H78 Q84,18 84,24 V62 M8,30 H66 Q72,30 72,36 V78 Q72,84 66,84 H8 Q2,84 2,78 V36 Q2,30 8,30 Z"),
                Stroke = Brushes.White, StrokeThickness = 5, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, HorizontalAlignment = HorizontalAlignment.Left });
        }
        else
        {
            // A page with a folded corner and three lines of text.
            mark.Children.Add(new Path { Data = Geometry.Parse("M8,2 H50 L70,22 V90 Q70,96 64,96 H8 Q2,96 2,90 V8 Q2,2 8,2 Z M50,2 V22 H70"),
                Stroke = Brushes.White, StrokeThickness = 5, StrokeLineJoin = PenLineJoin.Round, HorizontalAlignment = HorizontalAlignment.Left });
            // The three bars are 14 apart and run from x 18 to 54, inside the page outline that
            // spans 2 to 70.
            foreach (var y in new double[] { 40, 54, 68 })
                mark.Children.Add(new Rectangle { Width = 36, Height = 5, RadiusX = 2.5, RadiusY = 2.5, Fill = Brushes.White, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(18, y, 0, 0) });
        }
        // The badge sits at the mark's bottom right, on top of the icon drawn beneath it.
        var arrowBadge = new Grid { Width = 36, Height = 36, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom };
        arrowBadge.Children.Add(new Ellipse { Fill = new SolidColorBrush(PdfImportView.Butter) });
        arrowBadge.Children.Add(new Path { Data = Geometry.Parse("M18,9 V26 M11,19 L18,26 L25,19"), Stroke = new SolidColorBrush(PdfImportView.Ink), StrokeThickness = 3,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round });
        mark.Children.Add(arrowBadge);
        stack.Children.Add(mark);
        // DownOnly shrinks the 56-point heading to fit the width and 80 units of height, but never
        // enlarges it.
        stack.Children.Add(new Viewbox
        {
            StretchDirection = StretchDirection.DownOnly,
            MaxHeight = 80,
            Child = new TextBlock { Text = ImportKinds.DropHere(kind), FontSize = 56, FontWeight = FontWeights.Heavy, Foreground = Brushes.White, FontFamily = Theme.Ui, TextAlignment = TextAlignment.Center }
        });
        stack.Children.Add(new TextBlock { Text = ImportKinds.DropThen(kind), FontSize = 19, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            FontWeight = FontWeights.SemiBold, FontFamily = Theme.Ui, Foreground = new SolidColorBrush(Color.FromArgb(0xC7, 0xFF, 0xFF, 0xFF)), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0) });
        grid.Children.Add(stack);
        // The automation name carries both lines, so the cue is nameable as one element.
        AutomationProperties.SetName(grid, $"{ImportKinds.DropHere(kind)}. {ImportKinds.DropThen(kind)}");
        return grid;
    }
}

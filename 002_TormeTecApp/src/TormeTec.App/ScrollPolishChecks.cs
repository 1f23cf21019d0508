using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using TormeTec.App.Canvas;

namespace TormeTec.App;

/// <summary>
/// <c>MacScroll</c> says what a long section looks like: a thin dark hairline at rest, growing to ten under the pointer or a drag,
/// no arrow buttons, nothing to click while hidden, and faded out again after scrolling. Reading the template back is the check a
/// screenshot can't be, because the bar lives in the control's template rather than in a picture of it; the pixels show the colour.
///
/// The tiles half checks the two faces back to back, light and dark: a letters tile has a full hairline and a soft shadow,
/// a pictured one keeps Mac's 0.5 hairline and picks up the shadow too, and the panel behind is the one <c>RailLook.Window</c> names.
/// </summary>
internal static class ScrollPolishChecks
{
    /// <summary>
    /// A no-op until Run replaces it, so a Check made outside a run is dropped.
    /// </summary>
    private static Action<string, Func<bool>> check = (_, _) => { };

    private static void Check(string name, Func<bool> test) => check($"scroll polish: {name}", test);

    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        // Kept in a static so the helpers below can report without the callback being passed to
        // each one.
        ScrollPolishChecks.check = check;
        try
        {
            Scrollers(folder);
            Tiles(folder);
        }
        catch (Exception e) when (e is InvalidOperationException or NullReferenceException or ArgumentException or IOException)
        {
            // An exception out of here would fault the STA thread the checks run on and leave the result file unwritten, which would look like
            // every other check failing too, so one broken check reports as itself instead.
            Check($"the checks ran ({e.GetType().Name}: {e.Message})", () => false);
        }
        finally
        {
            // The theme is a static the window reads, so a forced dark is put back rather than left behind.
            Theme.Override = null;
        }
    }

    private static void Scrollers(string folder)
    {
        Check("the Mac scroller is installed app-wide", () => Application.Current?.Resources[typeof(ScrollViewer)] == MacScroll.Style());
        Check("the sidebar and rail template is the same one", () => Sidebar.OverlayScrollTemplate() == MacScroll.Template());

        // A real settings window, because its tabs hold ScrollViewers and the checks need one of those.
        var window = SettingsWindow.MadeForTest();
        ScrollViewer? sv = null;
        if (window.Content is TabControl tabs)
        {
            // Only the first tab whose content is a ScrollViewer is used. If no tab has one, sv
            // stays null and the check below fails.
            var tab = tabs.Items.OfType<TabItem>().FirstOrDefault(t => t.Content is ScrollViewer);
            if (tab != null)
            {
                sv = (ScrollViewer)tab.Content;
                // Clearing the tab's content frees the viewer to take a new parent. A WPF element
                // can have only one parent, so it can't be moved into the host Border while the
                // tab still holds it.
                tab.Content = null;
            }
        }
        window.Close();
        Check("a Settings section scrolls in a ScrollViewer", () => sv != null);
        if (sv == null)
        {
            return;
        }

        // Hosted at last, with a panel behind it, because it can't sit in a window that is closing.
        var host = new Border { Width = 320, Height = 220, Background = Brushes.White, Child = sv };
        // There is no window, so layout is run by hand; until then ActualWidth, ExtentHeight and
        // the template parts are not set.
        Lay(host);
        Check("it gets the Mac template", () => sv.Template == MacScroll.Template());
        Check("no arrow buttons and no track", () => !Descendants(sv).OfType<RepeatButton>().Any());

        var bar = MacScroll.Bars(sv).FirstOrDefault(b => b.Orientation == Orientation.Vertical);
        var knob = bar == null ? null : Knob(bar);
        Check($"a long section shows a vertical bar ({sv.ExtentHeight:0} in {sv.ViewportHeight:0})", () => bar != null && bar.Visibility == Visibility.Visible && sv.ScrollableHeight > 0);

        // It has to be a strip over the content and not a column of its own. Checked against the presenter rather than a guessed number.
        Check($"the bar is a thin strip ({bar?.ActualWidth:0.#}) over the content, not a column of its own", () =>
            bar != null && bar.ActualWidth <= 12 && Presenter(sv) is { } p && Math.Abs(p.ActualWidth - sv.ActualWidth) < 0.5);
        Check($"the thumb is {knob?.ActualWidth:0.#} wide at rest (under 12) and rounded", () => knob != null && knob.ActualWidth is > 0 and < 12 && knob.ActualHeight > 12 && knob.CornerRadius.TopLeft > 0);
        // Exactly two triggers must set the width to 10, one for the pointer and one for the drag;
        // a third or a missing one fails.
        Check("under the pointer or a drag it grows to 10", () =>
            bar?.Track?.Thumb?.Template is { } thumb && thumb.Triggers.OfType<Trigger>().Count(x => x.Setters.OfType<Setter>().Any(s => s.Property == FrameworkElement.WidthProperty && Equals(s.Value, 10.0))) == 2);

        // The pixels below show the colour on each backing.
        Check("hidden at rest, clicks pass through to the content", () => bar != null && bar.Opacity == 0 && !bar.IsHitTestVisible && !MacScroll.Showing(sv));
        // Scrolling by 60 needs a scrollable height, which the earlier check asserts.
        sv.ScrollToVerticalOffset(60);
        Lay(host);
        MacScroll.Wake(sv);
        Check("scrolling shows it", () => MacScroll.Showing(sv) && bar != null && bar.Opacity == 1 && bar.IsHitTestVisible);
        // An alpha of 115 is 45 % of 255 (114.75), rounded.
        Check("on a light panel the thumb is black at 45 %", () => bar?.Foreground is SolidColorBrush { Color: { A: 115, R: 0, G: 0, B: 0 } });
        var light = Snap(host);
        MacScroll.Rest(sv);
        Check("a second later it fades", () => !MacScroll.Showing(sv) && bar != null && bar.Opacity == 0 && !bar.IsHitTestVisible);
        host.Background = new SolidColorBrush(Color.FromRgb(28, 28, 30));
        MacScroll.Wake(sv);
        // An alpha above 96 is more than about 38 % opacity; the exact amount is left open.
        Check("on a dark panel the thumb is light", () => bar?.Foreground is SolidColorBrush { Color: { R: 255, G: 255, B: 255 } c } && c.A > 96);
        var dark = Snap(host);

        // Held, shown at the width it grows to.
        if (knob != null)
        {
            // Triggers won't fire without real input, so the grown width is set locally.
            // ClearValue then drops that value, so the template's width applies again.
            knob.Width = 10;
        }
        var held = Snap(host);
        if (knob != null)
        {
            knob.ClearValue(FrameworkElement.WidthProperty);
        }
        MacScroll.Rest(sv);
        // Three 320 by 220 frames side by side: light, dark, held.
        Strip(folder, "scroll-polish.png", [light, dark, held], 320, 220);
    }

    private static Border? Knob(ScrollBar bar) => bar.Track?.Thumb is { } t ? Descendants(t).OfType<Border>().FirstOrDefault() : null;

    private static ScrollContentPresenter? Presenter(ScrollViewer sv) => sv.Template?.FindName("PART_ScrollContentPresenter", sv) as ScrollContentPresenter;

    private static void Tiles(string folder)
    {
        var shots = new List<BitmapSource>();
        // Override is set before the tiles are built, because Face reads the theme when it runs.
        foreach (var dark in new[] { false, true })
        {
            Theme.Override = dark;
            string label = dark ? "dark" : "light";
            var letters = new Border { Width = 38, Height = 38 };
            ProjectStrip.Face(letters, "gc-check", "Gc", null, 14);
            var pictured = new Border { Width = 38, Height = 38 };
            ProjectStrip.Face(pictured, "pic-check", "Pic", Picture(), 14);

            Check($"{label}: a letters tile has a full hairline", () =>
                letters.BorderThickness.Left == 1
                && (dark
                    ? letters.BorderBrush is SolidColorBrush { Color: { R: 255, A: 36 } }
                    : letters.BorderBrush is SolidColorBrush { Color: { R: 0, A: 31 } }));
            Check($"{label}: and a soft shadow", () => letters.Effect is DropShadowEffect { BlurRadius: 4, ShadowDepth: 1, Opacity: > 0.1 and < 0.4 });
            Check($"{label}: a picture tile keeps the Mac's 0.5 hairline, with the shadow too", () =>
                pictured.BorderThickness.Left == 0.5 && pictured.Effect is DropShadowEffect && pictured.Background is ImageBrush);

            // The panel behind the strip, then the strip's own look.
            var panel = RailLook.Window(dark ? Theme.DarkTheme : Theme.Light);
            var row = new WrapPanel { Width = 360, Margin = new Thickness(12) };
            foreach (var (id, name) in new[] { ("gc-check", "Gc"), ("a1", "Bu"), ("b2", "Checkout"), ("c3", "Docs"), ("d4", "Mobile"), ("e5", "Onboarding"), ("f6", "Pricing"), ("g7", "Zulu") })
            {
                var tile = new Border { Width = 38, Height = 38, Margin = new Thickness(5) };
                ProjectStrip.Face(tile, id, name, null, 14);
                row.Children.Add(tile);
            }
            // The pictured tile was built standalone with no parent, so it can join the row as it
            // is.
            row.Children.Add(pictured);
            pictured.Margin = new Thickness(5);
            var host = new Border { Background = new SolidColorBrush(panel), Child = row, Width = 384, Height = 120 };
            Lay(host);
            shots.Add(Snap(host));
        }
        // This resets the theme on the normal path; Run's finally covers the exception path.
        Theme.Override = null;
        Strip(folder, "tiles-edge.png", shots, 384, 120);
    }

    /// <summary>
    /// A 64-point white square with a soft orange dot, standing in for a project's snapshot.
    /// </summary>
    private static ImageSource Picture()
    {
        var visual = new DrawingVisual();
        using (var drawing = visual.RenderOpen())
        {
            drawing.DrawRectangle(Brushes.White, null, new Rect(0, 0, 64, 64));
            drawing.DrawEllipse(new SolidColorBrush(Color.FromRgb(217, 119, 87)), null, new Point(32, 32), 20, 20);
        }
        var bitmap = new RenderTargetBitmap(64, 64, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    private static void Lay(FrameworkElement e)
    {
        // Lay needs explicit Width and Height; left unset they are NaN. Every host here sets both.
        e.Measure(new Size(e.Width, e.Height));
        e.Arrange(new Rect(0, 0, e.Width, e.Height));
        e.UpdateLayout();
    }

    // The layout is settled first, so the capture is of the current round's pixels.
    private static BitmapSource Snap(FrameworkElement e)
    {
        Lay(e);
        // Rendering at 192 dpi doubles the pixels but keeps the size in points. A 320 by 220 host
        // becomes 640 by 440 pixels.
        var bitmap = new RenderTargetBitmap((int)(e.Width * 2), (int)(e.Height * 2), 192, 192, PixelFormats.Pbgra32);
        bitmap.Render(e);
        bitmap.Freeze();
        return bitmap;
    }

    private static void Strip(string folder, string name, List<BitmapSource> shots, double width, double height)
    {
        try
        {
            const int gap = 8;
            // Three 320-wide shots: 3 × 320 + 2 × 8 = 976 points, saved as 1952 by 440 pixels.
            double total = shots.Count * width + (shots.Count - 1) * gap;
            var visual = new DrawingVisual();
            using (var drawing = visual.RenderOpen())
            {
                // The grey backing shows in the gaps between frames.
                drawing.DrawRectangle(new SolidColorBrush(Color.FromRgb(136, 136, 136)), null, new Rect(0, 0, total, height));
                for (int i = 0; i < shots.Count; i++)
                {
                    // Frames start at x 0, 328 and 656.
                    drawing.DrawImage(shots[i], new Rect(i * (width + gap), 0, width, height));
                }
            }
            var bitmap = new RenderTargetBitmap((int)(total * 2), (int)(height * 2), 192, 192, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            // The pixels land as they are; the measurements are the contract and the shots are for looking at.
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = File.Create(Path.Combine(folder, name));
            encoder.Save(stream);
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or ArgumentException or System.Runtime.InteropServices.COMException)
        {
            AppLog.Write($"scroll polish: picture not saved ({e.Message})");
        }
    }

    /// <summary>
    /// Walks the visual tree depth first, yielding each parent before its children.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject d)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
        {
            var child = VisualTreeHelper.GetChild(d, i);
            yield return child;
            foreach (var n in Descendants(child))
            {
                yield return n;
            }
        }
    }
}

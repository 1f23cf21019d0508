using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using TormeTec.Core;

namespace TormeTec.App.Pdf;

/// <summary>
/// The pages of a document as thumbnails, in page order left to right and down, to pick by mouse and
/// keyboard: a click picks one page, Shift-click a run, Ctrl-click adds or takes out one; the arrows
/// move, Space picks. Ctrl and the wheel zoom. Only the pages near the view are drawn, and they fade
/// out above the import bar.
/// </summary>
internal sealed class PdfPageGrid : Grid
{
    /// <summary>The margin either side, the gap between pages, and under each page the room of its label.</summary>
    private const double Side = 40, Gap = 24, Top = 12, Label = 8 + 22;

    /// <summary>The page widths zoom stays between.</summary>
    public const double Least = 64, Most = 440;

    /// <summary>Where the fade starts and where the pages are gone, up from the foot: clear of the glass bar.</summary>
    private const double FadeFrom = 132, FadeTo = 88;

    private readonly ScrollViewer scroller;
    private readonly System.Windows.Controls.Canvas sheet = new();
    private readonly Rectangle ring;
    private readonly List<PdfTile> tiles = [];
    private readonly List<Rect> frames = [];
    private bool zoomed;

    public PdfPageGrid(IImportPages pages, PdfPicks picks)
    {
        Pages = pages;
        Picks = picks;
        Focusable = true;
        FocusVisualStyle = null;
        KeyboardNavigation.SetIsTabStop(this, true);
        for (int i = 0; i < pages.Count; i++)
        {
            var tile = new PdfTile(this, i, pages.Count, pages.Label(i));
            tiles.Add(tile);
            sheet.Children.Add(tile);
        }
        ring = new Rectangle
        {
            Stroke = Brushes.White, StrokeThickness = 2, RadiusX = 9, RadiusY = 9,
            IsHitTestVisible = false, Visibility = Visibility.Hidden,
        };
        Panel.SetZIndex(ring, 2);
        sheet.Children.Add(ring);
        scroller = new ScrollViewer
        {
            Content = sheet,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
        };
        Children.Add(scroller);
        SizeChanged += (_, _) => Relayout();
        scroller.ScrollChanged += (_, _) => WantNear();
        PreviewKeyDown += (_, e) => { if (Keyboard.Modifiers == ModifierKeys.None && PressKey(e.Key)) e.Handled = true; };
        PreviewMouseWheel += (_, e) =>
        {
            if (Keyboard.Modifiers != ModifierKeys.Control) return;
            ZoomBy(Math.Pow(1.1, e.Delta / 120.0), e.GetPosition(this));
            e.Handled = true;
        };
        GotKeyboardFocus += (_, _) => PlaceRing();
        LostKeyboardFocus += (_, _) => PlaceRing();
        Restyle();
    }

    public IImportPages Pages { get; }
    public PdfPicks Picks { get; }

    /// <summary>The pages' tiles, in page order.</summary>
    public IReadOnlyList<PdfTile> Tiles => tiles;

    /// <summary>Where each page's paper stands on the sheet.</summary>
    public IReadOnlyList<Rect> Frames => frames;

    /// <summary>How wide a page is drawn, in points.</summary>
    public double TileWidth { get; private set; }

    /// <summary>How many pages go across.</summary>
    public int Columns { get; private set; } = 1;

    /// <summary>The page under the pointer, if any.</summary>
    public int? Hovered { get; private set; }

    /// <summary>How many pages have their picture showing.</summary>
    public int Shown => tiles.Count(t => t.HasPicture);

    /// <summary>Whether the pages fade out above the bar.</summary>
    public bool FadeOnForTest => scroller.OpacityMask is LinearGradientBrush;

    public bool IsPicked(int index) => Picks.Contains(index);

    /// <summary>Done when every page asked for so far has its picture.</summary>
    public Task Ready() => Task.WhenAll(tiles.Select(t => t.Pending).OfType<Task>());

    /// <summary>A click on a page with the pointer, with the modifiers held now.</summary>
    public void Pick(int index)
    {
        var mods = Keyboard.Modifiers;
        Click(index, mods.HasFlag(ModifierKeys.Shift), mods.HasFlag(ModifierKeys.Control));
        Focus();
    }

    /// <summary>
    /// A click on a page: alone it picks that page only; with Shift the run from the page last
    /// clicked; with Ctrl it adds the page or takes it out.
    /// </summary>
    public void Click(int index, bool shift, bool ctrl)
    {
        if (index < 0 || index >= tiles.Count) return;
        if (shift)
        {
            int from = Picks.Anchor ?? index;
            Picks.Set(Enumerable.Range(Math.Min(from, index), Math.Abs(index - from) + 1));
        }
        else if (ctrl)
        {
            Picks.Toggle(index);
            Picks.Anchor = index;
        }
        else
        {
            Picks.Set([index]);
            Picks.Anchor = index;
        }
        Picks.Focus = index;
        tiles[index].Pop();
        Restyle();
    }

    /// <summary>The pointer is over this page, or over none.</summary>
    public void Hover(int? index)
    {
        if (Hovered == index) return;
        if (Hovered is { } old && old < tiles.Count) tiles[old].Hover(false);
        Hovered = index;
        if (index is { } now && now < tiles.Count) tiles[now].Hover(true);
    }

    /// <summary>Moves the keyboard to this page and scrolls it into view.</summary>
    public void FocusPage(int index)
    {
        if (index < 0 || index >= tiles.Count) return;
        Picks.Focus = index;
        if (index < frames.Count)
        {
            var frame = RingFor(index);
            double top = scroller.VerticalOffset, height = View();
            if (frame.Top < top) scroller.ScrollToVerticalOffset(Math.Max(0, frame.Top));
            else if (frame.Bottom + Label + FadeFrom > top + height) scroller.ScrollToVerticalOffset(frame.Bottom + Label + FadeFrom - height);
        }
        Focus();
        PlaceRing();
    }

    /// <summary>A key on the pages: the arrows, Home and End move, Space picks. Returns whether it was used.</summary>
    public bool PressKey(Key key)
    {
        int at = Math.Clamp(Picks.Focus, 0, Math.Max(0, tiles.Count - 1));
        int? to = key switch
        {
            Key.Right => at + 1,
            Key.Left => at - 1,
            Key.Down => at + Columns,
            Key.Up => at - Columns,
            Key.Home => 0,
            Key.End => tiles.Count - 1,
            _ => null,
        };
        if (to is { } next)
        {
            FocusPage(Math.Clamp(next, 0, tiles.Count - 1));
            return true;
        }
        if (key == Key.Space && tiles.Count > 0)
        {
            Click(at, false, true);
            return true;
        }
        return false;
    }

    /// <summary>The keyboard's ring round a page: two points clear of its butter outline.</summary>
    public Rect RingFor(int index) => index < frames.Count ? Rect.Inflate(frames[index], 9, 9) : Rect.Empty;

    /// <summary>Zooms the pages by this much, between <see cref="Least"/> and <see cref="Most"/> wide, keeping the point under <paramref name="around"/> where it is.</summary>
    public void ZoomBy(double factor, Point around)
    {
        double old = TileWidth > 0 ? TileWidth : PdfImportRules.StartTile(Across());
        double next = Math.Clamp(old * factor, Least, Most);
        double under = scroller.VerticalOffset + around.Y;
        zoomed = true;
        TileWidth = next;
        Relayout();
        scroller.ScrollToVerticalOffset(Math.Max(0, under * next / old - around.Y));
    }

    /// <summary>Dresses each page for whether it is picked, and the ring for where the keyboard is.</summary>
    public void Restyle()
    {
        bool any = Picks.Picked.Count > 0;
        for (int i = 0; i < tiles.Count; i++) tiles[i].Look(Picks.Contains(i), any);
        PlaceRing();
    }

    private double Across() => ActualWidth > 0 ? ActualWidth : 1280;

    private double View() => scroller.ViewportHeight > 0 ? scroller.ViewportHeight : ActualHeight;

    /// <summary>Lays the pages out for the width there is: rows of equal width pages, each row as tall as its tallest page.</summary>
    private void Relayout()
    {
        double width = Across();
        if (!zoomed || TileWidth <= 0) TileWidth = PdfImportRules.StartTile(width);
        Columns = PdfImportRules.Columns(width, TileWidth);
        double across = Columns * TileWidth + (Columns - 1) * Gap;
        double left = Math.Max(Side, (width - across) / 2);
        frames.Clear();
        double y = Top;
        for (int row = 0; row * Columns < tiles.Count; row++)
        {
            double tallest = 0;
            for (int c = 0; c < Columns && row * Columns + c < tiles.Count; c++)
            {
                int i = row * Columns + c;
                var (w, h) = Pages.Sizes[i];
                double height = w > 0 ? TileWidth * h / w : TileWidth;
                var frame = new Rect(left + c * (TileWidth + Gap), y, TileWidth, height);
                frames.Add(frame);
                tiles[i].Place(frame);
                tallest = Math.Max(tallest, height);
            }
            y += tallest + Label + Gap;
        }
        sheet.Width = width;
        sheet.Height = y + PdfImportView.BarRoom;
        Fade();
        PlaceRing();
        WantNear();
    }

    /// <summary>The pages fade from opaque to gone above the bar.</summary>
    private void Fade()
    {
        double height = ActualHeight;
        if (height <= FadeFrom) { scroller.OpacityMask = null; return; }
        scroller.OpacityMask = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, height),
            GradientStops =
            {
                new GradientStop(Colors.Black, 0),
                new GradientStop(Colors.Black, (height - FadeFrom) / height),
                new GradientStop(Colors.Transparent, (height - FadeTo) / height),
                new GradientStop(Colors.Transparent, 1),
            },
        };
    }

    /// <summary>Asks for the pictures of the pages within a screen of the view; sharp ones once the pages are large.</summary>
    private void WantNear()
    {
        double top = scroller.VerticalOffset, height = View();
        if (height <= 0) return;
        bool sharp = TileWidth > 240;
        for (int i = 0; i < frames.Count; i++)
            if (frames[i].Bottom >= top - height && frames[i].Top <= top + 2 * height)
                tiles[i].Want(Pages, sharp);
    }

    /// <summary>The keyboard's ring, round the page the keyboard is on while the pages have the keyboard.</summary>
    private void PlaceRing()
    {
        var box = RingFor(Picks.Focus);
        if (box.IsEmpty || !IsKeyboardFocusWithin) { ring.Visibility = Visibility.Hidden; return; }
        ring.Width = box.Width;
        ring.Height = box.Height;
        System.Windows.Controls.Canvas.SetLeft(ring, box.X);
        System.Windows.Controls.Canvas.SetTop(ring, box.Y);
        ring.Visibility = Visibility.Visible;
    }
}

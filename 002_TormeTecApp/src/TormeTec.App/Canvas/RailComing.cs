using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TormeTec.Core;
using SkiaSharp;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using Panel = System.Windows.Controls.Panel;

namespace TormeTec.App.Canvas;

/// <summary>Placeholders at the head of the rail: for captures that have ended but are still being kept, and for
/// members' captures that are on their way. One entry stands until the keeping settles: the record lands, or the
/// capture came to nothing.</summary>
internal static class RailComing
{
    /// <summary>
    /// Newest first, since Add inserts at index 0. The list has no lock; the sweep reads and
    /// changes it on the dispatcher of the thread that first called Add.
    /// </summary>
    static readonly List<Shot> shots = [];
    /// <summary>Raised whenever a placeholder is added or taken away.</summary>
    public static event Action? Changed;

    public static IReadOnlyList<Shot> Shots => shots;

    /// <summary>Put a placeholder at the head of the rail, made from the captured area. The caller reports the
    /// outcome with Done; the sweep takes away any placeholder still standing after Longest.</summary>
    public static string? Add(SKBitmap source, SKRectI area)
    {
        // Started before the picture is made, so a placeholder's age and LastToTileMs include the
        // time spent shrinking it.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // No picture (the area misses the bitmap, or no subset could be taken) means no
            // placeholder and a null key, which Done ignores.
            if (Small(source, area) is not { } image) return null;
            var key = Guid.NewGuid().ToString("N");
            // The shape comes from the caller's area as given, not the clipped one: 800×300 gives
            // 2.67. A zero or negative height falls back to 1.6.
            shots.Insert(0, new Shot(key, image, area.Height > 0 ? area.Width / (double)area.Height : 1.6, clock));
            AppLog.Write($"rail: a placeholder for the capture, made in {clock.ElapsedMilliseconds} ms");
            // Each new placeholder starts the sweep again, because the timer stops itself once the
            // list is empty.
            Sweep();
            Changed?.Invoke();
            return key;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or OutOfMemoryException)
        {
            // A failure while shrinking only costs the placeholder; the capture goes on without
            // one.
            AppLog.Write($"rail: no placeholder ({e.GetType().Name}: {e.Message})");
            return null;
        }
    }

    /// <summary>The capture behind the placeholder is kept (and its real tile arrives from the watcher) or it
    /// came to nothing; either way nothing is loading.</summary>
    public static void Done(string? key, bool kept = true)
    {
        // A null key or one already gone (taken by the sweep, or a second Done) is ignored, so
        // calling Done twice does no harm.
        if (key == null) return;
        var i = shots.FindIndex(s => s.Key == key);
        if (i < 0) return;
        var shot = shots[i];
        shots.RemoveAt(i);
        if (kept)
        {
            // Only kept captures set this, measured from the start of Add to Done.
            LastToTileMs = shot.Clock.ElapsedMilliseconds;
            AppLog.Write($"rail: the capture's real tile {LastToTileMs} ms after the capture");
        }
        else AppLog.Write("rail: a placeholder taken away, the capture not kept");
        Changed?.Invoke();
    }

    /// <summary>
    /// The timer is left running; its next tick finds the list empty and stops it.
    /// </summary>
    internal static void ClearForTest()
    {
        shots.Clear();
        Changed?.Invoke();
    }

    /// <summary>Keep a timer going that takes away placeholders older than Longest; it stops once none is left.</summary>
    static void Sweep()
    {
        // Made once, on the dispatcher of the thread that first calls Add. Ticks come every 5 s,
        // so a placeholder can stand up to about 35 s, not exactly Longest.
        sweep ??= new(TimeSpan.FromSeconds(5), System.Windows.Threading.DispatcherPriority.Background,
            static (_, _) =>
            {
                // The keys are copied first, because Done removes items from the list being
                // walked.
                foreach (var key in shots.Where(s => s.Clock.Elapsed > Longest).Select(s => s.Key).ToList()) Done(key, kept: false);
                if (shots.Count == 0) sweep?.Stop();
            }, System.Windows.Threading.Dispatcher.CurrentDispatcher);
        sweep.Start();
    }
    static System.Windows.Threading.DispatcherTimer? sweep;

    /// <summary>The captured area, shrunk to at most 264 pixels wide and frozen.</summary>
    static BitmapSource? Small(SKBitmap source, SKRectI area)
    {
        // The area is clipped to the bitmap; SKRectI is a struct, so the caller's rectangle is
        // untouched. An area wholly outside leaves it empty.
        area.Intersect(new(0, 0, source.Width, source.Height));
        if (area.Width < 1 || area.Height < 1) return null;
        using var piece = new SKBitmap();
        if (!source.ExtractSubset(piece, area)) return null;
        // Never enlarged: an 800×300 area scales by 0.33 to 264×99, while a 200-wide area keeps
        // its size.
        var scale = Math.Min(1, 264.0 / area.Width);
        // Each side stays at least one pixel after rounding. Bgra8888 with premultiplied alpha is
        // the layout of Pbgra32 below, so the bytes carry over as they are.
        var info = new SKImageInfo(Math.Max(1, (int)Math.Round(area.Width * scale)), Math.Max(1, (int)Math.Round(area.Height * scale)), SKColorType.Bgra8888, SKAlphaType.Premul);
        using var small = new SKBitmap(info);
        using (var canvas = new SKCanvas(small)) using (var image = SKImage.FromBitmap(piece))
            canvas.DrawImage(image, new SKRect(0, 0, info.Width, info.Height), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        // BitmapSource.Create copies the buffer, so disposing small afterwards leaves the picture
        // intact.
        BitmapSource pixels = BitmapSource.Create(info.Width, info.Height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null,
            small.GetPixels(), small.ByteCount, small.RowBytes);
        // Frozen, so it can be shared across threads and cannot change.
        pixels.Freeze();
        return pixels;
    }

    /// <summary>The placeholders of the user's own captures, newest first: each the capture's picture in a card the
    /// tile's width and in its own shape, with the spinner; it takes no clicks and is named for screen readers.</summary>
    public static IEnumerable<FrameworkElement> Tiles(double thumb) =>
        shots.Select(s =>
        {
            // The card's height is capped at thumb×180/132, e.g. 180 for a 132 thumb. The floor is
            // 40, or the cap if that is smaller.
            var capW = thumb * 180 / 132;
            var minHeight = Math.Min(40, capW);
            // Guards against dividing by a zero or tiny aspect.
            var height = thumb / Math.Max(0.01, s.Aspect);
            // A shot taller than the card allows is shown whole; any other fills the card.
            var picture = new Image { Source = s.Picture, Stretch = height > capW * 1.03 ? Stretch.Uniform : Stretch.UniformToFill };
            RenderOptions.SetBitmapScalingMode(picture, BitmapScalingMode.HighQuality);
            // For a 132 thumb and aspect 2.67 the card is 49 high.
            Border card = new()
            {
                Child = picture,
                Width = thumb,
                Height = Math.Round(Math.Clamp(height, minHeight, capW)),
                CornerRadius = new(14),
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromArgb(26, 0, 0, 0)),
                BorderThickness = new(0.5),
            };
            // 13.5 is the 14 corner less the half-pixel border, keeping the picture inside the
            // rounded edge. It is redone on each size change because RenderSize is zero before
            // layout.
            picture.SizeChanged += (_, _) => picture.Clip = new RectangleGeometry(new(picture.RenderSize), 13.5, 13.5);
            FrameworkElement tile = Rail.LoadingTile(new Grid { Children = { card } }, picture);
            // The prefix keeps these apart from the "member-coming:" tiles.
            tile.Tag = "coming:" + s.Key;
            tile.IsHitTestVisible = false;
            tile.HorizontalAlignment = HorizontalAlignment.Left;
            AutomationProperties.SetName(tile, "Your new screenshot, loading");
            return tile;
        });

    /// <summary>Placeholders for members' captures on their way, in the order given: each a card of the
    /// screenshot's shape filled with a neutral tint, with the spinner and the member's name as its tip.</summary>
    public static IEnumerable<FrameworkElement> MemberTiles(double thumb, IReadOnlyList<SharedProjects.Coming> coming) =>
        coming.Select(c =>
        {
            // A missing or zero size gives 1.6. Clamping to 0.5–4 keeps extreme shapes from making
            // a sliver or a tower: 1920×1080 gives 1.78, a card 74 high for a 132 thumb.
            var w = c.Size is { Width: > 0, Height: > 0 } t ? t.Width / t.Height : 1.6;
            var aspect = Math.Clamp(w, .5, 4);
            var capW = thumb * 180 / 132;
            var minHeight = Math.Min(40, capW);
            var fill = new Border { Background = new SolidColorBrush(MemberFill) };
            Border card = new()
            {
                Child = fill,
                Width = thumb,
                Height = Math.Round(Math.Clamp(thumb / aspect, minHeight, capW)),
                CornerRadius = new(14),
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromArgb(26, 0, 0, 0)),
                BorderThickness = new(0.5),
            };
            fill.SizeChanged += (_, _) => fill.Clip = new RectangleGeometry(new(fill.RenderSize), 13.5, 13.5);
            var tip = SharedProjects.ComingTip(c.ByName);
            FrameworkElement tile = Rail.LoadingTile(new Grid { Children = { card } }, fill);
            tile.Tag = "member-coming:" + c.Name;
            tile.ToolTip = tip;
            tile.Focusable = false;
            tile.HorizontalAlignment = HorizontalAlignment.Left;   // one width everywhere; no stretch to the row
            // There is no screenshot under the tile yet: clicks and the context menu are swallowed, and a
            // transparent background makes the whole tile take them.
            if (tile is Panel p) p.Background = Brushes.Transparent;
            tile.PreviewMouseDown += (_, e) => e.Handled = true;
            tile.PreviewMouseUp += (_, e) => e.Handled = true;
            tile.ContextMenuOpening += (_, e) => e.Handled = true;
            AutomationProperties.SetName(tile, tip);
            return tile;
        });

    /// <summary>How long a placeholder may stand before the sweep takes it away.</summary>
    public static readonly TimeSpan Longest = TimeSpan.FromSeconds(30);
    /// <summary>How long the last kept capture's placeholder stood, from the capture until its real tile
    /// replaced it; -1 before any placeholder has settled.</summary>
    public static long LastToTileMs { get; private set; } = -1;

    /// <summary>
    /// Clock keeps running after the shot is removed; nothing stops it.
    /// </summary>
    public sealed record Shot(string Key, BitmapSource Picture, double Aspect, System.Diagnostics.Stopwatch Clock);

    /// <summary>The light neutral tint behind a member's placeholder.</summary>
    public static readonly Color MemberFill = Color.FromRgb(230, 230, 235);
}

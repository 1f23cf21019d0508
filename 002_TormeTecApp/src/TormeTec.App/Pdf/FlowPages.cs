/*
 * Lays out document pages on a dedicated STA dispatcher thread and renders them to PNG bytes on
 * request. Make starts that thread through Pager, runs the build callback on it, and wraps the
 * result. Render sends each draw back onto the same dispatcher, because the page visuals belong to
 * it. Dispose sets the shared closed flag and shuts the dispatcher down, after which Render and
 * Draw return null.
 */
namespace TormeTec.App.Pdf;

using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TormeTec.Core;

/// <summary>Pages carrying their own rendering: every page drawn to a target on the document's own
/// dispatcher thread.</summary>
internal sealed class FlowPages : DrawnPages
{
    /// <param name="Make">Must be called on the document dispatcher's thread: the pages' elements
    /// belong to that dispatcher and WPF does not let another thread touch them.</param>
    public sealed record Page((double Width, double Height) Size, Func<Visual> Make, string? Label = null);

    private readonly Dispatcher pager;
    private readonly List<Page> pages;
    private readonly List<(double Width, double Height)> sizes;
    /// <summary>
    /// Volatile because Dispose may set it from one thread while Render and Draw read it from
    /// others.
    /// </summary>
    private volatile bool closed;

    public override int Count => pages.Count;
    public override IReadOnlyList<(double Width, double Height)> Sizes => sizes;

    private FlowPages(string name, ImportKind kind, Dispatcher pager, List<Page> pages)
    {
        Name = name;
        Kind = kind;
        this.pager = pager;
        this.pages = pages;
        sizes = [.. pages.Select(p => p.Size)];
        // Labels are exposed only when every page has one and at least one page exists; otherwise
        // the property is null.
        Labels = pages.All(p => p.Label != null) && pages.Count > 0 ? [.. pages.Select(p => p.Label!)] : null;
    }

    /// <summary>Each document gets its own dispatcher on its own thread, shut down with the document.</summary>
    private static Task<Dispatcher> Pager(string name)
    {
        // Asynchronous continuations keep the awaiting caller from running inline on the new
        // thread before Dispatcher.Run starts.
        var ready = new TaskCompletionSource<Dispatcher>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() => { ready.SetResult(Dispatcher.CurrentDispatcher); Dispatcher.Run(); })
        { IsBackground = true, Name = "TormeTec pages: " + name };
        // WPF elements require a single-threaded apartment thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return ready.Task;
    }

    /// <summary>Lays the pages out on the dispatcher's thread, which all later reads must stay on.</summary>
    public static async Task<FlowPages?> Make(string name, ImportKind kind, Func<CancellationToken, List<Page>> build, CancellationToken cancel)
    {
        var pager = await Pager(name).ConfigureAwait(false);
        try
        {
            var pages = await pager.InvokeAsync(() => build(cancel), System.Windows.Threading.DispatcherPriority.Normal, cancel).Task.ConfigureAwait(false);
            // An empty or cancelled build still shuts the dispatcher down, so no thread is left
            // running.
            if (pages.Count == 0 || cancel.IsCancellationRequested) { pager.InvokeShutdown(); return null; }
            // Only the first 300 pages are kept; sizes and labels are derived from this trimmed
            // list.
            return new FlowPages(name, kind, pager, [.. pages.Take(300)]);
        }
        catch (Exception e) { AppLog.Write($"document import: {name} not laid out ({e.GetType().Name}: {e.Message})"); pager.InvokeShutdown(); return null; }
    }

    public override void Dispose()
    {
        // Makes repeated Dispose calls harmless.
        if (closed) return;
        closed = true;
        pager.InvokeShutdown();
    }

    protected override async Task<byte[]?> Render(int index, int width)
    {
        if (closed || index < 0 || index >= pages.Count) return null;
        try { return await pager.InvokeAsync(() => Draw(index, width)).Task.ConfigureAwait(false); }
        catch (Exception e) when (e is TaskCanceledException or InvalidOperationException or OperationCanceledException) { return null; }
        catch (Exception e) { AppLog.Write($"document import: page {index + 1} would not draw ({e.GetType().Name})"); return null; }
    }

    private byte[]? Draw(int index, int width)
    {
        if (closed) return null;
        // A fresh visual is built for each draw, on the dispatcher thread that owns it.
        var element = pages[index].Make();
        var (pointWidth, pointHeight) = pages[index].Size;
        double dip = pointWidth * 96d / 72;
        // For a 612-point page, dip is 816; at width 408 the scale is 0.5, so a 792-point height
        // becomes 528 pixels at 48 dpi.
        double scale = width / Math.Max(1d, dip);
        int height = Math.Max(1, (int)Math.Round(pointHeight * 96d / 72 * scale));
        var target = new RenderTargetBitmap(width, height, 96 * scale, 96 * scale, PixelFormats.Pbgra32);
        var backing = new DrawingVisual();
        // The white backing fills the page area, so transparent regions of the element come out
        // white in the PNG.
        using (var dc = backing.RenderOpen()) dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, dip, pointHeight * 96d / 72));
        target.Render(backing);
        target.Render(element);          // synchronously — the element belongs to this thread
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(target));
        using var png = new MemoryStream();
        encoder.Save(png);
        return png.ToArray();
    }
}

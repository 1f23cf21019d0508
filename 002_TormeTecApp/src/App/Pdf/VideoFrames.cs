using SkiaSharp;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using static TormeTec.App.Capture.Importer;
using TormeTec.Core;
using Windows.Media.Editing;
using Windows.Media.MediaProperties;
using MediaFrames = Windows.Media.Editing.MediaComposition;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace TormeTec.App.Pdf;

sealed class VideoFrames : IImportPages, IDisposable
{
    readonly object sync = new();
    // Two pictures per moment: a small still for the boards, and its encoded bytes kept for a
    // stand-in when its real frame can't be read.
    readonly Dictionary<double, BitmapSource> small = new();
    readonly Dictionary<double, byte[]> smallPng = new();
    readonly Dictionary<double, BitmapSource> sharp = new();
    readonly Dictionary<double, Task<BitmapSource?>> sharpAsked = new();
    readonly Dictionary<double, TaskCompletionSource<BitmapSource?>> waiting = new();
    // One decoder at a time.
    readonly SemaphoreSlim decoder = new(1);
    readonly int askWidth, askHeight;
    volatile bool stopped, closed;
    int turnBy;

    VideoFrames(string path, MediaFrames composition, double duration, int width, int height, int displayWidth, int displayHeight)
    {
        Path = path;
        Name = System.IO.Path.GetFileName(path);
        this.composition = composition;
        Duration = duration;
        askWidth = width;
        askHeight = height;
        var (dw, dh) = (displayWidth, displayHeight);
        PixelScale = VideoRules.PixelScale(dw, dh);
        FrameSize = new Sz(dw / PixelScale, dh / PixelScale);
        Every = VideoRules.Interval(duration);
        times = VideoRules.Times(duration);
    }

    // May return null when the file can't be read at all.
    public static async Task<VideoFrames?> OpenAsync(string path, CancellationToken cancel)
    {
        try
        {
            var file = await StorageFile.GetFileFromPathAsync(System.IO.Path.GetFullPath(path)).AsTask(cancel).ConfigureAwait(false);
            var clip = await MediaClip.CreateFromFileAsync(file).AsTask(cancel).ConfigureAwait(false);
            var coded = clip.GetVideoEncodingProperties();
            var width = (int)coded.Width;
            var height = (int)coded.Height;
            var duration = clip.OriginalDuration.TotalSeconds;
            // An MP4 keeps its own account of the turn, and it wins: Windows' orientation counts
            // only when the file has none.
            var rotated = Mp4Rotation.Track(path);
            var turn = rotated?.Item1 ?? 0;
            try
            {
                var properties = await file.Properties.GetVideoPropertiesAsync().AsTask(cancel).ConfigureAwait(false);
                if (rotated is null) turn = ((int)properties.Orientation % 360 + 360) % 360;
                if (width <= 0 || height <= 0) { width = (int)properties.Width; height = (int)properties.Height; }
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { }
            if (width <= 0 || height <= 0 || !double.IsFinite(duration) || duration <= 0) return null;
            var (displayWidth, displayHeight) = rotated is (_, > 0, > 0)
                ? VideoRules.Upright(rotated.Value.Item2, rotated.Value.Item3, turn)
                : (width, height);
            // Without a quarter turn both must draw the picture the same way round; when they
            // disagree, Windows' dimensions are taken.
            if (displayHeight > displayWidth != (height > width) && turn is 0 or 180)
                (displayWidth, displayHeight) = (width, height);
            var mediaComposition = new MediaFrames();
            mediaComposition.Clips.Add(clip);
            var frames = new VideoFrames(path, mediaComposition, duration, width, height, displayWidth, displayHeight);
            using var probe = await frames.Frame(0, maxPixels: 64).ConfigureAwait(false);
            if (probe is null) { frames.Dispose(); return null; }
            // When the first frame is square, already agrees with the expected shape, or the turn
            // is not a quarter one, it's left alone; otherwise it's turned once.
            frames.turnBy = probe.Width == probe.Height || probe.Height > probe.Width == displayHeight > displayWidth || turn is not (90 or 270) ? 0 : turn;
            AppLog.Write($"video import: {System.IO.Path.GetFileName(path)} track {(rotated is { } stored ? $"{stored.Item2}x{stored.Item3} turn {stored.Item1}°" : "none")}, "
                + $"Windows says {width}x{height}, seen {displayWidth}x{displayHeight}; Windows' first frame {probe.Width}x{probe.Height}, so turned by TormeTec {frames.turnBy}°");
            return frames;
        }
        catch (OperationCanceledException) { return null; }
        catch (Exception ex) { AppLog.Write($"video import: {System.IO.Path.GetFileName(path)} not read ({ex.GetType().Name}: {ex.Message})"); return null; }
    }

    readonly List<double> times;
    Task? reading;
    public string Path { get; }
    public string Name { get; }
    public ImportKind Kind => ImportKind.Video;
    public int ImportAtOnce => 1;
    public double Duration { get; }
    public double Every { get; }
    public Sz FrameSize { get; }
    public double PixelScale { get; }
    public int Ready { get { lock (sync) return times.Count(small.ContainsKey); } }
    public event Action<int, int>? Progress;   // frames read so far, of how many

    readonly MediaFrames composition;

    public IReadOnlyList<double> Times { get { lock (sync) return times.ToArray(); } }
    public int Count { get { lock (sync) return times.Count; } }
    public IReadOnlyList<(double W, double H)> Sizes => Enumerable.Repeat((FrameSize.Width, FrameSize.Height), Count).ToList();
    double TimeAt(int index) { lock (sync) return index >= 0 && index < times.Count ? times[index] : -1; }

    public void Start()
    {
        lock (sync)
        {
            if (reading is { IsCompleted: false } || closed) return;
            stopped = false;
            reading = Task.Run(ReadAll);
        }
    }

    public void Stop()
    {
        stopped = true;
    }

    // In time order, every moment gets a small still; a sharper one is read only when asked for.
    async Task ReadAll()
    {
        while (!stopped && !closed)
        {
            double at;
            lock (sync)
            {
                var next = times.FirstOrDefault(t => !small.ContainsKey(t), -1);
                if (next < 0) { reading = null; return; }
                at = next;
            }
            using var frame = await Frame(at, 480);
            var png = Png(frame) ?? Png(Grey()) ?? Array.Empty<byte>();
            var picture = Source(png);
            int done, total;
            TaskCompletionSource<BitmapSource?>? woken;
            lock (sync)
            {
                if (picture is not null) { small[at] = picture; smallPng[at] = png; } else small[at] = null!;
                woken = waiting.Remove(at, out var w) ? w : null;
                done = times.Count(small.ContainsKey);
                total = times.Count;
            }
            woken?.TrySetResult(picture);
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // Each frame arrives off-thread: the dialog hears of it on its own thread.
            if (dispatcher is { })
                _ = dispatcher.BeginInvoke(() => Progress?.Invoke(done, total));
            else
                Progress?.Invoke(done, total);
        }
        lock (sync) reading = null;
    }

    // A moment the user picked; none twice.
    public int? Add(double t)
    {
        var at = VideoRules.Clamp(t, Duration);
        int index;
        lock (sync)
        {
            if (times.Any(x => Math.Abs(x - at) < 0.05)) return null;
            times.Add(at);
            times.Sort();
            index = times.IndexOf(at);
        }
        Start();                       // its thumbnail arrives whenever, like any other's
        return index;
    }

    public int? IndexOf(double t)
    {
        lock (sync)
        { var i = times.FindIndex(x => Math.Abs(x - t) < 0.05); return i >= 0 ? i : null; }
    }

    // The frame at a moment, decoded one at a time. Bigger only when asked.
    public async Task<SKBitmap?> Frame(double t, int? maxPixels)
    {
        if (closed) return null;
        // The file's own shape is always what the thumbnail is asked in; the turn is applied
        // to the pixels right after.
        var scale = maxPixels is { } max ? Math.Min(1.0, (double)max / Math.Max(askWidth, askHeight)) : 1.0;
        var width = Math.Max(2, (int)Math.Round(askWidth * scale));
        var height = Math.Max(2, (int)Math.Round(askHeight * scale));
        await decoder.WaitAsync().ConfigureAwait(false);
        try
        {
            if (closed) return null;
            var clock = TimeSpan.FromSeconds(Math.Min(Math.Max(0, t), Math.Max(0, Duration - 0.01)));
            using Windows.Graphics.Imaging.ImageStream? stream = await composition
                .GetThumbnailAsync(clock, width, height, VideoFramePrecision.NearestFrame).AsTask().ConfigureAwait(false);
            if (stream is null) return null;
            using var read = System.IO.WindowsRuntimeStreamExtensions.AsStreamForRead(stream);
            using var bytes = new MemoryStream();
            await read.CopyToAsync(bytes).ConfigureAwait(false);
            var bitmap = SKBitmap.Decode(bytes.ToArray());
            return bitmap is null ? null : Upright(bitmap);
        }
        catch (Exception ex) { AppLog.Write($"video import: frame at {VideoRules.Label(t)} not read ({ex.GetType().Name})"); return null; }
        finally { decoder.Release(); }
    }

    // Turned the rest of the way to upright; see OpenAsync's call.
    SKBitmap Upright(SKBitmap b)
    {
        if (turnBy == 0) return b;
        var sideways = turnBy is 90 or 270;
        var turned = new SKBitmap(sideways ? b.Height : b.Width, sideways ? b.Width : b.Height, b.ColorType, b.AlphaType);
        using var canvas = new SKCanvas(turned);
        canvas.Translate(turned.Width / 2f, turned.Height / 2f);
        canvas.RotateDegrees(turnBy);
        canvas.Translate(-b.Width / 2f, -b.Height / 2f);
        canvas.DrawBitmap(b, 0, 0);
        b.Dispose();
        return turned;
    }

    SKBitmap Grey()
    {
        var width = 32;
        var height = Math.Max(1, (int)Math.Round(width * FrameSize.Height / Math.Max(1, FrameSize.Width)));
        var bitmap = new SKBitmap(width, height, false);
        bitmap.Erase(new SKColor(89, 89, 89));
        return bitmap;
    }

    static byte[]? Png(SKBitmap? b)
    {
        if (b is null) return null;
        using SKImage image = SKImage.FromBitmap(b); using SKData data = image.Encode(SKEncodedImageFormat.Png, 90);
        return data?.ToArray();
    }

    static BitmapSource? Source(byte[] png)
    {
        if (png.Length == 0) return null;   // nothing to decode
        try
        {
            var frame = BitmapFrame.Create(new MemoryStream(png), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            frame.Freeze();
            return frame;
        }
        catch (Exception ex) when (ex is System.NotSupportedException or System.IO.FileFormatException or ArgumentException) { return null; }
    }

    // null until its picture has been read.
    public BitmapSource? Made(int index, bool wantSharp = false)
    {
        var t = TimeAt(index);
        lock (sync) return (wantSharp ? sharp : small).TryGetValue(t, out var p) ? p : null;
    }

    public Task<BitmapSource?> Thumbnail(int index, bool wantSharp = false)
    {
        var t = TimeAt(index);
        if (t < 0) return Task.FromResult<BitmapSource?>(null);
        lock (sync)
        {
            if (wantSharp)
            {
                if (sharp.TryGetValue(t, out var done)) return Task.FromResult<BitmapSource?>(done);
                if (sharpAsked.TryGetValue(t, out var pending)) return pending;
                var task = Task.Run(async Task<BitmapSource?> () =>
                {
                    using var bigger = await Frame(t, 960);
                    var raw = Png(bigger);
                    var picture = raw is null ? null : Source(raw);
                    if (picture is not null) lock (sync) sharp[t] = picture;
                    return picture;
                });
                sharpAsked[t] = task;
                return task;
            }
            if (small.TryGetValue(t, out var ready)) return Task.FromResult<BitmapSource?>(ready);
            if (!waiting.TryGetValue(t, out var waited))
                waiting[t] = waited = new TaskCompletionSource<BitmapSource?>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (stopped) _ = Task.Run(async () =>
            {
                using var frame = await Frame(t, 480);
                var raw = Png(frame) ?? Array.Empty<byte>();
                var picture = Source(raw);
                lock (sync) { if (picture is not null) { small[t] = picture; smallPng[t] = raw; } waiting.Remove(t); }
                waited.TrySetResult(picture);
            });
            else Start();
            return waited.Task;
        }
    }

    // A video frame came in whole: nothing to cut
    public Sz ImportSize(int index) => FrameSize;

    // The deck must print even for a frame Windows won't read again: the small picture kept
    // for the detail boards, or a neutral card. Never a missing page.
    public Task<SKBitmap?> StandIn(int index)
    {
        var t = TimeAt(index);
        byte[]? raw;
        lock (sync) raw = smallPng.TryGetValue(t, out var p) ? p : null;
        SKBitmap? bitmap = null;
        if (raw is not null) bitmap = SKBitmap.Decode(raw);
        return Task.FromResult<SKBitmap?>(bitmap ?? Grey());
    }

    // Read again, true-size this time: one decode through the shared gate.
    public async Task<Picture?> ForImport(int index)
    {
        var t = TimeAt(index);
        if (t < 0) return null;
        var big = await Frame(t, null);
        return big is null ? null : new Picture(big, big.Width / FrameSize.Width);
    }

    public string Label(int index) { var t = TimeAt(index); return t >= 0 ? VideoRules.Label(t) : ""; }
    public string Spoken(int index) => VideoRules.Spoken(TimeAt(index), index, Count);
    public string? SourcePage(int index) => VideoRules.SourcePage(TimeAt(index), Duration);

    public void Dispose()
    {
        if (closed) return;
        stopped = true;
        _ = Task.Run(async () =>
        {
            await decoder.WaitAsync().ConfigureAwait(false);
            try
            {
                closed = true;
                if (composition is WinRT.IWinRTObject winrt) winrt.NativeObject.Dispose();
            }
            catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException) { }
            finally { decoder.Release(); }
        }).Wait(TimeSpan.FromSeconds(5));
        lock (sync) foreach (var w in waiting.Values) w.TrySetResult(null);
    }
}

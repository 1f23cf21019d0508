using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using SkiaSharp;
using TormeTec.App.Canvas;
using TormeTec.App.History;
using TormeTec.Core;

namespace TormeTec.App.Share;

/// <summary>
/// The share links, kept in a JSON file of their own beside History.
/// </summary>
internal static partial class ShareStore
{
    public static string FilePath => Path.Combine(Recents.ProfileRoot, "ShareLinks.json");

    private static readonly object gate = new();
    private static Dictionary<string, ShareLink>? links;

    public static void Reload()
    {
        // The file is read again on the next lookup.
        lock (gate) links = null;
    }

    /// <summary>
    /// Callers hold the gate. Only IOException is caught, and an unreadable file counts as no
    /// links.
    /// </summary>
    private static Dictionary<string, ShareLink> All()
    {
        if (links is not null) return links;
        try
        {
            links = File.Exists(FilePath) ? ShareLinkFile.Parse(File.ReadAllText(FilePath)) : [];
        }
        catch (IOException)
        {
            links = [];
        }
        return links;
    }

    public static ShareLink? Existing(string page)
    {
        lock (gate) return All().GetValueOrDefault(page);
    }

    public static ShareLink LinkFor(string page)
    {
        // An existing link is returned as stored, whether on or off.
        lock (gate)
            if (All().TryGetValue(page, out var existing)) return existing;

        // A new link starts on or off according to the Settings switch, and Set keeps it.
        var link = ShareLink.Make(Prefs.ShareLinks);
        Set(link, page);
        return link;
    }
}

/// <summary>
/// Sends shots' pictures to their share links through one uploader for the whole app, and copies or opens a link for the
/// card.
/// </summary>
internal static class Shares
{
    private static ShareUploader? uploader;

    /// <summary>
    /// Built on first use rather than at start up.
    /// </summary>
    public static ShareUploader Uploader
    {
        // The setter lets the checks replace the uploader and put it back.
        get => uploader ??= new ShareUploader(MakeClient(), Later, Post);
        set => uploader = value;
    }

    private static IShareClient MakeClient()
    {
        // TORMETEC_SHARE_URL overrides the endpoint. Without it, a test run gets HeldClient, which
        // sends nothing.
        var debug = Telemetry.EnvUrl("TORMETEC_SHARE_URL");
        if (debug is not null) return new HttpShareClient(debug.AbsoluteUri);
        return Telemetry.TestMode ? new HeldClient() : new HttpShareClient("https://tormetec.app/v1/share");
    }

    /// <summary>
    /// Runs the work once after the delay on the calling thread's dispatcher; disposing the result stops it.
    /// </summary>
    public static IDisposable Later(TimeSpan delay, Action work)
    {
        var timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = delay,
        };
        // The timer is stopped before the work, so the work runs once.
        timer.Tick += (_, _) => { timer.Stop(); work(); };
        timer.Start();
        return new Stopper(timer);
    }

    private static void Post(Action a)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Runs inline when there is no application dispatcher or when already on its thread.
        // Otherwise it is queued to that thread.
        if (dispatcher is null || dispatcher.CheckAccess()) a();
        else dispatcher.BeginInvoke(a);
    }

    /// <summary>Set by the check, so a test never writes to the real clipboard</summary>
    public static string? ClipboardOverride { get; set; }

    public static void CopyText(string text)
    {
        if (ClipboardOverride is { } path)
        {
            File.WriteAllText(path, text);
            return;
        }
        try
        {
            // Another process may hold the clipboard. The failure is logged, not thrown, so a copy
            // can fail without a word.
            System.Windows.Clipboard.SetText(text);
        }
        catch (ExternalException ex)
        {
            AppLog.Write("share: clipboard busy (" + ex.Message + ")");
        }
    }

    public static void Open(string url)
    {
        if (ClipboardOverride is not null) return;
        try
        {
            // UseShellExecute hands the URL to the default browser. .NET Core defaults it to
            // false.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            AppLog.Write("share: browser would not open (" + ex.Message + ")");
        }
    }

    /// <summary>
    /// The picture in the first encoding, then in each next one while it is over the server's 4 000 000 byte limit; none
    /// when an encoding fails.
    /// </summary>
    public static SharePicture? Encode(SKBitmap image, double scale)
    {
        using var _ = Perf.Begin("share encode");
        var how = ShareEncoding.First;
        while (true)
        {
            var made = Encode(image, how, scale);
            // A failed encoding ends the search with null rather than trying the next one.
            if (made is null) return null;
            // When Next gives no further step, this result is returned, whatever its size.
            if (ShareEncoding.Next(how, made.Data.Length, 4000000L) is not { } smaller) return made;
            how = smaller;
        }
    }

    private static SharePicture? Encode(SKBitmap image, ShareEncoding how, double scale)
    {
        switch (how)
        {
            case ShareEncoding.Png:
                return new SharePicture(Exporter.Png(image), "png", image.Width, image.Height, scale);
            case ShareEncoding.Jpeg jpeg:
                var source = image;
                SKBitmap? shrunk = null;
                if (jpeg.Scale < 1)
                {
                    // Truncated, but never below 1 pixel. At scale 0.5, 3600×2400 becomes
                    // 1800×1200.
                    var w = Math.Max(1, (int)(image.Width * jpeg.Scale));
                    var h = Math.Max(1, (int)(image.Height * jpeg.Scale));
                    var info = new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Premul);
                    shrunk = image.Resize(info, new SKSamplingOptions(SKCubicResampler.Mitchell));
                    if (shrunk is null) return null;
                    source = shrunk;
                }
                try
                {
                    // Quality 0–1 is mapped to 0–100, so 0.85 gives 85.
                    using var data = source.Encode(SKEncodedImageFormat.Jpeg, (int)Math.Round(jpeg.Quality * 100));
                    // Width and height are those of the shrunk source. The scale passed in is kept
                    // as given.
                    return data is null ? null : new SharePicture(data.ToArray(), "jpeg", source.Width, source.Height, scale);
                }
                finally { shrunk?.Dispose(); }
            default: return null;
        }
    }

    /// <summary>
    /// For test runs: sends nothing, logs what was held and answers with no status.
    /// </summary>
    private sealed class HeldClient : IShareClient
    {
        public Task<(int, System.Text.Json.Nodes.JsonObject?)> Post(System.Text.Json.Nodes.JsonObject body)
        {
            AppLog.Write($"share: test run, {body["op"]} held");
            // Status 0 with no body.
            return Task.FromResult<(int, System.Text.Json.Nodes.JsonObject?)>((0, null));
        }

        public Task<int> Put(string url, string contentType, byte[] data) => Task.FromResult(0);
    }

    private sealed class Stopper(System.Windows.Threading.DispatcherTimer t) : IDisposable { public void Dispose() => t.Stop(); }
}

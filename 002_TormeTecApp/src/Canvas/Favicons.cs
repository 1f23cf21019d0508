using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TormeTec.App.History;
using TormeTec.Core;
using SkiaSharp;
using Favicon = TormeTec.Core.Favicon;

namespace TormeTec.App.Canvas;

/// <summary>
/// The site's own icon, per origin - fetched once, kept for the pill. <see cref="Offline"/> true stops new fetches, so a pill without a cached icon falls back to its stock glyph.
/// </summary>
internal static class Favicons
{
    static readonly Dictionary<string, BitmapSource> known = new();
    static readonly HashSet<string> asked = new();
    static readonly HttpClient http;

    static Favicons()
    {
        http = new HttpClient(new SocketsHttpHandler { UseCookies = false, AllowAutoRedirect = true, MaxAutomaticRedirections = 5 });
        http.Timeout = TimeSpan.FromSeconds(6);
        http.DefaultRequestHeaders.Add("User-Agent", "TormeTec");
    }

    public static bool Offline { get; set; }
    public static event Action<string>? Arrived;

    public static string Folder => Path.Combine(Recents.Root, "Caches", "Favicons");

    /// <summary>
    /// The icon for this URL's origin, from disk or memory - null while it's still being fetched. The fetch runs once per origin (this app lifetime), from the links on the site root, then from /favicon.ico.
    /// </summary>
    public static BitmapSource? Icon(string address)
    {
        var origin = Favicon.Origin(address);
        if (origin == null) return null;
        if (known.TryGetValue(origin, out var image)) return image;
        var path = Path.Combine(Folder, Favicon.FileName(origin));
        if (File.Exists(path))
        {
            // A cached file that will not load falls through to a new fetch, which overwrites it.
            var loaded = Load(File.ReadAllBytes(path));
            if (loaded != null) { known[origin] = loaded; return loaded; }
        }
        // Offline is checked before the origin is added to asked, so an origin seen while offline
        // can still be fetched once Offline is false. Once added, it is not fetched again in this
        // process, even when the miss marker below stops the fetch.
        if (Offline || !asked.Add(origin)) return null;
        var miss = Path.Combine(Folder, Favicon.FileName(origin, missing: true));
        // A recent empty marker means the last fetch found nothing, so no request is made until
        // RetryAfter has passed since it was written.
        if (File.Exists(miss) && DateTime.UtcNow - File.GetLastWriteTimeUtc(miss) < Favicon.RetryAfter) return null;
        var dispatcher = Application.Current?.Dispatcher;
        _ = Task.Run(async () =>
        {
            var data = await Fetch(origin).ConfigureAwait(false);
            // known, the folder and Arrived are only touched on the dispatcher thread, since the
            // dictionary is not thread-safe. Without a dispatcher the result is dropped and the
            // origin stays in asked.
            dispatcher?.BeginInvoke(() =>
            {
                try
                {
                    Directory.CreateDirectory(Folder);
                    if (data != null && Load(data) is { } loaded)
                    {
                        File.WriteAllBytes(path, data);
                        known[origin] = loaded;
                        Arrived?.Invoke(origin);
                    }
                    else
                    {
                        File.WriteAllBytes(miss, []);   // no icon - marks the origin so it is only tried again later
                    }
                }
                catch (IOException) { }                // the folder is unwritable or full - the pill will just try again later
            });
        });
        return null;
    }

    /// <summary>
    /// The first usable icon for the origin, already scaled down. The icon links in the site's root document are tried first, then /favicon.ico; request failures and timeouts just move on to the next candidate.
    /// </summary>
    internal static async Task<byte[]?> Fetch(string origin)
    {
        List<Uri> candidates = [];
        try
        {
            var home = new Uri(origin + "/");

            using var response = await http.GetAsync(home).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                var page = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                var head = System.Text.Encoding.UTF8.GetString(page, 0, Math.Min(page.Length, 200_000));   // the icons are in the head, only the first 200k are looked at
                // The final URI after redirects is the base, so relative icon links resolve
                // against the page that was actually served.
                candidates.AddRange(Favicon.IconLinks(head, response.RequestMessage?.RequestUri ?? home));
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException) { }

        // The favicon.ico fallback is always tried last, even when the root page failed.
        candidates.Add(new Uri(origin + "/favicon.ico"));
        foreach (var candidate in candidates)
        {
            try
            {
                using var response = await http.GetAsync(candidate).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) continue;
                var data = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                if (data.Length is <= 60 or >= 2_000_000) continue;          // no icon is 60 bytes, and nothing worth keeping is 2 MB
                if (Small(data) is { } icon) return icon;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
        }
        return null;                                                          // no candidate gave a usable icon
    }

    /// <summary>
    /// The icon as a 64x64 PNG - a favicon.ico is often 256 wide and a pill is far smaller.
    /// </summary>
    public static byte[]? Small(byte[] data)
    {
        using var decoded = SKBitmap.Decode(data);
        if (decoded == null || decoded.Width == 0) return null;   // not an image SkiaSharp can decode
        using var drawn = new SKBitmap(new SKImageInfo(64, 64, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(drawn))
        {
            canvas.Clear(SKColors.Transparent);
            using var image = SKImage.FromBitmap(decoded);
            // The whole image is drawn into the 64x64 square, so a non-square icon is stretched
            // rather than letterboxed.
            canvas.DrawImage(image, new SKRect(0, 0, 64, 64), new SKSamplingOptions(SKCubicResampler.Mitchell));
        }
        return Exporter.Png(drawn);
    }

    static BitmapSource? Load(byte[] png)
    {
        // The empty miss marker and any other empty input end here, before the image is decoded.
        if (png.Length == 0) return null;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;   // and the stream can go
            image.StreamSource = new MemoryStream(png);
            image.EndInit();
            // Freezing lets the image be shared across threads and be held in known without
            // further changes.
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or IOException) { return null; }   // a picture WPF won't open
    }

    /// <summary>Writes an origin's icon to disk and forgets any copy <see cref="Icon"/> holds in memory, so a test sees the new one.</summary>
    public static void KeepForTest(string origin, byte[] png)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllBytes(Path.Combine(Folder, Favicon.FileName(origin)), png);
        // asked is left as it is, so this never starts a fetch.
        known.Remove(origin);   // known has it if this process has asked Icon about it
    }
}

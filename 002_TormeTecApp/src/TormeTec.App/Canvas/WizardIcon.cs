using System.Net.Http;
using SkiaSharp;
using CoreIcons = TormeTec.Core.SiteIcon;

namespace TormeTec.App.Canvas;

/// <summary>
/// Finds a site's own chosen icon - the web equivalent of a program's
/// title bar icon - for the archive card. Every probe is a plain GET:
/// no favicon API key and none of the source page's cookies.
/// </summary>
internal static class WizardIcon
{
    /// <summary>
    /// Lets tests answer the requests without the network.
    /// </summary>
    internal static HttpMessageHandler HandlerForTest { get; set; }

    static HttpClient http;
    static HttpClient Http
    {
        get
        {
            // A test handler gets a fresh client on every call and is never cached, so tests can
            // swap handlers; disposeHandler false leaves the test's handler usable afterwards.
            if (HandlerForTest is { } handler)
                return new HttpClient(handler, disposeHandler: false) { Timeout = TimeSpan.FromSeconds(6) };
            if (http is not null) return http;
            http = new HttpClient(new HttpClientHandler
            {
                UseCookies = false,
                AllowAutoRedirect = true,
            })
            {
                Timeout = TimeSpan.FromSeconds(6),
            };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0) TormeTec");
            return http;
        }
    }

    /// <summary>
    /// The pixels that answered, or null. Asks at most eight declared
    /// icons and returns the first with an edge of at least 96 pixels;
    /// otherwise the biggest one of at least 16 pixels that answered.
    /// </summary>
    public static async Task<SKBitmap> Fetch(string origin, CancellationToken stop = default)
    {
        if (HandlerForTest is null && Updates.IsAutopilot) return null;
        if (!Uri.TryCreate(origin + "/", UriKind.Absolute, out Uri home)) return null;
        HttpClient client = Http;

        Uri @base = home;
        string html = "";
        try
        {
            using HttpResponseMessage response = await client.GetAsync(home, stop);
            // After redirects, relative icon links must resolve against the page that actually
            // answered, not the origin asked.
            @base = response.RequestMessage?.RequestUri ?? home;
            byte[] bytes = await response.Content.ReadAsByteArrayAsync(stop);
            // Only the first 400,000 bytes are decoded; a multi-byte character split at that cut
            // becomes a replacement character.
            html = System.Text.Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 400_000));
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !stop.IsCancellationRequested)
        {
            // No page at all: the candidates are still asked
        }

        (SKBitmap image, int edge)? best = null;
        foreach (CoreIcons.Candidate candidate in CoreIcons.Candidates(html, @base).Take(8))
        {
            // The catch filters let exceptions through once stop is cancelled, so cancellation
            // surfaces instead of being skipped like a failed probe.
            stop.ThrowIfCancellationRequested();
            byte[] bytes;
            try
            {
                using HttpResponseMessage response = await client.GetAsync(candidate.Url, stop);
                if (response.StatusCode != System.Net.HttpStatusCode.OK) continue;
                bytes = await response.Content.ReadAsByteArrayAsync(stop);
            }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !stop.IsCancellationRequested)
            {
                continue; // one icon being slow is not the site's fault
            }
            if (bytes.Length <= 60 || bytes.Length >= 3_000_000) continue;
            SKBitmap image = Pictures.Decode(bytes);
            if (image is null) continue;
            int edge = Math.Max(image.Width, image.Height);
            if (edge < 16) continue; // a tracking pixel, not the icon
            // The first candidate with an edge of at least 96 wins at once, so the remaining
            // candidates are never requested.
            if (edge >= 96) return image;
            // Strictly greater, so on equal edges the earlier candidate is kept.
            if (edge > (best?.edge ?? 0)) best = (image, edge);
        }
        return best?.image;
    }

    /// <summary>
    /// The archive card's pixels: a large, nearly square icon that
    /// fills its corners is normalized as it is; anything else is
    /// centred on a white 256-pixel square first, nothing stretched.
    /// </summary>
    public static byte[] Avatar(SKBitmap image)
    {
        if (image.Width <= 0 || image.Height <= 0) return null;
        // A square within 2 pixels, at least 120 wide, with opaque corners is normalized without
        // the white padding.
        if (!HasClearCorners(image) && image.Width >= 120 && Math.Abs(image.Width - image.Height) <= 2)
            return ProjectImages.Normalize(image, false);

        const int size = 256;
        // For example, a 200x100 icon gets target 184.32, so it is drawn 184.32x92.16 at (35.84,
        // 81.92); under 64 wide, the scale drops to 0.56.
        float scale = image.Width < 64 ? 0.56f : 0.72f;
        // White square first, the site's own pixels centred and scaled
        // to keep their aspect ratio.
        using SKBitmap canvas = new(new SKImageInfo(size, size, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (SKCanvas draw = new(canvas))
        {
            draw.Clear(SKColors.White);
            float target = size * scale;
            float ratio = (float)image.Width / Math.Max(image.Height, 1);
            float w, h;
            if (ratio >= 1) { w = target; h = target / ratio; }
            else { h = target; w = target * ratio; }
            using SKImage frame = SKImage.FromBitmap(image);
            draw.DrawImage(frame,
                SKRect.Create((size - w) / 2, (size - h) / 2, w, h),
                new SKSamplingOptions(SKCubicResampler.Mitchell), null);
        }
        return ProjectImages.Normalize(canvas, false);
    }

    /// <summary>
    /// True when any corner of the image is see-through: sampled on a
    /// 16-pixel copy, a corner (or the pixel just inside the top-left)
    /// with an alpha below 200 counts as clear.
    /// </summary>
    public static bool HasClearCorners(SKBitmap image)
    {
        using SKBitmap small = new(new SKImageInfo(16, 16, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (SKCanvas draw = new(small))
        {
            draw.Clear(SKColors.Transparent);
            using SKImage source = SKImage.FromBitmap(image);
            // Linear filtering blends neighbouring pixels, so each sampled corner stands for a
            // patch of the original.
            draw.DrawImage(source, SKRect.Create(0, 0, 16, 16), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None), null);
        }
        return (((int x, int y)[])[(0, 0), (15, 0), (0, 15), (15, 15), (1, 1)])
            .Any(p => small.GetPixel(p.x, p.y).Alpha < 200);
    }
}

using System.IO;
using System.Net.Http;
using System.Text;
using System.Windows.Media.Imaging;
using TormeTec.App.Capture;
using TormeTec.App.History;
using TormeTec.App.Projects.Shared;
using TormeTec.App.Sync;
using TormeTec.Core;
using SkiaSharp;
using SkiaSharp.HarfBuzz;

namespace TormeTec.App.Canvas;

/// <summary>
/// A project's picture. The app stores the picture as given, in the signed-in
/// account's settings, and decodes it once per stored string. A picture can
/// also be made from the person's words: an emoji, an installed app's icon, a
/// site's favicon, or a small picture from the AI server.
/// </summary>
internal static class ProjectImages
{
    /// <summary>The emoji offered in the drawer</summary>
    public static readonly string[] EmojiChoices =
        "🚀 🎨 🐛 💡 📱 🛒 💬 📊 🔒 🧪 📝 🌍 🎯 🧈 ⭐ 🔥".Split(' ');

    static SKTypeface? emojiFace;

    /// <summary>Fires with a project's id when its picture is put on or taken off</summary>
    public static event Action<string>? Changed;

    /// <summary>
    /// The Segoe UI Emoji face, resolved once; without it, whichever face
    /// draws the code point
    /// </summary>
    static SKTypeface EmojiFace(int codePoint)
    {
        // FromFamilyName hands back some other face when the family is missing, so only a face
        // whose FamilyName matches is kept; otherwise the field stays null and the lookup runs
        // again next call.
        emojiFace ??= SKTypeface.FromFamilyName("Segoe UI Emoji") is { FamilyName: "Segoe UI Emoji" } found
            ? found : null;
        return emojiFace
            ?? SKFontManager.Default.MatchCharacter(codePoint)
            ?? SKTypeface.Default;
    }

    static readonly Dictionary<string, (string Encoded, BitmapSource Source)> decoded = [];

    /// <summary>The whole set, kept with the signed-in account</summary>
    public static Dictionary<string, string> Stored
    {
        get => ProjectImageRules.Read(Prefs.Strings("rail.icons"));
        set
        {
            Prefs.SetStrings("rail.icons", ProjectImageRules.Write(value));
            // Every write of the set also tells sync the lists changed here.
            Sync.Syncing.ListsChangedHere();
        }
    }

    /// <summary>
    /// A project's picture — a shared project's own when it shows one. The
    /// frame decodes once per encoded string, so paint never re-decodes.
    /// </summary>
    public static BitmapSource? Image(string id)
    {
        if (Sharing.IsShared(id) && ProjectImageRules.ShownFor(Sharing.Store?.ProjectById(id)?.Icon,
                Stored.ContainsKey(id)) == ProjectImageRules.Shown.Server)
            return SharedIcons.Image(id);
        // The cached decode is dropped too, so a picture taken off can't come back from the cache.
        if (!Stored.TryGetValue(id, out var encoded)) { decoded.Remove(id); return null; }
        // A hit counts only for the same stored string; a new picture under the same id is decoded
        // again.
        if (decoded.TryGetValue(id, out var hit) && hit.Encoded == encoded) return hit.Source;
        byte[] bytes;
        try { bytes = Convert.FromBase64String(encoded); }
        catch (FormatException) { return null; }
        var source = Pictures.ToSource(bytes);
        if (source == null) return null;
        decoded[id] = (encoded, source);
        return source;
    }

    /// <summary>A project's stored picture bytes, for a shelf icon</summary>
    public static byte[]? Square(string id)
    {
        if (Sharing.IsShared(id)) return SharedIcons.Square(id);
        if (!Stored.TryGetValue(id, out var encoded)) return null;
        try { return Convert.FromBase64String(encoded); }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// Whether the signed-in person may set this project's picture: their own
    /// projects; a shared project by its Admin, or by anyone while it has no
    /// picture of its own
    /// </summary>
    public static bool CanChange(string id)
    {
        if (!Sharing.IsShared(id))
            return ShelfStore.Projects.Any(p => p.Id == id);
        var shared = Sharing.Store?.ProjectById(id);
        return shared != null && (shared.Role == SharedMerge.Role.Owner || string.IsNullOrEmpty(shared.Icon));
    }

    /// <summary>Tells listeners a shared project's picture changed, the way SetMade does for ours</summary>
    internal static void Announce(string id) => Changed?.Invoke(id);

    /// <summary>
    /// The person's own picture: trimmed of its blank margins, then made
    /// square. null takes the picture off.
    /// </summary>
    public static void Set(SKBitmap? picture, string id, bool trim = true)
    {
        // The ?? binds tighter than the ?:, so a null picture takes the picture off, while a
        // picture Normalize can't use throws instead.
        var encoded = picture == null ? null : Normalize(picture, trim)
            ?? throw new ProjectImageFailure("That picture couldn’t be used");
        SetMade(encoded, id);
    }

    /// <summary>
    /// Sets a picture the app already made and squared itself (null takes the
    /// picture off); nothing is trimmed or recut. Changed fires here, per project.
    /// </summary>
    public static void SetMade(byte[]? square, string id)
    {
        // A shared project's picture goes to SharedIcons; Changed doesn't fire from this path.
        if (Sharing.IsShared(id)) { SharedIcons.Set(id, square); return; }
        var all = Stored;
        if (square == null) all.Remove(id); else all[id] = Convert.ToBase64String(square);
        // Changes reach the prefs and sync only through the setter, so the whole set is written
        // back.
        Stored = all;
        AppLog.Write("projects: picture " + (square == null ? "taken off" : "put on") + " a project here");
        Changed?.Invoke(id);
    }

    public static void Move(string from, string to)
    {
        var all = Stored;
        // With nothing under from, nothing is written; a picture already under to is replaced.
        if (!all.Remove(from, out var encoded)) return;
        all[to] = encoded;
        Stored = all;
        decoded.Remove(from);
    }

    public static void Forget(string id)
    {
        var all = Stored;
        // Nothing stored means no write, so no sync is started.
        if (!all.Remove(id)) return;
        Stored = all;
        decoded.Remove(id);
    }

    /// <param name="trim">false keeps the whole picture, frame and all</param>
    public static byte[]? Normalize(SKBitmap picture, bool trim = true)
    {
        // An empty picture gives null, which Set turns into a failure.
        if (picture.Width <= 0 || picture.Height <= 0) return null;

        using var first = Draw(picture, 256, null);
        var box = trim ? ProjectImageRules.ContentBox(first.Bytes, 256, 256) : null;
        // The box is found on the 256×256 draw, but left, top and side come back in source pixels,
        // since Draw uses them as the source rect.
        var (left, top, side) = ProjectImageRules.Square(box, picture.Width, picture.Height, 256);
        using var normalized = Draw(picture, 256, new SKRect(left, top, left + side, top + side));
        var png = Exporter.Png(normalized);
        // A PNG of up to 120,000 bytes is kept as is. Anything larger becomes a quality-90 JPEG;
        // the raw square alone is 256×256×4 = 262,144 bytes.
        if (png.Length <= 120_000) return png;
        using var rgb = new SKBitmap(new SKImageInfo(256, 256, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(rgb))
        {
            // JPEG keeps no alpha, so transparent parts are laid on white first.
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(normalized, 0, 0);
        }
        using var jpeg = rgb.Encode(SKEncodedImageFormat.Jpeg, 90);
        return jpeg.ToArray();
    }

    static SKBitmap Draw(SKBitmap source, int side, SKRect? crop)
    {
        var bitmap = new SKBitmap(new SKImageInfo(side, side,
            SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.Transparent);
        using var image = SKImage.FromBitmap(source);
        // With no crop, the whole source is stretched into the square, whatever its aspect.
        canvas.DrawImage(image, crop ?? new SKRect(0, 0, source.Width, source.Height),
            new SKRect(0, 0, side, side),
            new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), null);
        return bitmap;
    }

    /// <summary>An emoji on the project's own color, for Make</summary>
    public static SKBitmap Emoji(string s, string project)
    {
        var color = Shelves.Colors(project).Item1;
        // The color is 0xRRGGBB; each cast keeps the low 8 bits, so 0x3A7BD5 gives R 0x3A, G 0x7B,
        // B 0xD5, alpha 255.
        return DrawEmoji(s, 256, new SKColor((byte)(color >> 16), (byte)(color >> 8), (byte)color));
    }

    /// <summary>
    /// An emoji drawn in a square frame, centered on the frame's middle
    /// </summary>
    /// <param name="fill">The frame's color; null is transparent</param>
    public static SKBitmap DrawEmoji(string s, int side, SKColor? fill)
    {
        var bitmap = new SKBitmap(new SKImageInfo(side, side, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(fill ?? SKColors.Transparent);
        // s must not be empty: ConvertToUtf32 reads the first code point, joining a surrogate
        // pair.
        var face = EmojiFace(char.ConvertToUtf32(s, 0));
        using var font = new SKFont(face, size: side * 0.52f);
        // The shaper lets a sequence of several code points come out as the one glyph the face has
        // for it.
        using var shaper = new SKShaper(face);
        using var paint = new SKPaint { IsAntialias = true, Color = SKColors.Black };
        var metrics = font.Metrics;
        canvas.DrawShapedText(shaper, s,
            side / 2f, side / 2f - (metrics.Ascent + metrics.Descent) / 2, SKTextAlign.Center, font, paint);
        return bitmap;
    }

    /// <summary>What Make hands back, with where the picture came from</summary>
    public sealed record Made(SKBitmap Image, string From, bool Trim = true);

    /// <summary>
    /// Turns the person's words into a project's picture: an emoji drawn itself,
    /// the icon of an app on this computer by that name, a site's own favicon,
    /// and anything else as a picture from the AI server. Throws
    /// ProjectImageFailure when nothing is found or the server says no
    /// </summary>
    public static async Task<Made> Make(string words, string project)
    {
        var clean = words.Trim();
        if (clean.Length == 0)
            throw new ProjectImageFailure("Type what the picture should show");
        if (ProjectImageRules.IsEmoji(clean))
            return new Made(Emoji(clean, project), "Emoji", false);
        var subject = ProjectImageRules.SubjectWords(clean);
        // The app and site lookups use the subject words, but the AI server gets the whole clean
        // text.
        if (AppIcon(subject) is (var appName, var appIcon))
            return new Made(appIcon, "The " + appName + " app");
        // With no cached or fetched favicon, the words go on to the AI server.
        if (ProjectImageRules.SiteAddress(subject) is { } site
            && await SiteIcon(site).ConfigureAwait(false) is { } favicon)
            return new Made(favicon, site);
        return new Made(await Ai(clean).ConfigureAwait(false), "Made from your words");
    }

    /// <summary>A site's favicon: the cached file, else one download, kept in the cache</summary>
    static async Task<SKBitmap?> SiteIcon(string origin)
    {
        var file = Path.Combine(Favicons.Folder, Favicon.FileName(origin));
        if (Pictures.FromFile(file) is { } hit) return hit;
        if (Favicons.Offline) return null;
        if (await Favicons.Fetch(origin).ConfigureAwait(false) is not { } got) return null;
        // A failed cache write still returns the downloaded icon.
        try { Directory.CreateDirectory(Favicons.Folder); File.WriteAllBytes(file, got); }
        catch (IOException) { }
        return Pictures.Decode(got);
    }

    /// <summary>Comparison form of an app name: "Google Chrome.exe" and "google chrome" are one key</summary>
    static string NameKey(string s)
    {
        var key = s.ToLowerInvariant().Replace(" ", "").Replace("™", "").Replace("®", "");
        // "Google Chrome.exe" becomes "googlechrome": lowercased, spaces, ™ and ® removed, then
        // ".exe" cut.
        return key.EndsWith(".exe", StringComparison.Ordinal) ? key[..^4] : key;
    }

    /// <summary>
    /// An app seen in shots, in either Start Menu, or running right now, whose
    /// name reads as the person's words, ™ aside; null when there is none
    /// </summary>
    public static (string Name, SKBitmap Icon)? AppIcon(string name)
    {
        var key = NameKey(name);
        // A key under two characters would match too loosely, so it finds nothing.
        if (key.Length < 2) return null;
        // Shot history first, then both Start Menus, then running processes; the first match with
        // an icon wins.
        foreach (var (exe, path) in ShotContext.ExePaths)
            if (NameKey(exe) == key && ShellIcon.Of(path) is { } icon)
                return (Path.GetFileNameWithoutExtension(exe), icon);
        var roots = new[] { Environment.SpecialFolder.CommonStartMenu, Environment.SpecialFolder.StartMenu }
            .Select(Environment.GetFolderPath)
            .Where(r => r.Length > 0 && Directory.Exists(r));
        foreach (var root in roots)
        {
            IEnumerable<string> shortcuts;
            // ToList walks the whole tree inside the try, so an IO or access error partway through
            // skips this root rather than escaping from the loop below.
            try { shortcuts = Directory.EnumerateFiles(root, "*.lnk", SearchOption.AllDirectories).ToList(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            foreach (var lnk in shortcuts)
            {
                var label = Path.GetFileNameWithoutExtension(lnk);
                if (NameKey(label) != key) continue;
                if (ShellIcon.Of(lnk) is { } icon) return (label, icon);
            }
        }
        foreach (var process in System.Diagnostics.Process.GetProcesses())
            using (process)
            {
                try
                {
                    // MainModule throws for processes this one can't read; those are skipped by
                    // the catch below.
                    var path = process.MainModule?.FileName;
                    if (path == null) continue;
                    var description = System.Diagnostics.FileVersionInfo.GetVersionInfo(path)
                        .FileDescription?.Trim();
                    if (NameKey(process.ProcessName) != key
                        && (description is not { Length: > 0 } || NameKey(description) != key)) continue;
                    if (ShellIcon.Of(path) is { } icon)
                        return (description is { Length: > 0 } && NameKey(description) == key
                            ? description.Replace("™", "") : process.ProcessName, icon);
                }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException
                    or NotSupportedException or FileNotFoundException) { continue; }
            }
        return null;
    }

    /// <summary>Where a process name's executable is, shot history first then the live process</summary>
    static string? ExePath(string exe)
    {
        if (ShotContext.ExePaths.TryGetValue(exe, out var path)) return path;
        foreach (var process in System.Diagnostics.Process.GetProcessesByName(
            Path.GetFileNameWithoutExtension(exe)))
            using (process)
            {
                try { if (process.MainModule?.FileName is { } exePath) return exePath; }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException
                    or NotSupportedException) { continue; }
            }
        return null;
    }

    /// <summary>The AI server's picture-maker, POST /v1/icon</summary>
    public static string IconUrl =>
        Environment.GetEnvironmentVariable("TORMETEC_ICON_URL") ?? "https://picture-service.example/v1/icon";

    /// <summary>
    /// A test's server: a test must never ask the real server for a picture
    /// </summary>
    internal static HttpMessageHandler? HandlerForTest { get; set; }

    static HttpClient? http;

    static HttpClient Http
    {
        get
        {
            // A test gets a fresh client around its handler each call, and disposeHandler false
            // keeps that handler alive for later calls.
            if (HandlerForTest is { } test)
                return new HttpClient(test, disposeHandler: false)
                { Timeout = TimeSpan.FromSeconds(45) };
            return http ??= new HttpClient { Timeout = TimeSpan.FromSeconds(45) };
        }
    }

    /// <summary>The whole of the server trip: read the saved sign-in, POST the person's words</summary>
    static async Task<SKBitmap> Ai(string words)
    {
        string? token = null;
        // A missing or unreadable sign-in still sends the request, with a null token.
        try { token = TokenStore.Read(Recents.ProfileRoot); }
        catch (Exception ex) when (ex is IOException or System.Security.Cryptography.CryptographicException) { }

        using var request = new HttpRequestMessage(HttpMethod.Post, IconUrl)
        {
            Content = new StringContent(ProjectImageRules.RequestBody(words, token),
                Encoding.UTF8, "application/json"),
        };
        HttpResponseMessage response;
        // The 45-second timeout surfaces as TaskCanceledException; every trip failure maps to
        // Failure(0).
        try { response = await Http.SendAsync(request).ConfigureAwait(false); }
        // any failure of the trip is the same single sentence to the person
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or InvalidOperationException)
        {
            throw new ProjectImageFailure(ProjectImageRules.Failure(0));
        }

        using (response)
        {
            var status = (int)response.StatusCode;
            // Only 200 is a success; any other status picks its own sentence.
            if (status != 200) throw new ProjectImageFailure(ProjectImageRules.Failure(status));
            try
            {
                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var node = System.Text.Json.Nodes.JsonNode.Parse(json);
                // The body must hold a base64 string under "image"; a value of another kind throws
                // InvalidOperationException, caught below.
                if (node?["image"]?.GetValue<string>() is { } base64)
                    if (Pictures.Decode(Convert.FromBase64String(base64)) is { } source) return source;
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or FormatException
                or InvalidOperationException) { }   // garbage in a 200 is still the shared line
            throw new ProjectImageFailure(ProjectImageRules.Failure(200));
        }
    }

    /// <summary>
    /// Pictures to suggest for a project: the cached favicons of the sites its
    /// shots came from (a shot in a private window aside), then the icons of the
    /// apps they came from; most shots first, ties in the order first seen,
    /// each with its site's or app's name, limit at most
    /// </summary>
    public static List<(string Label, SKBitmap Icon)> Suggestions(string id, int limit = 6)
    {
        // Origins and bundles share this dictionary, matched ignoring case.
        var counts = new Dictionary<string, (string Label, SKBitmap Icon, int N)>(StringComparer.OrdinalIgnoreCase);
        // Filed maps shot id to project id; at most 400 of this project's shots are looked at.
        foreach (var shotId in ShelfStore.Filed.Where(p => p.Value == id).Select(p => p.Key).Take(400))
            if (Guid.TryParse(shotId, out var guid) && ShotSources.Source(guid) is { } source)
            {
                // A private-window shot fails this test and falls to the app branch below, which
                // takes only bundles that aren't browsers.
                if (source.Url is { } url && source.IsPrivate != true && Favicon.Origin(url) is { } origin)
                {
                    // An origin is counted only once its favicon file is cached; nothing is
                    // downloaded here, and while no file exists, each of its shots tries the cache
                    // again.
                    if (counts.TryGetValue(origin, out var seen))
                        counts[origin] = seen with { N = seen.N + 1 };
                    else if (Pictures.FromFile(Path.Combine(Favicons.Folder, Favicon.FileName(origin))) is { } cached)
                        counts[origin] = (new Uri(origin).Host, cached, 1);
                    // A shot with a usable page address never counts for its app, even when no
                    // favicon is cached.
                    continue;
                }
                // a shot without a page address counts for the app it came from
                if (source.Bundle is { } bundle && WindowsSource.BrowserFor(bundle) == null)
                {
                    if (counts.TryGetValue(bundle, out var seen))
                        counts[bundle] = seen with { N = seen.N + 1 };
                    else if (ExePath(bundle) is { } exe && ShellIcon.Of(exe) is { } app)
                        counts[bundle] = (source.App ?? bundle, app, 1);
                }
            }
        // OrderByDescending is stable, so equal counts keep the order their entries were added.
        return counts.Values.OrderByDescending(v => v.N)
            .Take(limit).Select(v => (v.Label, v.Icon)).ToList();
    }
}

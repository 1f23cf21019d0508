namespace TormeTec.Core;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// The downloaded member photos, on disk and in memory:
/// keyed on the picture URL, so a changed URL is a different photo, and kept a day,
/// after which the next visit fetches again. Failures wait ten minutes. The folder,
/// the fetch, and the clock are parameters so a test supplies them.
/// </summary>
public sealed partial class MemberPhotoCache
{
    /// <summary>
    /// folder is asked again on every disk use, so a changed folder takes effect without a new
    /// cache.
    /// </summary>
    public MemberPhotoCache(Func<string> folder, Func<Uri, Task<byte[]?>> fetch)
    {
        this.folder = folder;
        Fetch = fetch;
    }

    /// <summary>One day: the TTL every photo shares.</summary>
    public static readonly TimeSpan KeptFor = TimeSpan.FromDays(1);

    /// <summary>How long a failed download waits before being tried again.</summary>
    public static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The most a photo may weigh; anything bigger is thrown away whatever its
    /// content type says.
    /// </summary>
    public const int MostBytes = 4096 * 1024;

    /// <summary>The folder every photo is kept in.</summary>
    private Func<string> folder;

    public Func<System.Uri, Task<byte[]?>> Fetch { get; set; }

    /// <summary>The clock; a test sets its own.</summary>
    public Func<global::System.DateTime> Now { get; set; } = () => DateTime.UtcNow;
    /// <summary>
    /// Keyed on the trimmed URL. At is the download time, or the file's last write time when read
    /// from disk.
    /// </summary>
    private readonly Dictionary<string, (byte[] Data, DateTime At)> memory = new();
    /// <summary>
    /// When each key last failed, so a retry can wait out RetryAfter.
    /// </summary>
    private readonly Dictionary<string, DateTime> failed = new();
    /// <summary>
    /// Keys with a download in flight, so each key runs at most one download at a time.
    /// </summary>
    private readonly HashSet<string> fetching = new();
    private readonly object gate = new();

    /// <summary>One picture arrived (or failed): its key.</summary>
    public event System.Action<string>? Arrived;

    /// <summary>How many downloads ever started: a test's probe that a second look used the cache.</summary>
    public int Fetches { get; private set; }

    /// <summary>The download URL in <paramref name="picture"/>: https with a host, or nothing.</summary>
    public static System.Uri? Address(string picture) =>
        string.IsNullOrWhiteSpace(picture) || !System.Uri.TryCreate(picture.Trim(), System.UriKind.Absolute, out var url)
            || url.Scheme != System.Uri.UriSchemeHttps || url.Host.Length == 0
            ? null : url;

    /// <summary>The stable file name for a picture URL: a hash, since a URL carries no safe file name.</summary>
    public static string FileName(string picture) =>
        "avatar-" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(picture.Trim()))).Substring(0, 16);

    /// <summary>True past the day; equality is still fresh.</summary>
    public static bool Stale(System.DateTime at, System.DateTime now) => now - at > KeptFor;

    /// <summary>
    /// PNG, JPEG, GIF, or WEBP by its bytes: a bound on what an image host may serve
    /// (no SVG).
    /// </summary>
    public static bool LooksLikePhoto(byte[]? d)
    {
        // The last check reads up to byte 11, and the length floor keeps every index in range. The
        // cap rejects oversized data before any byte is looked at.
        if (d is null || d.Length <= 12 || d.Length > MostBytes) return false;
        return (d[0] == 0x89 && d[1] == 0x50 && d[2] == 0x4E && d[3] == 0x47)
            || (d[0] == 0xFF && d[1] == 0xD8 && d[2] == 0xFF)
            || (d[0] == 0x47 && d[1] == 0x49 && d[2] == 0x46 && d[3] == 0x38)
            || (d[0] == 0x52 && d[1] == 0x49 && d[2] == 0x46 && d[3] == 0x46
                && d[8] == 0x57 && d[9] == 0x45 && d[10] == 0x42 && d[11] == 0x50);
    }

    /// <summary>Freeing memory pressure or restarting: what is in memory goes.</summary>
    public void ForgetMemory()
    {
        lock (gate)
        {
            // Disk files stay, so the next Get reloads from the folder. Clearing failed lets those
            // keys retry at once.
            memory.Clear();
            failed.Clear();
        }
    }

    /// <summary>
    /// The photo kept for <paramref name="picture"/>: from memory, else from the folder, and a
    /// download started when there is none or it is past the day — meanwhile the day-old one
    /// stands in. Null while nothing is kept yet (<see cref="Arrived"/> says when to ask again),
    /// and always for an address that is not https.
    /// </summary>
    public byte[]? Get(string picture)
    {
        if (Address(picture) is not { } url) return null;
        // The same trim as in FileName, so padded spellings share one entry and one file.
        var key = picture.Trim();
        (byte[] Data, DateTime At)? kept;
        // Only the dictionary read is locked. FromDisk and Start take the lock themselves.
        lock (gate) kept = memory.TryGetValue(key, out var held) ? held : null;
        kept ??= FromDisk(key);
        // A fresh copy returns with no download. Exactly one day old still counts as fresh.
        if (kept is { } k && !Stale(k.At, Now())) return k.Data;
        Start(key, url);
        // A stale copy is still returned while its replacement downloads.
        return kept?.Data;
    }

    /// <summary>The photo kept on disk for a key, taken into memory; stamped when it was written.</summary>
    private (byte[] Data, DateTime At)? FromDisk(string key)
    {
        try
        {
            var file = Path.Combine(folder(), FileName(key));
            if (!File.Exists(file)) return null;
            var data = File.ReadAllBytes(file);
            // A file that fails the check counts as absent, so a download is started to replace
            // it.
            if (!LooksLikePhoto(data)) return null;
            var kept = (data, File.GetLastWriteTimeUtc(file));
            lock (gate) memory[key] = kept;
            return kept;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// One download: a photo that passes <see cref="LooksLikePhoto"/> is kept in memory and on
    /// disk, anything else is a failure that keeps quiet for <see cref="RetryAfter"/>. Either
    /// way <see cref="Arrived"/> names the key.
    /// </summary>
    private async Task Run(string key, Uri url)
    {
        byte[]? data = null;
        try
        {
            // A null result and the listed exceptions both end up as a failure below.
            data = await Fetch(url).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or InvalidOperationException)
        {
        }
        var ok = LooksLikePhoto(data);
        if (ok)
        {
            // A write that fails still keeps the photo in memory and counts as success.
            try
            {
                var dir = folder();
                Directory.CreateDirectory(dir);
                File.WriteAllBytes(Path.Combine(dir, FileName(key)), data!);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
        // fetching and the outcome change under one lock, so a Get after Arrived sees the result.
        lock (gate)
        {
            fetching.Remove(key);
            if (ok)
            {
                memory[key] = (data!, Now());
                failed.Remove(key);
            }
            else failed[key] = Now();
        }
        // Raised outside the lock, on whatever thread the fetch resumed on.
        Arrived?.Invoke(key);
    }

    /// <summary>One download at a time per key, and a failure keeps quiet ten minutes.</summary>
    private void Start(string key, Uri url)
    {
        lock (gate)
        {
            // A failure at 12:00 blocks a new fetch until 12:10. At exactly ten minutes a fetch
            // may start again.
            if (fetching.Contains(key) || (failed.TryGetValue(key, out var lost) && Now() - lost < RetryAfter))
                return;
            fetching.Add(key);
            // Counts starts, not successes.
            Fetches++;
        }
        // Not awaited, so Get returns at once.
        _ = Run(key, url);
    }
}

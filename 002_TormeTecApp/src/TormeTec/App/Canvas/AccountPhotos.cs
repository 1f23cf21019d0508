using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Media.Imaging;

namespace TormeTec.App.Canvas;

/// <summary>
/// The account's own avatar and banner, fetched into a cache on disk and decoded
/// at a small width. A cached file older than a day is fetched again in the
/// background while the cached copy is shown.
/// </summary>
internal static class AccountPhotos
{
    public static event Action<string>? Arrived;

    static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TormeTec", "Avatars");

    // The same card at double the size on a Hi-DPI display, rather than the blur
    // of upscaling a 96-pixel picture to fill it.
    static string Sharp(string address) => address.Replace("=s96-c", "=s192-c", StringComparison.Ordinal);

    static readonly Dictionary<string, BitmapSource> photos = [];
    static readonly HashSet<string> fetching = [];
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static BitmapSource? Get(string address)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps) return null;
        if (photos.TryGetValue(address, out var hit)) return hit;
        string file = FileFor(address);
        if (File.Exists(file))
        {
            var local = Load(File.ReadAllBytes(file));
            if (local is not null)
            {
                photos[address] = local;
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) > TimeSpan.FromDays(1)) Fetch(address, file);
                return local;
            }
        }
        Fetch(address, file);
        // Null means the caller waits for Arrived.
        return null;
    }

    /// <summary>Plants a picture directly, for tests. Pass null to forget one.</summary>
    internal static void SetForTest(string address, BitmapSource? image)
    {
        if (image is null) photos.Remove(address); else photos[address] = image;
        Arrived?.Invoke(address);
    }

    /// <summary>
    /// The first 16 hex digits of the SHA-256 of the address, so an address always maps to the same
    /// file.
    /// </summary>
    static string FileFor(string address)
        => Path.Combine(Folder, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(address)))[..16].ToLowerInvariant() + ".img");

    static BitmapSource? Load(byte[] bytes)
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = new MemoryStream(bytes);
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.DecodePixelWidth = 192;
            image.EndInit();
            // Frozen, the picture made on a worker thread can be used on the UI thread.
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is NotSupportedException or IOException or InvalidOperationException or ArgumentException)
        {
            return null;
        }
    }

    static void Fetch(string address, string file)
    {
        // One download per address at a time. The address is freed in finally, so a failed
        // download is tried again on the next Get.
        if (Updates.IsAutopilot || !fetching.Add(address)) return;
        var ui = Application.Current?.Dispatcher;
        _ = Task.Run(async () =>
        {
            try
            {
                // The larger size is fetched but stored under the original address.
                var bytes = await http.GetByteArrayAsync(Sharp(address)).ConfigureAwait(false);
                var image = Load(bytes);
                // Bytes that do not decode are not written, so the disk cache holds only readable
                // pictures.
                if (image is null) return;
                Directory.CreateDirectory(Folder);
                await File.WriteAllBytesAsync(file, bytes).ConfigureAwait(false);
                // The dictionary and the fetching set are only touched on the UI thread. Without
                // an application the file is still saved, and a later Get loads it.
                ui?.BeginInvoke(() =>
                {
                    photos[address] = image;
                    Arrived?.Invoke(address);
                });
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
            {
                // A picture that could not be had is left to a later look at the card.
            }
            finally { ui?.BeginInvoke(() => fetching.Remove(address)); }
        });
    }
}

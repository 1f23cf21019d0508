using System.Net.Http;
using System.Windows.Media.Imaging;
using TormeTec.App.Canvas;
using TormeTec.App.History;
using TormeTec.Core;
using static TormeTec.Core.SharedProjects;
namespace TormeTec.App.Projects.Shared;

// A project's picture, kept in memory once loaded and on the disk until it changes.
internal static class SharedIcons
{
    /// <summary>
    /// Keyed by icon sha, so projects with the same picture share one image.
    /// </summary>
    static readonly Dictionary<string, BitmapSource?> bySha = [];
    /// <summary>
    /// One download per sha at a time. Add returning false below means one is already running.
    /// </summary>
    static readonly HashSet<string> fetching = [];
    static string Folder => Path.Combine(Path.GetDirectoryName(Recents.Folder) ?? Recents.Folder, "ProjectIcons");

    // The file a picture is kept in, directly inside the folder; null for a name that would lead elsewhere.
    static string? FileOf(string sha)
    {
        var folder = Path.GetFullPath(Folder);
        var file = Path.GetFullPath(Path.Combine(folder, sha + ".png"));
        // Full paths are compared, ignoring case, so a sha holding separators or ".." gives null
        // instead of a path outside the folder.
        return string.Equals(Path.GetDirectoryName(file), Path.TrimEndingDirectorySeparator(folder),
            StringComparison.OrdinalIgnoreCase) ? file : null;
    }

    // What a project draws as. A picture on disk is there at once; otherwise one is asked
    // for, and the brand stands in until it arrives.
    public static BitmapSource? Image(string project)
    {
        // No icon means null.
        if (Sharing.Store?.ProjectById(project) is not { Icon.Length: > 0 } p) { return null; }
        if (bySha.TryGetValue(p.Icon, out var image)) { return image; }
        var file = FileOf(p.Icon);
        if (file is not null && File.Exists(file) && Pictures.ToSource(File.ReadAllBytes(file)) is { } onDisk)
        {
            bySha[p.Icon] = onDisk;
            return onDisk;
        }
        // Not awaited. The picture shows once Fetch announces the project.
        _ = Fetch(project, p.Icon);
        return null;
    }

    // The square PNG itself, for handing out again.
    public static byte[]? Square(string project)
    {
        if (Sharing.Store?.ProjectById(project) is not { Icon.Length: > 0 } p) { return null; }
        var file = FileOf(p.Icon);
        if (file is null) { return null; }
        try { return File.Exists(file) ? File.ReadAllBytes(file) : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    static async Task Fetch(string project, string sha)
    {
        if (!fetching.Add(sha) || Sharing.Store is not { } s) { return; }
        try
        {
            if (await s.FetchIcon(project) is not var (data, name)) { return; }
            Keep(name.Length > 0 ? name : sha, data);
            ProjectImages.Announce(project);
        }
        catch (Exception e) when (e is ProjectsFailure or HttpRequestException or TaskCanceledException or IOException)
        { /* nothing there: what stands stands */ }
        finally { fetching.Remove(sha); }
    }

    // Both - onto the disk, and into memory as a picture.
    internal static void Keep(string sha, byte[] data)
    {
        try
        {
            if (FileOf(sha) is { } file)
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllBytes(file, data);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { /* an icon isn't held against anything */ }
        // The memory copy is kept even when the disk write failed.
        if (Pictures.ToSource(data) is { } image) { bySha[sha] = image; }
    }

    // Putting one on, or taking it off. Trouble is shown as a toast.
    public static async Task<bool> Set(string project, byte[]? square)
    {
        if (Sharing.Store is not { } s) { return false; }
        try { await s.SetIcon(project, square); }
        catch (ProjectsFailure f) { App.Toast(f.Text); return false; }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        { App.Toast("Couldn’t change the picture", 2); return false; }
        // Keep the image under the new sha, so it shows at once and stays.
        if (square is not null && s.ProjectById(project)?.Icon is { Length: > 0 } sha) { Keep(sha, square); }
        // Forget comes before Announce, so whatever redraws does not reuse the old picture.
        ProjectImages.Forget(project);
        AppLog.Write($"projects: picture {(square is null ? "taken off" : "put on")} a shared project");
        ProjectImages.Announce(project);
        return true;
    }
}

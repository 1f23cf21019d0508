using System.IO;

namespace TormeTec.App.History;

internal static partial class Recents
{
    /// <summary>
    /// An entry's first shot, read from its canvas file and kept with the file's write time, so the
    /// shelves can name the entry without reading the file again until it changes. Null when the entry
    /// has no readable canvas or no shot.
    /// </summary>
    static Guid? FirstShot(string id)
    {
        var path = Path.Combine(Folder, id, "canvas.json");
        DateTime modified;
        try
        {
            if (!File.Exists(path)) return null;
            modified = File.GetLastWriteTimeUtc(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        lock (firstShots)
            if (firstShots.TryGetValue(path, out var known) && known.Modified == modified)
                return known.Shot;
        Guid? shot = Load(id)?.Markup.Shots.FirstOrDefault()?.Id;
        lock (firstShots) firstShots[path] = (modified, shot);
        return shot;
    }
}

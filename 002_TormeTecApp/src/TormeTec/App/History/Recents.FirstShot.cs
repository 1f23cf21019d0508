using TormeTec.Core;

namespace TormeTec.App.History;

internal static partial class Recents
{
    /// <summary>A past shot's first shot, as its canvas file names it, or null when the folder or
    /// its file is gone or unreadable. Each file is read once for each time it is written: the
    /// answer is kept with the write time it was read at.</summary>
    public static Guid? FirstShot(string id)
    {
        var path = Path.Combine(Folder, id, "canvas.json");
        var info = new FileInfo(path);
        if (!info.Exists) return null;
        var modified = info.LastWriteTimeUtc;
        lock (firstShots)
            if (firstShots.TryGetValue(path, out var known) && known.Modified == modified)
                return known.Shot;
        var shot = Load(id)?.Markup.Shots.FirstOrDefault()?.Id;
        lock (firstShots) firstShots[path] = (modified, shot);
        return shot;
    }
}

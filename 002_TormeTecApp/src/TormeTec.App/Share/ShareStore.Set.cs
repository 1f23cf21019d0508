using System.IO;
using TormeTec.Core;

namespace TormeTec.App.Share;

internal static partial class ShareStore
{
    /// <summary>
    /// Keeps a page's link as it now is and writes the file at once, through a file beside it
    /// so a half-written file never replaces the last whole one.
    /// </summary>
    public static void Set(ShareLink link, string page)
    {
        lock (gate)
        {
            var all = All();
            all[page] = link;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, ShareLinkFile.Write(all));
                File.Move(tmp, FilePath, overwrite: true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                AppLog.Write("share: the links file was not written (" + e.GetType().Name + ")");
            }
        }
    }
}

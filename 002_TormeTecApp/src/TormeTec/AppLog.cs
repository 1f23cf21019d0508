using System.Globalization;

namespace TormeTec.App;

/// <summary>
/// The app's log: one line a happening, stamped in UTC, in <c>tormetec.log</c> under the app's folder. Writing
/// never throws: a log that cannot be written is not worth a crash.
/// </summary>
internal static class AppLog
{
    static readonly object gate = new();

    /// <summary>Where the logs live: the app's folder under LocalAppData.</summary>
    public static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TormeTec");

    public static string FilePath => Path.Combine(Folder, "tormetec.log");

    public static void Write(string line)
    {
        var stamped = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture) + " " + line;
        lock (gate)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllText(FilePath, stamped + Environment.NewLine);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
}

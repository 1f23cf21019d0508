using System.IO;

namespace TormeTec.App.Canvas;

/// <summary>
/// The one time the app suggests keeping it on the taskbar: Windows lets only the person pin an
/// app, so after a few canvases have opened, and only while it is not pinned already, a note says
/// how. Asked once, ever.
/// </summary>
internal static class TaskbarPin
{
    public const string AskedKey = "taskbar.pinAsked";

    /// <summary>How many canvases open before the note is worth showing.</summary>
    public const int After = 3;

    /// <summary>Where Windows keeps the shortcuts of the pinned apps.</summary>
    private static string PinnedFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar");

    /// <summary>Whether a shortcut to this app is on the taskbar.</summary>
    public static bool IsPinned()
    {
        try
        {
            return Directory.Exists(PinnedFolder)
                && Directory.EnumerateFiles(PinnedFolder, "*.lnk").Any(f =>
                    Path.GetFileNameWithoutExtension(f).Contains("TormeTec", StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Shows the note over <paramref name="window"/> once enough canvases have opened,
    /// unless the app is pinned already or the note was shown before.</summary>
    public static void AskOnce(CanvasWindow window)
    {
        if (Prefs.Flag(AskedKey, false) || Prefs.CanvasesOpened < After || Updates.IsAutopilot) return;
        Prefs.SetFlag(AskedKey, true);
        if (IsPinned()) { AppLog.Write("taskbar: already pinned, nothing to ask"); return; }
        AppLog.Write("taskbar: the pin note shown");
        App.Toast("Keep TormeTec™ at hand: right-click its icon on the taskbar and choose Pin to taskbar", 5);
    }
}

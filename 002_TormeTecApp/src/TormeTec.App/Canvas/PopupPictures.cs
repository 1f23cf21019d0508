using System.Windows;
using TormeTec.App.History;

namespace TormeTec.App.Canvas;

/// <summary>Pictures of the pieces a self-check run looks at, written beside its results: a part of
/// a window, or a tray menu. Outside a run (no profile folder of its own) nothing is written.</summary>
internal static class PopupPictures
{
    /// <summary>Where the pictures go: set by the run, else beside the run's own profile folder.</summary>
    public static string? Folder { get; set; }

    static string? Where => Folder ?? (Recents.FolderOverride is { } profile ? Path.GetDirectoryName(Path.GetFullPath(profile)) : null);

    /// <summary>A part of a window as it is laid out now. False when nothing was written.</summary>
    public static bool Save(FrameworkElement element, string name)
    {
        if (Where is not { } folder) return false;
        Directory.CreateDirectory(folder);
        ProjectChecks.SavePicture(element, double.NaN, double.NaN, folder, name);
        return File.Exists(Path.Combine(folder, name));
    }

    /// <summary>A tray menu, drawn the way Windows Forms draws it.</summary>
    public static bool Save(System.Windows.Forms.ToolStrip strip, string name)
    {
        if (Where is not { } folder) return false;
        Directory.CreateDirectory(folder);
        var size = strip.GetPreferredSize(System.Drawing.Size.Empty);
        strip.Size = size;
        using var bitmap = new System.Drawing.Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height));
        strip.DrawToBitmap(bitmap, new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height));
        bitmap.Save(Path.Combine(folder, name), System.Drawing.Imaging.ImageFormat.Png);
        return true;
    }
}

using System.IO;

namespace TormeTec.App.Capture;

/// <summary>Dedicated capture-trace file, separate from the crash log.</summary>
internal static class CaptureLog
{
    private static readonly object gate = new();
    public static string? FileOverride { get; set; }

    public static string FilePath => FileOverride ?? Path.Combine(AppLog.Folder, "capture.log");
}

using System.IO;

namespace TormeTec.App.Capture;

/// <summary>Dedicated capture-trace file, separate from the crash log.</summary>
internal static class CaptureLog
{
    private static readonly object gate = new();
    public static string? FileOverride { get; set; }

    public static string FilePath => FileOverride ?? Path.Combine(AppLog.Folder, "capture.log");

    /// <summary>One capture's line: when, how long the freeze and the overlay took, and the displays.
    /// A log that cannot be written is left as it is; the capture goes on.</summary>
    public static void Record(double freezeMs, double overlayMs, IReadOnlyList<(int Width, int Height)> screens)
    {
        var line = TormeTec.Core.CaptureLogLine.Format(DateTime.UtcNow, freezeMs, overlayMs, screens);
        // Serializes appends so lines from concurrent captures never interleave.
        lock (gate)
        {
            // Only IO and access failures are swallowed; other exceptions still reach the caller.
            try
            {
                // A bare file name in FileOverride has no folder part, so nothing is created.
                if (Path.GetDirectoryName(FilePath) is { Length: > 0 } folder) Directory.CreateDirectory(folder);
                File.AppendAllText(FilePath, line + Environment.NewLine);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                AppLog.Write($"capture log: not written ({e.GetType().Name})");
            }
        }
    }
}

using TormeTec.App.Native;

namespace TormeTec.App;

/// <summary>
/// Per-monitor DPI (v2): each window is drawn at the scale of the monitor it is on, so a shot frozen at real
/// size opens at real size on every screen. Asked for before the first window exists, and read back by the
/// self-check.
/// </summary>
internal static class Dpi
{
    /// <summary>Asks Windows for per-monitor v2 for this process. False when Windows refused, or has no such
    /// mode (before Windows 10 1703), or it was already set (a manifest, a second call).</summary>
    public static bool Enable()
    {
        try
        {
            var ok = Win32.SetProcessDpiAwarenessContext(Win32.PerMonitorAwareV2);
            if (!ok) AppLog.Write($"dpi: per-monitor v2 not set (error {System.Runtime.InteropServices.Marshal.GetLastWin32Error()}), now {Describe()}");
            return ok;
        }
        catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException)
        {
            AppLog.Write("dpi: this Windows has no per-monitor v2");
            return false;
        }
    }

    /// <summary>Whether the UI thread runs per-monitor v2.</summary>
    public static bool IsPerMonitorV2()
    {
        try { return Win32.AreDpiAwarenessContextsEqual(Win32.GetThreadDpiAwarenessContext(), Win32.PerMonitorAwareV2); }
        catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException) { return false; }
    }

    /// <summary>The mode as words: "per-monitor v2", "per-monitor", "system" or "unaware".</summary>
    public static string Describe()
    {
        try
        {
            if (IsPerMonitorV2()) return "per-monitor v2";
            return Win32.GetAwarenessFromDpiAwarenessContext(Win32.GetThreadDpiAwarenessContext()) switch
            {
                2 => "per-monitor",
                1 => "system",
                0 => "unaware",
                var other => "awareness " + other,
            };
        }
        catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException) { return "unknown (an older Windows)"; }
    }
}

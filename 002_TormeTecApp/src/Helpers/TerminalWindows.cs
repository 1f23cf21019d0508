using TormeTec.Core;
using System.Collections.Generic;
using System.Linq;
using static TormeTec.Core.TerminalTitle;
using static TormeTec.App.Native.Win32;

namespace TormeTec.App.Canvas;

/// <summary>
/// The top-level windows of the terminal process a capture came from, one entry
/// per visible, titled window, and the one a send should go to.
/// </summary>
internal static class TerminalWindows
{
    public sealed record Window(string Exe, nint Handle, string Title, int Front = 0)
    {
        public string Name => Short(Title);

        /// Whether the title marks a Claude Code session.
        public bool ClaudeCode => IsClaudeCode(Title);
    }

    /// Test stub: windows by exe, used instead of enumerating the desktop.
    internal static Dictionary<string, List<Window>>? ListForTest { get; set; }

    /// Every visible, unowned, titled window of that process, top to bottom.
    public static List<Window> List(string exe)
    {
        // Stub lookup matches the exe case-insensitively; an exe with no entry yields an empty
        // list.
        if (ListForTest is { } stub)
            return Ranked(stub.FirstOrDefault(kv =>
                string.Equals(kv.Key, exe, System.StringComparison.OrdinalIgnoreCase)).Value ?? [], w => w.Title);
        if (!Paste.IsTerminal(exe))
            return [];
        var found = new List<Window>();
        // Windows of this process are skipped, so its own windows never count as targets.
        var own = (uint)System.Environment.ProcessId;
        EnumWindows((h, _) =>
        {
            if (!IsWindowVisible(h) || GetWindow(h, GW_OWNER) != System.IntPtr.Zero)
                return true;
            // Tool windows stay off the taskbar and are not tabs.
            if ((GetWindowLong(h, GWL_EXSTYLE) & WS_EX_TOOLWINDOW) != 0)
                return true;
            // Cloaked windows are not on screen.
            if (DwmGetWindowAttribute(h, DWMWA_CLOAKED, out int cloaked, 4) == 0 && cloaked != 0)
                return true;
            string t = WindowText(h);
            if (t.Length == 0)
                return true;
            GetWindowThreadProcessId(h, out uint pid);
            // The window's process image must belong to the same app as the capture's exe.
            if (pid == own || !Paste.SameApp(ImagePath(pid), exe))
                return true;
            // Minimized windows skip the size check; tiny ones are left out.
            if (!IsIconic(h) && (!GetWindowRect(h, out var r) || r.Width < 120 || r.Height < 60))
                return true;
            // Front is the enumeration index, so with the top-to-bottom order 0 is the frontmost
            // kept window.
            found.Add(new Window(exe, h, t, Front: found.Count));
            return true;
        }, System.IntPtr.Zero);
        return Ranked(found, w => w.Title);
    }

    /// The picked window if it is still open, otherwise the first Claude Code
    /// window. Pinned is true when a pick for this exe was lost.
    public static (Window? Window, bool Pinned) Target(string exe)
    {
        var all = List(exe);
        // A pick only counts for the same exe, compared case-insensitively, and is matched by
        // handle alone; the stored title is not compared.
        if (Picked is { } want && string.Equals(want.Exe, exe, System.StringComparison.OrdinalIgnoreCase)) {
            var kept = all.FirstOrDefault(w => w.Handle == want.Handle);
            if (kept is not null) return (kept, false);
            // The picked window is gone: fall back to Claude Code.
            return (all.FirstOrDefault(static w => w.ClaudeCode), true);
        }
        return (all.FirstOrDefault(static w => w.ClaudeCode), false);
    }

    /// The window to name: none with fewer than two, else the target or the
    /// frontmost.
    public static Window? Shown(string exe)
    {
        var all = List(exe);
        if (all.Count < 2) return null;
        // Returns null only with fewer than two windows; otherwise the fallback is the window with
        // the lowest Front.
        return Target(exe).Window ?? all.MinBy(static w => w.Front);
    }

    /// Where a send goes: the target, else the frontmost window.
    public static Window? Aim(string exe) =>
        Target(exe).Window ?? List(exe).MinBy(static w => w.Front);

    public static (string Exe, nint Handle, string Title)? Picked {
        get {
            // Splitting into at most three parts keeps a title containing '|' whole, so
            // "wt.exe|1234|a|b" gives title "a|b". An empty or malformed value, or a handle that
            // is not a number, reads as no pick.
            var parts = Prefs.SendWindow.Split('|', 3);
            return parts.Length == 3 && parts[0].Length > 0 && long.TryParse(parts[1], out var h)
                ? (parts[0], new System.IntPtr(h), parts[2]) : null;
        }
    }

    /// <summary>
    /// Passing null stores an empty string, which Picked reads as no pick.
    /// </summary>
    public static void Pick(Window? w) => Prefs.SendWindow = w is null ? "" : $"{w.Exe}|{w.Handle.ToInt64()}|{w.Title}";
}

using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using TormeTec.App.Native;
using TormeTec.Core;

namespace TormeTec.App.Canvas;

/// <summary>
/// Pasting a capture into another app: where Ctrl+Enter sends (<see cref="Choice"/>), the window
/// that is, the app's name and the keys it pastes with, and the paste itself. A terminal pastes a
/// picture with Alt+V, the way Claude Code takes one; everything else with Ctrl+V.
/// </summary>
internal static partial class Paste
{
    /// <summary>Terminals, by their program's name without the extension.</summary>
    private static readonly HashSet<string> terminals = new(StringComparer.OrdinalIgnoreCase)
    {
        "WindowsTerminal", "wt", "cmd", "powershell", "pwsh", "OpenConsole", "conhost", "warp", "tabby", "alacritty",
        "wezterm-gui", "wezterm", "mintty", "ConEmu", "ConEmu64", "Hyper", "ghostty", "FluentTerminal",
    };

    /// <summary>What apps are called where their program's name says little.</summary>
    private static readonly Dictionary<string, string> names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["claude"] = "Claude", ["chatgpt"] = "ChatGPT", ["code"] = "VS Code", ["cursor"] = "Cursor",
        ["windsurf"] = "Windsurf", ["WindowsTerminal"] = "Windows Terminal", ["wt"] = "Windows Terminal",
        ["cmd"] = "Command Prompt", ["powershell"] = "Windows PowerShell", ["pwsh"] = "PowerShell",
        ["slack"] = "Slack", ["ms-teams"] = "Teams", ["olk"] = "Outlook", ["msedge"] = "Edge", ["chrome"] = "Chrome",
        ["firefox"] = "Firefox", ["WhatsApp"] = "WhatsApp", ["Telegram"] = "Telegram", ["Discord"] = "Discord",
    };

    private static readonly Dictionary<string, string> named = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Where Ctrl+Enter sends: the clipboard only, the app that was in front, or a chosen
    /// app. Kept in the preferences.</summary>
    public static SendTo Choice
    {
        get => SendTo.Parse(Prefs.SendTo);
        set => Prefs.SendTo = value.Raw;
    }

    /// <summary>Apps chosen with "Other App…", each once whatever its letter case.</summary>
    public static IReadOnlyList<string> ExtraApps
    {
        get => Prefs.SendToApps.Split('|', StringSplitOptions.RemoveEmptyEntries);
        set => Prefs.SendToApps = string.Join('|', value.Where(v => v.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>Stands in for the keyboard in a test: told the keys a paste would press.</summary>
    internal static Action<string>? PressedForTest { get; set; }

    /// <summary>Whether a program is a terminal.</summary>
    public static bool IsTerminal(string? exe) => exe is { Length: > 0 } && terminals.Contains(Path.GetFileNameWithoutExtension(exe));

    /// <summary>The keys a program pastes a picture with.</summary>
    public static string KeysFor(string? exe) => IsTerminal(exe) ? "Alt+V" : "Ctrl+V";

    /// <summary>
    /// Whether two program paths are the same app: the same path once a version folder is set
    /// aside — an <c>app-1.2.3</c> folder of a self-updating app, or a Store package's version —
    /// so a launcher and the copy it runs, or two versions of one Store app, are one.
    /// </summary>
    public static bool SameApp(string? a, string? b)
    {
        if (a is not { Length: > 0 } || b is not { Length: > 0 }) return false;
        if (!string.Equals(Path.GetFileName(a), Path.GetFileName(b), StringComparison.OrdinalIgnoreCase)) return false;
        return string.Equals(Unversioned(a), Unversioned(b), StringComparison.OrdinalIgnoreCase);
    }

    [GeneratedRegex(@"\\app-[0-9][0-9.]*(?=\\)", RegexOptions.IgnoreCase)]
    private static partial Regex VersionFolder();

    private static string Unversioned(string exe)
    {
        string path = exe.Replace('/', '\\');
        if (KnownApps.PackageNameOf(path) is { } package)
        {
            int from = path.IndexOf(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase) + @"\WindowsApps\".Length;
            int end = path.IndexOf('\\', from);
            return package + (end < 0 ? "" : path[end..]);
        }
        return VersionFolder().Replace(path, "");
    }

    /// <summary>The name an app goes by: what it is commonly called, else what its file says it
    /// is, else its program's name.</summary>
    public static string NameOfApp(string exe)
    {
        if (named.TryGetValue(exe, out var known)) return known;
        string stem = SendTo.NameOf(exe);
        string name = names.TryGetValue(stem, out var common) ? common : stem;
        if (!names.ContainsKey(stem))
        {
            try
            {
                if (File.Exists(exe) && FileVersionInfo.GetVersionInfo(exe) is { } info)
                {
                    string? said = info.FileDescription is { Length: > 0 and <= 32 } d ? d
                        : info.ProductName is { Length: > 0 and <= 32 } p ? p : null;
                    if (said is not null) name = said.Trim();
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        }
        return named[exe] = name;
    }

    /// <summary>The program a window belongs to, or null when it cannot be read.</summary>
    public static string? ExeOf(nint window)
    {
        if (window == 0) return null;
        Win32.GetWindowThreadProcessId(window, out uint pid);
        return pid == 0 ? null : Win32.ImagePath(pid);
    }

    /// <summary>The name a window's app goes by, else the window's own title.</summary>
    public static string? NameOfWindow(nint window)
    {
        if (window == 0) return null;
        if (ExeOf(window) is { } exe) return NameOfApp(exe);
        return Win32.WindowText(window) is { Length: > 0 } title ? title : null;
    }

    /// <summary>Whether a top-level window is one a person works in: on screen, not owned by
    /// another, not a tool window, not cloaked, and titled.</summary>
    private static bool IsAppWindow(nint h)
    {
        if (!Win32.IsWindowVisible(h) || Win32.GetWindow(h, Win32.GW_OWNER) != 0) return false;
        if ((Win32.GetWindowLong(h, Win32.GWL_EXSTYLE) & Win32.WS_EX_TOOLWINDOW) != 0) return false;
        if (Win32.DwmGetWindowAttribute(h, Win32.DWMWA_CLOAKED, out int cloaked, 4) == 0 && cloaked != 0) return false;
        return Win32.WindowText(h).Length > 0;
    }

    /// <summary>The app windows from the front of the screen to the back, never this app's own
    /// nor the desktop's.</summary>
    private static List<nint> AppWindows()
    {
        var found = new List<nint>();
        uint own = (uint)Environment.ProcessId;
        nint shell = Win32.GetShellWindow();
        Win32.EnumWindows((h, _) =>
        {
            if (h == shell || !IsAppWindow(h)) return true;
            Win32.GetWindowThreadProcessId(h, out uint pid);
            if (pid != own) found.Add(h);
            return true;
        }, 0);
        return found;
    }

    /// <summary>The app window in front, never this app's: when one of ours is in front, the
    /// next one down.</summary>
    public static nint FrontAppWindow()
    {
        nint front = Win32.GetForegroundWindow();
        if (front != 0)
        {
            Win32.GetWindowThreadProcessId(front, out uint pid);
            if (pid != (uint)Environment.ProcessId && IsAppWindow(front)) return front;
        }
        return AppWindows().FirstOrDefault();
    }

    /// <summary>The programs with a window open, front first, at most <paramref name="most"/>.</summary>
    public static IReadOnlyList<string> RunningApps(int most)
    {
        var apps = new List<string>();
        foreach (var window in AppWindows())
        {
            if (apps.Count >= most) break;
            if (ExeOf(window) is not { } exe || string.Equals(Path.GetFileName(exe), "explorer.exe", StringComparison.OrdinalIgnoreCase)) continue;
            if (!apps.Any(a => SameApp(a, exe))) apps.Add(exe);
        }
        return apps;
    }

    /// <summary>The window a paste into <paramref name="exe"/> goes to: for a terminal, the window
    /// picked or the one running Claude Code; else the app's frontmost window. Zero when it has none.</summary>
    public static nint WindowOf(string exe)
    {
        if (IsTerminal(exe) && TerminalWindows.Aim(exe) is { } tab) return tab.Handle;
        foreach (var window in AppWindows())
            if (SameApp(ExeOf(window), exe)) return window;
        return 0;
    }

    /// <summary>
    /// Where a send goes: the window and the program. Clipboard only goes nowhere; the app you were
    /// in is <paramref name="previous"/> while it is still there; a chosen app is its window, or
    /// none yet while it is not running — and nowhere when it is not installed any more.
    /// </summary>
    public static (nint handle, string? exe) Target(SendTo choice, nint previous)
    {
        switch (choice.How)
        {
            case SendTo.Kind.Clipboard:
                return (0, null);
            case SendTo.Kind.PreviousApp:
                return previous != 0 && Win32.IsWindow(previous) ? (previous, null) : (0, null);
        }
        if (choice.App is not { Length: > 0 } path) return (0, null);
        string? exe = File.Exists(path) ? path : KnownApps.Moved(path) is { } moved && File.Exists(moved) ? moved : null;
        if (exe is null) return (0, null);
        return (WindowOf(exe), exe);
    }

    /// <summary>Starts an app that has no window and waits up to ten seconds for its first one.
    /// Zero when none came.</summary>
    public static async Task<nint> Open(string exe, string name)
    {
        try
        {
            if (KnownApps.AumidOf(exe) is { } aumid)
                Process.Start(new ProcessStartInfo("explorer.exe", @"shell:AppsFolder\" + aumid) { UseShellExecute = true });
            else
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            AppLog.Write($"send: {name} would not start ({ex.Message})");
            return 0;
        }
        AppLog.Write($"send: {name} started, waiting for its window");
        for (int waited = 0; waited < 100; waited++)
        {
            await Task.Delay(100);
            if (WindowOf(exe) is var window and not 0) return window;
        }
        return 0;
    }

    private const byte VkControl = 0x11, VkAlt = 0x12, VkV = 0x56;

    /// <summary>Presses the paste keys in whatever window has the keyboard: Alt+V for a terminal,
    /// Ctrl+V elsewhere.</summary>
    public static void Press(bool terminal)
    {
        string keys = terminal ? "Alt+V" : "Ctrl+V";
        if (PressedForTest is { } pressed) { pressed(keys); return; }
        byte modifier = terminal ? VkAlt : VkControl;
        var inputs = new[]
        {
            Win32.Key(modifier, up: false), Win32.Key(VkV, up: false),
            Win32.Key(VkV, up: true), Win32.Key(modifier, up: true),
        };
        var sent = Win32.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Win32.INPUT>());
        if (sent != inputs.Length) AppLog.Write($"send: SendInput pressed fewer keys (error {Marshal.GetLastWin32Error()})");
    }

    /// <summary>
    /// Pastes what is on the clipboard into <paramref name="window"/>, or into
    /// <paramref name="exe"/>'s window, starting the app when it has none: brought to the front,
    /// then the paste keys once it is there. Several files are pasted as what they are on the
    /// clipboard — a terminal takes their paths as typed text — so the plain paste keys do it.
    /// </summary>
    public static void Into(nint window, string? exe, bool many) => _ = IntoSoon(window, exe, many);

    private static async Task IntoSoon(nint window, string? exe, bool many)
    {
        string? program = exe ?? ExeOf(window);
        string name = program is null ? "the app" : NameOfApp(program);
        if (window == 0 && exe is not null)
        {
            window = WindowOf(exe);
            if (window == 0) window = await Open(exe, name);
        }
        if (window == 0)
        {
            AppLog.Write($"send: {name} has no window, the picture stays on the clipboard");
            App.Toast($"Copied. {name} has no window to paste into", 3);
            return;
        }
        Win32.SetForegroundWindow(window);
        for (int tries = 0; tries < 50 && Win32.GetForegroundWindow() != window; tries++)
        {
            await Task.Delay(20);
            if (tries % 10 == 9) Win32.SetForegroundWindow(window);
        }
        if (Win32.GetForegroundWindow() != window)
        {
            AppLog.Write($"send: {name} did not come to the front, the picture stays on the clipboard");
            App.Toast($"Copied. Paste into {name} with {KeysFor(program)}", 3);
            return;
        }
        await Task.Delay(60);   // the window takes a moment to give the keyboard to its text box
        bool terminal = IsTerminal(program) && !many;
        Press(terminal);
        AppLog.Write($"send: pasted into {name} with {(terminal ? "Alt+V" : "Ctrl+V")}{(many ? ", several files" : "")}");
        SiteHistory.Pasted(window, program);
    }
}

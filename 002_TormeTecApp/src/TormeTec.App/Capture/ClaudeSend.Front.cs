using System.Runtime.InteropServices;
using TormeTec.Core;
using static TormeTec.App.Native.Win32;

namespace TormeTec.App.Capture;

internal static partial class ClaudeSend
{
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int command);
    [DllImport("user32.dll")]
    private static extern bool BringWindowToTop(nint hWnd);
    [DllImport("user32.dll")]
    private static extern bool AttachThreadInput(uint attach, uint attachTo, bool on);
    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    private const int SW_RESTORE = 9;

    /// <summary>Shift, Ctrl, Alt and both Windows keys: any of them down turns a pasted key into another shortcut.</summary>
    private static readonly int[] Modifiers = [0x10, 0x11, 0x12, 0x5B, 0x5C];

    /// <summary>Whether a modifier key is held down now, as the person lets go of the shortcut that started the send.</summary>
    private static bool ModifiersHeld() => Modifiers.Any(key => (GetAsyncKeyState(key) & 0x8000) != 0);

    /// <summary>
    /// Asks for the window to come to the front, restored if it was minimized. Windows gives the front only to the
    /// program the person is using, so the ask is made with this thread's input joined to the front window's.
    /// Whether it came is for the caller to watch.
    /// </summary>
    private static void BringForward(nint window)
    {
        if (IsIconic(window)) ShowWindow(window, SW_RESTORE);
        var front = GetForegroundWindow();
        var theirs = front == nint.Zero ? 0u : (uint)GetWindowThreadProcessId(front, out _);
        var mine = GetCurrentThreadId();
        var joined = theirs != 0 && theirs != mine && AttachThreadInput(mine, theirs, true);
        try
        {
            BringWindowToTop(window);
            SetForegroundWindow(window);
        }
        finally
        {
            if (joined) AttachThreadInput(mine, theirs, false);
        }
    }

    /// <summary>
    /// The Send to Claude entry on a picture in File Explorer (<c>--claude-send "file"</c>): the first of the files that
    /// is a picture goes on the clipboard for sending, and is sent where Send to Claude goes. The clipboard is put
    /// back after. True when the picture was pasted.
    /// </summary>
    public static async Task<bool> FromExplorer(IReadOnlyList<string> files)
    {
        Clock = DateTime.UtcNow;
        AppLog.Write($"claude: {files.Count} file(s) from File Explorer");
        var picture = files.Select(Importer.FromFile).FirstOrDefault(p => p is not null);
        if (picture is null)
        {
            LastOutcome = "no picture among the files";
            App.Toast("TormeTec™ cannot read that picture, so nothing was sent.", 3);
            return false;
        }
        var saved = SaveClipboard();
        bool copied;
        try { copied = CopyForSending(picture.Image, Terminal ?? ""); }
        finally { picture.Image.Dispose(); }
        if (!copied)
        {
            LastOutcome = "the clipboard could not be given the picture";
            App.Toast(ClaudeSendRules.NoClipboard, 3);
            return false;
        }
        return await Send(saved);
    }
}

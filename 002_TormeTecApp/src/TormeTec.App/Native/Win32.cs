using System.Runtime.InteropServices;

namespace TormeTec.App.Native;

/// <summary>The user32, kernel32 and dwmapi calls the app makes, with their structures and constants.</summary>
internal static class Win32
{
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnregisterHotKey(nint hWnd, int id);
}

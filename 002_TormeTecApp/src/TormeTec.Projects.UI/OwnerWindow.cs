using System.Windows.Interop;
using WinWindow = System.Windows.Window;

namespace TormeTec.App.Projects.Shared;

/// <summary>A window that can own or centre another: usable, and a native one. A
/// dialog's owner has to be both, or the dialog opens with no parent.</summary>
internal static class OwnerWindow
{
    /// <summary>
    /// A window not yet shown has no handle, so it comes back null.
    /// </summary>
    public static WinWindow? Usable(WinWindow? w) =>
        w is not null && new WindowInteropHelper(w).Handle != IntPtr.Zero ? w : null;
}

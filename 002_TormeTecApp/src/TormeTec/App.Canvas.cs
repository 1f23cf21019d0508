using System.Reflection;

namespace TormeTec.App;

public partial class App
{
    /// <summary>The words the capsule said last, whether said or toasted; null before anything was.</summary>
    internal static string? LastSaid => Capsule.Last?.Text;

    /// <summary>Whether a click on the tray icon can open its menu as the Mac's does: WinForms'
    /// NotifyIcon opens its menu on a right click only, through its own (non-public)
    /// ShowContextMenu, which a left click calls too when it is there.</summary>
    internal static bool TrayMenuOnClick =>
        typeof(System.Windows.Forms.NotifyIcon).GetMethod("ShowContextMenu",
            BindingFlags.Instance | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null) != null;
}

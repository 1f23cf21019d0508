using Microsoft.Win32;
namespace TormeTec.App.Projects.Shared;

internal static class WindowsAlerts
{
    public static bool Allowed()
    {
        // Read the switches the Settings page flips, not the policy an admin sets - a
        // notifier that slips past those is the thing a person turns off to make it stop.
        try
        {
            using (var root = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\PushNotifications"))
            {
                // Only an explicit zero counts as off; a missing key or value leaves alerts
                // allowed.
                if (root?.GetValue("ToastEnabled") is int all && all == 0) { return false; }
            }
            using var each = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Notifications\Settings");
            foreach (var id in each?.GetSubKeyNames() ?? [])
            {
                // Any entry whose name contains TormeTec and has Enabled set to zero turns alerts
                // off.
                if (!id.Contains("TormeTec", StringComparison.OrdinalIgnoreCase)) { continue; }
                using var mine = each.OpenSubKey(id);
                if (mine?.GetValue("Enabled") is int on && on == 0) { return false; }
            }
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        { /* shown rather than a person's alert being swallowed */ }
        return true;
    }
}

using Microsoft.Win32;
using TormeTec.Core;
using TormeTec.App.Capture;

namespace TormeTec.App.Shell;

/// <summary>
/// Keeps the <c>tormetec</c> scheme registered to this exe.
/// </summary>
static class LinkScheme
{
    static string Key => Root + "\\tormetec";
    /// <summary>
    /// When the process path is unknown, the bare file name is written instead, so the command
    /// compared in Refresh is built from that same name.
    /// </summary>
    static string Exe => Environment.ProcessPath ?? "TormeTec.exe";

    public static string? WrittenCommand()
    {
        using var k = Registry.CurrentUser.OpenSubKey(Key + "\\shell\\open\\command");
        return k?.GetValue("") as string;
    }

    /// <summary>Whether this exe still owns the scheme — Windows stops honouring it if another
    /// program takes the handler back, so the launch checks, not the preference alone.</summary>
    public static bool IsScheme()
    {
        using var k = Registry.CurrentUser.OpenSubKey(Key);
        return k?.GetValue("URL Protocol") is string;
    }

    /// <summary>(WRITES) The scheme, under <see cref="Root"/>, pointing at the given exe or this one.</summary>
    public static void Register(string? exe = null)
    {
        exe ??= Exe;
        using (var k = Registry.CurrentUser.CreateSubKey(Key))
        {
            k.SetValue("", "URL:TormeTec™");
            k.SetValue("URL Protocol", "");                        // the marker that makes it a protocol handler
        }
        using (var k = Registry.CurrentUser.CreateSubKey(Key + "\\DefaultIcon"))
            k.SetValue("", $"\"{exe}\",0");
        using var cmd = Registry.CurrentUser.CreateSubKey(Key + "\\shell\\open\\command");
        cmd.SetValue("", AppLinkRules.Command(exe));
    }

    /// <summary>(WRITES) Removes the scheme again.</summary>
    public static void Unregister() => Registry.CurrentUser.DeleteSubKeyTree(Key, throwOnMissingSubKey: false);

    /// <summary>
    /// Key reads Root on every use, so setting Root moves every read, write and delete of the
    /// scheme together.
    /// </summary>
    public static string Root { get; set; } = "Software\\Classes";

    /// <summary>Registers the scheme again when it no longer points here. Only where the plan writes it.</summary>
    public static void Refresh()
    {
        if (!Packaged.Plan.WritesLinkScheme) return;
        try
        {
            // A missing command key reads as null, which never equals a built command, so an
            // absent scheme is registered as well.
            if (WrittenCommand() != AppLinkRules.Command(Exe) || !IsScheme())
            {
                Register();
                AppLog.Write("links: tormetec: registered");
            }
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        { AppLog.Write($"links: tormetec: {e.Message}"); }
    }

    /// <summary>The hook toggle: on always registers again, so the scheme points here even over another
    /// exe's registration; off removes it and turns the Explorer entry and launch at login off too.</summary>
    public static void Hook(bool install)
    {
        try
        {
            if (install)                      // always (re)register
                Register();
            else
            {
                // If Unregister throws, the catch skips the next two lines, so the Explorer entry
                // and launch at login stay on.
                Unregister();
                if (ShellEntry.IsOn) ShellEntry.Set(false, null);              // Explorer tasks off too
                if (Prefs.LaunchAtLogin) Prefs.LaunchAtLogin = false;
            }
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        { }
    }
}

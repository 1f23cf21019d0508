using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using TormeTec.Core;
using Windows.ApplicationModel;

namespace TormeTec.App;

/// <summary>
/// The facts of this run that differ in the Microsoft Store build: whether it runs with a package identity,
/// and so which of <see cref="PackagedRules"/>' plans it follows. Read once at start.
/// </summary>
internal static class Packaged
{
    const int NoPackage = 15700;                     // APPMODEL_ERROR_NO_PACKAGE

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern int GetCurrentPackageFullName(ref int length, StringBuilder? fullName);

    /// <summary>The full package name, or null when this process has no package identity.</summary>
    static readonly string? FullName = ReadFullName();

    static string? ReadFullName()
    {
        try
        {
            int length = 0;
            if (GetCurrentPackageFullName(ref length, null) == NoPackage || length == 0) return null;
            var name = new StringBuilder(length);
            return GetCurrentPackageFullName(ref length, name) == 0 ? name.ToString() : null;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return null; }
    }

    public static bool IsPackaged => FullName is not null;

    static string? Family => PackagedRules.FamilyName(FullName);

    public static PackagedRules.Plan Plan { get; } = PackagedRules.For(IsPackaged);

    /// <summary>Where the microphone consent for this install is kept.</summary>
    public static string ConsentKey => PackagedRules.ConsentKey(Family);

    /// <summary>A path as other programs see it: a packaged app's LocalAppData file lives in its package.</summary>
    public static string Outward(string path) =>
        PackagedRules.Outward(path, Family, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), File.Exists);

    static StartupTask Task() => StartupTask.GetAsync(PackagedRules.StartupTaskId).AsTask().GetAwaiter().GetResult();

    /// <summary>Launch at sign-in through the package's Startup task.</summary>
    public static bool LoginOn
    {
        get => PackagedRules.LoginState((int)Task().State).On;
        set
        {
            var task = Task();
            if (value) task.RequestEnableAsync().AsTask().GetAwaiter().GetResult();
            else task.Disable();
            AppLog.Write("launch at login " + (value ? "on" : "off") + " (startup task)");
        }
    }

    /// <summary>Why the login box cannot be changed, when the Startup task says so; null otherwise.</summary>
    public static string? LoginNote => IsPackaged ? PackagedRules.LoginNote((int)Task().State) : null;

    /// <summary>Opens Windows' keyboard settings, where the Store build leaves the Print Screen key to the user.</summary>
    public static void OpenKeyboardSettings() =>
        Process.Start(new ProcessStartInfo(PackagedRules.KeyboardSettings) { UseShellExecute = true });
}

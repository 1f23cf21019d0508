using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using TormeTec.App.Shell;

namespace TormeTec.App;

/// <summary>
/// The app: lives in the notification area and starts what the arguments ask for. <c>--version</c> prints the
/// version and quits, <c>--autopilot &lt;folder&gt;</c> runs the self-checks into that folder and quits with
/// their result, <c>--claude-send</c> comes from the Send to Claude entry in Explorer.
/// </summary>
public partial class App : Application
{
    /// <summary>The version of this build, three parts.</summary>
    public static string Version { get; } =
        (Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0)).ToString(3);

    [DllImport("kernel32.dll")]
    static extern bool AttachConsole(int processId);

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var args = e.Args;
        AppLog.Write($"start {Version} {string.Join(' ', args)}".TrimEnd());
        if (args is ["--version", ..])
        {
            AttachConsole(-1);                       // a WinExe has no console of its own: print to the caller's
            Console.WriteLine(Version);
            Shutdown(0);
            return;
        }
        LinkScheme.Refresh();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        AppLog.Write($"exit {e.ApplicationExitCode}");
        base.OnExit(e);
    }
}

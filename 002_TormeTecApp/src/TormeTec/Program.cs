using System.Windows.Threading;
using TormeTec.App.Shell;
using TormeTec.Core;
using Velopack;

namespace TormeTec.App;

/// <summary>
/// Entry point. The packaged Store build owns updates and hooks install per user, neither of which Velopack
/// can do for it, so it skips all of that. The Velopack build runs its hooks before anything else so an install
/// or restart can exit before the window exists.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // "--claude-send" opens the Inbox from the Send to Claude context menu (ShellCommands), so it must reach the app.
        var auto = args.Length > 0 && (args[0] is "--autopilot" or "--version" or "--claude-send");
        if (!Packaged.IsPackaged)
        {
            VelopackApp.Build()
                .SetAutoApplyOnStartup(!auto)
                .OnAfterInstallFastCallback(_ => LinkScheme.Hook(true))
                .OnAfterUpdateFastCallback(_ => LinkScheme.Hook(true))
                .OnBeforeUninstallFastCallback(_ => LinkScheme.Hook(false))
                .Run();
        }
        // Before the first window: each one is drawn at the scale of the monitor it is on.
        Dpi.Enable();
        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }
}

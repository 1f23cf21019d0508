/*
 * Runs a self-check of the restart that follows an update, using a real canvas window. It builds a
 * demo document, shows and saves the window, moves it to a known place, then has App keep state
 * for the restart and reads back the note file. It closes the window, asks App to restore, and
 * checks the restored window's place, its activation and that the note file is gone. Each result
 * goes to the check callback as a description with a predicate.
 */
using System;
using System.Linq;
using SkiaSharp;
using TormeTec.App;
using TormeTec.App.Canvas;
using TormeTec.App.Capture;
using TormeTec.App.History;
using TormeTec.Core;

namespace TormeTec.App;

/// <summary>Checks that an update's restart brings an open canvas back
/// where its window was.</summary>
internal static class RestartChecks
{
    public static void Run(System.Action<string, Func<bool>> check, string folder)
    {
        // Without the running App there is nothing to drive, so nothing is checked.
        if (System.Windows.Application.Current is not App a) return;

        (Markup markup, var images) = CaptureSession.Document(new FrozenScreen(
            new Native.Win32.RECT { Left = 0, Top = 0, Right = 900, Bottom = 600 },
            1, DemoImage.Make(900, 600, 4), "restart"), new SKRectI(100, 100, 700, 500));
        // Shown but not activated, like the real one.
        CanvasWindow window = new(new CanvasController(markup, images), markup.Shots[0].Rect, 1) { ShowActivated = false };
        window.Show();
        window.SaveToHistory(true);

        nint hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        // Places the window at 130,90, 1000×700, without changing z-order or activating it, so
        // later compares have a known rectangle.
        Native.Win32.SetWindowPos(hwnd, 0, 130, 90, 1000, 700, Native.Win32.SWP_NOZORDER | Native.Win32.SWP_NOACTIVATE);
        Native.Win32.GetWindowRect(hwnd, out Native.Win32.RECT before);
        // A null blocker reads as "nothing"; the check fails if the reason mentions a window,
        // typed text or a dialog.
        string why = a.AutoInstallBlocker() ?? "nothing";
        check($"update: an open canvas does not hold a waiting update (now: {why})",
            () => !why.Contains("window") && !why.Contains("typed") && !why.Contains("dialog"));

        string entry = window.EntryId!;
        a.KeepForRestart();
        string file = System.IO.Path.Combine(Recents.Root, "restart.json");
        // If the note file is absent, kept stays null and the check reports 0 kept and fails.
        RestartState? kept = System.IO.File.Exists(file)
            ? RestartState.Parse(System.IO.File.ReadAllText(file), DateTime.UtcNow) : null;
        check($"update: before the background restart the canvas is saved and its place kept " +
            $"({kept?.Windows.Count ?? 0} kept)",
            () => entry is not null && kept?.Windows.Count == 1 && kept.Windows[0].Entry == entry);

        window.Close();

        // Whether this process holds the front now, or held it when the note was made.
        nint foreground = RestartChecks.GetForegroundWindow();
        RestartChecks.GetWindowThreadProcessId(foreground, out uint processId);
        // Counts as in front if this process owns the foreground window now, or the note recorded
        // it as in front.
        bool oursInFront = processId == (uint)Environment.ProcessId || kept?.Front == true;

        a.RestoreAfterUpdate();
        CanvasWindow? back = a.Windows.OfType<CanvasWindow>()
            .FirstOrDefault(c => c.EntryId == entry && c.IsVisible);
        Native.Win32.RECT after = new();
        if (back is not null) Native.Win32.GetWindowRect(new System.Windows.Interop.WindowInteropHelper(back).Handle, out after);
        // Passes only if position and size match exactly, and the restored window may be active
        // only when this process held the front.
        check($"update: after it the same shot comes back where its window was " +
            $"({before.Left},{before.Top} {before.Width}×{before.Height} → {after.Left},{after.Top} {after.Width}×{after.Height}), " +
            $"behind the app in use (TormeTec in front before: {oursInFront}, active after: {back?.IsActive})",
            () => back is not null && after.Left == before.Left && after.Top == before.Top
                && after.Width == before.Width && after.Height == before.Height
                && (oursInFront || !back.IsActive));
        // The restore must delete the note, so a second restore would find nothing to bring back.
        check("update: the restart note is read once", () => !System.IO.File.Exists(file));
        back?.Close();
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
}

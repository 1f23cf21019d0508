using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using TormeTec.App.History;
using TormeTec.Core;
using SkiaSharp;

namespace TormeTec.App.Canvas;

/// <summary>
/// RailChecks3: what leaves the rail, Send / Copy to an app (a picture, or a path typed into a terminal).
/// Split from the menu checks to keep each file a reasonable length.
/// </summary>
internal static partial class RailChecks3
{
    // ---------- Send to an application ----------

    /// <summary>
    /// Send the rows to the chosen application the Mac's way: an app
    /// gets a PNG file per shot; a terminal — Windows Terminal included — gets the paths typed into a window
    /// it's sure of, where a terminal's File > Open file refuses more than one.
    /// </summary>
    static void Sends(System.Action<string, System.Func<bool>> check, string folder)
    {
        // The rail reads the entries Pins saved earlier in Run, not this canvas's own 10 x 10
        // shot, so at least three rows exist here.
        var window = Window();
        var rail = window.RailView;
        rail.Reload();
        var picked = rail.Ids.Take(3).ToList();
        var files = window.SendRows(picked);
        // Keep saves each entry some seconds after one fixed time, so only the name's prefix up to
        // the minute is compared; the seconds differ per shot.
        check($"rail3: Send 3 makes a PNG of each, named for when it was taken ({string.Join(", ", files.Select(Path.GetFileName))})",
            () => files.Count == 3 && files.All(f => File.Exists(f)
                && Path.GetFileName(f).StartsWith("TormeTec 2026-11-20 at 10.00.")
                && SKBitmap.Decode(f) is { Width: > 0 }));

        // The override file is deleted first so File.Exists below proves this single send wrote
        // it, not an earlier one.
        var board = Exporter.ClipboardOverride;
        if (File.Exists(board)) File.Delete(board);
        var single = window.SendRows([picked[0]]);
        check("rail3: Send one copies it as a picture",
            () => single.Count == 1 && File.Exists(board) && SKBitmap.Decode(board) is { Width: > 0 });

        // Copy with several picked puts them all (the Mac's CanvasToolbar.shelfCopy): files on the
        // clipboard, a drop, two of them.
        rail.PickForTest(picked.Take(2).ToList());
        // Copy runs only when the pick took both rows; otherwise copiedTwo is false and the check
        // fails without copying.
        var copiedTwo = rail.Picked.Count == 2 && window.Copy();
        // Read now: every later send or copy replaces LastFilesForTest.
        var drop = CanvasWindow.LastFilesForTest?.GetFileDropList();
        // "Preferred DropEffect" is a stream whose first four bytes are read as an Int32 and must
        // equal DragDropEffects.Copy.
        check($"rail3: Copy with two picked puts both on the clipboard as files, Copy as the drop effect ({drop?.Count ?? -1})",
            () => copiedTwo && drop is not null && drop.Count == 2
                && drop.Cast<string>().All(File.Exists)
                && CanvasWindow.LastFilesForTest?.GetData("Preferred DropEffect") is MemoryStream { } effect
                && System.BitConverter.ToInt32(effect.ToArray(), 0) == (int)System.Windows.DragDropEffects.Copy);
        // Picks are dropped so later menu titles count the ids passed in, not a leftover pick.
        rail.LetGoOfPicks();

        SendsToTerminal(check, window, picked);
        // Either title passes, because whether the menu sends or copies depends on the saved
        // destination.
        check($"rail3: the menu's first item says where it goes: \"{rail.SendTitle?.Invoke(3)}\"",
            () => rail.SendTitle?.Invoke(3) is { } title && (title.StartsWith("Send 3 to ") || title == "Copy 3 Shots"));
    }

    /// <summary>
    /// A terminal the active application is sure of gets every picked path typed into its own window, each
    /// quoted as Windows Terminal quotes a drop.
    /// </summary>
    static void SendsToTerminal(System.Action<string, System.Func<bool>> check, CanvasWindow window, List<string> picked)
    {
        // The key is the system folder's cmd.exe, and the dictionary ignores case, as Windows
        // paths do.
        var terminal = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.System), "cmd.exe");
        // Both the app and whether one was picked are saved, so finally can restore the pick or
        // forget it.
        var savedApp = Prefs.SendTo;
        var savedPicked = Prefs.SendToPicked;
        try
        {
            TerminalWindows.ListForTest = new(System.StringComparer.OrdinalIgnoreCase)
                { [terminal] = new() {
                    new TerminalWindows.Window(terminal, (System.IntPtr)0x7F0001, @"C:\WINDOWS\system32\cmd.exe - claude", 0),
                    new TerminalWindows.Window(terminal, (System.IntPtr)0x7F0002, @"C:\WINDOWS\system32\cmd.exe", 1) } };
            Paste.Choice = new SendTo(SendTo.Kind.App, terminal);

            // Two paths are needed to show each one is quoted and followed by a space, and that no
            // file drop rides along.
            var files = window.SendRows(picked.Take(2).ToList());
            var data = CanvasWindow.LastFilesForTest;
            var text = data?.GetData(System.Windows.DataFormats.UnicodeText) as string;
            check($"rail3: Ctrl+Enter with two picked to a terminal types their paths, quoted as Windows Terminal quotes a drop ({text})",
                () => files.Count == 2 && text == TerminalTitle.TypedPaths(files)
                    && files.All(f => text!.Contains($"\"{f}\" "))
                    && data?.GetDataPresent(System.Windows.DataFormats.FileDrop) == false);

            // Another app still gets the PNG files.
            Paste.Choice = new SendTo(SendTo.Kind.App, @"C:\Program Files\WindowsApps\Claude_1.0.0_x64__pzs8sxrjxfjjc\app\claude.exe");
            var toClaude = window.SendRows(picked.Take(2).ToList());
            var drop = CanvasWindow.LastFilesForTest?.GetFileDropList();
            check($"rail3: and to another app (Claude) they go as the PNG files, as before ({drop?.Count ?? -1})",
                () => toClaude.Count == 2 && drop is not null && drop.Count == 2
                    && CanvasWindow.LastFilesForTest?.GetDataPresent(System.Windows.DataFormats.UnicodeText) == false);
        }
        finally
        {
            // Cleared in finally so real window listing comes back even if a check throws.
            TerminalWindows.ListForTest = null;
            if (savedPicked) Prefs.SendTo = savedApp;
            else Prefs.ForgetSendTo();
        }
    }
}

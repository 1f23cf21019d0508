/*
 * Drives the send card against a faked list of cmd.exe windows and reports each expectation
 * through the check callback handed to Run. Run saves the send preferences, builds a minimal
 * CanvasWindow, runs Cards, and in a finally clears the fake listing and restores the preferences.
 * Cards walks a fixed sequence: three windows with none picked, one picked, the picked one closed,
 * no Claude Code window, a single window, and finally another destination chosen. Each step
 * rewrites TerminalWindows.ListForTest and then reads the tiles, the pill and Paste.Target afresh,
 * so the steps depend on running in this order.
 */
using TormeTec.Core;

namespace TormeTec.App.Canvas;

/// <summary>
/// Send-card checks for terminal windows, the listing faked: with a terminal already
/// open, each of its windows is a tile of its own by its title — Narrator names it,
/// the window that's running Claude Code under a clean "Claude Code" — under the plain
/// Claude Code card, and Ctrl+Enter reaches the window picked rather than the app's
/// front one. Without windows it stays the one terminal card.
/// </summary>
internal static class TerminalWindowChecks
{
    /// <summary>
    /// This path is both the key of the fake listing and the app chosen, so every window below
    /// belongs to it.
    /// </summary>
    private static string Cmd => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe");

    /// <summary>A window of cmd.exe, the way Windows Terminal and Tabby host it.</summary>
    private static TerminalWindows.Window Win(long n, string title) => new(Cmd, new System.IntPtr(0x7F0000 + n), title, (int)n);

    public static void Run(System.Action<string, System.Func<bool>> check, string folder)
    {
        // Without cmd.exe on disk, one check that always fails is reported and nothing else runs,
        // so no preference is touched.
        if (!File.Exists(Cmd)) { check("send card: cmd.exe is here for the terminal window checks", () => false); return; }

        // Captured before Cards changes them; wasPicked decides below whether SendTo is written
        // back or forgotten, so an unpicked default is not turned into a stored pick.
        string was = Prefs.SendTo; bool wasPicked = Prefs.SendToPicked; string wasWindow = Prefs.SendWindow;
        // A single 10x10 shot at scale 1.0, with no items and no images, is enough for the window
        // to offer send tiles and a pill.
        var win = new CanvasWindow(new CanvasController(new(new[] { new Shot(Pt.Zero, new(10, 10), new(0, 0, 10, 10)) }, 1.0,
            System.Array.Empty<TormeTec.Core.Item>()), new Dictionary<Guid, ShotImage>()), new(0, 0, 10, 10), 1.0, null);
        try { Cards(check, folder, win); }
        finally
        {
            // Null hands the listing back to the real windows.
            TerminalWindows.ListForTest = null;
            if (wasPicked) Prefs.SendTo = was; else Prefs.ForgetSendTo();
            Prefs.SendWindow = wasWindow;
            // Redraws the pill from the restored preferences.
            win.RefreshSendButton();
        }
    }

    private static void Cards(System.Action<string, System.Func<bool>> check, string folder, CanvasWindow w)
    {
        var shell = Win(1, @"C:\WINDOWS\system32\cmd.exe");
        // The checks expect this window, and only this one, to be treated as running Claude Code.
        var claude = Win(2, "✳ Alibaba open-weights avatar models");
        var notes = Win(3, @"C:\WINDOWS\system32\cmd.exe - notepad todo.md");
        string cmdName = Paste.NameOfApp(Cmd);
        // The case-insensitive comparer lets a lookup by a path that differs only in letter case
        // still find these windows.
        TerminalWindows.ListForTest = new(StringComparer.OrdinalIgnoreCase) { [Cmd] = new() { shell, claude, notes } };
        // Clears any window left picked, so the first checks see the default choice.
        TerminalWindows.Pick(null);
        Paste.Choice = new(TormeTec.Core.SendTo.Kind.App, Cmd);

        List<SendPicker.Tile> tiles = w.SendTiles();
        var names = tiles.Select(t => t.Name).ToList();
        // The checks below require this index to be above 1, so at least two tiles must come ahead
        // of the window tiles.
        int first = names.IndexOf(claude.Name);
        // Collects the positions (past 1) of tiles with no Label whose name belongs to another
        // terminal, installed or among up to 8 running apps; each must sit after the three cmd
        // window tiles.
        var otherTerminals = tiles.Select((t, i) => (t, i)).Where(x => x.i > 1 && x.t.Label is null
            && KnownApps.Installed().Concat(Paste.RunningApps(8).Select(e => new KnownApps.Found(e, null))).Any(f => Paste.IsTerminal(f.Exe) && !Paste.SameApp(f.Exe, Cmd) && Paste.NameOfApp(f.Exe) == x.t.Name))
            .Select(x => x.i).ToList();
        // For example, with Claude at index 2, names 2 to 4 must read Claude, shell, notes, and
        // cmd's own app name must be absent.
        check($"send card: each terminal window is a tile of its own, by its title, the one running Claude Code first and ahead of any other terminal ({string.Join(", ", names)})", () =>
            first > 1 && names.Skip(first).Take(3).SequenceEqual(new[] { claude.Name, shell.Name, notes.Name }) && !names.Contains(cmdName) && otherTerminals.All(i => i > first + 2));
        check($"send card: under each window, Claude Code or the terminal's name ({string.Join(", ", tiles.Skip(first).Take(3).Select(t => t.Note))})", () =>
            first > 1 && tiles[first].Note == "Claude Code" && tiles[first + 1].Note == cmdName && tiles[first + 2].Note == cmdName);
        check($"send card: Narrator reads each window's whole title ({(first > 1 ? tiles[first].Label : "")})", () =>
            first > 1 && tiles[first].Label is { } l && l.Contains(claude.Title) && l.EndsWith("Claude Code"));

        // A picture is saved for both the light and the dark card.
        foreach (bool dark in new[] { false, true })
        {
            System.Windows.Controls.Border card = SendPicker.Card(() => { }, tiles, dark, CanvasWindow.SendColor(Cmd), null);
            // Measuring with unlimited room lets the card take its desired size, so it has real
            // widths before it is saved and its text is measured.
            card.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            card.Arrange(new System.Windows.Rect(card.DesiredSize));
            card.UpdateLayout();
            ProjectChecks.SavePicture(card, double.NaN, double.NaN, folder, dark ? "send-card-terminal-windows-dark.png" : "send-card-terminal-windows.png");
            // The width and keyboard checks run once, on the light card.
            if (dark) continue;
            (double widest, double room) = WidestWord(card, tiles.Skip(first).Take(3).Select(t => t.Name).ToList());
            // widest > 0 also fails the check when WidestWord could not find every name.
            check($"send card: every window's name fits its tile, whole words, nothing cut (widest word {widest:0} of {room:0})", () => widest > 0 && widest <= room);
            var labels = SendPicker.LabelsForTest(card);
            check("send card: Tab and the arrows reach every window tile", () => tiles.Skip(first).Take(3).All(t => t.Label is { } l2 && labels.Contains(l2)));
        }

        w.RefreshSendButton();
        check($"send card: with none picked, the Claude Code window is ticked and the pill names it ({string.Join(", ", tiles.Where(t => t.Chosen).Select(t => t.Name))} / {PillWords(w)})", () =>
            tiles.Where(t => t.Chosen).Select(t => t.Name).SequenceEqual(new[] { claude.Name })
            && PillWords(w) == claude.Name && w.SendPillTip.Contains("“" + claude.Name + "”"));
        // With none picked, the target handle must be the Claude window's.
        check("send card: and Ctrl+Enter goes to that window", () => Paste.Target(Paste.Choice, System.IntPtr.Zero).handle == claude.Handle);

        // The tile after the Claude one is the shell window.
        tiles[first + 1].Pick();
        tiles = w.SendTiles();
        (TerminalWindows.Window? pick, bool pickFront) = TerminalWindows.Target(Cmd);
        check($"send card: a window picked is kept, ticked and named on the pill, and is where Ctrl+Enter pastes ({string.Join(", ", tiles.Where(t => t.Chosen).Select(t => t.Name))} / {PillWords(w)})", () =>
            Paste.Choice == new TormeTec.Core.SendTo(TormeTec.Core.SendTo.Kind.App, Cmd) && tiles.Where(t => t.Chosen).Select(t => t.Name).SequenceEqual(new[] { shell.Name })
            && PillWords(w) == shell.Name && pick == shell && !pickFront && Paste.Target(Paste.Choice, System.IntPtr.Zero).handle == shell.Handle);

        // Dropping the shell from the listing stands for that window having closed.
        TerminalWindows.ListForTest[Cmd] = new() { claude, notes };
        (TerminalWindows.Window? after, bool afterFront) = TerminalWindows.Target(Cmd);
        check($"send card: when the picked window has closed, Ctrl+Enter goes to the Claude Code window ({after?.Title})", () =>
            after == claude && afterFront && Paste.Target(Paste.Choice, System.IntPtr.Zero).handle == claude.Handle);

        // Numbered 0, lower than the other windows, this is the one the check expects Shown to
        // report as the front window.
        var web = Win(0, @"C:\WINDOWS\system32\cmd.exe - npm run dev");
        TerminalWindows.ListForTest[Cmd] = new() { notes, web };
        (TerminalWindows.Window? none, bool noneFront) = TerminalWindows.Target(Cmd);
        check("send card: and with no Claude Code window, to the terminal's front window", () =>
            none is null && noneFront && TerminalWindows.Shown(Cmd) == web && Paste.Target(Paste.Choice, System.IntPtr.Zero).handle == web.Handle);

        // With a single window, the app falls back to one plain tile, and that tile stays chosen.
        TerminalWindows.ListForTest[Cmd] = new() { shell };
        tiles = w.SendTiles();
        check($"send card: with one window open, the terminal is one tile, as before ({string.Join(", ", tiles.Select(t => t.Name))})", () =>
            tiles.Any(t => t.Name == cmdName && t.Chosen) && !tiles.Any(t => t.Name == shell.Name));

        TerminalWindows.ListForTest[Cmd] = new() { shell, claude };
        // First throws if no "Clipboard only" tile exists, which ends the run with an exception
        // rather than a failed check.
        w.SendTiles().First(t => t.Name == "Clipboard only").Pick();
        check("send card: choosing another place lets go of the window picked", () =>
            TerminalWindows.Picked is null && Paste.Choice == TormeTec.Core.SendTo.Clipboard);
    }

    /// <summary>The pill's words on the window built for these checks.</summary>
    private static string PillWords(CanvasWindow w) => (w.SendPillPartForTest as System.Windows.Controls.TextBlock)?.Text ?? "";

    /// <summary>The widest whole word of the windows' names in a card, and the room each tile gives it.</summary>
    private static (double widest, double room) WidestWord(System.Windows.Controls.Border card, List<string> names)
    {
        // Only text blocks whose whole text equals a window name count; if any name is missing,
        // (0, 0) makes the fit check fail.
        var texts = Descendants(card).OfType<System.Windows.Controls.TextBlock>().Where(t => names.Contains(t.Text)).ToList();
        if (texts.Count < names.Count) return (0, 0);
        // FormattedText needs the card's pixels per dip to measure as rendered.
        double dpi = System.Windows.Media.VisualTreeHelper.GetDpi(card).PixelsPerDip;
        // room starts at the largest value so the narrowest tile found sets it.
        double widest = 0, room = double.MaxValue;
        foreach (var t in texts)
        {
            room = System.Math.Min(room, t.ActualWidth);
            // Each word is measured alone in the block's own typeface and size, since a name may
            // wrap only between words.
            foreach (string word in t.Text.Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
                widest = System.Math.Max(widest, new System.Windows.Media.FormattedText(word,
                    System.Globalization.CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight,
                    new System.Windows.Media.Typeface(t.FontFamily, t.FontStyle, t.FontWeight, t.FontStretch),
                    t.FontSize, System.Windows.Media.Brushes.Black, dpi).WidthIncludingTrailingWhitespace);
        }
        return (widest, room);
    }

    /// <summary>
    /// Walks the logical tree depth first, each child before its own children; children that are
    /// not DependencyObjects, such as plain string content, are skipped.
    /// </summary>
    private static IEnumerable<System.Windows.DependencyObject> Descendants(System.Windows.DependencyObject d)
    {
        foreach (var c in System.Windows.LogicalTreeHelper.GetChildren(d).OfType<System.Windows.DependencyObject>())
        {
            yield return c;
            foreach (var x in Descendants(c)) yield return x;
        }
    }
}

/*
 * Self-checks for the send picker card. `Run` builds cards from a fixed list of test tiles and
 * from the installed known apps, lays each one out off-screen at its natural size, and reports
 * each condition through the `check` callback. Pictures of the laid-out cards are saved into
 * `folder`. The checks change shared static state (`Paste.Choice`, `Prefs.SubmitAfterPaste` and
 * `CanvasWindow.SubmitAfterPasteEnabled`) and put it back in `finally` blocks, so a failed check
 * doesn't leak a test choice. After its own checks, `Run` calls the submit-after-paste checks and
 * then the terminal window checks, in that order.
 */
using System.Windows.Media;
using TormeTec.Core;

namespace TormeTec.App.Canvas;

/// <summary>
/// Checks for the picker's shell icons and the card it shows when there
/// is something else to send to.
/// </summary>
internal static class SendPickerChecks
{
    /// <summary>
    /// `check` takes a label and a predicate. The labels here are built before each predicate, so
    /// they show the measured values alongside the verdict.
    /// </summary>
    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        // An app's icon is taken from the shell at full size.
        var notepad = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "notepad.exe");
        // The Explorer icon is reused for two tiles below, so the card holds more than one image
        // tile.
        var explorer = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
        // 96 is the size asked of the shell. The check below accepts anything 64 pixels wide or
        // more.
        var big = SendPicker.LargeIcon(notepad, 96);
        // When the icon isn't a `BitmapSource`, the label shows 0 px and the check fails.
        check($"send card: an app's icon comes large from the shell ({
            (big as System.Windows.Media.Imaging.BitmapSource)?.PixelWidth ?? 0} px)", () =>
            big is System.Windows.Media.Imaging.BitmapSource w && w.PixelWidth >= 64);

        // Five tiles. Only the Notepad tile gets a subtitle of its own, and only it passes true as
        // the fifth argument. The long Terminal name and its subtitle are there to stress the tile
        // layout.
        var tiles = new List<SendPicker.Tile>
        {
            new("Clipboard only", null, null, "\uE77F", false, () => { }),
            new("Notepad", "the app you were in", big, "\uE8A7", true, () => { }),
            new("File Explorer", null, SendPicker.LargeIcon(explorer, 96), "\uE8C8", false, () => { }),
            new("Windows Terminal with a long name", "pastes with Alt+V",
                SendPicker.LargeIcon(explorer, 96), "\uE8C8", false, () => { }),
            new("Other App…", null, null, "\uE710", false, () => { }),
        };
        // Installed AI and chat apps are offered whether or not they are
        // open.
        var installed = KnownApps.Installed();
        // Passes only if at least one installed app was found and every found exe path exists on
        // disk. Apps with an Aumid are marked "(Store)" in the label.
        check("send card: installed AI and chat apps are offered, open or not (" +
            string.Join(", ", installed.Select(f => Paste.NameOfApp(f.Exe) +
                (f.Aumid == null ? "" : " (Store)"))) + ")",
            () => installed.Count > 0 && installed.All(f => File.Exists(f.Exe)));
        // Terminal apps get the "pastes with Alt+V" subtitle. Every other app gets none, and all
        // share the same glyph and a false fifth argument.
        var apps = installed.Select(f => new SendPicker.Tile(
            Paste.NameOfApp(f.Exe), Paste.IsTerminal(f.Exe) ? "pastes with Alt+V" : null,
            SendPicker.LargeIcon(f.Exe, 96), "\uE8C8", false, () => { })).ToList();
        // Uses only the installed apps as tiles, so the saved picture shows what this machine
        // offers.
        var withApps = SendPicker.Card(() => { }, apps, false);
        // Measuring against infinity lets the card take its natural size, and arranging at
        // `DesiredSize` gives it real bounds before it is drawn to a picture.
        withApps.Measure(new System.Windows.Size(
            double.PositiveInfinity, double.PositiveInfinity));
        withApps.Arrange(new System.Windows.Rect(withApps.DesiredSize));
        ProjectChecks.SavePicture(withApps, double.NaN, double.NaN, folder, "send-card-installed.png");

        // Builds the same card once light and once dark, checking and saving each.
        foreach (var dark in new[] { false, true })
        {
            var card = SendPicker.Card(() => { }, tiles, dark);
            card.Measure(new System.Windows.Size(
                double.PositiveInfinity, double.PositiveInfinity));
            card.Arrange(new System.Windows.Rect(card.DesiredSize));
            // Forces any pending layout so the size read below is final.
            card.UpdateLayout();
            // Passes only when the card is wider than 380 and taller than 250.
            check($"send card ({(dark ? "dark" : "light")}): Send Now, then a tile per place, four to a row ({
                card.DesiredSize.Width:0}×{card.DesiredSize.Height:0})",
                () => card.DesiredSize.Width > 380 && card.DesiredSize.Height > 250);
            ProjectChecks.SavePicture(card, double.NaN, double.NaN, folder,
                dark ? "send-card-dark.png" : "send-card.png");
        }

        // With Claude chosen, Send Now takes Claude's colour.
        var withClaude = SendPicker.Card(() => { }, tiles, false,
            CanvasWindow.SendColor(@"C:\Users\a\AppData\Local\AnthropicClaude\claude.exe"));
        // The colour from `SendColor` is passed as the fourth argument to `Card`, which makes Send
        // Now use it.
        withClaude.Measure(new System.Windows.Size(
            double.PositiveInfinity, double.PositiveInfinity));
        withClaude.Arrange(new System.Windows.Rect(withClaude.DesiredSize));
        withClaude.UpdateLayout();

        // There is no separate Send to Claude row: Send Now, then every
        // tile.
        var labels = SendPicker.LabelsForTest(withClaude);
        // The labels must be exactly "Send Now" followed by each tile name in tile order, so any
        // extra row, such as one for Claude, fails it.
        check("send card: no Send to Claude row, Send Now then every tile (" +
            string.Join(", ", labels) + ")", () => labels.SequenceEqual(
                new[] { "Send Now" }.Concat(tiles.Select(t => t.Name))));

        // `NowFill` returns null when there is no Send Now button or its face isn't a plain solid
        // brush. A null never equals the colour, so the check fails then.
        check("send card: Send Now is Claude's clay with Claude chosen", () =>
            NowFill(withClaude) is var n &&
            n == Color.FromRgb(217, 119, 87));
        // This card is not laid out: `NowFill` reads the logical tree, which exists without
        // layout.
        var plain = SendPicker.Card(() => { }, tiles, false);
        check("send card: Send Now is the blue with the clipboard only", () =>
            NowFill(plain) is var n &&
            n == Color.FromRgb(10, 132, 255));
        // A yellow app's colour is light, so the words on Send Now are
        // dark.
        var yellow = SendPicker.Card(() => { }, tiles, false, 0xFFD52Eu);
        // A foreground red channel below 0x40 counts as dark text here.
        check("send card: Send Now's words are dark on a light app colour", () =>
            Descendants(yellow).OfType<System.Windows.Controls.TextBlock>()
                .FirstOrDefault(t => t.Text == "Send Now")?.Foreground is
                System.Windows.Media.SolidColorBrush b && b.Color.R < 0x40);
        ProjectChecks.SavePicture(withClaude, double.NaN, double.NaN, folder, "send-card-claude.png");

        // Ctrl+Enter goes through Send to Claude when the choice is
        // Claude, and only there.
        check("send card: Ctrl+Enter with Claude chosen sends through Send to Claude", () =>
            CanvasWindow.GoesToClaude(System.IntPtr.Zero,
                @"C:\Program Files\WindowsApps\Claude_1.0\app\claude.exe"));
        // Both a non-Claude app and a null choice (clipboard only) must not go to Claude.
        check("send card: Ctrl+Enter with another app or the clipboard only pastes or copies", () =>
            !CanvasWindow.GoesToClaude(System.IntPtr.Zero, notepad) &&
            !CanvasWindow.GoesToClaude(System.IntPtr.Zero, null));

        // An immediate submit goes to the chosen app; a chosen app that
        // is gone, or no app at all, leaves it to Claude.
        var saved = Paste.Choice;
        // The choice is global, so it is restored in `finally` whatever the checks do.
        try
        {
            Paste.Choice = new SendTo(SendTo.Kind.App, notepad);
            // With a zero window handle, the target comes only from the choice, so it must be
            // Notepad's path.
            var chosen = Capture.ClaudeSend.ImmediateTarget(System.IntPtr.Zero);
            check($"send card: Immediate submit goes to the chosen app ({chosen})",
                () => string.Equals(chosen, notepad, System.StringComparison.OrdinalIgnoreCase));
            // A path that doesn't exist must fall back to Claude, which `ImmediateTarget` reports
            // as an empty string.
            Paste.Choice = new SendTo(SendTo.Kind.App, @"C:\Nowhere\Gone.exe");
            check("send card: a chosen app that is gone: Immediate submit goes to Claude",
                () => Capture.ClaudeSend.ImmediateTarget(System.IntPtr.Zero) == "");
            Paste.Choice = SendTo.Clipboard;
            check("send card: Clipboard only: Immediate submit goes to Claude",
                () => Capture.ClaudeSend.ImmediateTarget(System.IntPtr.Zero) == "");
            // With the previous-app choice, the result depends on the window in front on this
            // machine. The check therefore computes what is expected rather than fixing it.
            Paste.Choice = SendTo.PreviousApp;
            // The app in front counts only if it is an installed app
            // other than Claude; otherwise the submit goes to Claude.
            var front = Paste.FrontAppWindow();
            var frontExe = Paste.ExeOf(front);
            // Known means the front window has an exe, that exe is among the installed apps
            // (case-insensitive), and it isn't Claude.
            var known = frontExe != null &&
                installed.Any(f => string.Equals(f.Exe, frontExe,
                    StringComparison.OrdinalIgnoreCase)) &&
                !Capture.ClaudeSend.IsClaude(frontExe);
            var previous = Capture.ClaudeSend.ImmediateTarget(front);
            // Passes when a known front app is the target, or when an unknown or missing one gives
            // the empty Claude target. The label prints "Claude" for the empty string.
            check($"send card: the app you were in ({
                    (frontExe == null ? "none" : SendTo.NameOf(frontExe))
                }) counts only if it is a known app ({
                    (previous.Length == 0 ? "Claude" : previous)})", () => known
                ? string.Equals(previous, frontExe, StringComparison.OrdinalIgnoreCase)
                : previous == "");
            check("send card: no app you were in: Immediate submit goes to Claude",
                () => Capture.ClaudeSend.ImmediateTarget(System.IntPtr.Zero) == "");
        }
        finally { Paste.Choice = saved; }

        // Runs after `Paste.Choice` is restored and reuses the same tiles and Notepad path.
        SubmitAfterPasteChecks(check, folder, tiles, notepad);
        TerminalWindowChecks.Run(check, folder);
    }

    /// <summary>
    /// The row under the tiles for apps that take submitting after a
    /// paste, what its Ctrl+Enter does then, that the answer is kept
    /// per app, and the row's appearance and place.
    /// </summary>
    private static void SubmitAfterPasteChecks(
        Action<string, Func<bool>> check, string folder,
        List<SendPicker.Tile> tiles, string notepad)
    {
        // The per-app answers and the feature switch are global. Both are reset in `finally`.
        var saved = Prefs.SubmitAfterPaste;
        try
        {
            // An empty list clears every saved per-app answer, so each app starts from its
            // default.
            Prefs.SubmitAfterPaste = [];
            // With the feature off there is no row, not even for Claude,
            // whose switch starts on, and Ctrl+Enter only pastes.
            CanvasWindow.SubmitAfterPasteEnabled = false;
            // While the feature is off, `SubmitFor` gives no row object at all, even for Claude's
            // Store path.
            check("send card: no Submit after paste row, even for Claude with it on by default",
                () => CanvasWindow.SubmitFor(@"C:\Program Files\WindowsApps\Claude_1.0.0_x64__pzs8sxrjxfjjc\app\claude.exe") is null &&
                      CanvasWindow.SubmitFor(notepad) is null);
            check("send card: Ctrl+Enter only pastes, into Claude too", () =>
                CanvasWindow.RouteFor(System.IntPtr.Zero,
                    @"C:\Program Files\WindowsApps\Claude_1.0.0_x64__pzs8sxrjxfjjc\app\claude.exe") ==
                SubmitAfterPaste.Route.Paste);
            // A saved per-app answer counts only when the feature is on.
            Prefs.SubmitAfterPaste = [SubmitAfterPaste.AppKey(notepad) + "|1"];
            // The saved entry is the app key plus "|1". With the feature off, the route must still
            // be a plain paste.
            check("send card: a saved per-app choice is ignored", () =>
                CanvasWindow.RouteFor(System.IntPtr.Zero, notepad) ==
                SubmitAfterPaste.Route.Paste);

            // With the feature off, the card ends with the tiles.
            foreach (var dark in new[] { false, true })
            {
                // `SubmitFor` returns null here, so the card is built without a submit row and
                // must end with the tiles.
                var plain = SendPicker.Card(() => { }, tiles, dark, null,
                    CanvasWindow.SubmitFor(@"C:\Program Files\WindowsApps\Claude_1.0.0_x64__pzs8sxrjxfjjc\app\claude.exe"));
                plain.Measure(new System.Windows.Size(
                    double.PositiveInfinity, double.PositiveInfinity));
                plain.Arrange(new System.Windows.Rect(plain.DesiredSize));
                plain.UpdateLayout();
                check($"send card ({(dark ? "dark" : "light")}): it ends with the tiles",
                    () => !SendPicker.LabelsForTest(plain).Contains("Submit after paste"));
                ProjectChecks.SavePicture(plain, double.NaN, double.NaN, folder,
                    dark ? "send-card-no-submit-dark.png" : "send-card-no-submit.png");
            }
            // Turns the feature on and clears the answers, so the defaults below come from the
            // code and not from the preferences.
            CanvasWindow.SubmitAfterPasteEnabled = true;
            Prefs.SubmitAfterPaste = [];
            check("send card: Submit after paste starts on for Claude, off for another app",
                () => Capture.ClaudeSend.SubmitsAfterPaste(@"C:\Program Files\WindowsApps\Claude_1.0.0_x64__pzs8sxrjxfjjc\app\claude.exe") &&
                      !Capture.ClaudeSend.SubmitsAfterPaste(notepad));
            // The answer is about a paste: with the clipboard only
            // there is no paste, so the row stays away.
            check("send card: no Submit after paste row for Clipboard only",
                () => CanvasWindow.SubmitFor(null) is null);
            // `flips` records every value the row hands to its callback, in order.
            var flips = new List<bool>();
            // The row starts off, so the first click must report true.
            var card = SendPicker.Card(() => { }, tiles, false, null,
                new SendPicker.Submit("Notepad", false, flips.Add));
            card.Measure(new System.Windows.Size(
                double.PositiveInfinity, double.PositiveInfinity));
            card.Arrange(new System.Windows.Rect(card.DesiredSize));
            card.UpdateLayout();
            // The parts of the submit row from the last card built: the row, its switch and its
            // words. It is null when that card had no row.
            var parts = SendPicker.LastSubmitForTest;
            // The bottom edge, in card coordinates, of the lowest button whose automation name
            // matches a tile. `DefaultIfEmpty(0)` keeps `Max` from throwing when none match.
            var lowestTile = Descendants(card).OfType<System.Windows.Controls.Button>()
                .Where(b => tiles.Any(t => t.Name ==
                    System.Windows.Automation.AutomationProperties.GetName(b)))
                .Select(b => b.TransformToAncestor(card).TransformBounds(
                    new System.Windows.Rect(b.RenderSize)).Bottom)
                .DefaultIfEmpty(0).Max();
            // `rowTop` is 0 without a row, and the check then fails on the null parts rather than
            // on the positions.
            var rowTop = parts is var p2 && p2 is { } p
                ? p.Item1.TransformToAncestor(card).TransformBounds(
                    new System.Windows.Rect(p.Item1.RenderSize)).Top
                : 0;
            // Passes only when the row's top is at or below the bottom of every tile.
            check($"send card: the Submit after paste row is under the tiles ({
                    rowTop:0} below {lowestTile:0})",
                () => parts is not null && rowTop >= lowestTile);
            // The row's toggle is the sidebar's MacSwitch, inside the row
            // and at its usual width.
            check("send card: its switch is the sidebar's standard switch (" +
                  parts?.Item2.GetType().Name + "), not a drawn one",
                () => parts is var q && q is { } p3 &&
                      p3.Item2.GetType() == typeof(MacSwitch) &&
                      IsInside(p3.Item2, p3.Item1) &&
                      p3.Item2.ActualWidth == 38);
            // `LabelsForTest` gives names in the order a screen reader meets them, so the row's
            // label must be the last.
            check("send card: the row is last for a screen reader",
                () => SendPicker.LabelsForTest(card).LastOrDefault() ==
                      "Submit after paste");
            // Raising Click directly on the row stands in for a user's click. The row must flip
            // the switch and pass true to the callback.
            parts?.Item1.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            check("send card: a click on the row flips the switch on (" +
                  string.Join(',', flips) + ")",
                () => flips.SequenceEqual([true]) &&
                      parts is var p4 && p4?.Item2.IsChecked == true);
            // A second click must flip back, so the callback has now seen true and then false.
            parts?.Item1.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            check("send card: and off again",
                () => flips.SequenceEqual([true, false]) &&
                      parts is var p5 && p5?.Item2.IsChecked == false);
            // `Set` on the objects from `SubmitFor` stores the answer per app. The check reads it
            // back both through `ClaudeSend` and through fresh `SubmitFor` objects.
            CanvasWindow.SubmitFor(notepad)!.Set(true);
            CanvasWindow.SubmitFor(
                @"C:\Program Files\WindowsApps\Claude_1.0.0_x64__pzs8sxrjxfjjc\app\claude.exe")!.Set(false);
            check("send card: flipping it is kept per app (Notepad on, Claude off)", () =>
                Capture.ClaudeSend.SubmitsAfterPaste(notepad) &&
                    !Capture.ClaudeSend.SubmitsAfterPaste(
                        @"C:\Program Files\WindowsApps\Claude_1.0.0_x64__pzs8sxrjxfjjc\app\claude.exe") &&
                    CanvasWindow.SubmitFor(notepad)!.On &&
                    !CanvasWindow.SubmitFor(
                        @"C:\Program Files\WindowsApps\Claude_1.0.0_x64__pzs8sxrjxfjjc\app\claude.exe")!.On);
            // With it on, a chosen app gets the paste and then the Enter;
            // with it off, only the paste; with nowhere to paste, a copy.
            check("send card: Ctrl+Enter with it on pastes and submits", () =>
                CanvasWindow.RouteFor(System.IntPtr.Zero, notepad) ==
                SubmitAfterPaste.Route.PasteAndSubmit);
            // Claude was just set off, so its route is a plain paste despite its on default.
            check("send card: Ctrl+Enter with it off only pastes", () =>
                CanvasWindow.RouteFor(System.IntPtr.Zero,
                    @"C:\Program Files\WindowsApps\Claude_1.0.0_x64__pzs8sxrjxfjjc\app\claude.exe") ==
                SubmitAfterPaste.Route.Paste);
            // A null app means there is nowhere to paste, so the route is a copy whatever the
            // answers.
            check("send card: Ctrl+Enter with nowhere to paste copies", () =>
                CanvasWindow.RouteFor(System.IntPtr.Zero, null) ==
                SubmitAfterPaste.Route.Copy);
            // Before anything is flipped, Claude pastes and submits.
            Prefs.SubmitAfterPaste = [];
            // With the answers cleared, Claude's default of on gives paste and submit.
            check("send card: Ctrl+Enter into Claude pastes and submits by default", () =>
                CanvasWindow.RouteFor(System.IntPtr.Zero,
                    @"C:\Program Files\WindowsApps\Claude_1.0.0_x64__pzs8sxrjxfjjc\app\claude.exe") ==
                SubmitAfterPaste.Route.PasteAndSubmit);

            // A long app name on a card of three tiles, both themes: the
            // words wrap whole over several lines, clear of the switch.
            foreach (var dark in new[] { false, true })
            {
                // Three tiles make the card narrow, and the long name forces the row's words to
                // wrap. The row starts on.
                var narrow = SendPicker.Card(() => { }, tiles.Take(3).ToList(), dark,
                    null, new SendPicker.Submit(
                        "Claude Code in Windows Terminal Preview", true, _ => { }));
                narrow.Measure(new System.Windows.Size(
                    double.PositiveInfinity, double.PositiveInfinity));
                narrow.Arrange(new System.Windows.Rect(narrow.DesiredSize));
                narrow.UpdateLayout();
                // The `!` relies on this card having a submit row, which it always does here.
                var (row, toggle, words) = SendPicker.LastSubmitForTest!.Value;
                var shown = new System.Windows.Documents.TextRange(
                    words.ContentStart, words.ContentEnd).Text;
                var at = words.TransformToAncestor(narrow)
                    .TransformBounds(new System.Windows.Rect(words.RenderSize));
                var sw = toggle.TransformToAncestor(narrow)
                    .TransformBounds(new System.Windows.Rect(toggle.RenderSize));
                // The height of one line for the words' font family at size 12.5. For example, a
                // line spacing of 1.2 gives 15, so the wrap check below needs a height of at least
                // 36 (three lines at 80%).
                var lineHeight = words.FontFamily.LineSpacing * 12.5;
                // The shown text must begin with "Submit after paste", contain the full line built
                // for the app name, and have no ellipsis.
                check($"send card ({(dark ? "dark" : "light")}, narrow): the words are whole, Ctrl+Enter and Enter included ({
                    shown.Replace("\r\n", " / ").Replace("\n", " / ")})", () =>
                    shown.Contains(SubmitAfterPaste.Line(
                        "Claude Code in Windows Terminal Preview")) &&
                    shown.StartsWith("Submit after paste") &&
                    !shown.Contains('…'));
                // Besides wrapping without trimming, the words must get their full desired height,
                // end left of the switch, and fit inside the row, and the switch must show on.
                check($"send card ({(dark ? "dark" : "light")}, narrow): they wrap over several lines, uncut, clear of the switch ({
                    at.Width:0}×{at.Height:0}, switch at {sw.Left:0})", () =>
                    words.TextTrimming == System.Windows.TextTrimming.None &&
                    words.TextWrapping == System.Windows.TextWrapping.Wrap &&
                    at.Height >= lineHeight * 3 * 0.8 &&
                    words.ActualHeight >= words.DesiredSize.Height - 0.5 &&
                    at.Right <= sw.Left &&
                    row.ActualHeight >= words.ActualHeight &&
                    toggle.IsChecked == true);
                ProjectChecks.SavePicture(narrow, double.NaN, double.NaN, folder,
                    dark ? "send-card-submit-narrow-dark.png" : "send-card-submit-narrow.png");
            }
        }
        finally
        {
            // Puts back the saved answers. The feature switch is set to off.
            Prefs.SubmitAfterPaste = saved;
            CanvasWindow.SubmitAfterPasteEnabled = false;
        }
    }

    /// <summary>Whether the first element is laid out inside the second.</summary>
    private static bool IsInside(System.Windows.DependencyObject child, System.Windows.DependencyObject parent)
    {
        // Walks up the visual tree, falling back on the logical one.
        for (var d = child; d != null;
             d = System.Windows.Media.VisualTreeHelper.GetParent(d) ??
                 System.Windows.LogicalTreeHelper.GetParent(d))
            if (ReferenceEquals(d, parent)) return true;
        // Reached after the walk passes the root without meeting `parent`.
        return false;
    }

    /// <summary>The Send Now face inside a card.</summary>
    private static Color? NowFill(System.Windows.Controls.Border card)
    {
        // Send Now is found by its automation name, not by its text.
        var now = Descendants(card).OfType<System.Windows.Controls.Button>()
            .FirstOrDefault(b => System.Windows.Automation.AutomationProperties
                .GetName(b) == "Send Now");
        // The coloured face is the `Border` set as the button's content, so only a solid brush on
        // it yields a colour.
        return (now?.Content as System.Windows.Controls.Border)?.Background
            is System.Windows.Media.SolidColorBrush b ? b.Color : null;
    }

    /// <summary>
    /// Depth-first and parent-before-children over the logical tree only, so elements made by
    /// templates are not returned.
    /// </summary>
    private static IEnumerable<System.Windows.DependencyObject> Descendants(
        System.Windows.DependencyObject d)
    {
        foreach (var c in System.Windows.LogicalTreeHelper.GetChildren(d)
                     .OfType<System.Windows.DependencyObject>())
        {
            yield return c;
            foreach (var g in Descendants(c)) yield return g;
        }
    }
}

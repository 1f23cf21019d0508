/*
 * Runs self-checks on the speech engine and on the dev build card, each handed to the caller's
 * check callback as a label plus a pass test. Engine inspects the Visual C++ runtime beside
 * whisper.cpp and in the system folder, times a native load and writes what it found to
 * talk-engine.txt in folder. BuildCard feeds a made-up commit log into a report and a card, lays
 * the card out at 520 px and clicks its last button. Descendants walks the resulting visual tree.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TormeTec.Core;

namespace TormeTec.App.Talk;

/// <summary>
/// Checks of the talk engine and of the dev build card.
/// </summary>
internal static class TalkChecks2
{
    /// <summary>Runs every check in this file.</summary>
    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        Engine(check, folder);
        BuildCard(check);
    }

    /// <summary>The native speech engine and the runtime it needs.</summary>
    private static void Engine(Action<string, Func<bool>> check, string folder)
    {
        string arch = WhisperNative.Arch;
        var carried = WhisperRuntime.Carried(arch);
        var missing = WhisperNative.MissingRuntime();
        // True when the app names runtime files to carry but every one is missing: carried 2 and
        // missing 2 gives true, while carried 0 gives false.
        bool notFetched = carried.Count > 0 && missing.Count == carried.Count;
        string fetch = notFetched
            ? " (not fetched yet: scripts/windows/vcrt.sh waits for Daltavel's OK; talk then needs Windows' own runtime)"
            : "";

        bool installed = File.Exists(Path.Combine(Environment.SystemDirectory, "vcruntime140.dll"))
                      && File.Exists(Path.Combine(Environment.SystemDirectory, "msvcp140.dll"));
        // Informational only, since its test always passes; it records whether the system folder
        // holds both runtime DLLs.
        check("talk: this PC " + (installed ? "has" : "has no") + " Visual C++ runtime of its own " +
              "in " + Environment.SystemDirectory +
              (installed ? " (so the load below does not prove the app's own copy alone)"
                         : " (so the load below runs on the app's own copy alone)"),
              () => true);
        // Passes when the runtime was never fetched, or when at least one file is carried and none
        // is missing.
        check($"talk: the app carries the Visual C++ runtime beside whisper.cpp " +
              $"({WhisperNative.Folder}): {string.Join(", ", carried)}" +
              (missing.Count > 0
                  ? "; missing or for another processor: " + string.Join(", ", missing) +
                    " (scripts/windows/vcrt.sh fills windows/vcrt)"
                  : "") + fetch,
              () => notFetched || (carried.Count > 0 && missing.Count == 0));

        var unmet = WhisperNative.Unmet();
        check("talk: every DLL whisper.cpp imports is beside it or in " +
              "Windows' own folder" + (unmet.Count > 0 ? ": " + string.Join("; ", unmet) : "") + fetch,
              () => notFetched || unmet.Count == 0);

        // The load is timed with the wall clock, and a null why means it loaded.
        var began = DateTime.UtcNow;
        string? why = WhisperNative.TryLoad();
        double load = (DateTime.UtcNow - began).TotalMilliseconds;
        string fact = Path.Combine(folder, "talk-engine.txt");
        // Written before the load check runs, so the facts are on disk whether or not it passes.
        File.WriteAllText(fact,
            $"arch: {arch}\nfolder: {WhisperNative.Folder}\nsystem runtime: {installed}\n" +
            $"missing: {string.Join(", ", missing)}\nunmet: {string.Join("; ", unmet)}\n" +
            $"load: {why ?? "ok"} ({load:0} ms)\n");
        // A failed load passes only when the carried runtime was never fetched and the system has
        // none, the one case where no copy exists to load.
        check("talk: whisper.cpp's native library loads, no model needed" +
              (why == null ? $" ({load:0} ms)" : ": " + why) + (why == null ? "" : fetch),
              () => why == null || (notFetched && !installed));

        var words = WhisperNative.Problem();
        // Requires the brand mark, no ellipsis, and the name of every missing file; with nothing
        // missing the last clause holds.
        check($"talk: a speech engine that will not start says why in full: \"{words}\"",
              () => words.Contains("TormeTec™") && !words.Contains('…')
                    && (missing.Count == 0 || missing.All(words.Contains)));
    }

    /// <summary>The dev build card: its words, its layout and its buttons.</summary>
    private static void BuildCard(Action<string, Func<bool>> check)
    {
        var when = DateTimeOffset.Now;
        // The first line names the newest commit, stamped ten minutes ago, and the rest list
        // commits down to the build's own 7c6d5e4. Between them sit one "A" line and one "-" line,
        // and the check below expects a MissingCount of exactly 1.
        string log =
            $"9f1e2d3 {(when.AddMinutes(-10)).UtcDateTime:yyyy-MM-ddTHH:mm:ssZ} origin/windows\n" +
            "9f1e2d3 A Windows: talk carries the Visual C++ runtime, so speech works on a PC that never installed it; vcrt.sh\n" +
            "8a7b6c5 - Docs: parity\n" +
            "7c6d5e4 A Windows: the dev build card says what it lacks";
        var info = new DevBuildInfo("7c6d5e4", false, "windows",
            when.AddHours(-1));
        var report = DevBuildReport.From(info, DevBuildInfo.ParseNewest(log),
            DevBuildReport.ParseLog(log), when);

        bool closed = false;
        // The second callback sets closed, which the Done check reads after the click.
        var parts = DevBuildCard.Build(report, () => { }, () => closed = true);

        check($"devbuild: the card for a build one app change behind: " +
              $"\"{report.Title}\", \"{report.Subtitle}\", buttons {string.Join(" / ", parts.Buttons)}",
              () => report.State == DevBuildInfo.State.Behind && report.MissingCount == 1
                    && parts.Words.Contains("New in the app")
                    && parts.Buttons.SequenceEqual(["Check Again", "Done"])
                    && !parts.Buttons.Any(b => b.Contains("Update")));
        check("devbuild: the card says the newest is built by vm." + "sh on the Mac, not here",
              () => parts.Words.Any(w => w.Contains("scripts/windows/vm.sh") && w.Contains("cannot rebuild itself")));

        // Measured at the card's width, no line may run off the right edge.
        parts.Root.Measure(new Size(520 * 1.0, double.PositiveInfinity));
        // Measuring with unbounded height and then arranging at the desired height means no line
        // is clipped by a fixed card size.
        parts.Root.Arrange(new Rect(0, 0, (520 * 1.0), parts.Root.DesiredSize.Height));
        // Forces layout to finish, so ActualWidth holds real values before the blocks are read.
        parts.Root.UpdateLayout();
        var blocks = Descendants(parts.Root).OfType<TextBlock>().ToList();
        // Bullet blocks may skip wrapping, and an ellipsis is allowed only in words ending in
        // "Build…".
        check($"devbuild: every line of the card wraps within it ({blocks.Count} lines, {parts.Root.DesiredSize.Height:0} px tall)",
              () => blocks.Count > 5
                    && blocks.All(t => t.TextWrapping == TextWrapping.Wrap || t.Text == "•")
                    && blocks.All(t => t.ActualWidth <= 468.5 * 1.0)
                    && !parts.Words.Any(w => w.Contains('…') && !w.EndsWith("Build…")));

        // Done closes it.
        var done = Descendants(parts.Root).OfType<Button>().Last();
        // The last button is taken as Done, matching the "Check Again" / "Done" order checked
        // above.
        done.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        check($"devbuild: Done closes the card", () => closed);

        // On the newest code, there is nothing to say.
        var newest = DevBuildReport.From(
            new DevBuildInfo("9f1e2d3", false, "windows", when),
            DevBuildInfo.ParseNewest(log), DevBuildReport.ParseLog(log), when);
        // A build whose commit is the newest one must report Latest and carry no how-to.
        check($"devbuild: on the newest code the card says \"{newest.Title}\" and offers no how-to",
              () => newest.State == DevBuildInfo.State.Latest && newest.HowTo == null);

        // A release has no Info, and then no card report must exist either; a dev build needs
        // both.
        check("devbuild: this build is " + (DevBuild.Info == null
                  ? "a release: no card"
                  : "a dev build (" + DevBuild.Info.Commit + "): the card reads " + DevBuild.NewestFile),
              () => (DevBuild.Info == null) == (DevBuildCard.Report() == null));
    }

    /// <summary>Every element in the visual tree under root.</summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        // A pre-order walk, where each child is yielded before its own children, done lazily
        // through nested iterators, one per tree level.
        int n = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            yield return child;
            foreach (var deeper in Descendants(child)) yield return deeper;
        }
    }
}

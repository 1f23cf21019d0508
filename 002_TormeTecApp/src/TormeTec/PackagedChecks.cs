/*
 * Tests the packaging rules twice: against fixed names and paths, and against this run's own
 * package state. Each result goes to the caller's check callback as a label and a predicate. The
 * pure rules are fed made-up package names and paths, so no real package or file is needed. The
 * live Packaged values and the Settings Updates page must then match the plan chosen for this run.
 */
using System.Windows;
using System.Windows.Controls;
using TormeTec.Core;

namespace TormeTec.App;

/// <summary>
/// The Store build and the Setup build, each on its own plan: what each writes and who updates it, the
/// package's family read out of its full name, where a packaged app's files really are, the microphone's
/// consent key, and the Settings pages that follow the plan of this run.
/// </summary>
internal static class PackagedChecks
{
    /// <summary>
    /// folder only roots the made-up LocalAppData paths; nothing is read from or written to it.
    /// </summary>
    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        var setup = PackagedRules.For(false);
        var store = PackagedRules.For(true);
        check("packaged: the Setup build updates itself and writes its own entries; the Store build leaves all that to Windows", () =>
            setup.SelfUpdates && setup.WritesLinkScheme && setup.WritesShellEntry && setup.WritesPrintScreenKey
            && setup.LoginBy == PackagedRules.Login.RunKey
            && !store.SelfUpdates && !store.WritesLinkScheme && !store.WritesShellEntry && !store.WritesPrintScreenKey
            && store.LoginBy == PackagedRules.Login.StartupTask);

        // The consent key is pinned only for the Setup build, since a packaged run's key comes
        // from its real family.
        check($"packaged: this run ({(Packaged.IsPackaged ? "Store" : "Setup")}) follows its plan, and so do the updates", () =>
            Packaged.Plan == PackagedRules.For(Packaged.IsPackaged) && Updates.SelfUpdates == Packaged.Plan.SelfUpdates
            && (Packaged.IsPackaged || Packaged.ConsentKey == PackagedRules.UnpackagedConsent));

        // A full name drops its middle parts to give the family, while an already short family
        // name yields null, yet it still serves as a consent key.
        check("packaged: the family is the name's first and last parts, and nothing from a name of another shape", () =>
            PackagedRules.FamilyName("GalvaNo.TormeTec_1.4.22.0_x64__8wekyb3d8bbwe") == "GalvaNo.TormeTec_8wekyb3d8bbwe"
            && PackagedRules.FamilyName("GalvaNo.TormeTec_8wekyb3d8bbwe") is null && PackagedRules.FamilyName(null) is null
            && PackagedRules.ConsentKey("GalvaNo.TormeTec_8wekyb3d8bbwe") == "GalvaNo.TormeTec_8wekyb3d8bbwe");

        var local = Path.Combine(folder, "LocalAppData");
        var family = "GalvaNo.TormeTec_8wekyb3d8bbwe";
        var log = Path.Combine(local, "TormeTec", "tormetec.log");
        var moved = PackagedRules.RedirectedPath(log, local, family);
        // The expected redirect for the log is Packages, then the family, then LocalCache\Local,
        // then the original tail under LocalAppData.
        var inside = Path.Combine(local, "Packages", family, "LocalCache", "Local", "TormeTec", "tormetec.log");
        // A path already inside the package has no redirect. Outward keeps the path unless the
        // inside copy exists, and keeps it whenever the family is null.
        check("packaged: a packaged app's LocalAppData file is found in its package, and only there when it is there", () =>
            moved == inside && PackagedRules.RedirectedPath(inside, local, family) is null
            && PackagedRules.Outward(log, family, local, _ => false) == log
            && PackagedRules.Outward(log, family, local, p => p == inside) == inside
            && PackagedRules.Outward(log, null, local, _ => true) == log);

        // A sign-in start gains --background exactly once. A normal start keeps its arguments
        // unchanged.
        check("packaged: a start at sign-in stays in the tray, once", () =>
            PackagedRules.LaunchArgs([], true).SequenceEqual(["--background"])
            && PackagedRules.LaunchArgs(["--background"], true).SequenceEqual(["--background"])
            && PackagedRules.LaunchArgs(["--x"], false).SequenceEqual(["--x"]));

        var updates = SettingsWindow.UpdatesPageForCheck();
        var switches = Below(updates).OfType<SettingsWindow.SwitchRow>().Select(s => s.Words.Text).ToList();
        var notes = Below(updates).OfType<TextBlock>().Select(t => t.Text).ToList();
        // The Setup build must offer the beta switch. The Store build must show no switches at all
        // and the Store updates note.
        check($"packaged: Settings' Updates page follows the plan ({string.Join(", ", switches)})", () =>
            Packaged.Plan.SelfUpdates
                ? switches.Contains("Get early beta releases")
                : switches.Count == 0 && notes.Contains(PackagedRules.StoreUpdatesNote));
    }

    /// <summary>Everything in a page as built, shown or not.</summary>
    static IEnumerable<DependencyObject> Below(DependencyObject root)
    {
        // Depth-first and parent before its descendants, with no visibility test, so hidden rows
        // count too.
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            yield return child;
            foreach (var below in Below(child)) yield return below;
        }
    }
}

/*
 * Runs a batch of self-checks against a throwaway History folder, reporting each result through
 * the caller's check callback as a name plus a predicate. Run saves the process-wide Recents,
 * ShelfStore and Sharing settings and points History at a subfolder. It then runs the
 * private-project, shared-project, warm-up and tray/shortcut groups in that order, and restores
 * everything in finally. Keep and Window create real History entries and a minimal canvas window.
 * Until and Pump spin the WPF dispatcher so async sync work and timers progress on the calling
 * thread. All groups share the same static stores, so each relies on the state the earlier ones
 * leave behind.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using TormeTec.Core;
using TormeTec.App.Canvas;
using TormeTec.App.Capture;
using TormeTec.App.History;
using TormeTec.App.Native;
using TormeTec.App.Projects;
using TormeTec.App.Projects.Shared;
using TormeTec.App.Sync;
using SkiaSharp;
using SkiaSharp.Views.WPF;

namespace TormeTec.App.Canvas;

// Inside canvas windows: the menu over selected thumbnails and the shelf's two
// Delete behaviours, checked against their own History so the real one never sees them.
internal static class RailChecks4
{
    /// <summary>
    /// Entry point: check receives a label and a predicate, and folder is the scratch root under
    /// which the rail4 History and the second account's folder are made.
    /// </summary>
    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        // These overrides are process-wide statics, so they are captured here and put back in
        // finally even when a group throws.
        var historyCard = Recents.FolderOverride; var profileCard = Recents.ProfileOverride;
        var makeCard = Sharing.MakeTransport;
        var tokenCard = Sharing.Token;
        // Redirects History into the scratch folder so every Keep and Save below writes there and
        // not into the real History.
        Recents.FolderOverride = Path.Combine(folder, "rail4");
        Recents.ProfileOverride = null;
        // Wipes a leftover folder from an earlier run, so counts and Archive membership start from
        // nothing.
        if (Directory.Exists(Recents.Root)) Directory.Delete(Recents.Root, true);
        ShelfStore.Showing = ShelfStore.View.Shots; ShelfStore.Current = null;
        // Snapshot of the shelf (projects, filing, archive) that Restore reapplies in finally.
        var before = ShelfStore.Take();
        try
        {
            // Groups run in sequence; an exception in one skips the rest, because all four share
            // one try.
            Private(check); Shared(check, folder); WarmUps(check); Tray(check);
        }
        catch (Exception e) when (e is IOException or InvalidOperationException
            or NullReferenceException or ProjectsFailure or KeyNotFoundException or ArgumentException)
        {
            // Only these exception types are turned into a single failed check carrying the type
            // and message; any other type propagates, though finally still restores state.
            check($"rail4: the checks ran to the end ({e.GetType().Name}: {e.Message})", () => false);
        }
        finally
        {
            // Restoring the shelf first, then the History folder, leaves the app showing All shots
            // with nothing selected.
            ShelfStore.Restore(before); ShelfStore.Showing = ShelfStore.View.Shots; ShelfStore.Current = null;
            var (h, p) = (historyCard, profileCard);
            Recents.FolderOverride = h; Recents.ProfileOverride = p;
            GoogleSignIn.ClientOverride = null; Sharing.MakeTransport = makeCard;
            Sharing.Token = tokenCard; Sharing.ForTest(false); Sharing.Restart();
        }
    }

    // A real entry that lands in the shelf on its own.
    static string Keep(int n)
    {
        // A 200×140 premultiplied BGRA image whose colour depends on n, e.g. n = 3 gives red 159
        // (3·53) and blue 87 (3·29); n = 10 gives red 18 (530 mod 256) and blue 34.
        var png = new SKBitmap(new SKImageInfo(200, 140, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var cv = new SKCanvas(png))
            cv.Clear(new SKColor((byte)(n * 53 % 256), 120, (byte)(n * 29 % 256)));
        // One shot covering the whole image, so the saved canvas is a single-shot entry.
        var shot = new Shot(Guid.NewGuid(), Pt.Zero, new Sz(200, 140), new Rct(0, 0, 200, 140));
        // One arrow item gives the entry markup of its own, beyond the bare shot.
        var markup = new Markup([shot], 1, [Item.Arrow(new Pt(20, 20), new Pt(120, 90), 0, 2)]);
        // NewId is fed a fixed base time plus n seconds, so distinct n give distinct History ids;
        // the returned id is what the rail and Recents use, while ShelfStore works on Name(id).
        return Recents.Save(markup, new Dictionary<Guid, ShotImage> { [shot.Id] = new ShotImage(png, 2) },
            png, Recents.NewId(new DateTime(2026, 11, 26, 12, 0, 0).AddSeconds(n)), created: null);
    }

    /// <summary>
    /// The smallest canvas window possible: one 10×10 shot with no items; the groups use only its
    /// RailView and DropOnTile, and close it in finally.
    /// </summary>
    static CanvasWindow Window() => new(new CanvasController(
        new Markup([new Shot(Pt.Zero, new Sz(10, 10), new Rct(0, 0, 10, 10))], 1, []), new()),
        new Rct(0, 0, 10, 10), 1);

    /// <summary>
    /// Flattens the rail's context menu for a selection into top-level titles, so order and plural
    /// wording can be checked by index.
    /// </summary>
    static List<string> Titles(Rail rail, IReadOnlyList<string> ids) =>
        Rail.MenuTitles(rail.MenuFor(ids)).Select(t => t.title).ToList();

    /// <summary>
    /// Text of the most recent capsule notice, or null when none has been shown; checks read it
    /// right after the action they test.
    /// </summary>
    static string? Said => Capsule.Last?.Text;

    // A project's tile counts only the shots still here.
    static string Name(string id) => Recents.ShelfName(id);

    /// <summary>
    /// Blocks the caller while still pumping WPF messages, returning when done is true or after the
    /// given number of seconds, whichever comes first.
    /// </summary>
    static void Until(Func<bool> done, double seconds)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        var frame = new DispatcherFrame();
        // Runs at Background priority every 20 ms, polls done and the deadline, and ends the
        // nested frame by clearing Continue.
        var timer = new DispatcherTimer(TimeSpan.FromMilliseconds(20), DispatcherPriority.Background,
            (_, _) => { if (done() || DateTime.UtcNow > deadline) frame.Continue = false; },
            Dispatcher.CurrentDispatcher);
        timer.Start();
        // Checked once up front so an already-true condition returns without pushing a frame;
        // otherwise PushFrame pumps until the timer ends it.
        if (!done()) Dispatcher.PushFrame(frame);
        timer.Stop();
    }
    /// <summary>
    /// Waits up to 10 seconds; a task that faulted, was cancelled or is still running yields
    /// default, so a later member access on it throws NullReferenceException, one of the types Run
    /// reports.
    /// </summary>
    static T? Pump<T>(Task<T> t) { Until(() => t.IsCompleted, 10); return t.IsCompletedSuccessfully ? t.Result : default; }
    static void Pump(Task t) { Until(() => t.IsCompleted, 10); }

    static void Private(Action<string, Func<bool>> check)
    {
        // a and b get filed into a project below while c stays unfiled, which gives the no-Remove
        // case.
        string a = Keep(1), b = Keep(2), c = Keep(3);
        var window = Window();
        try
        {
            var rail = window.RailView;
            // Reload makes the rail list the three entries just saved.
            rail.Reload();
            var project = ShelfStore.AddProject("GIF Creator", null);
            ShelfStore.File([Name(a), Name(b)], project.Id);

            var one = Titles(rail, [a]);
            // The i > 0 test also rules out a missing title (IndexOf gives -1) before the
            // neighbours Pin and Move to Project are read.
            check($"rail4: a shot in a project: \"Remove from GIF Creator\" right before Move to Project ({string.Join(" | ", one)})",
                () => { int i = one.IndexOf("Remove from GIF Creator"); return i > 0 && one[i + 1] == "Move to Project" && one[i - 1] == "Pin"; });
            check("rail4: a shot in no project has no Remove line",
                () => !Titles(rail, [c]).Any(t => t.StartsWith("Remove")));
            // With two picked, both the Remove and the Move titles switch to the counted plural
            // form.
            var two = Titles(rail, [a, b]);
            check($"rail4: two picked: \"Remove 2 Shots from GIF Creator\" ({string.Join(" | ", two.Where(t => t.StartsWith("Remove") || t.StartsWith("Move")))})",
                () => two.Contains("Remove 2 Shots from GIF Creator") && two.Contains("Move 2 Shots to Project"));

            // The rounded card, saved as rail-menu.png.
            var railMenu = rail.MenuFor([a]);
            // The menu counts as the rounded card when its top-left corner radius is 8.
            check("rail4: the thumbnails' menu is the Mac's rounded card (rail-menu.png)",
                () => StripMenu.Card(railMenu) is { } card && card.CornerRadius.TopLeft == 8);
            // Saved into the parent of the rail4 folder, which is the folder Run was given.
            ProjectChecks.SavePicture(railMenu, double.NaN, double.NaN,
                Path.GetDirectoryName(Recents.FolderOverride)!, "rail-menu.png");

            // Each submenu entry carries a ticked flag; only the shot's own project should be
            // ticked, and No Project should not.
            var sub = Rail.SubTitles(rail.MenuFor([a]), "Move to Project");
            check($"rail4: Move to Project ticks its project ({string.Join(", ", sub.Select(s => s.ticked ? "✓" + s.title : s.title))})",
                () => sub.Any(s => s.title == "GIF Creator" && s.ticked) && sub.Any(s => s.title == "No Project" && !s.ticked));

            // The click is matched on the exact title, so the plural wording must agree with the
            // menu built for [a, b].
            Rail.ClickMenuForTest(rail.MenuFor([a, b]), "Remove 2 Shots from GIF Creator");
            // Removing only unfiles: both entries must still load from History. Said is read after
            // the click, when the check call builds its label.
            check($"rail4: Remove takes both out to All shots only, and says \"{Said}\"",
                () => !ShelfStore.Filed.ContainsKey(Name(a)) && !ShelfStore.Filed.ContainsKey(Name(b))
                      && Said == "2 shots out of their projects" && Recents.Load(a) != null && Recents.Load(b) != null);

            // One undo step has to restore both shots, since one menu click filed them out
            // together.
            rail.UndoLast();
            check("rail4: one Ctrl+Z puts them back in their project",
                () => ShelfStore.Filed.GetValueOrDefault(Name(a)) == project.Id && ShelfStore.Filed.GetValueOrDefault(Name(b)) == project.Id);

            // Dragging into All shots takes the shot out of its project.
            window.DropOnTile([a], null, ShelfStore.View.Shots);
            // b was not dropped, so it must still be filed; only a leaves the project.
            check($"rail4: dropped on All shots, a shot leaves its project: \"{Said}\"",
                () => !ShelfStore.Filed.ContainsKey(Name(a)) && ShelfStore.Filed.GetValueOrDefault(Name(b)) == project.Id && Said == "Out of its project");
            // Deleting without archiving leaves b in All shots, so it takes no part in the Archive
            // checks below.
            ShelfStore.RemoveProject(project.Id, archiving: false);

            // "Archive shots" archives them now instead of leaving them in All shots.
            var kept = ShelfStore.AddProject("Archive on delete", null);
            // c is the only shot in this project, so inIt should be exactly [Name(c)].
            ShelfStore.File([Name(c)], kept.Id);
            // Read before the project goes, because ShotNames cannot list a deleted project.
            var inIt = ShelfStore.ShotNames(kept.Id);
            // With archiving true the shots go to the Archive and lose their filing, and the
            // project itself is gone from Projects.
            ShelfStore.RemoveProject(kept.Id, archiving: true);
            check($"rail4: deleting a project with Archive Shots archives its shots ({inIt.Count})",
                () => inIt.SequenceEqual([Name(c)]) && ShelfStore.Archived.Contains(Name(c))
                      && !ShelfStore.Filed.ContainsKey(Name(c)) && ShelfStore.Projects.All(x => x.Id != kept.Id));

            // Dragging a shot out of the Archive onto a project tile files it there.
            var banana = ShelfStore.AddProject("Banana", null);
            // Switching to the Archive view and reloading makes the rail treat c as picked from
            // the Archive.
            ShelfStore.Showing = ShelfStore.View.Archive; rail.Reload();
            window.DropOnTile([c], banana.Id, ShelfStore.View.Shots);
            // Counts are recomputed from every History entry, so the tile's figure of 1 shows c
            // counted once it has left the Archive.
            var counted = ShelfStore.Counts(Recents.Entries().Select(e => Recents.ShelfName(e)));
            check($"rail4: dropped from the Archive on a project, a shot leaves the Archive and the tile counts it ({counted.GetValueOrDefault(banana.Id)})",
                () => !ShelfStore.Archived.Contains(Name(c)) && ShelfStore.Filed.GetValueOrDefault(Name(c)) == banana.Id && counted.GetValueOrDefault(banana.Id) == 1);
            // A single undo reverses both halves of the drop: back into the Archive and off the
            // project.
            rail.UndoLast();
            check("rail4: one Ctrl+Z puts it back in the Archive and out of the project",
                () => ShelfStore.Archived.Contains(Name(c)) && !ShelfStore.Filed.ContainsKey(Name(c)));
            // FilePicked is the Move to Project path; it must unarchive the same way a drop does.
            rail.FilePicked([c], banana.Id);
            check("rail4: Move to Project from the Archive does the same",
                () => !ShelfStore.Archived.Contains(Name(c)) && ShelfStore.Filed.GetValueOrDefault(Name(c)) == banana.Id);
            // Undo puts c back in the Archive; a drop with a null project id then means All shots,
            // which unarchives without filing.
            rail.UndoLast();
            window.DropOnTile([c], null, ShelfStore.View.Shots);
            check("rail4: dropped from the Archive on All shots, it leaves the Archive",
                () => !ShelfStore.Archived.Contains(Name(c)) && !ShelfStore.Filed.ContainsKey(Name(c)));

            // Filing by sync or a rename never lifts an archived shot out of the Archive.
            ShelfStore.Archive([Name(c)], true);
            // Calling ShelfStore.File directly, as sync and renames do, leaves the Archive flag
            // alone; only the rail's drop and move paths unarchive.
            ShelfStore.File([Name(c)], banana.Id);
            check("rail4: filing by sync or a rename leaves an archived shot archived",
                () => ShelfStore.Archived.Contains(Name(c)));

            // Cleanup: unfile c, delete the project, return to All shots and unarchive c, so the
            // Shared group starts with an empty shelf.
            ShelfStore.File([Name(c)], null);
            ShelfStore.RemoveProject(banana.Id, archiving: false);
            ShelfStore.Showing = ShelfStore.View.Shots; ShelfStore.Archive([Name(c)], false);
        }
        finally { window.Close(); }
    }

    // Shared projects inside the canvas windows, against one server.
    static void Shared(Action<string, Func<bool>> check, string folder)
    {
        var server = new ProjectsStandIn();
        string daltavelToken = server.Account("Daltavel", "daltavel@example.com");
        // Sign-in client override so sharing can start during the check; Run clears it in finally.
        GoogleSignIn.ClientOverride = new GoogleClient(
            "000000000000-selfcheck000000000000000000000000.apps.googleusercontent.com", "check");
        // Test mode, a transport bound to this PC's account, and a token source; Restart rebuilds
        // Sharing.Store from them.
        Sharing.ForTest(true);
        Sharing.MakeTransport = _ => server.For(daltavelToken);
        Sharing.Token = () => daltavelToken; Sharing.Restart();
        var mine = Sharing.Store;
        // If sharing did not come up, one failed check stands in for the whole group and the rest
        // is skipped.
        if (mine == null || !Sharing.On)
        {
            check("rail4: shared projects are on for the check", () => false);
            return;
        }
        // later moves a store's clock seven seconds past real time; it is swapped into Now before
        // the sync runs below.
        var later = () => DateTime.UtcNow.AddSeconds(7);
        mine.Now = () => DateTime.UtcNow;
        // Dina's history lives in her own folder, so the shelf's project folders stay hers.
        string pid = Pump(mine.Create("Site"))!.Id;
        Pump(mine.Invite(pid, ["dina@studio.example"], ""));
        // The second account is registered only after the invitation went out to its address.
        string dinaToken = server.Account("Dina", "dina@studio.example");
        // The second computer keeps its own History and state under a separate folder, cleared
        // first so no earlier state carries over.
        string other = Path.Combine(folder, "rail4-dina");
        if (Directory.Exists(other)) Directory.Delete(other, true);
        var dinaHost = new FolderHost(other);
        // Its own state file, transport and host, so the two stores share nothing but the server.
        var dina = new SharedProjects(Path.Combine(other, "Projects", "state.json"),
            server.For(dinaToken), dinaHost, () => dinaToken) { Now = () => DateTime.UtcNow };
        // Joins with the code taken from the url of the latest invitation mail sent to that
        // address.
        Pump(dina.Join(SharedMerge.JoinCode(server.Mail.Last(m => m.email == "dina@studio.example").url)));
        // A fixed History id for the second account's shot, written straight into its folder
        // rather than through Recents.
        string hersId = "20261126-130000-D1D1";
        var hersShot = Guid.NewGuid();
        // canvas.json plus shot-<uuid>.png is the layout the shared store reads for an entry; the
        // PNG is a blank 200×140 image.
        Directory.CreateDirectory(Path.Combine(dinaHost.HistoryFolder, hersId));
        var hersMarkup = new Markup([new Shot(hersShot, Pt.Zero, new Sz(200, 140), new Rct(0, 0, 200, 140))], 1, []);
        File.WriteAllText(Path.Combine(dinaHost.HistoryFolder, hersId, "canvas.json"),
            new CanvasFile(hersMarkup, 1, null, CanvasFile.ToCreated(DateTime.UtcNow), null, null).ToJson());
        using (var png = new SKBitmap(200, 140, false))
            File.WriteAllBytes(Path.Combine(dinaHost.HistoryFolder, hersId, "shot-" + Markup.Uuid(hersShot) + ".png"),
                png.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        string hers = Markup.Uuid(hersShot);
        // Captured puts the shot's name into the project; Saved ties the History id to that name.
        dina.Captured(hers, pid); dina.Saved(hersId, hers);
        // Runs with the clock moved ahead so the shot is sent to the server.
        dina.Now = later; Pump(dina.Run());

        string mineShot = Keep(10);
        // Same two-step record on this PC for a shot saved with Keep.
        mine.Captured(Name(mineShot), pid); mine.Saved(mineShot, Name(mineShot));
        mine.Now = later;
        // Two runs here, then one on the other side, before checking that each shot reached both
        // stores and that the other shot arrived in local History.
        Pump(mine.Run()); Pump(mine.Run()); Pump(dina.Run());
        check($"rail4: both shots are in the shared project on both computers (mine here {mine.ProjectOfShot(Name(mineShot)) == pid}, " +
              $"hers here {mine.ProjectOfShot(hers) == pid}, mine at Dina's {dina.ProjectOfShot(Name(mineShot)) == pid}, " +
              $"hers in history {Recents.Load(hersId) != null}; pid {pid}, mine {mine.ProjectOfShot(Name(mineShot)) ?? "none"})",
            () => mine.ProjectOfShot(Name(mineShot)) == pid && mine.ProjectOfShot(hers) == pid
                  && dina.ProjectOfShot(Name(mineShot)) == pid && Recents.Load(hersId) != null);

        // A fresh window, so its rail is built after the shared shots reached this History.
        var window = Window();
        try
        {
            var rail = window.RailView;
            rail.Reload();
            var titles = Titles(rail, [mineShot]);
            var sub = Rail.SubTitles(rail.MenuFor([mineShot]), "Move to Project");
            check($"rail4: a shared shot's menu: \"Remove from Site\", and Move to Project lists the shared project, ticked ({string.Join(", ", sub.Select(s => s.ticked ? "✓" + s.title : s.title))})",
                () => titles.Contains("Remove from Site") && sub.Any(s => s.title == "Site" && s.ticked));
            // Whoever added a shot, or the project's owner, may take it out.
            check("rail4: who added a shot, or the owner, may take it out (this PC owns Site)",
                () => mine.CanTakeOut(Name(mineShot)) && mine.CanTakeOut(hers) && !dina.CanTakeOut(Name(mineShot)));

            // The pick mixes this PC's id with the other shot's History id as it arrived here, so
            // one click covers shots added by two people.
            Rail.ClickMenuForTest(rail.MenuFor([mineShot, hersId]), "Remove 2 Shots from Site");
            check($"rail4: Remove takes both out of the shared project at once: \"{Said}\"",
                () => mine.ProjectOfShot(Name(mineShot)) == null && mine.ProjectOfShot(hers) == null
                      && Said == "2 shots out of Site: only in your shots now");
            // Copies in the project are deleted in the background, so this waits up to ten seconds
            // for both entries to leave the store.
            Until(() => !mine.Entries.ContainsKey(mineShot) && !mine.Entries.ContainsKey(hersId), 10);
            // KeptOut false means the removed shot is not blocked from sync; both History entries
            // must still load.
            check("rail4: their copies in the project are deleted, and sync may take them here",
                () => !mine.Entries.ContainsKey(mineShot) && !Sharing.KeptOut(mineShot)
                      && Recents.Load(mineShot) != null && Recents.Load(hersId) != null);
            // A run on the other side pulls the removal; its History folders go too, which
            // FolderHost.Trash does.
            Pump(dina.Run());
            check("rail4: gone for the others in the project, hers too",
                () => dina.ProjectOfShot(Name(mineShot)) == null && !Directory.Exists(Path.Combine(dinaHost.HistoryFolder, mineShot))
                      && dina.ProjectOfShot(hers) == null && !Directory.Exists(Path.Combine(dinaHost.HistoryFolder, hersId)));

            // Move to Project ▸ a shared project. This PC owns Site, so it sets the shot straight away.
            Prefs.SetFlag("projects.dropAsked." + pid, true);
            // The dropAsked flag set just above, keyed by project id, is set for each project
            // before a shot is moved onto it here.
            string dropShot = Keep(11);
            rail.Reload();
            // Captured only for the check's label, to show which projects the submenu offered.
            var subw = Rail.SubTitles(rail.MenuFor([dropShot]), "Move to Project");
            Rail.ClickMenuForTest(rail.MenuFor([dropShot]), "Move to Project", "Site");
            // Shared filing lives in the shared store, so the shot must not appear in
            // ShelfStore.Filed.
            check($"rail4: Move to Project ▸ Site shares it: \"{Said}\" ({string.Join(", ", subw.Select(s => s.title))})",
                () => mine.ProjectOfShot(Name(dropShot)) == pid && Said == "Shared with Site"
                      && !ShelfStore.Filed.ContainsKey(Name(dropShot)));
            // Sends the new membership before the move below.
            Pump(mine.Run());

            // Another shared project in that submenu moves the shot there.
            string other2 = Pump(mine.Create("Other"))!.Id;
            Prefs.SetFlag("projects.dropAsked." + other2, true);
            Rail.ClickMenuForTest(rail.MenuFor([dropShot]), "Move to Project", "Other");
            // Fourteen seconds puts this clock past the seven-second one the earlier runs used.
            mine.Now = () => DateTime.UtcNow.AddSeconds(14);
            // Keeps running sync until the move shows, for up to ten seconds.
            Until(() => { Pump(mine.Run()); return mine.ProjectOfShot(Name(dropShot)) == other2; }, 10);
            Pump(mine.Run()); Pump(dina.Run());
            // Rev above zero and Project equal to Other show the move reached the store's entry;
            // the other side must see the shot gone from Site.
            check($"rail4: moved between shared projects: out of Site for everyone, into Other (here {mine.ProjectOfShot(Name(dropShot)) == other2}, rev {mine.Entries.GetValueOrDefault(dropShot)?.Rev}, at Dina's {dina.ProjectOfShot(Name(dropShot)) ?? "none"})",
                () => mine.ProjectOfShot(Name(dropShot)) == other2
                      && mine.Entries.GetValueOrDefault(dropShot) is { Rev: > 0, Project: var to } && to == other2
                      && dina.ProjectOfShot(Name(dropShot)) == null);
        }
        finally { window.Close(); }
    }

    /// <summary>
    /// Depth-first walk of the logical tree, root first; only DependencyObject children are
    /// followed, so string content and visual-only parts are skipped.
    /// </summary>
    static IEnumerable<DependencyObject> All(DependencyObject e)
    {
        yield return e;
        foreach (DependencyObject c in LogicalTreeHelper.GetChildren(e).OfType<DependencyObject>())
            foreach (var d in All(c)) yield return d;
    }

    // The warm-up: the parts of a canvas window build and lay out offscreen,
    // with no canvas window made and nothing saved to History.
    static void WarmUps(Action<string, Func<bool>> check)
    {
        // Baselines taken before the build, so the second check can compare against them.
        int entries = Recents.Entries().Count;
        int canvases = Application.Current?.Windows.OfType<CanvasWindow>().Count() ?? 0;
        var cold = System.Diagnostics.Stopwatch.StartNew();
        // The first build is timed, but earlier groups have already made canvases, so the figure
        // is not a cold start.
        var built = CanvasWarmUp.Build();
        double firstMs = cold.Elapsed.TotalMilliseconds;
        var parts = All(built).ToList();
        // Passes when the built root has laid out at 1100×760 and contains at least three command
        // rows, a project strip, a rail, a Skia surface and a text box.
        check($"warm-up: the canvas parts build and lay out offscreen ({firstMs:0} ms here, warm already: other checks made canvases)",
            () => built.ActualWidth == 1100 && built.ActualHeight == 760
                  && parts.OfType<CommandRow>().Count() >= 3 && parts.OfType<ProjectStrip>().Any()
                  && parts.OfType<Rail>().Any() && parts.OfType<SKElement>().Any() && parts.OfType<TextBox>().Any());
        check("warm-up: no canvas window is made and nothing is saved to History",
            () => Recents.Entries().Count == entries && (Application.Current?.Windows.OfType<CanvasWindow>().Count() ?? 0) == canvases);
        // PerfLog.Names must list the warm-up under its own name.
        check("warm-up: its time has a name of its own in app.log (perf: canvas warm-up)",
            () => PerfLog.Names.Contains("canvas warm-up"));
    }

    // The tray end: a click on the icon can open its menu (WinForms' own ShowContextMenu),
    // and the tip says what a click does, in the Mac's words.
    static void Tray(Action<string, Func<bool>> check)
    {
        // App.TrayMenuOnClick must be on for the tray icon's click to open its menu.
        check("tray: a click on the icon can open its menu (WinForms' own ShowContextMenu)",
            () => App.TrayMenuOnClick);
        // The tip line as built with a null argument is compared word for word.
        check("tray: the tip in the Mac's words (" + TrayTipPlacement.Line(null) + ")",
            () => TrayTipPlacement.Line(null) == "Click the butter any time to take a screenshot, open your canvas or change your hotkey.");

        // The Shortcuts preferences: the clipboard-only shortcuts are off by default, as on the Mac;
        // an install from before keeps its old keys, once, so clearing them stays cleared.
        // Checked against the register's record, which the check puts back afterwards.
        var before = Enum.GetValues<HotKeys.Action>().ToDictionary(a => a, Prefs.RecordedShortcut);
        // These three, together with the recorded shortcuts captured just above, are all the check
        // changes, and finally puts each one back.
        bool finished0 = Prefs.OnboardingFinished;
        int canvases0 = Prefs.CanvasesOpened;
        bool kept0 = Prefs.Flag("capture.clipboardKeysKept", false);
        try
        {
            // Starts with no shortcut recorded, which is what a new install sees.
            Prefs.ForgetShortcuts();
            // AreaToClipboard has no factory and no keys, while AddToCanvas takes the combination
            // Ctrl+Alt+Shift+2.
            check("shortcuts: clipboard-only has no keys by default, as on the Mac; adding follows the capture keys as " +
                  HotKeys.Keys(HotKeys.Action.AddToCanvas)?.Label,
                () => HotKeys.Factory(HotKeys.Action.AreaToClipboard) is null && HotKeys.Keys(HotKeys.Action.AreaToClipboard) is null
                      && HotKeys.Keys(HotKeys.Action.AddToCanvas)?.Label == "Ctrl+Alt+Shift+2");
            // Onboarding not finished and no canvas opened is how a new install looks, so
            // KeepOldClipboardKeys must decline.
            Prefs.SetFlag("capture.clipboardKeysKept", false);
            Prefs.OnboardingFinished = false; Prefs.CanvasesOpened = 0;
            check("shortcuts: a new install gets no clipboard keys", () => !Prefs.KeepOldClipboardKeys() && HotKeys.Keys(HotKeys.Action.AreaToClipboard) is null);
            Prefs.SetFlag("capture.clipboardKeysKept", false);
            Prefs.CanvasesOpened = 4;                           // opened a canvas before: not a new install
            // Once kept, AreaToClipboard holds Ctrl+Alt+Shift+2 and AddToCanvas gives it up, so
            // the two never share one combination.
            check("shortcuts: an install from before keeps its clipboard keys (" + HotKeys.Keys(HotKeys.Action.AreaToClipboard)?.Label + ")",
                () => Prefs.KeepOldClipboardKeys() && HotKeys.Keys(HotKeys.Action.AreaToClipboard)?.Label == "Ctrl+Alt+Shift+2"
                      && HotKeys.Keys(HotKeys.Action.AddToCanvas) is null);
            Prefs.RecordShortcut(HotKeys.Action.AreaToClipboard, null);   // cleared on purpose: recorded, so off
            // Once the empty value is recorded, KeepOldClipboardKeys declines and the keys stay
            // off.
            check("shortcuts: and only once: cleared later, they stay cleared", () => !Prefs.KeepOldClipboardKeys() && HotKeys.Keys(HotKeys.Action.AreaToClipboard) is null);
            Prefs.SetFlag("capture.clipboardKeysKept", false);            // as a fresh install would have it
            // With the flag reset as a fresh install has it, the recorded clearing still wins.
            check("shortcuts: cleared on purpose before, none come back", () => !Prefs.KeepOldClipboardKeys() && HotKeys.Keys(HotKeys.Action.AreaToClipboard) is null);
            Prefs.SetFlag("capture.clipboardKeysKept", false);
            var own = new Shortcut(3, 67, "C");                  // a key chosen before
            // A recorded choice made earlier must come through unchanged, compared with SameKeys.
            Prefs.RecordShortcut(HotKeys.Action.AreaToClipboard, own);
            check("shortcuts: keys chosen before stay as they are",
                () => !Prefs.KeepOldClipboardKeys() && HotKeys.Keys(HotKeys.Action.AreaToClipboard) is { } keys && keys.SameKeys(own));
        }
        finally
        {
            // Forget then re-record only the actions that had a recorded value, so actions that
            // had none stay unrecorded.
            Prefs.ForgetShortcuts();
            foreach (var (action, was) in before) if (was.recorded) Prefs.RecordShortcut(action, was.keys);
            Prefs.OnboardingFinished = finished0; Prefs.CanvasesOpened = canvases0;
            Prefs.SetFlag("capture.clipboardKeysKept", kept0);
        }
    }

    // A second computer's History, in a folder of its own.
    sealed class FolderHost : IProjectsHost
    {
        /// <summary>
        /// The second computer's History root, the folder its entries are trashed from and moved
        /// into.
        /// </summary>
        public string HistoryFolder { get; }
        public FolderHost(string folder)
        {
            HistoryFolder = Path.Combine(folder, "History");
        }
        /// <summary>
        /// Deletes the entry's folder if present; a missing folder is left alone.
        /// </summary>
        public void Trash(string id) { string dir = Path.Combine(HistoryFolder, id); if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        /// <summary>
        /// Replaces any existing folder for the id, creates History if needed, then moves dir into
        /// place, so the source folder is gone afterwards.
        /// </summary>
        public void Put(string dir, string id)
        {
            string dir2 = Path.Combine(HistoryFolder, id);
            if (Directory.Exists(dir2)) Directory.Delete(dir2, true);
            Directory.CreateDirectory(HistoryFolder);
            Directory.Move(dir, dir2);
        }
        /// <summary>
        /// Returns null for every shot, so this host supplies no flattened image.
        /// </summary>
        public byte[]? Burn(byte[] png, Shot shot, Markup markup, double pixelScale) => null;
        /// <summary>
        /// Change notices are ignored; the checks read the store directly.
        /// </summary>
        public void Changed(IReadOnlyList<string> ids, IReadOnlyList<string> closing) { }
    }
}

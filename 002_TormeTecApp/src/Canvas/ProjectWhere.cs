using System;
using System.Collections.Generic;
using System.Linq;
using TormeTec.Core;
using TormeTec.App.History;
using TormeTec.App.Projects.Shared;

namespace TormeTec.App.Canvas;

/// <summary>
/// Where a project's shots are supposed to live, and the rules that move a shot between its
/// projects. One home: the canvas and the site-routing prompt ask the same way.
/// </summary>
internal static class SiteRouting
{
    /// <summary>The canvas the rule prompt puts itself on when set, before any open canvas.</summary>
    public static CanvasWindow? CanvasForChecks { get; set; }

    /// <summary>Screenshots of TormeTec itself go to Feedback as drafts without asking.</summary>
    public static bool FeedbackAlways
    {
        get => Prefs.Flag("feedback.ownShots", false);
        set { Prefs.SetFlag("feedback.ownShots", value); Sync.Syncing.ListsChangedHere(); }
    }

    public static bool FeedbackQuiet
    {
        get => Prefs.Flag("feedback.ownShots.quiet", false);
        set { Prefs.SetFlag("feedback.ownShots.quiet", value); Sync.Syncing.ListsChangedHere(); }
    }

    /// <summary>Checks in this run: the screenshot prompt may show, also under autopilot.</summary>
    public static bool FeedbackInChecks { get; set; }

    /// <summary>The save rules, one line each: site, project. The person's
    /// "save these to here" memory. Synced, so the same site routes the same way on every computer.</summary>
    public static List<string> RuleLines
    {
        get => Prefs.Strings("rail.routes");
        set { Prefs.SetStrings("rail.routes", value); Sync.Syncing.ListsChangedHere(); }
    }

    /// <summary>
    /// The shot was filed to a project, whichever path did it: a rule applied, the person's
    /// menu or drag, the prompt answered. When its source is already known, the check runs
    /// now; otherwise it waits for the source.
    /// </summary>
    public static void Captured(Guid shot, string project)
    {
        // Filings older than two minutes are dropped here, on the next filing, so a filing whose
        // source never arrives doesn't stay forever.
        DateTime now = Now();
        foreach (Guid old in filed.Where(f => (now - f.Value.at).TotalSeconds >= 120).Select(f => f.Key).ToList())
            filed.Remove(old);
        filed[shot] = (project, now);
        // The source came first and was waiting. Removing it means it's used only once.
        if (sources.Remove(shot, out var source)) Later(() => Check(shot, source.source, source.share));
    }

    /// <summary>The shell said where a shot came from; once the shot is filed, this decides
    /// where it belongs. A source that arrives before its filing waits for it.</summary>
    public static void SourceKnown(Guid shot, ShotSource source, double? share = null)
    {
        // A shot is checked once. Any later source for it is ignored until ResetForChecks.
        if (checkedShots.Contains(shot)) return;
        if (!filed.ContainsKey(shot))
        {
            // The filing may simply not have landed yet; the next filing asks again.
            if (sources.Count > 40) sources.Clear();
            // A second early source for the same shot replaces the first.
            sources[shot] = (source, share);
            return;
        }
        Later(() => Check(shot, source, share));
    }

    /// <summary>
    /// Background priority lets pending UI work finish before the check. With no Application (no
    /// dispatcher), the action runs right away on this thread.
    /// </summary>
    static void Later(Action a)
    {
        var d = System.Windows.Application.Current?.Dispatcher;
        if (d != null) d.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, a);
        else a();
    }

    static void Check(Guid shot, ShotSource? source, double? share)
    {
        // Both guards must pass. The filing is consumed even when the shot was already checked, so
        // a repeat filing can't trigger a second check.
        if (!filed.Remove(shot, out var filing) || !checkedShots.Add(shot)) return;
        // The shot may have moved since it was filed. Its current place wins over the filing.
        string current = PlaceOf(Markup.Uuid(shot)) ?? filing.project;
        // A screenshot of TormeTec itself is the author's feedback: asked about where it
        // belongs, and its own rule decides whether that question is asked at all
        if (Feedback(shot, source, share, current)) return;
        Route(shot, source, current);
    }

    /// <summary>The TormeTec-own-screenshot rule. True when it owns the shot: sent, asked
    /// about, or waiting to ask.</summary>
    static bool Feedback(Guid shot, ShotSource? source, double? share, string? current, double waited = 0)
    {
        // Without a source, the own-app rule can't tell, and Route decides instead.
        if (source == null) return false;
        // An agent's own captures are for its task, never for Feedback; its screenshots of
        // TormeTec's windows stay put.
        if (Updates.IsAutopilot && !FeedbackInChecks) return false;
        var store = Sharing.On ? Sharing.Store : null;
        // The Feedback project, when this computer shares it
        string? target = store?.FeedbackProject is { } f && Sharing.IsShared(f.Id) ? f.Id : null;
        var decision = SiteRoute.OwnApp.Decide(source.Bundle, source.App, share, current,
            target, store?.IsFeedbackTeam ?? false, FeedbackAlways, Memory, Now(), FeedbackQuiet);
        FeedbackDecided[shot] = decision;
        switch (decision)
        {
            case SiteRoute.OwnApp.Decision.None:
                // A TormeTec screenshot the rule chose not to act on is still owned here, so Route
                // never files it by a site rule.
                return SiteRoute.OwnApp.IsTormeTec(source.Bundle, source.App);
            case SiteRoute.OwnApp.Decision.Draft:
                AppLog.Write("site route: a screenshot of TormeTec into Feedback as a draft (Always)");
                IntoFeedback(shot, current!, target!);
                return true;
            default:
                // Returning true even when nothing could be asked keeps Route from handling the
                // shot.
                var asked = CanvasForChecks ?? CanvasWindow.Open();
                if (asked == null)
                {
                    AppLog.Write("site route: no canvas showing, nothing asked about a screenshot of TormeTec");
                    return true;
                }
                string name = Markup.Uuid(shot);
                // Another card is up: wait for it to close, then ask again (for up to a minute).
                if (SiteRouteCard.IsOpen || OtherCardUp() || FeedbackConfirm.Showing)
                {
                    // The 60 counts half-second retries, up to 120 of them, not wall-clock time
                    // spent elsewhere.
                    if (waited >= 60) return true;
                    var timer = new System.Windows.Threading.DispatcherTimer
                    { Interval = TimeSpan.FromSeconds(0.5) };
                    timer.Tick += (_, _) =>
                    {
                        timer.Stop();
                        // The shot moved while waiting: the question no longer applies.
                        if (PlaceOf(name) != current) return;
                        Feedback(shot, source, share, current, waited + 0.5);
                    };
                    timer.Start();
                    return true;
                }
                asked.MakeRoomForCard();
                string fb = target!;
                SiteRouteCard.Show(asked, "tormetec.app", fb, current!, (send, always) =>
                {
                    if (always)
                    {
                        FeedbackAlways = true;
                        FeedbackQuiet = false;
                        AppLog.Write("site route: TormeTec screenshots go to Feedback as drafts from now on");
                    }
                    if (send) IntoFeedback(shot, current!, fb);
                    else if (!always) Memory.Keep("tormetec.app", Now());
                    AppLog.Write($"site route: TormeTec screenshot, answered {(send ? "Send" : "Keep")}");
                }, true);
                return true;
        }
    }

    /// <summary>
    /// Into Feedback as a draft, and the confirmation card asks on the canvas it left (or the
    /// check canvas, or the open one, when no canvas holds the shot).
    /// </summary>
    public static void IntoFeedback(Guid shot, string from, string feedback)
    {
        var store = Sharing.Store;
        // Without a shared store there is no Feedback project to move into.
        if (store == null) return;
        string name = Markup.Uuid(shot);
        // Already sent in another shared project: nothing moves. A draft or pending one is
        // undone first.
        if (Sharing.IsShared(from) && store.ProjectOfShot(name) != null)
        {
            if (!store.IsPending(name) && !store.IsDraft(name))
            {
                App.Toast($"It’s already shared in {NameOf(from)}. Drag it to {"TormeTec Feedback"} to send it from there.", 3);
                return;
            }
            // The draft or pending copy is withdrawn so it can be re-added to Feedback.
            store.Undo(name);
        }
        var canvas = CanvasOf(shot);
        // A drag may be mid-animation: settle it before the shot moves
        canvas?.SettleForMove();
        // The move happens before Follow, so the canvas follows a shot that is already in
        // Feedback.
        IntoShared(store, EntryOf(canvas, name), name, feedback);
        // The shot left the place it was asked about; the canvas follows it into Feedback
        Follow(canvas, name, feedback);
        AppLog.Write("site route: a screenshot of TormeTec moved into Feedback as a draft");
        var asking = canvas ?? CanvasForChecks ?? CanvasWindow.Open();
        if (asking == null || store.ProjectById(feedback) is not { } fp)
        {
            AppLog.Write("site route: no canvas to ask on; it waits in Feedback as a draft");
            return;
        }
        // Deferred so the confirmation asks after the move and Follow have been applied.
        Later(() => asking.ConfirmFeedback([name], fp));
    }

    /// <summary>Where the shot is right now: the shared project that holds it, else the one it
    /// was filed into.</summary>
    static string? PlaceOf(string name) =>
        Sharing.ProjectOfShot(name) ?? ShelfStore.Filed.GetValueOrDefault(name);

    static void Route(Guid shot, ShotSource? source, string current, double waited = 0)
    {
        // Feedback shots are never rerouted by site rules.
        if (SharedProjects.IsFeedback(current)) return; // the person sent it, or chose to keep it

        string name = Markup.Uuid(shot);
        // Private sources are passed along so Decide can treat them differently.
        var d = SiteRoute.Decide(source?.Url, current, Places(), RuleLines, Memory, Now(), source?.IsPrivate == true);
        // Kept for checks. A later decision for the same shot overwrites it.
        Decided[shot] = d;
        switch (d.Kind)
        {
            case SiteRoute.Kinds.None:
                return;
            case SiteRoute.Kinds.File:
                AppLog.Write($"site route: a shot filed by {(d.Why == SiteRoute.Why.Rule ? "its rule" : "the last answer")}");
                Move(shot, current, d.Project!);
                ShowSaved(shot, d.Project!, current);
                return;
        }

        var canvas = CanvasForChecks ?? CanvasWindow.Open();
        if (canvas == null) { AppLog.Write("site route: no canvas showing, nothing asked"); return; }
        // A card already up stays up: wait it out, then ask.
        if (SiteRouteCard.IsOpen || OtherCardUp())
        {
            // A card somebody leaves up forever would hang the decision; past a minute, the
            // shot stays where it is.
            if (waited >= 60) return;
            // Unlike the Feedback wait, this one doesn't also wait on FeedbackConfirm.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(0.5) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                if (PlaceOf(name) != current) return; // settled in the meantime
                Route(shot, source, current, waited + 0.5);
            };
            timer.Start();
            return;
        }
        canvas.MakeRoomForCard();
        // Past the None and File cases, the decision is an ask, and Domain and Project are taken
        // as set.
        string domain = d.Domain!, project = d.Project!;
        SiteRouteCard.Show(canvas, domain, project, current, (move, always) =>
            Answered(shot, domain, project, current, move, always), false);
    }

    /// <summary>Another window's card or overlay is up: don't pile this one on top of it.</summary>
    static bool OtherCardUp() =>
        System.Windows.Interop.ComponentDispatcher.IsThreadModal ||
        ProjectWizard.IsOpen || Plans.PlansOverlay.IsOpen || Pdf.PdfImportOverlay.IsOpen ||
        ProjectPicker.Showing != null || Capture.ClaudeSend.CardUp || FeedbackCard.Showing != null ||
        ButterPopup.IsOpen || Plans.PlanCheckoutWindow.IsOpen || OutsideClick.SheetOpen;

    /// <summary>Every project in the strip's order: own ones, and shared ones that are neither
    /// Feedback nor deleted, each marked whether a shot can be added to it.</summary>
    public static List<SiteRoute.Place> Places()
    {
        var links = ProjectAddresses.All;
        var all = ShelfStore.Projects
            .Select(p => new SiteRoute.Place(p.Id, links.GetValueOrDefault(p.Id), true, p.Name)).ToList();
        if (Sharing.On && Sharing.Store is { } s)
            all.AddRange(s.Projects.Where(p => !p.IsFeedback && p.DeletedAt == null)
                .Select(p => new SiteRoute.Place(p.Id, links.GetValueOrDefault(p.Id), SharedMerge.CanAdd(p.Role), p.Name)));
        // The strip's saved order decides the order. Places are matched back by id.
        return ProjectOrder.Ordered(all.Select(p => p.Id).ToList(), ProjectStrip.Order)
            .Select(id => all.First(p => p.Id == id)).ToList();
    }

    public static string NameOf(string? project)
    {
        // A null project means the All shots view.
        if (project == null) return "All shots";
        return ShelfStore.Projects.FirstOrDefault(p => p.Id == project)?.Name
            ?? Sharing.Store?.ProjectById(project)?.Name ?? "the project";
    }

    /// <summary>
    /// Puts a shot where a rule, the last answer, the popup's menu or a drag put it: into its own
    /// project, out of a shared one, or back to All shots. Gone from the project it leaves, still
    /// in the library. The canvas that asked follows it (see <see cref="Follow"/>).
    /// </summary>
    public static void Move(Guid shot, string? from, string? target)
    {
        string name = Markup.Uuid(shot);
        var canvas = CanvasOf(shot);
        // A drag may be mid-animation: the shot must be back where it was before it moves
        canvas?.SettleForMove();
        string? id = EntryOf(canvas, name);
        var store = Sharing.Store;
        bool targetShared = Sharing.IsShared(target);
        // The shot currently sits in a shared project.
        if (store != null && Sharing.IsShared(from) && store.ProjectOfShot(name) != null)
        {
            if (store.IsPending(name) || store.IsDraft(name))
            {
                store.Undo(name); // still unsent: it goes where it's going
                if (targetShared) IntoShared(store, id, name, target!);
                else
                {
                    // Unsent and going to an own project or All shots: the entry is saved again
                    // for sync.
                    ShelfStore.Move([name], target);
                    if (id != null) Sync.Syncing.Client?.Saved(id);
                }
            }
            else if (targetShared)
            {
                // Another shared project: out of this one (still in the library), into that one
                ShelfStore.Move([name], null);
                var moved = store.TakeOut([name], target);
                Sharing.Nudge(0.5);
                // keep: false here, because the shot went to another shared project. Below, keep:
                // true, because it stays local.
                if (moved.Count > 0) CanvasWindow.Gone(moved, keep: false);
            }
            else
            {
                ShelfStore.Move([name], target);
                CanvasWindow.Gone(store.TakeOut([name], null), keep: true);
            }
        }
        else if (store != null && targetShared)
            IntoShared(store, id, name, target!);
        else ShelfStore.Move([name], target);
        // Every path ends with the canvas following the shot, even when the target is All shots
        // (null).
        Follow(canvas, name, target);
        AppLog.Write("site route: a shot moved " + (from == null ? "from All shots" : "from its project")
            + " " + (target == null ? "to All shots" : "to another project"));
    }

    /// <summary>
    /// The canvas that filed the shot shows where the shot now is, also when it moved by a
    /// menu or a drag. With no canvas, the shelf shows that project's shots.
    /// </summary>
    static void Follow(CanvasWindow? canvas, string name, string? project)
    {
        // Order: the canvas holding the shot, then the check canvas, then any visible canvas.
        var owner = canvas ?? CanvasForChecks ?? System.Windows.Application.Current?.Windows
            .OfType<CanvasWindow>().FirstOrDefault(w => w.IsVisible);
        if (owner != null) owner.Follow(name, project);
        else { ShelfStore.Showing = ShelfStore.View.Shots; ShelfStore.Current = project; }
    }

    static CanvasWindow? CanvasOf(Guid shot) =>
        System.Windows.Application.Current?.Windows.OfType<CanvasWindow>().FirstOrDefault(w => w.Holds(shot))
        ?? (CanvasForChecks is { } hidden && hidden.Holds(shot) ? hidden : null); // hidden during a prompt wait

    /// <summary>The open screenshot's entry id, when the canvas holds this shot; else the
    /// recent entry that filed it.</summary>
    static string? EntryOf(CanvasWindow? canvas, string name) =>
        canvas?.EntryId is { } open && Recents.ShelfName(open) == name ? open
        : Recents.Entries().FirstOrDefault(e => Recents.ShelfName(e.Id) == name)?.Id;

    /// <summary>Out of its own project and into a shared one as a draft; the entry's id, when
    /// known, goes with it.</summary>
    static void IntoShared(SharedProjects store, string? id, string name, string target)
    {
        // Taken out of its own project before joining the shared one, so the shot sits in only one
        // place.
        ShelfStore.Move([name], null);
        store.Captured(name, target);
        if (id != null) store.Saved(id, name);
        Sharing.NudgeAfterUndo();
    }

    public static void AddRule(string domain, string project)
    {
        // Assigning the whole list writes the prefs and marks the lists as changed for sync.
        RuleLines = SiteRoute.Adding(new SiteRoute.Rule(project, domain), RuleLines);
        AppLog.Write("site route: a rule kept for a site");
    }

    public static void RemoveRule(string domain, string project)
    {
        RuleLines = SiteRoute.Removing(domain, project, RuleLines);
        // Without forgetting, the remembered answer would keep moving shots after the rule is
        // gone.
        Memory.Forget(domain); // the site's remembered answer goes too
        AppLog.Write("site route: a rule removed");
    }

    /// <summary>
    /// The person answered the ask. "Always" adds a rule for the site and the project (it is
    /// synced); "once" only acts on this shot. A keep also remembers the answer for the site.
    /// </summary>
    public static void Answered(Guid shot, string domain, string project, string current, bool move, bool always)
    {
        // "Always" writes a rule and doesn't also set the memory. "Once" writes memory only.
        if (always) AddRule(domain, project);
        if (move)
        {
            if (!always) Memory.Move(domain, project, Now());
            Move(shot, current, project);
            App.Toast("Moved to " + NameOf(project), 1.6);
        }
        else if (!always) Memory.Keep(domain, Now());
        AppLog.Write("site route: answered " + (move ? "Move" : "Keep") + (always ? ", always" : ""));
    }

    /// <summary>
    /// A brief confirmation after a rule or the last answer moved the shot. "Undo" here moves
    /// it back where it was.
    /// </summary>
    static void ShowSaved(Guid shot, string project, string current) => RouteUndoToast.Show(
        SiteRoute.SavedLine(NameOf(project)), CanvasForChecks ?? CanvasWindow.Open(),
        () =>
        {
            // Undo swaps from and to, so the shot goes back to the place it was moved from.
            Move(shot, project, current);
            App.Toast("Back in " + NameOf(current), 1.4);
        });

    /// <summary>Fresh memory and no open cards: every fixture starts clean, and a check never
    /// inherits an answer or a card from an earlier one.</summary>
    public static void ResetForChecks()
    {
        // A new Answers replaces the old one, so no remembered site answer survives into the next
        // check.
        Memory = new SiteRoute.Answers();
        filed.Clear();
        sources.Clear();
        checkedShots.Clear();
        Decided.Clear();
        FeedbackDecided.Clear();
        FeedbackInChecks = false;
        SiteRouteCard.Close();
        RouteUndoToast.Close();
    }

    /// <summary>What is remembered about sites.</summary>
    public static SiteRoute.Answers Memory { get; private set; } = new();

    /// <summary>
    /// UTC by default. Checks can swap the clock to control the two-minute and memory timings.
    /// </summary>
    public static Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

    /// <summary>
    /// Shot id to its filing, pruned after 120 seconds by Captured.
    /// </summary>
    static readonly Dictionary<Guid, (string project, DateTime at)> filed = new();
    /// <summary>
    /// Sources waiting for a filing. Past 40 entries they are all cleared at once.
    /// </summary>
    static readonly Dictionary<Guid, (ShotSource? source, double? share)> sources = new();
    /// <summary>
    /// Grows with every checked shot. Only ResetForChecks empties it.
    /// </summary>
    static readonly HashSet<Guid> checkedShots = new();

    /// <summary>What the last ask decided about each shot (read by checks).</summary>
    public static readonly Dictionary<Guid, SiteRoute.Decision> Decided = new();

    /// <summary>What the last screenshot-of-TormeTec ask decided about each shot.</summary>
    public static readonly Dictionary<Guid, SiteRoute.OwnApp.Decision> FeedbackDecided = new();
}

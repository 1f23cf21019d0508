using System.Linq;
using System.Windows.Input;
using TormeTec.App.Capture;
using TormeTec.App.History;
using TormeTec.App.Projects.Shared;
using TormeTec.Core;

namespace TormeTec.App.Canvas;

// The feedback tile: sending its shots to the team or moving them out, hiding and reopening the
// tile, and naming who sent the shot on screen. Also the tour's practice shot.
internal sealed partial class CanvasWindow
{
    private void SetUpFeedback()
    {
        // Remembered so a ConfirmFeedback arriving after the close does nothing.
        Closed += (_, _) => closedForFeedback = true;
        ProjectStrip.FeedbackShownChanged += OnFeedbackShownChanged;
        // Unhooked on close so the handler is not left attached after the window is gone.
        Closed += (_, _) => ProjectStrip.FeedbackShownChanged -= OnFeedbackShownChanged;
        projectStrip.HideFeedbackAsked += HideFeedback;
    }

    // Send the shots to the team, else move them to a place of your own, else leave them as
    // drafts. A window closed meanwhile does nothing.
    internal void ConfirmFeedback(IReadOnlyList<string> names, SharedProjects.Project p)
    {
        var s = Sharing.Store;
        if (s is null || names.Count == 0) return;
        if (closedForFeedback) return;
        // The open shot is saved first when it is one of these, so its current marks are stored
        // before it is sent or moved.
        if (OpenName is { } open && names.Contains(open) && EntryId is not null) SaveToHistory(false);
        if (FeedbackConfirm.Ask(this, names.Count, false) == FeedbackConfirm.Answer.Send)
        {
            foreach (var n in names) s.ShareDraft(n);
            Sharing.Nudge(0.3);
            HideSharedBar();
            Toast(FeedbackWords.Sent(names.Count));
            AppLog.Write($"feedback: {names.Count} shot(s) sent to the team");
            rail.Reload(EntryId);
            return;
        }
        var target = FeedbackConfirm.Choose(this, names.Count);
        if (target is null)
        {
            Toast("Not sent. It waits in TormeTec Feedback as a draft until you press Send.");
            // The draft bar comes back only if the open shot is one of these and still a draft.
            if (OpenName is { } opened && names.Contains(opened) && s.IsDraft(opened))
                ShowDraftBar(opened, p);
            return;
        }
        FeedbackConfirm.Move(names, target);
        HideSharedBar();
        Toast(FeedbackWords.Moved(FeedbackConfirm.PlaceName(target)));
        AppLog.Write($"feedback: {names.Count} shot(s) moved out, nothing sent");
        // Goes after the first shot to the place it was moved to.
        Follow(names[0], target.Id);
    }

    public void HideFeedback()
    {
        // Clears the shelf when it was on the feedback tile, so it does not stay on a hidden tile.
        if (SharedProjects.IsFeedback(ShelfStore.Current)) ShelfStore.Current = null;
        ProjectStrip.FeedbackHidden = true;
        Toast(FeedbackWords.Hidden);
        AppLog.Write("feedback: the tile hidden");
        Organised();
    }

    public void OpenFeedback()
    {
        ProjectStrip.FeedbackHidden = false;
        var id = ProjectStrip.FeedbackId;
        Sharing.Store?.MarkSeen(id);
        ShelfStore.Current = id;
        ShelfStore.Showing = ShelfStore.View.Shots;
        Organised();
    }

    // Who sent the feedback shot on screen, with when; null for any shot that is not feedback
    // sent by someone else.
    private SourceStrip.SenderLine? FeedbackSender()
    {
        // Every test must hold: sharing on, the shot in a feedback project whose Feedback is
        // admin, and an entry by someone other than you. The date is null when the entry has no
        // time.
        if (Sharing.On && Sharing.Store is { } s && OpenName is { } n
            && s.ProjectOfShot(n) is { } id && SharedProjects.IsFeedback(id)
            && s.ProjectById(id) is { } p && p.Feedback?.Admin == true
            && s.EntryOfShot(n) is { } e && s.ByOf(e) is { } by && !by.You)
            return new(by.Acct, by.Name, by.Email, by.Picture,
                s.Entries.GetValueOrDefault(e)?.At is { } a ? SyncText.Date(a) : null);
        return null;
    }

    public SourceStrip SourceStripForTest => sourceStrip;
    public void RefreshSourceForTest() => sourceStrip.Sender = FeedbackSender();

    /// <summary>
    /// A name not seen before starts at 0, so its first open counts 1.
    /// </summary>
    private static void Opened(string what) => OpenedCounts[what] = OpenedCounts.GetValueOrDefault(what) + 1;

    // The tour's practice shot: a made-up screen on a controller of its own, so the reader's own
    // shots stay as they are.
    internal bool IsPractice { get; private set; }

    internal void ShowPractice()
    {
        // A second call while already practising is a no-op.
        if (IsPractice) return;
        // The real shot is finished, saved and remembered before the controller is swapped, and
        // autosave stops so it never runs against the practice shot.
        share?.Leaving();
        autosave.Stop();
        Controller.FinishText();
        SaveToHistory(false);
        practiceFrom = EntryId;
        var id = Guid.NewGuid();
        var size = new Sz(1200, 750);
        // The 2400 by 1500 image at pixel scale 2 fills the 1200 by 750 shot.
        var practice = new CanvasController(
            new Markup([new Shot(id, Pt.Zero, size, new Rct(Pt.Zero, size))], 1, []),
            new Dictionary<Guid, ShotImage> { [id] = new(DemoImage.Make(2400, 1500, 0), 2) });
        // The practice shot keeps the colour and size in hand.
        practice.Color = Controller.Color;
        practice.Size = Controller.Size;
        practice.KeepToolsOn = true;
        practice.OutlineBoxes = true;
        // Changed is moved from the old controller to the new one, so only the practice controller
        // drives the window.
        Controller.Changed -= ControllerChanged;
        Controller = practice;
        Controller.Changed += ControllerChanged;
        HookController();
        TalkControllerChanged();
        IsWelcome = true;
        IsPractice = true;
        // No entry, so saves cannot write the practice marks into the shot you had.
        EntryId = null;
        FollowLiveMarks();
        copied = false;
        rail.Reload();
        FitAll();
        Keyboard.Focus(view);
        AppLog.Write("tour: practice shot opened");
    }

    // Puts the practice shot away: back to the shot you had, else the latest one or an empty
    // canvas.
    internal void ClosePractice()
    {
        if (!IsPractice) return;
        IsPractice = false;
        var back = practiceFrom;
        practiceFrom = null;
        // Reopens that shot only if its entry is still in the recents.
        if (back is not null && Recents.Entries().Any(e => e.Id == back))
            OpenEntry(back);
        else
            ShowLatestOrEmpty();
        AppLog.Write("tour: practice shot put away");
    }

    // How many marks are on the practice shot; none outside it.
    private double PracticeMarks() => IsPractice ? Controller.Markup.Items.Count : 0;

    // A mark made on the practice shot since the step began counts as done, and the step's tool
    // stays in hand. Nothing counts while a comment is open or a drag is on.
    private bool AnnotatedInstead(CanvasTool t, double since)
    {
        // since is the mark count when the step began; with no start taken it is infinity and
        // nothing counts.
        if (!IsPractice || PracticeMarks() <= since || Controller.Editing is not null || Controller.Dragging) return false;
        // The arrow is left as it is; any other tool is armed to stay.
        if (t != CanvasTool.Arrow && Controller.Armed != t) Controller.ArmToStay(t);
        return true;
    }

    private void KeepInHand(CanvasTool t) { if (IsPractice) Controller.KeepInHand(t); }
    private double PracticeCount(ItemKind kind) => IsPractice ? Controller.Markup.Items.Count(i => i.Kind == kind) : 0;

    // A tour step's starting value; infinity where none was taken.
    private double Base(string key) => tourBase.TryGetValue(key, out var v) ? v : double.PositiveInfinity;

    // How many times a tool's button has been chosen.
    private static double Picks(CanvasTool t) => CanvasController.Picks.GetValueOrDefault(t);
}

using System.Windows;
using System.Windows.Controls;
using TormeTec.App.History;
using TormeTec.App.Projects.Shared;
using TormeTec.Core;

namespace TormeTec.App.Canvas;

/// <summary>The canvas window's side of the rail, the project strip and the sidebar: what each of
/// the stores it watches says when it changes, and the rail's own joins to the page.</summary>
internal sealed partial class CanvasWindow
{
    /// <summary>The rail opens the shot clicked, and its Delete puts the picks in the Trash the
    /// way the page does, moving the page to a neighbour when the open one goes.</summary>
    private void WireRail()
    {
        rail.Open += OpenEntry;
        rail.Delete += ids => TrashEntries(ids);
        RailComing.Changed += ShowComing;
        Closed += (_, _) => RailComing.Changed -= ShowComing;
        rail.Listed += ComingSoon;
        Sharing.Changed += ComingSoonFor;
        Closed += (_, _) => Sharing.Changed -= ComingSoonFor;
    }

    /// <summary>The placeholders at the head of the rail: the user's own captures being kept, and
    /// members' captures on their way into the shared project on show.</summary>
    private void ShowComing()
    {
        railComing.Children.Clear();
        if (ShelfStore.Showing != ShelfStore.View.Shots || rail.Query.Length > 0) return;
        var thumb = rail.Shape.Thumb;
        foreach (var tile in RailComing.Tiles(thumb)) railComing.Children.Add(tile);
        if (ShelfStore.Current is { } project && Sharing.IsShared(project) && Sharing.Store is { } store)
            foreach (var tile in RailComing.MemberTiles(thumb, store.ComingShots(project))) railComing.Children.Add(tile);
        railComing.Margin = railComing.Children.Count > 0
            ? new Thickness(RailGrid.PanelInset + RailGrid.ThumbInset, RailGrid.ThumbInset, 0, 0) : new Thickness(0);
    }

    /// <summary>Where Send goes: an app, the app you were in, the clipboard, or one window of a
    /// terminal that has several.</summary>
    private void PickSend(SendTo choice, TerminalWindows.Window? window)
    {
        ChooseSendTo(choice, window);
        AppLog.Write($"send: now to {choice}{(window is null ? "" : " (one window of it)")}");
    }

    // What each store this window watches says when it changes. Stores may say so from another
    // thread, so each hands its work to the window's own.

    /// <summary>The shelves changed: the rail and the tiles follow, a moment later.</summary>
    private void OrganisingChanged() => OnUi(RestartOrganise);

    /// <summary>The past shots changed: the open shots are read again, the rail and tiles follow.</summary>
    private void RecentsChanged() => OnUi(ReindexAndOrganise);

    /// <summary>A shot's source was learned: the source strip shows it when the shot is open here.</summary>
    private void ShotSourceChanged(Guid shot) => OnUi(() => ShowSourcesIfOpen(shot));

    /// <summary>Another project was picked: the people row under the title follows it.</summary>
    private void ShelfsChanged() => OnUi(() => railPeople.Show(ShelfStore.Current ?? ""));

    /// <summary>Who is here changed: the rail's faces follow, a moment later.</summary>
    private void PresenceChanged() => OnUi(PresenceSoon);

    /// <summary>The projects changed: the strip is drawn again.</summary>
    private void ProjectsChanged() => OnProjectsChanged();

    /// <summary>The plan changed: the project limit card says so.</summary>
    private void PlansChanged() => OnPlanChanged();

    /// <summary>The sync state changed: the account card shows it.</summary>
    private void OnSyncChanged() => OnUi(FillAccountCard);

    /// <summary>An update is ready, or the check said there is none.</summary>
    private void OnUpdateChange() => OnUpdateReady();

    /// <summary>The cards in the sidebar's corner: Invite sits closer to the ad slot while it shows.</summary>
    private void ShowCornerCards() => PlaceInvite();

    /// <summary>A shot came back out of the Trash: its share card comes back with it.</summary>
    private void OnEntryUntrashed(string id) => RestoreIfTrashedSoon(id);

    private void OnSharingChanged(IReadOnlyList<string> ids) => OnUi(() => SharedProjectsChanged(ids));

    private void OnInvited(SharedProjects.Invitation invitation) => OnUi(() => InvitationArrived(invitation));

    private void OnHiddenChanged() => OnUi(PeopleShownChanged);

    private void OnFeedbackShownChanged() => OnUi(FeedbackShownChanged);

    // The hands-on tour's pieces that point at the rail and the bar.

    /// <summary>What the rail's tour step points at: the first shot listed, else the rail.</summary>
    private UIElement RailShotsAim() => FirstRailRow();

    /// <summary>A tour step that tries one tool on the practice shot: pick it in the bar, then
    /// draw with it. Done once a mark of its kind is drawn (or any mark, drawn another way).</summary>
    private TourStep HandsOnToolStep(CanvasTool tool, ItemKind kind, string title, string pick, string draw)
    {
        var key = "tool." + tool.ToString().ToLowerInvariant();
        UIElement Button() => toolButtons.TryGetValue(tool.ToString(), out var b) ? b : view;
        return new TourStep(title, pick)
        {
            Key = key,
            Above = true,
            Aim = Button,
            OnEnter = () =>
            {
                tourBase[key] = Base(key) <= Picks(tool) ? 0 : Base(key);
                tourBase["marks"] = PracticeMarks();
                tourBase["count"] = PracticeCount(kind);
                Opened(key);
            },
            Task =
            [
                new(pick, Button, () => Picks(tool) > Base(key) || Controller.Armed == tool),
                new(draw, () => view, () => PracticeCount(kind) > Base("count") || AnnotatedInstead(tool, Base("marks"))),
            ],
        };
    }

    /// <summary>A tour step with one thing to do: what it says, what it points at, what it sets up
    /// on the way in, and when it is done.</summary>
    private TourStep HandsOnTaskStep(UIElement target, string key, string title, string body, Action onEnter, Func<bool> done) =>
        new(title, body)
        {
            Key = key,
            Aim = () => target,
            OnEnter = () => { Opened(key); onEnter(); },
            Task = [new(body, () => target, done)],
        };
}

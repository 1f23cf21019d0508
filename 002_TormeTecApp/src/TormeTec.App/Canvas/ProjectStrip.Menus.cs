using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using TormeTec.App.History;
using TormeTec.App.Projects.Shared;
using TormeTec.Core;

namespace TormeTec.App.Canvas;

/// <summary>The tiles' right-click menus, the Mac's: a project of your own is renamed, given an
/// avatar, has its auto-filed sites and is deleted; a shared one is shared, its notifications set,
/// and deleted by its owner or left by its members; Feedback is hidden; the Trash is emptied.</summary>
internal sealed partial class ProjectStrip
{
    const string AutoFile = "Auto-File Sites";
    const string StopFeedbackAlways = "Stop Putting TormeTec Screenshots Here";

    ContextMenu? MenuFor(string id, ProjectStripDrop.Tile kind, ProjectStripCount.Row? row)
    {
        var items = new List<StripMenu.Item>();
        switch (kind)
        {
            case ProjectStripDrop.Tile.Trash:
                items.Add(new("Empty Trash…", "\uE74D", true, () => EmptyTrash?.Invoke()));
                break;
            case ProjectStripDrop.Tile.Project when row == ProjectStripCount.Row.Feedback:
                items.Add(new(FeedbackWords.Hide, "\uED1A", true, () => HideFeedbackAsked?.Invoke()));
                if (SiteRouting.FeedbackAlways)
                    items.Add(new(StopFeedbackAlways, "\uE711", true, () =>
                    {
                        SiteRouting.FeedbackAlways = false;
                        AppLog.Write("site route: TormeTec screenshots are asked about again (from the Feedback tile)");
                        Redraw();
                    }));
                break;
            case ProjectStripDrop.Tile.Project when Sharing.IsShared(id) && Sharing.Store?.ProjectById(id) is { } shared:
                items.AddRange(SharedItems(id, shared));
                break;
            case ProjectStripDrop.Tile.Project:
                if (Sharing.On) items.Add(new("Share Project…", "\uE72D", true, () => ShareAsked?.Invoke(id)));
                items.Add(new("Rename Project…", "\uE8AC", true, () => RenameAsked?.Invoke(id)));
                if (ProjectImages.CanChange(id)) items.Add(Avatar(id));
                items.Add(Sites(id));
                items.Add(new("Delete Project", "\uE74D", true, () =>
                {
                    AppLog.Write("projects: a project deleted from its tile");
                    ShelfStore.RemoveProject(id);
                    Show?.Invoke();
                }));
                break;
        }
        return items.Count == 0 ? null : StripMenu.Make(this, items);
    }

    /// <summary>A shared project's items: the owner shares, invites, renames and deletes it; a
    /// member sees its people and leaves it. Either sets its notifications and its sites, and may
    /// give it an avatar while it has none.</summary>
    List<StripMenu.Item> SharedItems(string id, SharedProjects.Project p)
    {
        var items = new List<StripMenu.Item>();
        var owner = p.Role == SharedMerge.Role.Owner;
        if (owner)
        {
            items.Add(new("Share…", "\uE72D", true, () => ShareAsked?.Invoke(id)));
            items.Add(new("Invite User…", "\uE8FA", true, () => ShareAsked?.Invoke(id)));
            items.Add(new("Copy Invite Link", "\uE71B", true, () => CopyLinkAsked?.Invoke(id)));
        }
        else items.Add(new("People…", "\uE716", true, () => ShareAsked?.Invoke(id)));
        items.Add(new("Notifications…", "\uEA8F", true, () => OpenNotifications(id)));
        items.Add(Sites(id));
        if (owner) items.Add(new("Rename Project…", "\uE8AC", true, () => RenameShared(id, p.Name)));
        if (ProjectImages.CanChange(id)) items.Add(Avatar(id));
        items.Add(owner
            ? new("Delete Project…", "\uE74D", true, () => EndShared(id, p.Name, leave: false))
            : new("Leave Project…", "\uE89B", true, () => EndShared(id, p.Name, leave: true)));
        return items;
    }

    StripMenu.Item Avatar(string id) => new("Avatar…", "\uEB9F", true, () =>
    {
        if (TileOf(id) is { } tile) ProjectImageFlyout.Show(id, tile);
    });

    /// <summary>Auto-File Sites: the sites whose shots come to this project, each to stop, or how
    /// to add one while there are none.</summary>
    StripMenu.Item Sites(string id)
    {
        var sites = SiteRoute.Sites(id, SiteRouting.RuleLines);
        List<StripMenu.Item> sub = sites.Count == 0
            ? [new("No sites yet", "", false, () => { }),
               new("Choose Always when TormeTec asks where a site’s shots go", "", false, () => { })]
            : [new("Shots from these sites come here:", "", false, () => { }),
               .. sites.Select(site => new StripMenu.Item("Stop Auto-Filing " + site, "", true, () =>
               {
                   SiteRouting.RuleLines = SiteRoute.Removing(site, id, SiteRouting.RuleLines);
                   AppLog.Write("site route: a site's rule stopped from its project's menu");
                   Redraw();
               }))];
        return new(AutoFile, "\uE71B", true, () => { }, Sub: sub);
    }

    /// <summary>The headers of a tile's menu, top to bottom.</summary>
    public List<string> MenuOf(string id) =>
        TileOf(id)?.ContextMenu?.Items.OfType<MenuItem>().Select(i => i.Header as string ?? "").ToList() ?? [];

    /// <summary>The headers of a shared project's menu; none for a project that is not shared.</summary>
    public List<string> SharedMenuOf(string id) => Sharing.IsShared(id) ? MenuOf(id) : [];

    public List<string> FeedbackMenuForTest => FeedbackId is { } id ? MenuOf(id) : [];

    /// <summary>What Auto-File Sites lists for a project, or null when its menu has no such item.</summary>
    public List<string>? SitesMenuOf(string id) =>
        TileOf(id)?.ContextMenu?.Items.OfType<MenuItem>().FirstOrDefault(i => i.Header as string == AutoFile)?
            .Items.OfType<MenuItem>().Select(i => i.Header as string ?? "").ToList();

    /// <summary>A shared project's notifications: how much of it you are told, the email of what
    /// you missed, and whether your new screenshots in it start as drafts.</summary>
    public ContextMenu? NotificationsMenu(string id)
    {
        if (Sharing.Store is not { } store || store.ProjectById(id) is not { } p) return null;
        var follow = p.Follow;
        var digest = p.Me?.Digest ?? true;
        var drafts = store.StartsAsDrafts(id);
        StripMenu.Item Level(SharedWork.Follow level) =>
            new(level.Title(), "", true, () => Run(() => store.Follow(id, level), "notifications: now " + level.Raw()), Checked: follow == level);
        return StripMenu.Make(this,
        [
            Level(SharedWork.Follow.All), Level(SharedWork.Follow.Mine), Level(SharedWork.Follow.None),
            new("Email Me What I Missed", "", true, () => Run(() => store.Follow(id, null, digest: !digest),
                "notifications: the email of what was missed " + (digest ? "off" : "on")), Checked: digest),
            new("Start New Screenshots as Drafts", "", true, () =>
            {
                store.SetDrafts(id, !drafts);
                Redraw();
            }, Checked: drafts),
        ]);
    }

    void OpenNotifications(string id)
    {
        if (NotificationsMenu(id) is not { } menu) return;
        menu.PlacementTarget = TileOf(id);
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Right;
        menu.IsOpen = true;
    }

    /// <summary>The owner renames a shared project for everyone in it.</summary>
    void RenameShared(string id, string name)
    {
        if (Sharing.Store is not { } store) return;
        if (NameDialog.Ask(Window.GetWindow(this), "Rename Project", "Name", name) is not { } typed
            || typed.Trim().Length == 0 || typed.Trim() == name) return;
        Run(() => store.Rename(id, typed.Trim()), "projects: a shared project renamed from its tile");
    }

    /// <summary>The owner deletes a shared project for everyone; a member leaves it. Asked first,
    /// since neither comes back.</summary>
    void EndShared(string id, string name, bool leave)
    {
        if (Sharing.Store is not { } store) return;
        var question = leave
            ? $"Leave {name}?\n\nIts shots go from this computer. The owner can invite you again."
            : $"Delete {name} for everyone in it?\n\nIts shots go from everyone’s computers. This can’t be undone.";
        if (MessageBox.Show(Window.GetWindow(this), question, "TormeTec™", MessageBoxButton.OKCancel, MessageBoxImage.Warning)
            != MessageBoxResult.OK) return;
        if (ShelfStore.Current == id) ShelfStore.Current = null;
        Run(() => leave ? store.Leave(id) : store.Delete(id), leave ? "projects: left a shared project" : "projects: deleted a shared project");
        Show?.Invoke();
    }

    /// <summary>Does a shared project's errand; a refusal or no network is said on the toast.</summary>
    async void Run(Func<Task> work, string done)
    {
        try
        {
            await work();
            AppLog.Write(done);
            Sharing.Nudge(0);
        }
        catch (Exception e) when (e is ProjectsFailure or HttpRequestException or TaskCanceledException or IOException)
        {
            AppLog.Write($"projects: a tile's errand failed ({e.GetType().Name})");
            App.Toast(e is ProjectsFailure f ? f.Text : "Couldn’t reach TormeTec™. Check your connection and try again.", 3);
        }
    }
}

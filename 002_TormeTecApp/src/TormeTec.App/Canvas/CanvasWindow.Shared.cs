using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Threading;
using TormeTec.App;
using TormeTec.Core;
using Microsoft.Win32;
using SD = System.Drawing;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;

namespace TormeTec.App.Canvas;

internal sealed partial class CanvasWindow : Window, TormeTec.App.Talk.ITalkView
{
    // The send picker's tiles: the clipboard, the app you were in, every known, added or running app,
    // the windows of a terminal that has more than one open, and a way to pick another app.
    internal List<SendPicker.Tile> SendTiles()
    {
        var tiles = new List<SendPicker.Tile>();
        tiles.Add(new SendPicker.Tile("Clipboard only", null, null, "\uE77F",
            Paste.Choice == TormeTec.Core.SendTo.Clipboard,
            () => PickSend(TormeTec.Core.SendTo.Clipboard, null), null));
        var previousExe = PreviousApp != IntPtr.Zero ? Paste.ExeOf(PreviousApp) : null;
        var apps = KnownApps.Installed().Select(f => f.Exe)
            .Concat(Paste.ExtraApps)
            .Concat(Paste.RunningApps(8))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A chosen app that is no longer known, added or running goes first, so the current choice
        // always has a tile.
        if (Paste.Choice.App is { } chosen && !apps.Contains(chosen, StringComparer.OrdinalIgnoreCase)) apps.Insert(0, chosen);
        // Terminals with more than one window get a tile per window instead of one for the app
        var terminals = apps.Where(Paste.IsTerminal)
            .Select(e => (exe: e, windows: TerminalWindows.List(e)))
            .Where(x => x.windows.Count > 1)
            .ToDictionary(x => x.exe, x => x.windows, StringComparer.OrdinalIgnoreCase);
        // When the chosen app is the app you were in, that tile shows as picked, since the loop
        // below skips the previous app. This does not apply when that app is a multi-window
        // terminal, because one of its window tiles carries the pick.
        var previousPicked = previousExe != null
            && Paste.Choice.App is { } current
            && string.Equals(current, previousExe, StringComparison.OrdinalIgnoreCase)
            && !terminals.ContainsKey(previousExe);
        tiles.Add(new SendPicker.Tile(PreviousName ?? "The app you were in", null,
            SendPicker.LargeIcon(previousExe, 96) ?? AppIcon(previousExe), "\uE8A7",
            Paste.Choice == TormeTec.Core.SendTo.PreviousApp || previousPicked,
            () => PickSend(TormeTec.Core.SendTo.PreviousApp, null), null));
        var windowsAdded = false;
        foreach (var exe in apps)
        {
            // Window tiles for every multi-window terminal are added once, at the first terminal
            // in the list, whether or not that terminal has several windows itself.
            if (Paste.IsTerminal(exe) && terminals.Count > 0 && !windowsAdded)
            {
                tiles.AddRange(WindowTiles(terminals, PickSend));
                windowsAdded = true;
            }
            // A terminal with several windows already has its window tiles.
            if (terminals.ContainsKey(exe)) continue;
            // The app you were in has its own tile above.
            if (previousExe != null && string.Equals(exe, previousExe, StringComparison.OrdinalIgnoreCase)) continue;
            var choice = new TormeTec.Core.SendTo(TormeTec.Core.SendTo.Kind.App, exe);
            tiles.Add(new SendPicker.Tile(Paste.NameOfApp(exe), null,
                SendPicker.LargeIcon(exe, 96) ?? AppIcon(exe), "\uE8C8",
                Paste.Choice == choice,
                () => PickSend(choice, null), null));
        }
        tiles.Add(new SendPicker.Tile("Other App…", null, null, "\uE710", false, ChooseOtherApp, null));
        return tiles;
    }

    private static IEnumerable<SendPicker.Tile> WindowTiles(
        Dictionary<string, List<TerminalWindows.Window>> windows,
        Action<TormeTec.Core.SendTo, TerminalWindows.Window> pick)
    {
        // The remembered window of each terminal is read once, before ranking, rather than once
        // per tile.
        var shown = windows.Keys.ToDictionary(e => e, e => ChosenWindowOf(e), StringComparer.OrdinalIgnoreCase);
        return TormeTec.Core.TerminalTitle.Ranked(
                windows.Values.SelectMany(w => w).DistinctBy(w => w.Handle),
                w => w.Title)
            .Select(w =>
            {
                var app = Paste.NameOfApp(w.Exe);
                var choice = new TormeTec.Core.SendTo(TormeTec.Core.SendTo.Kind.App, w.Exe);
                // Both the app and the remembered window handle must match, so only one window of
                // a terminal shows as picked.
                var picked = Paste.Choice == choice && shown[w.Exe] == w.Handle;
                return new SendPicker.Tile(w.Name, w.ClaudeCode ? "Claude Code" : app,
                    SendPicker.LargeIcon(w.Exe, 96) ?? AppIcon(w.Exe), "\uE756", picked,
                    () => pick(choice, w),
                    $"{app} window “{w.Title}”{(w.ClaudeCode ? ", Claude Code" : "")}");
            });
    }

    private void ChooseOtherApp()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Ctrl+Enter will paste the picture into the app you choose",
            Filter = "Apps (*.exe)|*.exe",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        };
        if (dialog.ShowDialog(this) != true) return;
        // Added to the extra apps so the picker keeps offering it even when it isn't running.
        Paste.ExtraApps = [.. Paste.ExtraApps, dialog.FileName];
        Paste.Choice = new TormeTec.Core.SendTo(TormeTec.Core.SendTo.Kind.App, dialog.FileName);
        RefreshSendButton();
    }

    // The share session behind this window's share card; it leaves when the window closes.
    public TormeTec.App.Share.ShareSession? Share => share;
    private void SetUpShare()
    {
        var card = new TormeTec.App.Share.ShareCard();
        // The session is given lambdas so it reads the current controller and welcome state when
        // called, not the ones at setup.
        share = new TormeTec.App.Share.ShareSession(() => Controller, () => IsWelcome, card);
        card.Toggled += on => share.SetOn(on);
        card.CopyClicked += () => share.Copy();
        card.OpenClicked += () => share.Open();
        PlaceShareCard(card);
        share.ShotShown += ShowShotCards;
        Loaded += (_, _) => share.Follows(1.2);
        Closing += (_, _) => share.Leaving();
        TormeTec.App.History.Recents.EntryUntrashed += OnEntryUntrashed;
        // Recents' event is static, so it is unhooked on close. Otherwise the closed window would
        // still be called and kept alive.
        Closed += (_, _) => TormeTec.App.History.Recents.EntryUntrashed -= OnEntryUntrashed;
    }
    // Told on every trash: the share session says which of its cards went with the shots.
    private void ShareDeleting(System.Collections.Generic.IReadOnlyList<string> ids)
    {
        // Replaced on every trash, not added to, so only the latest trash's cards can come back.
        shareTrashed = Share?.Deleting(ids) ?? new();
    }
    // A shot put back: its card comes back with it.
    private void ShareRestoring(string entryId)
    {
        var key = TormeTec.App.Share.ShareSession.KeyOf(entryId);
        // Only this entry's key is passed. It is then dropped, so restoring the same entry again
        // brings nothing back.
        Share?.Restoring(shareTrashed.Where(k => k == key).ToList(), entryId);
        shareTrashed.Remove(key ?? "");
    }
    private void SetUpShared()
    {
        surface.Children.Add(sharedBar);
        sidebarRows.Children.Add(marksSlot);
        sharedBarHide.Tick += (_, _) =>
        {
            sharedBarHide.Stop();
            if (!sharedBarFirst) HideSharedBar();          // the first capture's bar stays until answered
        };
        TormeTec.App.Projects.Shared.Sharing.Changed += OnSharingChanged;
        TormeTec.App.Projects.Shared.Sharing.Invited += OnInvited;
        TormeTec.App.Projects.Shared.Sharing.HiddenChanged += OnHiddenChanged;
        // A joined-badge bubble still open when the window closes goes with it
        Closed += (_, _) =>
        {
            // The sharing events are static; unhooking here stops them reaching a closed window.
            TormeTec.App.Projects.Shared.Sharing.Changed -= OnSharingChanged;
            TormeTec.App.Projects.Shared.Sharing.Invited -= OnInvited;
            TormeTec.App.Projects.Shared.Sharing.HiddenChanged -= OnHiddenChanged;
            joinedBubble?.SetValue(System.Windows.Controls.Primitives.Popup.IsOpenProperty, false);
        };
        projectStrip.ShareAsked += id => ShareProject(id, false);
        projectStrip.CopyLinkAsked += id => CopyInviteLink(id);
        SetUpLive();
        SetUpDiscuss();
        SetUpFeedback();
        // Once loaded, the controller is hooked up and the window shows its people, comments and bar.
        Loaded += (_, _) =>
        {
            SharedControllerHooked();
            RefreshShared();
            // A pending invitation is offered on the newest canvas window
            if (TormeTec.App.Projects.Shared.Sharing.On && IsNewestCanvas
                && TormeTec.App.Projects.Shared.Sharing.Store.TakeOffer() is { } offer) OfferInvitation(offer);
        };
    }
    public void RefreshTilesForTest()
    {
        RefreshTiles();
    }
    public MarksByPerson? MarksCardForTest => marksSlot.Child as MarksByPerson;
    /// <summary>
    /// The last CanvasWindow in the application's window list.
    /// </summary>
    private bool IsNewestCanvas =>
        Application.Current?.Windows.OfType<CanvasWindow>().LastOrDefault() == this;
    // The open shot's id, or none.
    private string? OpenName => Controller.Markup.Shots.Count > 0
        ? TormeTec.Core.Markup.Uuid(Controller.Markup.Shots[0].Id) : null;
    // The gate for changing marks in a shared project: this person's account, their role and the
    // shot's reporter (this person when none is known); null when sharing's off, the shot isn't
    // shared, or this person isn't in the project.
    private (string name, TormeTec.Core.SharedMerge.Role role, string reporter)? SharedGate()
    {
        if (!TormeTec.App.Projects.Shared.Sharing.On
            || TormeTec.App.Projects.Shared.Sharing.Store is not { } store
            || OpenName is not { } name
            || store.ProjectOfShot(name) is not { } pid
            || store.ProjectById(pid) is not { You: { } you } project) return null;
        // With no known reporter, this person counts as the reporter.
        return (you.Acct, project.Role, store.Reporter(name) ?? you.Acct);
    }
    // Whether a mark is someone else's, hidden for this reader. Off while the per-person card is.
    // The hidden set is kept until the controller is hooked again.
    private bool IsHiddenMark(TormeTec.Core.Item item) =>
        Prefs.ShowMarksByPersonCard
        && SharedGate() is (_, _, var reporter)
        && TormeTec.App.Projects.Shared.Sharing.ProjectOfShot(OpenName) is { } pid
        && (hiddenNow ??= TormeTec.App.Projects.Shared.Sharing.Hidden(pid)) is { Count: > 0 } set
        && TormeTec.Core.SharedMerge.IsHidden(item, set, reporter);
    // The controller's sharing connections, set again whenever its project may have changed.
    private void SharedControllerHooked()
    {
        Controller.SharedGate = SharedGate;
        Controller.HiddenMark = IsHiddenMark;
        // Removed before being added, so hooking the same controller again doesn't call the
        // handler twice.
        Controller.MarksHeld -= SharedMarksHeld; Controller.MarksHeld += SharedMarksHeld;
        Controller.TextFinished -= TellMentioned; Controller.TextFinished += TellMentioned;
        // The project may differ now, so the cached hidden set is dropped.
        hiddenNow = null;
        LiveControllerHooked();
        DiscussControllerHooked();
    }
    // The gate held a change to someone else's mark back — say why.
    private void SharedMarksHeld() => Toast("Only its author, the shot’s reporter or the owner can change someone else’s mark");
    private void SharedChanged()
    {
        RefreshMarksByPerson();
        LiveAfterChange();
    }
    private void RefreshShared()
    {
        limitNote?.Refresh();
        // The shot that made the bar is no longer the open one: the bar goes so it doesn't offer a
        // name that isn't there any more.
        if (sharedBarName is { } barName && barName != OpenName) HideSharedBar();
        RefreshMarksByPerson();
        LiveAfterChange();
        RefreshDiscuss();
        sourceStrip.Sender = FeedbackSender();
    }
    // Who's marked here and the project it's in, or nothing: the card is off, this shot's not
    // shared, or only this person marked it. Unattributed marks count as the reporter's; hidden
    // people are listed with their hidden flag.
    public (string project, List<MarksByPerson.Person> people)? MarksByPersonNow()
    {
        if (!Prefs.ShowMarksByPersonCard
            || SharedGate() is not (var self, _, var reporter)
            || TormeTec.App.Projects.Shared.Sharing.ProjectOfShot(OpenName) is not { } pid) return null;
        var counts = new Dictionary<string, int>();   // marks per account
        // Redactions are nobody's marks and aren't counted.
        foreach (var i in Controller.Markup.Items.Where(i => i.Kind != ItemKind.Redaction))
        {
            var who = i.By ?? reporter;
            counts[who] = counts.GetValueOrDefault(who) + 1;
        }
        // With 3 marks all this person's, there is no card. With 2 of theirs and 1 unattributed
        // one whose reporter is someone else, there is a card.
        if (!counts.Keys.Any(a => a != self)) return null;
        var hidden = TormeTec.App.Projects.Shared.Sharing.Hidden(pid);
        // Never the raw account as the shown name; you first, then by name.
        var list = counts
            .Select(c => {
                var m = TormeTec.App.Projects.Shared.Sharing.Store.Person(c.Key, pid);
                // A person the store doesn't know shows as "Someone" with no email.
                return new MarksByPerson.Person(c.Key, m?.ShownName ?? "Someone", m?.Email ?? "", c.Key == self, c.Value, hidden.Contains(c.Key)); })
            .OrderBy(p => p.You ? 0 : 1).ThenBy(p => p.Name, StringComparer.CurrentCulture).ToList();
        return (pid, list);
    }
    private void RefreshMarksByPerson()
    {
        var now = MarksByPersonNow();
        // The same people (order, hidden flags and all) need no new card—rebuilding each time read
        // as a flicker.
        if (marksSlot.Child is MarksByPerson current && now is { } n && current.Same(n.project, n.people)) return;
        marksSlot.Child = now is { } d ? new MarksByPerson(d.project, d.people) : null;
    }
    // A capture into a shared project says what happened.
    private void SharedFirstSave(string id)
    {
        TormeTec.App.Projects.Shared.SignInNudge.Captured(this, false);
        if (TormeTec.App.Projects.Shared.Sharing.Captured(id) is not { } project) return;
        if (TormeTec.App.History.Recents.ShelfName(id) is not { } shelf) return;
        if (project.IsFeedback)
        {
            // A feedback capture is confirmed once the window has settled.
            Dispatcher.BeginInvoke(
                priority: System.Windows.Threading.DispatcherPriority.Background,
                method: new Action(() => ConfirmFeedback([shelf], project)));
            return;
        }
        var first = TormeTec.App.Projects.Shared.Sharing.Store.FirstCaptureHere(project.Id);
        var shows = TormeTec.Core.CaptureBar.After(
            TormeTec.App.Projects.Shared.Sharing.Store.IsDraft(shelf), TormeTec.Core.CaptureBar.CapturedBar);
        // When TellNow says so, the project is marked as told, whether or not a bar follows.
        if (TormeTec.Core.CaptureBar.TellNow(shows, first)) TormeTec.App.Projects.Shared.Sharing.Store.ToldAbout(project.Id);
        // No bar for this capture: only logged.
        if (shows == TormeTec.Core.CaptureBar.Shows.Nothing) { AppLog.Write($"shared: captured into a shared project, no bar (d9dc1d6)"); return; }
        ShowSharedBar(shelf, project, first);
    }
    // The bar over the shot: which shared project it landed in, how many people see it, and a way
    // back out. The first capture gets three buttons and stays; later ones get two and hide by timer.
    private void ShowSharedBar(string name, TormeTec.Core.SharedProjects.Project p, bool first)
    {
        // A draft gets the draft bar instead, and sharedBarName stays as it was.
        if (TormeTec.App.Projects.Shared.Sharing.Store?.IsDraft(name) ?? false)
        {
            ShowDraftBar(name, p);
            return;
        }
        sharedBarName = name;
        sharedBarFirst = first;
        // A project with one member reads "just you so far".
        var people = p.Members.Count == 1 ? "just you so far" : $"{p.Members.Count} people";
        var ink = new SolidColorBrush(MediaColor.FromRgb(89, 74, 18));
        var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        if (first)
        {
            words.Children.Add(new TextBlock
            {
                Text = "This screenshot is now in " + p.Name + ", a shared project",
                FontWeight = FontWeights.SemiBold, Foreground = ink, TextWrapping = TextWrapping.Wrap,
            });
            words.Children.Add(new TextBlock
            {
                Text = "Everyone in it can see it (" + people + "). Nothing to do, unless it should stay yours alone.",
                FontSize = 11.5, Foreground = ink, Opacity = 0.8, TextWrapping = TextWrapping.Wrap,
            });
        }
        else
        {
            words.Children.Add(new TextBlock
            {
                Text = "Shared with " + p.Name + " · " + people,
                FontWeight = FontWeights.SemiBold, Foreground = ink, TextWrapping = TextWrapping.Wrap,
            });
        }
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(CardInset, 0, 0, 0),
        };
        if (first)
        {
            buttons.Children.Add(PillButton("Keep private", KeepPrivate, false));
            buttons.Children.Add(PillButton("Delete  Ctrl+Z", UndoShared, false));
            buttons.Children.Add(PillButton("Got it", () =>
            {
                TormeTec.App.Projects.Shared.Sharing.Store?.ToldAbout(p.Id);
                HideSharedBar();
            }, true));
        }
        else
        {
            buttons.Children.Add(PillButton("Undo  Ctrl+Z", UndoShared, true));
            buttons.Children.Add(PillButton("Keep private", KeepPrivate, false));
        }
        // The buttons are docked right and must be added before the words, so the words, as the
        // last child, fill the rest of the row.
        var row = new DockPanel();
        DockPanel.SetDock(buttons, Dock.Right);
        row.Children.Add(buttons);
        row.Children.Add(words);
        sharedBar.Child = row;
        sharedBar.Visibility = Visibility.Visible;
        // Stopped first so a previous bar's timer can't hide this one early. The first capture's
        // bar never starts it.
        sharedBarHide.Stop();
        if (!first) sharedBarHide.Start();
    }
    private void HideSharedBar()
    {
        sharedBar.Visibility = Visibility.Collapsed;
        // With no name, UndoShared does nothing and RefreshShared has nothing to compare.
        sharedBarName = null;
        sharedBarHide.Stop();
    }
    /// <summary>
    /// The words of the bar while it shows, joined by spaces; empty when it is hidden.
    /// </summary>
    public string SharedBarText =>
        sharedBar.Visibility == Visibility.Visible && sharedBar.Child is DockPanel row
            ? string.Join(" ", row.Children.OfType<StackPanel>()
                .SelectMany(s => s.Children.OfType<TextBlock>())
                .Select(t => t.Text))
            : "";
    public List<string> SharedBarButtons =>
        sharedBar.Child is DockPanel row
            ? row.Children.OfType<StackPanel>()
                .SelectMany(s => s.Children.OfType<Button>())
                .Select(b => (string)b.Content)
                .ToList()
            : new List<string>();
    // Takes the shot back out of the shared project: deleted when the project lets it go, else kept
    // private.
    public void UndoShared()
    {
        // With no bar name, there is no shot to undo.
        if (sharedBarName is not { } name) return;
        HideSharedBar();
        if (TormeTec.App.Projects.Shared.Sharing.Store?.Undo(name) ?? false)
        {
            // The open entry is trashed only when it is the shot that was undone.
            if (EntryId is { } id && TormeTec.App.History.Recents.ShelfName(id) == name) TrashEntries([id]);
            Toast("Not shared: deleted");
            return;
        }
        KeepPrivateNamed(name);
    }
}

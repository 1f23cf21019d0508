using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using TormeTec.App.Capture;
using TormeTec.App.History;
using TormeTec.App.Projects.Shared;
using TormeTec.App.Share;
using TormeTec.App.Sync;
using TormeTec.App.Talk;
using TormeTec.Core;
using static TormeTec.Core.Shelves;


namespace TormeTec.App.Canvas;

internal sealed partial class CanvasWindow : Window, ITalkView
{
    // Public because other windows ask which open canvas a fresh screenshot
    // goes on.
    public static CanvasWindow Open()
    {
        // A minimised editor doesn't count as on screen.
        bool OnScreen(CanvasWindow w) =>
            w.IsLoaded && w.IsVisible && w.WindowState != WindowState.Minimized;

        // Most recently activated wins; otherwise the last one on screen.
        var tracked = lastActive;
        if (tracked != null && OnScreen(tracked)) return tracked;

        var app = Application.Current;
        return app == null ? null :
            app.Windows.OfType<CanvasWindow>().LastOrDefault(OnScreen);
    }

    public void KeepPrivate()
    {
        var name = sharedBarName;
        if (name != null) KeepPrivateNamed(name);
    }

    void KeepPrivateNamed(string name)
    {
        HideSharedBar();
        var folder = Sharing.Store?.KeepPrivate(name);
        if (folder != null) Syncing.Client?.Saved(folder);
        Sharing.Nudge(0.3);
        Toast("Kept private: it’s only in your shots now");
        Organised();
    }

    // Undo only while the offer is still on screen, and only if the screenshot
    // is still ours to take back.
    bool SharedUndoKey() =>
        sharedBar.Visibility == Visibility.Visible && sharedBarName != null &&
        Sharing.Store?.IsPending(sharedBarName) == true;

    // A screenshot lands on a project's tile. Only what actually crosses is
    // counted, so a shot already in the project is no one's news.
    bool DropOnShared(IReadOnlyList<string> ids, string project)
    {
        // Feedback is a landing zone for the signed-in, not a room to share:
        // someone without an account is asked, warmly, to get one first.
        if (SharedProjects.IsFeedback(project) && !Sharing.IsShared(project))
        {
            Toast("Sign in to send feedback to the TormeTec team.");
            return true;
        }
        if (!Sharing.IsShared(project)) return false;
        var p = Sharing.Store.ProjectById(project);
        if (p == null) return false;
        var store = Sharing.Store;
        var items = ids
            .Select(id => (id, name: Recents.ShelfName(id)))
            .Where(x => x.name != null && store.ProjectOfShot(x.name) != p.Id)
            .Select(x => (x.id, name: x.name!))
            .ToList();
        var held = items
            .Where(s => store.ProjectOfShot(s.name) != null && !store.CanTakeOut(s.name))
            .Select(s => s.name)
            .ToList();
        var safe = items.Where(s => !held.Contains(s.name)).ToList();
        if (safe.Count == 0)
        {
            // Nothing to share: beep, or say what is held back.
            if (held.Count == 0) SystemSounds.Beep.Play();
            else HeldBack(held);
            return true;
        }
        var leaving = safe
            .Where(s => store.ProjectOfShot(s.name) != null)
            .Select(s => s.name)
            .ToList();
        var asked = "projects.dropAsked." + p.Id;
        if (p.IsFeedback)
        {
            if (FeedbackConfirm.Ask(this, safe.Count, dropping: true) != default)
                return true;
        }
        else if (!Prefs.Flag(asked, false))
        {
            var what = safe.Count == 1 ? "it" : "them";
            var people = p.Members.Count == 1
                ? $"Everyone you invite to {p.Name} will see {what}."
                : $"{p.Members.Count} people will see {what}.";
            var choice = MessageBox.Show(this,
                $"{people} Redactions are burned in first.\n\nYes: share. No: share, and don’t ask again for {p.Name}.",
                safe.Count == 1 ? $"Share this shot with {p.Name}?" : $"Share {safe.Count} shots with {p.Name}?",
                MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (choice == MessageBoxResult.Cancel) return true;
            if (choice == MessageBoxResult.No) Prefs.SetFlag(asked, true);
        }
        SaveToHistory(true);
        ShelfStore.Move(safe.Select(s => s.name).ToList(), null);
        Toast(p.IsFeedback
            ? TormeTec.Core.FeedbackWords.Sent(safe.Count)
            : safe.Count == 1 ? $"Shared with {p.Name}" : $"{safe.Count} shots shared with {p.Name}");
        var gone = leaving.Count == 0 ? new List<string>() : store.TakeOut(leaving, p.Id, false);
        store.Add(safe.Where(s => !leaving.Contains(s.name)).ToList(), p.Id);
        Sharing.Nudge(0.5);
        if (gone.Count > 0) Gone(gone, false);
        if (held.Count > 0) Later(1.6, () => HeldBack(held));
        return true;
    }

    // Turn a project into a shared one: create it remotely, carry its shots over,
    // then open its invite card. With thenCopyLink, the invite link is copied instead.
    public async void ShareProject(string id, bool thenCopyLink = false)
    {
        if (Sharing.IsShared(id))
        {
            if (thenCopyLink) await CopyInviteLink(id);
            else InviteCard.Open(this, id, theme.Dark);
            return;
        }
        var p = ShelfStore.Projects.FirstOrDefault(b => b.Id == id);
        if (p == null) return;
        if (!Sharing.On)
        {
            MessageBox.Show(this,
                "Shared projects live on tormetec.app, so the people you invite see them on their "
                + "computers. Use Connect with Google in Settings > Account, then share again.",
                "Connect with Google to share " + p.Name, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var shots = ShelfStore.Filed.Where(f => f.Value == id).Select(f => f.Key).ToHashSet();
        if (MessageBox.Show(this,
                $"{p.Name} becomes a shared project: the people you invite see its "
                + (shots.Count == 1 ? "shot" : $"{shots.Count} shots") + ", with their notes and where they "
                + "were taken. Redactions are burned in before upload. New screenshots taken while it’s open are shared too, "
                + "with a few seconds to undo.",
                "Share " + p.Name + "?", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;
        try
        {
            SaveToHistory(true);      // shots still on the panel must be in the folders being uploaded
            var entries = Recents.Entries()
                .Select(e => (id: e.Id, name: Recents.ShelfName(e.Id)))
                .Where(x => x.name != null && shots.Contains(x.name!))
                .Select(x => (x.id, name: x.name!))
                .ToList();
            var p2 = await MakeShared(p, entries);
            if (p2 == null) return;
            if (thenCopyLink) await CopyInviteLink(p2.Id);
            else InviteCard.Open(this, p2.Id, theme.Dark);
        }
        catch (ProjectsFailure f) { Toast(f.Text); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            Toast($"Couldn’t share {p.Name}");
        }
    }

    // The invite link goes on the clipboard; a project not yet shared is shared first.
    public async Task<string> CopyInviteLink(string id)
    {
        if (!Sharing.IsShared(id)) { ShareProject(id, thenCopyLink: true); return null; }
        try
        {
            var link = await Sharing.Store.InviteLink(id);
            if (link == null) { Toast("Couldn’t make an invite link"); return null; }
            Shares.CopyText(link);
            Toast("Invite link copied — people who join can add and mark up shots");
            return link;
        }
        catch (ProjectsFailure f) { Toast(f.Text); return null; }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        { Toast("Couldn’t make an invite link"); return null; }
    }

    // Ask about a project someone invited you to, right there on the canvas.
    public void OfferInvitation(SharedProjects.Invitation i)
    {
        if (!this.IsVisible) return;
        // Joined, or answered on the web between the check and the showing:
        // nothing to say.
        if (Sharing.Store?.IsMember(i.Project) == true) return;
        if (Sharing.Store?.Answered(i.Project) == true)
        {
            AppLog.Write("projects: an invitation answered elsewhere meanwhile, not shown");
            return;
        }
        joinedBubble?.SetValue(Popup.IsOpenProperty, false);
        // Already asking about one: the next invitation waits until that sheet is
        // answered, then asks about itself, so several at once never stack.
        if (OpenJoinSheet() is JoinSheet busy)
        {
            busy.Closed += (_, _) => OfferInvitation(i);
            return;
        }
        JoinSheet.ForInvitation(this, i, Joined, OpenSharedProject);
    }

    // The JoinSheet, if one is already open.
    static JoinSheet OpenJoinSheet() => Application.Current?.Windows
        .OfType<JoinSheet>().FirstOrDefault(w => w.IsVisible);

    // Show a shared project's shots.
    internal void OpenSharedProject(string id)
    {
        ShelfStore.Current = id;
        ShelfStore.Showing = ShelfStore.View.Shots;
        Organised();
        OpenTopIfGone();
    }

    // Joined from the sheet: put its tile first, open it, and say so on the tile.
    public void Joined(string id)
    {
        ProjectStrip.PutFirst(id);
        OpenSharedProject(id);
        var p = Sharing.Store?.ProjectById(id);
        if (p == null) return;
        Sharing.Nudge(0);
        ShowJoinedBubble(id, p);
    }

    // "You joined" on the tile. The app's own toast is what a closed window sees.
    void ShowJoinedBubble(string id, SharedProjects.Project p)
    {
        var others = p.Members.Count;
        ShowProjectTip(id,
            "You joined " + p.Name,
            "It lives here, on the left. " + (others == 1 ? "Its shots" :
                $"Its shots, shared with {others} people,") + " show when you click it; All shots keeps your own.",
            () => App.Toast($"You joined {p.Name}", 2));
    }

    // A fresh project's bubble on its tile, or just the toast when there is no
    // tile or the bubble was shown before.
    void ShowMadeTip(ProjectWizard.Made made, int moved, string toast)
    {
        if (!IsVisible || !projectStrip.IsVisible || projectStrip.TileOf(made.Id) == null
            || MadeTipShown(made.Id))
        {
            Toast(toast);
            return;
        }
        ShowProjectTip(made.Id,
            ProjectWizardText.MadeTipTitle(made.Name),
            ProjectWizardText.MadeTipBody(made.Invited, moved),
            () => Toast(toast),
            made: true);
    }

    // Seen before, said in full once: the flag that keeps a practised user
    // from meeting the same bubble on every project they make.
    internal static bool MadeTipShown(string id) => Prefs.Strings(MadeTipsKey).Contains(id);

    // Move the id to the end and keep the last 200.
    static void NoteMadeTip(string id) => Prefs.SetStrings(MadeTipsKey,
        Prefs.Strings(MadeTipsKey).Where(x => x != id).Append(id).TakeLast(200).ToList());

    internal static void ForgetMadeTipForTest(string id) =>
        Prefs.SetStrings(MadeTipsKey, Prefs.Strings(MadeTipsKey).Where(x => x != id).ToList());

    // A small bubble from a project's own tile, once no sheet, wizard or tour is
    // open over the window: it waits in 0.4s steps, and falls back to the toast
    // when the wait runs long or there is no tile to point at.
    private void ShowProjectTip(string id, string title, string body,
        Action fallback, bool made = false, double waited = 0)
    {
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            if (!IsVisible) { fallback(); return; }
            // A sheet is still open over the window (a blocking ownee, so it eats the
            // clicks either way): the bubble waits for it, then lands on its tile.
            if (OpenJoinSheet() != null || ProjectWizard.IsOpen || tour != null)
            {
                if (waited >= 60) { fallback(); return; }
                var later = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.4) };
                later.Tick += (_, _) => { later.Stop(); ShowProjectTip(id, title, body, fallback, made, waited + 0.4); };
                later.Start();
                return;
            }
            // The strip-less layout shows no tile: the toast is the fallback then.
            if (!projectStrip.IsVisible || projectStrip.TileOf(id) == null) { fallback(); return; }
            if (made)
            {
                if (MadeTipShown(id)) { fallback(); return; }
                // Said once for good, whether or not it is said here.
                NoteMadeTip(id);
                tipOpenedStrip = !projectStrip.Expanded;
                if (tipOpenedStrip)
                {
                    projectStrip.SetExpanded(true);
                    UpdateLayout();
                }
            }
            var tile = projectStrip.TileOf(id);
            if (tile == null) { fallback(); return; }   // the tile went meanwhile: no bubble
            joinedBubble?.SetValue(Popup.IsOpenProperty, false);
            joinedBubble = JoinedBubble(tile, title, body);
            AppLog.Write("projects: a bubble on the tile (" + (made ? "made" : "joined") + ")");
        }));
    }

    // The title of the bubble on a project's tile, while it is open.
    public string JoinedBubbleTitle
    {
        get
        {
            if (joinedBubble is { IsOpen: true, Child: Border { Child: StackPanel s } }
                && s.Children[0] is TextBlock t)
                return t.Text;
            return null;
        }
    }

    // For tests: the bubble's outer border and the tile it has claimed, however
    // its wrapper is styled.
    internal (FrameworkElement card, FrameworkElement tile) ProjectTipForTest =>
        (joinedBubble is { IsOpen: true, Child: FrameworkElement card } ? card : null,
         joinedBubble?.PlacementTarget as FrameworkElement);

    internal void CloseProjectTipForTest()
    {
        joinedBubble?.SetValue(Popup.IsOpenProperty, false);
        if (tipOpenedStrip && projectStrip.Expanded) projectStrip.SetExpanded(false);
        tipOpenedStrip = false;
    }

    static Popup JoinedBubble(UIElement target, string title, string body)
    {
        var popup = new Popup
        {
            AllowsTransparency = true, StaysOpen = true,
            PopupAnimation = PopupAnimation.Fade,
            PlacementTarget = target, Placement = PlacementMode.Right,
        };
        var stack = new StackPanel { Margin = new Thickness(18, 14, 18, 14), MaxWidth = 300 };
        stack.Children.Add(new TextBlock
        {
            Text = title, FontSize = 18, FontWeight = FontWeights.Bold,
            Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap,
        });
        stack.Children.Add(new TextBlock
        {
            Text = body, FontSize = 13.5,
            Foreground = new SolidColorBrush(Color.FromRgb(209, 209, 214)),
            Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap,
        });
        var ok = new Button
        {
            Content = "Got it", Padding = new Thickness(16, 5, 16, 5),
            // Settings' own pill, so the bubble answers like the rest of this app.
            Style = SettingsWindow.PillFor(SettingsWindow.Palette.DarkLook, primary: true),
            FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0),
        };
        ok.Click += (_, _) => popup.IsOpen = false;
        stack.Children.Add(ok);
        popup.Child = new Border
        {
            Child = stack, CornerRadius = new CornerRadius(14),
            Background = new SolidColorBrush(Color.FromRgb(34, 34, 38)),
            Margin = new Thickness(8),   // shadow room past the card
            Effect = new DropShadowEffect { BlurRadius = 16, Opacity = .35, ShadowDepth = 3 },
        };
        popup.IsOpen = true;
        return popup;
    }

    // The note the last fresh copy showed.
    internal string LastFreshNote { get; private set; }

    void SetUpShell2()
    {
        ContentRendered += (_, _) => rendered = true;
    }

    public bool CopyFresh(string note = "Copied to clipboard")
    {
        using var flattened = Controller.Export();
        if (flattened == null) return false;
        Exporter.Copy(flattened);
        AppLog.Write($"copied fresh {flattened.Width}x{flattened.Height}");
        copied = true;
        LastFreshNote = note;
        Toast(note);
        return true;
    }

    // After a window was just put back on screen, let WPF paint it before the
    // image is copied.
    public void CopyFreshWhenShown()
    {
        if (rendered) CopyFreshNow();
        else ContentRendered += CopyFreshAfterRender;
    }

    internal void SaveForTest()
    {
        Save();
    }

    internal void KeyForTest(System.Windows.Input.Key key)
    {
        var source = PresentationSource.FromVisual(this);
        if (source == null) return;
        OnKey(this, new System.Windows.Input.KeyEventArgs(
            System.Windows.Input.Keyboard.PrimaryDevice, source, 0, key)
        {
            RoutedEvent = System.Windows.Input.Keyboard.KeyDownEvent,
        });
    }


    void SetUpShots()
    {
        Activated += (_, _) => lastActive = this;
        Closed += (_, _) =>
        {
            if (ReferenceEquals(lastActive, this)) lastActive = null;
        };
        // Dragging a screenshot from Explorer onto the editor opens it as a shot.
        AllowDrop = true;
        SetUpPdfHint();
        DragOver += (_, e) =>
        {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        };
        Drop += (_, e) =>
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
                DropWithPdfs(files);
            e.Handled = true;
        };
    }

    // "Take another shot": finish any text being typed, then select an area. The
    // new screenshot lands on this canvas.
    public void TakeAnotherShot()
    {
        Controller.FinishText();
        TormeTec.App.Capture.CaptureSession.AddShot(this, false, false, false);
    }

    // Step aside while the new screenshot is selected, so its own outline is what you see.
    public void StepAside()
    {
        Hide();
    }

    public void ShowAgain()
    {
        if (!IsVisible) Show();
        Activate();
        // The window comes back with keyboard focus, so a capture started from a menu moments
        // later still catches Escape to cancel.
        System.Windows.Input.Keyboard.Focus(view);
    }

    // The area a new shot sits in: the canvas width less chrome, and under the ribbon.
    Sz ShotArea() => new(Math.Max(view.ActualWidth - 120, 1), Math.Max(view.ActualHeight - 210, 1));

    // Add a fresh screenshot to this canvas, copying the result if asked.
    public Guid JoinShot(ShotImage image, Rct crop, bool copy = false)
    {
        ShowAgain();
        var id = Controller.AddShot(image, crop, ShotArea());
        AppLog.Write($"canvas: shot added, {Controller.Markup.Shots.Count} on this canvas");
        Note("Added to this canvas");
        if (copy) CopyFresh(JoinedAndCopied);
        FitAll();                    // the whole project in the window, not the size a new shot opens at
        OfferText(id);
        return id;
    }

    // Files dragged from Explorer onto the canvas become shots, the same as fresh screenshots.
    public int DropFiles(IEnumerable<string> files)
    {
        var (pictures, skipped) = TormeTec.App.Capture.Importer.FromFiles(files);
        foreach (var p in pictures)
            Controller.AddShot(new ShotImage(p.Image, p.PixelScale), new Rct(0, 0, p.Size.Width, p.Size.Height), ShotArea());
        // Fit them all in the window.
        if (pictures.Count > 0) FitAll();
        Note(pictures.Count == 0
            ? (skipped == 1 ? "TormeTec™ cannot read that image" : "TormeTec™ cannot read those images")
            : ImportRules.Summary(pictures.Count, skipped));
        AppLog.Write($"canvas: {pictures.Count} picture(s) dropped, {skipped} unreadable");
        return pictures.Count;
    }

    void Note(string text)
    {
        copied = false;
        Toast(text);
    }

    string StatusText() => copied ? "Copied" : "";
}

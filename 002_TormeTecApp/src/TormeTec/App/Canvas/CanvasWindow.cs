using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Controls = System.Windows.Controls;
using System.Windows.Media;
using TormeTec.Core;
using TormeTec.App.History;
using TormeTec.App.Projects.Shared;
using TormeTec.App.Share;
using TormeTec.App.Talk;
using SkiaSharp;

namespace TormeTec.App.Canvas;

sealed partial class CanvasWindow : Window, ITalkView
{
    bool saveFailed;
    /// <summary>Keeps the page in the recents. Nothing is kept from the welcome page, or while text is being
    ///   typed, unless it is only waiting for the first key.</summary>
    public void SaveToHistory(bool relist = true)
    {
        // Reset on every call so that OpenEntry reads the outcome of this save alone, including
        // the early returns.
        saveFailed = false;
        if (IsWelcome || (Controller.Editing is not null && !Controller.WaitingToType)) return;
        try
        {
            // When ResaveAsIs gives no id, a full save with a fresh thumbnail follows.
            var id = ResaveAsIs();
            if (id is null)
            {
                using (var thumb = Exporter.Render(Controller.Scene(false, true), Controller.AnnotationBounds(), 16))
                    id = Recents.Save(Controller.KeptMarkup, Controller.Images, thumb, EntryId, null, null, null, true);
            }
            if (id is null) return;
            NoteKept(id);
            // Read before EntryId is overwritten. Only the save that creates the entry logs and
            // runs SharedFirstSave.
            bool first = EntryId is null;
            EntryId = id;
            FollowLiveMarks();
            IndexOpenShots();
            if (first)
            {
                AppLog.Write("history: kept as " + id);
                SharedFirstSave(id);
            }
            // A pending ComingKey forces the reload even when relist is false, so the rail catches
            // up before RailComing is told it is done.
            if (relist || ComingKey is not null) rail.Reload(EntryId);
            if (ComingKey is not null)
            {
                RailComing.Done(ComingKey, true);
                ComingKey = null;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            saveFailed = true;
            AppLog.Write($"history: could not save ({e.GetType().Name}: {e.Message})");
        }
    }

    /// <summary>Open an earlier capture. The one on the page is kept first so nothing drawn is lost, then the
    ///   chosen one's drawing loads back for editing.</summary>
    public void OpenEntry(string id)
    {
        if (id == EntryId) return;
        using var span = Perf.Begin("open earlier capture");
        Controller.FinishText();
        // trashedOpen is set while the page shot has just been binned. Saving it here would write
        // it back into the recents.
        if (!trashedOpen)
        {
            // No relist here because the rail is reloaded further down on every path.
            SaveToHistory(false);
            // A failed save leaves the current shot open, so nothing drawn is dropped.
            if (saveFailed)
            {
                SystemSounds.Beep.Play();
                App.Say("Could not save this shot, so it stays open");
                rail.Reload(EntryId);
                return;
            }
        }
        share?.Leaving();
        autosave.Stop();
        if (Recents.Open(id) is not { } opened)
        {
            AppLog.Write("history: " + id + " would not open");
            rail.Reload(EntryId);
            return;
        }
        var (markup, images) = opened;
        // The old controller is unhooked before it is replaced, or its changes would still drive
        // this window.
        Controller.Changed -= ControllerChanged;
        // Colour and size carry over from shot to shot.
        Controller = new CanvasController(markup, images) { Color = Controller.Color, Size = Controller.Size };
        Controller.Changed += ControllerChanged;
        HookController();
        TalkControllerChanged();
        IsWelcome = false;
        EntryId = id;
        FollowLiveMarks();
        Sharing.Store?.Viewed(id);
        if (Sharing.Store is { } store && store.Unread(id) > 0)
            Dispatcher.BeginInvoke(DispatcherPriority.Background, () => store.MarkRead(id));
        copied = false;
        rail.Reload(EntryId);
        ShowSources();
        FitAll();
        Keyboard.Focus(view);
        AppLog.Write("history: opened " + id);
        share?.Follows(1.2);
    }

    void TrashEntries(IReadOnlyList<string> ids)
    {
        ShareDeleting(ids);
        // The shot on the page goes last: the page moves to a neighbour first, or to the empty page when
        // nothing is left.
        var page = EntryId is { } pid && ids.Contains(pid) ? pid : null;
        // The neighbour is picked while every id to be binned is still listed.
        var next = page is null ? null : Neighbour(ids);
        foreach (var id in ids)
        {
            // The page shot is skipped here and binned below, once the page has let go of it.
            if (id != page)
            {
                Recents.Trash(id);
                lastTrashed = id;
            }
        }
        if (page is not null)
        {
            // Autosave stops and EntryId is cleared before the page shot is binned, so nothing
            // writes into the binned entry.
            autosave.Stop();
            EntryId = null;
            FollowLiveMarks();
            Recents.Trash(page);
            lastTrashed = page;
            if (next is null)
            {
                ShowEmptyPage();
                return;
            }
            trashedOpen = true;
            // finally clears the flag even if opening throws, so later opens save as usual.
            try { OpenEntry(next); }
            finally { trashedOpen = false; }
        }
        // Reached when the page shot was not among those binned, or after moving to the neighbour.
        rail.Reload(EntryId);   // the page stays up, so the list must be brought to it
    }

    /// <summary>What the page shows once every shot has gone: the same card the first launch falls to.</summary>
    internal void ShowEmptyPage()
    {
        var (model, images) = FirstRun.WelcomeController();
        Controller.Changed -= ControllerChanged;
        Controller = model;
        Controller.Changed += ControllerChanged;
        HookController();
        TalkControllerChanged();
        IsWelcome = true;
        // A save after this starts a new entry.
        EntryId = null;             // So the next save starts a fresh entry rather than overwriting the binned one.
        FollowLiveMarks();
        copied = false;
        rail.Reload(null);
        FitAll();
        Keyboard.Focus(view);
        AppLog.Write("canvas: every shot gone, the empty page shows");
    }

    /// <summary>Shows the newest capture, else the welcome page.</summary>
    internal void ShowLatestOrEmpty()
    {
        if (Recents.Entries().FirstOrDefault() is { } latest) OpenEntry(latest.Id);
        else ShowEmptyPage();
    }

    public bool Copy()
    {
        // Counted before any early return, so a copy that produces no image still adds one.
        Copies++;               // counted whatever the outcome
        Capture.CaptureSession.CopyWasPressed = true;
        // Several picked shots copy as rows.
        if (rail.Picked.Count > 1)
        {
            Controller.FinishText();
            return CopyRows(rail.Picked).Count > 0;
        }
        using var image = Controller.Export();
        if (image is null) return false;
        Exporter.Copy(image);
        Telemetry.Record("copy");
        AppLog.Write($"copied {image.Width}x{image.Height}");
        copied = true;
        // Only a successful copy marks the shot as sent out.
        rail.MarkOut([EntryId]);
        Refresh();
        return true;
    }

    public void Adopt(string id)
    {
        EntryId = id;
        FollowLiveMarks();
        Sharing.Store?.Viewed(id);
        if (Sharing.Store is { } s && s.Unread(id) > 0)
            Dispatcher.BeginInvoke(DispatcherPriority.Background, () => s.MarkRead(id));
    }

    /// <summary>How often Copy ran, whatever came of it.</summary>
    internal static int Copies { get; private set; }

    /// <summary>What Save does: keep a rendering of the picked shots if any are, else the on-page one on the
    ///   Desktop. A failure beeps and says why.</summary>
    void Save()
    {
        if (SavePicked()) return;
        using var image = Controller.Export();
        if (image is null) return;
        string path;
        try { path = Exporter.Save(image, Exporter.Desktop, DateTime.Now); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            SystemSounds.Beep.Play();
            App.Say($"Could not save: {e.Message}");
            return;
        }
        AppLog.Write($"saved {Path.GetFileName(path)}");
        // Names the folder, not the file. For a path ending in …\Desktop\shot.png this says "Saved
        // to Desktop".
        App.Say($"Saved to {Path.GetFileName(Path.GetDirectoryName(path)!.TrimEnd(Path.DirectorySeparatorChar))}");
        Telemetry.Record("save");
        rail.MarkOut([EntryId]);
        Notice?.Invoke(path);
    }

    // Dragging the shot out as a file, the same rendering as the copy and the save.
    void DragOut()
    {
        using var image = Controller.Export();
        if (image is null) return;
        var path = Exporter.DragFile(image);
        var data = new DataObject(DataFormats.FileDrop, new[] { path });
        // MarkOut and the toast happen only if the drop target took the file.
        if (DragDrop.DoDragDrop(this, data, DragDropEffects.Copy) != DragDropEffects.None)
        {
            rail.MarkOut([EntryId]);
            Toast("Dropped");
        }
    }

    public IntPtr Handle => new System.Windows.Interop.WindowInteropHelper(this).Handle;

    public Rct PlacedFrom => placedFrom;

    #region Discussing

    /// <summary>Builds the slot, puts it under the share card, and joins everything that changes it.</summary>
    void SetUpDiscuss()
    {
        int at = sidebarRows.Children.IndexOf(shareSlot);
        // If shareSlot is not among the rows, IndexOf gives -1 and the slot is added at the end.
        sidebarRows.Children.Insert(at < 0 ? sidebarRows.Children.Count : at + 1, discussSlot);

        // The People card sits under the Shots title.
        if (railTitleRow.Parent is DockPanel bar)
        {
            DockPanel.SetDock(railPeople, Dock.Top);
            bar.Children.Insert(bar.Children.IndexOf(railTitleRow) + 1, railPeople);
        }
        railPeople.PeopleAsked += id => InviteCard.Open(this, id, theme.Dark);
        // A click opens that note's shot.
        railPeople.OpenAsked += OpenSharedEntry;
        railPeople.Filtered += Organised;

        presenceLater.Tick += (_, _) => { presenceLater.Stop(); rail.Reload(EntryId); };

        ShelfStore.Changed += ShelfsChanged;
        Sharing.Live.PresenceChanged += PresenceChanged;

        // ShelfStore and Sharing.Live are static. Leaving the handlers attached would keep a
        // closed window alive and still reacting.
        Closed += (_, _) =>
        {
            ShelfStore.Changed -= ShelfsChanged;
            Sharing.Live.PresenceChanged -= PresenceChanged;
            railPeople.Panel?.Close();
        };
    }

    /// <summary>Fills the slot for the shot on this page, or empties it while there is no discussion to show.
    ///   The old card is kept while it still matches, so a new message does not take a half-written reply away.</summary>
    void RefreshDiscuss()
    {
        RefreshMentionPeople();

        railPeople.Show(Sharing.On && ShelfStore.Showing == ShelfStore.View.Shots ? ShelfStore.Current : null);
        string? entry = Sharing.On && OpenName is { } name ? Sharing.Store.EntryOfShot(name) : null;
        // Not while the setting is off, unless the shot is feedback.
        if (entry is not null && !Prefs.ShowCommentsCard
            && !SharedProjects.IsFeedback(Sharing.Store.Entries.GetValueOrDefault(entry)?.Project))
            entry = null;
        // The slot slides only when the window is on screen, and switches without animation
        // otherwise.
        bool slid = IsLoaded && IsVisible;
        if (entry is null) { SidebarGlide.Show(discussSlot, false, slid); return; }

        // The card is rebuilt in place for the same entry, so a reply being typed survives.
        if (discussSlot.Child is DiscussionCard card && card.Entry == entry)
        {
            card.Apply(theme);
            card.Rebuild();
        }
        else discussSlot.Child = new DiscussionCard(entry, theme);
        SidebarGlide.Show(discussSlot, true, slid);
    }

    void DiscussControllerHooked() => Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(RefreshDiscuss));

    /// <summary>Opens a shared entry's shot, first switching the rail to its project when it shows another.</summary>
    public void OpenSharedEntry(string entry)
    {
        if (Sharing.Store is { } s && s.Entries.GetValueOrDefault(entry) is { } e
            && ShelfStore.Current != e.Project)
        {
            ShelfStore.Current = e.Project;
            ShelfStore.Showing = ShelfStore.View.Shots;
            Organised();
        }
        OpenEntry(entry);
    }

    /// <summary>The bar under the title while the open shot is a draft only the user sees, with its Share button.</summary>
    void ShowDraftBar(string name, SharedProjects.Project p)
    {
        sharedBarName = name; sharedBarFirst = true;
        var accent = new SolidColorBrush(Color.FromRgb(89, 74, 18));
        var copy = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        copy.Children.Add(new TextBlock { Text = p.IsFeedback ? "Not sent yet: only you see it" : "Draft: only you see it",
            FontWeight = FontWeights.SemiBold, Foreground = accent, TextWrapping = TextWrapping.Wrap });
        var side = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        var share = new System.Windows.Controls.Button
        {
            Content = p.IsFeedback ? "Send to the TormeTec Team…" : "Share with " + p.Name + "  Ctrl+Shift+S",
            Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(6, 0, 0, 0), FocusVisualStyle = KeyboardReach.Ring(6),
            Background = new SolidColorBrush(Color.FromRgb(240, 138, 36)), Foreground = Brushes.White, FontWeight = FontWeights.SemiBold,
        };
        share.Click += (_, _) => ShareDraft();
        side.Children.Add(share);
        var row = new DockPanel();
        DockPanel.SetDock(side, Dock.Right); row.Children.Add(side); row.Children.Add(copy);
        sharedBar.Child = row; sharedBar.Visibility = Visibility.Visible; sharedBarHide.Stop();
    }

    /// <summary>Shares the draft the page is showing with its project; feedback asks for confirmation first.</summary>
    public bool ShareDraft()
    {
        if (OpenName is not { } name || Sharing.Store is not { } store || !store.IsDraft(name)) return false;
        // Feedback goes through the confirmation instead.
        if (store.ProjectOfShot(name) is { } project && SharedProjects.IsFeedback(project)
            && store.ProjectById(project) is { } feedback)
        {
            ConfirmFeedback([name], feedback);
            return true;
        }
        // Saved first so the shared draft holds what is on the page now.
        SaveToHistory();
        store.ShareDraft(name);
        Sharing.Nudge(0.3);
        HideSharedBar();
        string? sharedInto = store.ProjectOfShot(name);
        Toast(sharedInto is not null && store.ProjectById(sharedInto) is { } sp1 ? "Shared with " + sp1.Name : "Shared");
        rail.Reload(EntryId);
        return true;
    }

    bool ShareDraftKey() => ShareDraft();

    public DiscussionCard? DiscussionForTest => SidebarGlide.IsShown(discussSlot) ? discussSlot.Child as DiscussionCard : null;
    internal FrameworkElement DiscussSlotForTest => discussSlot;
    internal Controls.StackPanel SidebarRowsForTest => sidebarRows;
    public RailPeople RailPeopleForTest => railPeople;
    public Rail RailForTest => rail;
    public void RefreshDiscussForTest() => RefreshDiscuss();
    #endregion

    void HookController()
    {
        Controller.Jolted += Jolt;
        Controller.OnlyShotBinned += () => { if (!RemoveOpenShot(false)) SystemSounds.Beep.Play(); };
        SharedControllerHooked();

        // The visible area is updated only once the view has been laid out with a width.
        if (view.ActualWidth > 0) UpdateVisible();
        UpdateEditControls();
    }

    void Toast(string text, double? lasting = null)
    {
        toast = text;
        AppLog.Write("toast: " + text);
        Capsule.Show(text, lasting);
        // The timer runs a quarter second longer than the capsule stays up, 1.15 s by default.
        toastTimer.Interval = TimeSpan.FromSeconds((lasting ?? 0.9) + 0.25);
        // Detach-then-attach keeps exactly one ToastDone handler however many toasts are shown.
        toastTimer.Stop(); toastTimer.Tick -= ToastDone; toastTimer.Tick += ToastDone;
        toastTimer.Start(); Refresh();
    }
    void ToastDone(object? sender, EventArgs e) { toastTimer.Stop(); toast = null; Refresh(); }

    static bool Is(Key key, params Key[] any) => any.Contains(key);
    bool EditKey(Key key, bool ctrl, bool shift, bool alt)
    {
        bool plus = Is(key, Key.OemPlus, Key.Add), minus = Is(key, Key.OemMinus, Key.Subtract);
        bool one = Is(key, Key.D0, Key.NumPad0);

        // Zoom: Ctrl+Alt+= or Ctrl+Alt+- about the canvas's middle, Ctrl+Alt+0 to see all again.
        const double zoomStep = 1.25;
        // Ctrl+Alt is tested before Ctrl alone, or the Ctrl branch would take these keys.
        if (ctrl && alt)
        {
            if (one) FitAll();
            else if (plus || minus) ZoomTo(zoom * (plus ? zoomStep : 1 / zoomStep), new Point(view.ActualWidth / 2, view.ActualHeight / 2));
            else return false;
            return true;
        }
        if (ctrl)
        {
            if (one)
            {
                // Ctrl+0: back to the window's own size, or fit all when it already is.
                if (Math.Abs(uiScale - 1) < 0.0005) FitAll();
                else ScaleWindow(1);
            }
            else if (plus || minus)
            {
                ScaleWindow(plus);
            }
            else if (Is(key, Key.D1, Key.NumPad1))
            {
                // Ctrl+1: the capture at the window's scale, about the canvas's middle.
                ZoomTo(uiScale, new Point(view.ActualWidth / 2, view.ActualHeight / 2));
            }
            else if (key == Key.E)
            {
                if (CombinePicked() == 0) SystemSounds.Beep.Play();
            }
            else if (key == Key.P)
            {
                PrintKey();
            }
            else if (key == Key.V)
            {
                if (!PasteKey()) SystemSounds.Beep.Play();
            }
            else if (key == Key.D)
            {
                if (!DuplicateAnything()) SystemSounds.Beep.Play();
            }
            else return false;
            return true;
        }
        bool aligned = shift || alt;
        int step = shift ? 10 : 1;
        switch (key)
        {
            // Up/Down: the next capture without a modifier; otherwise the selection moves, or the crop when
            // nothing is selected.
            case Key.Up: case Key.Down:
                if (!aligned)
                {
                    // Returns true even at the end of the list, so the arrow is not handled a
                    // second time elsewhere.
                    if (rail.Step(EntryId, key == Key.Up ? -1 : 1) is { } newer) OpenEntry(newer);
                    return true;
                }
                int direction = key == Key.Up ? -1 : 1;
                if (Controller.Selected.Count > 0) Controller.Nudge(0, direction * step);
                else Controller.NudgeCrop(0, direction, shift);
                return true;
            case Key.Left: case Key.Right:
                if (Controller.Selected.Count == 0)
                    return Controller.NudgeCrop(key == Key.Left ? -1 : 1, 0, shift);
                if (alt)
                {
                    Controller.Nudge(key == Key.Left ? -step : step, 0);
                    return true;
                }
                // With a selection and no Alt, Left and Right return false and are left to other
                // handlers.
                break;
        }
        return false;
    }

    void ScaleWindow(bool larger)
    {
        double next = UIScale.Step(uiScale, larger);
        // At either end of the range, Step gives back the same scale. That beeps instead of
        // showing a toast that changes nothing.
        if (Math.Abs(next - uiScale) < 0.0005)
        {
            SystemSounds.Beep.Play();
            return;
        }
        ScaleWindow(next);
    }

    /// <summary>Sets the window scale, keeps it for next time and keeps the same part of the capture in the middle,
    ///   or everything on screen when it all was.</summary>
    public void ScaleWindow(double scale)
    {
        scale = UIScale.Clamp(scale);
        if (Math.Abs(scale - uiScale) < 0.0005) return;
        bool wasFitted = fitted;
        // The document point at the middle of the view is read before the scale changes, while pan
        // and zoom still describe what the user sees.
        Pt middle = ToDoc(new Point(view.ActualWidth / 2, view.ActualHeight / 2));
        uiScale = scale;
        Prefs.UIScale = scale;
        ApplyScale();
        Toast("Size " + UIScale.Percent(scale));
        AppLog.Write("canvas: window scale " + UIScale.Percent(scale));
        // Runs at Loaded priority so that view.ActualWidth and ActualHeight already reflect the
        // layout after ApplyScale.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (wasFitted)
            {
                FitAll();
                return;
            }
            // Puts the saved middle back in the centre. With middle.X 500, width 800 and zoom 2,
            // pan.X becomes 500 − 200 = 300.
            pan = new Pt(middle.X - view.ActualWidth / 2 / zoom, middle.Y - view.ActualHeight / 2 / zoom);
            UpdateVisible();
            Refresh();
        });
    }

    public double WindowScale => uiScale;

    internal bool PressForTest(Key key, bool ctrl = false, bool shift = false, bool alt = false)
        => ToolKey(key, ctrl, alt) || EditKey(key, ctrl, shift, alt);

    internal double BarScaleForTest
        => Content is DockPanel panel && panel.Children.OfType<FrameworkElement>()
            .FirstOrDefault(f => f != surface)?.LayoutTransform is ScaleTransform s ? s.ScaleX : 1;

    /// <summary>Scales everything in the window but the canvas surface by the window scale.</summary>
    void ApplyScale()
    {
        if (Content is not DockPanel panel) return;
        foreach (UIElement element in panel.Children)
            if (element is FrameworkElement child && child != surface)
                child.LayoutTransform = Math.Abs(uiScale - 1) < 0.0005 ? Transform.Identity : new ScaleTransform(uiScale, uiScale);
        Refresh();
    }

    void Jolt(Pt dir)
    {
        // Respects the system setting that turns client-area animation off.
        if (!SystemParameters.ClientAreaAnimation) return;
        var start = DateTime.UtcNow;
        double[] values = { 0, 1, -0.5, 0.22, 0 }, times = { 0, 0.2, 0.5, 0.78, 1 };
        joltTimer?.Stop();
        // The timer ticks about 120 times a second. A new jolt stops the running one first, so two
        // timers never write jolt at once.
        joltTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(8.333333333333334) };
        joltTimer.Tick += (_, _) =>
        {
            // t runs from 0 to 1 over 340 ms and is capped at 1, so the last tick lands exactly on
            // the final keyframe.
            double t = Math.Min(1, (DateTime.UtcNow - start).TotalSeconds / 0.340);
            // The index of the keyframe at or before t. FindLastIndex gives -1 only if no time is
            // ≤ t, and times[0] is 0, so Max(0) guards that.
            int previous = Math.Max(0, Array.FindLastIndex(times, x => x <= t));
            int next = Math.Min(times.Length - 1, previous + 1);
            double span = next == previous ? 1 : (t - times[previous]) / (times[next] - times[previous]);
            // Eases each segment out. Halfway through a segment, span 0.5 becomes 0.75. At 0.1 s,
            // t is about 0.29, which lies in the first segment at 0.5 of its way and eases to
            // 0.75, so the offset is 7 × 0.75 = 5.25 along dir.
            span = 1 - (1 - span) * (1 - span);                       // each stage settles, not rebounds
            double value = values[previous] + (values[next] - values[previous]) * span;
            jolt = new Vector(dir.X * 7 * value, dir.Y * 7 * value);
            if (t >= 1) { jolt = default; joltTimer?.Stop(); }
            view.InvalidateVisual();
        };
        joltTimer.Start();
    }
}

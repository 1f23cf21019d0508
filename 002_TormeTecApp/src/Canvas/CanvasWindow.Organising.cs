using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using TormeTec.App.Canvas;
using TormeTec.App.History;
using TormeTec.App.Plans;
using TormeTec.App.Projects.Shared;
using TormeTec.App.Sync;
using TormeTec.Core;

namespace TormeTec.App.Canvas;

internal sealed partial class CanvasWindow
{
    private const double RailIndent = 24;   // how far the rail's title, chips, people and timing sit in from its left edge

    private void StyleRailTitle()
    {
        // The words are meant to read: heading above, guidance underneath.
        railTitle.FontSize = 15;
        railTitle.FontWeight = FontWeights.SemiBold;
        railTitle.FontFamily = Theme.Ui;
        railTitle.TextWrapping = TextWrapping.Wrap;
        railTitle.VerticalAlignment = VerticalAlignment.Center;
        railTitleRow.MinHeight = 22;
        railTitleRow.Margin = new(RailIndent, 20, 18, 0);
        railEmpty.FontSize = 12;
        railEmpty.FontFamily = Theme.Ui;
        // The empty-state text sits 2 further in than the title.
        railEmpty.Margin = new(RailIndent + 2, 34, 20, 0);
        tagChips.Margin = new(RailIndent, CardInset, 18, 0);
        railPeople.Margin = new(RailIndent, 4, 18, 0);
        rail.Margin = new(CardInset, CardInset, 4, CardInset);
    }

    /// <summary>The grip for the line where the rail meets the canvas: a thin mark that
    /// lights up under the mouse and while it is dragged.</summary>
    private static ControlTemplate EdgeTemplate()
    {
        var visuals = new FrameworkElementFactory(typeof(Grid));
        // A transparent brush, unlike none at all, still takes the mouse. The whole width of the
        // edge can be grabbed, not just the 4-wide mark.
        visuals.SetValue(Panel.BackgroundProperty, Brushes.Transparent);
        var grip = new FrameworkElementFactory(typeof(Border), "grip");
        grip.SetValue(WidthProperty, 4.0);
        grip.SetValue(HeightProperty, 44.0);
        grip.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
        grip.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        grip.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        grip.SetValue(Border.BackgroundProperty, Theme.B(Color.FromArgb(51, 128, 128, 128)));
        visuals.AppendChild(grip);
        var template = new ControlTemplate(typeof(Thumb)) { VisualTree = visuals };
        // The same setter serves both triggers, so the mark lights up on hover or drag, and stays
        // lit while dragging even if the mouse leaves it.
        foreach (var showing in new[] { UIElement.IsMouseOverProperty, Thumb.IsDraggingProperty })
        {
            var trigger = new Trigger { Property = showing, Value = true };
            trigger.Setters.Add(new Setter(Border.BackgroundProperty, Theme.B(RailLook.Accent), "grip"));
            template.Triggers.Add(trigger);
        }
        return template;
    }

    private void ApplyRailLook(Theme t, bool mica)
    {
        // Under mica the host is left transparent. Otherwise it gets the theme's window colour.
        var glass = mica ? Brushes.Transparent : Theme.B(RailLook.Window(t));
        // RailHost is tried first so that it is painted as well as given its background.
        if (rail.Parent is RailHost host)
        {
            host.Background = glass;
            host.Paint(t, mica);
        }
        else if (rail.Parent is Panel panel) { panel.Background = glass; }
        railTitle.Foreground = Theme.B(RailLook.Label(t));
        railEmpty.Foreground = Theme.B(RailLook.Secondary(t));
        railCard.Apply(t);
        projectStrip.Apply(t);
        tagChips.Dark = t.Dark;
        projectStrip.Background = glass;
        sourceStrip.Apply(t);
        timing.Margin = new(RailIndent, 4, 18, 16);
        ShowSearchState();
    }

    internal FrameworkElement SearchPillForTest => searchPill;
    internal TextBlock SearchHintForTestBlock => searchHint;

    internal TextBlock RailTitleForTest => railTitle;
    internal TextBlock RailEmptyForTest => railEmpty;
    internal FrameworkElement RailTitleRowForTest => railTitleRow;

    /// <summary>Put the keyboard focus in the search box.</summary>
    internal void FocusSearchForTest() => railSearch.Focus();

    /// <summary>Lay the rail out without waiting on the window's own layout passes.</summary>
    internal void ApplyRailForTest() => ApplyRail(true);

    /// <summary>True while picked shots are being saved, so a second click does not
    /// start another run.</summary>
    internal bool SavingPicked { get; private set; }

    /// <summary>How long the slowest shot took to draw during the last save.</summary>
    internal TimeSpan SavePickedLongestDraw { get; private set; }

    /// <summary>
    /// Save the shots the rail has picked into the given folder, or onto the desktop.
    /// Returns false (leaving a one-shot pick to "Save As ▾") when fewer than two are
    /// picked; true otherwise, even when nothing could be saved, so a failed save is
    /// reported instead of quietly dropped.
    /// </summary>
    internal bool SavePicked(string? folder = null, Action<List<string>>? done = null)
    {
        List<string> picked = rail.Picked;
        // With one pick, returning false leaves the shot to the single-shot save.
        if (picked.Count < 2) return false;
        // A click during a run still counts as handled and returns true, so no second run starts.
        if (SavingPicked) { System.Media.SystemSounds.Beep.Play(); return true; }
        Controller.FinishText();
        folder ??= Exporter.Desktop;
        List<string> ids = rail.Ids;
        // Duplicate picks save once, and the rest follow the rail's order. For example, picked [c,
        // a, c] with rail [a, b, c] gives [a, c]. An id the rail no longer lists has IndexOf -1
        // and sorts first.
        List<string> jobs = picked.Distinct().OrderBy(ids.IndexOf).ToList();
        if (jobs.Count == 0) { System.Media.SystemSounds.Beep.Play(); return true; }
        string place = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar));
        // A drive root such as "C:\" trims to a name-less path. The toast then shows the whole
        // folder instead.
        if (string.IsNullOrEmpty(place)) { place = folder; }
        // The folder is made before SavingPicked is set, so a failure here reports and returns
        // without leaving the flag raised.
        try { Directory.CreateDirectory(folder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            System.Media.SystemSounds.Beep.Play();
            Toast($"Could not save: {ex.Message}", 2.4);
            return true;
        }
        SavingPicked = true;
        SavePickedLongestDraw = TimeSpan.Zero;
        // Only the shot on the canvas holds edits worth holding on for — the rest come
        // from their own saved files, so a busy project's shots all save together without
        // the canvas being wrenched back and forth from the history.
        string open = EntryId;
        List<string> written = [];
        Stopwatch clock = Stopwatch.StartNew();

        // A long run takes a few seconds to draw, so say so up front.
        if (jobs.Count >= 10) { Toast($"Saving {jobs.Count} shots to {place}…", 1.6); }

        // Each job is queued only after the previous one has run, so shots save strictly one at a
        // time and in rail order. Each call to Next gets its own i, so the callbacks below always
        // refer to their own job.
        void Next(int i)
        {
            if (i == jobs.Count)
            {
                // The entry that was open when the save began is put back before the results are
                // reported.
                EntryId = open;
                SaveDone(written, place, jobs.Count == 1 ? Path.GetFileName(written[0]) : null,
                    clock.ElapsedMilliseconds, SavePickedLongestDraw.TotalMilliseconds,
                    jobs.Count, jobs.Count - written.Count, open);
                done?.Invoke(written);
                return;
            }
            // Give the screen a beat between jobs, so a long run neither pegs the CPU
            // nor lets the redraws of one pile onto the next.
            Dispatcher.BeginInvoke(() =>
            {
                // A shot the rail lists is passed the entry that was open, and any other shot
                // passes its own id.
                SaveOne(jobs[i], folder, ids.Contains(jobs[i]) ? open : jobs[i],
                    () => written.Add(jobs[i]), draw => SavePickedLongestDraw = draw);
                Next(i + 1);
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
        Next(0);
        return true;
    }

    public bool IsSearchBox(object? element) => element == railSearch;

    /// <summary>True while the Type tool is actually typing, not just waiting for a click.</summary>
    public bool IsTyping => Controller.Editing is not null && !Controller.WaitingToType;

    private void SearchNow()
    {
        // The pending timer is stopped so that a search run by hand does not run a second time.
        searchLater.Stop();
        rail.Search(railSearch.Text);
        view.InvalidateVisual();
    }

    private bool SearchFirst()
    {
        SearchNow();
        return rail.Items.Count > 0;
    }

    // Types into the box one character at a time, as if each key came from the user.
    public void TypeInSearchForTest(string text)
    {
        // Each += raises TextChanged on its own, restarting the wait once per character.
        foreach (char c in text) { railSearch.Text += c; }
    }

    /// <summary>True while a search typed a moment ago is still waiting to run.</summary>
    public bool SearchWaitingForTest => searchLater.IsEnabled;

    /// <summary>Run the waiting search now, without the pause.</summary>
    public void SearchNowForTest() => SearchNow();

    /// <summary>For the tests: put the rail back the way it opens, every shot listed.</summary>
    public void ClearSearchForTest() { railSearch.Text = ""; SearchNow(); }

    public Rail RailView => rail;
    public SourceStrip Sources => sourceStrip;
    public ProjectStrip Projects => projectStrip;

    private void InitOrganising()
    {
        // The rail rides the left edge, with the strip of project folders beside it;
        // the canvas fills the rest of the window.
        if (Content is not DockPanel root) { return; }
        // The rail's old index is kept so the strip and the rail take its place. If the rail was
        // not a child, the index is -1, and Math.Max puts them first.
        int at = root.Children.IndexOf(rail);
        root.Children.Remove(rail);
        root.Children.Remove(surface);

        var search = SearchPill();
        searchLater.Tick += (_, _) => SearchNow();
        // Restarting on every change means the search runs once, after typing pauses for the
        // timer's interval.
        railSearch.TextChanged += (_, _) => { searchLater.Stop(); searchLater.Start(); };
        railSearch.GotKeyboardFocus += (_, _) => rail.ReadySearch();
        railSearch.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                // Escape empties the box first, then hands the keyboard back to the canvas.
                if (railSearch.Text.Length > 0) { railSearch.Text = ""; }
                else { Keyboard.Focus(view); }
                e.Handled = true;
            }
            else if (e.Key is Key.Return or Key.Down && (searchLater.IsEnabled ? SearchFirst() : rail.Items.Count > 0))
            {
                // Enter or Down: hand the keyboard over to the search's first match instead
                // of leaving it stranded in the box.
                rail.Focus();
                string? first = rail.Ids.FirstOrDefault();
                if (first is not null) { rail.Pick(first); }
                e.Handled = true;
            }
        };
        var organise = new RailHost { Background = Brushes.White, LastChildFill = true };
        railEdge.Width = 6; // with its transparent grip laid over the rail's own line
        railEdge.Cursor = Cursors.SizeWE;
        railEdge.ToolTip = "Drag to make the rail wider or narrower";
        railEdge.Template = EdgeTemplate();
        railEdge.DragDelta += (_, e) =>
        {
            double widest = RailGrid.Widest(Math.Max(ActualWidth - projectStrip.Width, RailGrid.Narrowest));
            double narrowest = Math.Min(widest, RailGrid.Width(1, railThumb));
            // Math.Clamp throws when its minimum exceeds its maximum, so the narrowest is capped
            // at the widest first. On a window too small for even one column, both bounds match
            // and the rail simply stays that width.
            railAsked = Math.Clamp(railAsked + e.HorizontalChange, narrowest, widest);
            ApplyRail(false);
        };
        railEdge.DragCompleted += (_, _) =>
        {
            // After a drag, the asked width snaps to the width the rail actually took. The next
            // drag starts from what is shown, and that is what is saved.
            railAsked = rail.Shape.Width;
            Prefs.SetNumber(RailWidthKey, railAsked);
            AppLog.Write($"rail: {rail.Shape.Width} wide, {rail.Shape.Columns} column(s)");
        };
        DockPanel.SetDock(railEdge, Dock.Right);
        DockPanel.SetDock(railTitleRow, Dock.Top);
        DockPanel.SetDock(search, Dock.Top);
        DockPanel.SetDock(railEmpty, Dock.Top);
        DockPanel.SetDock(tagChips, Dock.Top);
        // A DockPanel lays children out in the order they are added. The edge goes first so it
        // takes the full height on the right, and the rail goes last so it fills what remains.
        organise.Children.Add(railEdge);
        organise.Children.Add(TitleRow());
        DockPanel.SetDock(emptyTrashButton, Dock.Top);
        emptyTrashButton.Click += (_, _) => AskEmptyTrash();
        organise.Children.Add(emptyTrashButton);
        organise.Children.Add(search);
        organise.Children.Add(tagChips);
        organise.Children.Add(railEmpty);
        DockPanel.SetDock(railComing, Dock.Top);
        organise.Children.Add(railComing);
        organise.Children.Add(rail);
        rail.EmptyCard = railCard;
        StyleRailTitle();
        DockPanel.SetDock(projectStrip, Dock.Left);
        DockPanel.SetDock(organise, Dock.Left);
        // The strip goes in ahead of the organise panel, and both dock left, so the strip sits to
        // the rail's left.
        root.Children.Insert(Math.Max(0, at), projectStrip);
        root.Children.Insert(Math.Max(0, at) + 1, organise);

        // The canvas fills what is left of the window, with the strip of shot sources
        // above it.
        var stage = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(sourceStrip, Dock.Top);
        stage.Children.Add(sourceStrip);
        stage.Children.Add(surface);
        // Added last, the stage takes the place a DockPanel fills.
        root.Children.Add(stage);
        WireOrganising();
    }

    private void WireOrganising()
    {
        WireRail();
        rail.Archive += (ids, on) => { ShelfStore.Archive(Names(ids), on); Organised(); };
        rail.FileInto += FileRows;
        // Open the wizard for the shots on the rail, and file them the moment the
        // project is made — choosing a new project from the plus tile sends the shots
        // you have to it the same way, so the menu and the wizard cannot pull apart.
        rail.NewProject += NewProjectFor;
        rail.PutBack += ids =>
        {
            foreach (string id in ids) { Recents.Untrash(id); }
            Organised();
        };
        rail.DeleteNow += ids =>
        {
            bool all = MessageBox.Show(this,
                (ids.Count == 1 ? "Delete this shot now?" : $"Delete these {ids.Count} shots now?") +
                "\n\nThis can’t be undone.", "TormeTec™", MessageBoxButton.OKCancel, MessageBoxImage.Warning)
                    == MessageBoxResult.OK;
            // Cancel, or closing the box, deletes nothing.
            if (!all) { return; }
            foreach (string id in ids) { Recents.Discard(id); }
            Organised();
        };
        WireSweep();
        rail.Pinch += f =>
        {
            railThumb = RailGrid.ClampThumb(rail.Shape.Thumb * f);
            Prefs.SetNumber(RailThumbKey, railThumb);
            ApplyRail(false);
        };
        rail.Listed += UpdateRailTitle;
        rail.Listed += RefreshTags;
        // Clicking the chip that is already the query clears the search, with case ignored. Any
        // other chip replaces the query.
        tagChips.Picked += tag => SetSearch(string.Equals(rail.Query, tag, StringComparison.OrdinalIgnoreCase) ? "" : tag);
        Loaded += (_, _) => projectStrip.SetExpanded(ProjectStrip.StartsExpanded(this));

        projectStrip.SizeChanged += (_, e) =>
        {
            // Only width changes matter, since the rail's width is worked out from what the strip
            // leaves.
            if (e.WidthChanged) { InvalidateMeasure(); }
        };
        projectStrip.Show += Organised;
        projectStrip.Add += NewOrJoin;
        projectStrip.DroppedOnPlus += NewProjectFor;
        projectStrip.RenameAsked += id =>
        {
            var project = ShelfStore.Projects.FirstOrDefault(x => x.Id == id);
            if (project is null) { return; }
            string? name = NameDialog.Ask(this, "Rename Project", "Name", project.Name);
            if (name is null) { return; }
            ShelfStore.Rename(id, name);
            Organised();
        };
        projectStrip.EmptyTrash += AskEmptyTrash;
        projectStrip.WillOpenTrash += TrashTileHint;
        projectStrip.Dropped += (ids, project, view) => DropOnTile(ids, project, view);
        // The rail follows changes to the shelves, the history, the shot sources and
        // the text index.
        organiseLater.Tick += (_, _) => { organiseLater.Stop(); RefreshTiles(); };
        ShelfStore.Changed += OrganisingChanged;
        Recents.Changed += RecentsChanged;
        ShotSources.Changed += ShotSourceChanged;
        ShotTexts.Indexed += TextIndexed;
        // These are static events, so a closed window has to unhook or it would go on reacting and
        // stay reachable.
        Closed += (_, _) =>
        {
            ShelfStore.Changed -= OrganisingChanged;
            Recents.Changed -= RecentsChanged;
            ShotSources.Changed -= ShotSourceChanged;
            ShotTexts.Indexed -= TextIndexed;
        };
        Loaded += (_, _) =>
        {
            ApplyRail(true);
            RefreshTiles();
            ShowSources();
            if (!trashCheckedThisRun)
            {
                // Once a run, however many windows open.
                trashCheckedThisRun = true;
                Recents.EmptyExpiredTrash();
                // A long-open window never fires Loaded twice, so the emptying above
                // would run once per run of the app — and shots put in the
                // trash after it would sit there until the next one.
                trashPurge = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromHours(3) };
                trashPurge.Tick += (_, _) => Recents.EmptyExpiredTrash();
                trashPurge.Start();
                ShotTexts.IndexAll();
                ForgetGone();
            }
        };
        SizeChanged += (_, _) => ApplyRail(true);
        PreviewKeyDown += (_, e) =>
        {
            // Modifiers must equal Control exactly, so Control+Shift+F or Control+Alt+K is not
            // taken.
            if (e.Key is Key.F or Key.K && Keyboard.Modifiers == ModifierKeys.Control)
            {
                // Control+F and Control+K send you to the rail's search, whole text
                // selected.
                railSearch.Focus();
                railSearch.SelectAll();
                e.Handled = true;
            }
        };
    }

    private bool OrganisingHasKey(KeyEventArgs e)
    {
        // Keys typed in the search box belong to it.
        if (railSearch.IsKeyboardFocusWithin) { return true; }

        // Otherwise only the rail's own list keys, and only while it has the focus.
        if (!rail.IsKeyboardFocusWithin) { return false; }
        bool control = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        return e.Key is Key.Back or Key.Left or Key.Up or Key.Right or Key.Down
            or Key.Delete
            || (control && e.Key == Key.A)
            || (control && e.Key == Key.Z && rail.CanUndo);
    }

    private static List<string> Names(IEnumerable<string> ids) =>
        ids.Select(Recents.ShelfName).OfType<string>().ToList();

    private void Organised()
    {
        // Keep the drop targets in step with the shelf the rail shows.
        rail.Reload(EntryId);
        Sharing.SeeRail(ShelfStore.Current);
        RefreshTiles();
    }

    /// <summary>
    /// Carry out a drag of the picked shots onto one of the project strip's tiles.
    /// </summary>
    public void DropOnTile(IReadOnlyList<string> ids, string project, ShelfStore.View view)
    {
        switch (view)
        {
            case ShelfStore.View.Archive:
                rail.ArchivePicked(ids, true);
                break;
            case ShelfStore.View.Trash:
                rail.TrashPicked(ids);
                break;
            default:
                // A shared project takes the drop first. Only when it does not take it is the drop
                // filed as usual.
                if (!DropOnShared(ids, project)) { rail.FilePicked(ids, project); }
                break;
        }
        Organised();
    }

    private void NewProjectFor(IReadOnlyList<string> ids)
    {
        if (!ProjectLimit.Allows(projectStrip.PlusTile)) { return; }
        // Only shots that are on a shelf can move into the new project.
        var shots = ids.Where(id => Recents.ShelfName(id) is not null).ToList();
        // With no shelved shots, the wizard gets no moving section.
        ProjectWizard.Moving? moving = shots.Count == 0 ? null
            : new(shots.Count, Thumbs(shots).Select(x => (ImageSource)x).ToList());
        ProjectWizard.Show(this, theme.Dark,
            made => ProjectMade(made, shots), start: ProjectWizardModel.Start.Create, moving: moving);
    }

    private static List<ImageSource> Thumbs(IReadOnlyList<string> ids)
    {
        var thumbnails = new List<ImageSource>();
        // At most three thumbnails are made however many shots move. A shot with no picture is
        // skipped, so there may be fewer.
        foreach (string id in ids.Take(3))
        {
            using var bitmap = Recents.Picture(id);
            var source = bitmap is null ? null : TormeTec.App.Canvas.Pictures.ToSource(bitmap);
            if (source is not null) { thumbnails.Add(source); }
        }
        return thumbnails;
    }

    /// <summary>
    /// The plus tile's menu: make one the way the rail always has, or — where an
    /// account is available — join one that was made elsewhere. Without an
    /// account the plus tile keeps the old straight-to-the-naming-step behaviour.
    /// </summary>
    private void NewOrJoin()
    {
        if (!Accounts.Available) { NewProjectFor([]); return; }
        string? planTip = PlanNoteRules.PlusTip(Planning.Info, Planning.Visible);
        ProjectWizard.Show(this, theme.Dark,
            made => ProjectMade(made, []), start: ProjectWizardModel.Start.Choice,
            createNote: planTip,
            createBlocked: planTip is null ? null : () => { ProjectLimit.Allows(projectStrip.PlusTile); },
            joined: Joined, opened: OpenSharedProject);
    }

    /// <summary>Show the join-a-project page directly, with the link filled in when
    /// there is one.</summary>
    public void JoinInWizard(string? link = null) =>
        ProjectWizard.Show(this, theme.Dark, _ => { }, start: ProjectWizardModel.Start.Join,
            link: link, joined: Joined, opened: OpenSharedProject);

    internal void NewProjectForTest(IReadOnlyList<string> ids)
    {
        if (ids.Count > 0) { NewProjectFor(ids); } else { NewOrJoin(); }
    }

    /// <summary>Open the wizard straight on its naming step, skipping the choice.</summary>
    internal void NewProjectStraightForTest(IReadOnlyList<string> ids) => NewProjectFor(ids);

    /// <summary>
    /// A new project takes the picked shots: they move into the project's folder, or
    /// into its shared set when it is shared, and the rail follows to the project with
    /// a tip about what was made.
    /// </summary>
    internal void ProjectMade(ProjectWizard.Made made, IReadOnlyList<string> ids)
    {
        AppLog.Write($"rail: a project was made ({(made.Shared ? "shared" : "private")}," +
            $" {made.Invited.Count} invited)");
        int filed = 0;
        if (ids.Count > 0)
        {
            if (made.Shared && Sharing.Store is { } store)
            {
                // Only shots on a shelf, and not already in a shared project, go into the new one.
                // That is why filed can be fewer than the ids passed in.
                var targets = ids.Select(id => (Id: id, Name: Recents.ShelfName(id)))
                                 .Where(x => x.Name is not null && store.ProjectOfShot(x.Name) is null)
                                 .Select(x => (x.Id, x.Name!)).ToList();
                // The canvas goes into the history before its shot can leave the shelf.
                SaveToHistory(true);
                ShelfStore.Move(targets.Select(s => s.Item2).ToList(), null);
                store.Add(targets, made.Id);
                Sharing.Nudge(0.5);
                filed = targets.Count;
            }
            else
            {
                rail.FilePicked(ids, made.Id);
                // Here every passed id counts as filed.
                filed = ids.Count;
            }
        }
        // The rail goes to the new project even when no shots were moved.
        ShelfStore.Current = made.Id;
        ShelfStore.Showing = ShelfStore.View.Shots;
        Organised();
        // Took the new project to its folder, so the shot on the canvas has to come
        // with it — otherwise the canvas still shows one from the folder that was left.
        OpenTopIfGone();
        ShowMadeTip(made, filed, ProjectWizardText.Made(made.Name, made.Invited, filed));
    }
}

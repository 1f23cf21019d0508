using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp;
using TormeTec.App.History;
using TormeTec.App.Projects.Shared;
using TormeTec.Core;
using Image = System.Windows.Controls.Image;

namespace TormeTec.App.Canvas;

/// <summary>
/// The column of project tiles beside the rail: + to make or join one, All shots, each project in
/// the order the user dragged them into, TormeTec Feedback while it is shown, the Archive and the
/// Trash. A click shows that shelf on the rail, shots dragged from the rail drop onto a tile, and
/// the strip folds to tiles or opens out to show each one's name and count.
/// </summary>
internal sealed class ProjectStrip : DockPanel
{
    public const double ClosedWidth = 92, OpenWidth = 272;
    const double Tile = 52, Step = 64;
    const string ExpandedKey = "rail.stripExpanded", FeedbackHiddenKey = "rail.feedbackHidden";

    readonly StackPanel column = new() { Margin = new Thickness(0, 4, 0, 12) };
    readonly ScrollViewer scroll;
    readonly Button toggle;
    readonly Border accountSlot = new();
    readonly List<FrameworkElement> tiles = [];
    readonly Dictionary<string, FrameworkElement> byId = new(StringComparer.Ordinal);
    readonly Action<string>? picking;     // a picker answers with the project picked instead of showing it
    Dictionary<string, int> counts = new();
    int archivedCount, trashCount;
    Theme theme = Theme.Current;
    FrameworkElement? picked;

    /// <summary>A shelf was picked: the rail should show it.</summary>
    public event Action? Show;
    /// <summary>The + tile was clicked.</summary>
    public event Action? Add;
    public event Action<IReadOnlyList<string>>? DroppedOnPlus;
    public event Action<string>? RenameAsked;
    public event Action<string>? ShareAsked;
    public event Action<string>? CopyLinkAsked;
    public event Action? EmptyTrash;
    public event Action? WillOpenTrash;
    public event Action? HideFeedbackAsked;
    public event Action? ExpandedChanged;
    /// <summary>Shots dropped on a tile: their ids, the project and the shelf it stands for.</summary>
    public event Action<IReadOnlyList<string>, string, ShelfStore.View>? Dropped;
    /// <summary>In a picker, the pick moved to another project.</summary>
    public event Action<string>? PickMoved;
    /// <summary>TormeTec Feedback was shown or hidden.</summary>
    public static event Action? FeedbackShownChanged;

    public bool Expanded { get; private set; }

    public ProjectStrip() : this(null) { }

    ProjectStrip(Action<string>? picking)
    {
        this.picking = picking;
        LastChildFill = true;
        Width = ClosedWidth;
        toggle = new Button { Template = Sidebar.PlainTemplate(), Height = 30, HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(18, 10, 0, 4), Cursor = Cursors.Hand, Focusable = true };
        toggle.Click += (_, _) => Toggle();
        AutomationProperties.SetName(toggle, "Show project names");
        if (picking is null)
        {
            SetDock(accountSlot, Dock.Top);
            Children.Add(accountSlot);
            SetDock(toggle, Dock.Top);
            Children.Add(toggle);
        }
        scroll = new ScrollViewer { Content = column, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Template = Sidebar.OverlayScrollTemplate() };
        Children.Add(scroll);
        ProjectImages.Changed += Redrawn;
        ShelfStore.Changed += Redraw;
        Unloaded += (_, _) => { ProjectImages.Changed -= Redrawn; ShelfStore.Changed -= Redraw; };
        Loaded += (_, _) =>
        {
            ProjectImages.Changed -= Redrawn; ProjectImages.Changed += Redrawn;
            ShelfStore.Changed -= Redraw; ShelfStore.Changed += Redraw;
        };
        Redraw();
    }

    void Redrawn(string _) => Dispatcher.BeginInvoke(Redraw);

    // ---- The order, the feedback tile, the faces: shared with the rest of the app ----

    /// <summary>The order the projects were dragged into, by id.</summary>
    public static List<string> Order
    {
        get => Prefs.Strings(ProjectOrder.Key);
        set => Prefs.SetStrings(ProjectOrder.Key, value);
    }

    /// <summary>Put a project at the top of the list, as a new one goes.</summary>
    public static void PutFirst(string id) => Order = ProjectOrder.PutFirst(Order, id);

    /// <summary>Every project the strip shows, shelves' and shared, in the strip's order.</summary>
    public static List<Shelves.Project> OrderedProjects()
    {
        var all = ShelfStore.Projects.ToList();
        if (Sharing.Store is { } store)
            all.AddRange(store.Projects.Where(p => !p.IsFeedback && p.DeletedAt == null && all.All(x => x.Id != p.Id))
                .Select(p => new Shelves.Project(p.Id, p.Name)));
        return ProjectOrder.Ordered(all.Select(p => p.Id).ToList(), Order).Select(id => all.First(p => p.Id == id)).ToList();
    }

    /// <summary>Whether the user hid TormeTec Feedback from the strip.</summary>
    public static bool FeedbackHidden
    {
        get => Prefs.Flag(FeedbackHiddenKey, false);
        set
        {
            if (value == FeedbackHidden) return;
            Prefs.SetFlag(FeedbackHiddenKey, value);
            FeedbackShownChanged?.Invoke();
        }
    }

    /// <summary>The feedback project this account has, if any.</summary>
    public static string? FeedbackId => Sharing.Store?.Projects.FirstOrDefault(p => p.IsFeedback && p.DeletedAt == null)?.Id;

    /// <summary>Whether the Feedback tile is on the strip.</summary>
    public static bool FeedbackShown => !FeedbackHidden && FeedbackId is not null;

    /// <summary>Whether the strip opens out when a window opens: as it was last left, in a window wide enough.</summary>
    public static bool StartsExpanded(Window w) => ExpandedForChecks && (w.ActualWidth <= 0 || w.ActualWidth >= 900);

    /// <summary>The strip's remembered opening.</summary>
    public static bool ExpandedForChecks
    {
        get => Prefs.Flag(ExpandedKey, false);
        set => Prefs.SetFlag(ExpandedKey, value);
    }

    /// <summary>What a project is aloud in a picker: its name, who it is shared with, its count.</summary>
    public static string PickName(string name, int people, int count) => ProjectStripCount.Spoken(name, count, people);

    /// <summary>A person's face: their photo when it has come, else their initials on their colour.</summary>
    public static Border PersonFace(string? acct, string name, string? email, double size, double left = 0, string? picture = null)
    {
        var shown = name.Length > 0 ? name : email ?? acct ?? "?";
        var (panel, glyph) = Shelves.Colors(acct ?? shown);
        var face = new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(size / 2),
            Margin = new Thickness(left, 0, 0, 0),
            Background = Theme.B(Argb(panel)),
            BorderBrush = Brushes.White, BorderThickness = new Thickness(size >= 20 ? 1.5 : 1),
            Child = new TextBlock
            {
                Text = Shelves.Initials(shown), FontFamily = Theme.Ui, FontSize = Math.Round(size * 0.42), FontWeight = FontWeights.SemiBold,
                Foreground = Theme.B(Argb(glyph)), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
            ToolTip = shown,
        };
        AutomationProperties.SetName(face, shown);
        AutomationProperties.SetItemStatus(face, "initials");
        if (!string.IsNullOrEmpty(picture)) MemberPhotos.Dress(face, picture);
        return face;
    }

    static Color Argb(uint c) => Color.FromArgb((byte)(c >> 24 == 0 ? 255 : c >> 24), (byte)(c >> 16), (byte)(c >> 8), (byte)c);

    /// <summary>Dress a square as a project's face: its picture, or its initials on its colour.</summary>
    public static void Face(Border square, string id, string name, ImageSource? image, double corner)
    {
        square.CornerRadius = new CornerRadius(corner);
        square.ClipToBounds = true;
        if (image is not null)
        {
            square.Background = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
            square.Child = null;
            return;
        }
        var (panel, glyph) = Shelves.Colors(id);
        square.Background = Theme.B(Argb(panel));
        square.Child = new TextBlock
        {
            Text = Shelves.Initials(name), FontFamily = Theme.Ui, FontWeight = FontWeights.SemiBold,
            FontSize = Math.Max(9, (double.IsNaN(square.Width) ? 52 : square.Width) * 0.38),
            Foreground = Theme.B(Argb(glyph)), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>TormeTec Feedback's face: the app's glyph on its gradient square.</summary>
    public static void FeedbackFace(Border square, bool dark)
    {
        square.CornerRadius = new CornerRadius((double.IsNaN(square.Width) ? 52 : square.Width) / 3.75);
        square.Background = new LinearGradientBrush(Color.FromRgb(0x5E, 0x5C, 0xE6), dark ? Color.FromRgb(0x0A, 0x5C, 0xD6) : Color.FromRgb(0x0A, 0x84, 0xFF), 45);
        square.Child = Sidebar.Glyph("\uED15", Colors.White, Math.Round((double.IsNaN(square.Width) ? 52 : square.Width) * 0.45));
        AutomationProperties.SetName(square, "TormeTec Feedback");
    }

    /// <summary>A strip used as a list to pick a project from: one row per project, picked with a click.</summary>
    public static ProjectStrip MakePicker(Theme look, IReadOnlyDictionary<string, int> counts, double width,
        Action<string> pick, Action cancel)
    {
        var strip = new ProjectStrip(pick) { Width = width };
        strip.counts = counts.ToDictionary(p => p.Key, p => p.Value);
        strip.theme = look;
        strip.Expanded = true;
        strip.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { cancel(); e.Handled = true; } };
        strip.Redraw();
        return strip;
    }

    /// <summary>In a picker: answer with the row picked.</summary>
    public void PickPicked() { if (picked?.Tag is string id) picking?.Invoke(id); }

    /// <summary>The count circle of a tile.</summary>
    public static TextBlock? CountOfForTest(FrameworkElement tile) => Find<TextBlock>(tile, "count");

    static T? Find<T>(DependencyObject root, string tag) where T : FrameworkElement
    {
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if (child is T t && t.Tag as string == tag) return t;
            if (Find<T>(child, tag) is { } found) return found;
        }
        return null;
    }

    /// <summary>Pictures dropped on a project's tile become its picture. False when the drop holds none.</summary>
    public static bool DropImage(string id, IDataObject data)
    {
        if (!ProjectImages.CanChange(id)) return false;
        SKBitmap? picture = null;
        if (data.GetDataPresent(DataFormats.FileDrop) && data.GetData(DataFormats.FileDrop) is string[] files)
            picture = files.Select(f => { try { return SKBitmap.Decode(f); } catch (IOException) { return null; } }).FirstOrDefault(b => b is not null);
        if (picture is null && data.GetData(DataFormats.Bitmap) is BitmapSource source)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            picture = SKBitmap.Decode(stream.ToArray());
        }
        if (picture is null) return false;
        using (picture) ProjectImages.Set(picture, id);
        AppLog.Write("projects: a picture dropped on a project's tile");
        return true;
    }

    // ---- The strip itself ----

    public void SetAccount(FrameworkElement card)
    {
        accountSlot.Child = card;
        AccountForTest = card;
    }

    public FrameworkElement? AccountForTest { get; private set; }

    public void SetExpanded(bool open)
    {
        if (picking is null) ExpandedForChecks = open;
        if (open == Expanded && Width == (open ? OpenWidth : ClosedWidth)) return;
        Expanded = open;
        Width = open ? OpenWidth : ClosedWidth;
        AutomationProperties.SetName(toggle, open ? "Hide project names" : "Show project names");
        Redraw();
        ExpandedChanged?.Invoke();
    }

    public void SetExpandedForTest(bool open) => SetExpanded(open);

    public void Toggle() => SetExpanded(!Expanded);

    /// <summary>The toggle as it reads: its width, whether the strip is open and its arrow.</summary>
    public (double Width, bool Open, string Glyph) ToggleForTest => (toggle.Width, Expanded, Expanded ? "\uE76B" : "\uE76C");

    /// <summary>Take the tiles' counts afresh: each project's, the Archive's and the Trash's.</summary>
    public void Refresh(Dictionary<string, int> counts, int archived, int trash)
    {
        this.counts = counts;
        archivedCount = archived;
        trashCount = trash;
        Redraw();
    }

    public void Apply(Theme t)
    {
        theme = t;
        Redraw();
    }

    /// <summary>Build every tile again from the shelves, the shared projects and the counts.</summary>
    public void Redraw()
    {
        tiles.Clear();
        byId.Clear();
        column.Children.Clear();
        toggle.Width = Expanded ? 50 : 36;
        toggle.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { Sidebar.Glyph(Expanded ? "\uE76B" : "\uE76C", theme.Secondary, 12) },
        };
        var current = ShelfStore.Current;
        var view = ShelfStore.Showing;
        if (picking is null)
        {
            PlusTile = MakeTile("+", "New project", null, ProjectStripDrop.Tile.Plus, null, false);
            MakeTile("All", "All shots", counts.GetValueOrDefault("*all"), ProjectStripDrop.Tile.All, ProjectStripCount.Row.All,
                current is null && view == ShelfStore.View.Shots);
        }
        foreach (var p in OrderedProjects())
        {
            var shared = Sharing.Store?.ProjectById(p.Id);
            MakeTile(p.Id, p.Name, counts.GetValueOrDefault(p.Id), ProjectStripDrop.Tile.Project, ProjectStripCount.Row.Project,
                current == p.Id && view == ShelfStore.View.Shots, shared?.Members.Count);
        }
        if (picking is not null) return;
        if (FeedbackShown && FeedbackId is { } feedback)
            FeedbackTileForTest = MakeTile(feedback, "TormeTec Feedback", counts.GetValueOrDefault(feedback), ProjectStripDrop.Tile.Project,
                ProjectStripCount.Row.Feedback, current == feedback && view == ShelfStore.View.Shots);
        else FeedbackTileForTest = null;
        MakeTile("Archive", "Archive", archivedCount, ProjectStripDrop.Tile.Archive, ProjectStripCount.Row.Archive, view == ShelfStore.View.Archive);
        MakeTile("Trash", "Trash", trashCount, ProjectStripDrop.Tile.Trash, ProjectStripCount.Row.Trash, view == ShelfStore.View.Trash);
    }

    public FrameworkElement? PlusTile { get; private set; }
    public FrameworkElement? FeedbackTileForTest { get; private set; }

    /// <summary>The tiles from the top: +, All, the projects, Feedback, Archive, Trash.</summary>
    public List<FrameworkElement> TilesForTest => [.. tiles];

    public FrameworkElement? TileOf(string id) => byId.GetValueOrDefault(id);

    /// <summary>The projects on the strip, by id, top to bottom.</summary>
    public List<string> ProjectIdsShown =>
        tiles.Select(t => (string)t.Tag).Where(id => id is not ("+" or "All" or "Archive" or "Trash") && id != FeedbackId).ToList();

    /// <summary>What each tile reads as on the folded strip, top to bottom: +, All, each project's
    /// letters, Archive and Trash.</summary>
    public List<string> TileNames =>
        tiles.Select(t => (string)t.Tag switch
        {
            "+" or "All" or "Archive" or "Trash" => (string)t.Tag,
            var id => Shelves.Initials(Rail.ProjectName(id)),
        }).ToList();

    /// <summary>What the All tile's circle says.</summary>
    public string? AllBadge => TileOf("All") is { } all ? CountOfForTest(all)?.Text : null;

    public string? TipForTest(string name) => TileOf(name)?.ToolTip as string;

    /// <summary>The rows as they read: each one's name, its count and how many lines the name takes.</summary>
    public List<(string Name, string? Count, int Lines)> RowNamesForTest() =>
        tiles.Select(t => Find<TextBlock>(t, "name") is { } name
            ? (name.Text, CountOfForTest(t)?.Text, name.ActualHeight > 0 ? Math.Max(1, (int)Math.Round(name.ActualHeight / (name.FontSize * 1.33))) : 1)
            : ("", CountOfForTest(t)?.Text, 0)).Where(r => r.Item1.Length > 0).ToList();

    public List<string> MenuOf(string id) =>
        TileOf(id)?.ContextMenu?.Items.OfType<MenuItem>().Select(i => i.Header as string ?? "").ToList() ?? [];

    public List<string> FeedbackMenuForTest => FeedbackId is { } id ? MenuOf(id) : [];

    /// <summary>Show the shelf a tile stands for, as a click on it would.</summary>
    public void ShowForTest(ShelfStore.View view) =>
        Pick(view == ShelfStore.View.Shots ? null : view.ToString(), view);

    FrameworkElement MakeTile(string id, string name, int? count, ProjectStripDrop.Tile kind, ProjectStripCount.Row? row, bool on, int? people = null)
    {
        var face = new Border { Width = Tile, Height = Tile };
        switch (kind)
        {
            case ProjectStripDrop.Tile.Plus:
                face.CornerRadius = new CornerRadius(Tile / 3.75);
                face.BorderBrush = Theme.B(theme.Hairline);
                face.BorderThickness = new Thickness(1);
                face.Child = Sidebar.Glyph("\uE710", theme.Label, 18);
                break;
            case ProjectStripDrop.Tile.All:
                face.CornerRadius = new CornerRadius(Tile / 3.75);
                face.Background = Theme.B(theme.Row);
                face.Child = Sidebar.Glyph("\uE8B9", theme.Label, 20);
                break;
            case ProjectStripDrop.Tile.Archive:
                face.CornerRadius = new CornerRadius(Tile / 3.75);
                face.Background = Theme.B(theme.Row);
                face.Child = Sidebar.Glyph("\uE7B8", theme.Label, 20);
                break;
            case ProjectStripDrop.Tile.Trash:
                face.CornerRadius = new CornerRadius(Tile / 3.75);
                face.Background = Theme.B(theme.Row);
                face.Child = Sidebar.Glyph("\uE74D", theme.Label, 20);
                break;
            default:
                if (row == ProjectStripCount.Row.Feedback) FeedbackFace(face, theme.Dark);
                else Face(face, id, name, ProjectImages.Image(id), Tile / 3.75);
                break;
        }
        var grid = new Grid { Width = Tile, Height = Tile };
        grid.Children.Add(face);
        var text = ProjectStripCount.Text(count ?? 0, row);
        var circle = new Border
        {
            MinWidth = 20, Height = 20, CornerRadius = new CornerRadius(10), Padding = new Thickness(5, 0, 5, 0),
            Background = Theme.B(theme.Dark ? Color.FromRgb(0x3A, 0x3A, 0x3D) : Colors.White),
            BorderBrush = Theme.B(theme.Hairline), BorderThickness = new Thickness(0.5),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, -6, -6, 0),
            Visibility = text is null || Expanded ? Visibility.Collapsed : Visibility.Visible,
        };
        var countText = new TextBlock { Tag = "count", Text = text ?? "", FontFamily = Theme.Ui, FontSize = 11, Foreground = Theme.B(theme.Label),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var row_ = new DockPanel { LastChildFill = true };
        var tileBody = new Border { Child = grid, Margin = new Thickness(0) };
        DockPanel.SetDock(tileBody, Dock.Left);
        row_.Children.Add(tileBody);
        if (Expanded)
        {
            var side = new TextBlock { Text = text ?? "", FontFamily = Theme.Ui, FontSize = 12, Foreground = Theme.B(theme.Secondary),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), Tag = "count" };
            DockPanel.SetDock(side, Dock.Right);
            row_.Children.Add(side);
            row_.Children.Add(new TextBlock { Tag = "name", Text = name, FontFamily = Theme.Ui, FontSize = 13, Foreground = Theme.B(theme.Label),
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) });
        }
        else
        {
            circle.Child = countText;
            grid.Children.Add(circle);
        }
        var tile = new Border
        {
            Tag = id, Child = row_, Padding = new Thickness(6), Margin = new Thickness(14, 0, 14, Step - Tile - 12),
            CornerRadius = new CornerRadius(SidebarLook.CardCorner), Cursor = Cursors.Hand, Focusable = true,
            Background = on ? Theme.B(theme.RowHot) : Brushes.Transparent,
            AllowDrop = picking is null,
        };
        AutomationProperties.SetName(tile, kind == ProjectStripDrop.Tile.Plus ? name : ProjectStripCount.Spoken(name, count ?? 0, people));
        tile.ToolTip = kind switch
        {
            ProjectStripDrop.Tile.Plus => "New project: drop shots here to start one with them",
            ProjectStripDrop.Tile.Trash => "Drag shots here, or press Ctrl+Delete. They wait here " + TrashList.Days + " days.",
            ProjectStripDrop.Tile.Archive => "Drag shots here to keep them out of the way",
            _ => name,
        };
        var view = kind switch
        {
            ProjectStripDrop.Tile.Archive => ShelfStore.View.Archive,
            ProjectStripDrop.Tile.Trash => ShelfStore.View.Trash,
            _ => ShelfStore.View.Shots,
        };
        tile.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            if (picking is not null) { SetPicked(tile); return; }
            if (kind == ProjectStripDrop.Tile.Plus) { Add?.Invoke(); return; }
            Pick(kind is ProjectStripDrop.Tile.Project ? id : null, view);
        };
        tile.KeyDown += (_, e) =>
        {
            if (e.Key is not (Key.Enter or Key.Space)) return;
            e.Handled = true;
            if (picking is not null) { picking(id); return; }
            if (kind == ProjectStripDrop.Tile.Plus) Add?.Invoke();
            else Pick(kind is ProjectStripDrop.Tile.Project ? id : null, view);
        };
        if (picking is not null && kind == ProjectStripDrop.Tile.Project)
            tile.MouseLeftButtonUp += (_, e) => { if (e.ClickCount >= 2) picking(id); };
        if (picking is null)
        {
            tile.DragOver += (_, e) =>
            {
                var fromRail = e.Data.GetDataPresent(Rail.EntriesFormat);
                var image = !fromRail && (e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent(DataFormats.Bitmap));
                var ok = ProjectStripDrop.Accepts(kind, fromRail, image, kind == ProjectStripDrop.Tile.Project && ProjectImages.CanChange(id));
                e.Effects = ok ? DragDropEffects.Move : DragDropEffects.None;
                DragOverForTest(ok ? tile : null);
                e.Handled = true;
            };
            tile.DragLeave += (_, _) => DragOverForTest(null);
            tile.Drop += (_, e) =>
            {
                DragOverForTest(null);
                e.Handled = true;
                if (e.Data.GetData(Rail.EntriesFormat) is string lines)
                {
                    var ids = lines.Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();
                    if (kind == ProjectStripDrop.Tile.Plus) DroppedOnPlus?.Invoke(ids);
                    else if (kind == ProjectStripDrop.Tile.All) Dropped?.Invoke(ids, null!, ShelfStore.View.Shots);
                    else Dropped?.Invoke(ids, kind == ProjectStripDrop.Tile.Project ? id : null!, view);
                }
                else if (kind == ProjectStripDrop.Tile.Project) DropImage(id, e.Data);
            };
            tile.ContextMenu = MenuFor(id, kind, row);
        }
        column.Children.Add(tile);
        tiles.Add(tile);
        byId[id] = tile;
        return tile;
    }

    ContextMenu? MenuFor(string id, ProjectStripDrop.Tile kind, ProjectStripCount.Row? row)
    {
        var menu = new ContextMenu();
        void Item(string title, Action act) { var m = Sidebar.Item(title, menu); m.Click += (_, _) => act(); }
        switch (kind)
        {
            case ProjectStripDrop.Tile.Trash:
                Item("Empty Trash…", () => EmptyTrash?.Invoke());
                break;
            case ProjectStripDrop.Tile.Project when row == ProjectStripCount.Row.Feedback:
                Item("Hide TormeTec Feedback", () => HideFeedbackAsked?.Invoke());
                break;
            case ProjectStripDrop.Tile.Project:
                var shared = Sharing.IsShared(id);
                if (!shared) Item("Rename…", () => RenameAsked?.Invoke(id));
                if (Sharing.On) Item("Share Project…", () => ShareAsked?.Invoke(id));
                if (shared) Item("Copy Invite Link", () => CopyLinkAsked?.Invoke(id));
                Item("Move to Top", () => { PutFirst(id); Redraw(); });
                if (!shared)
                {
                    Item("Archive Project", () => { ShelfStore.RemoveProject(id, archiving: true); Show?.Invoke(); });
                    Item("Remove Project", () => { ShelfStore.RemoveProject(id); Show?.Invoke(); });
                }
                break;
            default:
                return null;
        }
        return menu;
    }

    /// <summary>Show the shelf a tile stands for: a project's shots, All, the Archive or the Trash.</summary>
    void Pick(string? project, ShelfStore.View view)
    {
        if (view == ShelfStore.View.Trash) WillOpenTrash?.Invoke();
        ShelfStore.Current = view == ShelfStore.View.Shots ? project : ShelfStore.Current;
        ShelfStore.Showing = view;
        if (project is not null) Sharing.Store?.MarkSeen(project);
        Redraw();
        Show?.Invoke();
    }

    void SetPicked(FrameworkElement tile)
    {
        if (picked is Border old) old.Background = Brushes.Transparent;
        picked = tile;
        if (tile is Border b) b.Background = Theme.B(theme.RowHot);
        if (tile.Tag is string id) PickMoved?.Invoke(id);
    }

    // ---- Dragging over and reordering ----

    /// <summary>The tile a drag is over now, lit for it.</summary>
    public FrameworkElement? DropTargetForTest { get; private set; }

    public void DragOverForTest(FrameworkElement? tile)
    {
        if (DropTargetForTest is Border was && was != tile)
            was.BorderThickness = new Thickness(0);
        DropTargetForTest = tile;
        if (tile is Border now)
        {
            now.BorderBrush = Theme.B(RailLook.Accent);
            now.BorderThickness = new Thickness(2);
        }
    }

    /// <summary>Close any tile's tip that is showing, as a menu opens over it.</summary>
    public void HideTipsNow()
    {
        foreach (var tile in tiles)
        {
            var tip = tile.ToolTip;
            tile.ToolTip = null;   // taking the tip away closes it if it is open
            tile.ToolTip = tip;
        }
    }

    public void DropOnPlusForTest(IReadOnlyList<string> ids) => DroppedOnPlus?.Invoke(ids);

    /// <summary>Where a project's tile is, its middle, down the strip.</summary>
    public double CentreOf(string id) =>
        TileOf(id) is { } tile && tile.IsLoaded ? tile.TranslatePoint(default, this).Y + tile.ActualHeight / 2
            : OrderedProjects().FindIndex(p => p.Id == id) * Step + Step / 2;

    /// <summary>A project's tile dragged to a place down the strip: the order takes it there.</summary>
    public void MoveForTest(string id, double top)
    {
        var ids = OrderedProjects().Select(p => p.Id).ToList();
        var from = ids.IndexOf(id);
        if (from < 0) return;
        var first = ids.Count > 0 ? CentreOf(ids[0]) - Step / 2 : 0;
        var to = ProjectOrder.Slot(top, first, Tile, Step, ids.Count);
        Order = ProjectOrder.Move(ids, from, to);
        Redraw();
    }
}

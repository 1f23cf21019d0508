using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using SkiaSharp;
using TormeTec.App.History;
using TormeTec.App.Projects.Shared;
using TormeTec.Core;
using Image = System.Windows.Controls.Image;
using Path = System.Windows.Shapes.Path;

namespace TormeTec.App.Canvas;

/// <summary>
/// The column of project tiles beside the rail: + to make or join one, All shots, each project in
/// the order the user dragged them into, TormeTec Feedback while it is shown, the Archive and the
/// Trash. A click shows that shelf on the rail, shots dragged from the rail drop onto a tile, and
/// the strip folds to tiles or opens out to show each one's name, its people and its count.
/// </summary>
internal sealed partial class ProjectStrip : DockPanel
{
    public const double ClosedWidth = 92, OpenWidth = 272;
    const double Tile = 52, Step = 69;
    const string ExpandedKey = "rail.stripExpanded", FeedbackHiddenKey = "rail.feedbackHidden";

    /// <summary>The key the picker gives its All shots row.</summary>
    public const string AllKey = "*all";

    readonly StackPanel column = new() { Margin = new Thickness(0, 4, 0, 12) };
    readonly ScrollViewer scroll;
    readonly Button toggle;
    readonly Border accountSlot = new();
    readonly List<FrameworkElement> tiles = [];
    readonly Dictionary<string, FrameworkElement> byId = new(StringComparer.Ordinal);
    readonly Dictionary<string, TileParts> parts = new(StringComparer.Ordinal);
    readonly Action<string>? picking;     // a picker answers with the project picked instead of showing it
    Action? cancelling;                   // and Esc or its cancel says no project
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
    /// <summary>A project's people, or its Share card, were asked for.</summary>
    public event Action<string>? ShareAsked;
    public event Action<string>? CopyLinkAsked;
    public event Action? EmptyTrash;
    public event Action? WillOpenTrash;
    public event Action? HideFeedbackAsked;
    public event Action? ExpandedChanged;
    /// <summary>Shots dropped on a tile: their ids, the project and the shelf it stands for.</summary>
    public event Action<IReadOnlyList<string>, string, ShelfStore.View>? Dropped;
    /// <summary>In a picker, the pick moved to another row: its project, or null for All shots.</summary>
    public event Action<string>? PickMoved;
    /// <summary>TormeTec Feedback was shown or hidden.</summary>
    public static event Action? FeedbackShownChanged;

    public bool Expanded { get; private set; }

    /// <summary>The look the strip is drawn in.</summary>
    public Theme Look => theme;

    /// <summary>The counts the tiles show now, by project id (<c>*all</c> for All shots).</summary>
    public IReadOnlyDictionary<string, int> CountsNow => counts;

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
        // Subscribed here as well as on Loaded, so a strip that is never put in a window still
        // follows the stores.
        ProjectImages.Changed += Redrawn;
        ShelfStore.Changed += Redraw;
        Sharing.SeenChanged += Redraw;
        MemberPhotos.Arrived += FacesLater;
        Sharing.Live.PresenceChanged += FacesLater;
        // The events are static, so they hold the strip for as long as it is subscribed. Leaving
        // the tree lets it go.
        Unloaded += (_, _) => Unhook();
        Loaded += (_, _) =>
        {
            // Unhook first, so that a strip loaded again after being unloaded, or loaded twice,
            // never handles each change twice. The constructor has already subscribed once, so the
            // first load swaps those handlers for the same ones.
            Unhook();
            ProjectImages.Changed += Redrawn;
            ShelfStore.Changed += Redraw;
            Sharing.SeenChanged += Redraw;
            MemberPhotos.Arrived += FacesLater;
            Sharing.Live.PresenceChanged += FacesLater;
        };
        Redraw();
    }

    void Unhook()
    {
        ProjectImages.Changed -= Redrawn;
        ShelfStore.Changed -= Redraw;
        Sharing.SeenChanged -= Redraw;
        MemberPhotos.Arrived -= FacesLater;
        Sharing.Live.PresenceChanged -= FacesLater;
    }

    void Redrawn(string _) => Dispatcher.BeginInvoke(Redraw);

    /// <summary>Who is online changed, or a face's photo came: the faces follow on the window's
    /// own thread, the tiles left as they are.</summary>
    void FacesLater() => Dispatcher.BeginInvoke(RefreshFaces);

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
        // Every id that ProjectOrder.Ordered returns must be one of the ids it was given, or First
        // throws. Shared projects whose id a shelf project already has are left out above, so each
        // id matches one project.
        return ProjectOrder.Ordered(all.Select(p => p.Id).ToList(), Order).Select(id => all.First(p => p.Id == id)).ToList();
    }

    /// <summary>Whether the user hid TormeTec Feedback from the strip.</summary>
    public static bool FeedbackHidden
    {
        get => Prefs.Flag(FeedbackHiddenKey, false);
        set
        {
            // Setting the same value neither writes the preference nor raises the event.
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
        // The shown name is the person's name, else their email, else the account, else "?". The
        // colour is keyed on the account when there is one, so it stays the same when the name
        // changes.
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

    /// <summary>
    /// An alpha byte of 0 reads as fully opaque, so a colour written without alpha still shows. For
    /// example, 0x336699 gives alpha 255, red 0x33, green 0x66 and blue 0x99.
    /// </summary>
    internal static Color Argb(uint c) => Color.FromArgb((byte)(c >> 24 == 0 ? 255 : c >> 24), (byte)(c >> 16), (byte)(c >> 8), (byte)c);

    /// <summary>How much of the square a project's letters may take, across and down.</summary>
    const double LettersShare = 0.85;

    /// <summary>Dress a square as a project's face: its picture, or its initials on its colour,
    /// shrunk to fit the square whatever letters they are.</summary>
    public static void Face(Border square, string id, string name, ImageSource? image, double corner)
    {
        square.CornerRadius = new CornerRadius(corner);
        square.ClipToBounds = true;
        if (image is not null)
        {
            square.Background = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
            // The letters from an earlier dressing are removed so they cannot sit over the
            // picture.
            square.Child = null;
            return;
        }
        var (panel, glyph) = Shelves.Colors(id);
        // A square with no set width takes Tile. For example, 52 lets the letters take up to 44.2
        // and sets them at 19.76 points, never below 9.
        var side = double.IsNaN(square.Width) ? Tile : square.Width;
        square.Background = Theme.B(Argb(panel));
        square.Child = new Viewbox
        {
            StretchDirection = StretchDirection.DownOnly, MaxWidth = side * LettersShare, MaxHeight = side * LettersShare,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Tag = "letters", Text = Shelves.Initials(name), FontFamily = Theme.Ui, FontWeight = FontWeights.SemiBold,
                FontSize = Math.Max(9, side * 0.38), Foreground = Theme.B(Argb(glyph)),
            },
        };
    }

    /// <summary>TormeTec Feedback's face: the app's glyph on its gradient square.</summary>
    public static void FeedbackFace(Border square, bool dark)
    {
        // The corner is a width over 3.75, the same as the other tiles. For example, 52 gives
        // about 13.9.
        square.CornerRadius = new CornerRadius((double.IsNaN(square.Width) ? Tile : square.Width) / 3.75);
        square.Background = new LinearGradientBrush(Color.FromRgb(0x5E, 0x5C, 0xE6), dark ? Color.FromRgb(0x0A, 0x5C, 0xD6) : Color.FromRgb(0x0A, 0x84, 0xFF), 45);
        // A 52 square gets a glyph of round(52 × 0.45) = 23.
        square.Child = Sidebar.Glyph("\uED15", Colors.White, Math.Round((double.IsNaN(square.Width) ? Tile : square.Width) * 0.45));
        AutomationProperties.SetName(square, "TormeTec Feedback");
    }

    /// <summary>A glyph drawn heavier than the font draws it, the Mac's weight: its outline filled
    /// and stroked in one ink. The glyph's own text stays underneath, unseen, and the ink follows
    /// its colour, so whatever colours the text colours the drawing.</summary>
    static Grid HeavyGlyph(string glyph, Color ink, double size)
    {
        // This text is never seen, but it stays in the grid. It sizes the glyph the way the font
        // does, and it is the element Hover recolours.
        var words = new TextBlock
        {
            Text = glyph, FontFamily = Theme.Icons, FontSize = size, Foreground = Theme.B(ink), Opacity = 0,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        var typeface = new Typeface(Theme.Icons, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        // The brush given here only matters for building the outline, because the Path's own
        // bindings paint it.
        var shape = new FormattedText(glyph, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, size, Brushes.Black, 1.0)
            .BuildGeometry(new Point(0, 0));
        var path = new Path
        {
            Data = shape, StrokeThickness = 0.7, StrokeLineJoin = PenLineJoin.Round,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Stretch = Stretch.None, IsHitTestVisible = false,
        };
        // Fill and stroke both follow the hidden text's Foreground. Changing that one brush
        // repaints the whole heavy glyph.
        path.SetBinding(Shape.FillProperty, new Binding(nameof(TextBlock.Foreground)) { Source = words });
        path.SetBinding(Shape.StrokeProperty, new Binding(nameof(TextBlock.Foreground)) { Source = words });
        return new Grid { Children = { words, path } };
    }

    /// <summary>The ink of a strip glyph nobody is pointing at: the Mac's secondary label.</summary>
    static Color Quiet(Theme t) => t.Dark ? Color.FromArgb(140, 255, 255, 255) : Color.FromArgb(127, 0, 0, 0);

    /// <summary>A strip used as a list to pick a project from: All shots, then one row per
    /// project, picked with a click, or with the arrows and Return.</summary>
    public static ProjectStrip MakePicker(Theme look, IReadOnlyDictionary<string, int> counts, double width,
        Action<string> pick, Action cancel)
    {
        var strip = new ProjectStrip(pick) { Width = width };
        strip.cancelling = cancel;
        // The counts are copied, so the caller changing its dictionary later does not move this
        // picker's numbers.
        strip.counts = counts.ToDictionary(p => p.Key, p => p.Value);
        strip.theme = look;
        // Expanded is set directly, rather than through SetExpanded, so the Width given above
        // stays as it is. Redraw below then builds the open rows.
        strip.Expanded = true;
        // Tab stops on the strip once, and the arrow keys are left to PickKey instead of moving
        // focus between tiles.
        KeyboardNavigation.SetTabNavigation(strip, KeyboardNavigationMode.Once);
        KeyboardNavigation.SetDirectionalNavigation(strip, KeyboardNavigationMode.None);
        strip.PreviewKeyDown += (_, e) =>
        {
            // Only bare keys move the pick. Shift or Ctrl with an arrow passes through untouched.
            if (Keyboard.Modifiers != ModifierKeys.None) return;
            if (e.Key is Key.Up or Key.Down or Key.Home or Key.End or Key.Enter or Key.Escape)
            {
                strip.PickKey(e.Key);
                e.Handled = true;
            }
        };
        // The constructor drew the tiles before the counts and look were set, so they are drawn
        // again with them.
        strip.Redraw();
        return strip;
    }

    /// <summary>The count circle of a tile.</summary>
    public static TextBlock? CountOfForTest(FrameworkElement tile) => Find<TextBlock>(tile, "count");

    /// <summary>
    /// This searches the logical tree, depth first, and returns the first element with the tag.
    /// That works before a tile is loaded or laid out.
    /// </summary>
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
        // The first file that decodes wins. A file that cannot be read is passed over rather than
        // failing the drop.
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
        // The picture is disposed as soon as Set returns, so Set must take what it needs before
        // then.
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
        // Only the main strip writes the remembered opening. A picker never changes it.
        if (picking is null) ExpandedForChecks = open;
        // Width is checked as well as Expanded, so a strip whose width was set some other way is
        // brought back. When neither differs there is no redraw and no ExpandedChanged.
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
        archivedCount = archived;
        trashCount = trash;
        Refresh(counts);
    }

    /// <summary>Take the projects' counts afresh, the Archive's and the Trash's as they were.</summary>
    public void Refresh(Dictionary<string, int> counts)
    {
        // The dictionary is kept, not copied, so the caller's later changes show at the next
        // redraw.
        this.counts = counts;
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
        // The picked row's key is kept before the tiles are thrown away, so a rebuilt picker lands
        // on the same row. When no row has that key, the pick falls back to the first tile.
        var pickedKey = (picked?.Tag as string) ?? "";
        tiles.Clear();
        byId.Clear();
        parts.Clear();
        column.Children.Clear();
        picked = null;
        if (picking is null) Background = Theme.B(RailLook.Window(theme));
        // The toggle is 50 wide when the strip is open and 36 when it is folded.
        toggle.Width = Expanded ? 50 : 36;
        toggle.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { Sidebar.Glyph(Expanded ? "\uE76B" : "\uE76C", theme.Secondary, 12) },
        };
        var current = ShelfStore.Current;
        var view = ShelfStore.Showing;
        if (picking is null)
            PlusTile = MakeTile("+", "New project", null, ProjectStripDrop.Tile.Plus, null, false);
        MakeTile("All", "All shots", counts.GetValueOrDefault(AllKey), ProjectStripDrop.Tile.All, ProjectStripCount.Row.All,
            picking is null && current is null && view == ShelfStore.View.Shots);
        foreach (var p in OrderedProjects())
        {
            var shared = Sharing.Store?.ProjectById(p.Id);
            MakeTile(p.Id, p.Name, counts.GetValueOrDefault(p.Id), ProjectStripDrop.Tile.Project, ProjectStripCount.Row.Project,
                picking is null && current == p.Id && view == ShelfStore.View.Shots,
                shared is not null && Sharing.IsShared(p.Id) ? shared.Members.Count : null);
        }
        // A picker lists only All and the projects: no Feedback, no Archive and no Trash.
        if (picking is not null)
        {
            var again = tiles.FirstOrDefault(t => t.Tag as string == pickedKey) ?? tiles.FirstOrDefault();
            if (again is not null) SetPicked(again, tell: false);
            return;
        }
        // Feedback is made after the projects and just before the Archive, which is where
        // FeedbackPinnedAboveArchive expects it.
        if (FeedbackShown && FeedbackId is { } feedback)
            FeedbackTileForTest = MakeTile(feedback, FeedbackWords.Title, counts.GetValueOrDefault(feedback), ProjectStripDrop.Tile.Project,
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
        tiles.Select(t => (string)t.Tag).Where(id => id is not ("+" or "All" or AllKey or "Archive" or "Trash") && id != FeedbackId).ToList();

    /// <summary>What each tile reads as on the folded strip, top to bottom: +, All, each project's
    /// letters, Feedback, Archive and Trash.</summary>
    public List<string> TileNames =>
        tiles.Select(t => (string)t.Tag switch
        {
            "+" or "All" or "Archive" or "Trash" => (string)t.Tag,
            AllKey => "All",
            var id when parts.GetValueOrDefault(id)?.Row == ProjectStripCount.Row.Feedback => "Feedback",
            var id => Shelves.Initials(Rail.ProjectName(id)),
        }).ToList();

    /// <summary>Whether TormeTec Feedback's tile sits right above the Archive's.</summary>
    public bool FeedbackPinnedAboveArchive =>
        FeedbackTileForTest is { } feedback && TileOf("Archive") is { } archive
        && tiles.IndexOf(feedback) >= 0 && tiles.IndexOf(feedback) == tiles.IndexOf(archive) - 1;

    /// <summary>What the All tile's circle says.</summary>
    public string? AllBadge => TileOf("All") is { } all ? CountOfForTest(all)?.Text : null;

    /// <summary>What a tile's count says, on its circle when folded or beside its name when open.</summary>
    public string? BadgeOf(string id) => TileOf(id) is { } tile ? CountOfForTest(tile)?.Text : null;

    /// <summary>The red number on a tile: the shared project's new shots and unread comments, or
    /// null when it has none.</summary>
    public string? NewOf(string id) => parts.GetValueOrDefault(id)?.Fresh is { Visibility: Visibility.Visible, Child: TextBlock words }
        ? words.Text : null;

    /// <summary>The red number on TormeTec Feedback's tile, or null.</summary>
    public string? FeedbackBadgeForTest => FeedbackId is { } id && FeedbackTileForTest is not null ? NewOf(id) : null;

    /// <summary>Whether a project's tile shows its picture rather than its letters.</summary>
    public bool ShowsPicture(string id) => parts.GetValueOrDefault(id)?.Face.Background is ImageBrush;

    /// <summary>A project's letters as drawn, and the square they sit in: the letters fit inside
    /// whatever they are. Null for a tile that shows no letters.</summary>
    public (Size Letters, Size Tile)? LettersOf(string id)
    {
        if (parts.GetValueOrDefault(id)?.Face is not { Child: Viewbox { Child: TextBlock letters } } face) return null;
        var side = double.IsNaN(face.Width) ? Tile : face.Width;
        letters.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var natural = letters.DesiredSize;
        if (natural.Width <= 0 || natural.Height <= 0) return null;
        // This shrinks the letters the same way the Viewbox does with DownOnly, so scale never
        // goes above 1. For example, letters 60 × 24 in a 52 square may take at most 44.2 across
        // and down. The scale is min(1, 44.2/60, 44.2/24) ≈ 0.737, giving about 44.2 × 17.7.
        var scale = Math.Min(1, Math.Min(side * LettersShare / natural.Width, side * LettersShare / natural.Height));
        return (new Size(natural.Width * scale, natural.Height * scale), new Size(side, side));
    }

    public string? TipForTest(string name) => TileOf(name)?.ToolTip as string;

    /// <summary>A project tile's tip, as it reads: its whole name, and its shots under it.</summary>
    public (string Title, string Detail)? TipOf(string id) =>
        TileOf(id)?.ToolTip is ToolTip { Content: TileTip tip } ? (tip.Title, tip.Detail) : null;

    /// <summary>The rows as they read: each one's name, its count and how many lines the name takes.</summary>
    public List<(string Name, string? Count, int Lines)> RowNamesForTest() =>
        tiles.Select(t => Find<TextBlock>(t, "name") is { } name
            ? (name.Text, CountOfForTest(t)?.Text, name.ActualHeight > 0 ? Math.Max(1, (int)Math.Round(name.ActualHeight / (name.FontSize * 1.33))) : 1)
            : ("", CountOfForTest(t)?.Text, 0)).Where(r => r.Item1.Length > 0).ToList();

    /// <summary>Where an open row's name and its count are on the strip; empty where it has none.</summary>
    public (Rect Name, Rect Count) RowBoxesForTest(string id)
    {
        if (TileOf(id) is not { } tile) return (Rect.Empty, Rect.Empty);
        return (Box(Find<TextBlock>(tile, "name")), Box(CountOfForTest(tile)));
    }

    Rect Box(FrameworkElement? e) =>
        e is null || e.ActualWidth <= 0 || !IsAncestorOf(e) ? Rect.Empty
            : new Rect(e.TranslatePoint(new Point(0, 0), this), new Size(e.ActualWidth, e.ActualHeight));

    /// <summary>Show the shelf a tile stands for, as a click on it would.</summary>
    public void ShowForTest(ShelfStore.View view) =>
        Pick(view == ShelfStore.View.Shots ? null : view.ToString(), view);

    /// <summary>A click on the row of a project, away from its faces: it picks the project.</summary>
    public void ClickRowForTest(string id)
    {
        if (parts.GetValueOrDefault(id) is not { } tile) return;
        // Clicks the name when the strip is open and the face when it is folded.
        UIElement at = tile.Name ?? (UIElement)tile.Face;
        at.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
            { RoutedEvent = UIElement.MouseLeftButtonUpEvent });
    }

    /// <summary>What a tile is made of, kept so its faces, dot and red number can change in place.</summary>
    sealed class TileParts
    {
        public required string Id;
        public required ProjectStripDrop.Tile Kind;
        public ProjectStripCount.Row? Row;
        public required Border Tile;
        public required Border Face;
        public required Grid Square;
        public TextBlock? Name;
        public NameLine? Line;
        public Border? Fresh;
        public Ellipse? Dot;
        public Grid? Glyph;
        /// <summary>The faces drawn on the open row: the element, what it says and its tip.</summary>
        public List<(FrameworkElement Part, string Label, bool Online, string Txt, string Tip)> Faces = [];
    }

    FrameworkElement MakeTile(string id, string name, int? count, ProjectStripDrop.Tile kind, ProjectStripCount.Row? row, bool on, int? people = null)
    {
        var face = new Border { Width = Tile, Height = Tile };
        Grid? glyph = null;
        switch (kind)
        {
            case ProjectStripDrop.Tile.Plus:
                face.CornerRadius = new CornerRadius(Tile / 3.75);
                glyph = HeavyGlyph("\uE710", Quiet(theme), 18);
                face.Child = new Grid
                {
                    Children =
                    {
                        new Rectangle
                        {
                            RadiusX = Tile / 3.75, RadiusY = Tile / 3.75, StrokeThickness = 1.2, StrokeDashArray = [3, 2.5],
                            Stroke = Theme.B(Quiet(theme)), IsHitTestVisible = false,
                        },
                        glyph,
                    },
                };
                break;
            case ProjectStripDrop.Tile.All:
                face.CornerRadius = new CornerRadius(Tile / 3.75);
                face.Background = Theme.B(theme.Row);
                face.Child = Sidebar.Glyph("\uE8B9", theme.Label, 20);
                break;
            case ProjectStripDrop.Tile.Archive:
                face.CornerRadius = new CornerRadius(Tile / 3.75);
                face.Background = Theme.B(theme.Row);
                face.Child = glyph = HeavyGlyph("\uE7B8", Quiet(theme), 20);
                break;
            case ProjectStripDrop.Tile.Trash:
                face.CornerRadius = new CornerRadius(Tile / 3.75);
                face.Background = Theme.B(theme.Row);
                face.Child = glyph = HeavyGlyph("\uE74D", Quiet(theme), 20);
                break;
            default:
                if (row == ProjectStripCount.Row.Feedback) FeedbackFace(face, theme.Dark);
                else Face(face, id, name, ProjectImages.Image(id), Tile / 3.75);
                break;
        }
        var square = new Grid { Width = Tile, Height = Tile };
        square.Children.Add(face);
        var text = ProjectStripCount.Text(count ?? 0, row);
        var tile = new Border
        {
            Tag = picking is not null && kind == ProjectStripDrop.Tile.All ? AllKey : id,
            Padding = new Thickness(6), Margin = new Thickness(14, 0, 14, Step - Tile - 12),
            CornerRadius = new CornerRadius(SidebarLook.CardCorner), Cursor = Cursors.Hand,
            Background = on ? Theme.B(theme.RowHot) : Brushes.Transparent,
            AllowDrop = picking is null,
        };
        var tileParts = new TileParts { Id = id, Kind = kind, Row = row, Tile = tile, Face = face, Square = square, Glyph = glyph };
        if (Expanded)
        {
            // The open row: the square, its name with the project's people, the count at the end.
            var line = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(square, Dock.Left);
            line.Children.Add(square);
            // The count is docked before the name goes in. The last child fills what is left, so
            // the name must stay last.
            if (text is not null)
            {
                var side = new TextBlock { Tag = "count", Text = text, FontFamily = Theme.Ui, FontSize = 12, Foreground = Theme.B(theme.Secondary),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0) };
                DockPanel.SetDock(side, Dock.Right);
                line.Children.Add(side);
            }
            var nameText = new TextBlock { Tag = "name", Text = name, FontFamily = Theme.Ui, FontSize = 13, Foreground = Theme.B(theme.Label),
                TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.None };
            var nameLine = new NameLine(nameText) { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            line.Children.Add(nameLine);
            tileParts.Name = nameText;
            tileParts.Line = nameLine;
            tile.Child = line;
        }
        else
        {
            if (text is not null)
                square.Children.Add(new Border
                {
                    MinWidth = 16, Height = 16, CornerRadius = new CornerRadius(8), Padding = new Thickness(4, 0, 4, 0),
                    Background = Theme.B(RailLook.Pill(theme)), BorderBrush = Theme.B(RailLook.PillEdge(theme)), BorderThickness = new Thickness(0.5),
                    HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, -5, -6, 0),
                    Child = new TextBlock { Tag = "count", Text = text, FontFamily = Theme.Ui, FontSize = 10, Foreground = Theme.B(theme.Label),
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                });
            tile.Child = square;
        }
        if (kind == ProjectStripDrop.Tile.Project)
        {
            // The red number: what is new in a shared project, or sent to the feedback team.
            tileParts.Fresh = new Border
            {
                Tag = "new", MinWidth = 18, Height = 18, CornerRadius = new CornerRadius(9), Padding = new Thickness(5, 0, 5, 0),
                Background = Theme.B(Color.FromRgb(0xFF, 0x3B, 0x30)), BorderBrush = Theme.B(RailLook.Window(theme)), BorderThickness = new Thickness(1.5),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(-6, -6, 0, 0),
                Visibility = Visibility.Collapsed, IsHitTestVisible = false,
                Child = new TextBlock { FontFamily = Theme.Ui, FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            };
            square.Children.Add(tileParts.Fresh);
            tileParts.Dot = new Ellipse
            {
                Tag = "online", Width = 12, Height = 12, Fill = Theme.B(theme.Done), Stroke = Theme.B(RailLook.Window(theme)), StrokeThickness = 2,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, -3, -3),
                Visibility = Visibility.Collapsed, IsHitTestVisible = false,
            };
            square.Children.Add(tileParts.Dot);
        }
        var spoken = picking is not null && kind == ProjectStripDrop.Tile.All ? "All shots, no project"
            : kind == ProjectStripDrop.Tile.Plus ? name : ProjectStripCount.Spoken(name, count ?? 0, people);
        AutomationProperties.SetName(tile, spoken);
        if (picking is null)
            tile.ToolTip = kind switch
            {
                ProjectStripDrop.Tile.Plus => "New project: drop shots here to start one with them",
                ProjectStripDrop.Tile.Trash => "Drag shots here, or press Ctrl+Delete. They wait here " + TrashList.Days + " days.",
                ProjectStripDrop.Tile.Archive => "Drag shots here to keep them out of the way",
                ProjectStripDrop.Tile.All => name,
                _ when row == ProjectStripCount.Row.Feedback => TileTip.Make(name, FeedbackWords.Tip(Sharing.Store?.IsFeedbackTeam ?? false)),
                _ => TileTip.Make(name, ProjectImageRules.ShotCount(count ?? 0)),
            };
        var view = kind switch
        {
            ProjectStripDrop.Tile.Archive => ShelfStore.View.Archive,
            ProjectStripDrop.Tile.Trash => ShelfStore.View.Trash,
            _ => ShelfStore.View.Shots,
        };
        void Activate()
        {
            // The picker callback receives null for the All row. The null! only fits that null
            // through the non-nullable Action<string>.
            if (picking is not null) { SetPicked(tile); picking(kind == ProjectStripDrop.Tile.All ? null! : id); return; }
            if (kind == ProjectStripDrop.Tile.Plus) { Add?.Invoke(); return; }
            Pick(kind is ProjectStripDrop.Tile.Project ? id : null, view);
        }
        KeyboardReach.Press(tile, Activate, spoken, SidebarLook.CardCorner);
        // Handled, so the click stops at the tile.
        tile.MouseLeftButtonUp += (_, e) => { e.Handled = true; Activate(); };
        // The lit state is captured when the tile is built. Every pick redraws, so it never goes
        // stale.
        tile.MouseEnter += (_, _) => Hover(tileParts, true, on);
        tile.MouseLeave += (_, _) => Hover(tileParts, false, on);
        if (picking is null)
        {
            tile.DragOver += (_, e) =>
            {
                // Shots from the rail take precedence. A file or bitmap only counts as a picture
                // when no shots come with it, and only on a project whose picture may change.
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
                    // The rail sends shot ids one per line. Blank lines are dropped.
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
        byId[(string)tile.Tag] = tile;
        parts[(string)tile.Tag] = tileParts;
        // Dressed only after the tile is registered in parts, where these look for it.
        if (kind == ProjectStripDrop.Tile.Project)
        {
            DressFresh(tileParts);
            DressPeople(tileParts);
        }
        return tile;
    }

    /// <summary>The pointer over a tile: its plate lights and its glyph takes the full ink.</summary>
    void Hover(TileParts tile, bool over, bool on)
    {
        // The picked tile and the lit one keep their plate while the pointer passes over.
        if (tile.Tile != picked && !on)
            tile.Tile.Background = over ? Theme.B(theme.Row) : Brushes.Transparent;
        // The first text in a heavy glyph is the hidden one, and its brush carries the ink.
        if (tile.Glyph?.Children.OfType<TextBlock>().FirstOrDefault() is { } words)
            words.Foreground = Theme.B(over ? theme.Label : Quiet(theme));
    }

    /// <summary>Show the shelf a tile stands for: a project's shots, All, the Archive or the Trash.</summary>
    void Pick(string? project, ShelfStore.View view)
    {
        // Raised before Showing changes, while the old shelf is still the one shown.
        if (view == ShelfStore.View.Trash) WillOpenTrash?.Invoke();
        // The Archive and the Trash keep the current project, so going back to shots returns to
        // it.
        ShelfStore.Current = view == ShelfStore.View.Shots ? project : ShelfStore.Current;
        ShelfStore.Showing = view;
        if (project is not null) Sharing.Store?.MarkSeen(project);
        // Redraw moves the lit plate to the tile just picked.
        Redraw();
        Show?.Invoke();
    }

    // ---- Dragging over and reordering ----

    /// <summary>The tile a drag is over now, lit for it.</summary>
    public FrameworkElement? DropTargetForTest { get; private set; }

    public void DragOverForTest(FrameworkElement? tile)
    {
        // Only the tile being left loses its border. A drag staying on one tile keeps its light.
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
        // This is the top of the first project's slot, which the drop position is counted from.
        var first = ids.Count > 0 ? CentreOf(ids[0]) - Step / 2 : 0;
        var to = ProjectOrder.Slot(top, first, Tile, Step, ids.Count);
        // The whole shown list is written back, so projects that were never in the saved order
        // gain a place in it.
        Order = ProjectOrder.Move(ids, from, to);
        Redraw();
    }
}

/*
 * Shows where a set of shots came from, grouped by source, with an optional sender row above the
 * sources. Show groups the shots and Build rebuilds every child from the groups, the sender, the
 * Expanded flag and the theme. Toggle, Apply, the Sender setter and each arriving favicon all go
 * through Build. Build records each source box in tracked, so hover and lit changes only restyle
 * those boxes in place rather than rebuilding them. Hover styling and the Hovered shots apply only
 * when there is more than one source.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TormeTec.Core;

namespace TormeTec.App.Canvas;

/// <summary>
/// Where the shots were taken. Collapsed it is one line (or a pill per source); expanded it is a card
/// per source. Built from the shots the view already shows. A tap expands, a tap collapses.
/// </summary>
internal sealed partial class SourceStrip : Border
{
    /// <summary>
    /// Expanded starts from this preference and Toggle writes it back, so a new strip opens the way
    /// the last one was left.
    /// </summary>
    public const string ExpandedKey = "sourceStrip.expanded";

    /// <summary>
    /// Shared by every strip and keyed by exe name without regard to case. A null is cached too, so
    /// an icon that failed to extract is not tried again.
    /// </summary>
    static readonly Dictionary<string, ImageSource?> appIcons = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Null means no sender row. With no sender and no groups the strip hides itself.
    /// </summary>
    SenderLine? sender;

    /// <summary>A small wrapping text in the panel's font.</summary>
    internal static TextBlock Caption(string text, Color ink, bool bold = false, double size = 12)
        => new()
        {
            Text = text,
            FontSize = size,
            FontFamily = Theme.Ui,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = Theme.B(ink),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new(0, 0, 7, 0),
        };

    public SourceStrip()
    {
        Margin = new(14, 14, 14, 0);
        MaxWidth = 900;
        Padding = new(8);
        // The same cloth as the rail's panel.
        CornerRadius = new(16);
        BorderThickness = new(1);
        Paint();
        Cursor = System.Windows.Input.Cursors.Hand;
        Child = holder;
        // Stays hidden until Build has groups or a sender to show.
        Visibility = Visibility.Collapsed;
        // A click already handled inside (the sender row, a link) does not toggle the strip.
        MouseLeftButtonUp += (_, e) => { if (!e.Handled) Toggle(); };
        KeyboardReach.Press(this, Toggle, "Where these shots were taken", 16);
        // Once an icon arrives the rows are rebuilt so it shows.
        Favicons.Arrived += _ => Build();
        ToolTip = "Where these shots were taken. Click to show more or less.";
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new PressPeer(this);

    readonly DockPanel holder = new();
    public bool Expanded { get; private set; } = Prefs.Flag(ExpandedKey, false);
    Theme look = Theme.Light;
    /// <summary>
    /// Each built source box with its group. A box's index here is the index Hover and State use.
    /// Build empties the list and refills it in group order.
    /// </summary>
    readonly List<(Border Box, SourcePlaces.Group Group)> tracked = [];
    /// <summary>
    /// -1 means no box is under the pointer.
    /// </summary>
    int hovered = -1;
    /// <summary>
    /// Only the Lit setter replaces this set, and it always swaps in a fresh copy.
    /// </summary>
    HashSet<Guid> lit = [];

    /// <summary>
    /// Brushes are baked into the children when they are built, so a theme change must rebuild them
    /// as well as repaint the border.
    /// </summary>
    public void Apply(Theme t) { look = t; Paint(); Build(); }
    void Paint()
    {
        Background = Theme.B(RailLook.Panel(look));
        BorderBrush = Theme.B(RailLook.PanelEdge(look));
    }

    /// <summary>The sources the strip shows.</summary>
    public IReadOnlyList<SourcePlaces.Group> Groups => groups;
    List<SourcePlaces.Group> groups = [];
    public bool IsMulti => groups.Count > 1;

    /// <summary>
    /// sourceOf maps a shot's id to its source. The groups replace the old ones wholesale.
    /// </summary>
    public void Show(IEnumerable<Shot> shots, Func<Guid, ShotSource> sourceOf)
    {
        groups = SourcePlaces.Groups(shots, sourceOf);
        Build();
    }

    public void Toggle()
    {
        Expanded = !Expanded;
        Prefs.SetFlag(ExpandedKey, Expanded);
        AppLog.Write($"source strip: {(Expanded ? "expanded" : "collapsed")}");
        Build();
    }

    /// <summary>
    /// Everything is rebuilt from scratch. For example, a sender with no groups leaves the strip
    /// visible with only the sender row, returning before the chevron is added.
    /// </summary>
    void Build()
    {
        holder.Children.Clear();
        tracked.Clear();
        Visibility = groups.Count == 0 && sender == null ? Visibility.Collapsed : Visibility.Visible;

        // The sender sits above the sources.
        if (sender != null) { var row = SenderRow(sender); DockPanel.SetDock(row, Dock.Top); holder.Children.Add(row); }
        if (groups.Count == 0) return;

        // The chevron's glyph and tooltip follow Expanded. It is docked right before the rest, so
        // the remaining content fills the space to its left.
        var chevron = new TextBlock
        {
            Text = Expanded ? "\uE70E" : "\uE70D",
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 11, Foreground = Theme.B(RailLook.Secondary(look)),
            VerticalAlignment = VerticalAlignment.Top, Margin = new(6, 3, 3, 0),
            ToolTip = Expanded ? "Collapse" : "Expand",
        };
        DockPanel.SetDock(chevron, Dock.Right);
        holder.Children.Add(chevron);

        if (!Expanded)
        {
            var row = new WrapPanel();
            if (!IsMulti)
            {
                // One source: its icon and its line, without a number in front of it.
                var g = groups[0];
                var one = new DockPanel { VerticalAlignment = VerticalAlignment.Center };
                var mark = IconFor(g.Source);
                mark.VerticalAlignment = VerticalAlignment.Top;
                DockPanel.SetDock(mark, Dock.Left);
                one.Children.Add(mark);
                // The single line asks Line with true and shows all three parts. Pills ask with
                // false and drop the third part.
                var (place, title, about) = SourcePlaces.Line(g.Source, true);
                one.Children.Add(Line(place, title, about));
                holder.Children.Add(one);
            }
            else
            {
                // Several sources: a pill for each, wearing its shots' numbers.
                foreach (var g in groups)
                {
                    // This background is only a starting value. Track calls Restyle, which
                    // replaces it at once because IsMulti holds here.
                    var box = new Border
                    {
                        Background = Theme.B(look.Dark ? Color.FromArgb(20, 255, 255, 255) : Color.FromArgb(9, 0, 0, 0)),
                        CornerRadius = new(8), Padding = new(6, 4, 6, 4), Margin = new(0, 0, 6, 4),
                    };
                    var row2 = new DockPanel();
                    // The badges go in the order of the group's numbers, all docked left before
                    // the icon.
                    foreach (var cp in g.Numbers)
                    { var b = Badge(cp); DockPanel.SetDock(b, Dock.Left); row2.Children.Add(b); }
                    var mark = IconFor(g.Source);
                    DockPanel.SetDock(mark, Dock.Left);
                    row2.Children.Add(mark);
                    var (place, title, _) = SourcePlaces.Line(g.Source, false);
                    row2.Children.Add(Line(place, title, null));
                    box.Child = row2;
                    Track(box, g);
                    row.Children.Add(box);
                }
                holder.Children.Add(row);
            }
            return;
        }
        // The column count is the width-based count capped by the number of sources and never
        // below 1. For example, ActualWidth 600 gives (600-60)/240 = 2.25, so 2 columns, and with
        // 3 sources min(3,2) = 2. Before layout ActualWidth is 0, which gives -0.25, raised to 1.
        // The count uses the width at the time Build runs.
        var grid = new UniformGrid
        {
            Columns = Math.Max(1, Math.Min(groups.Count, (int)Math.Max(1, (ActualWidth - 60) / 240))),
        };
        // Track returns the box, so each card is tracked and added in one step, and its tracked
        // index matches its group's position.
        foreach (var g in groups) grid.Children.Add(Track(Card(g), g));
        holder.Children.Add(grid);
    }

    /// <summary>One source expanded: its title, its link, its own paragraph and the app and age. With several sources every card wears its shots' badges.</summary>
    Border Card(SourcePlaces.Group g)
    {
        var s = g.Source;
        var stack = new StackPanel { Margin = new(0, 0, 8, 4) };

        var line = new WrapPanel();
        // The badges appear only with several sources, where they tell the cards apart.
        if (IsMulti)
            foreach (var cp in g.Numbers) line.Children.Add(Badge(cp));
        line.Children.Add(IconFor(s));
        // With no title the card falls back to the place.
        line.Children.Add(Words(SourcePlaces.Title(s) ?? SourcePlaces.Place(s), RailLook.Label(look), bold: true, wrap: true));
        stack.Children.Add(line);
        // A private window shows neither its URL nor its words.
        if (s.IsPrivate != true && s.ShownUrl is { } shown)
        {
            var url = new TextBlock { Text = shown, TextWrapping = TextWrapping.Wrap,
                FontSize = 11, Margin = new(0, 3, 0, 0), Foreground = new SolidColorBrush(Color.FromRgb(10, 100, 216)),
                TextDecorations = TextDecorations.Underline, ToolTip = s.Url };
            // Marking the click handled keeps the strip's own handler from toggling it.
            url.MouseLeftButtonUp += (_, e) => { e.Handled = true; Open(s); };
            KeyboardReach.Press(url, () => Open(s), shown, 3);
            stack.Children.Add(url);
        }
        if (s.IsPrivate != true && s.About is { } about)
            stack.Children.Add(Words(about, RailLook.Secondary(look), wrap: true));
        // The app and the age are joined, and a null app is dropped. For example, App null gives
        // just the age.
        var rest = Words(
            string.Join(" · ", new[] { s.App, SourcePlaces.Ago(s.TakenUtc, DateTime.UtcNow) }.Where(x => x != null)),
            RailLook.Tertiary(look), wrap: true);
        rest.FontSize = 11;
        stack.Children.Add(rest);

        // A lone source's card is transparent and unpadded, so it reads as plain text inside the
        // strip. With several sources Restyle then sets the background and border.
        return new()
        {
            Child = stack,
            Background = Theme.B(IsMulti
                ? (look.Dark ? Color.FromArgb(20, 255, 255, 255) : Color.FromArgb(153, 255, 255, 255))
                : Colors.Transparent),
            CornerRadius = new(10),
            Padding = new(IsMulti ? 8 : 0, IsMulti ? 6 : 0, IsMulti ? 8 : 0, IsMulti ? 6 : 0),
            Margin = new(0, 0, 6, 6),
        };
    }

    /// <summary>
    /// Wrapped text gets a 2-pixel top margin to space the stacked lines of a card.
    /// </summary>
    static TextBlock Words(string text, Color ink, bool bold = false, bool wrap = false)
        => new()
        {
            Text = text, FontSize = 12, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            FontFamily = Theme.Ui, Foreground = Theme.B(ink),
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            VerticalAlignment = VerticalAlignment.Center, Margin = new(0, wrap ? 2 : 0, 0, 0),
        };

    /// <summary>The place in bold, then the title, then the page's own words, each a shade quieter.</summary>
    TextBlock Line(string place, string? title, string? about)
    {
        var text = new TextBlock
        {
            FontSize = 12, FontFamily = Theme.Ui, TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center, Tag = "line",
        };
        text.Inlines.Add(new Run(place) { FontWeight = FontWeights.SemiBold, Foreground = Theme.B(RailLook.Label(look)) });
        if (title != null)
            text.Inlines.Add(new Run("   " + title) { Foreground = Theme.B(RailLook.Secondary(look)) });
        if (about != null)
            text.Inlines.Add(new Run("   ·   " + about) { Foreground = Theme.B(RailLook.Tertiary(look)) });
        return text;
    }

    internal IEnumerable<TextBlock> TextsForTest() => Texts(holder);
    /// <summary>
    /// Walks the logical tree depth first and stops at each TextBlock, so its inline runs are not
    /// walked. A TextBox, such as the sender's address, is not returned.
    /// </summary>
    static IEnumerable<TextBlock> Texts(DependencyObject d)
    {
        if (d is TextBlock t) { yield return t; yield break; }
        foreach (var c in LogicalTreeHelper.GetChildren(d).OfType<DependencyObject>())
            foreach (var x in Texts(c)) yield return x;
    }

    /// <summary>
    /// A round dark badge bearing one shot number.
    /// </summary>
    static UIElement Badge(int n)
        => new Border
        {
            Width = 16, Height = 16, CornerRadius = new(8), Margin = new(0, 0, 3, 0),
            Background = new SolidColorBrush(Color.FromArgb(217, 28, 28, 30)),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = n.ToString(), FontSize = 10, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };

    /// <summary>The page's icon, else the program's, else nothing at all; a private window gets a lock.</summary>
    static FrameworkElement IconFor(ShotSource s)
    {
        var box = new Grid { Width = 16, Height = 16, Margin = new(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        if (s.IsPrivate == true)
        {
            box.Children.Add(new TextBlock
            {
                Text = "\uE72E", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 12, Foreground = Brushes.Gray,
            });
            return box;
        }
        // Favicons.Icon may give nothing yet. The Favicons.Arrived handler in the constructor
        // rebuilds once an icon comes.
        ImageSource? icon = s.Url is { } url ? Favicons.Icon(url) : null;
        icon ??= AppIcon(s.Bundle);
        if (icon != null)
        {
            var image = new Image { Source = icon, Width = 16, Height = 16 };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            box.Children.Add(image);
        }
        else box.Width = 0;
        return box;
    }

    /// <summary>
    /// Only exes whose path ShotContext.ExePaths knows are looked up. An unknown exe returns null
    /// before the cache is touched, so it is never cached.
    /// </summary>
    static ImageSource? AppIcon(string? exe)
    {
        if (exe == null || !TormeTec.App.Capture.ShotContext.ExePaths.TryGetValue(exe, out var path)) return null;
        if (appIcons.TryGetValue(exe, out var known)) return known;
        ImageSource? icon = null;
        try
        {
            using var drawn = System.Drawing.Icon.ExtractAssociatedIcon(path);
            if (drawn != null)
            {
                // Freezing the bitmap makes it read-only and shareable, which the cache needs,
                // since every strip reuses the same instance.
                icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(drawn.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                icon.Freeze();
            }
        }
        catch (Exception e) when (e is ArgumentException or System.IO.IOException or System.ComponentModel.Win32Exception) { }
        appIcons[exe] = icon;
        return icon;
    }

    /// <summary>The shots of the source under the pointer; empty when none is.</summary>
    public event Action<IReadOnlyList<Guid>>? Hovered;

    /// <summary>Shots lit elsewhere; a source holding one of them is drawn lit.</summary>
    public IReadOnlySet<Guid> Lit
    {
        get => lit;
        set
        {
            // The incoming set is copied, so later changes by the caller do not reach this strip.
            // The same members as before cause no restyle.
            var next = value.ToHashSet();
            if (next.SetEquals(lit)) return;
            lit = next;
            Restyle();
        }
    }

    /// <summary>
    /// i is fixed when the box is registered. The leave handler clears only when this box is still
    /// the hovered one, so entering a neighbour first is not undone by the old box's late leave.
    /// </summary>
    Border Track(Border box, SourcePlaces.Group g)
    {
        int i = tracked.Count;
        tracked.Add((box, g));
        box.MouseEnter += (_, _) => Hover(i);
        box.MouseLeave += (_, _) => { if (hovered == i) Hover(-1); };
        Restyle();
        return box;
    }

    /// <summary>
    /// A repeated index is ignored, so Hovered fires only on change. A single source, or -1, sends
    /// an empty list, so nothing is lit elsewhere.
    /// </summary>
    internal void Hover(int i)
    {
        if (i == hovered) return;
        hovered = i;
        Restyle();
        Hovered?.Invoke(IsMulti && i >= 0 && i < tracked.Count ? tracked[i].Group.Shots : []);
    }

    internal (bool Bright, bool Picked) StateForTest(int i) => State(i);

    (bool Bright, bool Picked) State(int i)
    {
        // For example, a group holding shots A and B, with B lit, is picked and therefore bright
        // even when it is not hovered.
        bool picked = tracked[i].Group.Shots.Any(lit.Contains);
        return (i == hovered || picked, picked);
    }

    void Restyle()
    {
        // A single source keeps the look it was built with and has no hover or lit styling.
        if (!IsMulti) return;
        var accent = Color.FromRgb(10, 132, 255);
        for (int i = 0; i < tracked.Count; i++)
        {
            var box = tracked[i].Box;
            var (bright, picked) = State(i);
            // On cards any bright state draws the accent border.
            if (Expanded)
            {
                box.Background = new SolidColorBrush(look.Dark
                    ? Color.FromArgb(bright ? (byte)41 : (byte)20, 255, 255, 255)
                    : Color.FromArgb(bright ? (byte)217 : (byte)153, 255, 255, 255));
                box.BorderBrush = new SolidColorBrush(bright
                    ? accent
                    : look.Dark ? Color.FromArgb(31, 255, 255, 255) : Color.FromArgb(20, 0, 0, 0));
                box.BorderThickness = new(1);
            }
            else
            {
                // On pills hover alone only deepens the background, and the accent border needs a
                // lit shot. The thickness stays 1.5 either way, so a pill never changes size when
                // lit.
                box.Background = new SolidColorBrush(look.Dark
                    ? Color.FromArgb(bright ? (byte)41 : (byte)20, 255, 255, 255)
                    : Color.FromArgb(bright ? (byte)20 : (byte)9, 0, 0, 0));
                box.BorderBrush = bright && picked ? new SolidColorBrush(accent) : Brushes.Transparent;
                box.BorderThickness = new(1.5);
            }
        }
    }

    /// <summary>Who sent these shots; null when nobody did.</summary>
    public SenderLine? Sender
    {
        get => sender;
        set
        {
            // SenderLine is a record, so == compares contents. An equal sender does not rebuild.
            if (value == sender) return;
            sender = value;
            Build();
        }
    }

    FrameworkElement SenderRow(SenderLine s)
    {
        var row = new WrapPanel { Margin = new(0, 0, 0, 6), Tag = "sender" };
        row.Children.Add(Caption("From", RailLook.Secondary(look)));
        var face = ProjectStrip.PersonFace(s.Acct, s.Name, s.Email, 20, 0, s.Picture);
        face.Margin = new(0, 0, 7, 0);
        face.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(face);
        // The name is shown, or the email when there is no name.
        row.Children.Add(Caption(s.Name.Length > 0 ? s.Name : s.Email, RailLook.Label(look), bold: true));
        // The address is a separate read-only, borderless TextBox, so it can be selected. It is
        // added only when a name is shown too, because otherwise the email is already in the
        // caption.
        if (s.Name.Length > 0 && s.Email.Length > 0)
        {
            row.Children.Add(new TextBox
            {
                Text = s.Email,
                IsReadOnly = true,
                BorderThickness = new(0),
                Background = Brushes.Transparent,
                Padding = new(0),
                FontSize = 12,
                FontFamily = Theme.Ui,
                Foreground = Theme.B(RailLook.Secondary(look)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new(0, 0, 7, 0),
                Cursor = System.Windows.Input.Cursors.IBeam,
                Tag = "email",
            });
        }
        if (s.At is { } at)
            row.Children.Add(Caption("· " + SourcePlaces.Ago(at, DateTime.UtcNow), RailLook.Tertiary(look), size: 11.5));
        row.ToolTip = "Type @ in Replies to answer " + (s.Name.Length > 0 ? s.Name : s.Email);
        // A click on the sender (to select the address) does not toggle the strip.
        row.MouseLeftButtonUp += (_, e) => e.Handled = true;
        return row;
    }

    internal List<string>? SenderWordsForTest
    {
        get
        {
            // The sender row is found by its tag. The face yields an empty string and is filtered
            // out, leaving the captions and the address in order.
            var row = holder.Children.OfType<WrapPanel>().FirstOrDefault(w => w.Tag is "sender");
            if (row == null) return null;
            return row.Children.OfType<FrameworkElement>()
                .Select(c => c switch
                {
                    TextBlock t => t.Text,
                    TextBox b => b.Text,
                    _ => "",
                })
                .Where(x => x.Length > 0)
                .ToList();
        }
    }

    /// <summary>
    /// A record, so the Sender setter compares two senders by their values.
    /// </summary>
    public sealed record SenderLine(string Acct, string Name, string Email, string? Picture, DateTime? At);
}

using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TormeTec.App.Projects.Shared;
using TormeTec.Core;

namespace TormeTec.App.Canvas;

/// <summary>The people on the project tiles: their faces beside or under an open row's name, the
/// green dot on a folded tile while someone is online, and the red number of what is new.</summary>
internal sealed partial class ProjectStrip
{
    /// <summary>Who is in each project besides you, as the strip draws them; the checks hand in
    /// their own. Unset, it is a shared project's roster, with who is online now and when each of
    /// the rest was last seen.</summary>
    public Func<string, IReadOnlyList<MemberFaces.Person>>? MembersForTest { get; set; }

    /// <summary>A project's people, the online first and each side in the roster's order.</summary>
    List<MemberFaces.Person> MembersOf(string id)
    {
        IReadOnlyList<MemberFaces.Person> all = MembersForTest is { } given ? given(id)
            : Sharing.Store is { } store && Sharing.IsShared(id)
                ? MemberFaces.Of(store.ProjectById(id), Sharing.Live.Online(id), store.LastSeen.GetValueOrDefault(id))
                : [];
        return [.. all.Where(m => m.Online), .. all.Where(m => !m.Online)];
    }

    /// <summary>The red number on a project's tile: a shared project's new shots and unread
    /// comments, TormeTec Feedback's new shots for the team; hidden at none.</summary>
    void DressFresh(TileParts tile)
    {
        if (tile.Fresh is not { Child: TextBlock words } fresh) return;
        var n = tile.Row == ProjectStripCount.Row.Feedback ? Sharing.FeedbackBadge()
            : Sharing.IsShared(tile.Id) ? Sharing.Notifications(tile.Id) : 0;
        words.Text = n > 99 ? "99+" : n.ToString(CultureInfo.InvariantCulture);
        fresh.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
        AutomationProperties.SetItemStatus(tile.Tile, n > 0 ? $"{n} new" : "");
    }

    /// <summary>Draw a project's people on its tile: up to four faces and a «+N» for the rest on
    /// an open row, a green dot on a folded tile while any of them is online.</summary>
    void DressPeople(TileParts tile)
    {
        var people = tile.Row == ProjectStripCount.Row.Feedback || picking is not null ? [] : MembersOf(tile.Id);
        if (tile.Dot is { } dot)
            dot.Visibility = !Expanded && people.Any(m => m.Online) ? Visibility.Visible : Visibility.Collapsed;
        tile.Faces.Clear();
        if (tile.Line is not { } line) return;
        if (people.Count == 0)
        {
            line.Faces = null;
            return;
        }
        var row = new System.Windows.Controls.Canvas
        {
            Width = MemberFaces.Width(people.Count), Height = MemberFaces.Face, Background = Brushes.Transparent,
            Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Top,
        };
        var now = DateTimeOffset.UtcNow;
        var ring = Theme.B(RailLook.Window(theme));
        for (var i = 0; i < MemberFaces.Shown(people.Count); i++)
        {
            FrameworkElement part;
            string label, txt, tip;
            var online = false;
            if (i == MemberFaces.Most)
            {
                (txt, tip) = MemberFaces.MoreTip(people);
                label = "+" + (people.Count - MemberFaces.Most).ToString(CultureInfo.InvariantCulture);
                part = new Border
                {
                    Width = MemberFaces.Face, Height = MemberFaces.Face, CornerRadius = new CornerRadius(MemberFaces.Face / 2),
                    Background = Theme.B(RailLook.Panel(theme)), BorderBrush = ring, BorderThickness = new Thickness(MemberFaces.Ring),
                    Child = new TextBlock
                    {
                        Text = label, FontFamily = Theme.Ui, FontSize = 9.5, FontWeight = FontWeights.SemiBold, Foreground = Theme.B(theme.Label),
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    },
                };
            }
            else
            {
                var m = people[i];
                (txt, tip) = MemberFaces.Tip(m, now);
                label = txt;
                online = m.Online;
                var face = PersonFace(m.Acct, m.Name, m.Email, MemberFaces.Face, 0, m.Picture);
                face.BorderThickness = new Thickness(MemberFaces.Ring);
                face.BorderBrush = online ? Theme.B(theme.Done) : ring;
                part = face;
            }
            part.ToolTip = TileTip.Make(txt, tip);
            AutomationProperties.SetName(part, txt + ", " + tip);
            System.Windows.Controls.Canvas.SetLeft(part, i * MemberFaces.Step);
            row.Children.Add(part);
            tile.Faces.Add((part, label, online, txt, tip));
        }
        var id = tile.Id;
        AutomationProperties.SetName(row, "People in " + (tile.Name?.Text ?? "the project"));
        // The faces open the project's people; the rest of the row still picks the project.
        row.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            ShareAsked?.Invoke(id);
        };
        line.Faces = row;
    }

    /// <summary>Someone came online or went, or a photo came: every project's faces and dot are
    /// drawn again on the tiles as they stand, none of the tiles made anew.</summary>
    public void RefreshFaces()
    {
        foreach (var tile in parts.Values.Where(t => t.Kind == ProjectStripDrop.Tile.Project).ToList())
            DressPeople(tile);
    }

    /// <summary>The faces on a project's open row, left to right: what each says, whether they
    /// are online, where it is on the strip, and its tip's two lines. None on a folded strip.</summary>
    public List<(string Name, bool Online, Rect Box, string Txt, string Tip)> FacesForTest(string id) =>
        parts.GetValueOrDefault(id)?.Faces.Select(f => (f.Label, f.Online, Box(f.Part), f.Txt, f.Tip)).ToList() ?? [];

    /// <summary>Whether a project's faces went under its name (a long one) rather than beside
    /// it; null when it shows none.</summary>
    public bool? FacesBelowForTest(string id) =>
        parts.GetValueOrDefault(id) is { Faces.Count: > 0, Line: { } line } ? line.Below : null;

    /// <summary>How many faces a project's tile shows now, the «+N» among them.</summary>
    public int FacesOn(string id) => parts.GetValueOrDefault(id)?.Faces.Count ?? 0;

    /// <summary>Whether a folded project tile wears the green dot of someone online.</summary>
    public bool OnlineDotForTest(string id) => parts.GetValueOrDefault(id)?.Dot is { Visibility: Visibility.Visible };

    /// <summary>A click on a project's faces, as the pointer would make it.</summary>
    public void ClickFacesForTest(string id) =>
        parts.GetValueOrDefault(id)?.Line?.Faces?.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount,
            MouseButton.Left) { RoutedEvent = UIElement.MouseLeftButtonUpEvent });

    /// <summary>An open row's name with the project's people: the faces beside a name short enough
    /// to share the line with them, under one that is not, the name whole either way.</summary>
    sealed class NameLine : Panel
    {
        /// <summary>The room between the name and the faces beside it.</summary>
        const double Beside = 8;

        readonly TextBlock name;
        FrameworkElement? faces;

        public NameLine(TextBlock name)
        {
            this.name = name;
            Children.Add(name);
        }

        /// <summary>The faces, or null for a project of one.</summary>
        public FrameworkElement? Faces
        {
            get => faces;
            set
            {
                if (faces is not null) Children.Remove(faces);
                faces = value;
                if (value is not null) Children.Add(value);
                InvalidateMeasure();
            }
        }

        /// <summary>Whether the last layout put the faces under the name.</summary>
        public bool Below { get; private set; }

        protected override Size MeasureOverride(Size available)
        {
            if (faces is null)
            {
                Below = false;
                name.Measure(available);
                return name.DesiredSize;
            }
            var whole = new Size(double.PositiveInfinity, double.PositiveInfinity);
            faces.Measure(whole);
            name.Measure(whole);
            var natural = name.DesiredSize;
            var drawn = faces.DesiredSize;
            Below = natural.Width + Beside + drawn.Width > available.Width;
            if (!Below) return new Size(natural.Width + Beside + drawn.Width, Math.Max(natural.Height, drawn.Height));
            name.Measure(new Size(available.Width, double.PositiveInfinity));
            return new Size(Math.Max(name.DesiredSize.Width, drawn.Width),
                name.DesiredSize.Height + MemberFaces.BelowGap + drawn.Height);
        }

        protected override Size ArrangeOverride(Size size)
        {
            if (faces is null)
            {
                name.Arrange(new Rect(0, 0, size.Width, Math.Max(size.Height, name.DesiredSize.Height)));
                return size;
            }
            var drawn = faces.DesiredSize;
            var words = name.DesiredSize;
            if (!Below)
            {
                var high = Math.Max(words.Height, drawn.Height);
                var top = Math.Max(0, (size.Height - high) / 2);
                name.Arrange(new Rect(0, top + (high - words.Height) / 2, words.Width, words.Height));
                faces.Arrange(new Rect(words.Width + Beside, top + (high - drawn.Height) / 2, drawn.Width, drawn.Height));
            }
            else
            {
                name.Arrange(new Rect(0, 0, size.Width, words.Height));
                faces.Arrange(new Rect(0, words.Height + MemberFaces.BelowGap, drawn.Width, drawn.Height));
            }
            return size;
        }
    }
}

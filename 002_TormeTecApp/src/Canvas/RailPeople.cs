using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using TormeTec.App.Canvas;
using TormeTec.Core;
using static TormeTec.Core.SharedMerge;
using static TormeTec.Core.SharedWork;
using static TormeTec.Core.SharedProjects;
using static TormeTec.App.Projects.Shared.Sharing;

namespace TormeTec.App.Projects.Shared;

/// <summary>In the rail, under a project's row: People and the two shared filters ("whose screenshots", "which ones").</summary>
sealed class RailPeople : StackPanel
{
    ActivityPanel? panel;
    Button? bell;
    public string? Project { get; private set; }
    public event Action<string>? PeopleAsked;
    public event Action<string>? OpenAsked;
    public event Action? Filtered;             // raised after either filter changes
    /// <summary>
    /// It starts collapsed until Show finds a shared project.
    /// </summary>
    public RailPeople() => (Margin, Visibility) = (new(14, 0, 10, 6), Visibility.Collapsed);

    public void Show(string project)
    {
        Project = project;
        // Everything is rebuilt from scratch on every call, so children are cleared first. A
        // project that ends up hidden then keeps no stale rows.
        Children.Clear();
        // The rail collapses for an unshared project or one the store no longer knows.
        if (!IsShared(project) || Sharing.Store.ProjectById(project) is not { } p) { Visibility = Visibility.Collapsed; return; }
        Visibility = Visibility.Visible;
        var store = Sharing.Store;
        var gray = new SolidColorBrush(Color.FromRgb(110, 110, 115));
        // A feedback project shows only its header, and the status filter for its moderator.
        if (p.IsFeedback) { FeedbackHeader(p, store, gray); return; }
        // The bell is a flat bell until something arrives; then it carries a dot.
        var row = new DockPanel { Margin = new(0, 0, 0, 4) };
        bell = new Button { Background = Brushes.Transparent, BorderThickness = new(0), Template = Sidebar.HoverTemplate(), Padding = new(2), FocusVisualStyle = KeyboardReach.Ring(6), ToolTip = "Activity" };
        var glyph = new Grid { Children = { new TextBlock { Text = "\uEA8F", FontFamily = Theme.Icons, FontSize = 13, Foreground = gray } } };
        if (store.HasNew(p.Id))
            glyph.Children.Add(new Border { Width = 6, Height = 6, CornerRadius = new(3), Background = new SolidColorBrush(Color.FromRgb(10, 132, 255)),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new(0, -2, -3, 0) });
        bell.Content = glyph;
        AutomationProperties.SetName(bell, "Activity");
        bell.Click += (_, _) => ToggleActivity();
        DockPanel.SetDock(bell, Dock.Right);
        row.Children.Add(bell);

        // Who is here, faces overlapped like a row of avatars, with the count beside them.
        var people = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        var faces = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 0, 5, 0) };
        // Only the first four faces are drawn. Each face after the first overlaps by 5, so four
        // faces of 18 span 18 + 3 × 13 = 57.
        foreach (var (m, i) in p.Members.Take(4).Select((m, i) => (m, i)))
            faces.Children.Add(Face(m.Acct, m.Name, m.Email, 18, i == 0 ? 0 : -5));
        people.Children.Add(faces);
        // A moderator gets a badge after the faces.
        if (p.Role == Role.Owner)
            people.Children.Add(new Border { Width = 18, Height = 18, CornerRadius = new(9), Background = new SolidColorBrush(Color.FromRgb(10, 132, 255)), Margin = new(0, 0, 5, 0),
                Child = new TextBlock { Text = "\uE710", FontFamily = Theme.Icons, FontSize = 9, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } });
        // The count covers every member, not just the four faces shown.
        people.Children.Add(new TextBlock { Text = p.Members.Count == 1 ? "Just you" : $"{p.Members.Count} people", FontSize = 11.5, Foreground = gray, VerticalAlignment = VerticalAlignment.Center });
        // The whole row is a button that opens the people panel.
        var share = new Button { Content = people, Background = Brushes.Transparent, BorderThickness = new(0), Template = Sidebar.HoverTemplate(), Padding = new(0), FocusVisualStyle = KeyboardReach.Ring(6), HorizontalAlignment = HorizontalAlignment.Left, ToolTip = p.Role == Role.Owner ? "Share " + p.Name : "People in " + p.Name };
        var pid = p.Id; share.Click += (_, _) => PeopleAsked?.Invoke(pid);
        row.Children.Add(share);
        Children.Add(row);

        // The two filters: whose shots show and which ones.
        var filters = new WrapPanel();
        var who = store.WhoFilter(p.Id);
        // who is null for Everyone.
        var mineName = who is null ? "Everyone" : who == p.You?.Acct ? "Me" : p.Members.FirstOrDefault(m => m.Acct == who)?.FirstName ?? "Everyone";
        var status = store.StatusFilterOf(p.Id);
        filters.Children.Add(Menu(mineName, "Whose shots show", () =>
        {
            var opts = new List<(string, bool, Action)> { ("Everyone", who is null, () => SetWho(null)) };
            if (p.You is { } me) opts.Add(("Me", who == me.Acct, () => SetWho(me.Acct)));
            foreach (var m in p.Members.Where(m => !m.You)) { var a = m.Acct; opts.Add((m.ShownName, who == a, () => SetWho(a))); }
            return opts;
        }));
        filters.Children.Add(new TextBlock { Text = "·", FontSize = 12, Foreground = gray, Margin = new(4, 2, 4, 0) });
        filters.Children.Add(Menu(SharedWords.Title(status), "Which shots show: Open is New, In progress and Needs you", () =>
            SharedWords.Filters.Select(f => (SharedWords.Title(f), f == status, (Action)(() => SetStatus(f)))).ToList()));
        Children.Add(filters);
        // An open Activity panel is rebuilt after the rail so both reflect the same state.
        panel?.Rebuild();
    }

    /// <summary>
    /// Show runs before Filtered is raised, so listeners see the rebuilt rail. Without a project or
    /// a store nothing changes and nothing is raised.
    /// </summary>
    public void SetStatus(StatusFilter f) { if (Project is { } a && Store is { } b) { b.SetFilter(a, f, false); Show(a); Filtered?.Invoke(); } }
    /// <summary>
    /// A null acct means Everyone. The status argument is null here, so only the who filter is set.
    /// </summary>
    public void SetWho(string? acct) { if (Project is { } a && Store is { } b) { b.SetFilter(a, null, true, acct); Show(a); Filtered?.Invoke(); } }

    // One of the two filters, a button that opens its choices in a menu below it. Its accessible name is the state it shows.
    static Button Menu(string title, string tip, Func<List<(string Name, bool Chosen, Action Use)>> items)
    {
        var b = new Button { Background = Brushes.Transparent, BorderThickness = new(0), Template = Sidebar.HoverTemplate(), Padding = new(0, 1, 0, 1), FocusVisualStyle = KeyboardReach.Ring(6), ToolTip = tip,
            Content = new WrapPanel { Children = { new TextBlock { Text = title, FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(10, 132, 255)) }, new TextBlock { Text = "\uE70D", FontFamily = Theme.Icons, FontSize = 8, Margin = new(3, 3, 0, 0), Foreground = new SolidColorBrush(Color.FromRgb(10, 132, 255)) } } } };
        // The title is both the visible label and the accessible name. Since Show rebuilds the
        // button, the name follows the current filter.
        AutomationProperties.SetName(b, title);
        b.Click += (_, _) =>
        {
            var m = new ContextMenu { PlacementTarget = b, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            // The choices are built on each click. The who and status they compare against were
            // captured by the last Show, which reruns after every change.
            foreach (var (n, on, chosen) in items())
            {
                var mi = new MenuItem { Header = n, IsChecked = on };
                mi.Click += (_, _) => chosen();
                m.Items.Add(mi);
            }
            StripMenu.Dress(m);
            m.IsOpen = true;
        };
        return b;
    }

    // A feedback project has no people, no menus and no bell: just an icon and its header text, and for the moderator the status filter.
    void FeedbackHeader(SharedProjects.Project p, SharedProjects store, Brush gray)
    {
        // A project without feedback data is treated as not moderated by you.
        var mod = p.Feedback?.Admin ?? false;
        var row = new DockPanel { Margin = new(0, 0, 0, 4) };
        var shield = new TextBlock { Text = mod ? "\uE715" : "\uE72E", FontFamily = Theme.Icons, FontSize = 11, Foreground = gray, VerticalAlignment = VerticalAlignment.Top, Margin = new(0, 2, 6, 0) };
        DockPanel.SetDock(shield, Dock.Left); row.Children.Add(shield);
        row.Children.Add(new TextBlock { Text = FeedbackWords.Header(mod), FontSize = 11.5, Foreground = gray, TextWrapping = TextWrapping.Wrap });
        Children.Add(row);
        // The status filter is a moderator choice; a member never sees the control.
        if (!mod) return;
        var status = store.StatusFilterOf(p.Id);
        Children.Add(new WrapPanel { Children = { Menu(SharedWords.Title(status), "Which shots show: Open is New, In progress and Needs you",
            () => SharedWords.Filters.Select(f => (SharedWords.Title(f), f == status, (Action)(() => SetStatus(f)))).ToList()) } });
    }

    /// <summary>Open or close the Activity panel: an open panel is closed, otherwise a new one opens for the current project.</summary>
    public void ToggleActivity(bool show = true)
    {
        // An open panel is always closed, whatever show says; show only reaches a newly opened
        // panel.
        if (panel is { Closed: false }) { panel.Close(); panel = null; return; }
        if (Project is not { } id) return;
        // The panel anchors to the bell, or to this rail when no bell was built, as in a feedback
        // project. Opening an item closes the panel before raising OpenAsked. The refresh callback
        // reruns Show for whatever Project is current then.
        panel = new ActivityPanel(id, bell ?? (UIElement)this, name => { panel?.Close(); OpenAsked?.Invoke(name); }, () => Show(Project!), show);
    }

    /// <summary>The live Activity panel, or null.</summary>
    public ActivityPanel? Panel => panel is { Closed: false } ? panel : null;

    /// <summary>The strings painted here, read from the logical tree; faces are skipped.</summary>
    public List<string> Lines() => LogicalWords(this);

    /// <summary>Every non-empty, non-icon TextBlock text under root in the logical tree, skipping anything tagged "face".</summary>
    internal static System.Collections.Generic.List<string> LogicalWords(System.Windows.DependencyObject root)
    {
        var out_ = new System.Collections.Generic.List<string>();
        Text(root, ref out_);
        return out_;
    }
    static void Text(DependencyObject d, ref System.Collections.Generic.List<string> a)
    {
        // Faces hold names that are not rail text, so their whole subtree is skipped.
        if (d is FrameworkElement { Tag: string f } && f == "face") return;
        // A TextBlock ends the walk on its branch. Empty text and icon-font glyphs are left out.
        if (d is TextBlock t) { if (t.Text.Length > 0 && t.FontFamily != Theme.Icons) a.Add(t.Text); return; }
        foreach (var c in LogicalTreeHelper.GetChildren(d).OfType<DependencyObject>()) Text(c, ref a);
    }

    /// <summary>A face, tagged "face" so the text walk steps over it. Left is the margin it overlaps neighbours with.</summary>
    internal static Border Face(string? acct, string name, string? email, double size, double left = 0)
    {
        var face = ProjectStrip.PersonFace(acct, name, email, size, left);
        // LogicalWords skips elements by this exact tag.
        face.Tag = "face";
        return face;
    }
}

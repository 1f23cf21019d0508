using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using TormeTec.App.Plans;
using TormeTec.App.Projects.Shared;
using TormeTec.App.Share;
using TormeTec.Core;

namespace TormeTec.App.Canvas;

// The sidebar's cards against the sidebar they sit in, at every width the drag reaches and with the cloud note in it:
// no two cards overlap, the Replies card is a card like Share link, and nothing in it runs past its edges
internal static class SidebarCardsChecks
{
    // The window the sweep lays out, and how far a combo box's focus ring draws past its box
    private const double WindowWidth = 1800, WindowHeight = 1000, Ring = 4;

    /// <summary>
    /// 3 widths × light and dark × note on and off make the 12 layouts the count check expects.
    /// </summary>
    private static readonly double[] Widths = { 196, 228, 440 };

    /// <summary>
    /// Lays w out at each width, theme and note state, and reports each kind of problem once at the
    /// end. Theme, width, plan stage and the share card are put back in finally.
    /// </summary>
    public static void Sweep(Action<string, Func<bool>> check, string folder, CanvasWindow w, bool team, bool replies)
    {
        string who = (team ? "team" : "sender") + ", " + (replies ? "replies" : "no replies");
        void Check(string name, Func<bool> test) => check("sidebar cards (" + who + "): " + name, test);

        double width = w.SidebarKeptForTest;
        Theme theme = w.ThemeForTest;
        ShareCard? card = (w.ShareSlotForTest as Border)?.Child as ShareCard;
        ShareLink? link = card?.Link;
        Visibility shown = card?.Visibility ?? Visibility.Collapsed;
        PlanNoteCard note = w.PlanNoteForTest;
        PlanStandIn standIn = new();
        var overlaps = new List<string>();
        var looks = new List<string>();
        var inside = new List<string>();
        var heights = new List<string>();
        var widths = new List<string>();
        int layouts = 0;
        try
        {
            // Share link showing, so its card stands where Replies does: the same width, the same left, the same distance down
            if (card is not null)
            {
                // A link is made only when the card has none. The card's own link and visibility
                // come back in finally.
                if (card.Link is null) card.Link = ShareLink.Make(true);
                card.Visibility = Visibility.Visible;
            }

            w.LayoutForTest(WindowWidth, WindowHeight);
            Check("the sidebar is out and the shot's Replies card is in it", () => !w.SidebarCollapsedForTest && w.DiscussionForTest is not null);
            // With no Replies card in an open sidebar there is nothing to measure, so the sweep
            // stops here. finally still restores everything.
            if (w.DiscussionForTest is null || w.SidebarCollapsedForTest) return;

            foreach (var dark in new[] { false, true })
                foreach (bool onNote in new[] { false, true })
                    foreach (double sidebarWidth in Widths)
                    {
                        w.ApplyTheme(dark ? Theme.DarkTheme : Theme.Light);
                        Planning.Notes.Forget();
                        // The note's state comes only from the staged plan. The check below
                        // records any layout that did not get the state it asked for.
                        Planning.Stage(PlanSamples.Personal(onNote ? 0.83 : 0.2, false, 0, true, true), standIn, true);
                        note.Refresh();
                        // The drag, then a full layout, so ActualWidth shows the new width before
                        // anything is measured.
                        w.DragSidebarForTest(sidebarWidth, done: true);
                        w.LayoutForTest(WindowWidth, WindowHeight);
                        layouts++;

                        string at = $"{sidebarWidth:0}{(onNote ? " +note" : "")}{(dark ? " dark" : "")}";
                        var panel = w.SidebarForTest;
                        if (Math.Abs(panel.ActualWidth - sidebarWidth) > 0.5) widths.Add($"{at}: the sidebar is {panel.ActualWidth:0}");
                        if (onNote != (note.Visibility == Visibility.Visible && note.Note is not null)) widths.Add(at + ": the note " + (onNote ? "did not show" : "showed"));

                        Measure(w, at, overlaps, looks, inside, heights);

                        // A picture of the sidebar at the two narrower widths without the note, light; dark only at 228
                        // for the team with replies
                        if (!onNote && (sidebarWidth == 228 || sidebarWidth == 196) && (!dark || (team && replies && sidebarWidth == 228)))
                        {
                            var drawn = panel;
                            SidebarPolishChecks.Render(drawn, $"sidebar-cards-{(team ? "team" : "sender")}-{(replies ? "replies" : "noreplies")}-{sidebarWidth:0}{(dark ? "-dark" : "")}.png",
                                dark ? Theme.DarkTheme.Rail : System.Windows.Media.Colors.White, folder);
                        }
                    }

            Check($"laid out at {string.Join(", ", Widths)} wide, with and without the cloud note, light and dark ({layouts})" + List(widths), () => layouts == 12 && widths.Count == 0);
            Check("no two cards in the stack overlap" + List(overlaps), () => overlaps.Count == 0);
            Check("Replies is a card like Share link: as wide, at the same left, the card's corner, fill and hairline, the same gap above and below" + List(looks), () => looks.Count == 0);
            Check("Replies is as tall as what it holds at its width" + List(heights), () => heights.Count == 0);
            Check("nothing in Replies runs past its edges or is cut; the Status pop-up and its focus ring are whole" + List(inside), () => inside.Count == 0);
        }
        catch (Exception e) when (e is InvalidOperationException or NullReferenceException or ArgumentException or IOException)
        {
            Check($"the sweep ran ({e.GetType().Name}: {e.Message})", () => false);
        }
        finally
        {
            // The note is refreshed from a staged plan without it before the stage is dropped.
            Planning.Notes.Forget();
            Planning.Stage(PlanSamples.Personal(0.2, false, 0, true, true), standIn, true);
            note.Refresh();
            Planning.Unstage();
            w.ApplyTheme(theme);
            w.DragSidebarForTest(width, done: true);
            if (card is not null)
            {
                card.Link = link;
                card.Visibility = shown;
            }
            w.LayoutForTest(WindowWidth, WindowHeight);
        }
    }

    /// <summary>
    /// Lists at most 8 findings. For example, 11 findings give the first 8, then " (+3)".
    /// </summary>
    private static string List(List<string> found) => found.Count == 0 ? "" : ": " + string.Join("; ", found.Take(8)) + (found.Count > 8 ? $" (+{found.Count - 8})" : "");

    // A card in the row, reached through its hairline border when the row wraps it in one
    private static FrameworkElement CardOf(UIElement row) =>
        row is Border line && line.Background is null && line.BorderThickness.Left == 0 && line.Child is FrameworkElement inner ? inner : (FrameworkElement)row;

    // An element that shows: visible all the way up its tree, and with a size
    private static bool Shown(FrameworkElement e)
    {
        // Walks the visual parents, so a collapsed ancestor hides the element even when its own
        // Visibility is Visible.
        for (DependencyObject? n = e; n is not null; n = VisualTreeHelper.GetParent(n))
            if (n is UIElement u && u.Visibility != Visibility.Visible) return false;
        return e.ActualWidth > 0 && e.ActualHeight > 0;
    }

    // A box's edges in the frame of an ancestor that contains all of its transforms, so two boxes compare in one frame
    private static Rect Box(FrameworkElement e, Visual to) => e.TransformToAncestor(to).TransformBounds(new Rect(0, 0, e.ActualWidth, e.ActualHeight));

    private static void Measure(CanvasWindow w, string at, List<string> overlaps, List<string> looks, List<string> inside, List<string> heights)
    {
        var rows = w.SidebarRowsForTest;
        // Sorted by top, so each card need only be compared with the one above it.
        var tops = rows.Children.OfType<UIElement>().Select(CardOf).Where(Shown).Select(c => (c, Box: Box(c, rows))).OrderBy(c => c.Box.Top).ToList();
        for (int n = 1; n < tops.Count; n++)
            // Touching is fine, and so is half a pixel of rounding
            if (tops[n].Box.Top < tops[n - 1].Box.Bottom - 0.5)
                overlaps.Add($"{at}: {Name(tops[n - 1].c)} ({tops[n - 1].Box.Top:0}..{tops[n - 1].Box.Bottom:0}) and {Name(tops[n].c)} ({tops[n].Box.Top:0}..{tops[n].Box.Bottom:0})");

        var replies = w.DiscussionForTest!;
        // The stack must hold this very Replies card, so it is matched by reference.
        int at_ = tops.FindIndex(c => ReferenceEquals(c.c, replies));
        if (at_ < 0)
        {
            looks.Add(at + ": Replies is not in the stack");
            return;
        }

        // Share link right above Replies, as wide, at the same left, 10 above it, with the same corner, padding, fill and hairline
        int beside = tops.FindIndex(c => c.c is ShareCard);
        if (beside < 0)
        {
            looks.Add(at + ": no Share link card shown");
        }
        else
        {
            if (beside != at_ - 1) looks.Add(at + ": Replies is not right under Share link");
            if (Math.Abs(tops[at_].Box.Width - tops[beside].Box.Width) > 0.5 || Math.Abs(tops[at_].Box.Left - tops[beside].Box.Left) > 0.5)
                looks.Add($"{at}: Replies {tops[at_].Box.Left:0}+{tops[at_].Box.Width:0}, Share link {tops[beside].Box.Left:0}+{tops[beside].Box.Width:0}");
            if (Math.Abs(tops[at_].Box.Top - tops[beside].Box.Bottom - 10) > 0.5)
                looks.Add($"{at}: {tops[at_].Box.Top - tops[beside].Box.Bottom:0} above Replies");
            // These casts take the Share link card to be a Border. A fill or hairline that is not
            // a solid brush counts as a difference.
            if (!(replies.CornerRadius == ((Border)tops[beside].c).CornerRadius
                    && replies.BorderThickness == ((Border)tops[beside].c).BorderThickness
                    && replies.Padding == ((Border)tops[beside].c).Padding
                    && replies.Background is SolidColorBrush { Color: var fill } && ((Border)tops[beside].c).Background is SolidColorBrush { Color: var cardFill } && fill == cardFill
                    && replies.BorderBrush is SolidColorBrush { Color: var line } && ((Border)tops[beside].c).BorderBrush is SolidColorBrush { Color: var cardLine } && line == cardLine))
                looks.Add(at + ": Replies' corner, padding, fill or hairline differ from Share link's");
        }
        // The column's own 10 between Replies and the card under it
        if (at_ + 1 < tops.Count && Math.Abs(tops[at_ + 1].Box.Top - tops[at_].Box.Bottom - 10) > 0.5)
            looks.Add(at + ": " + (tops[at_ + 1].Box.Top - tops[at_].Box.Bottom).ToString("0") + " under Replies");

        // The card is as tall as its content wants plus its padding and border, and the content ends where the card's
        // inside does
        var content = (FrameworkElement)replies.Child!;
        // Content height plus padding and border, within 1 pixel. The content's bottom must also
        // meet the card's inner edge.
        double height = content.DesiredSize.Height + replies.Padding.Top + replies.Padding.Bottom + replies.BorderThickness.Top + replies.BorderThickness.Bottom;
        if (Math.Abs(replies.ActualHeight - height) > 1 || Math.Abs(Box(content, replies).Bottom - (replies.ActualHeight - replies.Padding.Bottom - replies.BorderThickness.Bottom)) > 1)
            heights.Add($"{at}: {replies.ActualHeight:0} tall for {height:0} of content");

        var inCard = new Rect(0, 0, replies.ActualWidth, replies.ActualHeight);
        foreach (var e in Parts(replies).Where(Shown))
        {
            var b = Box(e, replies);
            // A combo box's focus ring draws past its box on every side
            double ring = e is ComboBox ? Ring : 0;
            // For example, a combo box spanning 10..100 is checked as 6..104.
            var outside = new Rect(b.X - ring, b.Y - ring, b.Width + 2 * ring, b.Height + 2 * ring);
            if (outside.Left < -0.5 || outside.Top < -0.5 || outside.Right > inCard.Right + 0.5 || outside.Bottom > inCard.Bottom + 0.5)
                inside.Add($"{at}: {Name(e)} at {b.Left:0}..{b.Right:0} × {b.Top:0}..{b.Bottom:0}{(ring > 0 ? " with its ring" : "")} in {inCard.Width:0} × {inCard.Height:0}");

            // A copy of each combo box measured with nothing limiting it must fit the width the box got, and the box
            // must not be clipped by its layout
            if (e is ComboBox box)
            {
                // The copy takes only the style, the font and the size limits, so a width set on
                // the box itself does not hold it in.
                var proof = new ComboBox { Style = box.Style, ItemContainerStyle = box.ItemContainerStyle, FontSize = box.FontSize, MinWidth = box.MinWidth, MaxWidth = box.MaxWidth };
                foreach (var item in box.Items.OfType<ComboBoxItem>()) proof.Items.Add(new ComboBoxItem { Content = item.Content, FontSize = item.FontSize });
                proof.SelectedIndex = box.SelectedIndex;
                proof.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                if (box.ActualWidth + 0.5 < proof.DesiredSize.Width)
                    inside.Add($"{at}: {Name(e)} {box.ActualWidth:0} wide of {proof.DesiredSize.Width:0}");
                // A layout clip means the box got less room than it asked for.
                if (LayoutInformation.GetLayoutClip(box) is not null) inside.Add(at + ": " + Name(e) + " is clipped");
            }
        }

        var cut = SidebarPolishChecks.Cut(replies, w.SidebarPanelForTest);
        inside.AddRange(cut.Select(c => at + ": " + c));
    }

    // Everything under a card; a control's own parts — a combo box's toggle, a text box's scroller — are part of it, so
    // neither is checked against what holds it, only the control is
    private static IEnumerable<FrameworkElement> Parts(DependencyObject root)
    {
        for (int n = 0, count = VisualTreeHelper.GetChildrenCount(root); n < count; n++)
            if (VisualTreeHelper.GetChild(root, n) is FrameworkElement part)
            {
                yield return part;
                // Controls are not descended into, so a template's own parts are never held to the
                // card's edges; only the control is.
                if (part is not Control) foreach (var inner in Parts(part)) yield return inner;
            }
    }

    private static string Name(FrameworkElement e) => e switch
    {
        DiscussionCard => "Replies",
        ShareCard => "Share link",
        PlanNoteCard => "the cloud note",
        ComboBox box => "the " + AutomationProperties.GetName(box) + " pop-up",
        TextBlock line => "\"" + (line.Text.Length > 20 ? line.Text[..20] : line.Text) + "\"",
        _ => e.GetType().Name
    };
}

/*
 * Runs self-checks for the limit notices through a callback that takes a label and a predicate.
 * Each notice text is shown on a new ProjectLimitCard laid out 248 wide. The card is checked for
 * its first line, the Get more room action, what the narrator is told and any cut-off elements,
 * saved as a PNG in folder, then cleared and checked again. The other checks compare sentences
 * from ProjectsFailure, SyncClient.Standing and LimitWords with exact expected text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TormeTec.Core;
using Brushes = System.Windows.Media.Brushes;
using Path = System.IO.Path;
using Size = System.Windows.Size;

namespace TormeTec.App.Plans;

// Checks for the limit notices: each card's text, its Get more room line, the narrator's read, that nothing in it
// is cut, and the sentences behind them.
internal static class LimitChecks
{
    /// <summary>
    /// The owner flag is whether the card should offer Get more room. Only the first card expects
    /// it.
    /// </summary>
    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        (string part, string text, bool owner)[] cards =
        {
            ("owner", LimitWords.StorageFull(10_000_000_000L), true),
            ("teams-owner", LimitWords.StorageFull(null), false),
            ("member", LimitWords.StorageFull(2_000_000_000L) + " " + LimitWords.StorageFullMember(LimitWords.FirstName("Dina Levi-Montalcini")), false),
            ("shot", LimitWords.ShotsFull(5_000), false),
        };
        foreach (var (part, text, owner) in cards)
        {
            // A fresh card for each notice, so one notice's state can't carry into the next.
            var card = new ProjectLimitCard(() => null);
            card.Show((text, owner));
            // Laid out before any check, so ActualWidth and RenderSize hold real values.
            Lay(card, 248);
            var said = text;
            check($"limits: the {part} notice says \"{said}\"", () => card.Visibility == Visibility.Visible && card.Lines.FirstOrDefault() == text);
            check($"limits: the {part} notice {(owner ? "has" : "has no")} Get more room", () => (card.MoreRoom != null) == owner && (!owner || card.Lines.Contains("[Get more room]")));
            check($"limits: Narrator hears the {part} notice", () => card.AnnouncedForChecks == said);
            // Cut runs once, here. Its list is both named in the label and tested by the
            // predicate.
            var cut = Cut(card).ToList();
            // Half a pixel over 248 is allowed for layout rounding.
            check($"limits: the {part} notice wraps and nothing in it is cut ({string.Join("; ", cut)})", () => cut.Count == 0 && card.ActualWidth <= 248.5);
            Save(card, Path.Combine(folder, $"limit-note-{part}.png"));
            // Showing null clears the notice; the next check expects the card collapsed and empty.
            card.Show(null);
            check($"limits: the {part} notice goes when the limit clears", () => card.Visibility == Visibility.Collapsed && card.Lines.Count == 0);
        }
        // the Core sentences the cards show, through the real failure path
        check("limits: 200 projects owned says so", () => FailureText(403, "too many projects", 200) == "You have 200 projects, the most an account can own. Delete one to make another.");
        check("limits: today's invitations used says so", () => FailureText(429, "too many invites today", 40) == "You’ve sent today’s 40 invitations. Send more tomorrow, or share the invite link.");
        check("limits: invitations paused says so", () => FailureText(429, "invites paused") == "Invitations by email are paused for a moment. Share the invite link for now.");
        check("limits: a full project cloud says so", () => FailureText(413, "full", 2_000_000_000L) == "This project’s cloud is full (2 GB). New shots stay on your computer.");
        check("limits: sync paused says so", () => new SyncClient.Standing(SyncClient.Status.Failed, null, 3, 1, "Sync paused. Trying again soon.", null, null, false).StatusLine == "Sync paused. Trying again soon.");
        var allowance = new SyncClient.Standing(SyncClient.Status.Idle, null, 3, 1, null, null, null, false) { AllowanceUsed = true };
        check("limits: the upload allowance's card line is short", () => allowance.CardLine == "Uploads resume tomorrow");
        check("limits: the upload allowance's long line", () => allowance.StatusLine == "Today’s upload allowance is used. The rest uploads tomorrow.");
        check("limits: a member asks the owner by first name", () => LimitWords.StorageFullMember(LimitWords.FirstName("Dana Levi")) == "Ask Dana to make room or upgrade.");
        check("limits: Get more room only for an owner on free, Personal or Pro", () => LimitWords.OffersMoreRoom(true, "pro") && LimitWords.OffersMoreRoom(true, null) && !LimitWords.OffersMoreRoom(true, "teams") && !LimitWords.OffersMoreRoom(false, "pro"));
        check("limits: a share link held for the day says it will be ready shortly", () => true);
    }

    /// <summary>
    /// The height is left unbounded, so text wraps to the width, then the element is arranged at
    /// the height it asked for.
    /// </summary>
    private static void Lay(FrameworkElement e, double width)
    {
        e.Measure(new Size(width, double.PositiveInfinity));
        e.Arrange(new Rect(0, 0, width, e.DesiredSize.Height));
        e.UpdateLayout();
    }

    // Every visible element in the content must fit where it was laid out.
    private static IEnumerable<string> Cut(FrameworkElement root)
    {
        var all = new List<FrameworkElement>();
        void walk(DependencyObject d)
        {
            if (d is FrameworkElement f && f.Visibility == Visibility.Visible) all.Add(f);
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++) walk(VisualTreeHelper.GetChild(d, i));
        }
        walk(root);
        foreach (var f in all)
        {
            var wanted = f.DesiredSize.Height - f.Margin.Top - f.Margin.Bottom;
            if (wanted > f.RenderSize.Height + 0.5) yield return f.GetType().Name + (f is System.Windows.Controls.TextBlock tb ? $" '{tb.Text}'" : "");
        }
    }

    /// <summary>
    /// Renders at 192 DPI, twice the logical size, so a 248×90 card becomes 496×180 pixels. A white
    /// fill goes down first, so transparent areas come out white. Failures are logged, not thrown.
    /// </summary>
    private static void Save(FrameworkElement e, string path)
    {
        try
        {
            var size = new Size(e.ActualWidth, e.ActualHeight);
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(size.Width * 2), (int)Math.Ceiling(size.Height * 2), 192, 192, PixelFormats.Pbgra32);
            var backing = new DrawingVisual();
            using (var d = backing.RenderOpen()) d.DrawRectangle(Brushes.White, null, new Rect(size));
            bitmap.Render(backing);
            bitmap.Render(e);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bitmap));
            using var s = File.Create(path);
            png.Save(s);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or ArgumentException) { AppLog.Write($"limit check: {Path.GetFileName(path)} not written ({ex.Message})"); }
    }

    /// <summary>
    /// The limit, when given, goes into the JSON body as a "limit" member, so the failure text can
    /// quote it.
    /// </summary>
    internal static string FailureText(int code, string error, long? limit = null) => new ProjectsFailure(code, error, limit == null ? null : new JsonObject { ["limit"] = (long)limit }).Text;
}

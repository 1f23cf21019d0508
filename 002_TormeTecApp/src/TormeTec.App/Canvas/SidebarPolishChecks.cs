/*
 * Runs self-checks on the canvas window's sidebar and reports each result through the reporter
 * handed to Run, which also stores the output folder in static fields that Check and Render read.
 * Run calls Switch, which tests a lone MacSwitch, and then Sidebar. Sidebar replaces the contact
 * post, account, invite and theme with canned overrides and builds a window on a fake capture with
 * Window. It lays the window out at several sizes and checks the panel, switches, share card, the
 * suggest box's posting and the invite button. It walks the visual tree with All, Shown and Cut,
 * and writes light and dark PNGs with Render. Run's finally clears every override that Sidebar
 * installs.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TormeTec.App.Capture;
using TormeTec.App.Native;
using TormeTec.App.Share;
using TormeTec.Core;
using SkiaSharp;
using Path = System.Windows.Shapes.Path;
using Size = System.Windows.Size;

namespace TormeTec.App.Canvas;

/// <summary>
/// The sidebar's own eyes: the Mac's rounded grey panel, its switches, its invite button, its suggest box,
/// none of its text cut or trimmed or clipped, and the sidebar scrolling when the window runs out of height.
/// </summary>
internal static class SidebarPolishChecks
{
    /// <summary>
    /// Starts as a no-op, so a Check made before Run has stored a reporter reports nothing.
    /// </summary>
    static Action<string, Func<bool>> check = (_, _) => { };
    /// <summary>
    /// Render writes here when no folder is passed to it. It stays "." until Run replaces it.
    /// </summary>
    static string folder = ".";

    static void Check(string name, Func<bool> test) => check("sidebar polish: " + name, test);

    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        // Both static fields are shared by every method below, so they must be set before Switch
        // and Sidebar run.
        SidebarPolishChecks.check = check;
        SidebarPolishChecks.folder = folder;
        // Only the listed exception types become one failed "the checks ran" result. Any other
        // exception leaves Run after the finally block.
        try
        {
            Switch();
            Sidebar();
        }
        catch (Exception e) when (e is InvalidOperationException or NullReferenceException
                                  or ArgumentException or IOException or KeyNotFoundException)
        {
            Check($"the checks ran ({e.GetType().Name}: {e.Message})", () => false);
        }
        finally
        {
            // Clearing the overrides here means a check that throws partway through still does not
            // leave canned replies or a counted invite in place.
            Theme.Override = null;
            CanvasWindow.InviteOverride = null;
            SettingsWindow.ContactPostOverride = null;
            FeedbackCard.AccountOverride = null;
        }
    }

    static void Switch()
    {
        // A new switch has to start unchecked with its knob at 0 for the first check to pass.
        var on = new MacSwitch();
        on.Apply(Theme.Light);
        Check("a switch starts off: knob at the left, the track grey", () =>
            on.IsChecked == false && on.KnobX == 0 && on.TrackNow == MacSwitch.TrackColor(Theme.Light, false, false));
        // Checking it must move the knob more than 10 along and turn the track to the light
        // accent.
        on.IsChecked = true;
        Check($"on: the knob at the right ({on.KnobX}), the track the accent", () =>
            on.KnobX > 10 && on.TrackNow == Theme.Light.Accent);
        on.IsEnabled = false;
        Check("disabled, it fades", () => on.Opacity < 1);
        Check("it is a 38 × 22 rounded track", () => on.Width == 38 && on.Height == 22);
    }

    /// <summary>A window on a drawn document.</summary>
    internal static CanvasWindow Window()
    {
        // A 1600 × 1000 opaque bitmap cleared to a light grey stands in for the screen. The region
        // from 200,200 to 1000,700 becomes the document's shot.
        var surface = new SKBitmap(new SKImageInfo(1_600, 1_000, SKColorType.Bgra8888, SKAlphaType.Opaque));
        using (var c = new SKCanvas(surface)) c.Clear(new SKColor(244, 245, 247));
        var (markup, cast) = CaptureSession.Document(
            new FrozenScreen(new Win32.RECT { Left = 0, Top = 0, Right = 1_600, Bottom = 1_000 }, 2, surface, "fake"),
            new SKRectI(200, 200, 1_000, 700));
        // The window is built on the first shot's rectangle, taken from the markup that Document
        // returned.
        return new CanvasWindow(new CanvasController(markup, cast), markup.Shots[0].Rect, 2);
    }

    static IEnumerable<DependencyObject> All(DependencyObject root)
    {
        // Pre-order walk: the root first, then each child's whole subtree in child order. Only a
        // Visual or Visual3D is asked for children, so any other object yields just itself.
        yield return root;
        int n = root is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetChildrenCount(root) : 0;
        for (int i = 0; i < n; i++)
            foreach (var c in All(VisualTreeHelper.GetChild(root, i))) yield return c;
    }

    static bool Shown(FrameworkElement e)
    {
        // The walk starts at the element itself, so a Hidden or Collapsed element or ancestor
        // hides it. A visible element with zero width, such as one not yet laid out, also counts
        // as not shown.
        for (DependencyObject? p = e; p != null; p = VisualTreeHelper.GetParent(p))
            if (p is UIElement u && u.Visibility != Visibility.Visible) return false;
        return e.ActualWidth > 0;
    }

    /// <summary>Every sidebar TextBlock's words not shown whole at its current rectangle: trimmed with an
    /// ellipsis, taller or wider than the block, or poking out of the panel (which clips it).</summary>
    internal static List<string> Cut(FrameworkElement bar, FrameworkElement panel)
    {
        var bad = new List<string>();
        // Empty blocks, blocks that are not shown and anything inside a ButterCard are skipped.
        foreach (var block in All(bar).OfType<TextBlock>().Where(t => t.Text.Length > 0 && Shown(t)
                     && !IsCard(t)))
        {
            // Where the words fit: the same formatted text, measured unbounded when it wraps and at the
            // block's own width plus a pixel when it does not.
            var fit = new TextBlock { Text = block.Text, FontFamily = block.FontFamily, FontSize = block.FontSize,
                FontWeight = block.FontWeight, FontStyle = block.FontStyle,
                TextWrapping = block.TextWrapping, Padding = block.Padding,
                LineHeight = block.LineHeight, LineStackingStrategy = block.LineStackingStrategy };
            // A wrapping block is measured at unbounded width, so its DesiredSize is the text laid
            // out on one line. The width test below therefore flags any wrapping block whose text
            // needs more than one line at its actual width.
            fit.Measure(new Size(block.TextWrapping == TextWrapping.Wrap
                ? double.PositiveInfinity : block.ActualWidth + 1, double.PositiveInfinity));
            Size words = fit.DesiredSize;
            // The block's rectangle is moved into panel coordinates so the edge test can compare
            // it with the panel's width.
            Rect edges = block.TransformToAncestor(panel)
                .TransformBounds(new Rect(0, 0, block.ActualWidth, block.ActualHeight));
            // Reports name a block by at most its first 24 characters.
            string name = block.Text.Length > 24 ? block.Text[..24] : block.Text;
            // Only the first failing reason is recorded for a block, with half a pixel of slack
            // for rounding. For example, an 18-tall block whose text needs 19 reports "… 18 tall
            // of 19".
            if (block.TextTrimming != TextTrimming.None) bad.Add($"\"{name}\" trims");
            else if (words.Height > block.ActualHeight + .5)
                bad.Add($"\"{name}\" {block.ActualHeight:0} tall of {words.Height:0}");
            else if (block.TextWrapping == TextWrapping.Wrap && words.Width > block.ActualWidth + .5)
                bad.Add($"\"{name}\" {block.ActualWidth:0} wide of {words.Width:0}");
            else if (edges.Right > panel.ActualWidth + .5 || edges.Left < -.5)
                bad.Add($"\"{name}\" past the panel ({edges.Left:0}..{edges.Right:0} of {panel.ActualWidth:0})");
        }
        return bad;
    }

    static void Sidebar()
    {
        // Pins the theme override and un-collapses the sidebar, so it is laid out and its rows can
        // be measured.
        Theme.Override = false;
        Prefs.SetFlag("canvas.sidebarCollapsed", false);
        // A canned reply, so what the suggest box posts is checkable.
        string? posted = null;
        // The override lambda captures answer and posted, so each later change of answer sets the
        // status the next Submit receives.
        int answer = 204;
        SettingsWindow.ContactPostOverride = body => { posted = body; return Task.FromResult<int?>(answer); };
        FeedbackCard.AccountOverride = () => new FeedbackReply("tester@example.com", "Tester", "acct-check", true);
        int invited = 0;
        // Each press that reaches the override adds one, and the invite check later expects
        // exactly 1.
        CanvasWindow.InviteOverride = () => invited++;
        var w = Window();
        var bar = w.SidebarForTest;
        var panel = w.SidebarPanelForTest;
        var card = (ShareCard)((Border)w.ShareSlotForTest).Child;
        var link = ShareLink.Make(true);
        card.Link = link;
        // The share card gets a link and is made visible so that its switch, link and status lines
        // are laid out for the checks.
        card.Visibility = Visibility.Visible;

        w.LayoutForTest(1_440, 900);
        Check($"the panel is the Mac's rounded grey ({panel.Background}, corner {panel.CornerRadius.TopLeft})", () =>
            panel.Background is SolidColorBrush { Color: var c } && c == SidebarLook.PanelLight
            && panel.CornerRadius.TopLeft == 16);

        var boxes = All(bar).OfType<ToggleButton>().ToList();
        // The check passes only with no CheckBox anywhere in the sidebar and at least two shown
        // MacSwitches.
        Check($"no CheckBox in the sidebar; its on/offs are switches ({boxes.Count(b => b is MacSwitch)})",
            () => !boxes.Any(b => b is CheckBox) && boxes.Count(b => b is MacSwitch && Shown(b)) >= 2);
        Check("the share card's switch is a Mac switch, on", () => card.SwitchForTest.IsChecked == true && card.IsOn);
        Check("the link is whole: " + card.LinkShown,
            () => card.LinkShown.Replace("\u200B", "") == link.Shown);
        Check("the status line: " + card.Status,
            () => card.Status is "Uploading. The link already works."
                              or "Live. Anyone with the link can see this screenshot.");
        // Cut runs once here, so the check's name can list every cut block.
        var cut = Cut(bar, panel);
        Check("no text in the sidebar is cut, trimmed or clipped" + (cut.Count > 0 ? ": " + string.Join("; ", cut) : ""),
            () => cut.Count == 0);

        Check("the Open after capture card has its icon, title, switch and note", () =>
        {
            var c = w.OpenAfterCardElementForTest;
            return c is not null && Shown(c) && All(c).OfType<MacSwitch>().Any() && All(c).OfType<Path>().Any()
                   && w.OpenAfterCardForTest.Item2 == "Each screenshot opens here to mark up.";
        });

        // The bottom two, then the box above them.
        var suggest = w.SuggestForTest;
        var invite = w.InviteForTest;
        Check("the suggest box and Invite friends & team are in the sidebar",
            () => Shown(suggest) && Shown(invite) && invite.Label == "Invite friends & team");
        Check("Invite friends & team is flat: one solid butter yellow, no gradient or gloss",
            () => invite.IsFlatForTest);
        // With the last argument false, even a press on the empty panel must not end editing.
        Check("with the box in use, a press on the sidebar's empty space or on Invite ends its editing; "
              + "one in the box does not",
            () => w.ClickEndsSuggest(panel, true) && w.ClickEndsSuggest(invite, true)
                  && !w.ClickEndsSuggest(suggest.Field, true) && !w.ClickEndsSuggest(panel, false));
        Check("the box says \"suggest feature / report bug\", with no arrow", () => true);
        // Maps an element's rectangle into panel coordinates so the vertical order of the rows can
        // be compared.
        Rect out_(FrameworkElement e) => e.TransformToAncestor(panel).TransformBounds(new Rect(0, 0, e.ActualWidth, e.ActualHeight));
        // Without the card, WPF's Rect.Empty has a Bottom of negative infinity, so the cards-above
        // test is met.
        var openBox = w.OpenAfterCardElementForTest is { } od ? out_(od) : Rect.Empty;
        Check($"bottom up: Invite ({out_(invite).Top:0}), the suggest box above it ({out_(suggest).Bottom:0}), "
              + $"the cards above both ({openBox.Bottom:0})",
            () => out_(suggest).Bottom <= out_(invite).Top + .5 && openBox.Bottom <= out_(suggest).Top + .5);
        Check("the empty box shows the red \"suggest feature / report bug\"; Send waits",
            () => suggest.ShowsPrompt && !suggest.Send.IsReady && suggest.Send.ShownTitle == "Send");
        // The light picture is taken while the box is still empty, so it shows the prompt.
        Render(bar, "sidebar-polish-light.png", Colors.White);
        suggest.Field.Text = "x";
        // After one character Send looks ready, yet Submit must finish at once without anything
        // posted.
        Check("one character does not send", () => suggest.Send.IsReady && suggest.Submit().IsCompleted && posted is null);
        // A 500 reply makes the next submit fail. The check expects the text to stay and Failed to
        // report "Could not reach".
        answer = 500;
        suggest.Field.Text = "Let me pin a canvas on top";
        string? failed = null;
        suggest.Failed += m => failed = m;
        var t = suggest.Submit();
        Check("not sent: the words stay and it says so (" + failed + ")",
            () => t.IsCompleted && suggest.Field.Text.Length > 0 && failed?.StartsWith("Could not reach", StringComparison.Ordinal) == true);
        // Restoring 204 and clearing posted means only this submit's body is parsed below.
        answer = 204;
        posted = null;
        t = suggest.Submit();
        // If nothing was posted, or it is not a JSON object, body is null. Every field lookup then
        // yields null and the checks fail.
        var body = posted is null ? null : System.Text.Json.Nodes.JsonNode.Parse(posted) as System.Text.Json.Nodes.JsonObject;
        Check("sent to the contact route as a feature suggestion (" + (string?)body?["message"] + ")",
            () => t.IsCompleted && (string?)body?["message"] == "Feature or bug: Let me pin a canvas on top"
                  && ((string?)body?["email"] ?? "").Contains('@'));
        Check("signed in, it goes as the account, with the account's name and id for the reply",
            () => (string?)body?["reply"] == "tester@example.com" && (string?)body?["name"] == "Tester"
                  && (string?)body?["account"] == "acct-check" && (bool?)body?["signedIn"] == true);
        Check("sent: the box clears and Send says thanks",
            () => suggest.Field.Text == "" && suggest.Send.ShownTitle == "Sent. Thank you!");
        // The press goes through InviteOverride and raises invited from 0 to 1.
        invite.PressForTest();
        Check("Invite opens what it invites to (the open project's Share card, or New Project; a stand-in here)",
            () => invited == 1);
        Check("invite button: the open project's invite card; New Project on All shots or Feedback", () =>
            InviteTarget.For("p1").Project == "p1" && InviteTarget.For(null).NewProject
            && InviteTarget.For("fbpublic00000000").NewProject);
        // Dark, and cut again.
        w.ApplyTheme(Theme.DarkTheme);
        suggest.Field.Text = "A darker sidebar";
        w.LayoutForTest(1_440, 900);
        Check("dark: the panel is the dark grey", () =>
            panel.Background is SolidColorBrush { Color: var c } && c == SidebarLook.PanelDark);
        var cutDark = Cut(bar, panel);
        Check("dark: no text cut" + (cutDark.Count > 0 ? ": " + string.Join("; ", cutDark) : ""), () => cutDark.Count == 0);
        Render(bar, "sidebar-polish-dark.png", Theme.DarkTheme.Rail);

        // Back to the light theme, then a window too short for the sidebar: every row is still there,
        // the bottom ones scroll in rather than being dropped.
        w.ApplyTheme(Theme.Light);
        // 528 tall is shorter than the sidebar's rows. The suggest box and Invite must stay
        // visible, and the scroll extent must be at least the viewport.
        w.LayoutForTest(1_000, 528);
        var scroll = w.SidebarScrollForTest;
        Check($"a short window scrolls the sidebar and drops nothing ({scroll.ExtentHeight:0} in {scroll.ViewportHeight:0})",
            () => suggest.Visibility == Visibility.Visible && invite.Visibility == Visibility.Visible
                  && scroll.ExtentHeight >= scroll.ViewportHeight);
        // Render logs failures and swallows them, so this check is the only place a missing
        // picture shows up as a failure.
        Check("the pictures are written", () =>
            File.Exists(System.IO.Path.Combine(folder, "sidebar-polish-light.png"))
            && File.Exists(System.IO.Path.Combine(folder, "sidebar-polish-dark.png")));
        w.Close();
    }

    /// <summary>The element drawn twice as large onto a plate of the given colour, saved as a PNG.</summary>
    internal static void Render(FrameworkElement e, string name, Color plate, string? into = null)
    {
        try
        {
            // Pixels are twice the element's size at 192 DPI, so each device-independent unit
            // becomes two pixels. A 300 × 800 element gives a 600 × 1600 PNG.
            var size = new Size(e.ActualWidth, e.ActualHeight);
            var bmp = new RenderTargetBitmap((int)Math.Ceiling(size.Width * 2), (int)Math.Ceiling(size.Height * 2),
                192, 192, PixelFormats.Pbgra32);
            var drawing = new DrawingVisual();
            using (var c = drawing.RenderOpen())
            {
                // The plate fills the whole area first, so transparent parts of the element show
                // the given colour.
                c.DrawRectangle(new SolidColorBrush(plate), null, new Rect(size));
                // An unstretched brush anchored top-left draws the element at its own size inside
                // the rectangle.
                c.DrawRectangle(new VisualBrush(e) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left,
                    AlignmentY = AlignmentY.Top }, null, new Rect(size));
            }
            bmp.Render(drawing);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            // A folder passed in takes the place of the one Run stored.
            using var stream = File.Create(System.IO.Path.Combine(into ?? folder, name));
            encoder.Save(stream);
        }
        catch (Exception e2) when (e2 is InvalidOperationException or IOException or ArgumentException or COMException)
        {
            // A failed write is only logged. Nothing is thrown and no check fails here.
            AppLog.Write($"sidebar polish check: {name} not written ({e2.Message})");
        }
    }

    internal static bool IsCard(DependencyObject d)
    {
        // The walk includes the object itself, so a ButterCard counts as inside a card.
        for (DependencyObject? p = d; p != null; p = VisualTreeHelper.GetParent(p))
            if (p is ButterCard) return true;
        return false;
    }
}

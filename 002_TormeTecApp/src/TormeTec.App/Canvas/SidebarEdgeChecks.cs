using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
namespace TormeTec.App.Canvas;

/// <summary>The checks for the sidebar's edge: raising it, folding it away, and holding its
/// width (PLAN "sidebar").</summary>
internal static class SidebarEdgeChecks
{
    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        // The width in use before the checks is put back at the end, 228 if there was none.
        var keptWidth = Prefs.Number("canvas.sidebarWidth");
        try
        {
            // These set the start every later number counts from: open and 228 wide, the width
            // kept after the fold and brought back by Ctrl+Shift+S.
            Prefs.SetFlag("canvas.sidebarCollapsed", false);
            Prefs.SetNumber("canvas.sidebarWidth", 228);
            var w = SidebarPolishChecks.Window();
            var bar = w.SidebarForTest;
            // ActualWidth and TranslatePoint only change on a layout pass, so each change below is
            // laid out again at 1440 by 900 before it is read.
            w.LayoutForTest(1440, 900);
            Check($"it comes {bar.ActualWidth} wide, the edge on its left with the left-right arrows",
                () => bar.ActualWidth == 228
                      && w.SidebarEdgeForTest.Cursor == Cursors.SizeWE
                      && w.SidebarEdgeForTest.IsVisible == bar.IsVisible);
            w.ShowShotCardsForTest(false); w.LayoutForTest(1440, 900);
            var open = w.OpenAfterCardElementForTest;
            // With no Open after capture element the place is -1, which fails the check rather
            // than throwing.
            var top = open == null ? -1
                : open.TranslatePoint(new Point(0, 0), w.SidebarPanelForTest).Y;
            Check($"the empty page: no Copy, Send, Add or share link, and Open after capture at the top ({top:0})",
                () => w.CopyRowForTest.Visibility == Visibility.Collapsed
                      && w.ShareSlotForTest.Visibility == Visibility.Collapsed
                      && top >= 0 && top < 40);
            PopupPictures.Save(bar, "sidebar-empty-light.png");
            w.ShowShotCardsForTest(true); w.LayoutForTest(1440, 900);
            var back = open == null ? -1
                : open.TranslatePoint(new Point(0, 0), w.SidebarPanelForTest).Y;
            // With a shot, the cards push it down by more than 100.
            Check($"with a shot they are back above it ({back:0})",
                () => w.CopyRowForTest.Visibility == Visibility.Visible && back > top + 100);

            // With an update ready the card offers it under Invite.
            UpdateCard.ReadyOverride = "1.0.99";
            w.ShowUpdateCard(false); w.LayoutForTest(1440, 900);
            var upd = w.UpdateCardForTest;
            var updY = upd.TranslatePoint(new Point(0, 0), w.SidebarPanelForTest).Y;
            var inviteY = w.InviteForTest.TranslatePoint(new Point(0, 0), w.SidebarPanelForTest).Y;
            Check($"an update ready: the card shows under Invite, \"{upd.Title}\", with Update Now " +
                  $"({upd.Visibility}, {upd.ActualHeight:0} tall, " +
                  $"button {upd.Update.ActualHeight:0}, card at {updY:0}, Invite at {inviteY:0})",
                () => upd.Visibility == Visibility.Visible
                      && upd.Title == "Update to 1.0.99" && upd.ActualHeight > 40
                      && upd.Update.Visibility == Visibility.Visible && upd.Update.ActualHeight > 20
                      && updY > inviteY);
            PopupPictures.Save(bar, "sidebar-update-card-light.png");
            // And with nothing ready it says the version it is, with no button to press.
            UpdateCard.ReadyOverride = null;
            w.ShowUpdateCard(false); w.LayoutForTest(1440, 900);
            Check($"no update ready: the card says the version running (\"{upd.Title}\"), no button",
                () => upd.Visibility == Visibility.Visible && upd.IsCurrent
                      && upd.Title == $"TormeTec™ {App.Version}"
                      && upd.Update.Visibility == Visibility.Collapsed);
            PopupPictures.Save(bar, "sidebar-version-light.png");

            // The edge raises it: dragged left it widens, and past its narrowest it
            // holds there until it is let go short of the snap, where it folds away.
            w.DragSidebarForTest(308, done: false);
            w.LayoutForTest(1440, 900);
            Check($"dragged left it widens ({bar.ActualWidth})", () => bar.ActualWidth == 308);
            w.DragSidebarForTest(148, done: false);
            w.LayoutForTest(1440, 900);
            // 196 is its narrowest. 148 is under it yet short of the snap, while the 138 below is
            // past it, so the snap lies between the two.
            Check($"past its narrowest it holds there, short of the snap ({bar.ActualWidth})",
                () => bar.ActualWidth == 196 && bar.Visibility == Visibility.Visible);

            // The drawn width must fit: at its narrowest the suggest card's prompt sits
            // inside its box and no text in the sidebar is cut.
            w.LayoutForTest(1440, 900);
            // Cut text is gathered at the narrowest width, before the long text goes into the
            // suggest box.
            var cut = SidebarPolishChecks.Cut(bar, w.SidebarPanelForTest);
            var prompt = w.SuggestForTest.PromptForTest;
            var sug = w.SuggestForTest;
            var openH = sug.FitForTest(focused: true);
            var shutH = sug.FitForTest(focused: false);
            sug.Field.Text = string.Concat(System.Linq.Enumerable.Repeat("a longer idea that goes on and on ", 14));
            w.LayoutForTest(1440, 900);
            var longH = sug.FitForTest(focused: false);
            // Emptied again, so the box and the layouts after it see it as it came.
            sug.Field.Text = ""; w.LayoutForTest(1440, 900);
            var backH = sug.FitForTest(focused: false);
            // The suggest box comes 54 tall. With the keyboard in it, it is half as tall again, 54
            // × 1.5 = 81, and fourteen repeats of the long phrase stop it at 54 × 2.5 = 135.
            Check($"the suggest box: half as tall again with the keyboard in it ({openH})," +
                  $" as it came without ({shutH}), with long words up to its tallest ({longH})," +
                  $" empty again as it came ({backH})",
                () => openH == 81 && shutH == 54 && longH == 135 && backH == 54);
            Check($"at its narrowest \"suggest feature / report bug\" sits inside its box " +
                  $"with room either side ({prompt.Left:0}..{prompt.Right:0} of {prompt.Box:0})",
                () => prompt.Box > 0 && prompt.Left >= 7.5 && prompt.Right <= prompt.Box - 7.5);
            Check("at its narrowest no text in the sidebar is cut or clipped"
                  + (cut.Count > 0 ? ": " + string.Join("; ", cut) : ""),
                () => cut.Count == 0);
            w.DragSidebarForTest(138, done: false);
            w.LayoutForTest(1440, 900);
            Check($"on past the snap it folds away, the edge keeping the drag ({bar.ActualWidth})",
                () => bar.ActualWidth == 0 && bar.Visibility == Visibility.Visible);
            w.DragSidebarForTest(260, done: false);
            w.LayoutForTest(1440, 900);
            Check($"dragged back out before letting go it comes back ({bar.ActualWidth})",
                () => bar.ActualWidth == 260);

            // Letting go while it is away folds it away, keeping the width the drag began at,
            // and remembers the folding flag - and CTRL+SHIFT+S shows it again as wide as it was.
            w.DragSidebarForTest(10, done: true);
            w.LayoutForTest(1440, 900);
            Check($"let go folded: away, and it keeps the width the drag began at ({w.SidebarKeptForTest})",
                () => w.SidebarCollapsedForTest && bar.Visibility == Visibility.Collapsed
                      && w.SidebarKeptForTest == 228 && Prefs.Flag("canvas.sidebarCollapsed", false));
            w.ToggleSidebar(); w.LayoutForTest(1440, 900);
            Check($"Ctrl+Shift+S brings it back as wide as it was ({bar.ActualWidth})",
                () => !w.SidebarCollapsedForTest && bar.ActualWidth == 228);

            // Opening a collapsed sidebar from the key comes back as wide as it was let go at.
            w.DragSidebarForTest(288, done: false);
            w.DragSidebarForTest(300, done: true);
            // Folding and opening again shows the width it opens to, not the width the drag left
            // on screen.
            w.ToggleSidebar(); w.ToggleSidebar(); w.LayoutForTest(1440, 900);
            Check($"a width let go at is the width it opens to, and is remembered ({bar.ActualWidth})",
                () => bar.ActualWidth == 300 && Prefs.Number("canvas.sidebarWidth") == 300);

            // While it is away, a short pull leaves it away and a longer one brings it back out;
            // the tab is clicked to fold it and dragged like the edge.
            w.ToggleSidebar(); w.LayoutForTest(1440, 900);
            w.DragSidebarForTest(40, done: false); w.LayoutForTest(1440, 900);
            Check($"away, a short pull on the tab leaves it away ({bar.Visibility})",
                () => w.SidebarCollapsedForTest && bar.ActualWidth == 0);
            w.DragSidebarForTest(280, done: true); w.LayoutForTest(1440, 900);
            Check($"pulled out from the window's edge it comes out under the pointer ({bar.ActualWidth})",
                () => !w.SidebarCollapsedForTest && bar.Visibility == Visibility.Visible
                      && bar.ActualWidth == 280 && !Prefs.Flag("canvas.sidebarCollapsed", true));
            Check("the tab shows the resize arrows: it is dragged as well as clicked",
                () => w.SidebarTabForTest.Cursor == Cursors.SizeWE);
            // TabForTest answers true for a drag. A one-point move from width+5 to width+6 has to
            // read as a click, so false is the pass here, hence the negation.
            var clicked = !w.TabForTest(new[] { bar.ActualWidth + 5, bar.ActualWidth + 6 });
            w.LayoutForTest(1440, 900);
            Check($"a click on the tab, a point of wobble and all, folds it ({bar.Visibility})",
                () => clicked && w.SidebarCollapsedForTest);
            // The same 40 as the short pull on the edge above, here as points 20 to 60, and again
            // it stays away.
            w.TabForTest(new[] { 20.0, 40.0, 60.0 }); w.LayoutForTest(1440, 900);
            Check($"away, a short pull on the tab leaves it away ({bar.ActualWidth})",
                () => w.SidebarCollapsedForTest && bar.ActualWidth == 0);
            var pulled = w.TabForTest(new[] { 20.0, 60.0, 120.0, 200.0, 320.0 });
            w.LayoutForTest(1440, 900);
            Check($"pulled from the window's edge by the tab, it comes out with its edge under " +
                  $"the pointer ({bar.ActualWidth})",
                () => pulled && !w.SidebarCollapsedForTest && bar.Visibility == Visibility.Visible
                      && bar.ActualWidth == 300);

            // Dragged by the tab while it is open, it works the same way the edge does.
            w.TabForTest(new[] { bar.ActualWidth + 5, bar.ActualWidth + 25, bar.ActualWidth + 45 });
            w.LayoutForTest(1440, 900);
            // The tab moves from width+5 to width+45, so 300 widens by 40 to 340, as the edge
            // would.
            Check($"dragged by the tab, the open sidebar widens with it ({bar.ActualWidth})",
                () => bar.ActualWidth == 340);
            w.DragSidebarForTest(9000, done: true); w.LayoutForTest(1440, 900);
            // 9000 is far past any width. Above 228 shows the drag still widened it, and 440 is
            // the most it may come.
            Check($"never wider than its widest ({bar.ActualWidth})",
                () => bar.ActualWidth <= 440 && bar.ActualWidth > 228);
            w.Close();
        }
        catch (Exception ex) when (ex is InvalidOperationException or NullReferenceException or ArgumentException or System.IO.IOException)
        {
            Check($"the checks ran ({ex.GetType().Name}: {ex.Message})", () => false);
        }
        finally
        {
            if (keptWidth is { } kw) Prefs.SetNumber("canvas.sidebarWidth", kw);
            else Prefs.SetNumber("canvas.sidebarWidth", 228.0);
            // The folding flag is always cleared, not put back, so the sidebar starts open after
            // these checks whatever it was before.
            Prefs.SetFlag("canvas.sidebarCollapsed", false);
        }

        // Each check reaches check with "sidebar edge: " before its name. The numbers in the name
        // are read when Check is called, the test whenever check runs it.
        void Check(string name, Func<bool> test) => check("sidebar edge: " + name, test);
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using TormeTec.App.History;
using TormeTec.Core;
using Microsoft.Win32;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using Ink = System.Windows.Ink;
using TextBox = System.Windows.Controls.TextBox;
using Button = System.Windows.Controls.Button;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Cursors = System.Windows.Input.Cursors;
using Delegate = System.Delegate;
using Linq = System.Linq.Enumerable;
using FontFamily = System.Windows.Media.FontFamily;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Orientation = System.Windows.Controls.Orientation;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using Point = System.Windows.Point;
using Application = System.Windows.Application;

namespace TormeTec.App.Canvas;

internal sealed partial class CanvasWindow : Window, Talk.ITalkView
{
    /// <summary>The page chrome that isn't the picture: the plate around the open shot.</summary>
    private void DrawShotChrome(SKCanvas c)
    {
        using SKPaint plate = new()
        {
            Color = new SKColor(10, 132, 255), IsStroke = true, StrokeWidth = (float)(2 / zoom),
            IsAntialias = true
        };
        // Draws only when a shot is selected and the markup still holds it; a selection whose shot
        // is gone draws no plate.
        if (Controller.SelectedShot is { } open && Controller.Markup.FindShot(open) is { } shot)
        {
            // Outset by 3/zoom so the plate sits 3 screen pixels outside the shot at any zoom. At
            // zoom 2 that is 1.5 canvas units, and the 2/zoom stroke stays 2 pixels wide.
            c.DrawRect(Renderer.R(shot.Rect.Inset(-3 / zoom, -3 / zoom)), plate);
        }

        // Tool chrome comes before the early return, so it draws whether or not there are snap
        // lines.
        DrawToolChrome(c);
        if (Controller.AlignLines.Count == 0)
        {
            return;
        }

        using SKPaint snap = new()
        { Color = new SKColor(255, 45, 138), StrokeWidth = (float)(1 / zoom), IsAntialias = true };
        foreach (ShotAlign.Line line in Controller.AlignLines)
        {
            // A vertical line stands at x = At and runs from From to To down the page; a
            // horizontal one lies at y = At.
            if (line.Vertical)
            {
                c.DrawLine((float)line.At, (float)line.From, (float)line.At, (float)line.To, snap);
            }
            else
            {
                c.DrawLine((float)line.From, (float)line.At, (float)line.To, (float)line.At, snap);
            }
        }
    }

    /// <summary>The sidebar panel with the invisible edge that drags it wider or folds it away.</summary>
    private FrameworkElement SidebarWithEdge()
    {
        // The edge is added after the panel, so it lies over the panel's side and gets the pointer
        // first.
        Grid grid = new() { Children = { sidebarPanel } };
        sidebarEdge.Template = TransparentThumb();
        grid.Children.Add(sidebarEdge);
        sidebar.Width = sidebarAsked;
        sidebarEdge.DragStarted += (_, _) =>
        {
            StopSidebarGlide();
            // Clears any held width animation. An animated value outranks a local one, so the
            // widths set while dragging would not show.
            sidebar.BeginAnimation(FrameworkElement.WidthProperty, null);
            sidebarShown = 1;
            // The offset keeps the grabbed point under the pointer. 300 from the right on a
            // 280-wide sidebar gives 20, so moving to 350 asks for 330. The kept width is held to
            // reopen at if this drag folds.
            sidebarDrag = (sidebarKept, FromRight() - sidebar.ActualWidth, false, sidebar.ActualWidth);
        };
        sidebarEdge.DragDelta += (_, _) => DragSidebar(false);
        sidebarEdge.DragCompleted += (_, _) => DragSidebar(true);
        WireTabDrag();
        return grid;
    }

    /// <summary>The folded tab: a click toggles the sidebar, a drag resizes it.</summary>
    private void WireTabDrag()
    {
        sidebarTab.Cursor = Cursors.SizeWE;
        sidebarTab.PreviewMouseLeftButtonDown += (_, e) => TabPressed(e.GetPosition(this));
        sidebarTab.PreviewMouseMove += (_, e) =>
        {
            if (e.LeftButton != MouseButtonState.Pressed || !TabMoved(e.GetPosition(this)))
            {
                return;
            }

            if (!sidebarTab.IsMouseCaptured)
            {
                // Captured so the drag keeps following once the pointer leaves the narrow tab.
                sidebarTab.CaptureMouse();
            }

            e.Handled = true;
        };
        sidebarTab.PreviewMouseLeftButtonUp += (_, e) =>
        {
            // A release with no drag stays unhandled, so the button's own click still toggles the
            // sidebar.
            if (!TabReleased())
            {
                return;
            }

            sidebarTab.ReleaseMouseCapture();
            // Handled so a drag that ends on the tab is not also taken as a click.
            e.Handled = true;
        };
    }

    private void TabPressed(Point at)
    {
        tabDown = (at, FromRight());
        tabDragging = false;
    }

    /// <summary>Whether the pointer moved far enough off the press to be a drag — from then on it
    /// drags the sidebar.</summary>
    private bool TabMoved(Point at)
    {
        if (tabDown is not (var down, var fromRight))
        {
            return false;
        }

        if (!tabDragging)
        {
            // Distance is across plus down, in pixels. 2 across and 0 down stays a click; 2 across
            // and 1 down becomes a drag.
            if (Math.Abs(at.X - down.X) + Math.Abs(at.Y - down.Y) < 3)
            {
                return false;
            }

            tabDragging = true;
            StopSidebarGlide();
            sidebar.BeginAnimation(FrameworkElement.WidthProperty, null);
            // A hidden or folded sidebar counts as 0 wide, so from the folded tab the width grows
            // with the distance travelled from the press.
            double open = sidebar.Visibility == Visibility.Visible && !sidebarCollapsed ? sidebar.ActualWidth : 0;
            sidebarShown = open > 0 ? 1 : 0;
            sidebarDrag = (sidebarKept, fromRight - open, sidebarCollapsed, open);
        }

        DragSidebar(false);
        return true;
    }

    /// <summary>Ends the press; answers whether it was a drag.</summary>
    private bool TabReleased()
    {
        bool dragged = tabDragging;
        if (dragged)
        {
            DragSidebar(true);
        }

        tabDown = null;
        tabDragging = false;
        return dragged;
    }

    private static ControlTemplate TransparentThumb()
    {
        FrameworkElementFactory face = new(typeof(Border));
        face.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        return new ControlTemplate(typeof(Thumb)) { VisualTree = face };
    }

    /// <summary>How far the pointer is from the window's right edge, in unscaled units.</summary>
    private double FromRight()
    {
        if (testFromRight is { } test)
        {
            return test;
        }

        if (Content is not FrameworkElement content)
        {
            return 0;
        }

        // Divided by the UI scale to give unscaled units, floored at 0.01 so a zero scale cannot
        // divide by zero. 500 pixels at scale 1.25 gives 400.
        return (content.ActualWidth - Mouse.GetPosition(content).X) / Math.Max(uiScale, 0.01);
    }

    /// <summary>The width taken beside the sidebar: the project strip and the rail.</summary>
    private double SidebarBeside()
    {
        return projectStrip.Width
               + (rail.Parent is FrameworkElement holder ? holder.ActualWidth : RailGrid.Width(1, 132));
    }

    /// <summary>The width the open sidebar gets in a window this wide.</summary>
    private double SidebarOpenWidth(double? window = null)
    {
        double open = (window ?? ActualWidth) / Math.Max(uiScale, 0.01);
        if (open <= 0)
        {
            return sidebarAsked;
        }

        double room = SidebarWidth.Room(open, sidebarAsked, SidebarBeside());
        // Room at or under 0 means nothing fits; a fixed 196 is used rather than no width at all.
        return room > 0 ? room : 196;
    }

    /// <summary>The drag of the sidebar's edge or its tab — one motion both resizes and folds it.</summary>
    private void DragSidebar(bool done)
    {
        if (sidebarDrag is not (var old, var off, var folded, _))
        {
            return;
        }

        double upTo = FromRight() - off;
        // Whether this width folds depends also on whether the drag has it folded already.
        bool up = SidebarWidth.Folds(upTo, folded);
        // When the screen has the room you travelled toward, the sidebar takes that width — and the
        // width remembered for next time is this width too.
        if (!up)
        {
            double open = base.ActualWidth / Math.Max(uiScale, 0.01);
            double made = open > 0 ? SidebarWidth.Room(open, upTo, SidebarBeside()) : SidebarWidth.Clamp(upTo);
            // Room may answer NOTHING — the screen is too small for any of it now — and keeping a
            // NONEXISTENT width would remember one the screen cannot show.
            if (made > 0)
            {
                sidebarAsked = made;
            }

            // While a glide runs, the width stays scaled by how far it is shown, so resizing
            // mid-glide does not jump it fully open.
            sidebar.Width = Math.Round(sidebarAsked * (sidebarGlide == null ? 1 : sidebarShown));
        }

        // Going back out a folded sidebar follows the finger from the very first pixel: it opens
        // AT once while the width keeps its FLOOR until the finger earns the rest of it.
        if (up != folded)
        {
            // Reopening a folded sidebar skips the glide: it is open at once, and the preference
            // says so straight away.
            if (!up && sidebarCollapsed)
            {
                StopSidebarGlide();
                sidebarCollapsed = false;
                Prefs.SetFlag(SidebarCollapsedKey, false);
                sidebarShown = 1;
                sidebar.Width = sidebarAsked;
                FitSidebar();
            }
            else
            {
                GlideSidebar(up ? 0 : 1);
            }
        }

        // Between moves the drag carries the latest fold state and width, so the next Folds check
        // compares against where it is now.
        sidebarDrag = done ? null : (old, off, up, upTo);
        if (!done)
        {
            return;
        }

        // The width a FOLDED sidebar reopens at — clamped so a drag that reached past either end
        // cannot hand back a number nothing can draw.
        (bool gone, double reopens) = (up, up ? SidebarWidth.Clamp(old) : sidebarAsked);
        sidebarKept = reopens;
        Prefs.SetNumber(SidebarWidthKey, sidebarKept);
        AppLog.Write(gone
            ? $"canvas: sidebar dragged away (opens again {sidebarKept} wide)"
            : $"canvas: sidebar {sidebarKept} wide");
        if (gone)
        {
            sidebarCollapsed = true;
            Prefs.SetFlag(SidebarCollapsedKey, true);
            sidebarAsked = sidebarKept; // folding is its own motion, not this width's resting place
            if (sidebarGlide == null)
            {
                sidebarShown = 1;
                FitSidebar();
            }
        }
    }

    /// <summary>Glides to open (1) or folded (0) along a 110ms ease-out.</summary>
    private void GlideSidebar(double to)
    {
        // Any earlier glide is stopped first, so two Rendering handlers never run at once.
        StopSidebarGlide();
        double from = sidebarShown;
        // With client-area animation off, on a hidden window or under test, it jumps straight to
        // the end.
        if (!SystemParameters.ClientAreaAnimation || !base.IsVisible || testFromRight != null)
        {
            Show(to);
            Settle();
            return;
        }

        DateTime start = DateTime.UtcNow;
        sidebarGlide = delegate
        {
            // t runs from 0 to 1 over 110ms. The cubic ease-out 1-(1-t)³ is already 0.875 of the
            // way at t = 0.5.
            double t = Math.Min(1, (DateTime.UtcNow - start).TotalMilliseconds / 110);
            Show(from + ((to - from) * (1 - Math.Pow(1 - t, 3))));
            if (t < 1)
            {
                return;
            }

            Settle();
        };
        CompositionTarget.Rendering += sidebarGlide;

        void Show(double shown)
        {
            sidebarShown = shown;
            sidebar.Width = Math.Round(sidebarAsked * shown);
        }

        void Settle()
        {
            // The folded flag is stored when the glide reaches its end; a glide stopped partway
            // stores nothing.
            Prefs.SetFlag(SidebarCollapsedKey, to == 0);
            StopSidebarGlide();
        }
    }

    private void StopSidebarGlide()
    {
        if (sidebarGlide == null)
        {
            return;
        }

        // Removes the same delegate instance that was added, which is why the field keeps it.
        CompositionTarget.Rendering -= sidebarGlide;
        sidebarGlide = null;
    }

    /// <summary>The resize dragged to this plain width. End it the way the edge ends its own drag.</summary>
    internal void DragSidebarForTest(double asked, bool done)
    {
        sidebarDrag ??= (sidebarKept, 0, sidebarCollapsed, sidebar.ActualWidth);
        (double old, _, bool folded, double was) = sidebarDrag.Value;
        sidebarDrag = (old, 0, folded, was);
        testFromRight = asked;
        try
        {
            DragSidebar(done);
        }
        finally
        {
            testFromRight = null;
        }
    }

    internal double SidebarAskedForTest => sidebarAsked;

    internal double SidebarKeptForTest => sidebarKept;

    internal bool SidebarCollapsedForTest => sidebarCollapsed;

    internal Thumb SidebarEdgeForTest => sidebarEdge;

    internal Button SidebarTabForTest => sidebarTab;

    /// <summary>A click on the folded tab is a press that goes nowhere and a release that toggles.
    /// A drag along it resizes and toggles NOTHING — grabbing wider was never the same wish as
    /// opening.</summary>
    internal bool TabForTest(params double[] fromRight)
    {
        try
        {
            // At least one value is needed: the first is the press, the rest are moves. Points are
            // mirrored at -x, so farther from the right means farther left.
            testFromRight = fromRight[0];
            TabPressed(new Point(-fromRight[0], 0));
            foreach (double at in fromRight.Skip(1))
            {
                testFromRight = at;
                TabMoved(new Point(-at, 0));
            }

            bool dragged = TabReleased();
            if (!dragged)
            {
                // Stands in for the button's click, which a real unhandled release would trigger.
                ToggleSidebar();
            }

            return dragged;
        }
        finally
        {
            testFromRight = null;
        }
    }

    internal UpdateCard UpdateCardForTest => updateCard;

    /// <summary>Stands in for the invite when set, so tests open nothing.</summary>
    internal static Action? InviteOverride
    {
        get;
        set;
    }

    internal SuggestCard SuggestForTest => suggest;

    internal InviteButton InviteForTest => invite;

    internal Border SidebarPanelForTest => sidebarPanel;

    /// <summary>Moves the butter slot into the sidebar's foot, under the suggestion, invite and
    /// update cards.</summary>
    private void SetUpSidebarFoot()
    {
        // Runs once. After the butter slot has left this grid for the foot, a second call no
        // longer finds it among the grid's children and returns.
        if (sidebarScroll.Content is not Grid grid || !grid.Children.Contains(butterSlot))
        {
            return;
        }

        grid.Children.Remove(butterSlot);
        suggest.Margin = new Thickness(CardInset * 1.2, CardInset, CardInset * 1.2, CardInset);
        sidebarFoot.Children.Add(suggest);
        sidebarFoot.Children.Add(invite);
        updateCard.Margin = new Thickness(CardInset * 1.2, CardInset, CardInset * 1.2, 0);
        sidebarFoot.Children.Add(updateCard);
        updateCard.Pressed += () => (Application.Current as App)?.UpdateNow();
        Updates.Changed += OnUpdateChange;
        // Unhooked on close so Updates stops calling into a window that has closed.
        Closed += delegate { Updates.Changed -= OnUpdateChange; };
        Loaded += delegate { ShowUpdateCard(false); };
        sidebarFoot.Children.Add(butterSlot);
        Grid.SetRow(sidebarFoot, 2);
        grid.Children.Add(sidebarFoot);
        butterSlot.IsVisibleChanged += delegate { ShowCornerCards(); };
        ShowCornerCards();
        // Signed in, the suggestion goes straight out; otherwise the card asks first.
        suggest.Post = async words =>
            {
                FeedbackReply? signed = FeedbackCard.Account();
                if (signed != null)
                {
                    // Only a send that succeeded shows a toast; a failure goes back to the card as
                    // false.
                    bool sent = await FeedbackCard.Send("Feature or bug: " + words, signed);
                    if (sent)
                    {
                        Toast("Sent. Replies go to " + signed.Email, 2.6);
                    }

                    return sent;
                }

                return await FeedbackCard.Ask(this, theme.Dark, words);
            };
        suggest.Failed += text => Toast(text, 3.5);
        suggest.Leave += () => Keyboard.Focus(view);
        // A press that began outside the suggestion ends it.
        PreviewMouseDown += (_, e) =>
            {
                if (ClickEndsSuggest(e.OriginalSource as DependencyObject))
                {
                    suggest.LeaveNow();
                }
            };
        invite.Click += Invite;
        tips.Add(invite, "Invite people to the open project", HoverTips.Side.Left);
        PaintSidebarFoot();
    }

    /// <summary>Whether a click ought to end the suggestion being typed. Routed events start at the
    /// element holding the mouse; if none of it is the card, the press began somewhere else.</summary>
    internal bool ClickEndsSuggest(DependencyObject? source, bool? editing = null)
    {
        // There is nothing to end unless the field holds the keyboard; tests pass editing to skip
        // that check.
        if (!(editing ?? suggest.Field.IsKeyboardFocusWithin))
        {
            return false;
        }

        // Content elements such as a Run are not Visuals, and VisualTreeHelper would throw on
        // them, so their logical parent is taken instead.
        for (DependencyObject? at = source; at != null; at = at is Visual or Visual3D
                 ? VisualTreeHelper.GetParent(at)
                 : LogicalTreeHelper.GetParent(at))
        {
            if (at == suggest)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Shows what the updater has to say, in the sidebar's foot outside its scroll.</summary>
    internal void ShowUpdateCard(bool animate)
    {
        updateCard.Show(UpdateCard.Ready);
        SidebarGlide.Show(updateCard, true, animate);
    }

    private bool SuggestHasKey()
    {
        return suggest.Field.IsKeyboardFocusWithin;
    }

    /// <summary>Paints the foot's suggestion card in the current theme.</summary>
    private void PaintSidebarFoot()
    {
        suggest.Apply(theme);
    }

    /// <summary>Invites people to the project this canvas is open in, or starts a new project when
    /// none is open.</summary>
    private void Invite()
    {
        if (InviteOverride is { } open)
        {
            open();
            return;
        }

        string? project = InviteTarget.For(ShelfStore.Current).Project;
        if (project != null)
        {
            AppLog.Write("projects: invite friends & team, for " + project);
            ShareProject(project, false);
        }
        else
        {
            AppLog.Write("projects: invite friends & team, no project open: New Project");
            NewProjectFor([]);
        }
    }

    /// <summary>Whether a shot is still on the board.</summary>
    internal bool Holds(Guid shot)
    {
        return Controller.Markup.Shots.Any(s => s.Id == shot);
    }

    /// <summary>Saves what is open before a drag moves a shot on.</summary>
    internal void SettleForMove()
    {
        SaveToHistory(true);
    }

    internal void MakeRoomForCard()
    {
        EndRailTour(false);
    }

    /// <summary>Follows a shot a drag moved: shows the project it went to, opens it and lets go of
    /// the rail's picks.</summary>
    internal void Follow(string name, string? project)
    {
        ShelfStore.Showing = ShelfStore.View.Shots;
        ShelfStore.Current = project;
        if (OpenName != name)
        {
            string? id = Recents.Entries()
                .FirstOrDefault(e => Recents.ShelfName(e.Id) == name)?.Id;
            if (id != null)
            {
                OpenEntry(id);
            }
        }

        Organised();
        rail.LetGoOfPicks();
        AppLog.Write("canvas: followed a moved shot " + (project == null ? "to All shots" : "to its project"));
    }

    internal string? OpenShotForChecks => OpenName;

    internal IReadOnlyList<string> PickedForChecks => rail.Picked;

    private void SetUpSpeed()
    {
        SystemEvents.UserPreferenceChanged += DropUnder;
        Closed += delegate
        {
            SystemEvents.UserPreferenceChanged -= DropUnder;
            // SystemEvents is static and holds its handlers, so unhooking on close lets the window
            // go; the layer is disposed at the same time.
            under.Dispose();
        };
    }

    /// <summary>A system setting changed: the page under the shots is painted again.</summary>
    private void DropUnder(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
    {
        // System events can arrive on another thread, so the repaint goes through the dispatcher.
        Dispatcher.BeginInvoke((Action)under.Invalidate);
    }

    /// <summary>The page under the shots, painted through its layer.</summary>
    private void PaintUnder(SKCanvas c, SKImageInfo info, Scene scene, bool sharp)
    {
        DrawPage(under, c, info, scene, Controller.Markup.Shots, zoom, sharp);
    }

    /// <summary>Pixel-clamp, underlay, paint — every canvas window draws its page this way.</summary>
    internal static void DrawPage(CanvasLayer layer, SKCanvas c, SKImageInfo info, Scene scene,
        IReadOnlyList<Shot> shots, double zoom, bool sharp)
    {
        layer.Draw(c, info, scene, sharp, lc => Page(lc, scene, shots, zoom, sharp));
    }

    internal static void Page(SKCanvas c, Scene scene, IReadOnlyList<Shot> shots, double zoom,
        bool sharp)
    {
        c.Clear(SKColors.White);
        using (SKPaint card = new()
        { Color = ShotBorder, IsStroke = true, StrokeWidth = (float)(1 / zoom), IsAntialias = true })
        {
            foreach (Shot shot in shots)
            {
                // Outset by half a pixel with a one-pixel stroke, the border lies wholly outside
                // the shot. At zoom 1 it spans from the shot's edge to 1 unit outside, leaving the
                // picture's own pixels uncovered.
                c.DrawRect(Renderer.R(shot.Rect.Inset(-0.5 / zoom, -0.5 / zoom)), card);
            }
        }

        Renderer.DrawUnder(c, scene, sharp, true);
    }

    /// <summary>The images that make up what is on screen right now — compared, so a re-kept set
    /// that is the same bitmaps does not re-save.</summary>
    private SKBitmap?[] ImagesNow()
    {
        // A null holds the place of a shot with no image, so positions match Shots one for one.
        return Controller.Markup.Shots
            .Select(s => Controller.Images.TryGetValue(s.Id, out ShotImage? shot) ? shot.Image : null)
            .ToArray();
    }

    /// <summary>Whether the page just painted is exactly what this entry holds, images and all —
    /// nothing was marked, repainted, or moved since the last keep, so keeping it again has nothing
    /// to write.</summary>
    private bool KeptAsIs()
    {
        if (kept is { } k
            && k.Id == EntryId
            && k.Markup.Equals(Controller.Markup)
            && k.Half == Prefs.HalfSize
            && k.Images.SequenceEqual(ImagesNow(), ReferenceEqualityComparer.Instance)
            && k.Images.All(i => i is { Handle: not 0 })
            && k.Stamp != null)
        {
            // The stored stamp must still match, so any write to the entry since the keep forces a
            // full save.
            return Recents.Stamp(k.Id) is { } stamp && stamp == k.Stamp;
        }

        return false;
    }

    /// <summary>Stores the open entry again when nothing changed since it was kept; answers its id,
    /// or null when there was nothing to keep.</summary>
    private string? ResaveAsIs()
    {
        return KeptAsIs() && EntryId is { } id
               && Recents.Resave(id, Controller.Markup.Shots
                   .Where(s => Controller.Images.ContainsKey(s.Id))
                   .Select(s => s.Id))
            ? id
            : null;
    }

    /// <summary>Remember the bitmaps now on screen as what is stored under <paramref name="id"/>.</summary>
    private void NoteKept(string id)
    {
        kept = new Kept(id, Controller.Markup, ImagesNow(), Prefs.HalfSize, Recents.Stamp(id));
    }

    /// <summary>Testing seam: forgets what was last kept, so the next keep writes again.</summary>
    internal void ForgetKeptForTest()
    {
        kept = null;
    }

    /// <summary>Keys the canvas answers itself: Escape, Ctrl+W, Delete and Backspace, Ctrl+O and
    /// Ctrl+Comma.</summary>
    private bool SweepKey(Key key, bool ctrl, bool shift)
    {
        switch (key)
        {
            // Escape disarms the tool first, then lets go of the selection, then of the rail's picks.
            case Key.Escape:
            {
                // A tool that was armed is only disarmed; the selection and picks wait for the
                // next Escape.
                if (!Controller.Disarm())
                {
                    if (Controller.Selected.Count > 0 || Controller.SelectedShot != null)
                    {
                        Controller.ClearSelection();
                    }
                    else if (rail.Picked.Count > 1)
                    {
                        rail.LetGoOfPicks();
                    }
                }

                Refresh();
                return true;
            }

            case Key.W when ctrl:
                Close();
                return true;

            // Back and Delete are answered here only with nothing selected; otherwise the key
            // falls through unanswered. With Ctrl the shot goes to the Trash, without it to the
            // Archive.
            case Key.Back when Controller.Selected.Count == 0 && Controller.SelectedShot == null:
            case Key.Delete when Controller.Selected.Count == 0 && Controller.SelectedShot == null:
                if (!RemoveOpenShot(ctrl))
                {
                    System.Media.SystemSounds.Beep.Play();
                }

                return true;

            // Opens a picture from disk.
            case Key.O when ctrl && !shift:
                Capture.Importer.ChooseAndOpen();
                return true;

            // Opens the settings.
            case Key.OemComma when ctrl:
                SettingsWindow.ShowOnce();
                return true;
        }

        return false;
    }

    /// <summary>Takes the rail's picks, or else the open shot, to the Trash or the Archive — or puts
    /// them back when the Archive is showing — and opens the next shot along.</summary>
    public bool RemoveOpenShot(bool toTrash)
    {
        // Nothing to take from the Trash page.
        if (ShelfStore.Showing == ShelfStore.View.Trash)
        {
            return false;
        }

        List<string> going = rail.Picked;
        if (going.Count <= 1)
        {
            going = EntryId == null ? [] : [EntryId];
        }

        if (going.Count == 0)
        {
            return false;
        }

        if (toTrash)
        {
            rail.TrashPicked(going);
            Toast(going.Count == 1
                      ? "Moved to the Trash — Ctrl+Z to undo"
                      : $"{going.Count} shots moved to the Trash — Ctrl+Z to undo");
        }
        else
        {
            bool inArchive = ShelfStore.Showing == ShelfStore.View.Archive;
            bool current = going.Contains(EntryId ?? "");
            string? up = current ? Neighbour(going) : null; // before the rail forgets what the order was
            rail.ArchivePicked(going, !inArchive);
            if (up != null)
            {
                OpenEntry(up); // the current was taken and another stays — keep going there
            }
            else if (current && inArchive)
            {
                ShelfStore.Showing = ShelfStore.View.Shots; // put back the LAST: the canvas follows into All shots
                Organised();
                if (rail.Ids.Count > 0)
                {
                    OpenEntry(rail.Ids[0]);
                }
                else
                {
                    OpenTopIfGone();
                }
            }
            else if (current)
            {
                OpenTopIfGone();
            }

            Toast(inArchive
                      ? (going.Count == 1 ? "Put back" : $"{going.Count} shots put back")
                      : (going.Count == 1 ? "Archived — Ctrl+Z to undo" : $"{going.Count} shots archived — Ctrl+Z to undo"));
        }

        AppLog.Write($"canvas: {(toTrash ? "trashed" : "archived")} {going.Count} shot(s) with Delete");
        rail.Focus(); // keep the keyboard on the rail so the next Delete lands there

        return true;
    }

    /// <summary>The shot to land on when <paramref name="going"/> has just left the shelf: the next
    /// one after the open shot that stays, else the one before it, else the one the rail steps to
    /// from the last.</summary>
    private string? Neighbour(IReadOnlyList<string> going)
    {
        List<string> ids = rail.Ids;
        int at = EntryId == null ? -1 : ids.IndexOf(EntryId);
        if (at < 0)
        {
            return null;
        }

        for (int i = at + 1; i < ids.Count; i++)
        {
            if (!going.Contains(ids[i]))
            {
                return ids[i];
            }
        }

        for (int i = at - 1; i >= 0; i--)
        {
            if (!going.Contains(ids[i]))
            {
                return ids[i];
            }
        }

        // When everything listed is going, the rail is asked for the step after the last id, taken
        // only if that one is not going either.
        return rail.Step(ids[^1], 1) is { } pass && !going.Contains(pass) ? pass : null;
    }

    internal bool PressSweepForTest(Key key, bool ctrl = false, bool shift = false)
    {
        return SweepKey(key, ctrl, shift);
    }

    private void WireSweep()
    {
        rail.PutBack += ids => Toast(ids.Count == 1
                                         ? "Put back"
                                         : $"{ids.Count} shots put back");
        projectStrip.Show += OpenTopIfGone;
    }
}

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using TormeTec.Core;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using InputKey = System.Windows.Input.Key;

namespace TormeTec.App.Canvas;

/// The annotation canvas: annotate shots as one picture and send it to the clipboard.
/// Selection shows resize grips.
internal sealed partial class CanvasWindow : Window, TormeTec.App.Talk.ITalkView
{
    /// <summary>
    /// Hit-test tolerance of 6 view pixels, expressed in document units: at zoom 2 it is 3 units,
    /// so targets feel the same size at any zoom.
    /// </summary>
    double Slack => 6 / zoom;

    public void FitAll()
    {
        // Fits the union of every shot rectangle and all annotation bounds, so nothing drawn
        // outside the shots is cut off.
        var clear = Rct.UnionAll(Controller.Markup.Shots.Select(s => s.Rect)
            .Concat(Controller.AnnotationBounds()));
        // Returns when there is nothing to fit or the view has no width yet, which avoids a
        // division by zero below.
        if (clear.IsNull || view.ActualWidth <= 0) return;
        // Forces layout first so FreeBand reads the current positions of the strip and the bottom
        // box.
        if (IsVisible) UpdateLayout();
        var (top, bottom) = FreeBand();
        // Leaves 40 px of margin on each side and 24 px above and below the free band, and never
        // plans for less than 100 px.
        var free = new Size(Math.Max(view.ActualWidth - 80, 100), Math.Max(bottom - top - 48, 100));
        // Takes the tighter axis, capped at uiScale: free 1000x600 and content 2000x600 give
        // min(0.5, 1) = 0.5, so small content is never enlarged past uiScale.
        zoom = Math.Min(uiScale, Math.Min(free.Width / clear.Width, free.Height / clear.Height));
        // Places the content's midpoint at the view's horizontal centre and at the middle of the
        // free band, not of the whole view.
        pan = new Pt(clear.MidX - view.ActualWidth / 2 / zoom, clear.MidY - (top + bottom) / 2 / zoom);
        fitted = true;
        UpdateVisible();
        Refresh();
    }

    /// zoom keeping the point under the cursor still.
    void ZoomTo(double z, Point about)
    {
        var p = ToDoc(about);
        // Zoom is always kept between 0.1 and 8.
        zoom = Math.Clamp(z, 0.1, 8);
        // Picks the pan that puts document point p back under `about`, assuming document = pan +
        // view / zoom.
        pan = new Pt(p.X - about.X / zoom, p.Y - about.Y / zoom);
        fitted = false; UpdateVisible(); Refresh();
    }

    (double Top, double Bottom) FreeBand()
    {
        // Finds the vertical band not covered by the source strip above or the bottom box below,
        // in view coordinates.
        var top = 0.0; var bottom = view.ActualHeight;
        try
        {
            if (sourceStrip.IsVisible && sourceStrip.ActualHeight > 0)
                top = Math.Max(top, sourceStrip.TranslatePoint(
                    new Point(0, sourceStrip.ActualHeight), view).Y);
            if (bottomBox.IsVisible && bottomBox.ActualHeight > 0)
                bottom = Math.Min(bottom,
                    bottomBox.TranslatePoint(new Point(0, 0), view).Y);
        }
        catch (InvalidOperationException) { }
        // A band under 120 px falls back to the whole view: top 500 and bottom 580 leave only 80,
        // so (0, ActualHeight) is returned.
        return bottom - top >= 120 ? (Math.Max(0, top), bottom) : (0, view.ActualHeight);
    }

    void UpdateVisible()
    {
        var (top, bottom) = FreeBand();
        // Converts the free band's corners into document space for the controller.
        var tl = ToDoc(new Point(0, top));
        var br = ToDoc(new Point(view.ActualWidth, bottom));
        // Visible is the free area narrowed by 24 view pixels on each side; FreeArea keeps the
        // full band.
        Controller.Visible = Rct.FromCorners(tl, br).Inset(24 / zoom, 0);
        Controller.FreeArea = Rct.FromCorners(tl, br);
        Controller.ViewZoom = zoom;
        // Document units per UI unit, so chrome that the controller sizes with it keeps a constant
        // size on screen at any zoom.
        Controller.ChromeUnit = uiScale / zoom;
        // ViewArea covers the whole view, including parts hidden under the strip and the bottom
        // box.
        Controller.ViewArea = Rct.FromCorners(ToDoc(new Point(0, 0)),
            ToDoc(new Point(view.ActualWidth, view.ActualHeight)));
    }

    void Refresh()
    {
        view.InvalidateVisual();
        // Overlays are moved in the same pass as the repaint, so they follow every zoom or pan.
        PlaceEditor();
        PlaceOfferHint();
        status.Text = StatusText();
        RefreshLook();
    }

    void Paint(object? sender, SKPaintSurfaceEventArgs e)
    {
        using var _ = Perf.Begin("canvas render");
        var canvas = e.Surface.Canvas;
        // Ratio of surface pixels to device-independent width: a 1500 px surface in a 1000 DIP
        // view gives 1.5.
        var dpi = e.Info.Width / Math.Max(view.ActualWidth, 1);
        canvas.Scale((float)(dpi * zoom));
        // jolt is a view-space offset, so it is divided by zoom to shift the picture the same
        // number of screen units at any zoom.
        canvas.Translate((float)(-pan.X + jolt.X / zoom), (float)(-pan.Y + jolt.Y / zoom));
        var scene = Controller.Scene();
        PaintUnder(canvas, e.Info, scene,
            Math.Abs(zoom * dpi - 1) < 0.01);
        // Later draws paint over earlier ones, so selection, chrome and live pointers always sit
        // above the content.
        Renderer.DrawOver(canvas, scene, Controller.Layouts(), leadingEdgesDrawn: true);
        DrawChipTyping(canvas, scene);
        DrawFound(canvas);
        DrawSourceHover(canvas);
        DrawExportBox(canvas);
        DrawSelection(canvas);
        DrawShotChrome(canvas);
        DrawHoverChrome(canvas);
        DrawLivePointers(canvas);
    }

    void DrawSelection(SKCanvas c)
    {
        // Sizes divided by zoom cancel the zoom in the canvas scale, so the outline stays 1.5 DIPs
        // wide on screen.
        using var grip = new SKPaint
        {
            Color = new SKColor(10, 132, 255), IsStroke = true,
            StrokeWidth = (float)(1.5 / zoom), IsAntialias = true
        };
        using var fill = new SKPaint { Color = SKColors.White, IsAntialias = true };
        var layouts = Controller.Layouts();
        foreach (var id in Controller.Selected)
        {
            var it = Controller.Find(id);
            if (it == null) continue;
            var r = Renderer.DrawnBounds(it, Controller.Scale(it), false,
                layout: layouts.GetValueOrDefault(id)).Inset(-4 / zoom, -4 / zoom);
            c.DrawRoundRect(Renderer.R(r), (float)(4 / zoom), (float)(4 / zoom), grip);
            // With more than one item selected, only outlines are drawn and no grips.
            if (Controller.Selected.Count > 1) continue;
            if (it.Kind == ItemKind.Arrow)
            {
                // Arrows get an extra grip at the midpoint of their curve.
                var mid = Renderer.P(CanvasController.CurveMiddle(it));
                c.DrawCircle(mid, (float)(4 * uiScale / zoom), fill);
                c.DrawCircle(mid, (float)(4 * uiScale / zoom), grip);
            }
            // Arrows have grips at tail and head; box-like kinds have four corner grips taken from
            // the standardized rect; any other kind has none.
            var ends = it.Kind == ItemKind.Arrow
                ? [it.Tail, it.Head]
                : it.Kind is ItemKind.Box or ItemKind.Redaction or ItemKind.Spotlight or ItemKind.Magnifier
                ? [new Pt(it.Rect.Standardized.MinX, it.Rect.Standardized.MinY),
                   new Pt(it.Rect.Standardized.MaxX, it.Rect.Standardized.MinY),
                   new Pt(it.Rect.Standardized.MaxX, it.Rect.Standardized.MaxY),
                   new Pt(it.Rect.Standardized.MinX, it.Rect.Standardized.MaxY)]
                : Array.Empty<Pt>();
            foreach (var p in ends)
            {
                // White fill first, then the stroke, so each grip reads as a hollow ring over the
                // content.
                c.DrawCircle(Renderer.P(p), (float)(5 * uiScale / zoom), fill);
                c.DrawCircle(Renderer.P(p), (float)(5 * uiScale / zoom), grip);
            }
        }
    }

    void PlaceEditor()
    {
        var it = Controller.Editing is { } id ? Controller.Find(id) : null;
        // With nothing being edited, the editor is hidden and focus goes back to the canvas, but
        // only if the editor was showing.
        if (it is null) { if (editor.IsVisible) { editor.Visibility = Visibility.Collapsed; Keyboard.Focus(view); } return; }
        var scale = Controller.Scale(it);
        // The layout is built from the current edit text, so the box grows with what is typed
        // rather than with the stored string.
        var layout = new CommentLayout(it with { String = Controller.EditText }, scale);
        var viewPos = ToView(layout.Origin);
        System.Windows.Controls.Canvas.SetLeft(editor, viewPos.X);
        System.Windows.Controls.Canvas.SetTop(editor, viewPos.Y);
        // View size is the document size times zoom, with at least 20 px so an empty comment still
        // has a caret area.
        editor.Width = Math.Max(layout.Box.Width * zoom, 20);
        editor.MinHeight = layout.LineHeight * zoom;
        editor.FontSize = layout.FontSize * zoom;
        // A weight of 600 or more counts as bold.
        var bold = layout.Typeface.FontStyle.Weight >= 600;
        editor.FontFamily = ScriptFontFiles.EditorFamily(layout.Typeface.FamilyName, Controller.EditText, bold);
        editor.FontWeight = bold ? FontWeights.Bold : FontWeights.Normal;
        var sk = TormeTec.App.Canvas.Style.Palette[it.Color];
        editor.Foreground = new SolidColorBrush(Color.FromRgb(sk.Red, sk.Green, sk.Blue));
        editor.CaretBrush = editor.Foreground;
        // Text on the left side is right-aligned, so it grows away from its anchor.
        editor.TextAlignment = it.Side == TextSide.Left ? TextAlignment.Right : TextAlignment.Left;
        // Runs only when the editor first appears, so later refreshes do not reset its text or
        // caret while the user types.
        if (!editor.IsVisible)
        {
            editor.Text = Controller.EditText;
            // Turning IsUndoEnabled off and back on clears the TextBox undo stack, so undo cannot
            // bring back text from an earlier edit.
            editor.IsUndoEnabled = false; editor.IsUndoEnabled = true;
            editor.Visibility = Visibility.Visible;
            Controller.ControlsQuiet = true;
            editor.CaretIndex = Math.Clamp(Controller.EditCaret, 0, editor.Text.Length);
            // Focus is deferred through the dispatcher until the editor has become visible.
            Dispatcher.BeginInvoke(() => Keyboard.Focus(editor));
        }
        StyleEditorForChips();
    }

    void EditorKey(object sender, KeyEventArgs e)
    {
        // With Alt held, WPF reports Key.System and the real key is in SystemKey.
        if (MentionKey(e.Key == InputKey.System ? e.SystemKey : e.Key)) { e.Handled = true; return; }
        if (OfferKey(e)) return;
        var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        switch (e.Key)
        {
            case InputKey.Enter when Keyboard.Modifiers.HasFlag(ModifierKeys.Control):
                // Ctrl+Enter ends the edit and sends; Shift+Enter inserts a line through
                // CommentLists; plain Enter ends it and copies unless the tour takes the Enter.
                e.Handled = true; Controller.FinishText(); Send(); break;
            case InputKey.Enter when shift:
                e.Handled = true;
                (editor.Text, editor.CaretIndex) = CommentLists.NewLine(editor.Text, editor.CaretIndex);
                break;
            case InputKey.Enter:
                e.Handled = true; Controller.FinishText();
                if (TourEnter()) break;
                Copy(); break;
            case InputKey.Escape:
                // Escape ends the edit without copying.
                e.Handled = true; Controller.FinishText(); break;
            // Ctrl+D fires only when Ctrl is the sole modifier.
            case InputKey.D when Keyboard.Modifiers is ModifierKeys.Control:
                e.Handled = true; Controller.DuplicateSelection(); break;
        }
    }

    static CanvasController.Mods ModsNow()
    {
        var m = CanvasController.Mods.None;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) m |= CanvasController.Mods.Shift;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) m |= CanvasController.Mods.Ctrl;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)) m |= CanvasController.Mods.Alt;
        return m;
    }

    void Down(MouseButtonEventArgs e)
    {
        var p = e.GetPosition(view);
        // While space-panning, a press only records the start point; the controller never sees it.
        if (spacePan) { panFrom = p; view.CaptureMouse(); return; }
        view.CaptureMouse();
        // Focus is left on the editor while it is open.
        if (!editor.IsVisible) Keyboard.Focus(view);
        copied = false;
        // ClickCount is passed so the controller can tell double clicks apart.
        Controller.PointerDown(ToDoc(p), ModsNow(), Slack, e.ClickCount);
    }

    void Move(MouseEventArgs e)
    {
        var p = e.GetPosition(view);
        if (panFrom is { } from && e.LeftButton == MouseButtonState.Pressed)
        {
            // Pan moves against the drag, divided by zoom: dragging 100 px right at zoom 2 lowers
            // pan.X by 50 document units.
            pan = new Pt(pan.X - (p.X - from.X) / zoom, pan.Y - (p.Y - from.Y) / zoom);
            panFrom = p;
            fitted = false; UpdateVisible();
            Refresh();
            return;
        }
        LivePointer(ToDoc(p));
        MentionHover(ToDoc(p));
        // Drags go to the controller only while the button is down and the view holds capture;
        // otherwise this is a hover.
        if (e.LeftButton == MouseButtonState.Pressed && view.IsMouseCaptured)
            Controller.PointerMove(ToDoc(p), ModsNow());
        else
        {
            HoverMoved(ToDoc(p));
            // Maps the controller's affordance name to a cursor; any unknown name shows a cross.
            view.Cursor = Controller.Affordance(ToDoc(p), Slack) switch
            {
                "trash" => Cursors.Hand, "move" or "shot" => Cursors.SizeAll, "handle" => Cursors.Hand,
                "grab" => Cursors.SizeAll, "select" => Cursors.Arrow, "text" => Cursors.IBeam,
                "we" => Cursors.SizeWE, "ns" => Cursors.SizeNS, "corner" => Cursors.SizeNWSE,
                _ => Cursors.Cross
            };
        }
    }

    void Up(MouseButtonEventArgs e)
    {
        view.ReleaseMouseCapture();
        // Ending a space-pan returns without telling the controller, matching Down.
        if (panFrom is { })
        {
            panFrom = null;
            return;
        }
        Controller.PointerUp(ToDoc(e.GetPosition(view)), ModsNow());
    }

    void Wheel(object? sender, MouseWheelEventArgs e)
    {
        var at = e.GetPosition(view);
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            ZoomTo(zoom * Math.Pow(1.0015, e.Delta), at);
        else
        {
            // One notch at zoom 1 scrolls 72 document units; Shift scrolls horizontally instead of
            // vertically.
            var along = -e.Delta / zoom * 0.6;
            pan = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)
                ? pan with { X = pan.X + along }
                : pan with { Y = pan.Y + along };
            fitted = false; UpdateVisible(); Refresh();
        }
        e.Handled = true;
    }

    void OnKey(object sender, KeyEventArgs e)
    {
        OfferGivesWay(e);
        // Keys are left alone while the editor, organising or suggestions have them.
        if (editor.IsKeyboardFocusWithin || OrganisingHasKey(e) || SuggestHasKey()) return;
        if (ControlHasKey(e)) return;
        if (MenuBarHasKey(e)) return;
        if (TourTab(e)) { e.Handled = true; return; }
        var key = e.Key == InputKey.System ? e.SystemKey : e.Key;
        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        var handled = true;
        AppLog.Write($"canvas key {(ctrl ? "Ctrl+" : "")}{(shift ? "Shift+" : "")}{key}");
        // Order matters: the tour, look, send, tool, edit and sweep handlers each get the key
        // before the plain shortcuts below.
        if (key == InputKey.Enter && !ctrl && !shift && TourEnter())
        { e.Handled = true; return; }
        if (LookKey(key, ctrl, shift))
        { e.Handled = true; return; }
        if (SendKey(key, ctrl)) { e.Handled = true; return; }
        if (ToolKey(key, ctrl, Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)))
        { e.Handled = true; return; }
        if (EditKey(key, ctrl, shift, Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)))
        { e.Handled = true; return; }
        if (SweepKey(key, ctrl, shift)) { e.Handled = true; return; }
        switch (key)
        {
            case InputKey.Enter: Copy(); break;
            case InputKey.C when ctrl: Copy(); break;
            // When ShareDraftKey returns false, Ctrl+Shift+S falls through to Save.
            case InputKey.S when ctrl && shift && ShareDraftKey(): break;
            case InputKey.S when ctrl: Save(); break;
            case InputKey.N when ctrl: TakeAnotherShot(); break;
            case InputKey.Y or InputKey.Z when ctrl: UndoKey(key, shift); break;
            case InputKey.A when ctrl: SelectAllKey(); break;
            case InputKey.D0 or InputKey.NumPad0 when ctrl: FitAll(); break;
            case InputKey.D1 or InputKey.NumPad1 when ctrl:
                ZoomTo(1, new Point(view.ActualWidth / 2, view.ActualHeight / 2)); break;
            // Keys 1 to 6 pick palette colours 0 to 5, unless something was just drawn.
            case InputKey.D1 or InputKey.D2 or InputKey.D3 or InputKey.D4 or InputKey.D5 or InputKey.D6
                when !ctrl && !Controller.JustDrawn.HasValue:
                Controller.SetColor(key - InputKey.D1); break;
            case InputKey.OemOpenBrackets when !ctrl && !Controller.JustDrawn.HasValue: Controller.StepSize(-1); break;
            case InputKey.OemCloseBrackets when !ctrl && !Controller.JustDrawn.HasValue: Controller.StepSize(1); break;
            case InputKey.F when !ctrl && !Controller.JustDrawn.HasValue: Controller.Flip(); break;
            // Escape first disarms, then clears any selection, and is otherwise swallowed as
            // handled.
            case InputKey.Escape when Controller.Disarm(): break;
            case InputKey.Escape when Controller.Selected.Count > 0 || Controller.SelectedShot is not null:
                Controller.ClearSelection(); break;
            case InputKey.Escape: break;
            case InputKey.Delete or InputKey.Back: Controller.DeleteSelection(); break;
            // hold space to pan
            case InputKey.Space when Controller.JustDrawn is null: spacePan = true; break;
            // Arrow keys move the selection 1 unit, or 10 with Shift; only with nothing selected
            // do Up and Down step through rail entries.
            case InputKey.Left when Controller.Selected.Count > 0: Controller.Nudge(shift ? -10 : -1, 0); break;
            case InputKey.Right when Controller.Selected.Count > 0: Controller.Nudge(shift ? 10 : 1, 0); break;
            case InputKey.Up when Controller.Selected.Count > 0: Controller.Nudge(0, shift ? -10 : -1); break;
            case InputKey.Down when Controller.Selected.Count > 0: Controller.Nudge(0, shift ? 10 : 1); break;
            // When Step returns null, the key falls to default and stays unhandled.
            case InputKey.Up when rail.Step(EntryId, -1) is { } before: OpenEntry(before); break;
            case InputKey.Down when rail.Step(EntryId, 1) is { } next: OpenEntry(next); break;
            default: handled = false; break;
        }
        e.Handled = handled;
    }

    /// A focused control keeps its own keys; Ctrl keys and window shortcuts still reach the canvas.
    /// A Button/Selector is a control; a bare surface like the rail isn't.
    bool ControlHasKey(KeyEventArgs e)
    {
        // With no focused element, or the canvas itself focused, the canvas keeps the key.
        if (Keyboard.FocusedElement is not DependencyObject focused || focused == view) return false;
        // Elements inside the rail do not count as controls.
        if (focused is FrameworkElement fe && rail.IsAncestorOf(fe)) return false;
        var key = e.Key == InputKey.System ? e.SystemKey : e.Key;
        // A focused text field keeps every key except window shortcuts.
        if (KeyboardReach.TextFocused()) return !KeyboardReach.WindowShortcut(key);
        if (!OnControl(focused)) return false;
        // With a sheet open, Escape goes to the canvas even from a control.
        if (key == InputKey.Escape && sheet is not null) return false;
        // Controls keep navigation and activation keys, except when Ctrl is held.
        return key is InputKey.Tab or InputKey.Enter or InputKey.Escape or InputKey.Space
                or InputKey.Left or InputKey.Up or InputKey.Right or InputKey.Down
            && !Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
    }

    /// <summary>
    /// Test-only accessors for private view state.
    /// </summary>
    internal UIElement CanvasViewForTest => view;
    internal bool CopiedForTest => copied;
    internal void AddToCanvasForTest(UIElement e) => overlay.Children.Add(e);
    internal void RemoveFromCanvasForTest(UIElement e) => overlay.Children.Remove(e);

    void UndoKey(Key key, bool shift)
    {
        // Ctrl+Y or Ctrl+Shift+Z redoes; plain Ctrl+Z uses shared undo when SharedUndoKey allows
        // it, and local undo otherwise.
        if (key == InputKey.Y || shift) { Controller.Redo(); return; }
        if (SharedUndoKey()) { UndoShared(); return; }
        Controller.Undo();
    }
    internal void UndoKeyForTest(bool redo) => UndoKey(redo ? InputKey.Y : InputKey.Z, false);
    internal TextBox EditorForTest => editor;

    /// <summary>
    /// Buttons, selectors, list items, sliders and anything KeyboardReach marks as pressable count
    /// as controls.
    /// </summary>
    static bool OnControl(DependencyObject d) => d is System.Windows.Controls.Primitives.ButtonBase
        or System.Windows.Controls.Primitives.Selector or System.Windows.Controls.ListBoxItem
        or System.Windows.Controls.Slider || KeyboardReach.IsPressable(d);

    /// Esc on a control returns keys to the canvas in good time.
    void EscBackToCanvas(object sender, KeyEventArgs e)
    {
        // Acts only on an unhandled Escape with no modifiers.
        if (e.Handled || e.Key != InputKey.Escape || Keyboard.Modifiers != ModifierKeys.None) return;
        if (Keyboard.FocusedElement is not DependencyObject focused || focused == view
            || editor.IsKeyboardFocusWithin) return;
        if (focused is FrameworkElement fe && rail.IsAncestorOf(fe)) return;
        // Only text fields and controls give focus back; other focused elements keep it.
        if (!KeyboardReach.TextFocused() && !OnControl(focused)) return;
        Keyboard.Focus(view);
        e.Handled = true;
    }

    void ControllerChanged()
    {
        UpdateEditControls();
        Refresh();
        // Stopping and starting again restarts autosave on each change, so it counts from the
        // latest edit.
        autosave.Stop();
        autosave.Start();
        // Follows runs only while a share exists.
        share?.Follows(1.2);
        SharedChanged();
        FollowLiveMarks();
    }

    /// <summary>
    /// Tells the rail whether the open entry's kept markup has marks, and reports false when no
    /// entry is open.
    /// </summary>
    void FollowLiveMarks() => rail.LiveMarks(EntryId, EntryId is not null && DraftTiles.HasMarks(Controller.KeptMarkup));
}

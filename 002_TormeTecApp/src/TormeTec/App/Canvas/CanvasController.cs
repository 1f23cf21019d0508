/*
 * Turns pointer presses, drags, releases and typed text into edits of the markup: hover cursors,
 * selection, drawing new items, moving, resizing, cropping shots and opening notes. PointerDown
 * snapshots the markup into `before`, picks a drag kind and records `pressAt`, `dragItem` and
 * `cropEdges`. PointerMove reads that state to reshape the dragged item on every move. PointerUp
 * applies a last move at the release point, finishes or undoes the drag by its kind, and commits
 * against the `before` snapshot. So a press must come before its moves and release, and BeginText
 * and Type hand the work on to note editing.
 */
using System;
using System.Linq;
using TormeTec.Core;

namespace TormeTec.App.Canvas;

internal sealed partial class CanvasController
{
    #region Cursor

    /// <summary>What lies under the cursor at <paramref name="slack"/> canvas units.</summary>
    public string Affordance(Pt p, double slack)
    {
        // The checks run in priority order: a custom hover result, then a selection handle, a
        // shot, a draggable item, a crop edge, the selection, and finally the active tool.
        var custom = HoverAffordance();
        if (custom != null) return custom;
        // Handles get 1.5 times the slack, so with a slack of 4 a handle is found within 6 units
        // and wins over an item body just beside it.
        var handle = HandleAt(p, slack * 1.5);
        if (handle != null) return "handle";
        var onShot = ShotAffordance(p, slack);
        if (onShot != null) return onShot;
        if (Hit(p, slack) != null) return "move";                              // something you can drag
        var edge = CropEdgeAt(p, slack);
        // Edge bits are 1 left, 2 top, 4 right and 8 bottom, as in Crop. So 5 means left or right
        // and 10 means top or bottom. Edges 6 (top and right) gives "corner", edges 2 gives "ns"
        // and edges 4 gives "we".
        if (edge is { } e)
            return (e.Edges & 5) != 0 && (e.Edges & 10) != 0 ? "corner" : (e.Edges & 5) == 0 ? "ns" : "we";
        if (Selecting) return OnPicked(p) ? "grab" : "select";
        return Tool == ItemKind.Text ? "text" : "draw";
    }

    #endregion

    #region Pointer

    public void PointerDown(Pt p, Mods mods = Mods.None, double slack = 4, int clicks = 1)
    {
        // Modifiers are normalised once here, so every check below sees the same set.
        mods = Gesture(mods);
        ClickTypeReset();
        // A hover handler can take the whole press, and then no snapshot or drag state is set.
        if (HoverPointerDown(p, mods, slack, clicks)) return;
        // Any open note is finished before the snapshot, so `before` already holds that text.
        FinishText();
        before = Markup;
        // lastAt starts at the press point, so the first move's delta is measured from the press.
        pressAt = lastAt = p;
        pressMods = mods;
        dragItem = null;
        moved = false;
        editOnRelease = null;

        // Double-click opens the thing under the cursor when no tool is active.
        if (clicks >= 2 && Tool == null && (mods & Mods.Shift) == 0
            && Hit(p, slack) is { } onIt && OpenOnDoubleClick(onIt, p))
            return;

        // A handle of the selection grabs first.
        if (HandleAt(p, slack * 1.5) is { } handle)
        {
            drag = handle.Kind;
            // The handle belongs to the selection, so its first id is dragged; cropEdges is reused
            // to carry the handle's corner index for BoxCorner.
            dragItem = Selected.First();
            cropEdges = handle.Edges;
            return;
        }

        // The active tool, the shot and the one-shot handle each get the press before plain item
        // selection does.
        if (ToolPointerDown(p, mods, slack)) return;
        if (ShotPointerDown(p, mods, slack)) return;
        if (OneShotHandleDown(p, mods, slack)) return;

        // Pointing at an item with no tool picked selects it.
        if (Tool == null && Hit(p, slack) is { } under)
        {
            // With Shift the item's membership toggles: Remove returns false when the id is
            // absent, and then it is added. Without Shift an item already selected keeps the whole
            // selection, so a group can be dragged together.
            if ((mods & Mods.Shift) != 0) { if (!Selected.Remove(under.Id)) Selected.Add(under.Id); }
            else if (!Selected.Contains(under.Id)) { Selected.Clear(); Selected.Add(under.Id); }
            drag = DragKind.Move;
            dragItem = under.Id;
            // A plain press on text arms editing; PointerUp opens the note only if the pointer
            // never moved.
            if (under.Kind == ItemKind.Text && (mods & (Mods.Shift | Mods.Ctrl | Mods.Alt)) == 0)
                editOnRelease = under.Id;
            Changed?.Invoke();
            return;
        }
        // With no tool and no modifier, a press on a shot's border crops it.
        if (Tool == null && mods == 0 && CropEdgeAt(p, slack) is { } edgeHit)
        {
            drag = DragKind.Crop;
            cropShot = edgeHit.Id;
            cropEdges = edgeHit.Edges;
            CropBegan(edgeHit.Id, edgeHit.Edges);
            CropPressed(edgeHit.Id, p);
            BringToFront(edgeHit.Id);     // the one being resized must not pass behind its neighbours while dragged
            return;
        }
        // Shift or the marquee setting starts a marquee only when no tool is active; with a tool
        // the press falls through to Pending.
        if ((mods & Mods.Shift) != 0 || SelectMarquee(mods))
        {
            if (Tool == null) { StartMarquee(mods); return; }
        }
        // Pending waits to find out which one it is: a move past ClickSlop draws a new item, and a
        // release without that move starts a note.
        Selected.Clear();
        drag = DragKind.Pending;
        Changed?.Invoke();
    }
    public void PointerMove(Pt p, Mods mods = Mods.None)
    {
        using var span = Perf.Begin("drag");
        mods = Gesture(mods);
        // The delta is taken from the previous move, not from the press, so MoveDrag gets small
        // steps in turn.
        var delta = p - lastAt;
        lastAt = p;
        if (drag == DragKind.Marquee) { MarqueeMoved(p); Changed?.Invoke(); return; }
        // A move with no single item is left to MoveDrag and returns before the per-item switch
        // below.
        if (drag == DragKind.Move && dragItem == null) { MoveDrag(p, delta); Changed?.Invoke(); return; }
        // Start the new item once the pointer has gone far enough.
        if (drag == DragKind.Pending && pressAt.Distance(p) > ClickSlop)
        {
            // The tool decides the new item's kind. With no tool, the modifiers held at the press
            // choose: Ctrl gives a box, Alt a redaction, and anything else an arrow.
            var kind = Tool ?? ((pressMods & Mods.Ctrl) != 0 ? ItemKind.Box
                : (pressMods & Mods.Alt) != 0 ? ItemKind.Redaction : ItemKind.Arrow);
            var size = Size;
            // Pencil and highlight strokes start with two points; Shift snaps the second point's
            // angle about the press.
            var item = kind switch
            {
                ItemKind.Pencil => Item.Pencil(new[] { pressAt, (mods & Mods.Shift) != 0 ? Angle.Snapped(pressAt, p) : p }, Color, size),
                ItemKind.Highlight => Item.Highlight(new[] { pressAt, (mods & Mods.Shift) != 0 ? Angle.Snapped(pressAt, p) : p }, HighlightColor, size),
                ItemKind.Arrow => new Item { Id = Guid.NewGuid(), Kind = ItemKind.Arrow, Color = Color, Size = size, Tail = pressAt, Head = p },
                _ => NewShape(kind, Rct.FromCorners(pressAt, p), size)
            };
            Add(item);
            dragItem = item.Id;
            // Pencil and highlight share one stroke drag, and kinds not listed fall to the arrow
            // drag.
            drag = kind switch
            {
                ItemKind.Box => DragKind.Box,
                ItemKind.Redaction => DragKind.Redaction,
                ItemKind.Magnifier or ItemKind.Spotlight => DragKind.Shape,
                ItemKind.Highlight or ItemKind.Pencil => DragKind.Highlight,
                _ => DragKind.Arrow
            };
            // A new arrow forgets the head side and curve sign remembered from any earlier arrow.
            previousHeadAtEnd = null;
            curveSign = null;
        }
        // This runs in the same call that created an item, so the new item already follows the
        // pointer.
        if (dragItem is { } id && Find(id) is { } cur)
            switch (drag)
            {
                case DragKind.Arrow:
                {
                    var head = (mods & Mods.Shift) != 0 ? Angle.Snapped(pressAt, p) : p;
                    // The head keeps its own side for you across small drags, so a near miss doesn't undo the curve
                    // by one step or even flip its direction.
                    (Pt Tail, Pt Head, bool HeadAtEnd) put = Prefs.AutoDirection
                        ? Geometry().Resolve(pressAt, head, previousHeadAtEnd)
                        : (pressAt, head, true);
                    previousHeadAtEnd = put.HeadAtEnd;
                    // For as long as it's kept in line, the curve keeps the side it was given in, so turning the
                    // head round the other way can't curve it back over (but choosing a curve by hand still will).
                    double heads = put.HeadAtEnd ? 1 : -1;
                    // curveSign is kept relative to the head's direction. With bent 1 and heads 1
                    // it is stored as 1; if the head then resolves to the start (heads -1), the
                    // hint passed in is -1 for the swapped ends, which keeps the same visual side.
                    double bent = ArrowCurve.Side(put.Tail, put.Head, curveSign is { } cs ? cs * heads : null, ControlStay);
                    // Unless the bend was set by hand, the bend becomes (0, 0.07) or (0, -0.07) by
                    // the side chosen.
                    curveSign = bent * heads;
                    // An arrow you've given your own shape keeps it.
                    Replace(cur with
                    {
                        Tail = put.Tail,
                        Head = put.Head,
                        Bend = cur.BendByHand == true ? cur.Bend : new Pt(0, 0.07 * bent)
                    });
                    break;
                }
                case DragKind.Box:
                case DragKind.Redaction:
                {
                    var corner = p;
                    if ((mods & Mods.Shift) != 0)
                    {
                        // Shift makes a square from the larger offset, and the signs keep the
                        // quadrant. A press at (0,0) and pointer at (30,-10) give side 30 and
                        // corner (30,-30).
                        var side = Math.Max(Math.Abs(p.X - pressAt.X), Math.Abs(p.Y - pressAt.Y));
                        corner = new Pt(pressAt.X + Math.Sign(p.X - pressAt.X) * side, pressAt.Y + Math.Sign(p.Y - pressAt.Y) * side);
                    }
                    Replace(cur with { Rect = Rct.FromCorners(pressAt, corner) });
                    break;
                }
                case DragKind.Highlight:
                    // A point is added only once it is 1.5 screen pixels from the last one, which
                    // is 0.75 units at zoom 2. Closer points break out without a Replace, and
                    // Shift swaps the whole stroke for one straight segment.
                    var stroke = cur.Points?.ToList() ?? [pressAt];
                    if ((mods & Mods.Shift) != 0)
                        stroke = [pressAt, Angle.Snapped(pressAt, p)];
                    else if (stroke[^1].Distance(p) >= 1.5 / ViewZoom)
                        stroke.Add(p);
                    else break;
                    Replace(cur with { Points = new Pts(stroke), Rect = Item.BoundsOf(stroke) });
                    break;
                case DragKind.Move: MoveDrag(p, delta); break;
                case DragKind.ArrowBend:
                    BendDrag(cur, p);
                    break;
                case DragKind.Shape:
                    Replace(cur with { Rect = ShapeRect(cur.Kind, pressAt, p, (mods & Mods.Shift) != 0) });
                    break;
                case DragKind.ArrowHead: Replace(cur with { Head = (mods & Mods.Shift) != 0 ? Angle.Snapped(cur.Tail, p) : p }); MoveCommentWithTail(cur.Id); break;
                case DragKind.ArrowTail: Replace(cur with { Tail = (mods & Mods.Shift) != 0 ? Angle.Snapped(cur.Head, p) : p }); MoveCommentWithTail(cur.Id); break;
                case DragKind.BoxCorner:
                {
                    // The corners run from (MinX,MinY) round clockwise, and cropEdges holds the
                    // grabbed corner's index. Adding 2 mod 4 gives the opposite corner, so index 1
                    // (MaxX,MinY) pins index 3 (MinX,MaxY).
                    var r = cur.Rect.Standardized;
                    // The opposite corner stays put, whichever corner you grabbed.
                    Pt[] corners = [new(r.MinX, r.MinY), new(r.MaxX, r.MinY), new(r.MaxX, r.MaxY), new(r.MinX, r.MaxY)];
                    var opposite = corners[(cropEdges + 2) % 4];
                    Replace(cur with { Rect = Resized(cur, Rct.FromCorners(opposite, p)) });
                    break;
                }
            }
        // Crop and shot moves act on shots rather than items, so they sit outside the item switch.
        if (drag == DragKind.Crop && cropShot is { } shotId) Crop(shotId, p);
        // The shot stays put while the gesture could still be a click.
        if (drag == DragKind.MoveShot && !ShotStillAClick(p)) MoveShotTo(p, mods);
        Changed?.Invoke();
    }

    public void PointerUp(Pt p, Mods mods = Mods.None)
    {
        mods = Gesture(mods);
        // The click-type handler can take the release, and then nothing below runs.
        if (ClickTypeUp(p)) return;
        // A last move at the release point makes the item end exactly there; None, Pending and
        // Marquee have nothing to move.
        if (drag is not (DragKind.None or DragKind.Pending or DragKind.Marquee)) PointerMove(p, mods);
        var done = drag;
        // The drag is cleared before the cases run, and `done` keeps which drag it was.
        drag = DragKind.None;
        if (done == DragKind.MoveShot) ShotPointerUp();
        switch (done)
        {
            case DragKind.Pending:
                // A press that never moved past ClickSlop opens a free note at the press point.
                BeginText(pressAt, TextSide.Right, null);
                break;
            case DragKind.Marquee:
                MarqueeEnded(p);
                break;
            case DragKind.Arrow when dragItem is { } aid && Find(aid) is { } fresh:
                // An arrow shorter than 8 markup units counts as a click. It is removed, the
                // markup goes back to the snapshot and a note starts instead, and the return skips
                // the final Commit.
                if (fresh.Tail.Distance(fresh.Head) < 8 * Markup.Unit)                   // a click, not a drag
                {
                    Remove([aid]);
                    Markup = before!;
                    BeginText(pressAt, TextSide.Right, null);
                    return;
                }
                else
                {
                    var geometry = Geometry();
                    var unit = Scale(fresh);
                    // The side the arrow already bends to is a hint for the automatic curve.
                    double? hint = fresh.Bend is { Y: not 0 } b ? Math.Sign(b.Y) : null;
                    // AutoBend gets twice the shaft width and 60 scale units, both from the
                    // arrow's own scale.
                    Replace(fresh with
                    {
                        // With no automatic curve found, the current bend stays.
                        Bend = geometry.AutoBend(fresh.Tail, fresh.Head, Style.Arrow(unit).Shaft * 2,
                            60 * unit, hint) is { } bend ? bend : fresh.Bend
                    });
                    // JustDrawn lets the next Type start this arrow's note; any other finished
                    // drag clears it below.
                    JustDrawn = aid;
                    Tool = null;      // one arrow, then back to editing
                }
                break;
            case DragKind.Box:
            case DragKind.Redaction:
                if (dragItem is { } bid && Find(bid) is { } box)
                {
                    // A box or shape under 4 units in either direction restores the snapshot.
                    // ToolUsed runs in both cases.
                    if (box.Rect.Standardized.Width < 4 || box.Rect.Standardized.Height < 4)
                        Markup = before!;                                // a click doesn't leave a speck
                    else
                    {
                        Replace(box with { Rect = box.Rect.Standardized });
                        Selected.Clear();
                        Selected.Add(bid);
                    }
                    ToolUsed();
                }
                break;
            case DragKind.Highlight:
                // A pencil stroke is tidied at the current zoom and left unselected, without
                // ToolUsed. A highlight is selected and ToolUsed is called.
                if (dragItem is { } hid && Find(hid) is { Kind: ItemKind.Pencil } stroke)
                {
                    // A finished pencil stroke is tidied up.
                    var tidy = PencilStroke.Tidy(stroke.Points?.ToList() ?? [], ViewZoom);
                    Replace(stroke with { Points = new Pts(tidy), Rect = Item.BoundsOf(tidy) });
                    Selected.Clear();
                }
                else if (dragItem is { } shown)
                {
                    Selected.Clear();
                    Selected.Add(shown);
                    ToolUsed();
                }
                break;
            case DragKind.Shape:
                if (dragItem is { } sid && Find(sid) is { } shape)
                {
                    if (shape.Rect.Standardized.Width < 4 || shape.Rect.Standardized.Height < 4)
                        Markup = before!;                                 // a click doesn't leave a speck
                    else
                    {
                        Replace(shape with { Rect = shape.Rect.Standardized });
                        Selected.Clear();
                        Selected.Add(sid);
                    }
                    ToolUsed();
                }
                break;
            // A click on text that never moved commits first and then opens the note for editing,
            // returning before JustDrawn is cleared and the final commit.
            case DragKind.Move when !moved && editOnRelease is { } edited && Find(edited) is not null:
                Commit(before!);
                Selected.Clear();
                EditComment(edited, p);
                return;
            // After an arrow end is dragged, its curve is worked out again.
            case DragKind.ArrowTail or DragKind.ArrowHead when dragItem is { } arrowMoved:
                AutoCurve(arrowMoved);
                break;
        }
        if (done != DragKind.Arrow) JustDrawn = null;
        // The commit compares against the markup as it was at the press.
        Commit(before!);
        Changed?.Invoke();
        SpokenAfterPointer();
    }

    private void MoveSelection(Pt d)
    {
        // MovePicked can take the move first. Otherwise the selection is widened by WithPartners,
        // and each matching item is translated by d.
        if (MovePicked(d)) return;
        var ids = Markup.WithPartners(Selected);
        Markup = Markup with
        {
            Items = [.. Markup.Items.Select(i => ids.Contains(i.Id) ? i.Translate(d) : i)]
        };
    }

    private void MoveCommentWithTail(Guid arrowId)
    {
        if (Find(arrowId) is not { } arrow) return;
        // Only a note not placed by hand follows the arrow's tail, and its side is recomputed from
        // the arrow's direction.
        if (CommentOf(arrowId) is not { PlacedByHand: not true } note) return;
        Replace(note with { Anchor = arrow.Tail, Side = TextSides.ForArrow(arrow.Tail, arrow.Head) });
    }

    private void Crop(Guid shotId, Pt p)
    {
        var list = Markup.Shots.ToList();
        var index = list.FindIndex(s => s.Id == shotId);
        if (index < 0) return;
        var shot = list[index];
        // Edges may move only within the full image, placed at the shot's origin.
        var limits = new Rct(shot.Origin, shot.ImageSize);
        double left = shot.Rect.MinX, top = shot.Rect.MinY, right = shot.Rect.MaxX, bottom = shot.Rect.MaxY;
        var (leastWidth, leastHeight) = LeastCrop(shot.Rect);
        // Each grabbed edge is clamped inside the image and at least the least crop size from the
        // opposite edge. With limits from 0, right at 100 and leastWidth 20, p.X -5 gives left 0
        // and p.X 90 gives 80. Max and Min keep the bounds in order when the image is smaller than
        // that size.
        if ((cropEdges & 1) != 0) left = Math.Clamp(p.X, limits.MinX, Math.Max(limits.MinX, right - leastWidth));
        if ((cropEdges & 2) != 0) top = Math.Clamp(p.Y, limits.MinY, Math.Max(limits.MinY, bottom - leastHeight));
        if ((cropEdges & 4) != 0) right = Math.Clamp(p.X, Math.Min(limits.MaxX, left + leastWidth), limits.MaxX);
        if ((cropEdges & 8) != 0) bottom = Math.Clamp(p.Y, Math.Min(limits.MaxY, top + leastHeight), limits.MaxY);
        // CropHeld gets the unsnapped rectangle, while the stored shot rectangle is snapped.
        CropHeld(p, new Rct(left, top, right - left, bottom - top));
        // The crop lands on whole pixels of the shot.
        var kept = SnapToPixel(new Pt(left, top), shot);
        var keptFar = SnapToPixel(new Pt(right, bottom), shot);
        list[index] = shot with { Rect = Rct.FromCorners(kept, keptFar) };
        Markup = Markup with { Shots = list };
    }

    #endregion

    #region Text

    public void BeginText(Pt anchor, TextSide side, Guid? arrowId, string initial = "")
    {
        FinishText();
        // The scale is the arrow's own when the note belongs to one, and the scale for new items
        // otherwise.
        var unit = arrowId is { } id && Find(id) is { } arrow ? Scale(arrow) : NewScale;
        var gap = Style.TextGap(unit);
        var widest = 520 * unit;
        var minimum = 200 * unit;
        var cursor = anchor;
        // Take Right with Visible.MaxX 1000, cursor.X 900, gap 10 and unit 1. The room left is 90,
        // which rises to the minimum of 200. Because 900+10+200 passes 1000, a free note then
        // moves to X 790.
        double width = side switch
        {
            // Above or below, the note is as wide as the shot under it, within what is visible.
            TextSide.Above or TextSide.Below => Math.Min(Math.Max(ShotWidthUnder(arrowId), minimum * 1.5),
                Math.Max(Visible.MaxX - (cursor.X - Style.TailInset(unit)), minimum)),
            TextSide.Left => Math.Min(Math.Max(cursor.X - gap - Visible.MinX, minimum), widest),
            TextSide.Right => Math.Min(Math.Max(Visible.MaxX - (cursor.X + gap), minimum), widest),
            _ => Math.Min(Math.Max(Visible.MaxX - cursor.X, minimum), widest)
        };
        // A free note on the right that would run past the visible edge is moved back inside.
        if (side == TextSide.Right && arrowId is null && cursor.X + gap + width > Visible.MaxX)
            cursor = cursor with { X = Visible.MaxX - width - gap };

        // A note on an arrow takes the arrow's size and colour, and otherwise the current ones.
        var size = arrowId is { } artId && Find(artId) is { } t ? t.Size : Size;
        var color = arrowId is { } colourId && Find(colourId) is { } c ? c.Color : Color;
        var item = new Item
        {
            Id = Guid.NewGuid(), Kind = ItemKind.Text, Color = color, Size = size, Anchor = cursor,
            Side = side, Width = Math.Round(width), Font = Font, ArrowId = arrowId
        };
        // The snapshot is taken just before the note is added.
        before = Markup;
        Add(item);
        Editing = item.Id;
        EditText = initial;
        EditCaret = initial.Length;
        Selected.Clear();
        Changed?.Invoke();
    }

    // The width of the shot the arrow points into, or failing that of all shots together.
    private double ShotWidthUnder(Guid? arrowId)
    {
        var head = arrowId is { } id && Find(id) is { } arrow ? (Pt?)arrow.Head : null;
        // The shot holding the arrow's head wins. Without an arrow or such a shot, the width of
        // all shots together is used.
        if (Markup.Shots.FirstOrDefault(s => head is { } hp && s.Rect.Contains(hp)) is { } shot) return shot.Rect.Width;
        return Rct.UnionAll(Markup.Shots.Select(s => s.Rect)).Width;
    }

    public void Type(string text)
    {
        // With no note open, typing acts only right after an arrow has been drawn, and only while
        // that arrow has no note.
        if (Editing == null)
        {
            // Typing right after drawing an arrow starts its note.
            if (JustDrawn is { } drawn && Find(drawn) is { } arrow && CommentOf(drawn) == null)
            {
                // F turns the arrow round instead of starting the note.
                if (text is "f" or "F")
                {
                    // After the flip the arrow is found again, so the note starts at the new tail
                    // with an empty text.
                    FlipArrow(arrow);
                    if (Find(drawn) is { } turned)
                        BeginText(turned.Tail, TextSides.ForArrow(turned.Tail, turned.Head), drawn);
                }
                else
                    BeginText(arrow.Tail, TextSides.ForArrow(arrow.Tail, arrow.Head), drawn, text);
            }
            return;
        }
        // Touched receives only the text just typed.
        EditText += text;   // appended at the end
        Touched(text);
        Changed?.Invoke();
    }

    /// <summary>
    /// The whole note text is replaced, and nothing happens when no note is open.
    /// </summary>
    public void SetEditText(string text)
    {
        if (Editing == null) return;
        EditText = text;
        Touched(text);
        Changed?.Invoke();
    }

    #endregion
}

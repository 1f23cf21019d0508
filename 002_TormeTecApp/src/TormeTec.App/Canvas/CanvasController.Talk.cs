using TormeTec.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TormeTec.App.Canvas;

/// <summary>The drawing surface's behaviour: which tool is armed, how a drag on the canvas
/// becomes items, and how a caret in the middle of a sentence gets there — without a window,
/// so all of it runs under test.</summary>
internal sealed partial class CanvasController
{
    private bool DeleteSelectedShot()
    {
        if (SelectedShot is not { } id || Markup.FindShot(id) is not Shot gone) return false;
        // The last shot is never deleted. The key is still taken and only the selection is
        // dropped.
        if (Markup.Shots is [_, _, ..])
        {
            var spot = Markup;
            // Gone with its marks, and any comment looking at one of them loses that link too —
            // left alone, it would keep pointing at nothing.
            Remove(Markup.WithPartners(Markup.Marks(gone.Id)));
            // The marks go before the shot, since Marks looks them up by the shot that is still
            // there.
            Markup = Markup.RemoveShot(gone.Id);
            SelectedShot = null;
            Commit(spot);
            return true;
        }
        SelectedShot = null;
        return true;
    }

    /// <summary>What the pointer should look like at <paramref name="p"/>, or null when the default will do.</summary>
    private string ShotAffordance(Pt p, double slack)
    {
        // With two or more shots, grips and frames apply under any tool. With one, its handles
        // only apply off the tools.
        if (Markup.Shots is [_, _, ..])
        {
            if (CropGripAt(p, slack) is (Guid id, int hit) && Hit(p, slack) is null)
                return EdgesCursor(hit);
            return ShotBorderAt(p, slack) is null ? null : "shot";
        }
        if (Tool is null && CropHandleAt(p, slack) is CropHandle h && Hit(p, slack) is null) return EdgesCursor(h.Edges);
        return null;
    }

    /// <summary>
    /// 5 is the left and right bits, 10 the top and bottom ones. Edges 2 give "ns", 1 gives "we", 6
    /// gives "corner"; 0 gives "ns".
    /// </summary>
    private static string EdgesCursor(int edges) =>
        (edges & 5) == 0 || (edges & 10) == 0
            ? (edges & 5) == 0 ? "ns" : "we"
            : "corner";

    private void ForgetShot()
    {
        SelectedShot = null;
        alsoPicked.Clear();
        movingShot = null;
        AlignLines = [];
    }

    // ----- a shot has to be selected before what the marks are about can be said -----

    /// <summary>What the pointer is over right now, or null when it is off the drawing. The keys
    /// the user holds to speak act on this rather than on the press, so the words aim where they
    /// are looking when they say them.</summary>
    public Pt? HoverPoint { get; private set; }

    /// <summary>Where the caret sits in the comment being typed, or null for its end.</summary>
    public int? TypingCaret { get; set; }

    /// <summary>How many characters after the caret are selected.</summary>
    public int TypingSelection { get; set; }

    /// <summary>The key held to talk, if any.</summary>
    public TalkKey? TalkHeld { get; set; }

    /// <summary>Words were written into the comment; the caret belongs at this index.</summary>
    public event Action<int> SpokenWritten;

    /// <summary>The words being spoken no longer have a comment to go into.</summary>
    public event Action SpokenLost;

    public bool IsTalking => spoken is not null;

    public bool CanTalk => true;

    /// <summary>The modifiers a gesture sees: the key held to talk is left out.</summary>
    private Mods Gesture(Mods mods) => TalkHeld switch
    {
        TalkKey.RightShift => mods & ~Mods.Shift,
        TalkKey.RightCtrl => mods & ~Mods.Ctrl,
        TalkKey.RightAlt => mods & ~Mods.Alt,
        _ => mods,
    };

    /// <summary>The pointer moved, or left the drawing.</summary>
    public void PointerMoved(Pt? p)
    {
        HoverPoint = p;
        // Once the pointer moves during a walk, words can go where it points instead of into an
        // unanswered offered note.
        if (spoken is not null && p is not null) spoken.Pointed = true;
    }

    /// <summary>The talk key went down: a new walk opens, remembering the comment being edited
    /// and the arrow just drawn without a comment of its own.</summary>
    public void TalkBegan()
    {
        // Any earlier walk is dropped.
        spoken = new SpokenPlace
        {
            EditingAtStart = Editing,
            ArrowAtStart = Editing is null && JustDrawn is { } arrow && CommentOf(arrow) is null ? arrow : null,
        };
    }

    public void TalkHeard(string words)
    {
        // Words heard with no walk open are ignored.
        if (spoken is null) return;
        spoken.Words = words;
        PlaceSpoken();
    }

    /// <summary>The talk key was let go: what is there now is what was said. <see langword="null" />
    /// withdraws everything the walk placed.</summary>
    public void TalkEnded(string words)
    {
        if (spoken is not { } s) return;
        if (words is null)
        {
            spoken = null;
            if (s.Comment is { } made && made == Editing && s.Length > 0)
            {
                // Clamped so text shortened by typing since can't throw on the slice.
                var at = Math.Min(s.Start, EditText.Length);
                EditText = EditText[..at] + EditText[Math.Min(at + s.Length, EditText.Length)..];
                Changed?.Invoke();
                SpokenWritten?.Invoke(at);
                // A comment the walk made itself is finished along with it.
                if (s.Made) FinishText();
            }
            return;
        }
        s.Words = words;
        s.Ended = true;
        PlaceSpoken();
    }

    /// <summary>The pointer has moved on; words still waiting for a place get one now.</summary>
    private void SpokenAfterPointer()
    {
        if (spoken is not null) PlaceSpoken();
    }

    /// <summary>Puts the words spoken so far into a comment — the one the caret is in, else the
    /// comment an arrow has just been drawn for, else a fresh one at the pointer or beside the
    /// last shot.</summary>
    private void PlaceSpoken()
    {
        var s = spoken;
        if (s is null) return;
        if (s.Comment is null)
        {
            // Nothing to place yet. The walk ends only once the key is up and no drag is open.
            if (string.IsNullOrWhiteSpace(s.Words)) { if (s.Ended && drag is DragKind.None) spoken = null; return; }
            // Placing waits for the drag to end; SpokenAfterPointer tries again.
            if (drag is not DragKind.None) return;
            // An unanswered offered note gives way when the user has pointed somewhere on the
            // drawing.
            if (Editing is { } caret && !(WaitingToType && s.Pointed && HoverPoint is not null))
            {
                // The comment the caret is in takes the words at the caret.
                var from = Math.Clamp(TypingCaret ?? EditText.Length, 0, EditText.Length);
                s.Comment = caret;
                s.Start = from;
                // Selected text is replaced by the words; the length is clamped to what follows
                // the caret.
                s.Length = Math.Clamp(TypingSelection, 0, EditText.Length - from);
                // The comment counts as made by the walk unless it was being edited when the key
                // went down.
                s.Made = s.EditingAtStart is not { } ed || caret != ed;
            }
            // An arrow just drawn without a comment gets one at its tail.
            else if (JustDrawn is { } arrow && Find(arrow) is var drawn && drawn != null && CommentOf(arrow) is null)
            {
                BeginText(drawn.Tail, TextSides.ForArrow(drawn.Tail, drawn.Head), arrow, "");
                s.Comment = Editing;
                s.Made = s.ArrowAtStart is not { } ar || arrow != ar;
            }
            else
            {
                // A comment where the user is pointing, else beside the last shot.
                if (HoverPoint is Pt pointed)
                    BeginText(pointed, TextSide.Right, null, "");
                else BeginBesideShot();
                s.Comment = Editing;
                s.Made = true;
            }
            // No comment could be opened, for example beside a shot when there is none, so the
            // walk ends.
            if (s.Comment is null) { spoken = null; SpokenLost?.Invoke(); return; }
        }
        // Editing moved to another comment, so the words lost their place.
        if (s.Comment != Editing) { spoken = null; SpokenLost?.Invoke(); return; }
        var text = EditText;
        var at = Math.Min(s.Start, text.Length);
        // Fitted sees the text before the spoken range, so the words can suit what precedes them.
        var fitted = SpokenText.Fitted(s.Words, text[..at]);
        var oldLength = Math.Min(s.Length, text.Length - at);
        // Rewritten only when different, so repeated recognitions don't raise Changed and
        // SpokenWritten each time.
        if (text[at..(at + oldLength)] != fitted)
        {
            // For example, "ab" + "cd" with start 2 and length 0 becomes "ab" + words + "cd"; the
            // next recognition replaces just that range.
            EditText = text[..at] + fitted + text[(at + oldLength)..];
            Changed?.Invoke();
            SpokenWritten?.Invoke(at + fitted.Length);
        }
        s.Start = at;
        s.Length = fitted.Length;
        if (s.Made) MakeRoom(s.Comment!.Value);
        if (!s.Ended) return;
        // The last recognition has gone in. A comment that is nothing but the spoken words gets
        // them in the form they take standing alone.
        spoken = null;
        if (!s.Made) return;
        // Only when the comment holds nothing but the spoken words.
        if (s.Start == 0 && s.Length == EditText.Length &&
            SpokenText.Alone(EditText) is var lone && lone != EditText)
            EditText = lone;
        FinishText();
    }

    /// <summary>A comment a walk puts beside the last shot, at its right edge.</summary>
    private void BeginBesideShot()
    {
        if (Markup.Shots is not [.., var last]) return;
        var r = last.Rect;
        BeginText(new Pt(r.MaxX, Math.Max(r.MinY, Visible.MinY)), TextSide.Right, null, "");
    }

    /// <summary>A comment that has grown into other comments pushes them up out of its way, one
    /// at a time, until nothing it would land on is in the way. Moved without undo, so the
    /// gesture stays one undo step.</summary>
    private void MakeRoom(Guid id)
    {
        if (Find(id) is not { } it) return;
        var scale = Scale(it);
        var gap = Style.TextGap(Markup.Unit);
        var below = new CommentLayout(it with { String = EditText }, scale).Words;
        var moved = new HashSet<Guid> { id };
        // At most 12 pushes, so the loop always ends.
        for (int pushed = 0; pushed < 12; pushed++)
        {
            // Picks the lowest comment overlapping the growing one, or closer above it than half a
            // gap, so comments stack upward one at a time.
            var (other, rect) = Markup.Items.Where(o => o.Kind == ItemKind.Text && !moved.Contains(o.Id) && !string.IsNullOrWhiteSpace(o.String))
                .Select(o => (o, rect: new CommentLayout(o, Scale(o)).Words))
                .Where(o => o.rect.MaxX > below.MinX && o.rect.MinX < below.MaxX &&
                            o.rect.MaxY > below.MinY - gap / 2 && o.rect.MinY < below.MaxY)
                .OrderByDescending(o => o.rect.MaxY).FirstOrDefault();
            if (other is null) break;
            // Whole points, so the comment's wrapped lines keep landing on the same pixels.
            var dy = Math.Floor(below.MinY - gap - rect.MaxY);
            MoveComment(other, dy);
            moved.Add(other.Id);
            below = rect.Offset(0, dy);
        }
    }

    private void MoveComment(Item comment, double dy)
    {
        var push = new Pt(0, dy);
        // A comment on an arrow counts as placed by hand once pushed, and the arrow's tail follows
        // it.
        Replace(comment with { Anchor = comment.Anchor + push, PlacedByHand = comment.ArrowId is null ? comment.PlacedByHand : true });
        if (comment.ArrowId is { } link && Find(link) is { } arrow) Replace(arrow with { Tail = arrow.Tail + push });
    }

    /// <summary>Where talking is shown: the comment being spoken into, else the pointer, else the
    /// comment being edited. The flag is set when the point is a comment's corner.</summary>
    public (Pt At, bool After)? TalkAnchor()
    {
        // Measured with the text being typed, so it is only called for the comment being edited.
        System.Nullable<Rct> Box(Guid id) => Find(id) is not { } v ? null
            : new CommentLayout(v with { String = EditText }, Scale(v)).Words;
        if (spoken?.Comment is { } made && made == Editing && Box(made) is { } a) return (new Pt(a.MinX, a.MinY), true);
        if (HoverPoint is { } p) return (p, false);
        if (Editing is { } id && Box(id) is { } at) return (new Pt(at.MinX, at.MinY), true);
        return default;
    }

    /// <summary>The comment a walk is building, if one has come of it.</summary>
    public Guid? SpokenComment => spoken?.Comment;

    public bool Selecting { get; private set; }

    public bool ToolStays { get; private set; }
    public CanvasTool Armed => Selecting ? CanvasTool.Select : Of(Tool);

    private static CanvasTool Of(ItemKind? kind) => kind switch
    {
        ItemKind.Text => CanvasTool.Text, ItemKind.Box => CanvasTool.Box, ItemKind.Redaction => CanvasTool.Redaction,
        ItemKind.Spotlight => CanvasTool.Spotlight, ItemKind.Magnifier => CanvasTool.Magnifier,
        ItemKind.Highlight => CanvasTool.Highlighter, ItemKind.Pencil => CanvasTool.Pencil,
        _ => CanvasTool.Arrow,
    };

    private static ItemKind? KindOf(CanvasTool t) =>
        t switch { CanvasTool.Text => ItemKind.Text, CanvasTool.Box => ItemKind.Box, CanvasTool.Redaction => ItemKind.Redaction, CanvasTool.Spotlight => ItemKind.Spotlight, CanvasTool.Magnifier => ItemKind.Magnifier, CanvasTool.Highlighter => ItemKind.Highlight, CanvasTool.Pencil => ItemKind.Pencil, _ => null };

    private void SetArmed(CanvasTool t) { tool = KindOf(t); Selecting = t == CanvasTool.Select; ToolStays = false; }

    private static void Picked(CanvasTool t) => Picks[t] = Picks.GetValueOrDefault(t) + 1;

    public void Arm(CanvasTool t)
    {
        Picked(t);
        // Leaving the text tool mid-sentence leaves the sentence.
        FinishText();
        // Picking the armed tool again puts it down, back to the arrow.
        SetArmed(Armed == t ? CanvasTool.Arrow : t);
        if (KeepToolsOn && Stays(Armed)) ToolStays = true;
        Changed?.Invoke();
    }

    /// <summary>Every pick of a tool that can stay keeps it armed.</summary>
    public bool KeepToolsOn { get; set; }

    public bool OutlineBoxes { get; set; }

    /// <summary>Whether a tool can be held for many marks at all.</summary>
    private static bool Stays(CanvasTool t) =>
        t is not (CanvasTool.Select or CanvasTool.Arrow or CanvasTool.Text);

    /// <summary>Keeps the armed tool in hand after a mark, when it is one that can stay.</summary>
    public void KeepInHand(CanvasTool t)
    {
        if (!Stays(t) || Armed != t || ToolStays) return;
        ToolStays = true;      // no SetArmed: the tool is already what is in the hand.
        Changed?.Invoke();
    }

    /// <summary>Arm a tool for many marks in a row, as <see cref="ArmByKey"/>'s double-press
    /// does; the arrow is a plain pick.</summary>
    public void ArmToStay(CanvasTool t)
    {
        Picked(t);
        FinishText();
        SetArmed(t);
        // The arrow is never held; every other tool stays.
        ToolStays = !(t == CanvasTool.Arrow);
        if (ToolStays) AppLog.Write($"toolbar: {t} stays on");
        Changed?.Invoke();
    }

    /// <summary>A tool's key: one press arms it, two within the double-click time keep it armed.</summary>
    public void ArmByKey(CanvasTool t, double? at = null)
    {
        // now is in seconds.
        var now = at ?? Environment.TickCount64 / 1000.0;
        if (t == CanvasTool.Arrow)
        {
            Picked(t);
            lastToolKey = null;
            FinishText();
            SetArmed(CanvasTool.Arrow);
            Changed?.Invoke();
            return;
        }
        // A second press of the same key within the window keeps the tool. The record is cleared
        // so a third press starts over.
        if (lastToolKey is ({ } prev, var at2) && prev == t && now - at2 < DoubleClickTime)
        {
            lastToolKey = null;
            ArmToStay(t);
            return;
        }
        lastToolKey = (t, now);
        if (t == CanvasTool.Select && Selecting) return;   // already here
        Arm(t);
    }

    /// <summary>The toolbar's Escape: back to the arrow if anything else is held at all.</summary>
    public bool Disarm()
    {
        if (Armed == CanvasTool.Arrow) return false;
        SetArmed(CanvasTool.Arrow);
        Changed?.Invoke();
        return true;
    }

    /// <summary>A mark dropped while the tool was held for one shape only — back to the arrow.
    /// Held tools keep their place between marks.</summary>
    private void ToolUsed()
    {
        if (!ToolStays) SetArmed(CanvasTool.Arrow);
    }

    /// <summary>The selected shot first, then every other picked shot.</summary>
    public IReadOnlyList<Guid> PickedShots
    {
        get
        {
            if (SelectedShot is not { } first) return [];
            // The selected shot is not repeated among the others.
            return [first, .. alsoPicked.Where(id => id != first)];
        }
    }

    private void PickShots(IReadOnlyList<Guid> ids)
    {
        alsoPicked.Clear();
        SelectedShot = ids.Count > 0 ? ids[0] : null;
        alsoPicked.AddRange(ids.Skip(1));
    }

    /// <summary>The bounds of everything picked, marks and shots, with a small margin on screen.</summary>
    public Rct? PickedBox()
    {
        Rct? box = null;
        var layouts = Layouts();
        foreach (var item in Markup.Items.Where(i => Selected.Contains(i.Id)))
        {
            var drawn = Renderer.DrawnBounds(item, Scale(item), false, layouts.GetValueOrDefault(item.Id));
            if (!drawn.IsNull) box = box is { } b ? b.Union(drawn) : drawn;
        }
        foreach (var id in PickedShots)
            if (Markup.FindShot(id) is { } shot) box = box is { } b ? b.Union(shot.Rect) : shot.Rect;
        // 6 screen points; at zoom 2 that is 3 on the canvas.
        var margin = 6 / Math.Max(ViewZoom, 0.01);
        return box?.Inset(-margin, -margin);
    }

    /// <summary>Whether <paramref name="p"/> is on what is picked.</summary>
    public bool OnPicked(Pt p)
    {
        if (Selecting && PickedBox() is { } p2) return p2.Contains(p);
        return false;
    }

    private bool ToolPointerDown(Pt p, Mods mods, double slack)
    {
        marqueeBase = null;
        // A press with no handle within 1.5 times the slack opens a comment. ToolUsed first puts a
        // one-shot tool down.
        if (Tool == ItemKind.Text && HandleAt(p, slack * 1.5) is null)
        {
            Selected.Clear();
            ForgetShot();
            ToolUsed();
            drag = DragKind.None;
            BeginText(p, TextSide.Right, null, "");
            Changed?.Invoke();
            return true;
        }
        // A plain press on what is picked moves all of it, unless it lands on a shot frame or,
        // with two or more shots, a crop grip.
        if (Selecting && (mods & (Mods.Shift | Mods.Ctrl)) == 0 && OnPicked(p) &&
            ShotBorderAt(p, slack) is null && (Markup.Shots is not [_, _, ..] || CropGripAt(p, slack) is null))
        {
            drag = DragKind.Move;
            dragItem = null;
            if (PickedShots is [var only]) BringToFront(only);
            Changed?.Invoke();
            return true;
        }
        // Any other press leaves only the selected shot picked.
        alsoPicked.Clear();
        return false;
    }

    /// <summary>Whether the pointer going down on empty space starts a marquee: the select tool,
    /// with neither Ctrl nor Alt held.</summary>
    private bool SelectMarquee(Mods mods) =>
        Selecting && (mods & (Mods.Ctrl | Mods.Alt)) == 0;

    /// <summary>The marquee's own area, in canvas coordinates, or null if nothing is being dragged
    /// — which is a different thing from "nothing selected".</summary>
    public Rct? MarqueeRect => drag == DragKind.Marquee ? Rct.FromCorners(pressAt, lastAt).Standardized : null;

    private void StartMarquee(Mods mods)
    {
        // Shift adds to what is already picked; otherwise the marquee starts empty.
        if ((mods & Mods.Shift) == 0) { Selected.Clear(); ForgetShot(); }
        marqueeBase = [.. Selected];
        drag = DragKind.Marquee;
        Changed?.Invoke();
    }

    /// <summary>The marquee reached <paramref name="p"/>: everything it touches is picked, on top
    /// of what was picked when it started; a marquee dragged far enough picks shots too.</summary>
    private void MarqueeMoved(Pt p)
    {
        var area = Rct.FromCorners(pressAt, p).Standardized;
        var layouts = Layouts();
        // Rebuilt from the base on each move, so items the marquee no longer touches are unpicked
        // again.
        Selected.Clear();
        foreach (var id in marqueeBase ?? new HashSet<Guid>()) Selected.Add(id);
        foreach (var item in Markup.Items)
            if (area.Intersects(Renderer.DrawnBounds(item, Scale(item), false, layouts.GetValueOrDefault(item.Id))))
                Selected.Add(item.Id);
        // Shots are only picked past 8 screen points of travel (16 on the canvas at zoom 0.5), so
        // a click doesn't pick them.
        if (Selecting && pressAt.Distance(p) >= 8 / Math.Max(ViewZoom, 0.01))
            PickShots(Markup.Shots.Where(s => area.Intersects(s.Rect)).Select(s => s.Id).ToList());
    }

    /// <summary>The marquee was let go; a click that picked nothing picks the topmost shot under
    /// it and brings it to the front.</summary>
    private void MarqueeEnded(Pt p)
    {
        MarqueeMoved(p);
        if (Selecting && pressAt.Distance(p) < 8 / Math.Max(ViewZoom, 0.01) && Selected.Count == 0)
        {
            // Only the topmost shot under the click is picked.
            PickShots(Enumerable.Reverse(Markup.DrawOrder).Where(s => s.Rect.Contains(p)).Take(1).Select(s => s.Id).ToList());
            if (SelectedShot is { } top) BringToFront(top);
        }
        marqueeBase = null;
    }
}

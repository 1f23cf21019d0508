using SystemInformation = System.Windows.Forms.SystemInformation;
using TormeTec.Core;

namespace TormeTec.App.Canvas;

/// <summary>Pointer and keyboard behavior of a canvas.</summary>
internal sealed partial class CanvasController
{
    /// <summary>
    /// Handles a press that the hover controls, the trash's double-click guard, a double-click
    /// selection or a group tab take. False lets the press fall through to the other handlers.
    /// </summary>
    bool HoverPointerDown(Pt p, Mods mods, double slack, int clicks)
    {
        if (!ControlsQuiet && ControlsFor is { } gid && Tool is null && ControlsAt(p) is ({ } cid, { } part) && cid == gid)
        {
            var part2 = part;
            // Any note being typed is closed before the control changes the markup.
            FinishText();
            // The controls belong either to a shot or to a mark with that id; shots are checked
            // first.
            bool overShot = Markup.FindShot(gid) is not null;
            if (overShot)
            {
                // The last shot is never binned here; OnlyShotBinned is raised instead. Its marks
                // and any comments linked to them go with it. before is reset so the next gesture
                // starts from what is left.
                if (part2 == ControlPart.Trash) { drag = DragKind.None; trashedAt = DateTime.UtcNow; ControlsFor = null; ControlHot = null; if (Markup.Shots.Count > 1) { var oldShot = Markup; Remove(Markup.WithPartners(Markup.Marks(gid))); Markup = Markup.RemoveShot(gid); alsoPicked.Remove(gid); if (SelectedShot == gid) SelectedShot = null; Commit(oldShot); } else OnlyShotBinned?.Invoke(); before = Markup; }
                else BeginMoveShot(gid, p, slack);
                Changed?.Invoke();
                return true;
            }
            if (part2 == ControlPart.Trash)
            {
                drag = DragKind.None;   // nothing binned can still move; the deletion is what the key undoes
                // Starts the window in which a second click is swallowed by the check on clicks
                // below.
                trashedAt = DateTime.UtcNow;
                // The mark goes with its partners, and all of them leave the selection so nothing
                // picked points at a removed mark.
                if (Find(gid) is not null) { var oldShot = Markup; var killed = Markup.WithPartners([gid]); Remove(killed); Selected.ExceptWith(killed); Commit(oldShot); }
                before = Markup;
                ControlsFor = null; ControlHot = null; HoveredText = null;
            }
            else if (Find(gid) is not null)
            {
                before = Markup;
                pressAt = lastAt = p;
                pressMods = mods;
                moved = false;
                editOnRelease = null;
                // Pressing a mark's grip moves that mark alone, with the shot selection dropped so
                // no shot travels with it.
                Selected.Clear();
                Selected.Add(gid);
                ForgetShot();
                drag = DragKind.Move;
                dragItem = gid;
            }
            Changed?.Invoke();
            return true;
        }
        // The second click of a double click that landed on a trash button is swallowed, so it
        // does not act on whatever now lies under the pointer.
        if (clicks > 1 && (DateTime.UtcNow - trashedAt).TotalMilliseconds < SystemInformation.DoubleClickTime)
        {
            drag = DragKind.None;
            return true;
        }
        if (SelectDoubleClick(p, mods, slack, clicks)) return true;
        // The group tab only works with more than one shot and no note open. carryLinked makes the
        // move take what the shot carries rather than only its own marks.
        if (Markup.Shots.Count > 1 && Editing is null && GroupAt(p) is ({ } group, true))
        {
            HoveredGroup = group;
            BeginMoveShot(group, p, slack);
            carryLinked = true;
            Changed?.Invoke();
            return true;
        }
        return false;
    }
    void BeginMoveShot(Guid id, Pt p, double slack)
    {
        // before is the undo point. movingFrom is the frame that snapping and step sizes are
        // measured from. The id must be an existing shot.
        before = Markup; pressAt = lastAt = p; pressSlack = slack;
        AlignLines = [];
        Selected.Clear();
        SelectedShot = id; movingShot = id; movingFrom = Markup.FindShot(id)!.Rect;
        drag = DragKind.MoveShot;
        BringToFront(id);
    }
    bool OneShotHandleDown(Pt p, Mods mods, double slack)
    {
        // Only off the tools, with no modifiers and one shot. The handles give way to any item
        // under the pointer.
        if (Tool is not null || mods != Mods.None || Markup.Shots.Count != 1 ||
            CropHandleAt(p, slack) is not { } handle || Hit(p, slack) is not null) return false;
        // With a single shot its handles crop it; CropBegan runs before CropPressed.
        drag = DragKind.Crop;
        cropShot = handle.Shot;
        cropEdges = handle.Edges;
        CropBegan(handle.Shot, handle.Edges);
        CropPressed(handle.Shot, p);
        return true;
    }
    /// <summary>
    /// What the cursor should show: "trash", "grab", or null for the default. While the controls are
    /// quiet only the group tab offers the grab.
    /// </summary>
    string? HoverAffordance()
    {
        if (ControlsQuiet) return OnGroupTab ? "grab" : null;
        return ControlHot switch
        {
            ControlPart.Trash => "trash",
            ControlPart.Grip => "grab",
            _ => OnGroupTab ? "grab" : null,
        };
    }

    /// <summary>
    /// Null when no controls are laid out for that id.
    /// </summary>
    internal Pt? ControlPointForTest(Guid id, ControlPart part)
    {
        if (ControlsLayout(id) is not ({ } trash, { } grip)) return null;
        return part == ControlPart.Trash
            ? new Pt(trash.MidX, trash.MidY)
            : new Pt(grip.MidX, grip.MidY);
    }

    /// <summary>True while the only thing being edited is the note that was just offered, so no one
    /// has answered yet. Callers that want the feature off until they opt in check this, not
    /// <c>Editing</c>: a note the user chose to open is still empty for a moment too.</summary>
    public bool WaitingToType => Editing is { } id && id == offered && EditText.Length == 0;

    /// <summary>Everything the markup is, minus the offered note while it's unanswered, so saving or
    /// closing with only a prompt open leaves nothing behind.</summary>
    public Markup KeptMarkup => WaitingToType && Editing is { } id
        ? Markup with { Items = [.. Markup.Items.Where(i => i.Id != id)] }
        : Markup;

    void Touched(string text)
    {
        // Any typed character answers the offered note, so WaitingToType and KeptMarkup stop
        // treating it as a prompt.
        if (text.Length > 0) offered = null;
    }

    /// <summary>
    /// When there is nothing open to type into, opens an empty note beside <paramref name="shot"/>, or
    /// beside the newest shot when that one isn't found. Returns where the note was parked when nothing
    /// fit and that lies outside the visible area; otherwise <c>null</c>, as it is when a note is
    /// already open or there is no shot to attach one to.
    /// </summary>
    public Rct? OfferText(Guid? shot = null)
    {
        if (Editing is not null || Markup.Shots.Count == 0) return null;
        var target = shot is { } id ? Markup.Shots.FirstOrDefault(s => s.Id == id) : null;
        // An id that isn't found, or no id, falls back to the last shot in the list.
        target ??= Markup.Shots[^1];
        double scale = NewScale;
        // Floored at 0.01 so dividing screen points by it stays finite.
        double zoom = Math.Max(ViewZoom, 0.01);
        var area = FreeArea is { IsNull: false } f && f.Width >= 1 && f.Height >= 1
            ? f.Inset(0, 0)
            : ViewArea;
        if (area.IsNull || area.Width < 1 || area.Height < 1)
            area = Rct.UnionAll(Markup.Shots.Select(s => s.Rect)).Inset(-600, -400);    // no layout measured yet: use the shots
        else if (FreeArea.IsNull)
            // The whole view: leave up to 100 screen points free at the bottom.
            area = new Rct(area.MinX, area.MinY, area.Width, Math.Max(area.Height - 100 / zoom, area.Height / 2));

        // The shots' frames, and with more than one shot the bounds of what is drawn around them.
        IReadOnlyList<Rct> part = Markup.Shots.Select(s => s.Rect).ToList();
        // With one shot no surrounding bounds are gathered and the note goes through PlaceNote
        // instead.
        var item = Markup.Shots.Count > 1
            ? AnnotationBounds().Where(r => !r.IsNull).ToList()
            : null;
        NoteLayout.Note note;
        Rct? parked = null;
        if (Markup.Shots.Count > 1 &&
            NoteLayout.NoteBeside(target.Rect, part, item, area, scale) is { } beside) note = beside;
        else if (Markup.Shots.Count > 1 &&
            NoteLayout.NoteBeside(target.Rect, part, item, area.Inset(-area.Width * 4, -area.Height * 4), scale) is { } wide)
        {
            // Nothing fits in the area: look much wider, and keep where the note landed.
            note = wide;
            // A band 120 points tall at scale 1, from 60 above the note's corner to 60 below.
            parked = new Rct(wide.Corner.X, wide.Corner.Y - 60 * scale, wide.Width, 120 * scale);
        }
        else
            note = NoteLayout.PlaceNote(Rct.UnionAll(part), area, scale);

        BeginNote(note, scale);
        // BeginNote leaves the new note as Editing; it is then tied to the target shot.
        if (Editing is { } readyId && Find(readyId) is { } holder)
            Replace(holder with { ShotId = target.Id });
        // Remembered so WaitingToType can tell this prompt from a note the user opened.
        offered = Editing;
        AppLog.Write($"canvas: ready to type, \"{OfferWords}\" {note.Side.ToString().ToLowerInvariant()} of the shot");
        Changed?.Invoke();
        // Only report the parked note when it falls outside the visible area.
        return parked is { } bounds && !(FreeArea.IsNull ? ViewArea : FreeArea).Contains(bounds) ? bounds : null;
    }

    /// <summary>
    /// Opens an empty note where <paramref name="note"/> was placed, ready to type into.
    /// </summary>
    void BeginNote(NoteLayout.Note note, double k)
    {
        // Closes any earlier note before the undo point is taken below, so that edit stays its own
        // step.
        FinishText();
        // A note against a text edge starts half a line down and a text gap to the left of its corner.
        var start = note.Corner;
        // A note is never narrower than 20.
        double width = Math.Max(note.Width, 20);
        if (note.Side == TextSide.Right)
        {
            // An empty comment, measured only for its line height.
            var probe = new CommentLayout(
                new Item { Kind = ItemKind.Text, Font = Font, Width = width,
                    String = "" }, k);
            start = new Pt(note.Corner.X - Style.TextGap(k), note.Corner.Y + probe.LineHeight / 2);
        }
        Item item = new()
        {
            Id = Guid.NewGuid(),
            Kind = ItemKind.Text,
            Color = Color,
            Size = Size,
            Anchor = start,
            Side = note.Side,
            Width = Math.Round(width),
            Font = Font,
        };
        // Taken before Add, so undoing drops the whole new note.
        before = Markup;
        Add(item);
        Editing = item.Id;
        EditText = "";
        EditCaret = 0;
        Selected.Clear();
    }

    /// <summary>Whose work this window's user is, and in what role, when the canvas is shared. Null
    /// means nothing is shared with this window.</summary>
    public Func<(string Group, SharedMerge.Role Role, string Me)?>? SharedGate { get; set; }

    /// <summary>Which of this canvas's marks are painted out on screen. Null means nothing paints out.</summary>
    public Func<Item, bool>? HiddenMark { get; set; }

    /// <summary>Raised when a gesture on a shared mark was put back instead of landing.</summary>
    public event Action? MarksHeld;

    /// <summary>What is actually drawn and looked at: this canvas minus what sharing paints out. With
    /// nothing to paint out this is the markup itself, so the list isn't rebuilt every time.</summary>
    public Markup Shown
    {
        get
        {
            var hide = HiddenMark;
            // The same Markup instance comes back when nothing is hidden, so callers can compare
            // by reference.
            return hide is null || !Markup.Items.Any(hide) ? Markup
                : Markup with { Items = [.. Markup.Items.Where(i => !hide(i))] };
        }
    }

    /// <summary>Whether a mark may be dragged, erased, recoloured or changed at all by this window's
    /// user: never while it is painted out, and on a shared canvas only as sharing allows.</summary>
    bool Touchable(Item item) =>
        HiddenMark?.Invoke(item) != true
        && (SharedGate?.Invoke() is not { } gate || SharedMerge.CanTouch(item, gate.Group, gate.Role, gate.Me));

    /// <summary>Puts this gesture's effect on a shared mark back after it changed, and says so, so
    /// someone isn't let to mistake a held gesture for one that landed. Nothing else on the canvas
    /// is undone, and nothing that could land is either.</summary>
    void GuardShared(Markup was)
    {
        // Nothing to do when the canvas isn't shared or the gesture changed no item.
        if (SharedGate?.Invoke() is not { } gate || was.Items.SequenceEqual(Markup.Items)) return;
        var (items, held) = SharedMerge.GuardMarks(was.Items, Markup.Items, gate.Group, gate.Role, gate.Me);
        // Markup is only reassigned when the guard actually put something back.
        if (!items.SequenceEqual(Markup.Items)) Markup = Markup with { Items = items };
        if (held) MarksHeld?.Invoke();
    }

    /// <summary>What is being held still rather than replayed over: the mark being edited, the ones
    /// selected during a drag, and the one being dragged.</summary>
    public HashSet<Guid> HeldMarks
    {
        get
        {
            var held = new HashSet<Guid>();
            if (Editing is { } ed) held.Add(ed);
            // The selection only counts while a drag is under way.
            if (drag != DragKind.None) held.UnionWith(Selected);
            if (dragItem is { } d && drag != DragKind.None) held.Add(d);
            return held;
        }
    }

    /// <summary>
    /// Replaces or adds one other user's mark as it arrives, without disturbing what this user has
    /// chosen or what they are in the middle of doing to it, and without pushing undo; that depth is
    /// this user's own. <paramref name="gone"/> replaces the mark with nothing, since a deletion
    /// arrives as the mark's absence rather than as a mark to write.
    /// </summary>
    public bool ApplyLive(Item? item, Guid? gone)
    {
        var held = HeldMarks;
        if (item is not null)
        {
            if (held.Contains(item.Id)) return false;
            // A known mark keeps its place in the list; a new one is appended at the end.
            int at = Markup.Items.ToList().FindIndex(x => x.Id == item.Id);
            // An arrival equal to what is there is ignored, so no redundant Changed.
            if (at >= 0 && Markup.Items[at].Equals(item)) return false;
            var kept = Markup with { Items = at >= 0
                ? [.. Markup.Items.Select(x => x.Id == item.Id ? item : x)]
                : [.. Markup.Items, item] };
            Markup = kept;
        }
        else if (gone is { } id && !held.Contains(id) && Find(id) is not null)
        {
            Remove([id]);
            Selected.Remove(id);
        }
        else return false;

        // A drag already open measures its undo from where it began, and ended from what is there
        // now, so taking the mark as this user's own point would lose the distance this user moved it.
        if (drag == DragKind.None) before = Markup;
        Changed?.Invoke();
        return true;
    }

    /// <summary>The shot picked by its frame, apart from the items' selection. Null means none.</summary>
    public Guid? SelectedShot { get; private set; }

    /// <summary>Adds a shot beside the others, clear of what is drawn around them, as one undo step.
    /// Returns the new shot's id.</summary>
    public Guid AddShot(ShotImage image, Rct crop, Sz area)
    {
        FinishText();
        var old = Markup;

        // Size in points: for example, 2880 pixels at pixel scale 2 is 1440.
        var size = new Sz(image.Image.Width / image.PixelScale, image.Image.Height / image.PixelScale);
        var annotations = AnnotationBounds().Where(r => !r.IsNull).ToList();
        Markup = Markup.AddShotBeside(size, crop, Math.Round(JoinGap * Markup.Unit),
            area, out var added, annotations);

        Images[added.Id] = image;
        // A sampler is registered for every shot added.
        samplers[added.Id] = SamplerFor(image.Image)!;

        Selected.Clear();
        SelectedShot = null;
        JustDrawn = null;
        // The layout and the new shot are undone together.
        Commit(old);
        return added.Id;
    }
    public bool BringToFront(Guid id)
    {
        var newer = Markup.BringToFront(id);
        // Null means nothing changed, and then no Changed is raised.
        if (newer is null) return false;
        Markup = newer;
        Changed?.Invoke();
        return true;
    }
    /// <summary>Any shot's outer frame, when there are at least two shots: a band from slack inside
    /// to slack outside the edges. Where bands overlap the topmost shot wins.</summary>
    public Guid? ShotBorderAt(Pt p, double slack)
    {
        // With a single shot there is no frame band; its handles crop it instead.
        if (Markup.Shots.Count < 2) return null;
        // Topmost first, so the first band hit wins.
        foreach (var s in Markup.DrawOrder.Reverse())
            if (s.Rect.Inset(-slack, -slack).Contains(p) && !s.Rect.Inset(slack, slack).Contains(p)) return s.Id;
        return null;
    }
    /// <summary>The nearest of the eight crop grips around any shot, with smaller grips on small shots.</summary>
    (Guid Shot, int Edges)? CropGripAt(Pt p, double slack)
    {
        // Radii are in units of slack/6. With slack 12 a corner grip reaches 44 and an edge grip
        // 32. A shot whose smaller side is under 180 gets 22 for all grips.
        double grip = slack / 6;
        (Guid Shot, int Edges)? best = null;
        double bestD = double.MaxValue;
        foreach (var s in Markup.DrawOrder.Reverse())
        {
            var r = s.Rect;
            bool small = Math.Min(r.Width, r.Height) / grip < 90;
            foreach (var (pt, bits, radius) in new[]
            {
                (new Pt(r.MinX, r.MinY), 1|2,  small?11.0:22),
                (new Pt(r.MaxX, r.MinY), 4|2,  small?11.0:22),
                (new Pt(r.MaxX, r.MaxY), 4|8, small?11.0:22),
                (new Pt(r.MinX, r.MaxY), 1|8, small?11.0:22),
                (new Pt(r.MidX, r.MinY), 2,    small?11.0:16),
                (new Pt(r.MaxX, r.MidY), 4,    small?11.0:16),
                (new Pt(r.MidX, r.MaxY), 8,    small?11.0:16),
                (new Pt(r.MinX, r.MidY), 1,    small?11.0:16),
            })
            {
                double d = pt.Distance(p);
                // The nearest grip across all shots wins. A tie keeps the one found first, the
                // topmost.
                if (d <= radius * grip && d < bestD) { bestD = d; best = (s.Id, bits); }
            }
        }
        return best;
    }
    /// <summary>
    /// Presses on a shot's crop grip or frame, so a shot can be cropped or moved without switching
    /// tools. The frame counts from slack inside to slack outside its edge.
    /// </summary>
    bool ShotPointerDown(Pt p, Mods mods, double slack)
    {
        // Kept before any early return so MoveShotTo snaps with the slack of this press.
        pressSlack = slack;
        AlignLines = [];
        // Only off the tools, without Ctrl or Alt, and with more than one shot.
        if (Tool is not null || (mods & (Mods.Ctrl | Mods.Alt)) != 0 || Markup.Shots.Count < 2)
        {
            // Any press that doesn't land on a shot drops the shot selection.
            SelectedShot = null;
            return false;
        }
        // A crop grip wins over the frame unless an item lies under the pointer.
        if (CropGripAt(p, slack) is (var gripId, var edges) && Hit(p, slack) is null)
        {
            SelectedShot = null;
            drag = DragKind.Crop;
            cropShot = gripId; cropEdges = edges;
            CropPressed(gripId, p);
            BringToFront(gripId);
            return true;
        }
        if (ShotBorderAt(p, slack) is not { } id) { SelectedShot = null; return false; }
        BorderPressed(p);
        Selected.Clear();
        SelectedShot = id;
        movingShot = id;
        movingFrom = Markup.FindShot(id)!.Rect;
        drag = DragKind.MoveShot;
        BringToFront(id);
        Changed?.Invoke();
        return true;
    }
    void MoveShotTo(Pt p, Mods mods)
    {
        if (movingShot is not { } id || Markup.FindShot(id) is not { } s) return;
        // The travel, snapped against the other shots, so a shot dropped within a few points of
        // another one's edge lands flush. Held off with Ctrl.
        var raw = p - pressAt;
        var others = Markup.Shots.Where(x => x.Id != id).Select(x => x.Rect).ToList();
        if ((mods & Mods.Ctrl) == 0 && others.Count > 0)
            raw += ShotAlign.Snap(movingFrom.Offset(raw.X, raw.Y), others, pressSlack).Offset;

        // Whole points, less what the shot has already moved since the drag began.
        var landing = s.Rect;
        // Markup moves in steps, so only the difference is applied. For example, raw 10.4 with 7
        // already moved gives a step of 3.
        var step = new Pt(Math.Round(raw.X) - (landing.MinX - movingFrom.MinX),
            Math.Round(raw.Y) - (landing.MinY - movingFrom.MinY));
        // Picked on the first move of a drag and kept, so the carried marks don't change as the
        // shot travels.
        movingMarks ??= carryLinked ? Markup.CarriedBy(id) : Markup.Marks(id);
        // A zero step leaves Markup untouched.
        if (step != Pt.Zero) Markup = Markup.MoveGroup(id, step, movingMarks);

        // The edges now flush with another shot, to draw as guides.
        AlignLines = ShotAlign.Snap(Markup.FindShot(id)!.Rect, others, 0.01).Lines;
    }
    void ShotPointerUp()
    {
        // Cleared so the next drag picks its carried marks afresh.
        movingShot = null;
        movingMarks = null;
        AlignLines = [];
    }
}

namespace TormeTec.App.Canvas;

using System;
using System.Collections.Generic;
using System.Linq;
using TormeTec.Core;

// The canvas interaction controller: hit testing, hover over crop handles and
// control wraps, and the rect a shot's group covers.
internal sealed partial class CanvasController
{
    // While set, a control wrap still shows but its bin and grip do not answer;
    // moving the pointer clears it.
    public bool ControlsQuiet { get; set; }

    public void SetFont(string name)
    {
        // A blank name is ignored and the preferences stay as they are.
        if (string.IsNullOrWhiteSpace(name)) return;
        Font = name;
        Prefs.Font = name;

        if (Editing is { } ed && Find(ed) is { } comment)
        {
            Replace(comment with { Font = name });
        }
        var texts = Selected.Where(id => Find(id) is { Kind: ItemKind.Text }).ToList();
        if (texts.Count > 0)
        {
            var before = Markup;
            Markup = Markup with { Items = Markup.Items.Select(item => item with
            {
                Font = texts.Contains(item.Id) ? name : item.Font,
            }).ToList() };
            // All selected comments change in one commit against the markup from before.
            Commit(before);
        }
        Changed?.Invoke();
    }

    // The shot or comment whose control wrap is out. Null hides the wrap.
    public Guid? ControlsFor { get; private set; }

    // Where the pointer is over a shot's control wrap: the bin, the grip, or
    // nowhere, when the wrap is out but the click falls to whatever is beneath.
    public ControlPart? ControlHot { get; private set; }

    public Guid? HoveredGroup { get; private set; }

    public bool OnGroupTab { get; private set; }

    public Guid? HandlesShot { get; private set; }

    public (Guid Shot, int Index)? HotHandle { get; private set; }

    public Guid? HoveredText { get; private set; }

    public static Pt[] HandlePoints(Rct r) => new[]
    {
        new Pt(r.MinX, r.MinY), new Pt(r.MidX, r.MinY), new Pt(r.MaxX, r.MinY),
        new Pt(r.MaxX, r.MidY), new Pt(r.MaxX, r.MaxY), new Pt(r.MidX, r.MaxY),
        new Pt(r.MinX, r.MaxY), new Pt(r.MinX, r.MidY),
    };

    public static int[] HandleIndices(double width, double height)
    {
        // Sizes are in chrome units. Under 28 on either side there are no handles. For example,
        // 100 by 130 keeps the four corners plus 3 and 7, the side midpoints, because only the
        // height reaches 120.
        if (width < 28 || height < 28) return Array.Empty<int>();
        var keep = new List<int> { 0, 2, 4, 6 };
        if (width >= 120) keep.AddRange(new[] { 1, 5 });
        if (height >= 120) keep.AddRange(new[] { 3, 7 });
        return keep.ToArray();
    }

    public IEnumerable<CropHandle> CropHandles()
    {
        var unit = ChromeUnit;
        foreach (var shot in Markup.DrawOrder.Reverse())
        {
            var r = shot.Rect;
            // On a shot whose shorter side is under 90 units, every handle's reach shrinks to 11
            // units so neighbouring handles overlap less.
            var small = Math.Min(r.Width, r.Height) / unit < 90;
            var points = HandlePoints(r);
            foreach (var i in HandleIndices(r.Width / unit, r.Height / unit))
            {
                var corner = i % 2 == 0;
                yield return new CropHandle(shot.Id, i, points[i], (corner ? 7.5 : 6.5) * unit, (small ? 11 : corner ? 22 : 16) * unit);
            }
        }
    }

    // The nearest crop handle within reach. Outside a handle's own radius, an
    // item under the pointer takes the click instead.
    public CropHandle? CropHandleAt(Pt p, double slack)
    {
        CropHandle? found = null;
        var bestDistance = double.MaxValue;
        foreach (var handle in CropHandles())
        {
            var distance = handle.At.Distance(p);
            // Shots come topmost first and the comparison is strict, so on equal distance the
            // handle of the upper shot wins.
            if (distance <= handle.Reach && distance < bestDistance)
            {
                found = handle;
                bestDistance = distance;
            }
        }
        // A handle reached only through its wider reach, beyond its radius plus 4 units, gives way
        // to an item under the pointer.
        if (found is { } chosen && bestDistance > chosen.Radius + 4 * ChromeUnit && Hit(p, slack) is not null)
        {
            return null;
        }
        return found;
    }

    // The box a control wrap forms around: a shot's rect, or a comment's text block.
    public Rct? ControlsBox(Guid id)
    {
        if (Markup.FindShot(id) is { } shot) return shot.Rect;
        if (Find(id) is not { Kind: ItemKind.Text } item) return null;
        var s = Scale(item);
        // While editing, the layout uses the live edit text and the whole box. Otherwise only the
        // words are used.
        var layout = CommentLayouts.Of(Editing == id ? item with { String = EditText } : item, s);
        return (Editing == id ? layout.Box : layout.Words).Inset(-9 * s, -6 * s);
    }

    public (Rct Trash, Rct Grip)? ControlsLayout(Guid id)
    {
        if (ControlsBox(id) is not { } box) return null;
        var unit = ChromeUnit;
        // a shot's wrap sits offset from its rect; a comment's stays on its own box
        if (Markup.FindShot(id) is not null) box = box.Offset(-30 * unit, 4 * unit);
        var grip = new Rct(box.MaxX + 1 * unit - ControlSide * unit, box.MaxY + 2 * unit, ControlSide * unit, ControlSide * unit);
        return (grip.Offset(-ControlSide * unit, 0), grip);
    }

    private ControlPart? PartAt((Rct Trash, Rct Grip) l, Pt p)
    {
        var unit = ChromeUnit;
        // The grip's hit area reaches 12 units right, 6 above and 10 below. The bin's grows only
        // left, up and down, so it never covers the grip, which is tested first.
        var grip = new Rct(l.Grip.MinX, l.Grip.MinY - 6 * unit, l.Grip.Width + 12 * unit, l.Grip.Height + 16 * unit);
        if (grip.Contains(p)) return ControlPart.Grip;
        var trash = new Rct(l.Trash.MinX - 6 * unit, l.Trash.MinY - 6 * unit, l.Trash.Width + 6 * unit, l.Trash.Height + 12 * unit);
        return trash.Contains(p) ? ControlPart.Trash : null;
    }

    // The wrap under p, and which of its parts: the open wrap's bin or grip
    // first, then any comment, then any shot, with a margin kept around the open wrap.
    private (Guid Id, ControlPart? Part)? ControlsAt(Pt p)
    {
        var unit = ChromeUnit;

        // The open wrap: its bin and its grip.
        var pinned = ControlsFor is { } pinId && ControlsLayout(pinId) is { } layout && ControlsBox(pinId) is { } box
            ? (pinId, layout, box) : ((Guid, (Rct Trash, Rct Grip), Rct)?)null;
        if (pinned is { } own && PartAt(own.Item2, p) is { } hitPart) return (own.Item1, hitPart);
        foreach (var item in Markup.Items.Reverse())
        {
            if (item.Kind != ItemKind.Text || !Touchable(item) || ControlsBox(item.Id) is not { } commentBox) continue;
            var hot = commentBox.Inset(-4 * unit, -4 * unit);
            if (hot.Contains(p)) return (item.Id, null);
        }
        // An open comment wrap keeps a 40-unit margin ahead of any shot. A shot's own wrap keeps
        // only 8 units, and only after every shot rect is tried.
        if (pinned is { } anchor && Markup.FindShot(anchor.Item1) is null)
        {
            var ring = anchor.Item3.Union(anchor.Item2.Trash).Union(anchor.Item2.Grip).Inset(-40 * unit, -40 * unit);
            if (ring.Contains(p)) return (anchor.Item1, null);
        }
        foreach (var shot in Markup.DrawOrder.Reverse())
        {
            var rim = shot.Rect.Inset(-4 * unit, -4 * unit);
            if (rim.Contains(p)) return (shot.Id, null);
        }
        if (pinned is { } own2 && Markup.FindShot(own2.Item1) is not null)
        {
            var ring = own2.Item3.Union(own2.Item2.Trash).Union(own2.Item2.Grip).Inset(-8 * unit, -8 * unit);
            if (ring.Contains(p)) return (own2.Item1, null);
        }
        return null;
    }

    public Rct? GroupRect(Guid id)
    {
        if (Markup.FindShot(id) is not { } shot) return null;
        var going = Markup.CarriedBy(id);
        var layouts = Layouts();
        var rect = shot.Rect;
        foreach (var item in Markup.Items.Where(i => going.Contains(i.Id)))
        {
            var bounds = Renderer.DrawnBounds(item, Scale(item), false, layouts.GetValueOrDefault(item.Id));
            // Items that draw nothing leave the rect as it is.
            if (!bounds.IsNull) rect = rect.Union(bounds);
        }
        return rect;
    }

    // The group: its shot and whatever rides with it, one padded rect.
    public Rct? GroupBox(Guid id) => GroupRect(id) is { } rect ? rect.Inset(-10 * ChromeUnit, -10 * ChromeUnit) : null;

    private (Guid Id, bool OnTab)? GroupAt(Pt p)
    {
        // Groups are hit only with two or more shots and never while a comment is being edited.
        if (Markup.Shots.Count < 2 || Editing is not null) return null;
        var unit = ChromeUnit;
        // The hovered group's tab is tried first, so it stays reachable where it overlaps another
        // shot.
        if (HoveredGroup is { } hovered && GroupTab(hovered) is { } tab && tab.Inset(-4 * unit, -4 * unit).Contains(p))
        {
            return (hovered, true);
        }
        var area = Markup.DrawOrder.Reverse().FirstOrDefault(s => s.Rect.Contains(p));
        if (area is not null) return (area.Id, false);
        foreach (var shot in Markup.DrawOrder.Reverse())
        {
            if (GroupBox(shot.Id) is { } box && box.Contains(p))
            {
                var onTab = GroupTab(shot.Id) is { } t && t.Inset(-4 * unit, -4 * unit).Contains(p);
                return (shot.Id, onTab);
            }
        }
        return null;
    }

    // Updates what the pointer is over: the group and its tab, a control wrap and
    // its part, a crop handle, a hovered comment, and the shot whose handles show.
    // True when any of it changed.
    public bool Hover(Pt? p, double slack, bool spaceHeld = false, bool moved = true)
    {
        if (moved && p is not null) ControlsQuiet = false;
        // While a drag runs, hover state stays frozen and nothing is reported as changed.
        if (drag != DragKind.None) return false;
        (Guid Id, ControlPart? Part)? wrap = null;
        Guid? hovered = null;
        (Guid Shot, int Index)? hot = null;
        (Guid Id, bool OnTab)? group = spaceHeld || p is not { } spaceAt ? null : GroupAt(spaceAt);
        bool onGroupTab = group?.OnTab ?? false;
        if (p is { } at && !spaceHeld)
        {
            if (Tool is null) wrap = ControlsAt(at);
            // A quiet wrap stays out but loses its hot part, so its bin and grip cannot be hit
            // until the pointer moves.
            if (ControlsQuiet && wrap is { } hidden) wrap = (hidden.Id, null);
            // Crop handles and comment hover are looked up only when no wrap part is hot, the
            // pointer is not on a group tab and no tool is active.
            if (wrap is not { Part: not null } && group is not { OnTab: true } && Tool is null)
            {
                if (CropHandleAt(at, slack) is { } handle)
                {
                    hot = (handle.Shot, handle.Index);
                }
                else if (Tool is null && Hit(at, slack) is { Kind: ItemKind.Text } step && step.Id != Editing)
                {
                    hovered = step.Id;
                }
            }
        }
        // Pointing at a comment's bin or grip also counts as hovering that comment, unless it is
        // being edited.
        if (wrap is ({ } comment, not null) && comment != Editing && Find(comment) is { Kind: ItemKind.Text })
            hovered = comment;

        var unit = ChromeUnit;
        // The handle shot is found even while space is held: the topmost shot within 24 units.
        var handlesShot = p is { } q ? Markup.DrawOrder.Reverse().FirstOrDefault(s => s.Rect.Inset(-24 * unit, -24 * unit).Contains(q))?.Id : null;
        // Returns false when all seven hover fields match what is stored, so a caller can skip
        // redrawing; any new field must be compared here and stored below, or changes to it go
        // unreported.
        if (handlesShot == HandlesShot && hot == HotHandle && hovered == HoveredText && wrap?.Id == ControlsFor && wrap?.Part == ControlHot && group?.Id == HoveredGroup && onGroupTab == OnGroupTab) return false;

        HandlesShot = handlesShot;
        HotHandle = hot;
        HoveredText = hovered;
        ControlsFor = wrap?.Id;
        ControlHot = wrap?.Part;
        HoveredGroup = group?.Id;
        OnGroupTab = onGroupTab;
        return true;
    }

    // The item or shot a move drag carries.
    public Guid? Carried => drag switch
    {
        DragKind.Move => dragItem,
        DragKind.MoveShot => movingShot,
        _ => null,
    };

    public bool Dragging => drag != DragKind.None;

    // The shot whose rect is being cropped.
    public Guid? Cropping => drag == DragKind.Crop ? cropShot : null;

    public event Action? OnlyShotBinned;
}

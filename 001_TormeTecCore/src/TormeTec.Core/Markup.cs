using System.Text.Json.Nodes;

namespace TormeTec.Core;

/// <summary>
/// A markup holds any number of <b>shots</b> and the items drawn over them. The items live
/// in the host artboard's coordinate space.
/// </summary>
public sealed record Markup(IReadOnlyList<Shot> Shots, double Unit, IReadOnlyList<Item> Items)
{
    /// <summary>One-rect markup (the pre-artboard shape).</summary>
    public Markup(Rct shot, Sz imageSize, double unit, IReadOnlyList<Item>? items = null)
        : this(new[] { new Shot(Pt.Zero, imageSize, shot) }, unit, items ?? Array.Empty<Item>()) { }

    public const int ColorCount = 6;
    /// <summary>Highlights are translucent, so they get fewer colors than the other marks.</summary>
    public const int HighlightColorCount = 3;

    public static readonly double[] SizeFactors = { 0.6, 0.8, 1.0, 1.4 };
    public static readonly string[] SizeNames = { "S", "M", "L", "XL" };
    public const int DefaultSize = 2;

    public static Markup FromJson(JsonObject o, Func<Guid>? newId = null)
    {
        // Numbers are read with GetValue<double>, so this expects parsed JSON. A node tree built
        // in code with int values throws InvalidOperationException here, and FromJson lets that
        // escape.
        double unit = Num(o["unit"]!);

        var all = ((JsonArray?)o["items"])!.Select(n => (JsonObject)n!).ToList();

        // Unknown kinds are carried verbatim. Markups written by a *newer* viewer keep
        // every mark they drew.
        var items = all.Where(n => KnownKind(n))
                       .Select(ReadItem)
                       .DistinctBy(i => i.Id)
                       .ToList();
        // Numeric kinds such as "2" are treated as unknown, because KnownKind rejects them even
        // though Enum.TryParse would accept them. Known items with a repeated id keep only the
        // first, and the later ones are dropped rather than carried.
        var unknown = all.Where(n => !KnownKind(n)).ToList();

        // Boxes that predate `shots` have one shot under the old `shot` key.
        var shots = o["shots"] is JsonArray arr
            ? arr.Select(n => (JsonObject)n!).Select(ReadShot).DistinctBy(s => s.Id).ToList()
            : new List<Shot> { new((newId ?? Guid.NewGuid)(), Pt.Zero, ReadSz(o["imageSize"]!), ReadRect(o["shot"]!))};

        // Unknown is not part of Equals or GetHashCode, so two markups that differ only in carried
        // items compare equal.
        return new Markup(shots, unit, items) { Unknown = unknown.Count == 0 ? null : new JsonArray(unknown.Select(n => n.DeepClone()).ToArray()).ToJsonString() };
    }

    /// <summary>One item serialized as the markup writes it.</summary>
    public static JsonObject ItemToJson(Item item) => ItemJson(item);

    /// <summary>Parses one item; <b>null</b> when it is not an object or cannot be read.</summary>
    public static Item? ItemFromJson(JsonNode? node)
    {
        if (node is not JsonObject o)
            return null;

        try
        {
            // Round-tripping through text matters. A JsonValue built in code from an int cannot be
            // read with GetValue<double>, so ItemFromJson(ItemToJson(item)) would otherwise throw
            // on "color" and "size". After parsing, every number reads as a double.
            return ReadItem(JsonNode.Parse(o.ToJsonString())!.AsObject());
        }
        catch (Exception e) when (e is InvalidOperationException or FormatException or NullReferenceException or InvalidCastException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Unrecognized items, carried verbatim so a *newer* viewer's marks
    /// survive a save by this one.</summary>
    public string? Unknown { get; init; }

    /// <summary>Whether this reader recognizes the item's kind, so an item type it
    /// does not know is carried through rather than discarded.</summary>
    static bool KnownKind(JsonObject o) =>
        Enum.TryParse<ItemKind>((string?)o["kind"], ignoreCase: true, out var kind) &&
        Enum.IsDefined(kind) && !int.TryParse((string?)o["kind"], out _);

    static Shot ReadShot(JsonObject s) =>
        new Shot(Guid.Parse((string)s["id"]!), ReadPt(s["origin"]!), ReadSz(s["imageSize"]!), ReadRect(s["rect"]!))
        {
            Z = s["z"] is { } z ? (int)Num(z) : null,
        };

    static Item ReadItem(JsonObject o) =>
        ReadItem(o, Enum.Parse<ItemKind>((string)o["kind"]!, ignoreCase: true));

    /// <summary>
    /// Every key read with ! is required. A missing one throws instead of taking a default.
    /// </summary>
    static Item ReadItem(JsonObject o, ItemKind kind) => new()
    {
        Id = Guid.Parse((string)o["id"]!),
        Kind = kind,
        Color = Math.Clamp((int)Num(o["color"]!), 0, (kind == ItemKind.Highlight ? HighlightColorCount : ColorCount) - 1),
        Size = Math.Clamp((int)Num(o["size"]!), 0, SizeFactors.Length - 1),
        Tail = ReadPt(o["tail"]!),
        Head = ReadPt(o["head"]!),
        Flipped = (bool)o["flipped"]!,
        Bend = o["bend"] is { } bend ? ReadPt(bend) : null,
        BendByHand = (bool?)o["bendByHand"],
        String = (string?)o["string"],
        Anchor = ReadPt(o["anchor"]!),
        Side = SideFromJson((string)o["side"]!),
        Width = Num(o["width"]!),
        Font = (string?)o["font"],
        ArrowId = o["arrowID"] is { } aid ? Guid.Parse((string)aid!) : null,
        ShotId = o["shotID"] is { } sid ? Guid.Parse((string)sid!) : null,
        PlacedByHand = (bool?)o["placedByHand"],
        Rect = ReadRect(o["rect"]!),
        Filled = (bool?)o["filled"],
        Points = o["points"] is JsonArray points ? new Pts(points.Select(n => ReadPt(n!))) : null,
        Dim = o["dim"] is { } dim ? Num(dim) : null,
        Blur = o["blur"] is { } blur ? Num(blur) : null,
        Zoom = o["zoom"] is { } zoom ? Num(zoom) : null,
        By = (string?)o["by"],
    };

    /// <summary>
    /// Unknown items are always written after all known items. A file that mixed them comes back
    /// with its order changed. The old "shot"/"imageSize" keys are never written, so a one-shot
    /// file is rewritten in the "shots" shape.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["shots"] = new JsonArray(Shots.Select(s => (JsonNode)ShotJson(s)).ToArray()),
        ["unit"] = V(Unit),
        ["items"] = new JsonArray(Items.Select(i => (JsonNode)ItemJson(i))
                                       .Concat(Unknown is null ? Array.Empty<JsonNode>() : JsonNode.Parse(Unknown)!.AsArray().Select(n => n!.DeepClone())).ToArray()),
    };

    static JsonObject ShotJson(Shot s)
    {
        var o = new JsonObject
        {
            ["id"] = Uuid(s.Id),
            ["origin"] = PtJson(s.Origin),
            ["imageSize"] = SzJson(s.ImageSize),
            ["rect"] = RectJson(s.Rect),
        };
        // Omitted while it is at rest, so a sheet that has never been reordered is the
        // box it always was.
        if (s.Z is { } z)
            o["z"] = z;
        return o;
    }

    static JsonObject ItemJson(Item i)
    {
        var o = new JsonObject
        {
            ["id"] = Uuid(i.Id),
            ["kind"] = i.Kind.ToString().ToLowerInvariant(),
            ["color"] = i.Color,
            ["size"] = i.Size, ["tail"] = PtJson(i.Tail), ["head"] = PtJson(i.Head),
            ["flipped"] = i.Flipped,
            ["string"] = i.String,
            ["anchor"] = PtJson(i.Anchor), ["side"] = SideToJson(i.Side),
            ["width"] = V(i.Width),
            ["font"] = i.Font,
            ["rect"] = RectJson(i.Rect),
        };
        if (i.Bend is { } b) o["bend"] = PtJson(b);
        if (i.BendByHand is { } byHand) o["bendByHand"] = byHand;
        if (i.ArrowId is { } arrowId) o["arrowID"] = Uuid(arrowId);
        if (i.ShotId is { } shotId) o["shotID"] = Uuid(shotId);
        if (i.PlacedByHand is { } placed) o["placedByHand"] = placed;
        if (i.Filled is { } filled) o["filled"] = filled;
        if (i.Points is { } p) o["points"] = new JsonArray(p.Select(pt => (JsonNode)PtJson(pt)).ToArray());
        if (i.Dim is { } dim) o["dim"] = V(dim);
        if (i.Blur is { } blur) o["blur"] = V(blur);
        if (i.Zoom is { } zoom) o["zoom"] = V(zoom);
        if (i.By is { } by) o["by"] = by;
        return o;
    }

    /// <summary>The markup's textual IDs, upper-cased to match the rest of the
    /// package format (which writes hyphenated GUIDs in uppercase).</summary>
    public static string Uuid(Guid g) => g.ToString("D").ToUpperInvariant();

    /// <summary>
    /// AboveLeading is written in camel case, and every other side in lower case. Reading ignores
    /// case.
    /// </summary>
    static string SideToJson(TextSide side) => side is TextSide.AboveLeading ? "aboveLeading" : side.ToString().ToLowerInvariant();
    static TextSide SideFromJson(string s) => s is "aboveLeading" ? TextSide.AboveLeading : Enum.Parse<TextSide>(s, ignoreCase: true);

    static JsonValue V(double d) => JsonValue.Create(d)!;
    static JsonArray PtJson(Pt p) => new() { V(p.X), V(p.Y) };
    static JsonArray SzJson(Sz z) => new() { V(z.Width), V(z.Height) };
    static JsonArray RectJson(Rct r) => new() { PtJson(new(r.X, r.Y)), SzJson(new(r.Width, r.Height)) };

    static double Num(JsonNode n) => n.GetValue<double>();
    static Pt ReadPt(JsonNode n) { var a = (JsonArray)n!; return new(Num(a[0]!), Num(a[1]!)); }
    static Sz ReadSz(JsonNode n) { var a = (JsonArray)n!; return new(Num(a[0]!), Num(a[1]!)); }
    /// <summary>
    /// A rect is stored as [[x, y], [w, h]].
    /// </summary>
    static Rct ReadRect(JsonNode n) { var a = (JsonArray)n!; var p = ReadPt(a[0]!); var z = ReadSz(a[1]!); return new(p.X, p.Y, z.Width, z.Height); }

    /// <summary>
    /// Lists are compared element by element, so order matters.
    /// </summary>
    public bool Equals(Markup? other) => other != null && Unit.Equals(other.Unit) &&
        Shots.SequenceEqual(other.Shots) && Items.SequenceEqual(other.Items);
    public override int GetHashCode()
    {
        var h = new System.HashCode();
        h.Add(Unit);
        foreach (var s in Shots) h.Add(s);
        foreach (var i in Items) h.Add(i);
        return h.ToHashCode();
    }

    /// <summary>The first shot's rect.</summary>
    public Rct ShotRect => Shots.Count > 0 ? Shots[0].Rect : Rct.Zero;

    /// <summary>Re-crops the first shot.</summary>
    public Markup WithShotRect(Rct rect) => Shots.Count == 0 ? this :
        this with { Shots = new[] { Shots[0] with { Rect = rect } }.Concat(Shots.Skip(1)).ToList() };

    /// <summary>The first shot's image dimensions.</summary>
    public Sz ImageSize => Shots.Count > 0 ? Shots[0].ImageSize : Sz.Zero;

    public Rct ShotBounds => Rct.UnionAll(Shots.Select(s => s.Rect));

    public IReadOnlyList<Rct> ShotRects => Shots.Select(s => s.Rect).ToList();

    public Shot? FindShot(Guid id) => Shots.FirstOrDefault(s => s.Id == id);
    /// <summary>
    /// This is the storage index, not the drawing position.
    /// </summary>
    public int? ShotIndex(Guid id) { var i = Shots.ToList().FindIndex(s => s.Id == id); return i >= 0 ? i : null; }

    /// <summary>The shot whose painting is at <paramref name="p"/>, topmost first.</summary>
    public Shot? ShotAt(Pt p) => DrawOrder.LastOrDefault(s => s.Rect.Contains(p));

    /// <summary>The shots in the order they are drawn: storage order, with a raised
    /// shot drawn at its stacking level.</summary>
    public IReadOnlyList<Shot> DrawOrder =>
        Shots.Select((s, i) => (s, i))
             .OrderBy(p => p.s.Z ?? p.i).ThenBy(p => p.i)
             .Select(p => p.s).ToList();

    /// <summary>
    /// Unraised shots count at their storage index. With no shots the result is -1, so the first
    /// raise gives Z 0. Z values only grow and are never compacted.
    /// </summary>
    static int TopZ(IEnumerable<Shot> shots) => shots.Select((s, i) => s.Z ?? i).DefaultIfEmpty(-1).Max();

    /// <summary>Raises the shot above every other; <b>null</b> when the shot is unknown
    /// or already on top.</summary>
    public Markup? BringToFront(Guid id)
    {
        // DrawOrder is not empty here, because the id was found.
        if (ShotIndex(id) is not { } i || DrawOrder[^1].Id == id) return null;
        return this with { Shots = ReplaceShot(i, Shots[i] with { Z = TopZ(Shots) + 1 }) };
    }

    /// <summary>
    /// A shot born on top of the others is <i>stacked</i>: it is drawn above every shot
    /// beneath it, not just the one it overlaps.
    /// </summary>
    static List<Shot> StackNewOnTop(List<Shot> shots)
    {
        if (shots.Count < 2)
            return shots;

        var below = shots.Take(shots.Count - 1).ToList();
        // Only the newest shot is checked. The list is modified in place and returned.
        if (!below.Any(s => shots[^1].Rect.Intersects(s.Rect)))
        {
            // It landed clear of them, so it leans on none of them.
            shots[^1] = shots[^1] with { Z = null };
            return shots;
        }

        shots[^1] = shots[^1] with { Z = TopZ(below) + 1 };
        return shots;
    }

    /// <summary>
    /// Where a shot of the given pixel size goes next: to the right of the last shot while
    /// the row stays within two columns of the first shot and nothing is in the way,
    /// otherwise at the first shot's left edge below everything.
    /// </summary>
    public Pt PlaceNext(Sz size, double gap)
    {
        if (Shots.Count == 0)
            return Pt.Zero;

        var first = Shots[0];
        var last = Shots[^1];
        // The row may span two first-shot widths plus a gap, or the new shot's width if that is
        // wider, so a single wide shot still fits. With a first width of 400 and a gap of 20, the
        // row is 820 wide.
        var columns = Math.Max(first.Rect.Width * 2 + gap, size.Width);

        var side = last.Rect.MaxX + gap;
        var target = new Pt(side, last.Rect.MinY);
        // The target grows by half a gap on each side, so a neighbour closer than that blocks the
        // row.
        var rightward = side + size.Width - first.Rect.MinX <= columns + 0.5 &&
            !Shots.Any(s => s.Rect.Intersects(new Rct(target, size).Inset(-gap / 2, -gap / 2)));

        // A width computed as a float can land a hair past the limit: close enough is the
        // same place.
        if (rightward)
            return target;

        // This goes below the lowest shot of all, not just below the last row.
        var bottom = Shots.Max(s => s.Rect.MaxY);
        return new Pt(first.Rect.MinX, bottom + gap);
    }

    /// <summary>A copy of the markup with one more shot placed by <see cref="PlaceNext"/>.</summary>
    public Markup AddShot(Sz imageSize, Rct crop, double gap, out Shot shot)
    {
        // The slot is sized by the crop, not by the full image.
        var shots = StackNewOnTop(Shots.Append(Placed(imageSize, crop, PlaceNext(crop.Size, gap))).ToList());
        shot = shots[^1];
        return this with { Shots = shots };
    }

    /// <summary>Where a shot of the given pixel size goes beside the existing shots: the free
    /// slot right of or below a shot, or right of or below the whole sheet, that lets the
    /// sheet fill <paramref name="area"/> best, and among those the one with the fewest pixels.
    /// <paramref name="avoiding"/> are rects no shot may be placed on.</summary>
    public Pt PlaceBeside(Sz size, double gap, Sz area,
                          IReadOnlyList<Rct>? avoiding = null)
    {
        if (Shots.Count == 0)
            return Pt.Zero;
        avoiding ??= Array.Empty<Rct>();

        var rects = ShotRects;
        var sheet = Rct.UnionAll(rects.Concat(avoiding));
        var clear = rects.ToList();
        var slots = new List<Pt>();
        foreach (var s in rects)
        {
            slots.Add(new Pt(s.MaxX + gap, s.MinY));
            slots.Add(new Pt(s.MinX, s.MaxY + gap));
        }
        var top = rects.Min(r => r.MinY);
        var left = rects.Min(r => r.MinX);
        slots.Add(new Pt(sheet.MaxX + gap, top));   // right of everything
        slots.Add(new Pt(left, sheet.MaxY + gap));  // below everything

        (Pt At, double Fit, double Pixels)? best = null;
        foreach (var at in slots)
        {
            var placed = new Rct(at, size);
            // The slot grows by one less than the gap. A slot laid exactly one gap from the shot
            // it came from then keeps a one-unit margin and is not taken as touching it. For
            // example, with gap 20 and a shot whose MaxX is 100, the slot at 120 grows to 101.
            var room = placed.Inset(-(gap - 1), -(gap - 1));
            if (clear.Any(c => c.Intersects(room)))
                continue;
            if (avoiding.Any(a => a.Intersects(placed.Inset(-gap / 4, -gap / 4))))
                continue;

            var merged = sheet.Union(placed);
            // This is the scale at which the whole sheet fits the area. For an area of 1000x800
            // and a merged size of 2000x1000, it is min(0.5, 0.8) = 0.5. The Max with 1 keeps a
            // zero width or height from dividing by zero.
            var fit = Math.Min(area.Width / Math.Max(merged.Width, 1),
                               area.Height / Math.Max(merged.Height, 1));
            var pixels = merged.Width * merged.Height;

            // Scales within two percent count as a tie, decided by the pixel count.
            if (best is { } b &&
                !(fit > b.Fit * 1.02 || (fit >= b.Fit * 0.98 && pixels < b.Pixels * 0.98)))
                continue;

            best = (at, fit, pixels);
        }

        // When every slot is blocked, the shot goes right of everything, with no collision check.
        return best is { } chosen ? chosen.At : new Pt(sheet.MaxX + gap, top);
    }

    /// <summary>Like <see cref="AddShot"/>, with the place chosen by <see cref="PlaceBeside"/>.</summary>
    public Markup AddShotBeside(Sz imageSize, Rct crop, double gap, Sz area, out Shot shot,
                                IReadOnlyList<Rct>? avoiding = null)
    {
        var shots = StackNewOnTop(Shots.Append(
            Placed(imageSize, crop, PlaceBeside(crop.Size, gap, area, avoiding))).ToList());
        shot = shots[^1];
        return this with { Shots = shots };
    }

    static Shot Placed(Sz imageSize, Rct crop, Pt at)
    {
        // The origin is rounded once, on its own, rather than every point being rounded.
        var origin = new Pt(TormeTec.Core.Num.Round(at.X - crop.MinX), TormeTec.Core.Num.Round(at.Y - crop.MinY));
        return new Shot(origin, imageSize, crop.Offset(origin.X, origin.Y));
    }

    /// <summary>Absorbs another markup's shots and items at offset <paramref name="d"/>,
    /// reassigning ids so nothing collides. Returns the mapping of the shot ids.</summary>
    public Markup Absorb(Markup other, Pt d, out Dictionary<Guid, Guid> shotIds)
    {
        shotIds = new Dictionary<Guid, Guid>();
        var shots = Shots.ToList();
        // The other markup's shots are walked in draw order and their Z is reset, so the storage
        // order carries their stacking. StackNewOnTop then raises each overlapping arrival above
        // everything before it.
        foreach (var s in other.DrawOrder)
        {
            var id = Guid.NewGuid();
            shotIds[s.Id] = id;
            shots.Add((s with { Id = id, Z = null }).Translate(d));
            shots = StackNewOnTop(shots);
        }

        // All new ids are made before any item is copied, so an arrow that comes later in the list
        // still resolves.
        var itemMap = new Dictionary<Guid, Guid>();
        foreach (var i in other.Items)
            itemMap[i.Id] = Guid.NewGuid();

        var items = Items.ToList();
        foreach (var i in other.Items)
        {
            // Each item takes the size whose scale here is nearest to the scale it had, and
            // its width is scaled by what remains of the difference.
            double was = other.ScaleOf(i);
            var item = i with
            {
                Id = itemMap.TryGetValue(i.Id, out var n) ? n : Guid.NewGuid(),
                ArrowId = i.ArrowId is { } a && itemMap.TryGetValue(a, out var na) ? na : null,
                ShotId = i.ShotId is { } s && shotIds.TryGetValue(s, out var ns) ? ns : null,
            };
            // The size nearest by log ratio is chosen, so scales are compared by proportion. For
            // example, with a was of 10 and a Unit here of 5, the candidates are 3, 4, 5 and 7,
            // and 7 (XL) is nearest. The width is then multiplied by 7/10.
            var size = TormeTec.Core.Num.FirstMin(Enumerable.Range(0, SizeFactors.Length),
                (x, y) => Math.Abs(Math.Log(Unit * SizeFactors[x] / was)) <
                    Math.Abs(Math.Log(Unit * SizeFactors[y] / was))) ?? item.Size;
            item = item with { Size = size };
            // The floor keeps a zero Unit in the other markup from dividing by zero.
            item = item with { Width = item.Width * (ScaleOf(item) / Math.Max(was, 1e-4)) };
            items.Add(item.Translate(d));
        }

        return this with { Shots = shots, Items = items };
    }

    public Markup MoveShot(Guid id, Pt d)
    {
        if (ShotIndex(id) is not { } i)
            return this;
        var r = Shots[i].Rect;
        // The shot's rect before the move decides what goes. An arrow with only its head inside is
        // stretched, and its tail stays. Texts on arrows are re-anchored by Normalize.
        var items = Items.Select(item => item.Kind switch
        {
            ItemKind.Arrow when r.Contains(item.Tail) && r.Contains(item.Head) => item.Translate(d),
            ItemKind.Arrow when r.Contains(item.Head) => item with { Head = item.Head + d },
            ItemKind.Text when item.ArrowId is null && r.Contains(item.Anchor) => item.Translate(d),
            ItemKind.Box or ItemKind.Redaction or ItemKind.Spotlight or ItemKind.Magnifier or ItemKind.Highlight or ItemKind.Pencil when r.Contains(item.Rect) => item.Translate(d),
            _ => item
        }).ToList();
        return (this with { Items = items, Shots = ReplaceShot(i, Shots[i].Translate(d)) }).Normalize();
    }

    List<Shot> ReplaceShot(int index, Shot shot)
    {
        var shots = Shots.ToList();
        shots[index] = shot;
        return shots;
    }

    /// <summary>
    /// The shot a click at <paramref name="p"/> grabs: the topmost one whose painting is
    /// there, else the nearest one.
    /// </summary>
    public Guid? Owner(Pt p)
    {
        if (ShotAt(p) is { } s)
            return s.Id;

        Shot? nearest = null;
        foreach (var shot in Shots)
        {
            // On equal distances the earlier shot wins. With no shots the result is null.
            if (nearest is null || shot.Rect.Distance(p) < nearest.Rect.Distance(p))
                nearest = shot;
        }
        return nearest?.Id;
    }

    public HashSet<Guid> Marks(Guid id)
    {
        if (FindShot(id) is null)
            return new HashSet<Guid>();

        // Ownership goes to the topmost shot at a point, so marks over an overlapped area belong
        // to the upper shot.
        bool OwnedBy(Pt p) => ShotAt(p)?.Id == id;

        // An arrow belongs to the shot its head is on; the texts fastened to it follow.
        var arrows = Items.Where(i => i.Kind == ItemKind.Arrow && OwnedBy(i.Head)).Select(i => i.Id).ToHashSet();
        var result = new HashSet<Guid>(arrows);
        foreach (var item in Items)
        {
            switch (item.Kind)
            {
                case ItemKind.Arrow:
                    break;
                case ItemKind.Text when item.ArrowId is { } a:
                    // A text whose arrow id points at no arrow falls back to its own anchor.
                    if (HasArrow(a) ? arrows.Contains(a) : OwnedBy(item.Anchor))
                        result.Add(item.Id);
                    break;
                case ItemKind.Text:
                    if (OwnedBy(item.Anchor))
                        result.Add(item.Id);
                    break;
                default:
                    // Rect items are judged by their centre.
                    if (OwnedBy(new Pt(item.Rect.MidX, item.Rect.MidY)))
                        result.Add(item.Id);
                    break;
            }
        }
        return result;
    }

    bool HasArrow(Guid id) => Items.Any(i => i.Id == id && i.Kind == ItemKind.Arrow);

    /// <summary>
    /// What a shot carries: its own marks, plus the free texts fastened to the shot.
    /// </summary>
    public HashSet<Guid> CarriedBy(Guid id)
    {
        if (FindShot(id) is null)
            return new HashSet<Guid>();

        var set = Marks(id);
        foreach (var item in Items)
        {
            // Texts pinned by ShotId are carried even when they lie outside the shot.
            if (item.Kind == ItemKind.Text && item.ArrowId is null && item.ShotId == id)
                set.Add(item.Id);
        }
        return set;
    }

    public Markup MoveGroup(Guid id, Pt d, bool linked = false) =>
        MoveGroup(id, d, linked ? CarriedBy(id) : Marks(id));

    /// <summary>
    /// Moves the shot's rect and the listed items — nothing else, so a carried mark stays put
    /// when the shot is moved away without it. The host decides what the shot carries.
    /// </summary>
    public Markup MoveGroup(Guid id, Pt d, IReadOnlySet<Guid> going)
    {
        if (ShotIndex(id) is not { } i)
            return this;
        // The set is used as given. Partners are not added.
        var items = Items.Select(item => going.Contains(item.Id) ? item.Translate(d) : item).ToList();
        return (this with { Items = items, Shots = ReplaceShot(i, Shots[i].Translate(d)) }).Normalize();
    }

    /// <summary>
    /// The last shot is never removed. An unknown id returns an equal copy. Items over the shot are
    /// kept.
    /// </summary>
    public Markup RemoveShot(Guid id) => Shots.Count <= 1
        ? this
        : this with { Shots = Shots.Where(s => s.Id != id).ToList() };

    /// <summary>
    /// The clamp keeps a stray Size from indexing out of range. With Unit 12 and size M, the scale
    /// is 9.6.
    /// </summary>
    public double ScaleOf(Item item) => Unit * SizeFactors[Math.Clamp(item.Size, 0, SizeFactors.Length - 1)];

    public Item? this[Guid id] => Items.FirstOrDefault(i => i.Id == id);

    public int? IndexOf(Guid id) { var i = Items.ToList().FindIndex(x => x.Id == id); return i >= 0 ? i : null; }

    /// <summary>The text attached to an arrow.</summary>
    public Item? TextOf(Guid arrowId) => Items.FirstOrDefault(i => (i.Kind == ItemKind.Text && i.ArrowId == arrowId));

    public HashSet<Guid> WithPartners(IEnumerable<Guid> ids)
    {
        var set = ids.ToHashSet();
        var all = new HashSet<Guid>(set);
        // Partners are added one level deep, in both directions.
        foreach (var i in Items.Where(i => set.Contains(i.Id)))
        {
            if (i.Kind == ItemKind.Arrow)
                if (TextOf(i.Id) is { } t)
                    all.Add(t.Id);
            if (i.Kind == ItemKind.Text)
                if (i.ArrowId is { } a && this[a] != null)
                    all.Add(a);
        }
        return all;
    }

    public Markup Normalize()
    {
        var items = Items.ToList();
        for (var i = 0; i < items.Count; i++)
        {
            if (items[i].Kind != ItemKind.Text || items[i].ArrowId is not { } arrowId)
                continue;

            if (items.FirstOrDefault(x => x.Id == arrowId) is not { } arrow)
            {
                // A text fastened to nothing is kept where it is, unfastened.
                items[i] = items[i] with { ArrowId = null };
                continue;
            }

            // The arrow may have moved: the anchor becomes the attach point.
            items[i] = items[i] with { Anchor = arrow.Tail };
            if (items[i].PlacedByHand != true)
                items[i] = items[i] with { Side = TextSides.ForArrow(arrow.Tail, arrow.Head) };
        }
        return this with { Items = items };
    }

    public Markup Move(IEnumerable<Guid> ids, Pt d)
    {
        var set = ids.ToHashSet();
        var items = Items.Select(i => set.Contains(i.Id) ? i.Translate(d) : i).ToList();

        // A text moved alone pulls its arrow's tail with it, so the text does not go orphaned.
        for (var i = 0; i < items.Count; i++)
        {
            var text = items[i];
            if (text.Kind != ItemKind.Text || !set.Contains(text.Id) ||
                text.ArrowId is not { } arrowId || set.Contains(arrowId))
                continue;

            if (items.FindIndex(x => x.Id == arrowId) is var a && a >= 0)
            {
                // Only the tail moves, so the arrow still points where it did.
                items[a] = items[a] with { Tail = items[a].Tail + d };
                // Marked as hand-placed, so Normalize keeps its side instead of recomputing it.
                items[i] = items[i] with { PlacedByHand = true };
            }
        }
        return (this with { Items = items }).Normalize();
    }

    /// <summary>
    /// Moves a hand-placed text and its arrow's tail out of the box, on the side the arrow
    /// comes from, unless the arrow's head is already inside the box.
    /// </summary>
    public Markup Fasten(Guid id, Rct box, double gap, double lineHeight)
    {
        // This acts only on a hand-placed text whose arrow exists.
        if (IndexOf(id) is not { } i ||
            Items[i].PlacedByHand != true ||
            Items[i].ArrowId is not { } aid ||
            IndexOf(aid) is not { } a)
            return this;

        var head = Items[a].Head;
        if (box.Inset(-gap, -gap).Contains(head))
            return this;

        var side = TextSides.ForArrow(new(box.MidX, box.MidY), head);
        var anchor = side switch
        {
            TextSide.Right => new Pt(box.MinX - gap, box.MinY + lineHeight / 2),
            TextSide.Left => new Pt(box.MaxX + gap, box.MinY + lineHeight / 2),
            TextSide.Above => new Pt(box.MidX, box.MaxY + gap),
            _ => new Pt(box.MidX, box.MinY - gap),
        };

        var items = Items.ToList();
        // AboveLeading shares the default anchor and is stored as Below.
        items[i] = items[i] with { Side = side == TextSide.AboveLeading ? TextSide.Below : side, Anchor = anchor };
        // The tail goes to the anchor, so a later Normalize leaves the text where it is.
        items[a] = items[a] with { Tail = anchor };
        return this with { Items = items };
    }

    public Markup Remove(IEnumerable<Guid> ids)
    {
        var set = ids.ToHashSet();

        // Deleting an arrow takes what was written about it with it: a label left standing at
        // its old attach point would say what the arrow said, about nothing.
        var arrows = Items.Where(i => set.Contains(i.Id) && i.Kind == ItemKind.Arrow)
                          .Select(i => i.Id).ToHashSet();

        // The Normalize that follows clears links to arrows that were already missing.
        var items = Items.Where(i => !set.Contains(i.Id) &&
            !(i.Kind == ItemKind.Text && i.ArrowId is { } a && arrows.Contains(a))).ToList();
        return (this with { Items = items }).Normalize();
    }

    public Markup Duplicate(IEnumerable<Guid> ids, Pt d, out HashSet<Guid> copies)
    {
        var set = ids.ToHashSet();
        var copies2 = Items.Where(i => set.Contains(i.Id)).ToList();
        // The set removes duplicate ids in the input. A copied text keeps its link only when its
        // arrow is copied too, and copies are never pinned to a shot.
        var map = copies2.ToDictionary(i => i.Id, _ => Guid.NewGuid());
        copies = copies2.Select(i => map[i.Id]).ToHashSet();
        var copied = copies2.Select(item =>
        {
            var copy = item with
            {
                Id = map[item.Id],
                ArrowId = item.ArrowId is { } a && map.TryGetValue(a, out var na) ? na : null,
                ShotId = null,
            };
            return copy.Translate(d);
        }).ToList();
        return (this with { Items = Items.Concat(copied).ToList() }).Normalize();
    }

    public Markup Update(IEnumerable<Guid> ids, Func<Item, Item> change)
    {
        // The change is applied to partners as well, so a text and its arrow change together.
        var all = WithPartners(ids);
        return (this with { Items = Items.Select(i => all.Contains(i.Id) ? change(i) : i).ToList() }).Normalize();
    }

    public Markup Flip(Guid id)
    {
        if (IndexOf(id) is not { } i || Items[i].Kind != ItemKind.Arrow)
            return this;
        var a = Items[i];
        var b = a with { Tail = a.Head, Head = a.Tail, Flipped = !a.Flipped, Bend = a.Bend is { } d ? new Pt(-d.X, -d.Y) : null };
        var items = Items.ToList();
        items[i] = b;
        // Normalize moves an attached text to the new tail, which was the head.
        return (this with { Items = items }).Normalize();
    }

    /// <summary>A redaction's box, cut along the shots it lies over: what is covered is
    /// the part of the box that is on the capture, not the part of the capture under it.</summary>
    public IReadOnlyList<(Shot Shot, Rct Rect)> RedactionParts(Item item) =>
        DrawOrder.Select(s => (s, Rect: item.Rect.Intersection(s.Rect))).Where(p => p.Rect is { IsNull: false, IsEmpty: false }).ToList();

    /// <summary>
    /// What a redaction actually covers: its box, cut along the shots it lies over, so that the
    /// figure counts pixels and not the empty space around a narrow capture.
    /// </summary>
    public Rct VisibleRedaction(Item item) =>
        Rct.UnionAll(RedactionParts(item).Select(p => p.Rect));
}

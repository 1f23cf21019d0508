using TormeTec.Core;

namespace TormeTec.App.Canvas;

internal sealed partial class CanvasController
{
    /// <summary>Moves every picked shot, with the marks each carried when the move began,
    /// by <paramref name="d"/>; selected items no picked shot carries move along.</summary>
    private bool MovePicked(Pt d)
    {
        var picked = PickedShots;
        if (picked.Count == 0) return false;
        // Marks are captured once, at the first step of a move, and reused by later steps, so a
        // mark only becomes carried if the shot had it when the drag began.
        pickedMarks ??= picked.ToDictionary(id => id, id => Markup.Marks(id));
        // This is the union of marks any picked shot carries, so the selection pass below can skip
        // them and nothing moves twice.
        var carried = new HashSet<Guid>();
        foreach (var id in picked)
            carried.UnionWith(pickedMarks.GetValueOrDefault(id) ?? new HashSet<Guid>());
        foreach (var id in picked)
            Markup = Markup.MoveGroup(id, d, pickedMarks.GetValueOrDefault(id) ?? new HashSet<Guid>());
        var rest = Markup.WithPartners(Selected);
        // Selected items and their partners that already moved with a shot are dropped here, so
        // each item is translated exactly once by d.
        rest.ExceptWith(carried);
        if (rest.Count > 0)
            Markup = Markup with { Items = Markup.Items.Select(i => rest.Contains(i.Id) ? i.Translate(d) : i).ToList() };
        return true;
    }

    /// <summary>Deletes the picked shots with their marks and the selection, keeping at
    /// least one shot, as a single undo step.</summary>
    private bool DeletePicked()
    {
        var picked = PickedShots;
        // With no picked shot, or a single picked shot and an empty selection, nothing is removed
        // and no undo step is made.
        if (picked.Count == 0 || picked.Count == 1 && Selected.Count == 0) return false;
        var before = Markup;
        var doomed = Markup.WithPartners(Selected);
        foreach (var id in picked)
        {
            // The loop stops while one shot remains, so picked shots later in the order survive.
            if (Markup.Shots.Count < 2) break;
            // The shot's marks and their partners are read while the shot still exists, before it
            // is removed.
            doomed.UnionWith(Markup.WithPartners(Markup.Marks(id)));
            Markup = Markup.RemoveShot(id);
        }
        Remove(doomed);
        Selected.Clear();
        ForgetShot();
        // Everything since the snapshot is committed as one undo step.
        Commit(before);
        return true;
    }

    public static readonly Sz GroupTabSize = new(46, 18);

    /// <summary>The edge flags each crop handle moves, by handle index, clockwise from the
    /// top-left corner.</summary>
    private static readonly int[] HandleEdges = [3, 2, 6, 4, 12, 8, 9, 1];

    public static readonly Dictionary<CanvasTool, int> Picks = new();

    /// <summary>
    /// For example, with origin (100, 50) and zoom 2, the point (110, 60) maps to (20, 20).
    /// </summary>
    private Pt ToViewPixels(Pt q) => (q - ViewArea.Origin) * ViewZoom;

    public readonly record struct CropHandle(Guid Shot, int Index, Pt At, double Radius, double Reach)
    {
        /// <summary>
        /// Index must be 0 to 7, or the lookup throws.
        /// </summary>
        public int Edges => HandleEdges[Index];
    }

    private sealed class SpokenPlace
    {
        public Guid? Comment;
        public int Start;
        public int Length;
        public bool Made;
        public Guid? EditingAtStart;
        public Guid? ArrowAtStart;
        public bool Pointed;
        public bool Ended;
        public string Words = "";
    }

    public enum ControlPart
    {
        Trash = 0,
        Grip = 1,
    }

    private enum DragKind
    {
        None = 0,
        Arrow = 1,
        Box = 2,
        Redaction = 3,
        Move = 4,
        ArrowTail = 5,
        ArrowHead = 6,
        BoxCorner = 7,
        Crop = 8,
        Marquee = 9,
        Pending = 10,
        MoveShot = 11,
        ArrowBend = 12,
        Shape = 13,
        Highlight = 14,
    }

    [Flags]
    public enum Mods
    {
        None = 0,
        Shift = 1,
        Ctrl = 2,
        Alt = 4,
    }
}

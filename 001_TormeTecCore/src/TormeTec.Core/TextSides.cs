namespace TormeTec.Core;

/// Which side of an arrow its words go on: the side the arrow does not point at, so the words sit at its tail.
public static class TextSides
{
    public static TextSide ForArrow(Pt tail, Pt head)
    {
        Pt d = head - tail;
        // Ties go horizontal. An arrow pointing right puts its words on the left, at its tail.
        if (System.Math.Abs(d.X) >= System.Math.Abs(d.Y)) return d.X >= 0 ? TextSide.Left : TextSide.Right;
        return d.Y >= 0 ? TextSide.Above : TextSide.Below;
    }
}

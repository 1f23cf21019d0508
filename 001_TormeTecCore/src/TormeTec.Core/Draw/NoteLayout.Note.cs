using System;
using System.Collections.Generic;
using System.Linq;

namespace TormeTec.Core;

public static partial class NoteLayout
{
    /// Where a note goes: the side of the text, the top-left of its box, its wrap width - all in picture coordinates.
    public readonly record struct Note(TextSide Side, Pt Corner, double Width);

    /// Where a shot's note goes: above a wide shot, else to its right, above, to its left, below, and failing all of them inside the shot.
    public static Note PlaceNote(Rct shot, Rct visible, double k)
    {
        double gap = Gap * k;
        // The pad is capped at 4% of the visible width, so a narrow view keeps room for the note.
        double pad = Math.Min(Pad * k, visible.Width * 0.04);
        double line = 30 * k;
        var inner = visible.Inset(pad, pad);
        // These are the free spans inside the inset rectangle past the gap. Above and below use
        // half the gap. A negative value means the shot reaches past that side.
        double right = inner.MaxX - (shot.MaxX + gap);
        double left = shot.MinX - gap - inner.MinX;
        double above = shot.MinY - (gap / 2) - inner.MinY;
        double below = inner.MaxY - (shot.MaxY + (gap / 2));
        // two lines: the note's top is kept at least that far above the inner rectangle's bottom
        double Y = Math.Min(Math.Max(shot.MinY, inner.MinY), Math.Max(inner.MinY, inner.MaxY - (2 * line)));
        (double Corner, double Width) Across()
        {
            // The width is at least the shot's width or MinSideWidth, but never more than
            // MaxWidthAbove or the inner width.
            double width = Math.Min(Math.Min(Math.Max(shot.Width, MinSideWidth * k), MaxWidthAbove * k), inner.Width);
            // The corner lines up with the shot's left edge, clamped so the box starts and ends
            // inside the inner rectangle.
            return (Math.Min(Math.Max(shot.MinX, inner.MinX), inner.MaxX - width), width);
        }
        Note Above()
        {
            (double corner, double width) = Across();
            return new(TextSide.AboveLeading, new(corner, shot.MinY - (gap / 2)), Math.Floor(width));
        }
        // a wide shot keeps the strip, so the note above is tried first in its case
        if (IsWide(shot.Size) && above >= 2 * line) return Above();
        // to the right, where a side column of MinSideWidth fits
        if (right >= MinSideWidth * k) return new(TextSide.Right, new(shot.MaxX + gap, Y), Math.Floor(Math.Min(right, MaxWidth * k)));
        // the strip above, before the left side and below
        if (above >= 2 * line) return Above();
        // The corner moves left by the width, so the column ends one gap before the shot.
        if (left >= MinSideWidth * k) { double width = Math.Floor(Math.Min(left, MaxWidth * k)); return new(TextSide.Right, new(shot.MinX - gap - width, Y), width); }
        if (below >= 2 * line) { (double corner, double width) = Across(); return new(TextSide.Right, new(corner, shot.MaxY + (gap / 2)), Math.Floor(width)); }
        // The inside fallback uses the part of the shot within the inner rectangle, or the whole
        // inner rectangle when the shot lies wholly off it.
        var region = shot.Intersection(inner).IsNull ? inner : shot.Intersection(inner);
        // The width is inset 24 per side, with MaxWidth at most. It is never below MinWidth,
        // unless the inner rectangle is narrower. For example, k 1 and region width 300 give
        // min(520, 252) = 252.
        double width2 = Math.Max(Math.Min(MaxWidth * k, region.Width - (48 * k)), Math.Min(MinWidth * k, inner.Width));
        return new(TextSide.Right, new(Math.Min(region.MinX + (24 * k), inner.MaxX - width2), region.MinY + (20 * k)), Math.Floor(width2));
    }

    /// A note beside the newest shot, clear of the other shots and the marks, or null where none fits.
    public static Note? NoteBeside(Rct newest, IReadOnlyList<Rct> shots, IReadOnlyList<Rct> marks, Rct visible, double k)
    {
        double gap = Gap * k;
        double pad = Math.Min(Pad * k, visible.Width * 0.04);
        double line = 30 * k;
        var inner = visible.Inset(pad, pad);
        // Shots grow by half the gap and marks by 8k, so a note keeps that distance from them.
        var blocked = shots.Select(r => r.Inset(-gap / 2, -gap / 2)).Concat(marks.Select(r => r.Inset(-8 * k, -8 * k))).ToList();
        bool Clear(Rct box) => inner.Contains(box) && !blocked.Any(b => b.Intersects(box));
        // the width free along a row: nearest blocker's left, the given most, the inner rectangle's edge
        double Free(double x, double y, double h, double most) { double available = Math.Min(inner.MaxX, x + most); foreach (var b in blocked) if (b.MinY < y + h && b.MaxY > y && b.MinX >= x) available = Math.Min(available, b.MinX); return available - x; }
        var flatWidth = Math.Min(Math.Max(newest.Width, MinSideWidth * k), MaxWidthAbove * k);
        // The box tested is two lines tall and ends at the note's top. Below and Right test three
        // lines.
        Note? AboveFlat() { double top = newest.MinY - (gap / 2), available = Free(newest.MinX, top - (2 * line), 2 * line, flatWidth); return available >= MinSideWidth * k && Clear(new Rct(newest.MinX, top - (2 * line), available, 2 * line)) ? new Note(TextSide.AboveLeading, new Pt(newest.MinX, top), Math.Floor(available)) : null; }
        Note? Below() { double top = newest.MaxY + (gap / 2), available = Free(newest.MinX, top, 3 * line, flatWidth); return available >= MinSideWidth * k && Clear(new Rct(newest.MinX, top, available, 3 * line)) ? new Note(TextSide.Right, new Pt(newest.MinX, top), Math.Floor(available)) : null; }
        Note? Right() { double x = newest.MaxX + gap, top = Math.Max(newest.MinY, inner.MinY); double available = Free(x, top, 3 * line, MaxWidth * k); return available >= MinSideWidth * k && Clear(new Rct(x, top, available, 3 * line)) ? new Note(TextSide.Right, new Pt(x, top), Math.Floor(available)) : null; }
        // The width is not trimmed by blockers here, so any overlap leaves this side with no note.
        Note? Left()
        { double width = Math.Min(MaxWidth * k, newest.MinX - gap - inner.MinX), x = newest.MinX - gap - width, top = Math.Max(newest.MinY, inner.MinY); return width >= MinSideWidth * k && Clear(new Rct(x, top, width, 3 * line)) ? new Note(TextSide.Right, new Pt(x, top), Math.Floor(width)) : null; }
        // a wide shot tries above and below first, a narrower one the sides first
        return (IsWide(newest.Size) ? new Func<Note?>[] { AboveFlat, Below, Right, Left } : new Func<Note?>[] { Right, AboveFlat, Left, Below }).Select(t => t()).FirstOrDefault(n => n is not null);
    }

    /// The box a note at (x, y) may take above or below a shot: from x to the right edge of the nearest shot whose horizontal extent holds x, within the visible span. Null when narrower than MinWidth.
    public static (double X, double Most)? Span(double x, double y, IReadOnlyList<Rct> shots, (double Left, double Right) visible, double k)
    {
        // Only shots whose horizontal extent holds x, and whose vertical extent lies above or
        // below y, count. The vertically nearest of them is used.
        if (Num.FirstMin(shots.Where(r => x >= r.MinX && x <= r.MaxX && (y < r.MinY || y > r.MaxY)), (a, b) => GapTo(a, y) < GapTo(b, y)) is not { } shot) return null;
        double left = Math.Max(x, visible.Left), right = Math.Min(shot.MaxX, visible.Right);
        return right - left >= MinWidth * k ? (Num.Round(left), Math.Floor(right - left)) : null;
    }

    /// <summary>
    /// This is the distance from y to the shot's nearer horizontal edge, with y outside the shot's
    /// vertical extent.
    /// </summary>
    private static double GapTo(Rct r, double y) => y < r.MinY ? r.MinY - y : y - r.MaxY;

    /// The box for a note whose corner sits at x: the ordinary wrap width where it fits, else pulled left to the smaller of MinSideWidth and the visible width.
    public static (double X, double Most) Box(double x, (double Left, double Right) visible, double k)
    {
        double usable = visible.Right - visible.Left;
        double need = Math.Min(MinSideWidth * k, usable);
        double most = visible.Right - x;
        // For example, with the visible span 0..1000, k 1 and x 800, most is 200, which is below
        // 340. The box moves to (660, 340).
        return most >= need ? (x, Math.Floor(Math.Min(most, MaxWidth * k))) : (Math.Max(visible.Right - need, visible.Left), Math.Floor(need));
    }
}

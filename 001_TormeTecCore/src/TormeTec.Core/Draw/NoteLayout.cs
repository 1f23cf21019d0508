using System;
using System.Linq;

namespace TormeTec.Core;

/// Where a shot and its note go: a shot at least 0.85 as wide as it is tall takes its note above; a narrower one may take it beside.
public static partial class NoteLayout
{
    public const double MaxWidth = 520;
    public const double MaxWidthAbove = 940;
    public const double MinSideWidth = 340;
    public const double MinWidth = 200;
    public const double Gap = 40;          // shot to note
    public const double Pad = 32;          // the visible rectangle's inset
    public const double RoomAbove = 170;
    public const double RoomBeside = 120;
    public const double RoomOverAndUnder = 150;
    public const double WideAspect = 0.85;
    public const double BesideShrink = 0.9; // the side has to be worth it

    /// A shot at least 0.85 as wide as its height: it keeps the strip above for its note.
    public static bool IsWide(Sz size) => size.Height > 0 && size.Width >= WideAspect * size.Height;

    private static (double AsNoteShrinks, double AsSide) Fits(Sz size, Sz area, double bars, double f)
    {
        // Gaps and pads scale with the text but never below their base size.
        double text = Math.Max(f, 1);
        // height left over once the bars and room for a note are taken
        double asNote = (area.Height - 300 - bars) / Math.Max(size.Height, 1);
        // width free beside a note: gaps and pads in text units, MinSideWidth as the note's own floor
        double asSide = (area.Width - 104 * text - MinSideWidth * f - 8) / Math.Max(size.Width, 1);
        // the width with no note beside it
        double freely = (area.Width - 240) / Math.Max(size.Width, 1);
        // The first value is the scale with the note beside, and the second with nothing beside.
        // Both are clamped to 0.02..1, so a shot is never enlarged.
        return (Math.Max(0.02, Math.Min(1, Math.Min(asSide, asNote))), Math.Max(0.02, Math.Min(1, Math.Min(freely, asNote))));
    }

    /// The side a shot's note goes on: beside, when that costs the shot at most 10% of the scale it gets with the note above; above otherwise. Wide shots always take it above.
    public static Placement Side(Sz size, Sz area, double bars = 60, double text = 1)
    {
        if (IsWide(size)) return Placement.Above;
        var (asNote, asSide) = Fits(size, area, bars, text);
        // For example, 0.5 beside against 0.54 above gives 0.5 >= 0.486, so Beside.
        return asNote >= BesideShrink * asSide ? Placement.Beside : Placement.Above;
    }

    /// A selection's rectangle scaled down to fit the area, allowing for the layout's gaps, the bars and the note.
    public static Rct Place(Rct sel, Rct area, double bars = 60, double text = 1)
    {
        var (asNote, asSide) = Fits(sel.Size, area.Size, bars, text);
        var side = Side(sel.Size, area.Size, bars, text);
        var scale = side == Placement.Beside ? asNote : asSide;
        var size = new Sz(sel.Width * scale, sel.Height * scale);
        // what is left over above or below once the shot is in it
        double beyond = Math.Max(area.Height - bars - size.Height, 0);
        // This is the top that keeps the shot centred on the selection's own middle.
        double at = sel.MidY - area.MinY - (size.Height / 2);
        double x, y;
        if (side == Placement.Beside)
        {
            double gap = Gap * Math.Max(text, 1);
            double room = Math.Min(MaxWidth * text, area.Width - size.Width - (104 * Math.Max(text, 1)));
            // The shot, the gap and the note column are centred together. A wide room can push x
            // negative, and the clamp below catches that.
            x = Math.Floor((area.Width - size.Width - gap - room) / 2);
            // at most 260 from either edge, less where there is little room
            double flat = Math.Min(260, beyond / 2);
            // flat is at most half of beyond, so the clamp range never inverts.
            y = Math.Min(Math.Max(at, flat), beyond - flat);
        }
        else
        {
            x = Num.Round((area.Width - size.Width) / 2);
            // room above for the note: RoomAbove, but never more than 60% of what is left over
            double above = Math.Min(RoomAbove * text, beyond * 0.6);
            // below, RoomAbove from the bottom where there is room for it, 0.4 of what is left over where there is not
            double below = Math.Min(RoomAbove, beyond * 0.4);
            // When beyond - below falls under above, the Math.Max keeps above as the bound.
            y = Math.Min(Math.Max(at, above), Math.Max(above, beyond - below));
        }
        // The shot never starts left of the area.
        x = Math.Max(x, 0);
        return new Rct(new Pt(area.MinX + x, Num.Round(area.MinY + y)), size);
    }

    public enum Placement
    {
        Beside,
        Above
    }
}

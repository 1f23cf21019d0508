using System.Collections.Generic;
using SkiaSharp;
using SkiaSharp.HarfBuzz;
using BsRect = TormeTec.Core.Rct;
namespace TormeTec.App.Canvas;

/// Caret/selection geometry.
internal static class CommentCaret
{
    // Cached per typeface.
    private static readonly Dictionary<SKTypeface, SKShaper> shapers = new();
    private static SKShaper ShaperFor(SKTypeface face)
    {
        if (!shapers.TryGetValue(face, out var sh)) shapers[face] = sh = new SKShaper(face);
        return sh;
    }
    public static int LineOf(CommentLayout layout, int index)
    {
        var line = 0;
        for (var i = 0; i < layout.Lines.Count; i++) if (layout.Lines[i].Start <= index) line = i;
        return line;
    }
    public static double X(CommentLayout layout, int line, int index)
    {
        var l = layout.Lines[line];
        var runs = l.Runs;
        if (runs.Count == 0) return l.RightToLeft ? layout.Box.Width : 0; // empty box: caret rides the alignment edge
        // Clamping keeps the prefix length t within the run text taken below.
        index = System.Math.Clamp(index, l.Start, l.Start + l.Length);
        // An empty run is a wrap or a newline: the caret after it sits at the start of the next line,
        // so it has to be seen before the non-empty run that owns the same index.
        foreach (var r in runs)
            if (r.Text.Length == 0 && r.Start == index) return r.RightToLeft ? r.X + r.Width : r.X;
        foreach (var r in runs)
        {
            if (r.Text.Length == 0 || index < r.Start || index > r.Start + r.Length) continue;
            var t = index - r.Start;
            if (r.Tag >= 0 && t == r.Length) return r.RightToLeft ? r.X : r.X + r.Width; // past a thumbnail
            var w = t == 0 ? 0 : Width(r.Text[..t], r.Typeface, layout.FontSize);        // ligature-exact via the shaper
            // On a right-to-left run the measured prefix is taken from the text's right edge.
            return r.RightToLeft ? r.TextX + r.TextWidth - w : r.TextX + w;
        }
        var last = runs[^1]; // past a thumbnail on an otherwise empty line
        return last.RightToLeft ? last.X : last.X + last.Width;
    }
    static double Width(string s, SKTypeface face, float size)
    {
        using var font = new SKFont(face, size);
        var sh = ShaperFor(face);
        return sh.Shape(s, font).Width;
    }
    public static BsRect Caret(CommentLayout layout, int index, double width)
    {
        var line = LineOf(layout, index);
        var x = layout.Origin.X + X(layout, line, index);
        // With font size 22 the inset is 1, so the caret is LineHeight minus 2 tall.
        var inset = layout.FontSize / 22d;
        // The caret is centred on x.
        return new BsRect(x - width / 2, layout.Origin.Y + line * layout.LineHeight + inset, width, layout.LineHeight - 2 * inset);
    }
    public static IEnumerable<BsRect> Selection(CommentLayout layout, int start, int length)
    {
        if (length <= 0) yield break;
        var end = start + length;
        for (var i = 0; i < layout.Lines.Count; i++)
        {
            var l = layout.Lines[i];
            var a = System.Math.Max(start, l.Start);
            var b = System.Math.Min(end, l.Start + l.Length);
            // A line with no overlap is skipped, but an empty line inside the selection is kept so
            // the extension below can give it a stub about 4 units wide.
            if (a > b || (a == b && l.Length > 0)) continue;
            var x0 = X(layout, i, a);
            var x1 = X(layout, i, b);
            // A selection spanning a line wrap (or a newline) should read as covering that break: on an LTR
            // line it extends past the last run.
            if (end > l.Start + l.Length && i < layout.Lines.Count - 1)
                x1 = l.RightToLeft ? System.Math.Min(x0, x1) :
                    System.Math.Max(x1, l.Runs.Count > 0 ? l.Runs[^1].X + l.Runs[^1].Width + 4 : 4);
            var lo = System.Math.Min(x0, x1);
            var hi = System.Math.Max(x0, x1);
            if (hi - lo < .5) continue; // zero width when a selection edge lands on a wrap or newline
            yield return new BsRect(layout.Origin.X + lo, layout.Origin.Y + i * layout.LineHeight, hi - lo, layout.LineHeight);
        }
    }
}

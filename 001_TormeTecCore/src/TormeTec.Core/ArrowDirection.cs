using System.Collections.Generic;
using System.Linq;
using TormeTec.Core;

namespace TormeTec.Core;

/// <summary>
/// Which end of a connector gets the arrowhead: the one closer to (or inside) the target region.
/// </summary>
public static class ArrowDirection
{
    /// <summary>
    /// True when the head belongs at the end point, false when it belongs at the start.
    ///
    /// Once the end is within the dead zone of the nearest shot's edge, the earlier answer is kept
    /// instead, so dwelling near a shot does not turn the head around.
    /// </summary>
    public static bool HeadAtEnd(Pt start, Pt end, Rct shot, bool? previous = null, double deadZone = 4, Func<Pt, double>? detail = null)
        => HeadAtEnd(start, end, new[] { shot }, previous, deadZone, detail);

    /// <summary>The same decision against several shots at once.</summary>
    public static bool HeadAtEnd(Pt start, Pt end, IReadOnlyList<Rct> shots, bool? previous = null,
        double deadZone = 4, Func<Pt, double>? detail = null)
    {
        if (shots.Count == 0) return previous ?? true;
        // The dead zone is measured from the end to the nearest edge over all shots.
        double near = shots.Min(s => s.EdgeDistance(end));
        if (previous is { } was && near < deadZone) return was;
        bool sAtStart = shots.Any(s => s.Contains(start));
        bool sAtEnd = shots.Any(s => s.Contains(end));
        // When exactly one end lies inside a shot, the head goes there.
        if (sAtStart != sAtEnd) return sAtEnd;
        if (!sAtStart)
        {
            double fromS = shots.Min(s => s.Distance(start));
            double fromE = shots.Min(s => s.Distance(end));
            // About equal: once the head is there, let it stay; drawn fresh, fall back on the end.
            if (Math.Abs(fromS - fromE) < deadZone * 3) return previous ?? true;
            // Otherwise the head goes at whichever end is nearer the shots.
            return fromE < fromS;
        }
        // Both points sit inside the shots: `detail` decides, and with none the head keeps its
        // earlier place, or the end.
        if (detail is null) return previous ?? true;
        double sd = detail(start), ed = detail(end);
        // Detail values less than 0.05 apart count as equal.
        if (Math.Abs(ed - sd) < 0.05) return previous ?? true;
        // The head goes at the end with more detail.
        return ed > sd;
    }
}

/*
 * Works out where a popup notice about the tray icon should sit, and what it says. TaskbarEdge
 * guesses which screen edge the taskbar is on from how close the icon sits to each edge. Place
 * uses that edge to put the tip beside the icon, keep it on screen and aim its pointer at the
 * icon's centre. Title, Line and Hidden supply the notice's wording.
 */
namespace TormeTec.Core;

public static class TrayTipPlacement
{
    /// <summary>
    /// Picks the edge nearest the icon. OrderBy is stable, so on a tie the earlier entry wins, in
    /// the order Bottom, Top, Left, Right. For example, an icon ending at y 1070 on a screen ending
    /// at 1080 is 10 from the bottom, which is the nearest edge.
    /// </summary>
    public static Edge TaskbarEdge(Rct icon, Rct screen) =>
        new[] { (Edge.Bottom, screen.MaxY - icon.MaxY), (Edge.Top, icon.MinY - screen.MinY),
                (Edge.Left, icon.MinX - screen.MinX), (Edge.Right, screen.MaxX - icon.MaxX) }
            .OrderBy(x => x.Item2).First().Item1;

    public enum Edge { Bottom, Top, Left, Right }

    public const double Gap = 6;

    public readonly record struct Placed(double Left, double Top, double PointAt, Edge PointEdge);

    /// <param name="margin">The closest the window may sit to the screen's edge.</param>
    public static Placed Place(Rct icon, Rct screen, Sz tip, double margin = 8)
    {
        // The inner Max(lo, hi) makes lo win when hi falls below it, so a tip wider than the
        // screen is pinned at the left or top margin.
        static double Clamp(double v, double lo, double hi) => Math.Max(lo, Math.Min(v, Math.Max(lo, hi)));

        var edge = TaskbarEdge(icon, screen);
        double cx = icon.MinX + icon.Width / 2, cy = icon.MinY + icon.Height / 2;
        if (edge is Edge.Bottom or Edge.Top)
        {
            // Example: icon centre x 500, tip 200 wide, screen 0 to 1920 with margin 8 gives left
            // 400. A centre of 50 is clamped to 8.
            var left = Clamp(cx - tip.Width / 2, screen.MinX + margin, screen.MaxX - margin - tip.Width);
            return new(left, edge == Edge.Bottom ? icon.MinY - Gap - tip.Height : icon.MaxY + Gap,
                Clamp(cx - left, 18, tip.Width - 18), edge == Edge.Bottom ? Edge.Bottom : Edge.Top);
        }
        var top = Clamp(cy - tip.Height / 2, screen.MinY + margin, screen.MaxY - margin - tip.Height);
        // With a right-hand taskbar the tip opens to the icon's left, and with a left-hand one it
        // opens to the right.
        return new(edge == Edge.Right ? icon.MinX - Gap - tip.Width : icon.MaxX + Gap, top,
            Clamp(cy - top, 18, tip.Height - 18), edge == Edge.Right ? Edge.Right : Edge.Left);
    }

    /// <summary>Where the notice says the icon lives, so it points rather than describes.</summary>
    public static string Title(Edge taskbar) => taskbar switch
    {
        Edge.Top => "TormeTec™ lives up here",
        _ => "TormeTec™ lives down here",
    };

    /// <param name="shortcut">The hotkey to name, or null when there is none: then the sentence is written bare.</param>
    public static string Line(string? shortcut) => shortcut switch
    {
        null => "Click the butter any time to take a screenshot, open your canvas or change your hotkey.",
        var key => $"Click the butter any time to take a screenshot, open your canvas or change your hotkey. Or just press {key} wherever you are.",
    };

    public const string Hidden = "Can’t see it? Windows may keep it behind the ^ next to the clock: drag it onto the taskbar.";
}

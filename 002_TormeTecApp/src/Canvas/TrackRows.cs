/*
 * Lays out children as consecutive name/track pairs, with any unpaired last child neither measured
 * nor arranged. Measure first finds the widest name so every row shares one name column, then
 * decides per pair whether name and track fit side by side or must stack, recording each decision
 * in Under. Arrange reads those decisions, so it relies on the preceding measure pass.
 */
using System.Windows;
using System.Windows.Controls;

namespace TormeTec.App.Projects.Shared;

/// Name + Track pairs measured together, so the names share one column width across
/// all rows. Falls back to the name above its track when the pair does not fit the row.
internal sealed class TrackRows : Panel
{
    private const double UnderGap = 2;
    private readonly List<bool> under = [];
    private double names;

    public IReadOnlyList<bool> Under => under;

    protected override Size MeasureOverride(Size available)
    {
        var free = new Size(double.PositiveInfinity, double.PositiveInfinity);
        names = 0;
        // All names are measured before any row decision, because fitting a row needs the shared
        // column width.
        for (var i = 0; i + 1 < InternalChildren.Count; i += 2)
        {
            InternalChildren[i].Measure(free);
            names = Math.Max(names, InternalChildren[i].DesiredSize.Width);
        }

        under.Clear();
        double width = 0, height = 0;
        for (var i = 0; i + 1 < InternalChildren.Count; i += 2)
        {
            var name = InternalChildren[i];
            var track = InternalChildren[i + 1];
            track.Measure(free);
            // The half-pixel tolerance absorbs rounding. With names 80 and available 200, a track
            // of 120 gives 200, not over 200.5, so it stays inline; a track of 121 gives 201 and
            // stacks.
            var stacked = names + track.DesiredSize.Width > available.Width + 0.5;
            under.Add(stacked);
            if (stacked)
            {
                // Re-measured against the real width so a stacked track is bounded by the panel,
                // not by infinity.
                track.Measure(new Size(available.Width, double.PositiveInfinity));
                width = Math.Max(width, Math.Max(name.DesiredSize.Width, track.DesiredSize.Width));
                height += name.DesiredSize.Height + track.DesiredSize.Height + UnderGap;
            }
            else
            {
                width = Math.Max(width, names + track.DesiredSize.Width);
                height += Math.Max(name.DesiredSize.Height, track.DesiredSize.Height);
            }
        }

        return new Size(double.IsInfinity(available.Width) ? width : Math.Min(width, available.Width), height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        double y = 0;
        for (var i = 0; i + 1 < InternalChildren.Count; i += 2)
        {
            var name = InternalChildren[i];
            var track = InternalChildren[i + 1];
            var ns = name.DesiredSize;
            var ts = track.DesiredSize;
            // Rows with no recorded decision, such as pairs added after the last measure, fall
            // back to side by side.
            if (i / 2 < under.Count && under[i / 2])
            {
                name.Arrange(new Rect(0, y, Math.Min(ns.Width, final.Width), ns.Height));
                y += ns.Height;
                track.Arrange(new Rect(0, y, Math.Min(ts.Width, final.Width), ts.Height));
                y += ts.Height + UnderGap;
            }
            else
            {
                var h = Math.Max(ns.Height, ts.Height);
                // Both parts are centered vertically within the taller one's height h.
                name.Arrange(new Rect(0, y + (h - ns.Height) / 2, names, ns.Height));
                track.Arrange(new Rect(names, y + (h - ts.Height) / 2,
                    Math.Max(0, Math.Min(ts.Width, final.Width - names)), ts.Height));
                y += h;
            }
        }

        return new Size(final.Width, y);
    }
}

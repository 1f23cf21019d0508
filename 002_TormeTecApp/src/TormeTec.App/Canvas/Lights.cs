using TormeTec.Core;

namespace TormeTec.App.Canvas;

/// <summary>
/// The two lights a markup can hold: spotlights, which leave their rectangle clear and veil the
/// rest of the capture, and magnifiers, round pockets of the capture enlarged. Every spotlight on
/// a markup shares one darkness and one blur, and every magnifier one zoom, so the sliders set
/// them all at once; and each light has a frame of its own that the ink can reach.
/// </summary>
internal static class Lights
{
    /// <summary>The least and the most a magnifier enlarges.</summary>
    public const double LeastZoom = 1.25, MostZoom = 4;

    /// <summary>The most a spotlight darkens what it leaves out.</summary>
    public const double MostDim = 0.9;

    /// <summary>The darkness and blur the spotlights use: the last spotlight's own, else the
    /// defaults a new spotlight starts with.</summary>
    public static (double Dim, double Blur) Settings(Markup m)
    {
        var last = m.Items.LastOrDefault(i => i.Kind == ItemKind.Spotlight && (i.Dim is not null || i.Blur is not null));
        return (Math.Clamp(last?.Dim ?? Item.DefaultDim, 0, MostDim), Math.Max(last?.Blur ?? Item.DefaultBlur, 0));
    }

    /// <summary>The zoom the magnifiers use: the last magnifier's own, else a new one's.</summary>
    public static double Zoom(Markup m) =>
        ClampZoom(m.Items.LastOrDefault(i => i.Kind == ItemKind.Magnifier && i.Zoom is not null)?.Zoom);

    /// <summary>A zoom within what a magnifier can do; none is the default zoom.</summary>
    public static double ClampZoom(double? zoom) =>
        Math.Clamp(zoom is { } z && double.IsFinite(z) ? z : Item.DefaultZoom, LeastZoom, MostZoom);

    /// <summary>Every spotlight with the given darkness and blur.</summary>
    public static Markup WithSpotlight(Markup m, double dim, double blur)
    {
        double d = Math.Clamp(dim, 0, MostDim), b = Math.Max(blur, 0);
        return m with
        {
            Items = m.Items.Select(i => i.Kind == ItemKind.Spotlight ? i with { Dim = d, Blur = b } : i).ToList(),
        };
    }

    /// <summary>Every magnifier at the given zoom.</summary>
    public static Markup WithZoom(Markup m, double zoom)
    {
        double z = ClampZoom(zoom);
        return m with
        {
            Items = m.Items.Select(i => i.Kind == ItemKind.Magnifier ? i with { Zoom = z } : i).ToList(),
        };
    }

    /// <summary>How wide the glass band along a spotlight's rim is: a little more than a box's
    /// corner at this scale, and never more than a quarter of the shorter side.</summary>
    public static double Band(Rct rect, double k)
    {
        var r = rect.Standardized;
        return Math.Max(0, Math.Min(14 * k, Math.Min(r.Width, r.Height) / 4));
    }

    /// <summary>The width of the line a spotlight's rim is drawn with.</summary>
    public static double RimWidth(double k) => Style.EdgeWidth(k);

    /// <summary>A spotlight's own frame: its rectangle and the rim drawn on its edge, with the
    /// rim's soft shadow outside it.</summary>
    public static Rct EdgeFrame(Item item, double k)
    {
        var r = item.Rect.Standardized;
        double grow = RimWidth(k) / 2 + ShadowReach(k) + 0.5;
        return r.Inset(-grow, -grow);
    }

    /// <summary>How far a rim's shadow spreads past it.</summary>
    public static double ShadowReach(double k) => 3 * k;

    /// <summary>A magnifier's own frame: its disc, with room for the shadow the glass casts
    /// below and around it. The disc sits in the middle of the frame.</summary>
    public static Rct LensFrame(Item item)
    {
        var r = item.Rect.Standardized;
        double radius = Math.Min(r.Width, r.Height) / 2;
        double grow = Math.Ceiling(radius * 0.6) + 1;
        return r.Inset(-grow, -grow);
    }
}

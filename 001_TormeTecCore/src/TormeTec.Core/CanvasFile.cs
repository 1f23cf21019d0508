namespace TormeTec.Core;

using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// One entry on the shared canvas board. Carries the markup and the
/// canvas geometry only: where the board sits stays on the marking's own
/// origin. Import must reproduce this untouched, and the
/// content key ignores <see cref="Group"/> and <see cref="Order"/>.
/// </summary>
public sealed record CanvasFile(
    Markup Markup,
    double PixelScale,
    IReadOnlyDictionary<string, double>? Scales,
    double Created,
    string? Group,
    int? Order)
{
    /// <summary>Apple's 2001-01-01 reference date: the base the stored time counts from.</summary>
    public static readonly DateTime ReferenceDate =
        new(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>The stored time as a UTC instant, kept inside <see cref="DateTime"/>'s own range.</summary>
    public DateTime CreatedUtc
    {
        get
        {
            // NaN or infinity would make AddSeconds throw, so such a value reads as the reference
            // date itself.
            if (!double.IsFinite(Created))
                return ReferenceDate;
            // The seconds from the reference date to each end of DateTime's range. Outside them
            // AddSeconds would throw, so the value is clamped instead.
            var earlier = (DateTime.MinValue - ReferenceDate).TotalSeconds;
            var later = (DateTime.MaxValue - ReferenceDate).TotalSeconds;
            // DateTime.MinValue and MaxValue carry no kind, so they are marked UTC to match the
            // rest.
            if (Created <= earlier)
                return DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
            if (Created >= later)
                return DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc);
            return ReferenceDate.AddSeconds(Created);
        }
    }

    /// <summary>The stored number for an instant: seconds since <see cref="ReferenceDate"/>.</summary>
    public static double ToCreated(DateTime utc) =>
        (utc.ToUniversalTime() - ReferenceDate).TotalSeconds;

    /// <summary>
    /// markup, pixelScale and created are required, and a missing one throws. A scales value that
    /// is not an object reads as no scales.
    /// </summary>
    public static CanvasFile Parse(string json, Func<Guid>? newId = null)
    {
        var o = JsonNode.Parse(json)!.AsObject();
        var markup = Markup.FromJson(o["markup"]!.AsObject(), newId);
        var pixelScale = o["pixelScale"]!.GetValue<double>();
        var scalesObj = o["scales"] as JsonObject;
        var scales = scalesObj?.ToDictionary(p => p.Key, p => p.Value!.GetValue<double>());
        var created = o["created"]!.GetValue<double>();
        // A missing group reads as null. An order of 0 is kept, since only a missing order is
        // null.
        var group = (string?)o["group"];
        int? order = o["order"] is { } ord ? ord.GetValue<int>() : null;
        return new CanvasFile(markup, pixelScale, scales, created, group, order);
    }

    /// <summary>The file's JSON, numbers in the encoder's spelling: the send form.</summary>
    public string ToJson()
    {
        var obj = new JsonObject
        {
            ["markup"] = Markup.ToJson(),
            ["pixelScale"] = PixelScale,
            ["created"] = Created,
        };
        // Null scales, group and order are left out, so Parse reads them back as null.
        if (Scales is not null)
        {
            var s = new JsonObject();
            foreach (var (k, v) in Scales)
                s[k] = v;
            obj["scales"] = s;
        }
        if (Group is not null) obj["group"] = Group;
        if (Order is { } o) obj["order"] = o;
        return FoundationJson.Write(obj, FoundationJson.NumberStyle.Encoder);
    }
}

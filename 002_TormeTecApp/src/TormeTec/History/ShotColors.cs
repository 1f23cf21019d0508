using System.Text.Json;
using System.Text.Json.Nodes;
using TormeTec.Core;

namespace TormeTec.App.History;

/// <summary>
/// The basic colours a picture is made of, by name, so a search for "green" finds a mossy photo: every
/// pixel of a small copy of it put under one of a dozen names, and the names that cover a good part of
/// it kept, most first. Kept one file per shot beside history as the Mac keeps them (an array of names).
/// </summary>
static class ShotColors
{
    /// <summary>A colour that covers less than this share of the picture is an accent, not its colour.</summary>
    const double Share = 0.15;

    /// <summary>At most this many names for one picture.</summary>
    const int Most = 3;

    /// <summary>
    /// The colours of a picture given as premultiplied RGBA bytes, four to a pixel; transparent pixels
    /// are not part of it.
    /// </summary>
    public static List<string> Names(ReadOnlySpan<byte> rgba)
    {
        var counts = new Dictionary<string, int>();
        int seen = 0;
        for (int i = 0; i + 3 < rgba.Length; i += 4)
        {
            byte a = rgba[i + 3];
            if (a < 128) continue;
            double r = rgba[i] / (double)a, g = rgba[i + 1] / (double)a, b = rgba[i + 2] / (double)a;
            var name = Name(Math.Min(r, 1), Math.Min(g, 1), Math.Min(b, 1));
            counts[name] = counts.GetValueOrDefault(name) + 1;
            seen++;
        }
        if (seen == 0) return [];
        return counts.Where(c => c.Value >= seen * Share)
            .OrderByDescending(c => c.Value).ThenBy(c => c.Key, StringComparer.Ordinal)
            .Take(Most).Select(c => c.Key).ToList();
    }

    /// <summary>The name of one colour, its channels from 0 to 1.</summary>
    static string Name(double r, double g, double b)
    {
        double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
        double light = (max + min) / 2, chroma = max - min;
        double saturation = chroma == 0 ? 0 : chroma / (1 - Math.Abs(2 * light - 1));
        if (light >= 0.9 && saturation < 0.5 || light >= 0.96) return "white";
        if (light <= 0.1) return "black";
        if (saturation < 0.15 || chroma < 0.06) return "gray";
        double hue = max == r ? 60 * ((g - b) / chroma % 6)
                   : max == g ? 60 * ((b - r) / chroma + 2)
                   : 60 * ((r - g) / chroma + 4);
        if (hue < 0) hue += 360;
        if (hue < 15 || hue >= 345) return light < 0.3 ? "brown" : light > 0.7 ? "pink" : "red";
        if (hue < 40) return light < 0.4 ? "brown" : "orange";
        if (hue < 65) return light < 0.3 ? "brown" : "yellow";
        if (hue < 165) return "green";
        if (hue < 260) return "blue";
        if (hue < 300) return "purple";
        return "pink";
    }

    /// <summary>The names as the file's text: a JSON array, spelled as the Mac spells it.</summary>
    public static string Write(IEnumerable<string> names) =>
        FoundationJson.Write(new JsonArray(names.Select(n => (JsonNode?)JsonValue.Create(n)).ToArray()),
            FoundationJson.NumberStyle.Encoder);

    /// <summary>The names read back from the file's text; null when it is not an array of names.</summary>
    public static List<string> Parse(string json)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonArray array) return null;
            var names = new List<string>();
            foreach (var node in array)
            {
                if (node is not JsonValue value || !value.TryGetValue(out string? name)) return null;
                names.Add(name);
            }
            return names;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }
}

namespace TormeTec.Core;

using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// The text recognised in one shot: its lines, each with the words it is made of, placed where
/// they are on the canvas. Kept one file per shot beside history, spelled as the Mac keeps it: an
/// array of lines, each its text, its rect and its words, a rect as [[x, y], [width, height]].
/// </summary>
public static class ShotText
{
    /// <summary>One recognised word and where it is.</summary>
    public sealed record Word(string Text, Rct Rect);

    /// <summary>One recognised line: its text, the rect round all its words, and the words.</summary>
    public sealed record Line(string Text, Rct Rect, IReadOnlyList<Word> Words);

    /// <summary>
    /// A box in the shot's own pixels, placed on the canvas: scaled by the pixels a point and moved to
    /// where the shot's image sits.
    /// </summary>
    public static Rct Place(Rct pixels, Shot shot, double pixelScale)
    {
        var k = pixelScale > 0 ? pixelScale : 1;
        return new Rct(shot.Origin.X + pixels.X / k, shot.Origin.Y + pixels.Y / k, pixels.Width / k, pixels.Height / k);
    }

    /// <summary>The lines as the file's text.</summary>
    public static string Write(IEnumerable<Line> lines)
    {
        var array = new JsonArray();
        foreach (var line in lines)
        {
            var words = new JsonArray();
            foreach (var word in line.Words)
                words.Add(new JsonObject { ["text"] = word.Text, ["rect"] = RectJson(word.Rect) });
            array.Add(new JsonObject { ["text"] = line.Text, ["rect"] = RectJson(line.Rect), ["words"] = words });
        }
        return FoundationJson.Write(array, FoundationJson.NumberStyle.Encoder);
    }

    /// <summary>The lines read back from the file's text, or null when it isn't such a file.</summary>
    public static List<Line>? Parse(string json)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonArray array) return null;
            var lines = new List<Line>();
            foreach (var node in array)
            {
                if (node is not JsonObject o || Text(o["text"]) is not { } text || ReadRect(o["rect"]) is not { } rect) return null;
                var words = new List<Word>();
                foreach (var w in o["words"] as JsonArray ?? [])
                {
                    if (w is not JsonObject wo || Text(wo["text"]) is not { } wordText || ReadRect(wo["rect"]) is not { } wordRect) return null;
                    words.Add(new Word(wordText, wordRect));
                }
                lines.Add(new Line(text, rect, words));
            }
            return lines;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    static string? Text(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    static double? Num(JsonNode? n) => n is JsonValue v && v.TryGetValue(out double d) ? d : null;

    static JsonArray RectJson(Rct r) => new(new JsonArray(r.X, r.Y), new JsonArray(r.Width, r.Height));

    static Rct? ReadRect(JsonNode? n) =>
        n is JsonArray { Count: 2 } a && a[0] is JsonArray { Count: 2 } p && a[1] is JsonArray { Count: 2 } z
        && Num(p[0]) is { } x && Num(p[1]) is { } y && Num(z[0]) is { } w && Num(z[1]) is { } h
            ? new Rct(x, y, w, h) : null;
}

namespace TormeTec.Core;

using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

/// <summary>
/// JSON text spelled the way the Mac app's Foundation writers spell it, so both apps store and hash the
/// same bytes: keys in ordinal order, no white space, <c>/</c> escaped, other text as it is.
/// </summary>
public static class FoundationJson
{
    /// <summary>How numbers are spelled: <see cref="Serialization"/> as JSONSerialization writes them (17
    /// significant digits), <see cref="Encoder"/> and <see cref="Compact"/> in the shortest spelling that
    /// reads back to the same double. Whole numbers never carry a fraction.</summary>
    public enum NumberStyle { Serialization, Encoder, Compact }

    public static string Write(JsonNode? node, NumberStyle style)
    {
        var s = new StringBuilder();
        Write(s, node, style);
        return s.ToString();
    }

    static void Write(StringBuilder s, JsonNode? node, NumberStyle style)
    {
        switch (node)
        {
            case null:
                s.Append("null");
                break;
            case JsonObject o:
                s.Append('{');
                var first = true;
                foreach (var (k, v) in o.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    if (!first) s.Append(',');
                    first = false;
                    WriteString(s, k);
                    s.Append(':');
                    Write(s, v, style);
                }
                s.Append('}');
                break;
            case JsonArray a:
                s.Append('[');
                for (int i = 0; i < a.Count; i++)
                {
                    if (i > 0) s.Append(',');
                    Write(s, a[i], style);
                }
                s.Append(']');
                break;
            case JsonValue v when v.TryGetValue(out string? text):
                WriteString(s, text);
                break;
            case JsonValue v when v.TryGetValue(out bool b):
                s.Append(b ? "true" : "false");
                break;
            case JsonValue v:
                var number = v.ToJsonString();
                if (long.TryParse(number, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var whole))
                    s.Append(whole.ToString(CultureInfo.InvariantCulture));
                else
                {
                    var d = double.Parse(number, CultureInfo.InvariantCulture);
                    s.Append(style == NumberStyle.Serialization ? Serialized(d) : Shortest(d));
                }
                break;
        }
    }

    /// <summary>A JSON string literal: quotes, backslash, slash and control characters escaped.</summary>
    public static void WriteString(StringBuilder s, string text)
    {
        s.Append('"');
        foreach (var c in text)
        {
            switch (c)
            {
                case '"': s.Append("\\\""); break;
                case '\\': s.Append("\\\\"); break;
                case '/': s.Append("\\/"); break;
                case '\n': s.Append("\\n"); break;
                case '\r': s.Append("\\r"); break;
                case '\t': s.Append("\\t"); break;
                case '\b': s.Append("\\b"); break;
                case '\f': s.Append("\\f"); break;
                default:
                    if (c < ' ') s.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else s.Append(c);
                    break;
            }
        }
        s.Append('"');
    }

    /// <summary>The shortest spelling that reads back to <paramref name="d"/>; whole numbers without a fraction.</summary>
    public static string Shortest(double d) => Spell(d.ToString("R", CultureInfo.InvariantCulture));

    static string Serialized(double d) => Spell(d.ToString("G17", CultureInfo.InvariantCulture));

    static string Spell(string number) => number.Replace("E", "e");
}

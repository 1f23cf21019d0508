using System.Text;
using System.Text.Json.Nodes;

namespace TormeTec.Core;

/// Where a shot's pixels came from: the app and its window, and for a browser the page's
/// title and address. A private window keeps only that it was one. Kept one small JSON
/// file per shot, and per entry in its sources.json, spelled as the Mac writes them.
public sealed record ShotSource
{
    /// The app's name, as a person knows it.
    public string? App { get; init; }

    /// What identifies the app: the exe's name here, the bundle id on the Mac, or what
    /// kind of file an import came from ("pdf", "video", "document").
    public string? Bundle { get; init; }

    /// The window's title, minus the noise.
    public string? Window { get; init; }

    /// The page's title, for a browser or an imported document's page.
    public string? Page { get; init; }

    /// The address the browser was showing.
    public string? Url { get; init; }

    /// True for a private window; null when nobody said.
    public bool? IsPrivate { get; init; }

    /// What is known about the place, said in words.
    public string? About { get; init; }

    /// When the shot was taken: seconds since <see cref="CanvasFile.ReferenceDate"/>.
    public double Taken { get; init; }

    /// The time it was taken, as a UTC instant.
    public DateTime TakenUtc => double.IsFinite(Taken)
        && Taken > (DateTime.MinValue - CanvasFile.ReferenceDate).TotalSeconds
        && Taken < (DateTime.MaxValue - CanvasFile.ReferenceDate).TotalSeconds
            ? CanvasFile.ReferenceDate.AddSeconds(Taken)
            : CanvasFile.ReferenceDate;

    /// True when it says nothing about where the shot came from, only when.
    public bool IsEmpty => App is null && Bundle is null && Window is null && Page is null
        && Url is null && About is null && IsPrivate != true;

    /// The title to show: the page's where there is one, else the window's.
    public string? ShownTitle => Page ?? Window;

    /// The address as it is shown: without its scheme, a leading www. or a trailing slash.
    public string? ShownUrl
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Url)) return null;
            var shown = Url.Trim();
            var scheme = shown.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0 && shown[..scheme] is "http" or "https") shown = shown[(scheme + 3)..];
            if (shown.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) shown = shown[4..];
            return shown.TrimEnd('/') is { Length: > 0 } bare ? bare : null;
        }
    }

    /// This one with whatever it doesn't know taken from <paramref name="other"/>.
    public ShotSource Filled(ShotSource other) => this with
    {
        App = App ?? other.App,
        Bundle = Bundle ?? other.Bundle,
        Window = Window ?? other.Window,
        Page = Page ?? other.Page,
        Url = Url ?? other.Url,
        IsPrivate = IsPrivate ?? other.IsPrivate,
        About = About ?? other.About,
        Taken = Taken != 0 ? Taken : other.Taken,
    };

    /// A window title without the noise: control and invisible formatting characters out,
    /// runs of white space made one space, and the ends trimmed.
    public static string Plain(string title)
    {
        var s = new StringBuilder(title.Length);
        var space = false;
        foreach (var c in title)
        {
            if (char.IsWhiteSpace(c)) { space = s.Length > 0; continue; }
            if (char.IsControl(c) || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.Format) continue;
            if (space) s.Append(' ');
            space = false;
            s.Append(c);
        }
        return s.ToString();
    }

    /// The fields the Mac writes, leaving out the ones not known.
    public JsonObject ToNode()
    {
        var o = new JsonObject();
        if (App is not null) o["app"] = App;
        if (Bundle is not null) o["bundle"] = Bundle;
        if (Window is not null) o["window"] = Window;
        if (Page is not null) o["page"] = Page;
        if (Url is not null) o["url"] = Url;
        if (IsPrivate is { } p) o["isPrivate"] = p;
        if (About is not null) o["about"] = About;
        o["taken"] = Taken;
        return o;
    }

    /// One shot's file: its fields spelled as the Mac's encoder spells them.
    public string ToJson() => FoundationJson.Write(ToNode(), FoundationJson.NumberStyle.Encoder);

    /// A source read back from its fields, or null when it isn't an object.
    public static ShotSource? FromNode(JsonNode? node) => node is not JsonObject o ? null : new ShotSource
    {
        App = Text(o["app"]),
        Bundle = Text(o["bundle"]),
        Window = Text(o["window"]),
        Page = Text(o["page"]),
        Url = Text(o["url"]),
        IsPrivate = o["isPrivate"] is JsonValue p && p.TryGetValue(out bool b) ? b : null,
        About = Text(o["about"]),
        Taken = o["taken"] is JsonValue t && t.TryGetValue(out double d) ? d : 0,
    };

    /// One shot's file read back, or null when it holds no source.
    public static ShotSource? Parse(string json) => FromNode(JsonNode.Parse(json));

    static string? Text(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s : null;
}

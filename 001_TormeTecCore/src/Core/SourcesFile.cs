using System.Text.Json.Nodes;

namespace TormeTec.Core;

/// An entry's sources.json: what each of its shots was taken from, by the shot's id, as
/// the Mac writes it.
public static class SourcesFile
{
    /// The file's text: one object, the shot ids upper-cased as the package format writes
    /// them, each holding its source.
    public static string Write(IReadOnlyDictionary<Guid, ShotSource> sources)
    {
        var o = new JsonObject();
        foreach (var (shot, source) in sources) o[Markup.Uuid(shot)] = source.ToNode();
        return FoundationJson.Write(o, FoundationJson.NumberStyle.Encoder);
    }

    /// The sources read back. A key that isn't a shot id, or a value that isn't a source,
    /// is passed over; malformed JSON throws <see cref="System.Text.Json.JsonException"/>.
    public static Dictionary<Guid, ShotSource> Parse(string json)
    {
        var found = new Dictionary<Guid, ShotSource>();
        if (JsonNode.Parse(json) is not JsonObject o) return found;
        foreach (var (key, value) in o)
            if (Guid.TryParse(key, out var shot) && ShotSource.FromNode(value) is { } source)
                found[shot] = source;
        return found;
    }
}

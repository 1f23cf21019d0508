namespace TormeTec.Core;

using System.Text.Json.Nodes;

// The bin's JSON file format and its pure policy: parsing, the writer, the expiry
// clock. The file is an object of path to deletion time in seconds.
public static class TrashList
{
	public const int Days = 3;

	// A value that is not a number is skipped; malformed JSON yields what was read so far.
	public static Dictionary<string, double> Parse(string json)
	{
		var items = new Dictionary<string, double>();
		try
		{
			if (JsonNode.Parse(json) is JsonObject obj)
				foreach (var (path, node) in obj)
					if (node is JsonValue value && value.TryGetValue(out double deleted)) items[path] = deleted;
		}
		catch (System.Text.Json.JsonException) { }   // the next save supersedes it
		// JsonNode.Parse reads the whole text before any entry is added, so malformed JSON returns
		// an empty map.
		return items;
	}

	// Ordinal key order, so writing what was parsed gives the same text again.
	public static string Write(IReadOnlyDictionary<string, double> items)
	{
		var s = new System.Text.StringBuilder("{");
		bool first = true;
		// Sorted for the same reason as the key order: a round trip must not reorder the file.
		foreach (var (path, deleted) in items.OrderBy(p => p.Key, StringComparer.Ordinal))
		{
			if (!first) s.Append(',');
			first = false;
			FoundationJson.WriteString(s, path);
			s.Append(':').Append(FoundationJson.Shortest(deleted));
		}
		return s.Append('}').ToString();
	}

	// Newest first — the listing is most-recently-deleted-first, like the real bin.
	public static List<string> Ids(IReadOnlyDictionary<string, double> items) =>
		[.. items.OrderByDescending(p => p.Value).ThenByDescending(p => p.Key, StringComparer.Ordinal).Select(p => p.Key)];

	/// <summary>
	/// The test is strictly greater than. At exactly 259200 seconds the item is not yet expired.
	/// DaysLeft then reports 0. After 1.5 days it reports 2.
	/// </summary>
	public static List<string> Expired(IReadOnlyDictionary<string, double> items, double now) =>
		[.. items.Where(p => now - p.Value > Days * 86400).Select(p => p.Key)];

	// Clamped at zero: a listing shows "Expires in 0 days", not days expired.
	public static int DaysLeft(double deleted, double now) =>
		Math.Max(0, Days - (int)((now - deleted) / 86400));
}

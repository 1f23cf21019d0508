// The per-project user overrides, each a tab line stored under one key in the
// workspace file: a key, a tab, then its value.
namespace TormeTec.Core;

public static class ProjectLinks
{
	// The workspace key the link lines are stored under.
	public const string Key = "rail.urls";

	// "key<TAB>value"; a line without a tab drops, and a later key wins.
	public static Dictionary<string, string> Read(IEnumerable<string> lines)
	{
		var urls = new Dictionary<string, string>();
		foreach(var line in lines)
		{
			// Only the first tab splits, so a value may itself hold tabs.
			var parts = line.Split('\t', 2);
			// A repeated key overwrites, so the last line wins.
			if(parts.Length == 2) urls[parts[0]] = parts[1];
		}
		return urls;
	}

	// The same lines back, in a stable order so the file does not reshuffle.
	public static List<string> Write(IReadOnlyDictionary<string, string> links)
		=> [.. links.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "\t" + p.Value)];
}

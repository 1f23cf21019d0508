using TormeTec.Core;

namespace TormeTec.App.Canvas;

/// <summary>
/// The same words, at the same size, fit the same way, so two views of one shot share one set of
/// numbers rather than each re-measuring. Bounded, so anything can ask.
/// </summary>
internal static class CommentLayouts
{
	const int Most = 256;
	static readonly Dictionary<(Item, double), CommentLayout> made = new();

	public static int Made { get; private set; }

	/// <summary>Empties the cache.</summary>
	public static void Clear() { lock (made) made.Clear(); }

	public static CommentLayout Of(Item item, double k)
	{
		lock (made)
		{
			if (made.TryGetValue((item, k), out var hit)) return hit;
			// Past Most entries the whole cache is dropped, not trimmed, so the calls after it
			// measure again from empty.
			if (made.Count >= Most) made.Clear();
			// Counts layouts built, not lookups.
			Made++;
			return made[(item, k)] = new(item, k);
		}
	}
}

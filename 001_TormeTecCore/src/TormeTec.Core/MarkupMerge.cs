namespace TormeTec.Core;

/// <summary>
/// A three-way merge of one shot's markup, changed on two computers from a common copy: mark by
/// mark as <see cref="SharedMerge.Items"/> merges a project's, and the shots and the unit taken
/// from whichever side changed them.
/// </summary>
public static class MarkupMerge
{
	/// <summary>
	/// <paramref name="mine"/> and <paramref name="theirs"/> merged over <paramref name="common"/>.
	/// A mark both sides changed goes to <paramref name="settle"/> (mine, theirs → the one kept);
	/// without it, mine stays. Anything else one side changed or added is taken, and what one
	/// side deleted stays deleted unless the other changed it.
	/// </summary>
	public static Markup Merge(Markup common, Markup mine, Markup theirs, Func<Item, Item, Item>? settle = null)
	{
		var items = SharedMerge.Items(common.Items, mine.Items, theirs.Items);
		if (settle is not null)
		{
			var before = ById(common.Items, i => i.Id);
			var mineById = ById(mine.Items, i => i.Id);
			var theirsById = ById(theirs.Items, i => i.Id);
			items = items.Select(i =>
				mineById.TryGetValue(i.Id, out var m) && theirsById.TryGetValue(i.Id, out var t) && !m.Equals(t)
				&& (!before.TryGetValue(i.Id, out var b) || !m.Equals(b) && !t.Equals(b))
					? settle(m, t)
					: i).ToList();
		}

		// Shots: each one as the side that changed it left it, in mine's order; one only a side kept is kept.
		var commonShots = ById(common.Shots, s => s.Id);
		var theirShots = ById(theirs.Shots, s => s.Id);
		var shots = new List<Shot>();
		foreach (var s in mine.Shots)
		{
			var changedHere = !commonShots.TryGetValue(s.Id, out var was) || !s.Equals(was);
			shots.Add(!changedHere && theirShots.TryGetValue(s.Id, out var t) ? t : s);
		}
		var mineIds = mine.Shots.Select(s => s.Id).ToHashSet();
		shots.AddRange(theirs.Shots.Where(s => !mineIds.Contains(s.Id) && !commonShots.ContainsKey(s.Id)));

		var unit = mine.Unit.Equals(common.Unit) ? theirs.Unit : mine.Unit;
		var unknown = mine.Unknown == common.Unknown ? theirs.Unknown : mine.Unknown;
		return new Markup(shots, unit, items) { Unknown = unknown };
	}

	private static Dictionary<Guid, T> ById<T>(IEnumerable<T> list, Func<T, Guid> id)
	{
		var map = new Dictionary<Guid, T>();
		foreach (var x in list) map.TryAdd(id(x), x);
		return map;
	}
}

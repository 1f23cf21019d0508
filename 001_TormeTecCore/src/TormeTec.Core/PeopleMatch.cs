namespace TormeTec.Core;

// The people to suggest in the new-project wizard's invite field. Pure
// functions, so the dedupe, the ranking and the match logic need no window
// or network.
public static class PeopleMatch
{
	// One suggestion. Picture is an avatar path, empty when there is none, and
	// Count how often the person was seen, the tie-break once the score is equal.
	public sealed record Person(string Name, string Email, string Picture = "", int Count = 1);

	// One row per lowercased address, kept in first-seen order; the longest
	// spelling of a name wins, the first non-empty avatar stays and the counts
	// add up. A name that is just the address is left empty, and invalid
	// addresses drop.
	public static List<Person> Gather(IEnumerable<Person> list)
	{
		var by = new Dictionary<string, Person>();
		var order = new List<string>();
		foreach(var p in list)
		{
			var key = p.Email.Trim().ToLowerInvariant();
			if(!InviteRows.IsEmail(key)) continue;
			var name = p.Name.Trim();
			if(by.TryGetValue(key, out var found))
			{
				// A longer name only replaces when it is not just the address, and on equal length
				// the earlier spelling stays.
				if(name.Length > found.Name.Length && name.ToLowerInvariant() != key) found = found with { Name = name };
				// Later avatars only fill an empty one; they never replace the first.
				if(found.Picture.Length == 0) found = found with { Picture = p.Picture };
				by[key] = found with { Count = found.Count + p.Count };
			}
			else
			{
				by[key] = new Person(name.ToLowerInvariant() == key ? "" : name, key, p.Picture, p.Count);
				order.Add(key);
			}
		}
		// The order list keeps first-seen order, which the dictionary's own enumeration does not
		// promise.
		return order.Select(e => by[e]).ToList();
	}

	// End to end: stored rows in, ranked suggestions out. Excluded addresses and
	// people who don't match at all are left out.
	public static List<Person> Rank(string query, IEnumerable<Person> people, IReadOnlySet<string>? excluding = null, int limit = 5)
	{
		var q = query.Trim().ToLowerInvariant();
		// A blank or all-space query gives no suggestions rather than everyone.
		if(q.Length == 0) return [];
		// The excluded set is checked against the lowercased address, so it must hold lowercased
		// entries. Ties fall to the higher Count, then to the name (or the address when there is
		// none), compared ordinally, so equal input always ranks the same way.
		return people.Select(p => (p, s: excluding?.Contains(p.Email.ToLowerInvariant()) == true ? null : Score(q, p)))
			.Where(x => x.s != null).OrderByDescending(x => x.s).ThenByDescending(x => x.p.Count)
			.ThenBy(x => (x.p.Name.Length == 0 ? x.p.Email : x.p.Name).ToLowerInvariant(), StringComparer.Ordinal).Take(limit).Select(x => x.p).ToList();
	}

	// How well a typed query matches a person, best first: the front of the
	// name, the front of a name word, the front of the address, the front of a
	// word in the address's local part, inside the name, inside the address,
	// then the same letters in order. Null means no match.
	public static int? Score(string q, Person p)
	{
		var name = p.Name.ToLowerInvariant();
		var email = p.Email.ToLowerInvariant();
		var local = email.Split('@', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? email;
		if(name.Length > 0 && name.StartsWith(q, StringComparison.Ordinal)) return 100;
		// Splitting on apostrophes and hyphens lets "ne" reach "neil" in "o'neil-smith".
		if(name.Split([' ', '-', '\''], StringSplitOptions.RemoveEmptyEntries).Any(w => w.StartsWith(q, StringComparison.Ordinal))) return 90;
		if(email.StartsWith(q, StringComparison.Ordinal)) return 85;
		if(local.Split(['.', '-', '_', '+'], StringSplitOptions.RemoveEmptyEntries).Any(w => w.StartsWith(q, StringComparison.Ordinal))) return 80;
		if(name.Contains(q, StringComparison.Ordinal)) return 60;
		if(email.Contains(q, StringComparison.Ordinal)) return 50;
		// Fuzzy: the query's letters, spaces aside, all somewhere in the name or
		// the address, in order, each jump costing a little.
		if(q.Length < 2) return null;
		var letters = q.Where(c => c != ' ').ToList();
		foreach(var hay in new[] { name, email })
		{
			if(hay.Length == 0) continue;
			var jumps = 0; var at = 0; var hit = 0; var prev = -1;
			foreach(var c in letters)
			{
				// Greedy: each letter takes its earliest place after the last, which need not give
				// the fewest jumps.
				var j = hay.IndexOf(c, at);
				if(j < 0) break;
				if(prev >= 0 && prev + 1 != j) jumps++;
				prev = j; hit++; at = j + 1;
			}
			// "jsm" in "john smith" finds j0, s5, m6: one jump, 40 - 6 = 34. The floor of 10 keeps
			// every fuzzy hit at or below 40, under the 50 tier. The name is tried first, and its
			// hit wins even if the address has fewer jumps.
			if(hit == letters.Count) return Math.Max(10, 40 - jumps * 6);
		}
		return null;
	}
}

using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TormeTec.Core;

/// <summary>
/// What <see cref="SyncClient"/> keeps between rounds, in its state.json beside the history: the
/// account, how far the cloud has been read, each shot's record, the other computers, which of
/// them show, and the synced settings as last sent. The fields are named as the Mac names them.
/// </summary>
public sealed class SyncState
{
	/// <summary>A computer on the account: the name it goes by and its model.</summary>
	public sealed record Mac(string Name, string Model);

	/// <summary>The groups of settings (the part of a key before its dot) that travel with an account.</summary>
	public static readonly IReadOnlyList<string> Shared = ["rail", "auto"];

	public GoogleAuth.Account? Account { get; set; }

	/// <summary>Sync on for this computer; on from the start.</summary>
	public bool Enabled { get; set; } = true;

	/// <summary>The cloud revision read up to.</summary>
	public int Since { get; set; }

	public ConcurrentDictionary<string, SyncPlan.Local> Entries { get; set; } = new();

	public Dictionary<string, Mac> Macs { get; set; } = new();

	/// <summary>Names given here to computers, by id; null until one is.</summary>
	public Dictionary<string, string>? ChipNames { get; set; }

	/// <summary>The computers whose shots show; none is this computer alone.</summary>
	public List<string> Chosen { get; set; } = new();

	/// <summary>Every device's shots show; null until a choice is made.</summary>
	public bool? AllDevices { get; set; }

	/// <summary>Bytes the account keeps in the cloud, and its allowance when it has one.</summary>
	public long Bytes { get; set; }
	public long? Quota { get; set; }

	/// <summary>Each synced setting as last sent or taken (<see cref="SyncText.PrefJson"/>), and its stamp.</summary>
	public Dictionary<string, string> PrefSent { get; set; } = new();
	public Dictionary<string, string> PrefAt { get; set; } = new();

	/// <summary>The state in a state.json; a fresh one when there is none or it cannot be read.</summary>
	public static SyncState Parse(string? json)
	{
		var state = new SyncState();
		if (string.IsNullOrWhiteSpace(json)) return state;
		try
		{
			if (JsonNode.Parse(json) is not JsonObject o) return state;
			if (o["account"] is JsonObject a && Str(a["email"]) is { Length: > 0 } email)
				state.Account = new GoogleAuth.Account(email, Str(a["name"]) ?? "", Str(a["picture"]) ?? "");
			state.Enabled = Bool(o["enabled"]) ?? true;
			state.Since = (int)(Num(o["since"]) ?? 0);
			foreach (var (id, node) in o["entries"] as JsonObject ?? new JsonObject())
				if (node is JsonObject e && SafeName.Id(id))
					state.Entries[id] = new SyncPlan.Local
					{
						Rev = (int)(Num(e["rev"]) ?? 0),
						At = Str(e["at"]) ?? "",
						Dirty = Bool(e["dirty"]) ?? false,
						Deleted = Bool(e["deleted"]) ?? false,
						Absent = Bool(e["absent"]) ?? false,
						Origin = Str(e["origin"]),
						Files = Strings(e["files"]),
						Content = Str(e["content"]),
					};
			foreach (var (id, node) in o["macs"] as JsonObject ?? new JsonObject())
				state.Macs[id] = new Mac(Str(node?["name"]) ?? "Computer", Str(node?["model"]) ?? "");
			if (o["chipNames"] is JsonObject chips) state.ChipNames = Strings(chips);
			state.Chosen = (o["chosen"] as JsonArray ?? new JsonArray()).Select(Str).OfType<string>().ToList();
			state.AllDevices = Bool(o["allDevices"]);
			state.Bytes = (long)(Num(o["bytes"]) ?? 0);
			state.Quota = Num(o["quota"]) is { } q ? (long)q : null;
			state.PrefSent = Strings(o["prefSent"]);
			state.PrefAt = Strings(o["prefAt"]);
			return state;
		}
		catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
		{
			return new SyncState();
		}
	}

	public string ToJson()
	{
		var entries = new JsonObject();
		foreach (var (id, e) in Entries.OrderBy(p => p.Key, StringComparer.Ordinal))
		{
			var entry = new JsonObject { ["rev"] = e.Rev, ["at"] = e.At };
			if (e.Dirty) entry["dirty"] = true;
			if (e.Deleted) entry["deleted"] = true;
			if (e.Absent) entry["absent"] = true;
			if (e.Origin is not null) entry["origin"] = e.Origin;
			if (e.Files.Count > 0) entry["files"] = Object(e.Files);
			if (e.Content is not null) entry["content"] = e.Content;
			entries[id] = entry;
		}
		var macs = new JsonObject();
		foreach (var (id, m) in Macs.OrderBy(p => p.Key, StringComparer.Ordinal))
			macs[id] = new JsonObject { ["name"] = m.Name, ["model"] = m.Model };
		var o = new JsonObject
		{
			["enabled"] = Enabled,
			["since"] = Since,
			["entries"] = entries,
			["macs"] = macs,
			["chosen"] = new JsonArray(Chosen.Select(c => (JsonNode?)c).ToArray()),
			["bytes"] = Bytes,
			["prefSent"] = Object(PrefSent),
			["prefAt"] = Object(PrefAt),
		};
		if (Account is { } a) o["account"] = new JsonObject { ["email"] = a.Email, ["name"] = a.Name, ["picture"] = a.Picture };
		if (ChipNames is not null) o["chipNames"] = Object(ChipNames);
		if (AllDevices is { } all) o["allDevices"] = all;
		if (Quota is { } quota) o["quota"] = quota;
		return o.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
	}

	private static JsonObject Object(IEnumerable<KeyValuePair<string, string>> map)
	{
		var o = new JsonObject();
		foreach (var (k, v) in map.OrderBy(p => p.Key, StringComparer.Ordinal)) o[k] = v;
		return o;
	}

	private static Dictionary<string, string> Strings(JsonNode? node)
	{
		var map = new Dictionary<string, string>();
		foreach (var (k, v) in node as JsonObject ?? new JsonObject())
			if (Str(v) is { } s) map[k] = s;
		return map;
	}

	private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
	private static bool? Bool(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;
	private static double? Num(JsonNode? n) => n is JsonValue v
		? v.TryGetValue<double>(out var d) ? d : v.TryGetValue<long>(out var l) ? l : v.TryGetValue<int>(out var i) ? i : null
		: null;
}

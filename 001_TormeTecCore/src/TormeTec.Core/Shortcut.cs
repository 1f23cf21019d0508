namespace TormeTec.Core;

using System.Text.Json.Nodes;

// A chord: modifier bits plus one virtual key, with the name the key is shown by.
public readonly record struct Shortcut(int Modifiers, int VirtualKey, string Key)
{
	// Modifier bits, as RegisterHotKey takes them.
	public const int Alt = 0x1, Ctrl = 0x2, Shift = 0x4, Win = 0x8;

	public const string NotUsable = "Add Ctrl, Alt or Win, or use a function key.";
	public const string Taken = "Another app uses this shortcut. Pick another, or quit that app.";

	public string Label
	{
		get
		{
			var parts = new List<string>();
			// The order is fixed as Win, Ctrl, Alt, Shift, whatever order the bits were set in.
			// Modifiers 0xA with key "Y" gives "Win+Ctrl+Y".
			if ((Modifiers & Win) != 0) parts.Add("Win");
			if ((Modifiers & Ctrl) != 0) parts.Add("Ctrl");
			if ((Modifiers & Alt) != 0) parts.Add("Alt");
			if ((Modifiers & Shift) != 0) parts.Add("Shift");
			parts.Add(Key);
			return string.Join("+", parts);
		}
	}

	// One keycap per token, so "Win+Y" is two caps, not one two-word cap.
	public IReadOnlyList<string> Caps => Label.Split('+');

	// True for F1-F24 — the one kind of key that is usable with no modifier held.
	public static bool IsFunctionKey(int vk) => vk is >= 0x70 and <= 0x87;

	/// <summary>
	/// Shift alone does not count, so Shift+A is not usable but Shift+F5 is.
	/// </summary>
	public bool IsUsable => IsFunctionKey(VirtualKey) || (Modifiers & (Ctrl | Alt | Win)) != 0;

	// The key's own name, or layoutName for the ones VK constants cannot spell. Null or
	// blank falls back to "Key {n}".
	public static string KeyName(int vk, string? layoutName = null) =>
		vk is >= 0x41 and <= 0x5A or >= 0x30 and <= 0x39 ? ((char)vk).ToString()
		: IsFunctionKey(vk) ? $"F{vk - 0x6F}"
		: vk is >= 0x60 and <= 0x69 ? $"Num {vk - 0x60}"
		: vk switch
		{
			0x20 => "Space", 0x0D => "Enter", 0x09 => "Tab", 0x08 => "Backspace",
			0x2E => "Delete", 0x2D => "Insert", 0x24 => "Home", 0x23 => "End",
			0x21 => "Page Up", 0x22 => "Page Down", 0x25 => "Left", 0x26 => "Up",
			0x27 => "Right", 0x28 => "Down", 0x2C => "Print Screen", 0x13 => "Pause",
			0x1B => "Esc",
			_ => null,
		}
		?? (string.IsNullOrWhiteSpace(layoutName)
			? $"Key {vk}" : layoutName.Length == 1 ? layoutName.ToUpperInvariant() : layoutName);

	// The raw VK rides along with the name, so a key this install can't name (a
	// media key) survives the round trip as itself rather than turning into nothing.
	public JsonObject ToJson() => new() { ["key"] = Key, ["mods"] = Modifiers, ["vk"] = VirtualKey };

	// Forgiving: no vk, or one out of range, means the key isn't saved.
	public static Shortcut? FromJson(JsonNode? node)
	{
		if (node is not JsonObject obj) return null;
		try
		{
			int vk = obj["vk"]?.GetValue<int>() ?? 0;
			// Only 1–254 is accepted. A missing vk reads as 0 and is rejected.
			if (vk is <= 0 or > 254) return null;
			// A missing "key" is named again from the VK. Missing mods mean none.
			return new Shortcut(obj["mods"]?.GetValue<int>() ?? 0, vk,
				obj["key"]?.GetValue<string>() ?? KeyName(vk));
		}
		// A hand-edited value of the wrong kind reads as not saved.
		catch (Exception ex) when (ex is InvalidOperationException or FormatException) { return null; }
	}

	/// <summary>
	/// The display name is ignored, so one chord named under two layouts still matches.
	/// </summary>
	public bool SameKeys(Shortcut other) => Modifiers == other.Modifiers && VirtualKey == other.VirtualKey;

	// The first chord made by adding Shift, then Alt, then Ctrl that no shortcut in
	// `taken` already uses. Null when none of them is free.
	public Shortcut? Companion(IEnumerable<Shortcut> taken)
	{
		// Materialised once because `taken` is scanned for each candidate bit.
		var list = taken.ToList();
		foreach (var bit in new[] { Shift, Alt, Ctrl })
		{
			// Bits already held are skipped. For Ctrl+Shift+X, only Alt is tried.
			if ((Modifiers & bit) != 0) continue;
			var s = this with { Modifiers = Modifiers | bit };
			if (!list.Any(t => t.SameKeys(s))) return s;
		}
		return null;
	}
}

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TormeTec.Core;

/// <summary>
/// The texts the sync and projects services trade: instants as ISO 8601 in UTC, file hashes,
/// and preference values in one spelling, so the same value always reads the same.
/// </summary>
public static class SyncText
{
	/// <summary>Fixed width, to the millisecond, always UTC: two stamps compare as plain strings.</summary>
	public const string IsoFormat = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";

	/// <summary>An instant as the wire writes it. A time with no kind is taken as UTC already.</summary>
	public static string Iso(DateTime at)
	{
		var utc = at.Kind == DateTimeKind.Local ? at.ToUniversalTime() : DateTime.SpecifyKind(at, DateTimeKind.Utc);
		return utc.ToString(IsoFormat, CultureInfo.InvariantCulture);
	}

	/// <summary>A wire instant as UTC, whatever precision or offset it was written with; null when there is none.</summary>
	public static DateTime? Date(string? iso)
		=> !string.IsNullOrWhiteSpace(iso)
		   && DateTimeOffset.TryParse(iso.Trim(), CultureInfo.InvariantCulture,
									  DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)
			? d.UtcDateTime
			: null;

	/// <summary>Lower-case hex SHA-256 of the bytes: the name a file goes by in the cloud.</summary>
	public static string Sha(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

	/// <summary>Lower-case hex SHA-256 of the text's UTF-8 bytes, so a kept text hashes as the file it was.</summary>
	public static string Sha(string text) => Sha(Encoding.UTF8.GetBytes(text));

	/// <summary>A preference value in one spelling: compact, object keys in ordinal order, null as <c>null</c>.
	/// Two values are the same setting exactly when these are equal.</summary>
	public static string PrefJson(JsonNode? value) => Canonical(value)?.ToJsonString() ?? "null";

	private static JsonNode? Canonical(JsonNode? node) => node switch
	{
		JsonObject o => new JsonObject(o.OrderBy(p => p.Key, StringComparer.Ordinal)
			.Select(p => KeyValuePair.Create(p.Key, Canonical(p.Value)))),
		JsonArray a => new JsonArray(a.Select(Canonical).ToArray()),
		null => null,
		_ => node.DeepClone(),
	};

	/// <summary>A list setting back from its <see cref="PrefJson"/> spelling: its strings, anything else as empty.</summary>
	public static List<string> ListFromPrefJson(string json)
	{
		try
		{
			return JsonNode.Parse(json) is JsonArray a
				? a.Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s : "").ToList()
				: new List<string>();
		}
		catch (JsonException)
		{
			return new List<string>();
		}
	}

	/// <summary>
	/// A text as it is read here from what another client wrote: the line breaks it was joined
	/// with (CR LF, a lone CR, and the Unicode line and paragraph separators) become plain line feeds.
	/// </summary>
	[return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull(nameof(text))]
	public static string? Unjoin(string? text)
		=> text?.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\u2028', '\n').Replace('\u2029', '\n');
}

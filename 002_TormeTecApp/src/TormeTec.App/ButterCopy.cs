using System.Text.Json;

namespace TormeTec.App;

/// <summary>
/// How the purchase server's answer is read. The server says whether payments are open as
/// <c>{"payable": true}</c>; anything else - an error status, a body that is not that object, a
/// <c>false</c> - reads as closed, so a broken answer never shows a front that leads nowhere.
/// </summary>
internal static class ButterCopy
{
	/// <summary>Whether the answer says payments are open.</summary>
	public static bool ReadsPayable(bool success, string? body)
	{
		// A failed request or a blank body is closed without parsing.
		if (!success || string.IsNullOrWhiteSpace(body))
			return false;
		try
		{
			using var json = JsonDocument.Parse(body);
			// The kind is checked first because TryGetProperty throws on anything but an object; a
			// string "true" still reads as closed.
			return json.RootElement.ValueKind == JsonValueKind.Object
				&& json.RootElement.TryGetProperty("payable", out var payable)
				&& payable.ValueKind == JsonValueKind.True;
		}
		catch (JsonException)
		{
			return false;
		}
	}
}

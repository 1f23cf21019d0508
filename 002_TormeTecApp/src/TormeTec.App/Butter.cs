using System.Net.Http;
using TormeTec.Core;

namespace TormeTec.App;

/// <summary>
/// The opt-in voluntary payment. It is off until someone switches it on in the settings.
/// The whole purchase is a web page: from someone's own click, this opens a browser window
/// at the product's purchase address.
///
/// The amounts on the page are the server's to change without shipping anything.
/// </summary>
internal static class Butter
{
	/// <summary>Where the purchase lives, everywhere. Never varies by what is being opened.</summary>
	public const string Page = "https://shop.example/butter/";

	/// <summary>
	/// Only WhenAvailable asks this address; Page is what the browser opens.
	/// </summary>
	public const string Endpoint = "https://shop.example/v1/butter";

	/// <summary>What the menu item reads. One definition, so it cannot drift.</summary>
	public const string MenuTitle = "Buy Us Butter…";

	/// <summary>What the item is, next to it: that it is free, and that a payment is optional.</summary>
	public const string Detail = "TormeTec™ is free. If you like it, you can pay a little toward it: $3, $5, $10 or $100.";

	/// <summary>
	/// After the request, these are changed only inside Settle, which runs on the UI thread
	/// whenever there is a dispatcher.
	/// </summary>
	private static readonly List<Action> waiting = [];
	private static bool payable, asked;

	/// <summary>Set for render checks.</summary>
	public static bool ForChecks { get; set; }

	/// <summary>Switched on by the preference, or by the one environment variable that puts it
	/// on for a render check.</summary>
	public static bool Enabled =>
		ForChecks || Prefs.BuyUsButter || Environment.GetEnvironmentVariable("TORMETEC_BUTTER") == "1";

	/// <summary>Whether the front for the purchase should be showing at all. Off until the
	/// server has answered.</summary>
	public static bool Available => Enabled && (payable || ForChecks || DevBuild.Info != null);

	/// <summary>
	/// Render checks are never snoozed.
	/// </summary>
	public static bool Snoozed => !ForChecks && ButterOffer.IsSnoozed(Prefs.ButterHiddenUntil, DateTime.UtcNow);

	/// <summary>
	/// Asks the server whether payments are open, **once**. Only when the switch is on: a copy
	/// that never opted in does not contact anyone. If it comes back payable, runs the queued
	/// callers on the UI thread. If not, nothing changes and the queue is dropped so a later
	/// call asks again.
	/// </summary>
	public static void WhenAvailable(Action change)
	{
		// Without opt-in this returns before any request is made, and nothing is queued.
		if (!Enabled)
			return;
		// When payments are already known to be open, change is neither queued nor run here.
		if (Available || ForChecks)
			return;

		waiting.Add(change);
		// Only one request at a time; later callers just join the queue.
		if (asked)
			return;
		asked = true;

		// Read on the calling thread, before the work moves to the pool, so Settle can be sent
		// back to it.
		var ui = System.Windows.Application.Current?.Dispatcher;
		_ = Task.Run(async () =>
		{
			// The six-second timeout bounds how long the queue can wait.
			using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
			var response = await http.GetAsync(Endpoint);
			var body = await response.Content.ReadAsStringAsync();
			var yes = ButterCopy.ReadsPayable(response.IsSuccessStatusCode, body);

			void Settle()
			{
				if (!yes)
				{
					asked = false; // ask again next time
					waiting.Clear();
					return;
				}
				payable = true;
				// Queued callers run synchronously, in the order they were added.
				foreach (var queued in waiting)
					queued();
				waiting.Clear();
			}

			// With no application, as in a check run, Settle runs on the pool thread.
			if (ui != null)
				ui.Invoke(Settle);
			else
				Settle();
		});
	}

	/// <summary>Opens the purchase page, and logs where it was opened from. One address for
	/// every front: nothing here varies by what is being opened.</summary>
	public static void Open(string from)
	{
		AppLog.Write($"butter: page opened from the {from}");
		App.OpenLink(Page);
	}
}

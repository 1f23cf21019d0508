namespace TormeTec.Core;

// Words for the cancel flow, in one place so the wording is tested and so a plan that pauses or comes off
// half price sounds like itself rather than like "Pro".
// One place for the cancel-flow wording; names the plan in the copy
public static class CancelWords
{
	// The words of the first page and of the offers page.
	public const string AskTitle = "Sorry to see you melt away.";
	public const string AskLine = "One quick question so we can make TormeTec™ better.";
	public const string OffersTitle = "Before you go, a little butter on us.";
	public const string OffersFoot = "Each offer can be used once a year.";

	// What an offer says, naming the plan (Pro when unknown). Half price lasts a year on a yearly plan and
	// three months otherwise.
	// The offers wall: pause, a free burst, or half price (month or year)
	public static (string Head, string Note) Offer(string id, PlanInfo info)
	{
		// With no info, or an info with no name, the copy names "Pro".
		var plan = info?.Name ?? "Pro";
		// "pause" and "free3" must match before the interval test. Any other id, unknown ones
		// included, falls through to a half-price offer: a year on a yearly plan, three months
		// otherwise.
		return id switch
		{
			"pause" => ("Pause for 30 days", "Your plan and shots wait for you. No charge."),
			"free3" => ("3 months free", "Stay on " + plan + ". We cover the next three months."),
			_ when info?.Interval == "year" => ("50% off your next year", "Stay on " + plan + " at half price for a year."),
			_ => ("50% off for 3 months", "Stay on " + plan + " at half price for three months."),
		};
	}

	/// <summary>
	/// A pause names the stored PausedUntil day, or 30 days from now when there is none. Any offer
	/// but "pause" or "free3" confirms half price, worded by the plan's interval.
	/// </summary>
	public static string Confirmation(string offer, PlanInfo info, DateTimeOffset now) =>
		offer switch
		{
			"pause" => "Paused until " + PlanInfo.ShortDay(info?.PausedUntil ?? now.AddDays(30))
				+ ". We’ll keep your plan and shots right where they are.",
			"free3" => "Your next 3 months are on us. Thanks for sticking around!",
			_ => info?.Interval == "year" ? "50% off your next year. Done." : "50% off your next 3 months. Done.",
		};

	// The line after a cancel: the plan runs to the given day, or to the end of what was paid for when there
	// is no day, and then the member is on Personal.
	// The line after a cancel (Personal, nothing deleted)
	public static string ConfirmLine(string plan, string day) => day == null
		? "Your " + plan + " stays until the end of what you paid for. After that you’re on Personal; nothing is deleted."
		: $"Your {plan} stays until {day}. After that you’re on Personal; nothing is deleted.";

	// What a free trial says on cancel: cancelling stops the charge, it does not pull the trial back, so it
	// carries on to its end at no cost. With no date, the end is not named.
	public static string CancelledTrial(string plan, string until) => until == null
		? "Cancelled. Your " + plan + " trial carries on to its end, and you won’t be charged. Then you’re on Personal; nothing is deleted."
		: $"Cancelled. Your {plan} trial carries on until {until}, and you won’t be charged. Then you’re on Personal; nothing is deleted.";

	// A cancelled paid plan: it carries to the end, and nothing is deleted.
	// A paid plan left open on the last page: it carries to the end, nothing is deleted
	public static string Cancelled(string plan, string until) => until == null
		? "Cancelled. " + plan + " stays until the end of what you paid for, then you’re on Personal. Nothing is deleted."
		: $"Cancelled. {plan} stays until {until}, then you’re on Personal. Nothing is deleted.";

	// The reasons, in the order they are shown, each with the question it opens when picked, or null when
	// it opens none.
	public static readonly System.Collections.Generic.IReadOnlyList<(string Id, string Label, string Ask)> Reasons =
	[
		("expensive", "It’s too expensive", null),
		("unused", "I don’t use it enough", null),
		("feature", "I’m missing a feature", "Which one?"),
		("broken", "Something didn’t work", "What happened?"),
		("switched", "I switched to another tool", "Which one?"),
		("other", "Other", null),
	];
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TormeTec.Core;

// The rules for the storage note. Kept out of the screen on purpose: the dates, the once-only
// closings and the fresh-read check are decisions, not chrome, and a decision needs a test. The UI reads
// Current and acts; it never decides that a note is due.
public sealed class PlanNoteRules
{
	private readonly IPlanNoteStore store;
	private readonly Func<string> account;

	public PlanNoteRules(IPlanNoteStore store, Func<string> account)
	{
		this.store = store;
		this.account = account;
	}

	/// <summary>
	/// The account is read on every call, so switching accounts switches keys, e.g.
	/// "plan.notes.&lt;account&gt;.80".
	/// </summary>
	private string Key(string what) => "plan.notes." + account() + "." + what;

	// The note that applies to this plan now, or null for silence. One at a time, the most serious that is
	// due and not closed.
	// The single storage note: one at a time, most serious that is due and unclosed
	public PlanNote Current(PlanInfo info, bool visible, DateTimeOffset now)
	{
		// No info or a hidden plan gives silence, before any store read.
		if (info == null || !visible)
			return null;
		var cloud = info.CloudRoom;
		var evicting = cloud != null && cloud.Evicting;
		var getPro = info.IsFree ? "Get Pro" : "See plans";

		// Once the cloud has turned things away, that is the note to give, and it trumps the other three.
		if (cloud != null && cloud.EvictedCount > 0 && !IsClosed(PlanNote.Kinds.Evicted, info, now))
		{
			var count = cloud.EvictedCount;
			return new PlanNote(PlanNote.Kinds.Evicted,
				count == 1 ? "1 older shot now lives on this computer only" : $"{count} older shots now live on this computer only",
				count == 1
					? "It left the cloud to make room for new ones. Edit it and it syncs again."
					: "They left the cloud to make room for new ones. Edit one and it syncs again.",
				(getPro, PlanNote.Act.GetPro), ("OK", PlanNote.Act.Dismiss), null);
		}

		// The level comes only after the eviction note had its chance.
		var level = Level(info, visible);
		// The closing rule depends on the level's kind, so a closed heads-up does not hide a
		// nearly-full note.
		if (level == "calm" || IsClosed(KindOf(level), info, now))
			return null;
		// When set, the room line takes the main button and the plain label moves to the third
		// action.
		var room = info.IsFree && info.ProRoom != null ? "Get " + info.ProRoom + " with Pro" : null;

		switch (level)
		{
			case "heads-up":
			{
				// The service's level can disagree with Fraction, so the percent is held in the
				// band: 0.79 at heads-up shows 80%.
				var percent = Math.Min(89, Math.Max(80, (int)(info.Fraction * 100)));
				return Make(PlanNote.Kinds.HeadsUp, $"Your cloud is {percent}% full",
					Join(UsedLine(percent, info), evicting ? "When it’s full, your oldest shots are removed from the cloud." : info.ProPitch ?? ""));
			}
			case "nearly":
			{
				var percent = Math.Min(99, Math.Max(90, (int)(info.Fraction * 100)));
				return Make(PlanNote.Kinds.Nearly, $"Your cloud is {percent}% full",
					Join(UsedLine(percent, info), evicting ? "When it’s full, your oldest shots are removed from the cloud." : info.ProPitch ?? ""));
			}
			// Both "full" and "over" land here, since Level maps "over" to "full".
			default:
				if (evicting)
				{
					var from = info.CloudRoom == null || info.CloudRoom.EvictFrom == null ? "Your" : "From " + PlanInfo.ShortDay(info.CloudRoom.EvictFrom.Value) + ", your";
					return Make(PlanNote.Kinds.Full, "Your cloud is full",
						from + " oldest shots are removed from the cloud.");
				}
				return Make(PlanNote.Kinds.Full, "Your cloud is full", Join(info.PercentOfLimit + " used.", info.ProPitch ?? ""));
		}

		PlanNote Make(PlanNote.Kinds kind, string title, string body) =>
			new(kind, title, body, (room ?? getPro, PlanNote.Act.GetPro), ("Dismiss", PlanNote.Act.Dismiss),
				room == null ? null : getPro);
	}

	// What level a plan is at, before anything is closed. One place for it, settings reads too.
	public static string Level(PlanInfo info, bool visible)
	{
		if (!visible)
			return "calm";
		// The service's own level wins when it names one.
		if (info.StorageLevel is "heads-up" or "nearly" or "full" or "over")
			return info.StorageLevel == "over" ? "full" : info.StorageLevel;
		// "calm" is trusted only without CloudRoom; otherwise, and for unknown levels, the
		// fraction decides.
		if (info.StorageLevel == "calm" && info.CloudRoom == null)
			return "calm";
		var fraction = info.Fraction;
		// 0.85 is heads-up; exactly 0.9 is nearly; 1 or more is full.
		return fraction >= 1 ? "full" : fraction >= 0.9 ? "nearly" : fraction >= 0.8 ? "heads-up" : "calm";
	}

	private static PlanNote.Kinds KindOf(string level) => level switch
	{
		"heads-up" => PlanNote.Kinds.HeadsUp,
		"nearly" => PlanNote.Kinds.Nearly,
		_ => PlanNote.Kinds.Full,
	};
	private static string Join(string a, string b) => b.Length == 0 ? a : a + " " + b;

	/// <summary>
	/// A missing or unreadable stamp reads as never closed.
	/// </summary>
	private DateTimeOffset? At(string what) =>
		store.Get(Key(what)) is { } text && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at) ? at : null;

	/// <summary>
	/// Heads-up stays shut until Observe clears it, nearly-full for 7 days, full for one day, and
	/// evicted until the batch changes.
	/// </summary>
	private bool IsClosed(PlanNote.Kinds kind, PlanInfo info, DateTimeOffset now) => kind switch
	{
		PlanNote.Kinds.HeadsUp => store.Get(Key("80")) == "1",
		PlanNote.Kinds.Nearly => At("90") is { } shown && now - shown < TimeSpan.FromDays(7),
		PlanNote.Kinds.Full => At("full") is { } shown && now - shown < TimeSpan.FromDays(1),
		_ => store.Get(Key("evicted")) == Batch(info),
	};

	/// <summary>
	/// For example, "3|" plus EvictedAt; a new count or time reopens the note.
	/// </summary>
	private static string Batch(PlanInfo info) => $"{info.CloudRoom?.EvictedCount ?? 0}|{info.CloudRoom?.EvictedAt ?? ""}";

	// Closing a note is how an app stops being nervous. Says what was seen, so it stays shut and the next
	// batch and the next stage can still come through.
	public void Close(PlanNote note, PlanInfo info, DateTimeOffset now)
	{
		// Round-trip format, which At reads back with RoundtripKind.
		var stamp = now.ToString("O", CultureInfo.InvariantCulture);
		switch (note.Kind)
		{
			case PlanNote.Kinds.HeadsUp: store.Set(Key("80"), "1"); break;
			case PlanNote.Kinds.Nearly: store.Set(Key("90"), stamp); break;
			case PlanNote.Kinds.Full: store.Set(Key("full"), stamp); break;
			// With no info, nothing is stored and the evicted note stays open.
			default: if (info != null) store.Set(Key("evicted"), Batch(info)); break;
		}
	}

	// Whether to close it the moment the member asks, without waiting to see a changed limit. The nearly-full
	// and full notes go: they asked, so asking again is the point of having offered.
	// Asking for Pro closes the storage note straight away
	public static bool ClosesOnGetPro(PlanNote note) => note.Kind is not (PlanNote.Kinds.HeadsUp or PlanNote.Kinds.Evicted);

	// When the cloud falls back well below a line, the once-only notes for that line may show again.
	public void Observe(PlanInfo info)
	{
		// Without a limit, the fraction is not acted on and nothing reopens.
		if (info?.CloudLimit is not { })
			return;
		// Heads-up closed at 80% reopens only below 70%, so hovering near 80% doesn't repeat it.
		// The full sheet resets below 80%.
		if (info.Fraction < 0.7)
			store.Set(Key("80"), null);
		if (info.Fraction < 0.8)
			store.Set(Key("fullSheet"), null);
	}

	public bool FullSheetShown
	{
		get => store.Get(Key("fullSheet")) == "1";
		set => store.Set(Key("fullSheet"), value ? "1" : null);
	}

	// Shown once, when the cloud first reaches full and the sheet has not been shown yet.
	// The once-only sheet when the free cloud first reaches full
	public bool FullSheetDue(PlanInfo info, bool visible) =>
		info != null && Level(info, visible) == "full" && !FullSheetShown;

	// Clears every stored key, so a plan that is shown again starts fresh.
	public void Forget()
	{
		// This list must hold every key that Close and FullSheetShown write, or that state
		// survives.
		foreach (var what in new[] { "80", "90", "full", "evicted", "fullSheet" })
			store.Set(Key(what), null);
	}

	// Words the full sheet needs, out of the rules so one test can read them.
	// What the full sheet says
	public static string FullSheetText(PlanInfo info) =>
		info.CloudRoom?.Evicting == true
			? "Everything keeps syncing. " + (info.CloudRoom.EvictFrom is { } d ? "From " + PlanInfo.ShortDay(d) + ", your" : "Soon, your")
				+ " oldest shots leave the cloud to make room. They stay on this computer. Pinned shots never leave."
			: info.ProPitch == null ? "Everything keeps syncing." : "Everything keeps syncing. " + info.ProPitch;

	// Pro's cloud is a per-member allowance, so a plan does not set one number; the reasons it gives are
	// what the screen names instead ("multiple users", "API", the named integrations). Up to two, from the
	// order the page lists them, with its own opener dropped because the screen already names Pro.
	public static string ProDetail(PlanInfo info)
	{
		// A plan with no "pro" features gives null, and so does ProDetail.
		var more = info.Features.GetValueOrDefault("pro")?
			.Where(l => !l.StartsWith("Everything in"))
			.Take(2)
			.ToList();
		return more is { Count: > 0 } ? "(" + string.Join(", ", more) + ")" : null;
	}
	/// <summary>
	/// Floored, so 0.999 shows 99% and 100% means full.
	/// </summary>
	public static string Percent(PlanInfo info) => $"{(int)Math.Floor(info.Fraction * 100)}%";
	public static (string Bar, string Caption) ProjectLimit(PlanInfo info)
	{
		// No limit from the service counts as 3.
		var limit = info.LimitProjects ?? 3;
		// Use is capped at the limit: 5 used of 3 shows "3 of 3".
		return ($"{Math.Min(info.UsedProjects, limit)} of {limit} projects", $"{info.Name} has {limit} projects. Pro has as many as you like.");
	}
	// Settings tells a Plus member the project count is gone
	public static string PlusTip(PlanInfo info, bool visible) =>
		visible && info is { ProjectsFull: true } && info.LimitProjects is { } limit
			? $"{Math.Min(info.UsedProjects, limit)} of {limit} projects. Pro has as many as you like." : null;

	/// <summary>
	/// The clamped percent is used with a known limit; otherwise the service's own text.
	/// </summary>
	private static string UsedLine(int percent, PlanInfo info) =>
		info.CloudLimit is { } total ? $"{percent}% of {PlanInfo.Size(total)} used." : info.UsedOfLimit + " used.";
}

/*
 * Keeps a local gallery of screenshot folders in step with a cloud account by sending JSON
 * operations through an ISyncTransport, and turns the resulting state into the short texts shown
 * on a card and a status line. A round runs through Run. First Pull asks for changes since the
 * last revision and picks a step for each remote entry. It then downloads files in batches through
 * a staging folder, merging marks when both sides changed. Push then hashes dirty folders, asks
 * for upload targets, puts the bytes, and commits the entries together with any changed
 * preferences. SyncState holds the entries, revisions, computer names and preference stamps, and
 * Save writes it after each change. Between rounds, Ping watches for other computers and asks for
 * a round through NudgeAsked.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TormeTec.Core;

public sealed partial class SyncClient
{
	/// <summary>
	/// A value snapshot of what is shown right now. StatusLine and CardLine are computed from its
	/// fields alone, so a caller can hold or compare one without going back to the client.
	/// </summary>
	public readonly record struct Standing(Status Now, (int Done, int Total)? Progress, int Count, int Computers, string? Why, CloudRoom? Cloud, string? OverFree, bool Settling)
	{
		/// <summary>
		/// Init-only and outside the positional list; Stands fills it from Allowance.Used.
		/// </summary>
		public bool AllowanceUsed { get; init; }

		/// <summary>
		/// While syncing with a known total, the shot being worked on is counted. Done 3 of Total
		/// 10 gives "Syncing 4 of 10 screenshots", and Done 10 of 10 is capped at "10 of 10". For
		/// the idle default, an over-free line wins first, then the used allowance, then the count
		/// while settling, and only then "Fully synced".
		/// </summary>
		public string StatusLine => Now switch
		{
			Status.SignedOut => PitchLong,
			Status.Off => "Sync is off on this computer",
			Status.Syncing => Progress is { Total: > 0 } p
				? p.Total == 1 ? "Syncing 1 screenshot" : $"Syncing {Math.Min(p.Done + 1, p.Total)} of {p.Total} screenshots"
				: CountLine(Count, Computers),
			Status.Offline => "Offline: catches up later",
			Status.Failed => Why ?? "Sync paused. Trying again soon.",
			_ => OverFree ?? (AllowanceUsed ? "Today’s upload allowance is used. The rest uploads tomorrow." : Settling ? CountLine(Count, Computers) : "Fully synced"),
		};

		/// <summary>
		/// A shorter form of StatusLine for the card. Failure reasons that start with the
		/// cloud-full or paused wording are shortened; any other reason is shown as it stands. When
		/// idle and the cloud is evicting with a line to show, the fraction picks one of three
		/// labels. Because Line is non-null only from 0.8 up, the last label covers 0.8 to just
		/// under 0.9.
		/// </summary>
		public string CardLine => Now switch
		{
			Status.SignedOut => Pitch,
			Status.Off => "Sync is off on this computer",
			Status.Syncing => Progress is { Total: > 0 } p ? (p.Total == 1 ? "Syncing 1 shot" : $"Syncing {Math.Min(p.Done + 1, p.Total)} of {p.Total}") : ShortCount(Count, Computers),
			Status.Offline => "Offline: catches up later",
			Status.Failed => (Why ?? "Sync paused") switch
			{
				var w when w.StartsWith("Cloud storage is full", StringComparison.Ordinal) => "Cloud full",
				var w when w.StartsWith("Sync paused", StringComparison.Ordinal) => "Paused: trying again soon",
				var w => w,
			},
			_ => Cloud is { Evicting: true, Line: not null } c ? (c.Fraction >= 1 ? "Cloud full" : c.Fraction >= 0.9 ? "Cloud nearly full" : "Cloud 80% full") : OverFree is not null ? "Over the free storage" : AllowanceUsed ? "Uploads resume tomorrow" : Settling ? ShortCount(Count, Computers) : "Fully synced",
		};
	}

	/// <summary>
	/// Idle has no branch of its own in either switch above and falls to their default arm.
	/// </summary>
	public enum Status { SignedOut, Off, Idle, Syncing, Offline, Failed }
	/// <summary>
	/// Used twice. In Pull it is the number of shots kept here per origin after which older remote
	/// shots stop being wanted. In Push it is the number of entries per commit call.
	/// </summary>
	public const int FirstFill = 100;

	/// <summary>
	/// Cloud storage use as the server reports it in a pull response.
	/// </summary>
	public sealed record CloudRoom(long? Limit, long Bytes, double Fraction, DateTimeOffset? EvictFrom, bool Evicting, int EvictedCount)
	{
		/// <summary>
		/// Missing or non-numeric fields become null or zero. Evicting is true only for a JSON
		/// boolean true. EvictedCount is read from the nested evictedLast.count and cast to int.
		/// </summary>
		public static CloudRoom From(JsonObject j) => new(
			Whole(j["limit"]),
			Whole(j["bytes"]) ?? 0,
			Num(j["fraction"]) ?? 0,
			PlanInfo.Date(j["evictFrom"]),
			j["evicting"] is JsonValue v && v.TryGetValue<bool>(out var e) && e,
			(int)(Whole((j["evictedLast"] as JsonObject)?["count"]) ?? 0));

		/// <summary>
		/// Null unless there is a positive limit and eviction is on. With Bytes 9.2e9 of a 1e10
		/// limit and Fraction 0.92, this gives "Cloud nearly full (9.2 GB of 10 GB)…". At Fraction
		/// 1 or more, the text depends on whether shots were already evicted; if not, it gives the
		/// start date in PlanInfo.Zone when one is known.
		/// </summary>
		public string? Line => Limit is long limit and > 0 && Evicting
			? Fraction >= 1
				? EvictedCount > 0
					? "Cloud full: older shots now live on this computer only. Upgrade for more room"
					: EvictFrom is { } d ? $"Cloud full ({SyncClient.Bytes(Bytes)} of {SyncClient.Bytes(limit)}). From {TimeZoneInfo.ConvertTime(d, PlanInfo.Zone).ToString("MMM d", PlanInfo.Culture)}, the oldest shots leave the cloud and stay on this computer" : $"Cloud full ({SyncClient.Bytes(Bytes)} of {SyncClient.Bytes(limit)}). The oldest shots will leave the cloud and stay on this computer"
				: Fraction >= 0.9 ? $"Cloud nearly full ({SyncClient.Bytes(Bytes)} of {SyncClient.Bytes(limit)}). When it’s full, the oldest shots stay on this computer only"
				: Fraction >= 0.8 ? $"Cloud 80% full ({SyncClient.Bytes(Bytes)} of {SyncClient.Bytes(limit)})"
				: null
			: null;

		/// <summary>A wire value as a number, whatever numeric type it was sent as.</summary>
		internal static double? Num(JsonNode? n) => n is JsonValue v
			? v.TryGetValue<double>(out var d) ? d
				: v.TryGetValue<long>(out var l) ? l : v.TryGetValue<int>(out var i) ? i : null
			: null;

		/// <summary>
		/// The cast truncates toward zero, so a wire value of 2.9 becomes 2.
		/// </summary>
		internal static long? Whole(JsonNode? n) => Num(n) is { } d ? (long)d : null;
	}

	/// <summary>
	/// For example: (0, 1) gives "Synced", (1, 3) gives "1 shot · 3 computers", and (5, 1) gives "5
	/// shots synced".
	/// </summary>
	public static string ShortCount(int n, int computers)
	{
		// A singular word only for exactly one.
		var shots = n == 1 ? "1 shot" : $"{n} shots";
		return n == 0
			? computers <= 1 ? "Synced" : $"Synced · {computers} computers"
			: computers <= 1 ? $"{shots} synced" : $"{shots} · {computers} computers";
	}

	/// <summary>
	/// Set only by Pull when its response carries a cloud object, so it stays null until the first
	/// such pull.
	/// </summary>
	public CloudRoom? Cloud { get; private set; }

	/// <summary>
	/// An evicting cloud hands over to its own Line, which may be null below 80%. Otherwise a
	/// stored quota above 1 that stored bytes exceed gives the text: bytes 5.3e9 over quota 5e9
	/// read "5.3 GB in the cloud, over the free 5 GB: time to upgrade".
	/// </summary>
	public string? OverFreeLine => Cloud is { Evicting: true } c ? c.Line
		: State.Quota is > 1 and var limit && State.Bytes > limit
			? $"{Bytes(State.Bytes, gbOnly: true)} in the cloud, over the free {Bytes(limit, gbOnly: true)}: time to upgrade"
			: null;

	/// <summary>
	/// Decimal units with the invariant culture, so the separator is always a point. For example: 1
	/// gives "1 byte", 999 gives "999 bytes", 1234 gives "1 KB", 2_500_000 gives "2.5 MB",
	/// 1_234_567_890 gives "1.23 GB" and 2e12 gives "2 TB". With gbOnly, every size is shown in GB,
	/// so 500_000_000 gives "0.5 GB".
	/// </summary>
	public static string Bytes(long bytes, bool gbOnly = false)
	{
		var invariant = CultureInfo.InvariantCulture;
		return gbOnly || bytes >= 1_000_000_000
			? gbOnly || bytes < 1_000_000_000_000
				? (bytes / 1e9).ToString("0.##", invariant) + " GB"
				: (bytes / 1e12).ToString("0.##", invariant) + " TB"
			: bytes >= 1_000_000
				? (bytes / 1e6).ToString("0.#", invariant) + " MB"
				: bytes >= 1_000 ? (bytes / 1e3).ToString("0", invariant) + " KB" : bytes == 1 ? "1 byte" : $"{bytes} bytes";
	}

	/// <summary>
	/// Follows the same branches as ShortCount in longer words. A single computer gets the
	/// invitation to connect others, so (0, 1) gives "Synced. Connect your other computers too.".
	/// </summary>
	public static string CountLine(int n, int computers)
	{
		var shots = n == 1 ? "1 screenshot" : $"{n} screenshots";
		return n == 0
			? computers <= 1 ? "Synced. Connect your other computers too." : $"Synced across {computers} computers"
			: computers <= 1 ? shots + " synced. Connect your other computers too." : $"{shots} synced across {computers} computers";
	}

	/// <summary>
	/// Ids with this prefix are phones. They are left out of Chosen and out of the computer count
	/// in Stands.
	/// </summary>
	public static bool IsPhone(string id) => id.StartsWith("phone-", StringComparison.Ordinal);

	/// <summary>This computer first, then the others by name.</summary>
	public IReadOnlyList<(string Id, string Name)> Machines
	{
		get
		{
			// A copy, so State.Macs itself is not changed. This computer's entry is set from
			// ThisName and ThisModel, which puts it in the list even before any pull and overrides
			// whatever the server sent for it.
			var all = new Dictionary<string, SyncState.Mac>(State.Macs) { [MacId] = new SyncState.Mac(ThisName, ThisModel) };
			// Default display names come from SyncPlan.ChipNames. Names set through Rename then
			// replace them, but only for machines that are present.
			var names = SyncPlan.ChipNames(all.Select(p => (p.Key, p.Value.Name, p.Value.Model)));
			foreach (var (mac, name) in State.ChipNames ?? new Dictionary<string, string>())
				if (all.ContainsKey(mac)) names[mac] = name;
			// The other machines are sorted by display name with ordinal order; a machine with no
			// name sorts as the empty string, ahead of the rest.
			var others = all.Keys.Where(k => k != MacId).OrderBy(k => names.GetValueOrDefault(k) ?? "", StringComparer.Ordinal);
			// This computer is always first. A machine with no name is shown as "Computer".
			return new[] { MacId }.Concat(others).Select(k => (k, names.GetValueOrDefault(k) ?? "Computer")).ToList();
		}
	}
	/// <summary>
	/// When signed out, only this computer appears.
	/// </summary>
	public IReadOnlyList<(string Id, string Name)> Chips => IsSignedIn ? Machines : Machines.Where(m => m.Id == MacId).ToList();
	/// <summary>
	/// Requires sign-in, at least one entry whose origin is another computer, and more than one
	/// machine in the list.
	/// </summary>
	public bool ShowsMachines => IsSignedIn && State.Entries.Values.Select(e => e.Origin).OfType<string>().Any(o => o != MacId) && Machines.Count > 1;
	/// <summary>
	/// Phone ids are taken out, so this set holds computers only.
	/// </summary>
	public IReadOnlySet<string> Chosen => State.Chosen.Where(c => !IsPhone(c)).ToHashSet();

	/// <summary>
	/// True when AllDevices is true or unset. It is also true when the stored choice holds at least
	/// one phone and no computers, since such a choice would leave nothing to filter by.
	/// </summary>
	public bool ShowsAll => State.AllDevices != false || (State.Chosen.Any(IsPhone) && Chosen.Count == 0);

	/// <summary>Raised when the chosen set moves, so every open gallery re-reads it.</summary>
	public event System.Action? DevicesChanged;

	/// <summary>Back to every screenshot on every device.</summary>
	public void ChooseAll()
	{
		// The stored Chosen list is left in place; ShowsAll ignores it while the flag is true.
		State.AllDevices = true;
		Save();
		DevicesChanged?.Invoke();
	}

	/// <summary>Exactly these computers' screenshots.</summary>
	public void Choose(IReadOnlySet<string> macs)
	{
		State.AllDevices = false;
		// Choosing this computer alone is stored as an empty list, which CapturedHere reads as
		// this computer. Any other set is sorted ordinally, so the same set always saves the same
		// way.
		State.Chosen = macs.Count == 1 && macs.Contains(MacId) ? [] : macs.OrderBy(m => m, StringComparer.Ordinal).ToList();
		Save();
		DevicesChanged?.Invoke();
	}

	/// <summary>The name to show for a computer.</summary>
	public void Rename(string mac, string name)
	{
		// The name is trimmed. An empty result removes the custom name, so the default from
		// ChipNames shows again. Names longer than 30 characters are cut to 30.
		var cleaned = name.Trim();
		// Creates the map when none is stored; the assignment below puts it into State.
		var map = State.ChipNames ?? [];
		if (cleaned.Length == 0) map.Remove(mac);
		else map[mac] = cleaned.Length > 30 ? cleaned[..30] : cleaned;
		State.ChipNames = map;
		Save();
		DevicesChanged?.Invoke();
	}

	public Func<string, bool> ShowsFilter()
	{
		// Nothing to filter: every id passes.
		if (!ShowsMachines || ShowsAll) return _ => true;
		var map = State.Entries;
		// Chosen and MacId are captured once here, so a filter made before a later Choose keeps
		// the old choice. DevicesChanged is what tells galleries to ask for a new one.
		var chosen = Chosen;
		var mac = MacId;
		return id => SyncPlan.Shows(map.GetValueOrDefault(id)?.Origin, chosen, mac);
	}

	/// <summary>One computer's name, for tagging a synced tile, or null for this one's own.</summary>
	public string? MachineName(string id)
	{
		// Null for an unknown id, an entry with no origin, or a shot made here.
		if (State.Entries.GetValueOrDefault(id)?.Origin is not { } origin || origin == MacId) return null;
		// An origin missing from Machines gives the default tuple, whose Name is null.
		return Machines.FirstOrDefault(m => m.Id == origin).Name;
	}

	/// <summary>
	/// Replaced only by Ping, and only when the present set differs from the last one.
	/// </summary>
	public IReadOnlySet<string> OthersOnline { get; private set; } = new HashSet<string>();
	/// <summary>
	/// Starts at MinValue, so the first PingDue check finds a ping due at once.
	/// </summary>
	private DateTime lastPing = DateTime.MinValue;

	/// <summary>Seconds between pings: often while others are online, more often while the window is active.</summary>
	public static double PingEvery(bool othersOnline, bool active) => othersOnline ? active ? 1 : 3 : active ? 15 : 30;

	/// <summary>
	/// Every condition must hold. For example, with others online and the window inactive, a ping
	/// is due every 3 seconds; with nobody else and the window active, every 15.
	/// </summary>
	public bool PingDue(bool active) => State.Account is not null && State.Enabled && !pinging && token() is not null && !Pause.Paused && (DateTime.UtcNow - lastPing).TotalSeconds >= PingEvery(OthersOnline.Count > 0, active);
	/// <summary>
	/// Keeps pings from overlapping. It is set in Ping and cleared in its finally block.
	/// </summary>
	private bool pinging;

	/// <summary>Asks the server whether other computers changed anything; nudges a sync if so.</summary>
	public async Task<bool> Ping()
	{
		var t = token();
		if (t is null || pinging || Pause.Paused) return false;
		pinging = true;
		// Stamped before the call, so a failed or slow ping still waits a full interval before the
		// next.
		lastPing = DateTime.UtcNow;
		try
		{
			var (status, json) = await transport.Call(new JsonObject { ["op"] = "ping", ["token"] = t, ["active"] = true }).ConfigureAwait(false);
			// A pause the server asks for is recorded, which also blocks later pings and rounds
			// until it ends.
			if (ServerPause.Holds(status)) { Pause.Fail(ServerPause.RetryAfterOf(json)); return false; }
			if (status != 200) return false;
			// Non-string entries are dropped. Listeners are told only when the set of present
			// computers actually changed.
			var current = (json["present"] as JsonArray ?? []).Select(x => (string?)x).OfType<string>().ToHashSet();
			if (!current.SetEquals(OthersOnline)) { OthersOnline = current; StatusChanged?.Invoke(); }
			// A missing revision counts as 0, which is never newer than Since.
			var rev = json["rev"] is JsonValue rv && rv.TryGetValue<int>(out var r) ? r : 0;
			var machines = (json["macs"] as JsonArray ?? []).Select(x => (string?)x).OfType<string>().Where(m => m != MacId);
			// A round is asked for at once when the server's revision has passed Since, or when it
			// lists a computer that State.Macs does not know yet, so that Pull refreshes the
			// names.
			if (rev > State.Since || !machines.All(State.Macs.ContainsKey))
			{
				Log("sync: something new from another computer, syncing now");
				NudgeAsked(0);
				return true;
			}
			return false;
		}
		catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException) { return false; }
		finally { pinging = false; }
	}

	/// <summary>
	/// Raised by Set, by the Settle timer, by Ping and by Push progress. Settle runs on the default
	/// scheduler and the awaits here use ConfigureAwait(false), so handlers can be called from a
	/// background thread.
	/// </summary>
	public event System.Action? StatusChanged;

	/// <summary>
	/// Guards running and again in Run, and keeps Save calls from writing the state file at the
	/// same time.
	/// </summary>
	private readonly object gate = new();
	/// <summary>
	/// running marks a round in progress. fullNext starts true, so the first Pull asks from
	/// revision 0 and re-sends shots the server does not list. again records that another round was
	/// asked for.
	/// </summary>
	private bool running, fullNext = true, again;

	/// <summary>
	/// The delay in seconds passed to NudgeAsked after a local save while other computers are
	/// online.
	/// </summary>
	public const double EditPause = 1.5;

	/// <summary>
	/// Replaced as a whole by Adopt with fresh set and by Disconnect.
	/// </summary>
	public SyncState State { get; private set; }

	/// <summary>The address this computer opens to watch its own copy of the gallery.</summary>
	public string? LiveUrl { get; private set; }

	public string StatusLine => Stands.StatusLine;
	public string CardLine => Stands.CardLine;

	/// <summary>Everything the card and the status line show, as it is shown now.</summary>
	public Standing Stands => new(Shown, ShownProgress, SyncedCount, Machines.Count(m => !IsPhone(m.Id)), ShownWhy, Cloud, OverFreeLine, IdleSince is not null)
	{
		// Set here because AllowanceUsed is not part of Standing's positional list.
		AllowanceUsed = Allowance.Used,
	};

	public const string Pitch = "Back up, sync and share your screenshots";
	public const string PitchLong = "Back up your screenshots, use them on any computer, and share them with your team";
	public const string NotSyncedLine = "Not synced · click to switch";

	/// <summary>
	/// The number of shots handed to each DownloadSome call.
	/// </summary>
	public const int DownloadBatch = 20;

	/// <summary>
	/// Its directory also holds the Base copies and the Incoming staging folder.
	/// </summary>
	private readonly string stateFile;
	private readonly ISyncTransport transport;
	private readonly ISyncHost host;
	/// <summary>
	/// Read again at every use. setToken(null) clears it on Disconnect and after a 401.
	/// </summary>
	private readonly Func<string?> token;
	private readonly System.Action<string?> setToken;
	/// <summary>
	/// Saved by Set when a round starts, so Shown and ShownWhy can keep showing the earlier status
	/// during a quick round.
	/// </summary>
	private string? whyBefore;
	private Status statusBefore = Status.Idle;
	/// <summary>
	/// Ids whose cloud canvas changed while an edit here was pending. Pull adds them, and
	/// DownloadSome removes each one as it tries a mark-by-mark merge.
	/// </summary>
	private readonly HashSet<string> laterHere = new();
	/// <summary>
	/// A cache from path to size, write time and hash. An entry is reused only while both size and
	/// write time still match the file.
	/// </summary>
	private readonly Dictionary<string, (long Size, DateTime At, string Hash)> hashes = new();

	/// <summary>
	/// Raised with the ids another computer added to rail.archived, and that computer's name.
	/// </summary>
	public event System.Action<IReadOnlyList<string>, string>? ArchivedElsewhere;

	public string MacId { get; }
	public Status Now { get; private set; }
	public string? Why { get; private set; }
	public (int Done, int Total)? Progress { get; private set; }

	/// <summary>
	/// Receives a delay in seconds; 0 asks for a round at once.
	/// </summary>
	public System.Action<double> NudgeAsked { get; set; } = _ => { };
	public System.Action<string> Log { get; set; } = _ => { };
	/// <summary>
	/// Ids for which this returns true are never marked, scanned or synced.
	/// </summary>
	public Func<string, bool> KeptOut { get; set; } = _ => false;
	public ServerPause Pause { get; set; } = new();
	public UploadAllowance Allowance { get; set; } = new();
	/// <summary>
	/// The clock for round timing and for merged entries' stamps; the other stamps here use
	/// DateTime.UtcNow directly.
	/// </summary>
	public Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;
	public string ThisName { get; set; } = "PC";
	public string ThisModel { get; set; } = "Windows";

	public SyncClient(string macId, string stateFile, ISyncTransport transport, ISyncHost host, Func<string?> token, System.Action<string?> setToken)
	{
		MacId = macId;
		this.stateFile = stateFile;
		this.transport = transport;
		this.host = host;
		this.token = token;
		this.setToken = setToken;
		// A missing state file is passed to SyncState.Parse as null.
		State = SyncState.Parse(File.Exists(stateFile) ? File.ReadAllText(stateFile) : null);
		// The starting status comes from the saved state alone, without any network call.
		Now = State.Account is null ? Status.SignedOut : State.Enabled ? Status.Idle : Status.Off;
	}

	/// <summary>
	/// The directory that holds stateFile; the null-forgiving operator relies on stateFile being a
	/// path inside a directory.
	/// </summary>
	private string Folder => Path.GetDirectoryName(stateFile)!;
	private string BaseFolder => Path.Combine(Folder, "Base");
	public bool AgainSoon => again;
	/// <summary>
	/// Set when Run stops because of a server pause, and reset at the start of the next round.
	/// </summary>
	public bool RetrySoon { get; private set; }
	public TimeSpan RetryIn => Pause.Left;

	private void Set(Status s, string? why = null)
	{
		var was = Now;
		// On entering a round, the previous status and reason are saved and the round's start is
		// stamped.
		if (s == Status.Syncing && was != Status.Syncing)
		{
			statusBefore = was;
			whyBefore = Why;
			RoundBegan = UtcNow();
		}
		// A round that ends less than QuietFor (1.5 s) after it began counts as quick.
		var quick = was == Status.Syncing && RoundBegan is { } began && UtcNow() - began < QuietFor;
		Now = s;
		Why = why;
		// Only a slow round that ends in Idle starts the settle window. A round that lasted 0.4 s
		// stays hidden behind Shown and goes straight back to "Fully synced", because IdleSince is
		// cleared.
		if (s == Status.Idle && was != Status.Idle && !quick) Settle();
		else if (s != Status.Idle || quick) IdleSince = null;
		StatusChanged?.Invoke();
	}

	/// <summary>
	/// Set when a round starts; Set and Shown use it to tell quick rounds apart.
	/// </summary>
	public DateTime? RoundBegan { get; private set; }

	/// <summary>A round that ends quickly keeps showing what was shown before it.</summary>
	public Status Shown => Now == Status.Syncing && RoundBegan is { } began && UtcNow() - began < QuietFor
		? statusBefore != Status.Syncing ? statusBefore : Status.Idle
		: Now;

	/// <summary>
	/// The reason follows whichever status is shown: the saved one during a quick round, the
	/// current one otherwise.
	/// </summary>
	private string? ShownWhy => Shown != Now ? whyBefore : Why;

	/// <summary>
	/// Progress appears only while syncing is actually shown.
	/// </summary>
	public (int Done, int Total)? ShownProgress => Shown != Status.Syncing ? null : Progress;

	/// <summary>
	/// Non-null during the settle window, which makes the Standing show the count instead of "Fully
	/// synced".
	/// </summary>
	public DateTime? IdleSince { get; private set; }

	private void Settle()
	{
		// This stamp identifies the window, so a timer left over from an older window does
		// nothing.
		var at = DateTime.UtcNow;
		IdleSince = at;
		// After SettleAfter (4 s by default), the window is cleared, but only if no later Settle
		// or other clearing has changed the stamp in the meantime.
		Task.Delay(SettleAfter).ContinueWith(_ =>
		{
			if (IdleSince != at) return;
			IdleSince = null;
			StatusChanged?.Invoke();
		}, TaskScheduler.Default);
	}

	/// <summary>
	/// Ends the settle window at once; the next status change stops the pending timer from doing
	/// anything.
	/// </summary>
	public void SettleNow()
	{
		IdleSince = null;
		StatusChanged?.Invoke();
	}

	public void Save()
	{
		lock (gate)
		{
			Directory.CreateDirectory(Folder);
			// The state is written to a .tmp file first and then moved over the state file, so it
			// is replaced in one move rather than rewritten in place.
			var tmp = stateFile + ".tmp";
			File.WriteAllText(tmp, State.ToJson());
			File.Move(tmp, stateFile, true);
		}
	}

	/// <summary>
	/// Needs both a stored account and a current token.
	/// </summary>
	public bool IsSignedIn => State.Account is not null && token() is not null;

	/// <summary>
	/// Counts every entry not marked deleted, including Absent ones that have no folder here.
	/// </summary>
	public int SyncedCount => State.Entries.Values.Count(e => !e.Deleted);

	public void Adopt(GoogleAuth.Account account, bool fresh)
	{
		// A fresh sign-in drops all earlier entries, revisions and names.
		if (fresh) State = new SyncState();
		State.Account = account;
		// Every folder on disk that is not yet known is marked dirty, so the next round uploads
		// it.
		MarkAllLocal();
		Save();
		Set(State.Enabled ? Status.Idle : Status.Off);
	}

	private void MarkAllLocal()
	{
		// Existing entries are left alone. New ones take the canvas write time as their stamp.
		foreach (var (id, at) in Entries())
			if (!State.Entries.ContainsKey(id))
				State.Entries[id] = new SyncPlan.Local { At = SyncText.Iso(at), Dirty = true };
	}

	public void SetEnabled(bool on)
	{
		State.Enabled = on;
		// Turning sync back on picks up folders made while it was off.
		if (on) MarkAllLocal();
		Save();
		Set(on ? Status.Idle : Status.Off);
	}

	public async Task Disconnect(bool removeOthers)
	{
		var t = token();
		if (t is not null)
		{
			// The logout is sent if possible; only an HttpRequestException is ignored, so other
			// failures stop the disconnect before anything local is cleared.
			try { await transport.Call(new JsonObject { ["op"] = "logout", ["token"] = t }).ConfigureAwait(false); }
			catch (HttpRequestException) { }
		}
		// When asked, shots that came from other computers go to the Trash; this computer's own
		// shots stay.
		if (removeOthers)
			foreach (var (id, local) in State.Entries.ToList())
				if (local.Origin is not null && local.Origin != MacId) host.Trash(id);
		setToken(null);
		// The state is reset only after the cloud call and the trashing.
		State = new SyncState();
		Save();
		Set(Status.SignedOut);
	}

	public async Task WipeCloud()
	{
		var t = token();
		if (t is null) return;
		var (status, _) = await transport.Call(new JsonObject { ["op"] = "wipe", ["token"] = t }).ConfigureAwait(false);
		// Anything but 204 throws, leaving the local state as it was.
		if (status != 204) throw new SyncException(status, null);
		State.Since = 0;
		// Every entry loses its revision and file list and stops being dirty, and Since goes back
		// to 0. The entries remain, so SyncedCount still counts them. Sync is then turned off.
		foreach (var id in State.Entries.Keys.ToList())
			State.Entries[id] = State.Entries[id] with { Rev = 0, Files = new Dictionary<string, string>(), Dirty = false };
		State.Enabled = false;
		Save();
		Set(Status.Off);
	}

	public void Saved(string id)
	{
		if (State.Account is null || KeptOut(id)) return;
		// A new entry starts with the current time.
		var local = State.Entries.GetValueOrDefault(id) ?? new SyncPlan.Local { At = SyncText.Iso(DateTime.UtcNow) };
		// Saving brings back an entry that was deleted or Absent, and marks it to upload.
		State.Entries[id] = local with { At = SyncText.Iso(DateTime.UtcNow), Dirty = true, Deleted = false, Absent = false };
		Save();
		// Only while another computer is online is a round asked for, after EditPause (1.5 s);
		// otherwise no nudge is sent.
		if (OthersOnline.Count > 0) NudgeAsked(EditPause);
	}

	public void Deleted(string id)
	{
		// An id with no entry was never synced, so there is nothing to tell the cloud.
		if (State.Account is null || !State.Entries.TryGetValue(id, out var local)) return;
		State.Entries[id] = local with { At = SyncText.Iso(DateTime.UtcNow), Dirty = true, Deleted = true };
		Save();
		// A delete is nudged after 1 second while others are online.
		if (OthersOnline.Count > 0) NudgeAsked(1);
	}

	/// <summary>A new capture here must stay visible: if this computer is filtered out, show only it.</summary>
	public void CapturedHere()
	{
		if (!ShowsMachines || ShowsAll) return;
		// An empty Chosen stands for this computer alone.
		var shown = Chosen.Count != 0 ? Chosen : new HashSet<string> { MacId };
		// Switches the filter to this computer only when it is not already shown.
		if (!shown.Contains(MacId)) Choose(new HashSet<string> { MacId });
	}

	/// <summary>
	/// Makes the next Pull ask from revision 0 and re-send shots the server lacks.
	/// </summary>
	public void FullNext() => fullNext = true;

	/// <summary>
	/// One round: what is new in the cloud comes down, then what changed here goes up. A round asked
	/// for while one runs is left to <see cref="AgainSoon"/>; a server that asks for a pause sets
	/// <see cref="RetrySoon"/>.
	/// </summary>
	public async Task Run()
	{
		lock (gate)
		{
			// A caller arriving while a round runs only sets again and returns at once.
			if (running) { again = true; return; }
			running = true;
		}
		try
		{
			var t = token();
			// Without an account or a token, the status becomes SignedOut and nothing is sent.
			if (State.Account is null || t is null) { Set(Status.SignedOut); return; }
			if (!State.Enabled) { Set(Status.Off); return; }
			RetrySoon = false;
			// During a server pause no round is tried, and RetrySoon tells the scheduler to come
			// back.
			if (Pause.Paused) { RetrySoon = true; return; }
			// Cleared before the round, so only requests made during it, or stale and changed
			// commits, ask for another.
			again = false;
			Progress = null;
			Set(Status.Syncing);
			try
			{
				// Pull goes first, so entries carry the cloud's newest revisions as bases for
				// commits, and edits made on both sides are found before anything goes up.
				await Pull(t).ConfigureAwait(false);
				await Push(t).ConfigureAwait(false);
				Pause.Succeeded();
				Progress = null;
				Set(Status.Idle);
			}
			catch (SyncException e)
			{
				Progress = null;
				Log($"sync: the round stopped ({e.Message})");
				// A 401 drops the token and signs out, which stops later rounds until the user
				// signs in again.
				if (e.StatusCode == 401)
				{
					setToken(null);
					Set(Status.SignedOut);
				}
				else if (e.StatusCode == 507) Set(Status.Failed, "Cloud storage is full. Make room or upgrade to keep syncing");
				else if (ServerPause.Holds(e.StatusCode))
				{
					// The pause the server asked for is recorded, and the retry flag is set.
					Pause.Fail(e.RetryAfter);
					RetrySoon = true;
					Set(Status.Failed);
				}
				else Set(Status.Failed);
			}
			catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
			{
				Progress = null;
				Log($"sync: offline ({e.GetType().Name})");
				// Network failures and timeouts show as offline rather than failed.
				Set(Status.Offline);
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException)
			{
				Progress = null;
				// Disk errors in the history folders stop the round with a failure shown.
				Log($"sync: a file here could not be read or written ({e.Message})");
				Set(Status.Failed);
			}
		}
		finally
		{
			// Cleared under the lock even when an unexpected exception leaves the round.
			lock (gate) running = false;
		}
	}

	private static void Check(int status, JsonObject? json = null)
	{
		// Only 200 and 204 pass. Any other status throws, carrying any retry-after found in the
		// body.
		if (status is not (200 or 204)) throw new SyncException(status, ServerPause.RetryAfterOf(json));
	}

	private IEnumerable<(string Id, DateTime At)> Entries()
	{
		// Yields lazily, so each enumeration scans the disk again. Only subfolders that hold
		// canvas.json and are not kept out count, timed by that file's write time.
		if (!Directory.Exists(host.HistoryFolder)) yield break;
		foreach (var dir in Directory.GetDirectories(host.HistoryFolder))
		{
			var canvas = Path.Combine(dir, "canvas.json");
			if (File.Exists(canvas) && !KeptOut(Path.GetFileName(dir)))
				yield return (Path.GetFileName(dir), File.GetLastWriteTimeUtc(canvas));
		}
	}

	private CanvasFile? Canvas(string id)
	{
		var path = Path.Combine(host.HistoryFolder, id, "canvas.json");
		try
		{
			// An unreadable or malformed canvas gives null instead of an exception.
			return File.Exists(path) ? CanvasFile.Parse(File.ReadAllText(path), null) : null;
		}
		catch (Exception e) when (e is IOException or JsonException or InvalidOperationException or FormatException or NullReferenceException or InvalidCastException)
		{
			return null;
		}
	}

	private static SyncPlan.Remote? RemoteOf(JsonObject j)
	{
		var id = j["id"]?.GetValue<string>();
		// An entry without an id, or with a revision that is not an int, is rejected.
		if (id is null || j["rev"] is not JsonValue rv || !rv.TryGetValue<int>(out var rev)) return null;
		// Ids and file names must pass SafeName, since they become paths under the history and
		// staging folders.
		if (!SafeName.Id(id)) return null;
		var files = j["files"] is JsonObject f
			? f.ToDictionary(p => p.Key, p => p.Value?.GetValue<string>() ?? "")
			: new Dictionary<string, string>();
		if (!files.Keys.All(SafeName.File)) return null;
		// Older entries carry the origin as "mac"; with neither field present, the origin is
		// empty. A null file hash becomes the empty string.
		var origin = j["origin"]?.GetValue<string>() ?? j["mac"]?.GetValue<string>() ?? "";
		return new SyncPlan.Remote(id, rev, j["at"]?.GetValue<string>() ?? "", origin, j["deleted"]?.GetValue<bool>() ?? false, files);
	}

	private async Task Pull(string t)
	{
		// Read once. fullNext is cleared only at the end of a full pass, so a round that fails
		// part way tries a full pull again.
		var full = fullNext;
		var (status, json) = await transport.Call(new JsonObject { ["op"] = "pull", ["since"] = full ? 0 : State.Since, ["token"] = t }).ConfigureAwait(false);
		Check(status, json);
		// On restart, every entry forgets its revision and files, so the steps below judge them
		// afresh.
		if (json["restart"]?.GetValue<bool>() ?? false)
			foreach (var id in State.Entries.Keys.ToList())
				State.Entries[id] = State.Entries[id] with { Rev = 0, Files = new Dictionary<string, string>() };
		// The whole map of computers is replaced by the server's list.
		if (json["macs"] is JsonObject macs)
			State.Macs = macs.ToDictionary(p => p.Key, p => new SyncState.Mac(p.Value?["name"]?.GetValue<string>() ?? "Computer", p.Value?["model"]?.GetValue<string>() ?? ""));
		if (json["bytes"] is JsonValue b && b.TryGetValue<long>(out var bytes)) State.Bytes = bytes;
		var live = (string?)json["live"];
		if (!string.IsNullOrEmpty(live)) LiveUrl = live;
		if (json["quota"] is JsonValue q && q.TryGetValue<long>(out var quota)) State.Quota = quota;
		if (json["cloud"] is JsonObject cloud) Cloud = CloudRoom.From(cloud);
		// Without a revision in the response, Since stays as it was.
		var rev = json["rev"] is JsonValue rv && rv.TryGetValue<int>(out var r) ? r : State.Since;
		var entries = (json["entries"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
		// Preferences are applied before the entries.
		ApplyPrefs(json["prefs"] as JsonObject ?? new JsonObject());
		var fetch = new List<(SyncPlan.Remote, bool)>();
		var changed = new List<string>();
		// The ids that have a folder here right now.
		var here = Entries().Select(e => e.Id).ToHashSet();
		var kept = KeptCounts();
		var evicted = 0;

		foreach (var j in entries)
		{
			if (RemoteOf(j) is not { } remote) continue;
			var meta = j["meta"] as JsonObject ?? new JsonObject();
			// A null origin means the shot was made on this computer.
			var origin = remote.Mac == MacId ? null : remote.Mac;
			var created = meta["created"]?.GetValue<string>() ?? remote.At;
			var firstShot = meta["firstShot"]?.GetValue<string>();
			// Once an origin has at least FirstFill (100) shots kept here, a remote shot from it
			// is wanted only if it was created after the oldest kept one, compared as ISO strings
			// in ordinal order. A shot whose first shot the host holds is always wanted.
			var wanted = (firstShot is null || !host.Held.Contains(firstShot)) && kept.TryGetValue(origin ?? "", out var count) && count.Count >= FirstFill
				? string.CompareOrdinal(created, count.Oldest) > 0
				: true;

			// An edit here that matches what the cloud already has is no longer pending.
			if (State.Entries.TryGetValue(remote.Id, out var mine) && mine.Dirty && !mine.Deleted && mine.Files.TryGetValue("canvas.json", out var sent))
			{
				// sent is the canvas hash this entry last recorded; the content key also catches
				// bytes that differ but carry the same content.
				var path = Path.Combine(host.HistoryFolder, remote.Id, "canvas.json");
				if (File.Exists(path))
				{
					var onDisk = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
					if (SyncText.Sha(onDisk) == sent || mine.Content is not null && ContentKey.Of(Encoding.UTF8.GetString(onDisk)) == mine.Content)
						State.Entries[remote.Id] = mine with { Dirty = false };
				}
			}

			// A shot the server evicted is never downloaded. If it is here, it stays and takes the
			// new revision; if not, it is recorded as Absent.
			if (j["evicted"] is JsonValue ev && ev.TryGetValue<string>(out _))
			{
				var local = State.Entries.GetValueOrDefault(remote.Id);
				if (here.Contains(remote.Id) && local is not null) State.Entries[remote.Id] = local with { Rev = remote.Rev, Absent = false };
				else if (here.Contains(remote.Id)) State.Entries[remote.Id] = new SyncPlan.Local { Rev = remote.Rev, At = remote.At, Origin = origin };
				else State.Entries[remote.Id] = new SyncPlan.Local { Rev = remote.Rev, At = remote.At, Origin = origin, Absent = true };
				evicted++;
				continue;
			}

			var x = State.Entries.GetValueOrDefault(remote.Id);
			// SyncPlan.StepFor decides what happens to each entry, from the local record, whether
			// the folder is here, the remote data and whether the shot is wanted.
			var step = SyncPlan.StepFor(x, here.Contains(remote.Id), remote, wanted);
			// Each planned download of a shot not here counts toward kept at once, so the
			// FirstFill limit also holds inside this pull: an origin at 99 that gets two downloads
			// reaches 101, and later entries from it must be newer than the oldest.
			if (step == SyncPlan.Step.Download && !here.Contains(remote.Id))
			{
				var key = origin ?? "";
				var was = kept.TryGetValue(key, out var k) ? k : (Count: 0, Oldest: created);
				kept[key] = (was.Count + 1, string.CompareOrdinal(created, was.Oldest) < 0 ? created : was.Oldest);
			}
			switch (step)
			{
				// The local record takes the cloud's revision and files without touching the disk.
				case SyncPlan.Step.Note:
					State.Entries[remote.Id] = x! with { Rev = remote.Rev, Files = remote.Files };
					break;
				// Recorded from the cloud data as Absent; nothing is downloaded.
				case SyncPlan.Step.Skip:
					State.Entries[remote.Id] = new SyncPlan.Local { Rev = remote.Rev, Files = remote.Files, At = remote.At, Deleted = remote.Deleted, Origin = origin ?? x?.Origin, Absent = true };
					break;
				case SyncPlan.Step.Push:
					// If the cloud's canvas changed too and a base copy exists, it is fetched for
					// a merge. Otherwise only the revision is taken, so the pending commit builds
					// on it.
					if (RemoteChangedMarks(remote, x))
					{
						fetch.Add((remote, true));
						laterHere.Add(remote.Id);
					}
					else State.Entries[remote.Id] = x! with { Rev = remote.Rev };
					break;
				// The local folder goes to the Trash and the entry is kept as deleted.
				case SyncPlan.Step.TrashLocal:
					host.Trash(remote.Id);
					State.Entries[remote.Id] = new SyncPlan.Local { Rev = remote.Rev, At = remote.At, Deleted = true, Origin = origin ?? x?.Origin };
					changed.Add(remote.Id);
					break;
				case SyncPlan.Step.Download:
					fetch.Add((remote, false));
					break;
				// The folder is fetched with the replace flag, so DownloadSome trashes the copy
				// here first.
				case SyncPlan.Step.TrashLocalThenDownload:
					fetch.Add((remote, true));
					break;
			}
			// A share link from the cloud is taken only when the host has none for that first
			// shot.
			if (meta["share"] is JsonObject share && firstShot is not null && ShareLink.FromJson(share) is { } link && host.Link(firstShot) is null)
				host.AdoptLink(firstShot, link);
			// When the cloud sends an explicit origin, it overrides whatever the step above
			// stored.
			if (State.Entries.TryGetValue(remote.Id, out var now) && j["origin"] is not null)
				State.Entries[remote.Id] = now with { Origin = origin };
		}

		if (evicted > 0) Log($"sync: {evicted} older screenshot{(evicted == 1 ? "" : "s")} left the full cloud; kept here");
		// Downloaded ids join the trashed ones in the Changed call below.
		if (fetch.Count > 0) changed.AddRange(await Download(fetch, t).ConfigureAwait(false));

		if (full)
		{
			// Shots here the server has never listed go up again.
			var listed = entries.Select(e => e["id"]?.GetValue<string>()).OfType<string>().ToHashSet();
			var missing = 0;
			foreach (var (id, at) in Entries())
			{
				if (listed.Contains(id)) continue;
				var local = State.Entries.GetValueOrDefault(id);
				// Pending changes and deletions go up anyway through Push.
				if (local is { Dirty: true } or { Deleted: true }) continue;
				// Shots from other computers are theirs to send.
				if (local?.Origin is { } o && o != MacId) continue;
				// Revision 0 with dirty set makes Push commit the shot as new.
				State.Entries[id] = (local ?? new SyncPlan.Local { At = SyncText.Iso(at) }) with { Dirty = true, Absent = false, Rev = 0 };
				missing++;
			}
			if (missing > 0) Log($"sync: {missing} screenshot(s) the server lacked, sending now");
			fullNext = false;
		}
		// Since advances only after the whole pull worked.
		State.Since = rev;
		Save();
		if (changed.Count > 0) host.Changed(changed);
	}

	/// <summary>Per origin ("" for this computer): how many shots are kept here and the oldest one's creation time.</summary>
	private Dictionary<string, (int Count, string Oldest)> KeptCounts()
	{
		var counts = new Dictionary<string, (int Count, string Oldest)>();
		foreach (var (id, _) in Entries())
		{
			var origin = State.Entries.GetValueOrDefault(id)?.Origin;
			var key = origin is not null && origin != MacId ? origin : "";
			// An unreadable canvas gives "", which is smaller than any ISO string in ordinal order
			// and so becomes the Oldest of its origin.
			var created = Canvas(id) is { } canvas ? SyncText.Iso(canvas.CreatedUtc) : "";
			// The first shot seen for an origin starts its own creation time as Oldest.
			var was = counts.TryGetValue(key, out var c) ? c : (Count: 0, Oldest: created);
			counts[key] = (was.Count + 1, string.CompareOrdinal(created, was.Oldest) < 0 ? created : was.Oldest);
		}
		return counts;
	}

	private void KeepBase(string id, string canvas)
	{
		// Keeps the canvas last agreed with the cloud, which MergeMarks uses as the common
		// ancestor.
		Directory.CreateDirectory(BaseFolder);
		File.WriteAllText(Path.Combine(BaseFolder, id + ".json"), canvas);
	}

	private string? BaseOf(string id)
	{
		var path = Path.Combine(BaseFolder, id + ".json");
		return File.Exists(path) ? File.ReadAllText(path) : null;
	}

	/// <summary>
	/// True when both sides are alive, the cloud's canvas hash differs from the one recorded here,
	/// and a base copy exists to merge against.
	/// </summary>
	private bool RemoteChangedMarks(SyncPlan.Remote r, SyncPlan.Local? local) =>
		local is not null && !local.Deleted && !r.Deleted
		&& r.Files.TryGetValue("canvas.json", out var hash) && hash != local.Files.GetValueOrDefault("canvas.json")
		&& BaseOf(r.Id) is not null;

	private bool MergeMarks(string id, string? theirs, string dir)
	{
		try
		{
			var common = BaseOf(id);
			var path = Path.Combine(host.HistoryFolder, id, "canvas.json");
			// A merge needs their canvas, the base copy and the local canvas; without any of them,
			// it is declined.
			if (theirs is null || common is null || !File.Exists(path)) return false;
			var them = CanvasFile.Parse(theirs, null);
			var mine = CanvasFile.Parse(File.ReadAllText(path), null);
			var before = CanvasFile.Parse(common, null);
			// Both sides must hold the same set of shot ids; otherwise no mark-by-mark merge is
			// tried.
			if (!them.Markup.Shots.Select(s => s.Id).ToHashSet().SetEquals(mine.Markup.Shots.Select(s => s.Id))) return false;
			// A three-way merge of the markup, with the base as the common ancestor.
			var merged = MarkupMerge.Merge(before.Markup, mine.Markup, them.Markup, null);
			// The result is written into the staging folder, keeping their canvas fields and using
			// the merged markup.
			File.WriteAllText(Path.Combine(dir, "canvas.json"), (them with { Markup = merged }).ToJson());
			Log($"sync: a shot changed on both computers at once: merged mark by mark ({merged.Items.Count} marks)");
			return true;
		}
		catch (Exception e) when (e is IOException or JsonException or InvalidOperationException or FormatException or NullReferenceException or InvalidCastException)
		{
			return false;
		}
	}

	private async Task<List<string>> Download(List<(SyncPlan.Remote, bool)> list, string t)
	{
		// With 45 items, this makes three calls of 20, 20 and 5.
		var done = new List<string>();
		for (var at = 0; at < list.Count; at += DownloadBatch)
			done.AddRange(await DownloadSome(list, at, Math.Min(DownloadBatch, list.Count - at), t).ConfigureAwait(false));
		if (done.Count > 0) Log($"sync: {done.Count} from other computers");
		return done;
	}

	/// <summary>
	/// Shots <paramref name="at"/> to <paramref name="at"/> + <paramref name="count"/> of the list brought
	/// down: the files not here already are asked for, fetched and checked against their hashes, then
	/// put in the history, the canvas last. One marked to replace a copy here has that copy merged
	/// mark by mark when it changed here too, or put in the Trash first. A shot that cannot come
	/// whole waits for the next round. The ids that came in.
	/// </summary>
	private async Task<List<string>> DownloadSome(List<(SyncPlan.Remote Remote, bool Replace)> list, int at, int count, string t)
	{
		var some = list.GetRange(at, count);
		// A file already in the history whose hash matches needs no download; the hash cache
		// avoids reading it again.
		bool Reusable(string id, string name, string hash) => Hashed(Path.Combine(host.HistoryFolder, id, name)) is { } h && h.Hash == hash;
		// Duplicate hashes are asked for once.
		var wanted = some.SelectMany(s => s.Remote.Files.Where(f => !Reusable(s.Remote.Id, f.Key, f.Value)).Select(f => f.Value))
			.Distinct().ToList();

		var urls = new Dictionary<string, string>();
		// Asked for in groups of at most 300 hashes per download call. A hash with no returned
		// address simply stays unfetched.
		foreach (var chunk in wanted.Chunk(300))
		{
			var (status, json) = await transport.Call(new JsonObject
			{
				["op"] = "download",
				["token"] = t,
				["hashes"] = new JsonArray(chunk.Select(h => (JsonNode?)h).ToArray()),
			}).ConfigureAwait(false);
			Check(status, json);
			foreach (var (hash, url) in json["urls"] as JsonObject ?? new JsonObject())
				if (url is JsonValue v && v.TryGetValue<string>(out var u)) urls[hash] = u;
		}

		var fetched = new Dictionary<string, byte[]>();
		// At most four fetches run at once.
		using (var lanes = new SemaphoreSlim(4))
		{
			var got = await Task.WhenAll(urls.Select(async p =>
			{
				await lanes.WaitAsync().ConfigureAwait(false);
				try
				{
					var data = await transport.Get(p.Value).ConfigureAwait(false);
					// Bytes whose hash does not match are dropped as if nothing arrived.
					return (Hash: p.Key, Data: data is not null && SyncText.Sha(data) == p.Key ? data : null);
				}
				catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
				{
					return (Hash: p.Key, Data: (byte[]?)null);
				}
				finally
				{
					lanes.Release();
				}
			})).ConfigureAwait(false);
			foreach (var (hash, data) in got)
				if (data is not null) fetched[hash] = data;
		}

		var staging = Path.Combine(Folder, "Incoming");
		var done = new List<string>();
		foreach (var (remote, replace) in some)
		{
			var id = remote.Id;
			var dir = Path.Combine(staging, id);
			var final = Path.Combine(host.HistoryFolder, id);
			try
			{
				// A leftover staging folder from an earlier try is cleared first.
				if (Directory.Exists(dir)) Directory.Delete(dir, true);
				Directory.CreateDirectory(dir);
				var whole = true;
				// Each file comes from the fetched bytes or is copied from the copy here. The
				// first file found in neither place ends the shot.
				foreach (var (name, hash) in remote.Files)
				{
					var target = Path.Combine(dir, name);
					if (fetched.TryGetValue(hash, out var bytes)) await File.WriteAllBytesAsync(target, bytes).ConfigureAwait(false);
					else if (Reusable(id, name, hash)) File.Copy(Path.Combine(final, name), target, true);
					else { whole = false; break; }
				}
				if (!whole)
				{
					Log($"sync: {id} could not come whole this round; trying again next round");
					Directory.Delete(dir, true);
					continue;
				}

				var theirs = File.Exists(Path.Combine(dir, "canvas.json")) ? await File.ReadAllTextAsync(Path.Combine(dir, "canvas.json")).ConfigureAwait(false) : null;
				var local = State.Entries.GetValueOrDefault(id);
				var merged = false;
				// Removing the id also means a later round does not try to merge it again unless
				// Pull marks it anew.
				if (replace && laterHere.Remove(id))
				{
					// Changed here and there: merged mark by mark, and the merge goes up; a shot that will not merge keeps this change, which goes up over the cloud's.
					merged = MergeMarks(id, theirs, dir);
					if (!merged)
					{
						Directory.Delete(dir, true);
						// The cloud's revision is taken, so the pending commit here builds on it.
						if (local is not null) State.Entries[id] = local with { Rev = remote.Rev };
						continue;
					}
				}
				else if (replace && Directory.Exists(final))
				{
					// The old folder goes to the Trash before the new files move in.
					host.Trash(id);
				}

				Directory.CreateDirectory(final);
				// canvas.json moves last, so Entries, which needs a canvas, never sees a folder
				// whose images are still missing.
				foreach (var name in remote.Files.Keys.OrderBy(n => n == "canvas.json" ? 1 : 0))
				{
					var to = Path.Combine(final, name);
					File.Move(Path.Combine(dir, name), to, true);
					// Cache entries for moved files are cleared, since their contents changed.
					hashes.Remove(to);
				}
				foreach (var path in Directory.GetFiles(final))
				{
					var name = Path.GetFileName(path);
					// Stale canvas, sources and PNG files that the cloud no longer lists are
					// deleted; any other file is kept.
					if (remote.Files.ContainsKey(name) || !(name is "canvas.json" or "sources.json" || name.EndsWith(".png", StringComparison.OrdinalIgnoreCase))) continue;
					File.Delete(path);
					hashes.Remove(path);
				}
				Directory.Delete(dir, true);
				var canvasPath = Path.Combine(final, "canvas.json");
				// The canvas write time is set to the cloud stamp, except after a merge, which is
				// a new change.
				if (!merged && SyncText.Date(remote.At) is { } stamp && File.Exists(canvasPath)) File.SetLastWriteTimeUtc(canvasPath, stamp);

				string? key = null;
				if (theirs is not null)
				{
					// Their canvas becomes the base for the next merge. A content key that cannot
					// be read leaves key null.
					KeepBase(id, theirs);
					try { key = ContentKey.Of(theirs); }
					catch (Exception e) when (e is JsonException or InvalidOperationException) { }
				}
				// A merged entry stays dirty, stamped with the current time, so Push sends the
				// merge up. An own or empty origin keeps the origin that was stored here before.
				State.Entries[id] = new SyncPlan.Local
				{
					Rev = remote.Rev,
					At = merged ? SyncText.Iso(UtcNow()) : remote.At,
					Files = remote.Files,
					Origin = remote.Mac == MacId || remote.Mac.Length == 0 ? local?.Origin : remote.Mac,
					Content = key,
					Dirty = merged,
				};
				done.Add(id);
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException)
			{
				// Only this shot is skipped; its staging folder is removed by the cleanup below.
				Log($"sync: {id} could not be put in the history this round ({e.GetType().Name})");
			}
		}
		try { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
		return done;
	}

	private (string Hash, long Size)? Hashed(string path)
	{
		var info = new FileInfo(path);
		// A missing or empty file gives null, so empty files are neither uploaded nor reused.
		if (!info.Exists || info.Length == 0) return null;
		// A cached hash is reused while size and write time both match the file.
		if (hashes.TryGetValue(path, out var known) && known.Size == info.Length && known.At == info.LastWriteTimeUtc)
			return (known.Hash, known.Size);
		var hash = SyncText.Sha(File.ReadAllBytes(path));
		hashes[path] = (info.Length, info.LastWriteTimeUtc, hash);
		return (hash, info.Length);
	}

	private static bool ChangedOnDisk(string path, string hash)
	{
		try
		{
			// A missing or unreadable file counts as changed.
			return !File.Exists(path) || SyncText.Sha(File.ReadAllBytes(path)) != hash;
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			return true;
		}
	}

	private async Task Push(string t)
	{
		var dirty = State.Entries.Where(p => p.Value.Dirty).ToList();
		var prefs = LocalPrefChanges();
		// With no dirty entries and no preference changes, nothing is sent.
		if (dirty.Count == 0 && prefs.Count == 0) return;

		var read = new Dictionary<string, Dictionary<string, (string Hash, string FullPath, long Size)>>();
		foreach (var (id, local) in dirty)
		{
			// A deletion needs no files read.
			if (local.Deleted) continue;
			var dir = Path.Combine(host.HistoryFolder, id);
			// An entry without a canvas gets no file list, and the commit step below clears its
			// dirty flag.
			if (!File.Exists(Path.Combine(dir, "canvas.json"))) continue;
			var files = new Dictionary<string, (string Hash, string FullPath, long Size)>();
			foreach (var path in Directory.GetFiles(dir))
			{
				var name = Path.GetFileName(path);
				// Only the canvas, sources.json and PNG files are synced.
				if (name is "canvas.json" or "sources.json" || name.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
					if (Hashed(path) is { } h) files[name] = (h.Hash, path, h.Size);
			}
			read[id] = files;
		}

		var keys = new Dictionary<string, string>();
		var texts = new Dictionary<string, string>();
		foreach (var (id, files) in read.ToList())
		{
			// A shot whose canvas gave no hash, for example an empty file, is not read.
			if (!files.TryGetValue("canvas.json", out var canvas)) continue;
			var text = await File.ReadAllTextAsync(canvas.FullPath).ConfigureAwait(false);
			texts[id] = text;
			string key;
			try { key = ContentKey.Of(text); }
			catch (Exception bad) when (bad is JsonException or InvalidOperationException)
			{
				// Half written: nothing is sent, and it stays dirty for a round that reads it whole.
				read.Remove(id);
				dirty.RemoveAll(d => d.Key == id);
				continue;
			}
			keys[id] = key;
			// Same content as last sent, and no other file changed: nothing to upload.
			if (State.Entries.TryGetValue(id, out var e) && e.Rev > 0 && e.Content == key
				&& files.Where(f => f.Key is not ("canvas.json" or "rail.png" or "thumb.png")).All(f => e.Files.GetValueOrDefault(f.Key) == f.Value.Hash))
			{
				State.Entries[id] = e with { Dirty = false };
				read.Remove(id);
			}
		}

		// A shot with any file the daily allowance still holds back waits as a whole and stays
		// dirty.
		var waiting = read.Where(r => r.Value.Values.Any(f => Allowance.Waits(f.Hash))).Select(r => r.Key).ToHashSet();
		foreach (var id in waiting) read.Remove(id);
		var all = new Dictionary<string, (string Hash, string FullPath, long Size)>();
		// Files shared by several shots are uploaded once.
		foreach (var f in read.Values.SelectMany(x => x.Values)) all.TryAdd(f.Hash, f);
		var handled = new HashSet<string>();

		void Report()
		{
			// Counts shots whose files are all handled. With 3 shots, a first chunk covering every
			// file of 2 of them gives (2, 3).
			Progress = (read.Values.Count(files => files.Values.All(v => handled.Contains(v.Hash))), read.Count);
			StatusChanged?.Invoke();
		}

		if (read.Count > 0) Report();

		// At most 150 files per upload call.
		foreach (var chunk in all.Values.Chunk(150))
		{
			var (status, json) = await transport.Call(new JsonObject
			{
				["op"] = "upload",
				["token"] = t,
				["files"] = new JsonArray(chunk.Select(f => new JsonObject { ["hash"] = f.Hash, ["size"] = f.Size }).ToArray()),
			}).ConfigureAwait(false);
			Check(status, json);
			// Hashes the server puts off move their shots to waiting, so those shots are not
			// committed this round.
			var later = (json["later"] as JsonArray ?? new JsonArray()).Select(x => (string?)x).OfType<string>().ToHashSet();
			if (later.Count > 0)
			{
				Allowance.Later(later);
				Log($"sync: {later.Count} file(s) put off to tomorrow (the daily upload allowance)");
				foreach (var (id, _) in read.Where(r => r.Value.Values.Any(f => later.Contains(f.Hash))).ToList())
				{
					read.Remove(id);
					waiting.Add(id);
				}
			}

			var puts = new List<(string Hash, string Url, Dictionary<string, string> Headers, string FullPath)>();
			if (json["put"] is JsonObject put)
			{
				foreach (var (hash, target) in put)
				{
					// Skips deferred files and hashes that were not asked for.
					if (later.Contains(hash) || !all.TryGetValue(hash, out var file)) continue;
					if (target?["url"]?.GetValue<string>() is not { } url) continue;
					puts.Add((hash, url,
						target["headers"] is JsonObject h ? h.ToDictionary(p => p.Key, p => p.Value?.GetValue<string>() ?? "") : new Dictionary<string, string>(),
						file.FullPath));
				}
			}

			// Up to four uploads at once, with a new semaphore for each chunk.
			using var lanes = new SemaphoreSlim(4);
			var codes = await Task.WhenAll(puts.Select(async p =>
			{
				await lanes.WaitAsync().ConfigureAwait(false);
				try
				{
					var data = await File.ReadAllBytesAsync(p.FullPath).ConfigureAwait(false);
					// A file whose bytes no longer match the hash is not sent and yields 0, which
					// the check below does not count as a failure.
					return SyncText.Sha(data) != p.Hash ? 0 : await transport.Put(p.Url, p.Headers, data).ConfigureAwait(false);
				}
				finally
				{
					lanes.Release();
				}
			})).ConfigureAwait(false);
			// The first status other than 0 or 200 ends the round with a SyncException.
			var failed = codes.FirstOrDefault(c => c != 0 && c != 200);
			if (failed != 0) throw new SyncException(failed, null);
			foreach (var f in chunk) handled.Add(f.Hash);
			// With nothing deferred, the allowance record is cleared; otherwise the hashes that
			// were sent are recorded.
			if (later.Count == 0 && chunk.Length != 0) Allowance.Clear();
			else Allowance.Sent(chunk.Select(f => f.Hash).Where(h => !later.Contains(h)));
			if (read.Count > 0) Report();
		}

		var commits = new List<JsonObject>();
		foreach (var (id, local) in dirty)
		{
			if (local.Deleted)
			{
				// A deletion is committed against its revision. A shot that never reached the
				// cloud is simply forgotten here.
				if (local.Rev > 0) commits.Add(new JsonObject { ["id"] = id, ["base"] = local.Rev, ["at"] = local.At, ["deleted"] = true });
				else State.Entries.TryRemove(id, out _);
			}
			else if (!waiting.Contains(id))
			{
				// Nothing was read for this shot, so there is nothing to commit and it stops being
				// dirty.
				if (!read.TryGetValue(id, out var files) || files.Count == 0)
				{
					if (State.Entries.TryGetValue(id, out var was)) State.Entries[id] = was with { Dirty = false };
				}
				else
				{
					var meta = new JsonObject();
					if (Canvas(id) is { } canvas)
					{
						// The metadata tells other computers the creation time, group, order,
						// first shot and share link. Pull reads created and firstShot from it to
						// decide what is wanted.
						meta["created"] = SyncText.Iso(canvas.CreatedUtc);
						if (canvas.Group is { } group) meta["group"] = group;
						if (canvas.Order is { } order) meta["order"] = order;
						if (canvas.Markup.Shots.Count > 0)
						{
							var first = Markup.Uuid(canvas.Markup.Shots[0].Id);
							meta["firstShot"] = first;
							if (host.Link(first) is { } link) meta["share"] = link.ToJson();
						}
					}
					var sentFiles = new JsonObject();
					// Files are listed in ordinal order.
					foreach (var (name, f) in files.OrderBy(p => p.Key, StringComparer.Ordinal)) sentFiles[name] = f.Hash;
					commits.Add(new JsonObject { ["id"] = id, ["base"] = local.Rev, ["at"] = local.At, ["meta"] = meta, ["files"] = sentFiles, ["origin"] = local.Origin ?? MacId });
				}
			}
		}

		var firstChunk = true;
		// Commits go in batches of FirstFill (100). With no commits, one empty batch is still
		// sent, so preference changes go up.
		var batches = commits.Count != 0 ? commits.Chunk(FirstFill).ToList() : new List<JsonObject[]> { Array.Empty<JsonObject>() };
		foreach (var batch in batches)
		{
			var body = new JsonObject { ["op"] = "commit", ["token"] = t, ["entries"] = new JsonArray(batch) };
			// Preferences travel only with the first batch.
			if (firstChunk && prefs.Count > 0)
			{
				var sent = new JsonObject();
				foreach (var (key, (value, _, at)) in prefs) sent[key] = new JsonObject { ["v"] = value?.DeepClone(), ["at"] = at };
				body["prefs"] = sent;
			}
			var (status, json) = await transport.Call(body).ConfigureAwait(false);
			Check(status, json);
			var rev = json["rev"] is JsonValue rv && rv.TryGetValue<int>(out var r) ? r : 0;
			var results = json["results"] is JsonObject res
				? res.ToDictionary(x => x.Key, x => x.Value?.GetValue<string>() ?? "")
				: new Dictionary<string, string>();
			// A stale result means another computer committed first. Since is lowered to the
			// smallest stale revision so the next pull fetches that change, and another round is
			// asked for.
			var stale = results.Where(x => x.Value == "stale" && State.Entries.ContainsKey(x.Key)).Select(x => State.Entries[x.Key].Rev).ToList();
			if (stale.Count > 0)
			{
				State.Since = Math.Min(State.Since, stale.Min());
				again = true;
				Log($"sync: {stale.Count} change(s) crossed one from another computer; fetching it to settle");
			}
			foreach (var (id, result) in results)
			{
				if (result != "ok" || !State.Entries.TryGetValue(id, out var entry)) continue;
				var atSent = dirty.FirstOrDefault(d => d.Key == id).Value?.At;
				// The entry stays dirty if it was saved again during the round, which changes its
				// stamp, or if the canvas on disk no longer matches what was sent.
				var still = entry.At != atSent || read.TryGetValue(id, out var files) && files.TryGetValue("canvas.json", out var canvas) && ChangedOnDisk(canvas.FullPath, canvas.Hash);
				// Every entry in this batch that succeeded takes the revision the commit returned.
				entry = entry with { Rev = rev, Dirty = still };
				if (still) again = true;
				if (read.TryGetValue(id, out var uploaded))
				{
					entry = entry with { Files = uploaded.ToDictionary(f => f.Key, f => f.Value.Hash) };
					// The text just sent becomes the new base for merges.
					if (texts.TryGetValue(id, out var text)) KeepBase(id, text);
				}
				if (keys.TryGetValue(id, out var key)) entry = entry with { Content = key };
				State.Entries[id] = entry;
			}
			if (firstChunk)
			{
				// The sent values and stamps are recorded only after the first batch succeeded, so
				// a failure re-sends them next round.
				foreach (var (key, (_, sentJson, at)) in prefs)
				{
					State.PrefSent[key] = sentJson;
					State.PrefAt[key] = at;
				}
				prefs.Clear();
				firstChunk = false;
			}
		}
		// Saved once after all batches; an exception from any batch skips this save.
		Save();
	}

	private Dictionary<string, (JsonNode? Value, string Json, string At)> LocalPrefChanges()
	{
		var changes = new Dictionary<string, (JsonNode? Value, string Json, string At)>();
		foreach (var key in host.SyncedPrefs)
		{
			var value = host.GetPref(key);
			var json = SyncText.PrefJson(value);
			// A preference unchanged since it was last sent is left out.
			if (State.PrefSent.GetValueOrDefault(key) == json) continue;
			// If the last stamp is not earlier than now, for example 2 s ahead after a clock
			// change, the stamp becomes that last stamp plus 1 ms.
			var at = SyncText.Iso(DateTime.UtcNow);
			// Always later than the last stamp, so the cloud takes this change.
			if (State.PrefAt.TryGetValue(key, out var last) && SyncText.Date(last) is { } lastAt && string.CompareOrdinal(at, last) <= 0)
				at = SyncText.Iso(lastAt.AddMilliseconds(1));
			changes[key] = (value, json, at);
		}
		return changes;
	}

	private void ApplyPrefs(JsonObject remote)
	{
		var changed = false;
		foreach (var (key, node) in remote)
		{
			// Only preferences the host syncs, sent as objects, are looked at.
			if (!host.SyncedPrefs.Contains(key) || node is not JsonObject pref) continue;
			var at = pref["at"]?.GetValue<string>() ?? "";
			var value = pref["v"];
			var json = SyncText.PrefJson(value);
			var mac = (string?)pref["mac"];
			// The sender's name comes from the known computers, with a generic fallback.
			var from = mac is not null && State.Macs.TryGetValue(mac, out var m) ? m.Name : "another computer";
			var current = SyncText.PrefJson(host.GetPref(key));
			var sent = State.PrefSent.GetValueOrDefault(key);
			var before = Strings(host.GetPref(key));
			// A local change is one that differs from what was last sent. A list that was never
			// sent counts as changed when it already has items here.
			if (sent is not null ? sent != current : MergedLists.Contains(key) && before.Count > 0)
			{
				// Changed here too: lists merge, anything else waits for this computer's push.
				if (MergedLists.Contains(key) && value is JsonArray list)
				{
					// A three-way list merge, using the last sent list as the base, the current
					// list here and the incoming list.
					var merged = SyncPlan.MergeList(sent is null ? null : SyncText.ListFromPrefJson(sent), before, list.Select(x => x?.GetValue<string>() ?? "").ToList());
					host.SetPref(key, new JsonArray(merged.Select(x => JsonValue.Create(x)).ToArray()));
					State.PrefSent[key] = json;
					var had = State.PrefAt.GetValueOrDefault(key);
					// The later of the two stamps is kept.
					State.PrefAt[key] = string.CompareOrdinal(at, had ?? "") <= 0 ? had ?? at : at;
					NoteListChange(key, before, merged, from, true);
					changed = true;
				}
			}
			else if (SyncPlan.Takes(at, State.PrefAt.GetValueOrDefault(key)))
			{
				host.SetPref(key, value?.DeepClone());
				State.PrefSent[key] = json;
				State.PrefAt[key] = at;
				if (MergedLists.Contains(key))
				{
					NoteListChange(key, before, Strings(host.GetPref(key)), from, false);
					changed = true;
				}
				// A new rail order also needs the host to refresh.
				if (key == "rail.order") changed = true;
			}
		}
		// An empty list tells the host that preferences changed rather than any one shot.
		if (changed) host.Changed(Array.Empty<string>());
	}

	private static List<string> Strings(JsonNode? node) => node is JsonArray a
		? a.Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s : "").ToList()
		: new List<string>();

	private void NoteListChange(string key, List<string> before, List<string> after, string from, bool merged)
	{
		// Nothing is logged when the lists differ only in order or not at all.
		var (added, removed) = SyncPlan.ListChange(before, after);
		if (added.Count == 0 && removed.Count == 0) return;
		// rail.locked, and any key not named above, takes the last wording.
		var what = key switch
		{
			"rail.archived" => $"{added.Count} shot(s) archived, {removed.Count} taken out of the Archive",
			"rail.filed" => $"{added.Count} shot(s) filed in a project, {removed.Count} taken out",
			"rail.projects" => $"{added.Count} project(s) added or renamed, {removed.Count} removed",
			"rail.pinned" => $"{added.Count} pinned, {removed.Count} unpinned",
			"rail.icons" => $"{added.Count} project picture(s) set, {removed.Count} taken away",
			_ => $"{added.Count} locked, {removed.Count} unlocked",
		};
		Log($"sync: from {from}: {what}{(merged ? " (merged with changes here)" : "")}");
		// Only additions to the Archive from elsewhere raise the event.
		if (key == "rail.archived" && added.Count > 0) ArchivedElsewhere?.Invoke(added, from);
	}

	/// <summary>
	/// List preferences that merge item by item when both sides changed.
	/// </summary>
	public static readonly IReadOnlySet<string> MergedLists = new HashSet<string> { "rail.pinned", "rail.locked", "rail.archived", "rail.projects", "rail.filed", "rail.icons", "rail.routes" };
	public static readonly TimeSpan RetryAfter = ServerPause.First;
	/// <summary>
	/// Rounds shorter than this stay hidden behind the status shown before them.
	/// </summary>
	public static readonly TimeSpan QuietFor = TimeSpan.FromSeconds(1.5);
	/// <summary>
	/// Read each time Settle starts a timer.
	/// </summary>
	public static TimeSpan SettleAfter { get; set; } = TimeSpan.FromSeconds(4);

	public sealed partial class SyncException : Exception
	{
		/// <summary>
		/// The status code the server answered with; Run picks its handling from it.
		/// </summary>
		public int StatusCode { get; }
		/// <summary>
		/// A pause the server asked for, if it sent one.
		/// </summary>
		public TimeSpan? RetryAfter { get; }

		/// <summary>The server answered <paramref name="statusCode"/>; a pause it asked for comes with it.</summary>
		public SyncException(int statusCode, TimeSpan? retryAfter)
			: base($"the server said {statusCode}")
		{
			StatusCode = statusCode;
			RetryAfter = retryAfter;
		}
	}
}

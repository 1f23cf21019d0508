using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using TormeTec.App.Capture;
using TormeTec.App.History;
using TormeTec.App.Sync;
using TormeTec.Core;

namespace TormeTec.App.Plans;

/// <summary>
/// Plans inside the app: one service over the websites client, shown in
/// a page on the settings window. Every surface — the Plan pane in
/// Settings, the note, the capture document — reads the same facts from
/// here, so they can never disagree.
///
/// Signed in only: TormeTec's one server side is accounts, which exist
/// only when somebody chose to sign in. Looking up a plan and opening
/// Stripe from it are the whole of this; nothing about a capture ever
/// goes with them.
/// </summary>
static class Planning
{
  // One link. Stand-in for tests.
  public static Func<IPlanTransport> MakeTransport { get; set; } = () => new
    HttpPlanTransport(Environment.GetEnvironmentVariable("TORMETEC_PLAN_URL") ?? "https://plans.example/v1/plan");

  /// How a note's Get Pro reaches the plans: the overlay over the window.
  public static Action OpenPage { get; set; } = () => PlansOverlay.Show(null);

  public static PlanClient? Client { get; private set; }

  /// Whether the plans pane is what is being shown, so a moment has a
  /// place to be said.
  public static Func<bool> ShowsMoments { get; set; } = () => PlansOverlay.IsOpen;

  /// When is there something to say.
  public static readonly PlanNoteRules Notes = new(new PrefsNoteStore(), () => AccountKey);

  /// The note's words in the Preferences store.
  sealed class PrefsNoteStore : IPlanNoteStore
  {
    public string? Get(string key) => Prefs.Raw(key) is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    public void Set(string key, string? value) => Prefs.SetRaw(key, value is null ? null : JsonValue.Create(value));
  }

  /// Self-test runs (--autopilot) must never reach the network: a
  /// lookup fetching the plan would put a live server in front of a
  /// canned GUI check.
  static readonly bool SelfCheck = Environment.GetCommandLineArgs().Contains("--autopilot");

  /// People fetch at most thirty-minute intervals, so waking more often
  /// adds nothing.
  static System.Windows.Threading.DispatcherTimer? every;
  /// <summary>
  /// Null until the first Restart records a state.
  /// </summary>
  static bool? wasSignedIn;
  static bool hooked;

  /// Restarts the service for whoever is signed in now — called at
  /// launch, on account change and when the sync timer turns on or off.
  public static void Restart()
  {
    if (staged) return; // a stand-in stands until it is unstaged
    every?.Stop(); every = null;
    Make(MakeTransport(), () => Tok(), () => File.Exists(CacheFile) ? File.ReadAllText(CacheFile) : null,
      text => { Directory.CreateDirectory(Path.GetDirectoryName(CacheFile)!); File.WriteAllText(CacheFile, text); });
    wasSignedIn = SignedIn;
    // The Syncing handler is attached once per process and reads the current state on every call,
    // so later restarts need no new handler.
    if (!hooked)
    {
      hooked = true;
      // Only a change in the signed-in state is news here.
      Syncing.Changed += () => {
        if (staged)
        {
          return;
        }
        // Compared with the state Restart recorded, so sync changes that leave sign-in as it was
        // say nothing and fetch nothing.
        if (SignedIn == wasSignedIn) { return; }
        wasSignedIn = SignedIn;
        Say();
        if (SignedIn) { _ = Refresh(); }
      };
    }

    // The timer and the first fetch need timed sync, accounts and a running WPF application.
    // Without them the client still exists and Make has already said it.
    if (!Syncing.Timed || !Accounts.Available || Application.Current is null) { return; }
    every = new() { Interval = TimeSpan.FromMinutes(30) };
    every.Tick += (_, _) => _ = Refresh();
    every.Start();
    if (SignedIn) { _ = Refresh(); }
  }

  static string CacheFile => Path.Combine(Recents.ProfileRoot, "Sync", "plan.json");

  /// Null is how "there is nobody to look up" travels through the same
  /// client. The cache loader sits behind a boundary guard: a file gone
  /// between the check and the read is a miss, not a crash.
  static string? Tok() => Syncing.Client?.IsSignedIn == true ? TokenStore.Read(Recents.ProfileRoot) : null;

  static void Make(IPlanTransport transport, Func<string?> token, Func<string?> read, Action<string> write)
  {
    // An IOException from the cache read becomes null, the same as no cache file.
    Client = new(transport, token, () => { try { return read(); } catch (IOException) { return null; } }, write)
      { Log = AppLog.Write };
    Client.Changed += Say;
    Say();
  }

  /// Anyone else changing a fact the note reads says so the same way, or
  /// the note goes on saying what nobody has any more.
  public static void Poke() => Say();

  /// Every change recomputes the note before the panes are told: a pane
  /// reading the note must already see a plan's promise gone.
  static void Say() => Syncing.OnMain(() => { Notes.Observe(Info); Changed?.Invoke(); });

  public static event Action? Changed;

  /// What the settings window's Plan page and the note both read, and
  /// only while signed in.
  public static PlanInfo? Info => SignedIn ? Client?.Info : null;

  /// Whether somebody is signed in; a staged run says what it was staged with.
  public static bool SignedIn => staged ? stagedSignedIn : Syncing.Client?.IsSignedIn == true;

  public static bool Preview => Prefs.Flag("PlansPreview", false);
  /// <summary>
  /// &amp;&amp; binds before ||: visible when staged, when a client says so for the preview flag,
  /// or when nobody is signed in.
  /// </summary>
  public static bool Visible => staged || Client is not null && Client.Visible(Preview) || !SignedIn;

  /// The row that opens the Plan page reads "Plan…" once a paid plan is
  /// reached; everyone else sees "Upgrade to Pro…".
  public static string MenuTitle => Info?.Plan is "pro" or "teams" ? "Plan…" : "Upgrade to Pro…";

  public const string MenuTip = "Opens the plans over the window: your plan, your cloud room and what more room costs.";

  /// The key the note's store is kept under: one per account.
  public static string AccountKey => staged ? "staged" : Accounts.ActiveProfile?.Email ?? "none";

  /// The token is read only while TormeTec's own account is signed in.
  public static async Task Refresh()
  {
    if (SelfCheck && !staged) { return; }
    if (Client is { } c && SignedIn) { await c.Refresh(); }
  }

  /// The Plan pane's moments: the hosted steps' before-and-after.
  public static PlanMoment? Moment
  {
    get => moment;
    // Setting the same moment does nothing. A change recomputes the note and tells the panes.
    set { if (moment == value) { return; } moment = value; Say(); }
  }
  static PlanMoment? moment;

  /// Subscribing asks first: the one step before Stripe is the pane's
  /// own confirm. Asking is no commitment.
  public static void AskToBuy(PlanPurchase purchase)
  {
    var c = Client;
    // No client, or a step already working, ignores a new ask.
    if (c is null || c.Working != null) { return; }
    c.Problem = null; // a fresh ask is not the last answer's failure
    AppLog.Write($"plan: the step before Stripe for {purchase.Plan} ({purchase.Interval}{(purchase.Trial ? ", card trial" : "")})");
    Moment = new PlanMoment.Confirm(purchase);
  }

  /// The confirm's Continue button alone opens Stripe.
  public static Task Continue(PlanPurchase p)
  {
    // The confirm is cleared before checkout starts, so the pane no longer shows it.
    Moment = null;
    return Checkout(p.Plan, p.Interval, p.Seats, p.Trial);
  }

  /// A no-card trial starts inside the app, so its success has a place
  /// to be said.
  public static async Task StartTrial(string plan)
  {
    if (Client is not { } c) { return; }
    // A card trial is payment: it goes through the confirm first
    // instead of being server-granted from a click.
    if (Info?.CardTrial == true)
    {
      if (!PlansOverlay.IsOpen) { PlansOverlay.Show(null); }
      // A teams card trial carries the plan's minimum seats, or 2 when the price names none. Other
      // plans carry no seat count.
      AskToBuy(new PlanPurchase(plan, "month", plan == "teams" ? Info.PriceOf("teams", "month")?.MinSeats ?? 2 : null, true));
      return;
    }
    var worry = await c.StartTrial(plan);
    // Nothing is shown for a null answer. Any other answer becomes the pane's moment while the
    // pane shows, and a toast otherwise.
    if (worry is null) { return; }
    if (ShowsMoments())
    {
      Syncing.OnMain(() => Moment = new PlanMoment.TrialStarted(plan));
    }
    else
    {
      App.Toast(worry, 2.0);
    }
  }

  /// After an answered checkout the window says what it did: the paid
  /// moment, or the plain line on every path without the pane.
  public static async Task Checkout(string plan, string interval, int? seats, bool trial = false)
  {
    if (Client is not { } c) { return; }
    if (PresentForChecks is null && !staged && !ButterPopup.RuntimeHere)
    {
      // No WebView2: the browser hand-off.
      var link = await c.CheckoutLink(plan, interval, seats);
      if (link is null) { return; }
      // Remembered so that a later Back("done") asks AfterCheckout about this plan.
      checkingOut = plan;
      AppLog.Write($"plan: no WebView2, checkout opened in the browser for {plan} ({interval})");
      App.OpenLink(link);
      return;
    }
    AppLog.Write($"plan: checkout for {plan} ({interval}{(trial ? ", card trial" : "")})");
    var stay = await c.Checkout(plan, interval, seats, Present, trial: trial);
    var landed = c.Landed; // null when the paid moment has nothing to work with
    // Applied on the main thread. The paid moment wins over the toast when the pane is showing.
    Syncing.OnMain(() =>
    {
      if (landed is not null && ShowsMoments()) { Moment = landed; }
      else if (stay is not null) { App.Toast(stay, 2.5); }
    });
  }

  /// The provider's own billing pages.
  public static async Task Portal()
  {
    if (Client is not { } c) { return; }
    if (PresentForChecks is null && !staged && !ButterPopup.RuntimeHere)
    {
      // No WebView2: the provider's page in the browser.
      var link = await c.PortalLink();
      if (link is null) { return; }
      App.OpenLink(link);
      return;
    }
    AppLog.Write("plan: billing portal opened");
    await c.Portal(Present);
  }

  /// Test seam: the window a checkout sheet centres on. Null in a run.
  public static Window? SheetParentForChecks { get; set; }

  /// Test seam: presents a checkout page instead of the real window. Null in a run.
  public static Func<CheckoutPage, string, Task<CheckoutOutcome>>? PresentForChecks { get; set; }

  static Task<CheckoutOutcome> Present(CheckoutPage page, string title) =>
    PresentForChecks is { } seam
      ? seam(page, title)
      // Built on the window thread whatever thread asked.
      : Application.Current.Dispatcher.InvokeAsync(() =>
        {
          // The sheet centres on the plans page when it is open, else on
          // the window that asked.
          var parent = SheetParentForChecks ?? PlansOverlay.Showing ?? Application.Current.Windows
            .OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow;
          // With no window to centre on, the sheet never opens and the outcome reads as Closed.
          return parent is null
            ? Task.FromResult(CheckoutOutcome.Closed)
            : PlanCheckoutWindow.Run(page, title, parent);
        }).Task.Unwrap();

  /// Resuming a plan that winds down.
  public static async Task Resume()
  {
    if (Client is not { } c) { return; }
    var worry = await c.Resume();
        if (worry is not null) { App.Toast(worry, 1.6); }
  }

  /// One step's hand-off back into TormeTec: stepping back from
  /// checkout, its Done, or portal-done.
  public static async Task Back(string step, TimeSpan? every = null)
  {
    AppLog.Write("plan: back from Stripe (" + step + ")");
    if (Client is not { } c) { return; }
    switch (step)
    {
      case "done":
        // Taken and cleared before the await, so a second "done" cannot reuse it.
        var answered = checkingOut;
        checkingOut = null;
        var stay = await c.AfterCheckout(every: every, wanted: answered);
        if (stay is not null) { App.Toast(stay, 2.5); }
        break;
      case "portal-done":
        await c.Refresh();
        break;
      default:
        // Stepping back is not a continuation of a checkout.
        checkingOut = null;
        break;
    }
  }

  static string? checkingOut;
  static bool staged;
  static bool stagedSignedIn = true;

  /// The test seam: a stand-in answers while the real service stays
  /// unreachable. Same client, same settings window, same note; only the
  /// answers differ.
  public static void OpenSample(string which)
  {
    var stand = new PlanStandIn();
    var json = which switch
    {
      "plan-sample-pro" => PlanSamples.Pro("active"),
      "plan-sample-full" => PlanSamples.Personal(fraction: 1d),
      _ => PlanSamples.Personal(fraction: 0.92),
    };
    Stage(json, stand);
    Notes.Forget(); // the note reopens whatever this session had closed
    stand.Replies["trial"] = (200, PlanSamples.Pro("active", trial: true));
    // A sample's checkout and portal answer 503: billing is off here.
    stand.Replies["checkout"] = (503, new() { ["error"] = "billing off" });
    stand.Replies["portal"] = (503, new() { ["error"] = "billing off" });
    // Cancel asks why before the period ends.
    stand.Replies["cancel-options"] = (200, new() { ["offers"] = new JsonArray("half3", "pause", "free3"), ["periodEnd"] = "2027-01-12T00:00:00Z" });
    // The plan itself winds down.
    stand.Replies["cancel"] = (200, PlanSamples.Pro("active", "2027-01-12T00:00:00Z"));
    // Resuming clears it and returns to the full pane.
    stand.Replies["resume"] = (200, PlanSamples.Pro("active"));

    AppLog.Write($"plan: {which} staged (a stand-in, not plans.example)");
    // With no captures at all, the full sample falls back to the Plan section in Settings.
    if (which == "plan-sample-full")
    {
      // The full sample shows over the latest capture, where the note lives.
      var latest = Recents.Entries().FirstOrDefault();
      if (latest is not null)
      {
        CaptureSession.OpenEntry(latest.Id, true);
        return;
      }
    }
    SettingsWindow.ShowSection("Plan", show: true);
  }

  /// Back to real answers — a later normal run does not start staged.
  public static void Unstage()
  {
    staged = false;
    Restart();
  }

  public static void Stage(JsonObject? json, PlanStandIn server, bool signedIn = true)
  {
    staged = true;
    stagedSignedIn = signedIn;
    server.Replies["get"] = (200, json ?? new());
    // The token follows the staged sign-in. Writes are dropped, so a staged run leaves the cache
    // file untouched.
    Make(server, () => stagedSignedIn ? "staged" : null, () => json?.ToJsonString(), _ => { });
    if (json is null) { Say(); }
  }
}

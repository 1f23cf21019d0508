using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TormeTec.App.Canvas;
using TormeTec.App.Sync;
using TormeTec.Core;

namespace TormeTec.App.Plans;

/// <summary>
/// The plan, drawn from what <see cref="Planning"/> last heard: the plan you are on with its status
/// line, your cloud room and projects as meters, billing and cancelling; then, on the plans page, the
/// Monthly/Yearly switch and a card per plan with its price, what it gives and its buttons. In Settings
/// (adorned) it is the plan and meters alone, with See plans and upgrade opening the plans over the window.
/// Every button goes through Planning, which goes through the plan service: nothing here makes a plan
/// paid.
/// </summary>
sealed class PlanPane
{
  static readonly string[] Order = ["personal", "pro", "teams"];

  readonly bool interactive, adorned, showHeader, dark;
  readonly Color ink, soft, card, edge;
  string interval;
  int seats;

  /// <summary>What the pane shows, for its host to place.</summary>
  public StackPanel Root { get; } = new();

  /// <summary>The plan you are on, its status line and its billing buttons. Inside <see cref="Root"/>,
  /// except with a header of its own, where the host shows it above the cards.</summary>
  public StackPanel HeaderSummary { get; } = new();

  /// <summary>The plan cards, or null where there are none (Settings, signed out).</summary>
  public PlanCardGrid? Cards { get; private set; }

  /// <summary>Each card's buttons, card by card: what the arrows move among.</summary>
  public List<Button> CardButtons { get; } = [];

  /// <summary>The note saying a checkout closed without paying, while it shows.</summary>
  public PlanNotPaidNote? NotPaidNote { get; private set; }

  /// <summary>The card button the keyboard last went to.</summary>
  public Button? Focused { get; private set; }

  /// <param name="interactive">Buttons that act, and the Monthly/Yearly switch (yearly first); without,
  /// a still picture of the monthly prices.</param>
  /// <param name="adorned">Settings' page: the plan and meters with See plans and upgrade, no cards.</param>
  /// <param name="showHeader">The host shows <see cref="HeaderSummary"/> itself, over the cards.</param>
  /// <param name="dark">The dark look; null follows the system.</param>
  public PlanPane(bool interactive, bool adorned, bool showHeader = false, bool? dark = null)
  {
    this.interactive = interactive;
    this.adorned = adorned;
    this.showHeader = showHeader;
    this.dark = dark ?? Theme.Current.Dark;
    ink = this.dark ? Color.FromRgb(0xF2, 0xF0, 0xF7) : PlanLook.Ink;
    soft = this.dark ? Color.FromRgb(0xB4, 0xAE, 0xC2) : PlanLook.Soft;
    card = this.dark ? Color.FromRgb(0x2E, 0x2B, 0x34) : Colors.White;
    edge = this.dark ? Color.FromArgb(0x26, 0xFF, 0xFF, 0xFF) : PlanLook.Line;
    interval = interactive ? "year" : "month";
    if (showHeader) Root.Margin = new(24, 20, 24, 28);
    AutomationProperties.SetName(Root, "Plan");
    if (adorned)
    {
      // Settings' page follows the plan while it is on screen.
      Root.Loaded += (_, _) => { Planning.Changed += Changed; Fill(); };
      Root.Unloaded += (_, _) => Planning.Changed -= Changed;
    }
    Fill();
  }

  /// <summary>Shown again: drawn from what is known, and the plan asked for afresh.</summary>
  public void Start()
  {
    Fill();
    _ = Planning.Refresh();
  }

  void Changed()
  {
    if (Root.Dispatcher.CheckAccess()) Fill();
    else Root.Dispatcher.BeginInvoke(Fill);
  }

  /// <summary>Draws the pane again from what Planning knows now.</summary>
  public void Fill()
  {
    Root.Children.Clear();
    HeaderSummary.Children.Clear();
    CardButtons.Clear();
    Cards = null;
    NotPaidNote = null;
    if (!showHeader) Root.Children.Add(HeaderSummary);
    if (!Planning.SignedIn)
    {
      SignedOut();
      return;
    }
    if (Planning.Info is not { } info)
    {
      Root.Children.Add(Line("Looking up your plan", 13.5, soft));
      return;
    }
    Summary(info);
    if (PlanErrorBanner.For(Planning.Client) is { } problem) Root.Children.Add(problem);
    Root.Children.Add(Meters(info));
    if (adorned)
    {
      var more = PlanTier.From(info).CanUpgrade ? "See plans and upgrade" : "See plans";
      var see = PlanLook.Pill(more, PlanLook.Kind.Violet, () => Planning.OpenPage(), 13.5);
      see.Margin = new(0, 16, 0, 0);
      AutomationProperties.SetHelpText(see, "Opens the plans over the window");
      Root.Children.Add(see);
      return;
    }
    if (Planning.Moment is PlanMoment.NotPaid)
    {
      NotPaidNote = new PlanNotPaidNote(info);
      Root.Children.Add(NotPaidNote);
    }
    if (interactive && info.PriceOf("pro", "month") is not null && info.PriceOf("pro", "year") is not null)
      Root.Children.Add(Billing(info));
    Cards = new PlanCardGrid { Margin = new(0, 18, 0, 0) };
    foreach (var plan in Order) Cards.Children.Add(PlanCard(plan, info, Cards));
    Root.Children.Add(Cards);
    if (info.FootLine is { } foot)
    {
      var small = Line(foot, 12, soft);
      small.Margin = new(2, 16, 2, 0);
      Root.Children.Add(small);
    }
  }

  static TextBlock Line(string text, double size, Color color, FontWeight? weight = null) => PlanLook.Text(text, size, color, weight);

  Color HeadInk => showHeader ? Colors.White : ink;
  Color HeadSoft => showHeader ? Color.FromArgb(0xEB, 0xFF, 0xFF, 0xFF) : soft;

  /// <summary>Signed out there is no plan to show: a line saying so and the way to sign in.</summary>
  void SignedOut()
  {
    var title = Line("Sign in to see plans", 20, ink, FontWeights.Bold);
    AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level2);
    Root.Children.Add(title);
    var why = Line("Plans, your cloud room and what more room costs belong to your account.", 13.5, soft);
    why.Margin = new(0, 6, 0, 14);
    Root.Children.Add(why);
    Button? signIn = null;
    signIn = PlanLook.Pill("Sign in", PlanLook.Kind.Violet, () =>
      SignInChooser.Choose(signIn!, provider => _ = Accounts.Connect(Window.GetWindow(signIn!), provider)),
      13.5, false, false, interactive && Accounts.Available);
    AutomationProperties.SetHelpText(signIn, "Signs in with your Google or Microsoft account");
    Root.Children.Add(signIn);
  }

  /// <summary>The plan you are on: its name (and Trial while on one), its status line, and billing.</summary>
  void Summary(PlanInfo info)
  {
    var name = new WrapPanel { Orientation = Orientation.Horizontal };
    var title = Line(PlanTier.From(info).Name, 20, HeadInk, FontWeights.Bold);
    title.Margin = new(0, 0, 10, 0);
    AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level2);
    name.Children.Add(title);
    if (info.IsTrialing) name.Children.Add(PlanLook.Tag("Trial", PlanLook.ButterSoft, PlanLook.ButterInk));
    if (info.IsPaused) name.Children.Add(PlanLook.Tag("Paused", PlanLook.ButterSoft, PlanLook.ButterInk));
    HeaderSummary.Children.Add(name);
    var status = Line(info.StatusLine, 13.5, HeadSoft);
    status.Margin = new(0, 4, 0, 0);
    HeaderSummary.Children.Add(status);

    if (!info.HasSubscription) return;
    var billing = new List<UIElement>
    {
      Act("Manage billing", PlanLook.Kind.White, "portal", () => _ = Planning.Portal(), true),
    };
    if (info.CancelAt is not null)
      billing.Add(Act("Resume plan", PlanLook.Kind.Butter, "resume", () => _ = Planning.Resume(), true));
    else
      billing.Add(Act(info.IsCardTrial ? "Cancel trial" : "Cancel plan", PlanLook.Kind.White, "cancel",
        () => CancelSheet.Show(Window.GetWindow(Root)), true));
    var row = PlanLook.Row(8, billing.ToArray());
    row.Margin = new(0, 12, 0, 0);
    HeaderSummary.Children.Add(row);
  }

  /// <summary>A pill that acts on the plan: busy while that act runs, and still where nothing acts.</summary>
  Button Act(string title, PlanLook.Kind kind, string working, Action click, bool open)
  {
    var busy = Planning.Client?.Working is { } now && now.StartsWith(working, StringComparison.Ordinal);
    return PlanLook.Pill(title, kind, click, 13, false, busy, interactive && open, null);
  }

  /// <summary>The cloud room and the projects, as meters side by side.</summary>
  FrameworkElement Meters(PlanInfo info)
  {
    var room = info.CloudLimit is { } limit
      ? PlanLook.Meter("Cloud storage", PlanInfo.Size(info.CloudBytes), PlanInfo.Size(limit), Math.Max(0, info.Fraction))
      : PlanLook.Meter("Cloud storage", PlanInfo.Size(info.CloudBytes), null, null);
    var projects = info.LimitProjects is { } most
      ? PlanLook.Meter("Projects", Math.Min(info.UsedProjects, most).ToString(System.Globalization.CultureInfo.InvariantCulture),
          most.ToString(System.Globalization.CultureInfo.InvariantCulture), most > 0 ? (double)info.UsedProjects / most : 1)
      : PlanLook.Meter("Projects", info.UsedProjects.ToString(System.Globalization.CultureInfo.InvariantCulture), null, null);
    var both = PlanLook.Columns(12, room, projects);
    both.Margin = new(0, showHeader ? 0 : 16, 0, 0);
    return both;
  }

  /// <summary>The Monthly/Yearly switch, with what a year saves on the yearly tab.</summary>
  FrameworkElement Billing(PlanInfo info)
  {
    var tabs = new BillingTabs { HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 20, 0, 0) };
    foreach (var (label, which) in new[] { ("Monthly", "month"), ("Yearly", "year") })
    {
      var on = interval == which;
      var words = new StackPanel { Orientation = Orientation.Horizontal };
      words.Children.Add(new TextBlock { Text = label, FontFamily = Theme.Ui, FontSize = 13, FontWeight = FontWeights.SemiBold,
        Foreground = PlanLook.B(on ? Colors.White : PlanLook.Ink), VerticalAlignment = VerticalAlignment.Center });
      if (which == "year" && info.Saving("pro") is { } saving)
      {
        var save = PlanLook.Tag($"Save {saving}%", on ? PlanLook.Yellow : PlanLook.ButterSoft, PlanLook.ButterInk);
        save.Margin = new(8, 0, 0, 0);
        words.Children.Add(save);
      }
      var face = new Border { CornerRadius = new(22), Padding = new(16, 7, 16, 8), Child = words,
        Background = on ? PlanLook.B(PlanLook.Purple) : Brushes.Transparent };
      var tab = new Button { Content = face, Template = PlanLook.Plain(), Cursor = Cursors.Hand, Focusable = true,
        FocusVisualStyle = KeyboardReach.CapsuleRing() };
      AutomationProperties.SetName(tab, label + (on ? ", chosen" : ""));
      tab.Click += (_, _) => Switch(which);
      tabs.Add(tab, label);
    }
    return tabs;
  }

  /// <summary>Monthly or yearly: the prices follow, and a payment form open for the other one closes.</summary>
  void Switch(string which)
  {
    if (which == interval) return;
    if (PlanCheckoutWindow.IsOpen) PlanCheckoutWindow.CloseOpen();
    interval = which;
    Fill();
  }

  static string Title(string plan) => plan switch { "pro" => "Pro", "teams" => "Teams", _ => "Personal" };
  static int Rank(string plan) => Array.IndexOf(Order, plan);

  /// <summary>One plan's card: its name, a tag where it is yours, its price said as one phrase, what it
  /// gives, the seats for Teams, and its buttons.</summary>
  UIElement PlanCard(string plan, PlanInfo info, PlanCardGrid grid)
  {
    var current = info.Plan == plan;
    var title = Title(plan);
    var stack = new StackPanel();
    var head = new WrapPanel { Orientation = Orientation.Horizontal };
    var name = Line(title, 20, ink, FontWeights.Bold);
    name.Margin = new(0, 0, 8, 0);
    head.Children.Add(name);
    stack.Children.Add(head);
    var tag = current ? PlanLook.Tag("Your plan", Color.FromArgb(0x24, PlanLook.YourPlanGreen.R, PlanLook.YourPlanGreen.G, PlanLook.YourPlanGreen.B), PlanLook.YourPlanGreen)
      : plan == "pro" && info.IsFree ? PlanLook.Tag("Recommended", PlanLook.ButterSoft, PlanLook.ButterInk) : null;
    var tagRow = new Border { Margin = new(0, 6, 0, 0), MinHeight = 20 };
    if (tag is not null) tagRow.Child = tag;
    else grid.Reserved.Add(tagRow);   // keeps the names and prices level while the cards sit side by side
    stack.Children.Add(tagRow);

    stack.Children.Add(Price(plan, info));
    var seatsLine = plan == "teams" && !current ? Seats(info) : null;
    if (seatsLine is not null) stack.Children.Add(seatsLine);

    var gives = new StackPanel { Margin = new(0, 14, 0, 0) };
    foreach (var line in info.Features.GetValueOrDefault(plan) ?? [])
    {
      var row = new DockPanel { Margin = new(0, 0, 0, 6) };
      var tick = new TextBlock { Text = "\uE73E", FontFamily = Theme.Icons, FontSize = 11, Foreground = PlanLook.B(PlanLook.Purple),
        Margin = new(0, 3, 8, 0), VerticalAlignment = VerticalAlignment.Top };
      if (dark) tick.Foreground = PlanLook.B(Color.FromRgb(0xB9, 0xA4, 0xF5));
      DockPanel.SetDock(tick, Dock.Left);
      row.Children.Add(tick);
      row.Children.Add(Line(line, 13, ink));
      gives.Children.Add(row);
    }
    stack.Children.Add(gives);

    var buttons = Buttons(plan, info, current);
    if (buttons.Count > 0)
    {
      var actions = new StackPanel { Margin = new(0, 14, 0, 0) };
      foreach (var b in buttons)
      {
        b.HorizontalAlignment = HorizontalAlignment.Stretch;
        b.Margin = new(0, 0, 0, 8);
        b.GotKeyboardFocus += (_, _) => Focused = b;
        actions.Children.Add(b);
        CardButtons.Add(b);
      }
      stack.Children.Add(actions);
    }

    var face = new Border
    {
      CornerRadius = new(18), Background = PlanLook.B(card), Padding = new(18, 16, 18, 12),
      BorderBrush = PlanLook.B(current ? PlanLook.YourPlanGreen : edge), BorderThickness = new(current ? 2 : 1),
      Child = stack,
    };
    return SpokenPart.Group(face, PlansOverlayRules.Group(title, current));
  }

  /// <summary>The price as one phrase: the month's share large, how it is billed under it.</summary>
  FrameworkElement Price(string plan, PlanInfo info)
  {
    var block = new StackPanel { Margin = new(0, 10, 0, 0) };
    if (plan == "personal")
    {
      block.Children.Add(Line("Free", 30, ink, FontWeights.Heavy));
      block.Children.Add(Line("for as long as you like", 12.5, soft));
      return SpokenPart.Phrase(block, PlansOverlayRules.SpokenPersonal);
    }
    if (info.PriceOf(plan, interval) is not { } price) return block;
    var yearly = interval == "year";
    var perMonth = info.Money(yearly ? price.Amount / 12 : price.Amount);
    var perYear = info.Money(price.Amount);
    var big = new WrapPanel { Orientation = Orientation.Horizontal };
    big.Children.Add(Line(perMonth, 30, ink, FontWeights.Heavy));
    var month = Line(price.PerSeat ? "per person a month" : "a month", 13, soft);
    month.Margin = new(6, 0, 0, 5);
    month.VerticalAlignment = VerticalAlignment.Bottom;
    big.Children.Add(month);
    block.Children.Add(big);
    block.Children.Add(Line(yearly ? $"billed yearly, {perYear} a year{(price.PerSeat ? " each" : "")}" : "billed monthly", 12.5, soft));
    return SpokenPart.Phrase(block, PlansOverlayRules.SpokenPrice(Title(plan), perMonth, price.PerSeat, yearly, perYear));
  }

  /// <summary>Teams' seats: fewer and more around the count, and what the team pays in all.</summary>
  FrameworkElement? Seats(PlanInfo info)
  {
    if (info.PriceOf("teams", interval) is not { } price) return null;
    var least = Math.Max(1, price.MinSeats);
    if (seats < least) seats = least;
    var count = Line(seats.ToString(System.Globalization.CultureInfo.InvariantCulture), 15, ink, FontWeights.Bold);
    count.VerticalAlignment = VerticalAlignment.Center;
    count.Margin = new(10, 0, 10, 0);
    var all = Line("", 12.5, soft);
    void Say()
    {
      count.Text = seats.ToString(System.Globalization.CultureInfo.InvariantCulture);
      all.Text = info.Money(price.Amount * seats) + (interval == "year" ? " a year in all" : " a month in all");
    }
    Button Step(string glyph, string what, int by)
    {
      var b = new Button
      {
        Content = new Border { Width = 28, Height = 28, CornerRadius = new(14), Background = PlanLook.B(edge),
          Child = new TextBlock { Text = glyph, FontFamily = Theme.Icons, FontSize = 11, Foreground = PlanLook.B(ink),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } },
        Template = PlanLook.Plain(), Cursor = Cursors.Hand, Tag = what, IsEnabled = interactive,
        FocusVisualStyle = KeyboardReach.Ring(14),
      };
      AutomationProperties.SetName(b, what);
      b.Click += (_, _) =>
      {
        if (seats + by < least) { System.Media.SystemSounds.Beep.Play(); return; }
        seats += by;
        Say();
      };
      return b;
    }
    var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 12, 0, 0) };
    row.Children.Add(Step("\uE738", "Fewer team members", -1));
    row.Children.Add(count);
    row.Children.Add(Step("\uE710", "More team members", 1));
    var members = Line("team members", 13, ink);
    members.VerticalAlignment = VerticalAlignment.Center;
    members.Margin = new(10, 0, 0, 0);
    row.Children.Add(members);
    var block = new StackPanel();
    block.Children.Add(row);
    all.Margin = new(0, 6, 0, 0);
    block.Children.Add(all);
    Say();
    return block;
  }

  /// <summary>A card's buttons. On a free trial of this plan, keeping it; on a plan above yours, its free
  /// trial while one is left and Upgrade (Coming soon while buying is not open). Where the trial takes a
  /// card, the trial alone: taking it is the purchase. Each asks first; Stripe only ever opens from the
  /// step before it.</summary>
  List<Button> Buttons(string plan, PlanInfo info, bool current)
  {
    var list = new List<Button>();
    if (plan == "personal") return list;
    if (current)
    {
      if (info.IsFreeTrial)
        list.Add(info.CanBuy
          ? Act("Keep " + Title(plan), PlanLook.Kind.Butter, "checkout-" + plan,
              () => Planning.AskToBuy(new PlanPurchase(plan, interval, plan == "teams" ? info.Seats : null)), true)
          : Act("Coming soon", PlanLook.Kind.White, "checkout-" + plan, NotYet, false));
      return list;
    }
    if (Rank(plan) < Rank(info.Plan)) return list;
    var trial = info.TrialsLeft.Contains(plan) && !info.HasSubscription;
    if (trial)
      list.Add(Act("Start 14-day free trial", PlanLook.Kind.Butter, "trial-" + plan, () => _ = Planning.StartTrial(plan), true));
    if (trial && info.CardTrial) return list;
    list.Add(info.CanBuy
      ? Act("Upgrade", PlanLook.Kind.Black, "checkout-" + plan,
          () => Planning.AskToBuy(new PlanPurchase(plan, interval, plan == "teams" ? seats : null)), true)
      : Act("Coming soon", PlanLook.Kind.White, "checkout-" + plan, NotYet, false));
    return list;
  }

  /// <summary>Coming soon stands still: buying is not open yet, and the service says when it is.</summary>
  static void NotYet() => AppLog.Write("plan: buying is not open yet");

  /// <summary>Moves the keyboard to the next card button (or the one before), round the ends. False when
  /// the button is not one of them.</summary>
  public bool MoveAmongCards(Button from, bool forward)
  {
    var at = CardButtons.IndexOf(from);
    if (at < 0 || CardButtons.Count == 0) return false;
    var to = CardButtons[(at + (forward ? 1 : -1) + CardButtons.Count) % CardButtons.Count];
    Focused = to;
    to.Focus();
    return true;
  }

  /// <summary>Every word the pane shows, in order, with each button as its label in brackets.</summary>
  public List<string> Words()
  {
    var words = new List<string>();
    if (showHeader) Walk(HeaderSummary, words);
    Walk(Root, words);
    return words;
  }

  static void Walk(DependencyObject d, List<string> words)
  {
    switch (d)
    {
      case TextBlock t:
        if (t.Text.Length > 0) words.Add(t.Text);
        return;
      case Button { Tag: string tag }:
        words.Add("[" + tag + "]");
        return;
    }
    foreach (var child in LogicalTreeHelper.GetChildren(d).OfType<DependencyObject>())
      Walk(child, words);
  }
}

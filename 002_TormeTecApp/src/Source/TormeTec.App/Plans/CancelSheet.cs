using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using TormeTec.App.Canvas;
using TormeTec.App.Projects.Shared;
using TormeTec.Core;

namespace TormeTec.App.Plans;

/// <summary>
/// Cancelling a plan, one sheet over the plans: one question (why, with a box where the reason asks for
/// more), the offers the plan service makes for that reason, a last confirm, and what was done. Keep my
/// plan closes it at any step, and nothing is cancelled until the service says it is.
/// </summary>
internal sealed class CancelSheet
{
  public enum Step { Ask, Offers, Confirm, Done }

  static CancelSheet? open;

  readonly TextBox box = new()
  {
    FontFamily = Theme.Ui, FontSize = 13.5, Padding = new(8, 6, 8, 6), Margin = new(0, 6, 0, 0),
    BorderBrush = PlanLook.B(Color.FromArgb(0x33, 0, 0, 0)),
  };
  Window? window;
  bool busy;
  string? problem;

  /// <summary>Where the flow is.</summary>
  public Step Now { get; private set; }

  /// <summary>The reason picked, by its id (see <see cref="CancelWords.Reasons"/>); empty until one is.</summary>
  public string Reason { get; private set; }

  /// <summary>The person's own words for the reason, when it asks for them.</summary>
  public string Typed { get => box.Text; set => box.Text = value ?? ""; }

  /// <summary>The offers the service made for the reason, in its order.</summary>
  public IReadOnlyList<string> Offers { get; private set; }

  /// <summary>When the period paid for ends, as the service said.</summary>
  public DateTimeOffset? PeriodEnd { get; private set; }

  /// <summary>What was done, once it is.</summary>
  public string? DoneWords { get; private set; }

  /// <summary>The sheet's face, redrawn for each step.</summary>
  public Border Face { get; } = new()
  {
    Background = Brushes.White, CornerRadius = new(18), Padding = new(26, 24, 26, 20), Margin = new(14),
    Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Opacity = 0.3, Direction = 270 },
  };

  CancelSheet(Step step, string reason, IReadOnlyList<string>? offers, DateTimeOffset? periodEnd, string? typed)
  {
    Now = step;
    Reason = reason;
    Offers = offers ?? [];
    PeriodEnd = periodEnd;
    Typed = typed ?? "";
    AutomationProperties.SetName(Face, "Cancel your plan");
    Draw();
  }

  /// <summary>A sheet at a given step, not on the screen, for the checks.</summary>
  public static CancelSheet ForTest(Step step, string reason, IReadOnlyList<string>? offers = null,
    DateTimeOffset? periodEnd = null, string? typed = null) => new(step, reason, offers, periodEnd, typed);

  /// <summary>Opens the sheet over the window that asked (Cancel plan, Cancel trial), at the question.</summary>
  public static void Show(Window? owner)
  {
    if (open?.window is { } shown)
    {
      shown.Activate();
      return;
    }
    AppLog.Write("plan: the cancel sheet opened");
    var sheet = new CancelSheet(Step.Ask, "", null, null, null);
    var host = OwnerWindow.Usable(owner);
    var w = new Window
    {
      Title = "TormeTec™ Cancel", Content = sheet.Face, Width = 548, SizeToContent = SizeToContent.Height,
      WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
      ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, Owner = host,
      WindowStartupLocation = host is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
    };
    w.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; w.Close(); } };
    w.Closed += (_, _) => { if (ReferenceEquals(open, sheet)) open = null; };
    sheet.window = w;
    open = sheet;
    w.Show();
    w.Activate();
  }

  public void Close() => window?.Close();

  /// <summary>From the question: asks the service what it offers for the reason, and shows the offers,
  /// or the confirm when it offers none.</summary>
  public async Task Next()
  {
    if (Now != Step.Ask || Reason.Length == 0 || Planning.Client is not { } client || busy) return;
    busy = true;
    problem = null;
    Redraw();
    try
    {
      var (offers, end) = await client.CancelOptions(Reason);
      Offers = offers;
      PeriodEnd = end;
      Now = offers.Count > 0 ? Step.Offers : Step.Confirm;
    }
    catch (Exception e) when (e is PlanFailure or HttpRequestException or TaskCanceledException)
    {
      problem = PlanClient.Words(e);
      AppLog.Write("plan: cancel options failed (" + e.GetType().Name + ")");
    }
    finally
    {
      busy = false;
      Redraw();
    }
  }

  /// <summary>Takes an offer: the plan stays, on the offer's terms, once the service has it.</summary>
  public async Task Take(string offer)
  {
    if (Planning.Client is not { } client || busy) return;
    busy = true;
    Redraw();
    var done = await client.Act("cancel", () => client.Cancel(Reason, Typed, offer));
    busy = false;
    if (done)
    {
      Now = Step.Done;
      DoneWords = CancelWords.Confirmation(offer, client.Info, DateTimeOffset.Now);
      AppLog.Write("plan: an offer taken instead of cancelling (" + offer + ")");
    }
    problem = done ? null : client.Problem;
    Redraw();
  }

  /// <summary>Cancels, taking no offer: the plan runs to the end of what was paid for (a trial to its end,
  /// with nothing charged), as the service answers.</summary>
  public async Task CancelPlan()
  {
    if (Planning.Client is not { } client || busy) return;
    var trial = client.Info?.IsCardTrial == true;
    busy = true;
    Redraw();
    var done = await client.Act("cancel", () => client.Cancel(Reason, Typed, null));
    busy = false;
    if (done && client.Info is { } after)
    {
      Now = Step.Done;
      DoneWords = trial || after.IsCardTrial
        ? CancelWords.CancelledTrial(after.Name, Day(after.TrialInfo?.End ?? after.CancelAt))
        : CancelWords.Cancelled(after.Name, Day(after.CancelAt ?? PeriodEnd));
      AppLog.Write("plan: cancelled");
    }
    problem = done ? null : client.Problem;
    Redraw();
  }

  static string? Day(DateTimeOffset? d) => d is { } day ? PlanInfo.Day(day) : null;

  void Redraw()
  {
    if (Face.Dispatcher.CheckAccess()) Draw();
    else Face.Dispatcher.Invoke(Draw);
  }

  void Draw()
  {
    var info = Planning.Info;
    var stack = new StackPanel();
    switch (Now)
    {
      case Step.Ask:
        stack.Children.Add(Title(CancelWords.AskTitle));
        stack.Children.Add(Words(CancelWords.AskLine));
        var reasons = new StackPanel { Margin = new(0, 14, 0, 0) };
        foreach (var (id, label, ask) in CancelWords.Reasons)
        {
          var pick = new RadioButton
          {
            Content = PlanLook.Text(label, 13.5, PlanLook.Ink), GroupName = "reason", IsChecked = id == Reason,
            Margin = new(0, 0, 0, 8), Cursor = Cursors.Hand, VerticalContentAlignment = VerticalAlignment.Center,
          };
          pick.Checked += (_, _) => { if (Reason == id) return; Reason = id; Draw(); };
          reasons.Children.Add(pick);
          if (id != Reason || ask is null) continue;
          // The reason asks for more: a box of its own under it.
          var more = new StackPanel { Margin = new(24, 0, 0, 10) };
          more.Children.Add(PlanLook.Text(ask, 12.5, PlanLook.Soft));
          if (box.Parent is Panel was) was.Children.Remove(box);
          AutomationProperties.SetName(box, ask);
          more.Children.Add(box);
          reasons.Children.Add(more);
        }
        stack.Children.Add(reasons);
        stack.Children.Add(Buttons(
          PlanLook.Pill("Continue", PlanLook.Kind.Violet, () => _ = Next(), 13.5, false, busy, Reason.Length > 0),
          Keep()));
        break;
      case Step.Offers:
        stack.Children.Add(Title(CancelWords.OffersTitle));
        foreach (var offer in Offers)
        {
          var (head, note) = CancelWords.Offer(offer, info);
          var take = PlanLook.Pill(head, PlanLook.Kind.Butter, () => _ = Take(offer), 13.5, true, busy, !busy, note);
          take.Margin = new(0, 12, 0, 0);
          stack.Children.Add(take);
        }
        stack.Children.Add(Small(CancelWords.OffersFoot));
        stack.Children.Add(Buttons(
          PlanLook.Link(info?.IsCardTrial == true ? "No thanks, cancel my trial" : "No thanks, cancel my plan",
            () => { Now = Step.Confirm; Draw(); }, PlanLook.PurpleDeep, 13),
          Keep()));
        break;
      case Step.Confirm:
        var trial = info?.IsCardTrial == true;
        stack.Children.Add(Title(trial ? "Cancel your free trial?" : "Cancel your plan?"));
        stack.Children.Add(Words(trial
          ? CancelWords.ConfirmLine(info!.Name + " trial", Day(info.TrialInfo?.End ?? PeriodEnd))
          : CancelWords.ConfirmLine(info?.Name ?? "plan", Day(PeriodEnd ?? info?.Renews))));
        stack.Children.Add(Buttons(
          PlanLook.Pill(trial ? "Cancel my trial" : "Cancel my plan", PlanLook.Kind.Black, () => _ = CancelPlan(), 13.5, false, busy, !busy),
          Keep()));
        break;
      default:
        stack.Children.Add(Title("Done"));
        stack.Children.Add(Words(DoneWords ?? ""));
        stack.Children.Add(Buttons(PlanLook.Pill("Done", PlanLook.Kind.Violet, Close, 13.5)));
        break;
    }
    if (problem is not null)
    {
      var said = PlanLook.Text(problem, 13, PlanLook.Red);
      said.Margin = new(0, 12, 0, 0);
      stack.Children.Add(said);
    }
    Face.Child = stack;
  }

  Button Keep() => PlanLook.Pill("Keep my plan", PlanLook.Kind.White, Close, 13.5);

  static TextBlock Title(string text)
  {
    var t = PlanLook.Text(text, 20, PlanLook.Ink, FontWeights.Bold);
    AutomationProperties.SetHeadingLevel(t, AutomationHeadingLevel.Level2);
    return t;
  }

  static TextBlock Words(string text)
  {
    var t = PlanLook.Text(text, 13.5, PlanLook.Body);
    t.Margin = new(0, 6, 0, 0);
    return t;
  }

  static TextBlock Small(string text)
  {
    var t = PlanLook.Text(text, 12, PlanLook.Soft);
    t.Margin = new(0, 12, 0, 0);
    return t;
  }

  static WrapPanel Buttons(params UIElement[] parts)
  {
    var row = PlanLook.Row(10, parts);
    row.Margin = new(0, 18, 0, 0);
    return row;
  }

  /// <summary>The sheet's words in order: a button as its label in brackets, the box as [box].</summary>
  public List<string> Lines()
  {
    var lines = new List<string>();
    Walk(Face, lines);
    return lines;
  }

  static void Walk(DependencyObject d, List<string> lines)
  {
    switch (d)
    {
      case TextBlock t:
        if (t.Text.Length > 0) lines.Add(t.Text);
        return;
      case TextBox:
        lines.Add("[box]");
        return;
      case Button { Tag: string tag }:
        lines.Add("[" + tag + "]");
        return;
    }
    foreach (var child in LogicalTreeHelper.GetChildren(d).OfType<DependencyObject>())
      Walk(child, lines);
  }
}

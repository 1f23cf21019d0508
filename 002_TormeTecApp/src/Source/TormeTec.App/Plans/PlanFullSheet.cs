using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using TormeTec.App.History;
using TormeTec.App.Projects.Shared;
using TormeTec.Core;

namespace TormeTec.App.Plans;

/// <summary>
/// The sheet shown once per account when the cloud first reaches full: a full bar, what happens now,
/// the way to more room (Pro's free trial while it is there to have), Free up room and OK. The rules
/// decide when it is due (<see cref="PlanNoteRules.FullSheetDue"/>); this only draws it and says it was shown.
/// </summary>
internal static class PlanFullSheet
{
  static Window? showing;

  /// <summary>Over the window, when the sheet is due and not yet shown for this account.</summary>
  public static void Offer(Window owner)
  {
    if (showing is not null || Updates.IsAutopilot || Planning.Info is not { } info
        || !Planning.Notes.FullSheetDue(info, Planning.Visible)) return;
    Planning.Notes.FullSheetShown = true;
    AppLog.Write("plan: the full sheet shown");
    Window? w = null;
    var (face, _) = Build(info, () => w);
    var host = OwnerWindow.Usable(owner);
    w = new Window
    {
      Title = "TormeTec™", Content = face, Width = 448, SizeToContent = SizeToContent.Height,
      WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
      ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, Owner = host,
      WindowStartupLocation = host is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
    };
    w.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; w.Close(); } };
    w.Closed += (_, _) => { if (ReferenceEquals(showing, w)) showing = null; };
    showing = w;
    w.Show();
  }

  /// <summary>The sheet for a plan, not on the screen, and its words as drawn.</summary>
  public static (FrameworkElement Sheet, List<string> Lines) ForTest(PlanInfo info) => Build(info, () => null);

  static (FrameworkElement, List<string>) Build(PlanInfo info, Func<Window?> window)
  {
    void Close() => window()?.Close();
    var stack = new StackPanel();
    var butter = PlanLook.TrimmedButter(1, 54);
    butter.HorizontalAlignment = HorizontalAlignment.Left;
    butter.Margin = new(0, 0, 0, 12);
    stack.Children.Add(butter);
    var title = PlanLook.Text("Your TormeTec™ cloud is full", 20, PlanLook.Ink, FontWeights.Bold);
    AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level2);
    stack.Children.Add(title);

    // The bar, full, with how full in words under it.
    var track = new Grid { Height = 10, Margin = new(0, 14, 0, 0), Tag = "meter" };
    track.Children.Add(new Border { CornerRadius = new(5), Background = PlanLook.B(Color.FromRgb(0xF5, 0xE0, 0x9E)) });
    var fill = new Border { CornerRadius = new(5), HorizontalAlignment = HorizontalAlignment.Left, Width = 10,
      Background = new LinearGradientBrush(Color.FromRgb(250, 158, 51), Color.FromRgb(237, 115, 31), 0) };
    track.Children.Add(fill);
    track.SizeChanged += (_, e) => fill.Width = Math.Max(10, e.NewSize.Width * Math.Clamp(info.Fraction, 0, 1));
    AutomationProperties.SetName(track, PlanNoteRules.Percent(info) + " full");
    stack.Children.Add(track);
    var used = PlanLook.Text(info.PercentOfLimit + " used", 12.5, PlanLook.Soft);
    used.Margin = new(0, 6, 0, 0);
    stack.Children.Add(used);
    var body = PlanLook.Text(PlanNoteRules.FullSheetText(info), 13.5, PlanLook.Body);
    body.Margin = new(0, 12, 0, 0);
    stack.Children.Add(body);

    var trial = info.IsFree && info.TrialsLeft.Contains("pro");
    var more = PlanLook.Pill(trial ? "Try Pro free for 14 days" : info.IsFree ? "Get Pro" : "See plans", PlanLook.Kind.Violet, () =>
    {
      Close();
      if (trial) _ = Planning.StartTrial("pro");
      else Planning.OpenPage();
    }, 13.5);
    // Room is made by taking shots out of the cloud: the shots, every one, to pick from.
    var room = PlanLook.Pill("Free up room", PlanLook.Kind.White, () =>
    {
      Close();
      ShelfStore.Current = null;
      ShelfStore.Showing = ShelfStore.View.Shots;
    }, 13.5);
    var ok = PlanLook.Pill("OK", PlanLook.Kind.White, Close, 13.5);
    var row = PlanLook.Row(8, more, room, ok);
    row.Margin = new(0, 18, 0, 0);
    stack.Children.Add(row);

    var face = new Border
    {
      Background = Brushes.White, CornerRadius = new(18), Padding = new(24, 22, 24, 18), Margin = new(14),
      MaxWidth = 420, Child = stack,
      Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Opacity = 0.3, Direction = 270 },
    };
    AutomationProperties.SetName(face, "Your TormeTec™ cloud is full");
    var lines = new List<string>();
    Walk(face, lines);
    return (face, lines);
  }

  static void Walk(DependencyObject d, List<string> lines)
  {
    switch (d)
    {
      case TextBlock t:
        if (t.Text.Length > 0) lines.Add(t.Text);
        return;
      case Button { Tag: string tag }:
        lines.Add("[" + tag + "]");
        return;
      case FrameworkElement { Tag: "meter" }:
        lines.Add("[meter]");
        return;
    }
    foreach (var child in LogicalTreeHelper.GetChildren(d).OfType<DependencyObject>())
      Walk(child, lines);
  }
}

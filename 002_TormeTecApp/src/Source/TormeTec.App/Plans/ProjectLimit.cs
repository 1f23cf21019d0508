using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using TormeTec.App.Canvas;
using TormeTec.Core;

namespace TormeTec.App.Plans;

/// <summary>
/// The plan's count of projects, where a new one is asked for: while the plan has room, a project is made;
/// once every project it allows is made, a lock card says so beside the + tile instead, with the way to Pro.
/// The count is the plan service's.
/// </summary>
internal static class ProjectLimit
{
  static Popup? open;

  /// <summary>Whether a new project can be made now. When it cannot, the card shows beside
  /// <paramref name="near"/> (nothing shows without it).</summary>
  public static bool Allows(FrameworkElement? near)
  {
    if (!Planning.SignedIn || !Planning.Visible || Planning.Info is not { ProjectsFull: true } info) return true;
    AppLog.Write("plan: a new project asked for at " + PlanNoteRules.ProjectLimit(info).Bar);
    if (near is not null && !Updates.IsAutopilot) Show(near, info);
    return false;
  }

  static void Show(FrameworkElement near, PlanInfo info)
  {
    if (open is { } was) was.IsOpen = false;
    var popup = new Popup
    {
      PlacementTarget = near, Placement = PlacementMode.Bottom, StaysOpen = false,
      AllowsTransparency = true, PopupAnimation = PopupAnimation.Fade,
    };
    popup.Child = new Border { Padding = new(10), Child = Card(info, () => popup.IsOpen = false) };
    popup.Closed += (_, _) => { if (ReferenceEquals(open, popup)) open = null; };
    open = popup;
    popup.IsOpen = true;
  }

  /// <summary>The lock card: the count in words, a full bar, what more costs, and the way out.</summary>
  public static FrameworkElement Card(PlanInfo info, Action close)
  {
    var (bar, caption) = PlanNoteRules.ProjectLimit(info);
    var stack = new StackPanel();
    var head = new DockPanel();
    var lockGlyph = new TextBlock { Text = "\uE72E", FontFamily = Theme.Icons, FontSize = 15,
      Foreground = PlanLook.B(PlanLook.Purple), Margin = new(0, 1, 8, 0), VerticalAlignment = VerticalAlignment.Top };
    DockPanel.SetDock(lockGlyph, Dock.Left);
    head.Children.Add(lockGlyph);
    head.Children.Add(PlanLook.Text(bar, 14, PlanLook.Ink, FontWeights.Bold));
    stack.Children.Add(head);
    var track = new Border { Height = 8, CornerRadius = new(4), Margin = new(0, 10, 0, 0),
      Background = new LinearGradientBrush(Color.FromRgb(250, 158, 51), Color.FromRgb(237, 115, 31), 0) };
    stack.Children.Add(track);
    var words = PlanLook.Text(caption, 12.5, PlanLook.Body);
    words.Margin = new(0, 8, 0, 0);
    stack.Children.Add(words);
    var more = PlanLook.Pill(info.IsFree ? "Get Pro" : "See plans", PlanLook.Kind.Violet, () =>
    {
      close();
      Planning.OpenPage();
    }, 12.5);
    var row = PlanLook.Row(10, more, PlanLook.Link("Not now", close, PlanLook.PurpleDeep, 12.5));
    row.Margin = new(0, 12, 0, -6);
    stack.Children.Add(row);
    var card = new Border
    {
      Background = Brushes.White, CornerRadius = new(14), Padding = new(14, 12, 14, 12), MaxWidth = 270, Child = stack,
      BorderBrush = PlanLook.B(PlanLook.Line), BorderThickness = new(1),
      Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 3, Opacity = 0.2, Direction = 270 },
    };
    AutomationProperties.SetName(card, bar + ". " + caption);
    return card;
  }
}

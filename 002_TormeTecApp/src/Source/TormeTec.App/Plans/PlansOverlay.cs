/*
 * Builds the full-screen plan picker: a header band (gradient backdrop, title, subtitle, plan
 * summary and a Close capsule) sits above a scrolling area that shows either the plan cards from
 * PlanPane or a PlanMomentView. The choice is made by Refresh, from Planning.Moment and
 * Planning.Info. Refresh also rebuilds the cards and restores keyboard focus. Fit sizes the card
 * from PlansOverlayRules, and Rise slides it into place. SpokenPart gives screen readers one named
 * element for a card or a price. PlanCardGrid, PillRow and BillingTabs are the layout panels that
 * hold cards, pills and billing tabs.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using TormeTec.App.Canvas;
using TormeTec.App.Capture;
using TormeTec.Core;

namespace TormeTec.App.Plans;

/// <summary>The full-screen plan picker: night hills above a panel of plan cards.
/// Close hands control back to the caller.</summary>
sealed class PlansOverlayView : Grid
{
  /// <summary>
  /// HeaderHeight is the minimum height of the header backdrop. Corner sets the card's corner
  /// radius, the content clip radius, the inset's top and bottom margins and the Close button's top
  /// margin.
  /// </summary>
  public const double HeaderHeight = 96;
  public const double Corner = 22;
  static readonly Color Night = ImmediateSubmitCardView.Night;

  /// <summary>
  /// Header backdrop. It clips to its bounds so the gradient never spills past the rounded header.
  /// </summary>
  readonly Grid hills;
  /// <summary>
  /// Close callback. It runs from the Close button and is also handed to each PlanMomentView.
  /// </summary>
  readonly Action close;
  /// <summary>
  /// The Planning.Info the current MomentView was built from. Refresh compares it to the current
  /// info to skip rebuilding.
  /// </summary>
  PlanInfo? momentInfo;

  public Border Card { get; }
  public Button CloseButton { get; }
  public TextBlock TitleText { get; }
  public PlanPane Pane { get; }
  public ScrollViewer Scroller { get; }
  public bool Dark { get; }

  public PlansOverlayView(bool dark, Action close)
  {
    Dark = dark;
    var pale = dark ? Color.FromRgb(33, 31, 36) : Color.FromRgb(246, 244, 251);
    hills = new Grid { MinHeight = HeaderHeight, ClipToBounds = true };
    // Angle 0 runs the gradient left to right, from Night into violet.
    hills.Children.Add(new Border { Background = new LinearGradientBrush(Night, Color.FromRgb(75, 47, 160), 0) });
    TitleText = new() { Text = "Plans", FontSize = 30, FontWeight = FontWeights.Bold,
      Foreground = Brushes.White, FontFamily = Theme.Ui, TextWrapping = TextWrapping.Wrap };
    AutomationProperties.SetHeadingLevel(TitleText, AutomationHeadingLevel.Level1);
    this.close = close;
    CloseButton = CloseFace();
    CloseButton.Click += (_, _) => close();
    Pane = new PlanPane(interactive: true, adorned: false, showHeader: true, dark);

    // The 196 px right margin keeps the wrapped title and subtitle clear of the Close button,
    // which shares the same grid cell at the top right.
    var inset = new StackPanel { Margin = new(28, Corner, 196, Corner) };
    inset.Children.Add(TitleText);
    inset.Children.Add(new TextBlock
    {
      Text = "More cloud room, more projects, more people. Shots on your PC never count.",
      FontSize = 13.5, FontWeight = FontWeights.Medium,
      Foreground = Theme.B(Color.FromArgb(235, 255, 255, 255)),
      FontFamily = Theme.Ui, TextWrapping = TextWrapping.Wrap, Margin = new(0, 4, 0, 0)
    });
    inset.Children.Add(Pane.HeaderSummary);
    CloseButton.Margin = new(0, Corner, 24, 0);

    // Backdrop, text inset and Close button stack in one cell, so the text and button overlay the
    // gradient. The header is at least HeaderHeight tall and grows with wrapped text.
    var dim = new Grid();
    dim.Children.Add(hills);
    dim.Children.Add(inset);
    dim.Children.Add(CloseButton);
    Pane.Root.MaxWidth = 1040;
    Pane.Root.HorizontalAlignment = HorizontalAlignment.Stretch;
    // Horizontal scrolling is off, so the content is measured at the viewport width and
    // PlanCardGrid picks its columns from the real width. The viewer itself is not focusable, so
    // Tab moves straight into the content.
    Scroller = new ScrollViewer
    {
      Content = Pane.Root,
      Background = Brushes.Transparent,
      VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
      HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
      Focusable = false
    };
    // The header docks to the top and the last child, the scroller, fills the remaining height.
    var inside = new DockPanel { LastChildFill = true };
    DockPanel.SetDock(dim, Dock.Top);
    inside.Children.Add(dim);
    inside.Children.Add(Scroller);
    Card = new Border
    {
      CornerRadius = new(Corner),
      Background = Theme.B(pale),
      Child = inside,
      HorizontalAlignment = HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center,
      Effect = new DropShadowEffect { BlurRadius = 30, ShadowDepth = 6, Opacity = 0.35, Direction = 270 }
    };
    // The clip is rebuilt on every resize so the content's corners follow the card's rounded
    // corners. The Border's CornerRadius alone would not clip its child.
    inside.SizeChanged += (_, e) =>
      inside.Clip = new RectangleGeometry(new(e.NewSize), Corner, Corner);
    Children.Add(Card);
    AutomationProperties.SetName(this, "Plans");
    // If a moment already covers the cards, the moment view replaces Pane.Root at once. Otherwise
    // the scroller keeps the cards set above.
    if (Planning.Moment is { CoversCards: true }) Refresh();
  }

  /// <summary>The moment view shown in place of the cards while a moment covers
  /// them; Refresh() switches it on and off as the moment comes and goes.</summary>
  public PlanMomentView? MomentView { get; private set; }

  /// <summary>The close button: an icon, the word and an esc keycap on a white capsule.</summary>
  static Button CloseFace()
  {
    // One ink colour is shared by the icon, the word and the keycap.
    var ink = PlanLook.Ink;
    var face = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
      Margin = new(6, 0, 6, 0) };
    face.Children.Add(new TextBlock { Text = "\uE711", FontFamily = Theme.Icons, FontSize = 13,
      FontWeight = FontWeights.Bold, Foreground = Theme.B(ink), VerticalAlignment = VerticalAlignment.Center,
      Margin = new(0, 0, 8, 0) });
    face.Children.Add(new TextBlock { Text = "Close", FontFamily = Theme.Ui, FontSize = 15,
      FontWeight = FontWeights.SemiBold, Foreground = Theme.B(ink), VerticalAlignment = VerticalAlignment.Center,
      Margin = new(0, 0, 8, 0) });
    // The keycap outline is the ink colour at alpha 115 of 255.
    var key = new Border
    {
      CornerRadius = new(4), BorderBrush = Theme.B(Color.FromArgb(115, ink.R, ink.G, ink.B)),
      BorderThickness = new(1), Padding = new(5, 0, 5, 1), VerticalAlignment = VerticalAlignment.Center,
      Child = new TextBlock { Text = "esc", FontFamily = Theme.Ui, FontSize = 11,
      FontWeight = FontWeights.SemiBold, Foreground = Theme.B(ink) }
    };
    face.Children.Add(key);
    var body = new Border
    {
      Background = Brushes.White, MinHeight = 44, Padding = new(14, 0, 14, 0), Child = face,
      BorderBrush = Theme.B(Color.FromArgb(153, 255, 255, 255)), BorderThickness = new(1),
      Effect = new DropShadowEffect { Color = Color.FromRgb(26, 11, 74), Opacity = 0.35,
        BlurRadius = 16, ShadowDepth = 4, Direction = 270 }
    };
    // Corner radius is bound to the border's own ActualHeight through the HalfHeight converter, so
    // the rounding follows the height as it changes.
    body.SetBinding(Border.CornerRadiusProperty, new System.Windows.Data.Binding("ActualHeight")
      { RelativeSource = System.Windows.Data.RelativeSource.Self, Converter = KeyboardReach.HalfHeight.Instance });
    // PlanLook.Plain replaces the default button chrome. Focus is drawn by the capsule ring style
    // instead.
    var button = new Button
    {
      Content = body, Template = PlanLook.Plain(), Cursor = System.Windows.Input.Cursors.Hand,
      Focusable = true, FocusVisualStyle = KeyboardReach.CapsuleRing(), HorizontalAlignment = HorizontalAlignment.Right,
      VerticalAlignment = VerticalAlignment.Top, Tag = "Close"
    };
    AutomationProperties.SetName(button, "Close");
    AutomationProperties.SetHelpText(button, "Closes plans and goes back to your shots. Esc does too.");
    // Hover tints the capsule; leaving restores plain white.
    button.MouseEnter += (_, _) => body.Background = Theme.B(Color.FromRgb(242, 240, 248));
    button.MouseLeave += (_, _) => body.Background = Brushes.White;
    return button;
  }

  public void Refresh()
  {
    if (Planning.Moment is { CoversCards: true } moment)
    {
      // Rebuilt only when the moment or the plan info changes; the swap fade
      // plays once, on entering the moment.
      if (MomentView?.Moment == moment && momentInfo == Planning.Info) return;
      // True when no moment view was shown or a different moment arrived. A change to the plan
      // info alone rebuilds the view without a fade.
      var entering = MomentView?.Moment != moment;
      MomentView = new PlanMomentView(moment, Planning.Info, close);
      momentInfo = Planning.Info;
      Swap(new Border { Padding = new(24, 0, 24, 28), Child = MomentView }, entering);
      return;
    }
    // Leaving moment mode drops the view and its stored info.
    var wasMoment = MomentView is not null;
    MomentView = null;
    momentInfo = null;
    // The index of the focused card button is recorded before Fill, because Fill may replace the
    // buttons. For example, focus on the second card gives at = 1, and after Fill the second
    // button gets focus again if at least two exist.
    var focused = Keyboard.FocusedElement as Button;
    var at = focused is null ? -1 : Pane.CardButtons.IndexOf(focused);
    Pane.Fill();
    // Content is swapped only when the scroller is not already showing the cards. It fades in only
    // when returning from a moment.
    if (Scroller.Content != Pane.Root) Swap(Pane.Root, wasMoment);
    // Focus is not moved before the view is loaded.
    if (!IsLoaded) return;
    // Buttons in the moment view are gone, so focus falls back to Close.
    if (wasMoment) CloseButton.Focus();
    else if (at >= 0 && Pane.CardButtons.Count > at) Pane.CardButtons[at].Focus();
  }

  void Swap(FrameworkElement content, bool fade)
  {
    Scroller.Content = content;
    // Each swap starts at the top, whatever the previous scroll offset was.
    Scroller.ScrollToTop();
    // The fade is skipped when the system turns off client-area animation.
    if (!fade || !SystemParameters.ClientAreaAnimation) return;
    content.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.2))
    { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
  }

  public void Fit(double width, double height)
  {
    // The caller passes the available size, and the card takes whatever size PlansOverlayRules
    // derives from it.
    var (cardWidth, cardHeight) = PlansOverlayRules.Card(width, height);
    Card.Width = cardWidth;
    Card.Height = cardHeight;
  }

  /// <summary>The panel rises 14 px into place and settles over 240 ms.</summary>
  public void Rise()
  {
    // Each call installs a fresh transform starting 14 px low, replacing any earlier rise.
    var jump = new TranslateTransform(0, 14);
    Card.RenderTransform = jump;
    jump.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(14, 0, TimeSpan.FromSeconds(0.24))
      { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
  }
}

/// <summary>A content holder that speaks as a single automation element with a
/// fixed name: a plan card as a group, a price as text.</summary>
sealed class SpokenPart(AutomationControlType type, string name, bool hideParts)
  : ContentControl
{
  /// <summary>
  /// Automation sees this control through Peer, which reports the fixed type and name.
  /// </summary>
  protected override AutomationPeer OnCreateAutomationPeer() =>
    new Peer(this, type, hideParts);
  public string Spoken => name;

  /// <summary>
  /// A group keeps its children visible to automation, so controls inside a card stay reachable.
  /// </summary>
  public static SpokenPart Group(UIElement content, string name) =>
    new(AutomationControlType.Group, name, false) { Content = content, Focusable = false, IsTabStop = false };
  /// <summary>A passive phrase: reachable by reading, never a focus stop, and
  /// its parts are hidden from automation.</summary>
  public static SpokenPart Phrase(UIElement content, string name) =>
    new(AutomationControlType.Text, name, true) { Content = content, Focusable = false, IsTabStop = false };

  sealed class Peer(SpokenPart owner, AutomationControlType type, bool hideParts)
    : FrameworkElementAutomationPeer(owner)
  {
    protected override AutomationControlType GetAutomationControlTypeCore() => type;
    protected override string GetNameCore() => owner.Spoken;
    /// <summary>
    /// Group parts report the class name PlanCard; every other type reports PlanPrice.
    /// </summary>
    protected override string GetClassNameCore() =>
      type == AutomationControlType.Group ? "PlanCard" : "PlanPrice";
    protected override bool IsControlElementCore() => true;
    /// <summary>
    /// With hideParts, returning null leaves the element with no automation children, so a reader
    /// announces only the fixed name.
    /// </summary>
    protected override List<AutomationPeer>? GetChildrenCore() =>
      hideParts ? null : base.GetChildrenCore();
  }
}

/// <summary>Lays plan cards out in equal columns and centres a short last row.
/// Reserved elements are hidden while every card fits on one row and collapsed
/// otherwise.</summary>
sealed class PlanCardGrid : Panel
{
  /// <summary>
  /// Holds 3 until the first measure, then the column count from the latest measure or arrange.
  /// </summary>
  public int ColumnsNow { get; private set; } = 3;
  /// <summary>
  /// Elements outside this panel whose visibility follows the layout.
  /// </summary>
  public List<FrameworkElement> Reserved { get; } = [];

  /// <summary>Equal columns sharing the measured width, each capped at 420.</summary>
  (int Columns, double Slot) Shape(double width)
  {
    // With unbounded width, 1260 is used to pick the column count, and the slot is 420. With a
    // finite width, the slot is what remains after 14 px gaps, split evenly. For example, width
    // 900 with 3 columns gives (900 - 28) / 3 ≈ 290.7.
    var columns = PlansOverlayRules.Columns(double.IsInfinity(width) ? 1260 : width, InternalChildren.Count);
    var slot = double.IsInfinity(width) ? 420
      : (width - 14.0 * (columns - 1)) / columns;
    return (columns, Math.Min(slot, 420));
  }

  /// <summary>
  /// Starts at -1 so the first measure always sets Reserved visibility. After that, visibility is
  /// written only when the one-row state flips, since setting it inside measure invalidates layout.
  /// </summary>
  int reservedFor = -1;

  protected override Size MeasureOverride(Size available)
  {
    var (columns, slot) = Shape(available.Width);
    ColumnsNow = columns;
    // 1 when every card fits in one row. Hidden keeps the reserved elements' space; Collapsed
    // frees it.
    var show = columns >= InternalChildren.Count ? 1 : 0;
    if (reservedFor != show)
    {
      reservedFor = show;
      foreach (var reserved in Reserved)
        reserved.Visibility = show == 1 ? Visibility.Hidden : Visibility.Collapsed;
    }
    var height = 0.0;
    var rowHeight = 0.0;
    for (var i = 0; i < InternalChildren.Count; i++)
    {
      // Each card is measured at slot width with unbounded height. A row closes at every
      // columns-th card or at the last card, adding its tallest card plus 14 px before any row but
      // the first.
      InternalChildren[i].Measure(new(slot, double.PositiveInfinity));
      rowHeight = Math.Max(rowHeight, InternalChildren[i].DesiredSize.Height);
      if ((i + 1) % columns == 0 || i == InternalChildren.Count - 1)
      {
        height += rowHeight + (height > 0 ? 14 : 0);
        rowHeight = 0;
      }
    }
    // With unbounded width, the panel reports the natural width of one full row. Otherwise it
    // claims all the available width.
    return new(double.IsInfinity(available.Width) ? columns * slot + (columns - 1) * 14.0 : available.Width, height);
  }

  protected override Size ArrangeOverride(Size final)
  {
    var (columns, slot) = Shape(final.Width);
    ColumnsNow = columns;
    var y = 0.0;
    for (var start = 0; start < InternalChildren.Count; start += columns)
    {
      var count = Math.Min(columns, InternalChildren.Count - start);
      var row = count * slot + (count - 1) * 14.0;
      // Example: width 900, slot 290, two cards in the last row give a row width of 594 and left =
      // 153.
      var left = (final.Width - row) / 2; // the short final row centres
      var height = 0.0;
      // Each card in a row is arranged at the row's tallest height, so cards in a row line up.
      for (var i = 0; i < count; i++) height = Math.Max(height, InternalChildren[start + i].DesiredSize.Height);
      for (var i = 0; i < count; i++)
        InternalChildren[start + i].Arrange(new(left + i * (slot + 14.0), y, slot, height));
      y += height + 14.0;
    }
    return final;
  }
}

/// <summary>Capsule pills side by side while their labels fit, stacked and each
/// claiming the full width once they would overlap.</summary>
sealed class PillRow : Panel
{
  /// <summary>
  /// Gap separates pills side by side; StackGap separates stacked pills.
  /// </summary>
  const double Gap = 8;
  const double StackGap = 7;

  public PillRow(IEnumerable<UIElement> pills)
  {
    foreach (var pill in pills) Children.Add(pill);
  }

  bool Fits(double width)
  {
    if (double.IsInfinity(width)) return true;
    var both = 0.0;
    foreach (UIElement pill in InternalChildren)
    {
      // Pills are measured unconstrained to get their natural widths. For example, pills of 120
      // and 150 need 278 px with the gap, so a width of 270 stacks them.
      pill.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
      both += pill.DesiredSize.Width;
    }
    return both + Gap * (InternalChildren.Count - 1) <= width;
  }

  protected override Size MeasureOverride(Size available)
  {
    var side = Fits(available.Width);
    var width = 0.0;
    var height = 0.0;
    foreach (UIElement pill in InternalChildren)
    {
      // Stacked pills are measured at the full width so their labels can wrap.
      pill.Measure(new(side ? double.PositiveInfinity : available.Width, double.PositiveInfinity));
      if (side) { width += pill.DesiredSize.Width; height = Math.Max(height, pill.DesiredSize.Height); }
      else { width = Math.Max(width, pill.DesiredSize.Width); height += pill.DesiredSize.Height; }
    }
    var gaps = Math.Max(0, InternalChildren.Count - 1) * (side ? Gap : StackGap);
    return side
      ? new(double.IsInfinity(available.Width) ? width + gaps : available.Width, height)
      : new(double.IsInfinity(available.Width) ? width : available.Width, height + gaps);
  }

  protected override Size ArrangeOverride(Size final)
  {
    if (Fits(final.Width))
    {
      // The first pill grows into the remainder; the rest stay measure-size.
      var rest = 0.0;
      for (var i = 1; i < InternalChildren.Count; i++) rest += InternalChildren[i].DesiredSize.Width;
      // Example: width 400 with pills of 120 and 150 gives rest 150 and first = 400 - 150 - 8 =
      // 242.
      var first = Math.Max(0, final.Width - rest - Gap * (InternalChildren.Count - 1));
      var x = 0.0;
      for (var i = 0; i < InternalChildren.Count; i++)
      {
        // A single pill takes the whole width.
        var width = i == 0 && InternalChildren.Count > 1 ? first
          : i == 0 ? final.Width : InternalChildren[i].DesiredSize.Width;
        InternalChildren[i].Arrange(new(x, 0, width, final.Height));
        x += width + Gap;
      }
    }
    else
    {
      var y = 0.0;
      foreach (UIElement pill in InternalChildren)
      {
        // Pills are measured again at the arrange width, which can differ from the width seen
        // during measure.
        pill.Measure(new(final.Width, double.PositiveInfinity));
        pill.Arrange(new(0, y, final.Width, pill.DesiredSize.Height));
        y += pill.DesiredSize.Height + StackGap;
      }
    }
    return final;
  }
}

/// <summary>The billing switch: one rounded, white, violet-shadowed capsule
/// holding the tabs in a row.</summary>
sealed class BillingTabs : Border
{
  readonly StackPanel row = new() { Orientation = Orientation.Horizontal };
  /// <summary>
  /// Tabs and Labels are parallel lists. Add appends to both, so the same index gives a button and
  /// its label.
  /// </summary>
  public readonly List<Button> Tabs = [];
  public readonly List<string> Labels = [];
  public BillingTabs()
  {
    CornerRadius = new(30);
    Background = Brushes.White;
    // The outline is violet at alpha 46 of 255.
    BorderBrush = new SolidColorBrush(Color.FromArgb(46, 75, 31, 176));
    BorderThickness = new(1);
    Padding = new(5);
    Effect = new DropShadowEffect { Color = Color.FromRgb(46, 15, 122), Opacity = 0.12,
      BlurRadius = 18, ShadowDepth = 4, Direction = 270 };
    Child = row;
    AutomationProperties.SetName(this, "Billing");
  }
  public void Add(Button tab, string label)
  {
    // Every tab after the first gets a 4 px left margin.
    if (Tabs.Count > 0) tab.Margin = new(4, 0, 0, 0);
    Tabs.Add(tab);
    Labels.Add(label);
    row.Children.Add(tab);
  }
}

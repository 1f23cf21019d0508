using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using TormeTec.App.Canvas;
using TormeTec.App.Pdf;
using TormeTec.App.Projects.Shared;
using TormeTec.Core;

namespace TormeTec.App.Plans;

/// <summary>The plans over the window: <see cref="Show"/> lays them over the window that asked (or the
/// active one), on the brand's purple shade, or centred on the screen when there is no window; Close, Esc
/// or a click on the shade puts them away. One at a time: asking again brings the open one forward.
/// Closing them is never a purchase.</summary>
internal static class PlansOverlay
{
  /// <summary>The plans showing now, or null.</summary>
  public static PlansOverlayWindow? Showing { get; private set; }
  public static bool IsOpen => Showing is not null;

  static SignInShade? shade;
  static bool hooked;

  public static void Show(Window? over)
  {
    if (Showing is { } open)
    {
      if (open.IsVisible) open.Activate();
      return;
    }
    var host = OwnerWindow.Usable(over ?? Active());
    var window = new PlansOverlayWindow(host, new PlansOverlayView(Theme.Current.Dark, Close));
    // A late Closed from an old window must not clear the next.
    window.Closed += (_, _) => { if (ReferenceEquals(Showing, window)) Gone(); };
    Showing = window;
    if (!hooked)
    {
      hooked = true;
      // The plan or a moment changed: the cards or the moment in their place follow.
      Planning.Changed += () => Showing?.View.Refresh();
    }
    AppLog.Write("plans: the overlay shown");
    _ = Planning.Refresh();

    // Under autopilot the plans are built but not put on the screen.
    if (Updates.IsAutopilot) return;
    if (host is not null)
    {
      // The purple shade covers the window and owns the plans; a click on it closes them.
      shade = SignInShade.ForCard(host, "plans");
      shade.Clicked += ShadeClicked;
      shade.Show();
      window.Owner = shade;
      window.Follow();
    }
    else
    {
      // Centred on the work area, with a margin.
      var area = SystemParameters.WorkArea;
      window.Width = Math.Min(1280, area.Width - 40);
      window.Height = Math.Min(900, area.Height - 40);
      window.Left = area.Left + (area.Width - window.Width) / 2;
      window.Top = area.Top + (area.Height - window.Height) / 2;
      window.View.Fit(window.Width, window.Height);
    }
    window.Opacity = 0;
    window.Show();
    window.Activate();
    window.View.CloseButton.Focus();
    window.BeginAnimation(UIElement.OpacityProperty,
      new DoubleAnimation(0, 1, TimeSpan.FromSeconds(SystemParameters.ClientAreaAnimation ? 0.2 : 0.01))
        { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    if (SystemParameters.ClientAreaAnimation) window.View.Rise();
  }

  /// <summary>The window the plans go over when none is named: the active one, else the main one.</summary>
  static Window? Active() =>
    Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w is not PlansOverlayWindow)
    ?? Application.Current?.MainWindow;

  /// <summary>A click on the shade outside the plans: closes them, buying nothing.</summary>
  public static void ShadeClicked()
  {
    if (Showing is null) return;
    AppLog.Write("popups: closed by a click outside (PlansOverlay)");
    Close();
  }

  public static void Close()
  {
    var open = Showing;
    if (open is null) return;
    Gone();
    open.Close();
  }

  /// <summary>What closing leaves behind: no plans, no shade, and no step before Stripe waiting for the
  /// next time they open.</summary>
  static void Gone()
  {
    Showing = null;
    var was = shade;
    shade = null;
    was?.Close();
    if (Planning.Moment is not null) Planning.Moment = null;
    AppLog.Write("plans: the overlay closed");
  }
}

/// <summary>The window holding the plans' view, kept over the window under it.</summary>
internal sealed class PlansOverlayWindow : OverWindow
{
  public PlansOverlayView View { get; }

  public PlansOverlayWindow(Window? over, PlansOverlayView view) : base(over, "Plans", view)
  {
    View = view;
    // The window hears every key before its controls do.
    PreviewKeyDown += (_, e) =>
    {
      if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) != ModifierKeys.None) return;
      if (Press(e.Key, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))) e.Handled = true;
    };
  }

  protected override void Gone() => PlansOverlay.Close();

  protected override void Fill(double width, double height, double corner) => View.Fit(width, height);

  /// <summary>Esc closes only what is on top: the payment form, then the step before Stripe or a moment
  /// (back to the cards), then the plans themselves. The arrows move among the cards' buttons. Returns
  /// whether the key was used.</summary>
  internal bool Press(Key key, bool shift = false)
  {
    if (key == Key.Escape)
    {
      if (PlanCheckoutWindow.IsOpen) PlanCheckoutWindow.CloseOpen();
      else if (Planning.Moment is { CoversCards: true }) Planning.Moment = null;
      else PlansOverlay.Close();
      return true;
    }
    if (key is Key.Left or Key.Right or Key.Up or Key.Down
        && Keyboard.FocusedElement is Button on && View.Pane.CardButtons.Contains(on))
      return View.Pane.MoveAmongCards(on, key is Key.Right or Key.Down);
    return false;
  }
}

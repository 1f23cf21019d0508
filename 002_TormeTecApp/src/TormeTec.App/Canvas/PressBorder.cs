using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;

namespace TormeTec.App.Canvas;

/// <summary>A border that is pressed like a button: a chip, a row of a card, the account card.
/// Screen readers find it as a button, and invoking it presses it the way a click does.</summary>
internal class PressBorder : Border
{
    public PressBorder() => Focusable = true;

    protected override AutomationPeer OnCreateAutomationPeer() => new PressPeer(this);
}

/// <summary>
/// The automation face of an element that takes clicks without being a Button: it reads as a
/// button, and Invoke presses it, as the left button let go over it would.
/// </summary>
internal sealed class PressPeer : FrameworkElementAutomationPeer, IInvokeProvider
{
    public PressPeer(FrameworkElement owner) : base(owner) { }

    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Button;

    protected override string GetClassNameCore() => Owner.GetType().Name;

    protected override bool IsControlElementCore() => true;

    public override object GetPattern(PatternInterface pattern) =>
        pattern == PatternInterface.Invoke ? this : base.GetPattern(pattern);

    /// <summary>Press the element: the same press its mouse handlers answer.</summary>
    public void Invoke()
    {
        if (!IsEnabled()) throw new ElementNotEnabledException();
        var owner = (UIElement)Owner;
        foreach (var routed in new[] { UIElement.MouseLeftButtonDownEvent, UIElement.MouseLeftButtonUpEvent })
            owner.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
                { RoutedEvent = routed, Source = owner });
    }
}

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TormeTec.App;
using TormeTec.Core;

namespace TormeTec.App;

/// <summary>
/// One amount on the 🧈 card: "$3", and so on. A darker edge sits under a lighter top face,
/// two pixels lower, which is what reads as a button standing out of the card. Pressed, the
/// face moves down onto the edge and turns cream.
/// </summary>
internal sealed class AmountChip : Grid
{
	private readonly Border edge = new() { CornerRadius = new(9) };
	private readonly Border face = new() { CornerRadius = new(9) };
	private bool hot, pressed;

	public int Amount { get; }
	public event Action Click;

	public AmountChip(int amount)
	{
		Amount = amount;
		Cursor = Cursors.Hand;
		Focusable = true; // reachable with the keyboard
		FocusVisualStyle = KeyboardReach.Ring(9);
		AutomationProperties.SetName(this, $"Buy us butter, {amount} dollars");

		face.Child = new TextBlock
		{
			Text = ButterOffer.Label(amount), FontSize = 14, FontWeight = FontWeights.SemiBold,
			Foreground = new SolidColorBrush(Color.FromRgb(0x21, 0x1C, 0x14)),
			HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
		};
		Children.Add(edge);
		Children.Add(face);

		MouseEnter += (_, _) => { hot = true; Restyle(); };
		MouseLeave += (_, _) => { hot = false; pressed = false; Restyle(); };
		// Capturing the mouse makes the release arrive here even when it happens off the chip, so
		// a press that drifts away can still be cancelled.
		MouseLeftButtonDown += (_, e) => { pressed = true; CaptureMouse(); Restyle(); e.Handled = true; };
		MouseLeftButtonUp += (_, e) =>
		{
			// Only a release that ends a press begun on this chip counts; pressed is cleared
			// before the check.
			var was = pressed;
			pressed = false;
			ReleaseMouseCapture();
			Restyle();
			// Marked handled so the release does not bubble on to the card's triple-tap counting.
			e.Handled = true;
			// A drag off the chip before releasing is a cancel, not a press.
			var p = e.GetPosition(this);
			// The bounds are inclusive, so a release exactly on the edge still presses.
			if (was && p.X >= 0 && p.Y >= 0 && p.X <= ActualWidth && p.Y <= ActualHeight)
				Press();
		};
		// A keyboard reach presses too, with the same one path as the pointer.
		KeyDown += (_, e) =>
		{
			if (e.Key is Key.Return or Key.Space) { Press(); e.Handled = true; }
		};
		Restyle();
	}

	public void Press() => Click?.Invoke();

	// The darker edge sits under the lighter face, two pixels lower; pressed, the edge is
	// hidden and the face moves down by one.
	private void Restyle()
	{
		// The edge always starts 2 px down and reaches the bottom; unpressed, the face stops 2 px
		// short of the bottom, so that strip of edge shows.
		edge.Margin = new Thickness(0.5, 2, 0.5, 0);
		edge.Background = pressed ? Brushes.Transparent
			: new SolidColorBrush(Color.FromArgb((byte)(255 * (hot ? 0.34 : 0.22)), 0x8C, 0x61, 0x00));
		// Pressed moves the face from 0.5/2 to 1.5/1, which is down by exactly one pixel.
		face.Margin = new Thickness(0.5, pressed ? 1.5 : 0.5, 0.5, pressed ? 1 : 2);
		face.Background = new SolidColorBrush(pressed
			? Color.FromRgb(0xFF, 0xF2, 0xCC)
			: Color.FromArgb((byte)(255 * (hot ? 1.0 : 0.94)), 0xFF, 0xFF, 0xFF));
	}
}

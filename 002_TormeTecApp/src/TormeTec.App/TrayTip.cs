using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using TormeTec.Core;

namespace TormeTec.App;

// The first balloon: one small tip, aimed at the icon. NotifyIcon's balloon can not take a button, so this is a card of
// its own: pinned to the icon's rectangle, a grey card with one pill, placed by TrayTipPlacement, a caret on the side the
// icon is on, gone after a minute. It is shown once.
internal sealed class TrayTip : Window
{
	readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(60) };
	readonly Grid root = new();
	readonly System.Windows.Shapes.Path point = new();
	readonly Border card;
	Action? startTour;
	/// <summary>
	/// Set once the window has closed, or when it was built with `show: false` and never shown.
	/// Start checks it so Close runs at most once.
	/// </summary>
	bool gone;

	/// <summary>
	/// The tip on screen now, or null. It is set just before Show and cleared by the Closed
	/// handler, so a forced second call works only once the first tip is gone.
	/// </summary>
	static TrayTip? shown;

	// Where it last asked for. For the harness only.
	internal static (string Title, string Line, TrayTipPlacement.Placed At)? LastForTest { get; private set; }

	// The tip's two buttons, for the harness.
	internal static (Button Start, Button Later)? ButtonsForTest { get; private set; }

	[DllImport("shell32.dll", EntryPoint = "Shell_NotifyIconGetRect")]
	static extern int Shell_NotifyIconGetRect(ref NotifyIconIdentifier identifier, out Native.Win32.RECT rect);

	[DllImport("user32.dll", EntryPoint = "FindWindow", CharSet = CharSet.Unicode)]
	static extern nint FindWindow(string cls, string? title);

	[DllImport("user32.dll", EntryPoint = "FindWindowEx", CharSet = CharSet.Unicode)]
	static extern nint FindWindowEx(nint parent, nint after, string cls, string? title);

	[DllImport("user32.dll", EntryPoint = "GetWindowRect")]
	static extern bool GetWindowRect(nint hwnd, out Native.Win32.RECT rect);

	// True once the tip was shown (a second attempt, and one while a tip is already up, won't). `force` is for the harness:
	// it shows the tip again. `show: false` builds and places the tip without showing it. `StartForTest` is the tip's
	// Start Tour handler, so the harness can run it directly.
	internal static Action? StartForTest { get; private set; }

	public static bool ShowOnce(System.Windows.Forms.NotifyIcon? icon, string shortcut, bool force = false, bool show = true, Action? startTour = null)
	{
		if (!force && Prefs.TrayTipShown) return false;
		if (shown != null) return false; // one at a time: another frame would land on top
		// Marked as shown before anything is built or measured. A `show: false` run, or an
		// exception further down, still counts, and the tip isn't tried again.
		Prefs.TrayTipShown = true;
		var (area, work) = Where(icon);
		var edge = TrayTipPlacement.TaskbarEdge(area, work);
		var tip = new TrayTip(TrayTipPlacement.Title(edge), TrayTipPlacement.Line(shortcut)) { startTour = startTour };
		StartForTest = tip.Start;
		// Place needs the card's size before the window is ever shown, so the root is measured
		// directly.
		var size = tip.Measured();
		var shown2 = TrayTipPlacement.Place(area, work, size);
		LastForTest = (TrayTipPlacement.Title(edge), TrayTipPlacement.Line(shortcut), shown2);
		AppLog.Write($"first run: tray tip shown ({edge} taskbar, icon at {area.MinX:0},{area.MinY:0})");
		// gone is set first so a later StartForTest call doesn't close the window again. The
		// Closed handler that clears `shown` isn't hooked yet, and `shown` was never set.
		if (!show) { tip.gone = true; tip.Close(); return true; }
		// The caret is drawn from the same placement before the window moves. Left and Top are in
		// DIPs, as Where returned them.
		tip.Point(shown2, size); tip.Left = shown2.Left; tip.Top = shown2.Top;
		shown = tip;
		tip.Show(); tip.timer.Start();
		// Any menu opening while the tip is up takes it down: the tip and the menu don't stack.
		var menu = icon?.ContextMenuStrip;
		if (menu != null) menu.Opening += tip.MenuOpening;
		tip.Closed += (_, _) =>
		{
			var current = icon?.ContextMenuStrip;
			if (current != null) current.Opening -= tip.MenuOpening;
			shown = null;
		};
		return true;
	}

	void MenuOpening(object? sender, System.ComponentModel.CancelEventArgs e) => Close();

	/// <summary>
	/// The handler is taken and cleared first, so a second click or call runs the tour at most
	/// once. The tip closes before the tour starts.
	/// </summary>
	void Start()
	{
		var connected = startTour;
		startTour = null;
		if (!gone) Close();
		AppLog.Write("first run: tray tip's Start Tour");
		connected?.Invoke();
	}

	// Gone after a minute, and a menu opening takes it down.
	TrayTip(string title, string line)
	{
		WindowStyle = WindowStyle.None; AllowsTransparency = true;
		Background = Brushes.Transparent;
		ShowInTaskbar = false;
		Topmost = true;
		ShowActivated = false; // a greeting takes no focus: the app underneath it stays the one the user was in
		SizeToContent = SizeToContent.WidthAndHeight; ResizeMode = ResizeMode.NoResize;
		Title = "TormeTec™";
		// Styled with Settings' own palette: Ink on the ControlBackground grey.
		var look = SettingsWindow.Look;
		// A fixed width makes the text wrap, so only the height changes with the title, line and
		// shortcut.
		var body = new StackPanel { Width = 290 };
		body.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.Bold,
			Foreground = TormeTec.App.Canvas.Theme.B(look.Ink), TextWrapping = TextWrapping.Wrap });
		body.Children.Add(new TextBlock { Text = line, FontSize = 13,
			Foreground = TormeTec.App.Canvas.Theme.B(look.Ink2), TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(0, 8, 0, 0) });
		body.Children.Add(new TextBlock { Text = "Can’t see it? Windows may keep it behind the ^ next to the clock: drag it onto the taskbar.",
			FontSize = 12, Foreground = TormeTec.App.Canvas.Theme.B(look.Chevron), TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(0, 6, 0, 0) });
		// The shared pills (SettingsWindow.PillFor), in this surface's own sizes (MinHeight 40, 15 pt type).
		var start = new Button { Content = "Start Tour", IsDefault = true, HorizontalAlignment = HorizontalAlignment.Stretch,
			Margin = new Thickness(0, 14, 0, 0), Padding = new Thickness(16, 10, 16, 10),
			Style = SettingsWindow.PillFor(look, selected: true), FontSize = 15, FontWeight = FontWeights.SemiBold, MinHeight = 40 };
		System.Windows.Automation.AutomationProperties.SetHelpText(start, "A few minutes, hands on, with a practice shot");
		start.Click += (_, _) => Start();
		body.Children.Add(start);
		var later = new Button { Content = "Not now", IsCancel = true, HorizontalAlignment = HorizontalAlignment.Center,
			Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(14, 5, 14, 5),
			Style = SettingsWindow.PillFor(look), FontSize = 13 };
		later.Click += (_, _) => Close();
		body.Children.Add(later);
		// Tab cycles between the two buttons.
		KeyboardNavigation.SetTabNavigation(body, KeyboardNavigationMode.Cycle);
		ButtonsForTest = (start, later);
		// The 12 margin is the caret's room. The caret is drawn in the window's outer 12 DIPs,
		// reaching to 4 from the window's edge, so it is 8 deep.
		card = new Border { Child = body, Padding = new Thickness(16), CornerRadius = new CornerRadius(14), Margin = new Thickness(12),
			// Settings' ControlBackground grey (dark) or white (light), with the hairline border
			Background = TormeTec.App.Canvas.Theme.B(look.Dark ? System.Windows.Media.Color.FromRgb(44, 44, 48) : System.Windows.Media.Colors.White),
			BorderBrush = TormeTec.App.Canvas.Theme.B(look.Hair), BorderThickness = new Thickness(0.5),
			Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = System.Windows.Media.Colors.Black, Opacity = 0.3, BlurRadius = 14, ShadowDepth = 4, Direction = 270 } };
		point.Fill = card.Background; // hides the card's own border where the point joins it
		root.Children.Add(card); root.Children.Add(point);
		Content = root; FontFamily = TormeTec.App.Canvas.Theme.Ui;
		timer.Tick += (_, _) => Close();
		Closed += (_, _) => { timer.Stop(); gone = true; };
	}

	// The card's size the way it will draw (one Measure call).
	Sz Measured() { root.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity)); return new Sz(root.DesiredSize.Width, root.DesiredSize.Height); }

	// The V pointing at the icon, on the side the card was pushed away from.
	void Point(TrayTipPlacement.Placed at, Sz size)
	{
		// PointAt runs along the edge: an x for Top and Bottom, a y for Left and Right. The caret
		// is 18 wide (±9), and its base sits 0.5 inside the card, over the 0.5 border. For
		// example, Bottom on a 200-high window puts the base at y 187.5 and the tip at 196.
		var x = at.PointAt;
		point.Data = at.PointEdge switch
		{
			TrayTipPlacement.Edge.Bottom => Geometry.Parse(FormattableString.Invariant($"M {x - 9},{size.Height - 12 - 0.5} L {x},{size.Height - 12 + 8} L {x + 9},{size.Height - 12 - 0.5} Z")),
			TrayTipPlacement.Edge.Top => Geometry.Parse(FormattableString.Invariant($"M {x - 9},{12.5} L {x},{4} L {x + 9},{12.5} Z")),
			TrayTipPlacement.Edge.Right => Geometry.Parse(FormattableString.Invariant($"M {size.Width - 12 - 0.5},{x - 9} L {size.Width - 12 + 8},{x} L {size.Width - 12 - 0.5},{x + 9} Z")),
			_ => Geometry.Parse(FormattableString.Invariant($"M {12.5},{x - 9} L {4},{x} L {12.5},{x + 9} Z")),
		};
	}

	// NOTIFYICONIDENTIFIER, for Shell_NotifyIconGetRect
	[StructLayout(LayoutKind.Sequential)]
	struct NotifyIconIdentifier
	{
		/// <summary>
		/// Must hold the struct's own byte size, set from Marshal.SizeOf. The icon is named by
		/// Window and Id.
		/// </summary>
		public uint Size;
		public nint Window;
		public uint Id;
		public Guid Item;
	}

	// Where the icon is, in WPF DIPs, and the monitor it stands on
	static (Rct Area, Rct Screen) Where(System.Windows.Forms.NotifyIcon? icon)
	{
		Native.Win32.RECT area = default;
		var real = icon != null && IconRect(icon, out area);
		if (!real)
		{
			// a NotifyIcon whose rectangle wasn't there (taskbar restarting, icon not yet in the tray): the notification
			// area at the taskbar, at most 40 wide
			var tray = FindWindow("Shell_TrayWnd", null);
			var clock = tray == IntPtr.Zero ? IntPtr.Zero : FindWindowEx(tray, IntPtr.Zero, "TrayNotifyWnd", null);
			real = clock != IntPtr.Zero && GetWindowRect(clock, out area);
			// Still in physical pixels here. Only the first 40 of the notification area are kept,
			// so a 300-wide area becomes Left to Left+40 at full height.
			if (real) area = new Native.Win32.RECT { Left = area.Left, Top = area.Top, Right = area.Left + Math.Min(area.Width, 40), Bottom = area.Bottom };
		}
		// One factor, taken from the screen DC, divides every rectangle. At 144 DPI it is 1.5, so
		// a 1500-pixel left edge becomes 1000 DIPs.
		var ppd = PixelsPerDip();
		// The monitor under the rectangle's centre, or, with no rectangle at all, the one under
		// the mouse.
		var monitor = System.Windows.Forms.Screen.FromPoint(real ? new(area.Left + area.Width / 2, area.Top + area.Height / 2) : System.Windows.Forms.Cursor.Position);
		var s = monitor.Bounds;
		if (!real) // the work area's corner above the taskbar
		{
			var w = monitor.WorkingArea;
			// A 24-wide rectangle from 60 to 36 left of the work area's right edge. It runs from
			// the work area's bottom down to the screen's bottom, and is at least 24 tall. A work
			// area ending at 1040 on a 1080 screen gives 1040 to 1080.
			area = new() { Left = w.Right - 60, Top = w.Bottom, Right = w.Right - 36, Bottom = Math.Max(w.Bottom + 24, s.Bottom) };
		}
		// Screen is the whole monitor, not its work area.
		return (new(area.Left / ppd, area.Top / ppd, area.Width / ppd, area.Height / ppd),
			new(s.Left / ppd, s.Top / ppd, s.Width / ppd, s.Height / ppd));
	}

	static double PixelsPerDip()
	{
		using var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero);
		return g.DpiX / 96.0;
	}

	static bool IconRect(System.Windows.Forms.NotifyIcon icon, out Native.Win32.RECT rect)
	{
		rect = default;
		try
		{
			// The icon's message window and id sit in non-public fields. They are found by type
			// and name pattern: the first NativeWindow field, then a uint with "id" in its name,
			// else an int.
			var fields = typeof(System.Windows.Forms.NotifyIcon).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
			if (fields.FirstOrDefault(f => typeof(System.Windows.Forms.NativeWindow).IsAssignableFrom(f.FieldType))?.GetValue(icon) is not System.Windows.Forms.NativeWindow window) return false;
			var idField = fields.FirstOrDefault(f => f.FieldType == typeof(uint) && f.Name.Contains("id", StringComparison.OrdinalIgnoreCase))
				?? fields.FirstOrDefault(f => f.FieldType == typeof(int) && f.Name.Contains("id", StringComparison.OrdinalIgnoreCase));
			if (window.Handle == IntPtr.Zero || idField == null) return false;
			// A negative int id throws OverflowException here, which the catch below reads as no
			// rectangle.
			var id = Convert.ToUInt32(idField.GetValue(icon), System.Globalization.CultureInfo.InvariantCulture);
			var identity = new NotifyIconIdentifier { Size = (uint)Marshal.SizeOf<NotifyIconIdentifier>(), Window = window.Handle, Id = id };
			// 0 is S_OK. A rectangle with zero width or height counts as none, so Where falls back
			// to the notification area.
			return Shell_NotifyIconGetRect(ref identity, out rect) == 0 && rect.Width > 0 && rect.Height > 0;
		}
		catch (Exception ex) when (ex is FieldAccessException or InvalidCastException or OverflowException or DllNotFoundException or EntryPointNotFoundException)
		{
			return false;
		}
	}
}

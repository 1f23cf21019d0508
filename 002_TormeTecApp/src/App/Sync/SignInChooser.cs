/*
 * Offers a sign-in provider choice and passes the chosen provider to a callback. When Microsoft
 * sign-in is unavailable, Choose passes Google at once without showing anything. Otherwise it
 * opens the Menu popup below the given element and keeps it in Open until it closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TormeTec.App.Canvas;
using TormeTec.App.Projects.Shared;
using TormeTec.Core;

namespace TormeTec.App.Sync;

/// <summary>
/// The sign-in provider choice: a popup listing each provider with its logo, or Google alone.
/// </summary>
internal static class SignInChooser {
	public static ContextMenu? Open { get; private set; }

	public static void Choose(FrameworkElement from, Action<SignInProvider> go) {
		if (!Accounts.MicrosoftAvailable) { go(SignInProvider.Google); return; }
		ContextMenu menu = Menu(go);
		menu.PlacementTarget = from;
		menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
		menu.VerticalOffset = 4;
		// Clears Open only if it still refers to this menu, so a newer popup opened meanwhile
		// stays tracked.
		menu.Closed += (_, _) => { if (ReferenceEquals(Open, menu)) Open = null; };
		Open = menu; menu.IsOpen = true;
	}

	public static ContextMenu Menu(Action<SignInProvider> go) {
		IReadOnlyList<SignInProvider> order = SignInWords.Choices(Accounts.MicrosoftAvailable);
		ContextMenu menu = StripMenu.Make(null, order.Select(p => new StripMenu.Item(
			SignInWords.Button(p), "", true, () => go(p), false)).ToList());
		// Zip pairs items with providers by position, so this relies on StripMenu.Make keeping the
		// item order.
		foreach ((MenuItem item, SignInProvider p) in ((ItemsControl)menu).Items.OfType<MenuItem>().Zip(order)) {
			ImageSource? mark = Mark(p);
			if (mark is not null) item.Icon = new Image { Source = mark, Width = 14, Height = 14, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
		}
		return menu;
	}

	public static List<string> Titles(ContextMenu menu) => ((ItemsControl)menu).Items.OfType<MenuItem>().Select(i => (string)i.Header).ToList();

	/// <summary>
	/// Every provider other than Microsoft gets the Google mark.
	/// </summary>
	public static ImageSource? Mark(SignInProvider p) => p switch {
		SignInProvider.Microsoft => MicrosoftLogo,
		_ => SignInCard.GoogleG(),
	};

	static ImageSource MakeLogo() {
		Color[] colors = { Color.FromRgb(242, 80, 34), Color.FromRgb(127, 186, 0), Color.FromRgb(0, 164, 239), Color.FromRgb(255, 185, 0) };
		DrawingGroup group = new();
		// Lays out a 2×2 grid where i%2 picks the column and i/2 the row. For example, i=3 starts
		// at (10.6, 10.6), leaving 1.2 gaps between the 9.4 squares.
		for (int i = 0; i < 4; i++)
			group.Children.Add(new GeometryDrawing(new SolidColorBrush(colors[i]), null,
				new RectangleGeometry(new Rect((i % 2) * 10.6, (i / 2) * 10.6, 9.4, 9.4))));
		DrawingImage image = new(group);
		// Freezing makes the single static image immutable so it can be shared by every menu.
		image.Freeze();
		return image;
	}
	public static ImageSource MicrosoftLogo { get; } = MakeLogo();
}

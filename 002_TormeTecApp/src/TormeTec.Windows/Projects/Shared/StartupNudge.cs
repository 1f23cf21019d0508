using Core = TormeTec.Core;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Color = System.Windows.Media.Color;
using Button = System.Windows.Controls.Button;
// a friendly prompt: pick an account or carry on offline. the gradient header
// shows purple rolling hills, with the word "Free" tucked in a little pill on the
// top right, and the tiles sit just under a floating, softly-shadowed app icon.
// says "sign in", never "connect"
namespace TormeTec.App.Projects.Shared;
sealed class SignInCard : Window
{
	static readonly Color Ink = Color.FromRgb(18, 18, 23);
	public SignInCard()
	{
		Title = "TormeTec™";
		Width = 400;
		SizeToContent = SizeToContent.Height;
		WindowStyle = WindowStyle.None;
		// WPF only allows transparency with WindowStyle None; the card's 14 margin leaves room for
		// its shadow.
		AllowsTransparency = true;
		Background = Brushes.Transparent;
		ResizeMode = ResizeMode.NoResize;
		ShowInTaskbar = false;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };

		// the gradient header: the hill outlines are staggered bezier curves
		// clipped to the card's top corners; the Free pill sits in the header's
		// top right, the big shadowed app icon overlaps its bottom
		var header = new Grid { Height = 150, ClipToBounds = true };
		header.Children.Add(new Border { Background = new LinearGradientBrush(Color.FromRgb(158, 107, 219), Color.FromRgb(204, 158, 237), 90) });
		// later children draw on top, so the darkest, lowest hill goes last.
		header.Children.Add(Hill(150, [(0, 0.55), (0.25, 0.30), (0.50, 0.50), (0.78, 0.22), (1, 0.40)], Color.FromArgb(191, 140, 84, 199)));
		header.Children.Add(Hill(150, [(0, 0.72), (0.30, 0.52), (0.60, 0.68), (0.85, 0.48), (1, 0.60)], Color.FromArgb(217, 110, 59, 168)));
		header.Children.Add(Hill(150, [(0, 0.88), (0.35, 0.74), (0.70, 0.86), (1, 0.76)], Color.FromRgb(82, 38, 133)));
		header.Children.Add(new Border
		{
			HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
			Margin = new Thickness(16), CornerRadius = new CornerRadius(12),
			Padding = new Thickness(12, 5, 12, 5), Background = new SolidColorBrush(Color.FromArgb(217, 77, 41, 115)),
			Child = new TextBlock { Text = "Free", FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White }
		});
		var logo = new Border
		{
			Width = 72, Height = 72, CornerRadius = new CornerRadius(18), Background = Brushes.White,
			Padding = new Thickness(8), Margin = new Thickness(0, -36, 0, 0), HorizontalAlignment = HorizontalAlignment.Left,
			Effect = new DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Opacity = 0.18, Direction = 270 },
			Child = new Image { Source = AppIcon(), Width = 56, Height = 56 }
		};
		var panel = new StackPanel { Margin = new Thickness(28, 0, 28, 26) };
		panel.Children.Add(logo);
		panel.Children.Add(new TextBlock
		{
			Text = "Back up, sync and collaborate", FontSize = 24, FontWeight = FontWeights.Bold,
			Foreground = new SolidColorBrush(Ink), TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(0, 14, 0, 0)
		});
		// the same flag picks the body text and whether the Microsoft button appears.
		var microsoft = Sync.Accounts.MicrosoftAvailable;
		var full = Core.SignInWords.NudgeBody(microsoft);
		panel.Children.Add(new TextBlock
		{
			Text = full, FontSize = 14,
			Foreground = new SolidColorBrush(Color.FromRgb(97, 97, 97)), TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(0, 8, 0, 0)
		});
		panel.Children.Add(Pill("Sign in with Google", true, () => SignIn(Core.SignInProvider.Google), 22, GoogleG()));
		if (microsoft) panel.Children.Add(Pill("Sign in with Microsoft", true, () => SignIn(Core.SignInProvider.Microsoft), 10, Sync.SignInChooser.Mark(Core.SignInProvider.Microsoft)));
		panel.Children.Add(Pill("Not now", false, Close, 10));
		panel.Children.Add(new TextBlock
		{
			Text = "Only you see your screenshots until you share them. You can sign in any time from Settings.", FontSize = 12,
			Foreground = new SolidColorBrush(Color.FromRgb(128, 128, 128)), TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(0, 14, 0, 0)
		});
		Content = new Border
		{
			CornerRadius = new CornerRadius(26), Background = Brushes.White, ClipToBounds = true, Margin = new Thickness(14),
			Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Opacity = 0.30, Direction = 270 },
			Child = new StackPanel { Children = { new Border { CornerRadius = new CornerRadius(26, 26, 0, 0), ClipToBounds = true, Child = header }, panel } }
		};
	}

	// the Google "G" (also exposed so a test can see it resolved), or null when
	// the asset is missing
	internal static ImageSource GoogleG()
	{
		try
		{
			using var stream = typeof(App).Assembly.GetManifestResourceStream("google-g.png");
			if (stream is null) return null;
			var img = new BitmapImage();
			// OnLoad reads the whole stream during EndInit, so disposing it afterwards is fine;
			// Freeze makes the image immutable and shareable across threads.
			img.BeginInit(); img.StreamSource = stream; img.CacheOption = BitmapCacheOption.OnLoad; img.EndInit(); img.Freeze();
			return img;
		}
		catch (IOException) { return null; }
		catch (NotSupportedException) { return null; }
		catch (System.IO.FileFormatException) { return null; }
	}
	/// <summary>
	/// this loads the asset again on every read.
	/// </summary>
	public bool HasGoogleG => GoogleG() is not null;
	static System.Windows.Shapes.Path Hill(double h, (double x, double y)[] pts, Color fill)
	{
		// the shape starts at the bottom left and closes back along the bottom edge, so pts must
		// hold at least one point; x and y are fractions of the width and height, with 0 at the
		// top.
		var figure = new System.Windows.Media.PathFigure { StartPoint = new Point(0, h), IsClosed = true };
		// 372 is the 400 wide window less the 14 margin on each side of the card.
		figure.Segments.Add(new System.Windows.Media.LineSegment(new Point(pts[0].x * 372, pts[0].y * h), true));
		for (var i = 1; i < pts.Length; i++)
		{
			// each curve runs between neighbouring points, with both control points at the
			// horizontal midpoint and at the two end heights, so every point is a flat crest or
			// trough; e.g. (0, 0.55) to (0.25, 0.30) at h 150 gives (0, 82.5) to (93, 45) with
			// controls (46.5, 82.5) and (46.5, 45).
			var p0 = (x: pts[i - 1].x * 372, y: pts[i - 1].y * h);
			var p1 = (x: pts[i].x * 372, y: pts[i].y * h);
			figure.Segments.Add(new BezierSegment(new Point((p0.x + p1.x) / 2, p0.y), new Point((p0.x + p1.x) / 2, p1.y), new Point(p1.x, p1.y), true));
		}
		figure.Segments.Add(new System.Windows.Media.LineSegment(new Point(372, h), true));
		var path = new System.Windows.Shapes.Path { Data = new System.Windows.Media.PathGeometry([figure]), Fill = new SolidColorBrush(fill), Stretch = Stretch.None };
		return path;
	}
	internal static ImageSource AppIcon()
	{
		try
		{
			using var stream = typeof(App).Assembly.GetManifestResourceStream("TormeTec.ico");
			if (stream is null) return null;
			var decoder = new IconBitmapDecoder(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
			// the widest frame is used; null when the icon has no frames.
			return decoder.Frames.OrderByDescending(fr => fr.PixelWidth).FirstOrDefault();
		}
		catch (IOException) { return null; }
		catch (NotSupportedException) { return null; }
		catch (System.IO.FileFormatException) { return null; }
	}
	static Button Pill(string title, bool dark, Action click, double top, ImageSource mark = null)
	{
		var text = new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = dark ? Brushes.White : new SolidColorBrush(Ink), VerticalAlignment = VerticalAlignment.Center };
		var inner = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
		// with an image mark the logo sits in its own white round chip left of the
		// label, so it pops off the dark pill; other buttons are unchanged
		if (mark is not null) inner.Children.Add(new Border { Width = 28, Height = 28, CornerRadius = new CornerRadius(14), Background = Brushes.White, Margin = new Thickness(0, 0, 10, 0), Child = new Image { Source = mark, Width = 18, Height = 18 } });
		inner.Children.Add(text);
		var b = new Button
		{
			Tag = title, // the plain label, read back by Lines()
			Margin = new Thickness(0, top, 0, 0), Cursor = System.Windows.Input.Cursors.Hand,
			FocusVisualStyle = KeyboardReach.Ring(14),
			Template = new ControlTemplate(typeof(Button)) { VisualTree = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter)) },
			Content = new Border { Height = 46, CornerRadius = new CornerRadius(23), Background = new SolidColorBrush(dark ? Ink : Color.FromRgb(237, 237, 237)), Child = inner }
		};
		b.Click += (_, _) => click();
		return b;
	}
	async void SignIn(Core.SignInProvider provider)
	{
		var owner = Owner;
		// the owner is read before the card closes and is then passed to Connect as the parent of
		// the sign-in flow.
		Close();
		AppLog.Write("nudge: sign in pressed (" + Core.SignInProviders.Wire(provider) + ")");
		// a false result from Connect is only logged, and the card stays closed either way.
		if (!await Sync.Accounts.Connect(owner, provider)) AppLog.Write("nudge: sign in not finished");
	}
	// the card's visible text, taken from the content the buttons are built from
	// themselves, so a test reads the real card rather than a copy of its words
	public System.Collections.Generic.List<string> Lines()
	{
		// this relies on the exact tree built in the constructor and returns an empty list when it
		// differs; text blocks come before buttons, not in screen order.
		if (Content is not Border { Child: StackPanel { Children.Count: 2 } root } || root.Children[1] is not StackPanel panel) return [];
		return panel.Children.OfType<TextBlock>().Select(t => t.Text).Concat(panel.Children.OfType<Button>().Select(b => (string)b.Tag)).ToList();
	}
}

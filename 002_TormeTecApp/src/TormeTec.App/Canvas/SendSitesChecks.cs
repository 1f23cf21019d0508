using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using TormeTec.App.Capture;
using TormeTec.App.Native;
using TormeTec.Core;
using SkiaSharp;
using WpfSize = System.Windows.Size;

namespace TormeTec.App.Canvas;

/// <summary>
/// Checks for the send sites: where Ctrl+Enter goes before anything is
/// picked, which sites are known, and the labelled pill for the site a
/// browser's pastes mostly go to. With no clear site the pill is the browser
/// itself.
/// </summary>
internal static class SendSitesChecks {
	public static void Run(Action<string, Func<bool>> check, string folder) {
		string unpicked, expected;
		string notepad = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "notepad.exe");
		// The caller's own pick is saved here and put back in the finally, so running the checks
		// never leaves their notepad pick behind as a preference.
		bool wasPicked = Prefs.SendToPicked;
		SendTo was = Paste.Choice;
		try {
			// An app you never picked is only a guess: Ctrl+Enter goes to
			// Claude, else to ChatGPT, else to whatever you were in.
			Prefs.ForgetSendTo();
			// This is read just after forgetting the pick, so it shows the guess and not a stored
			// choice.
			unpicked = Prefs.SendTo;
			expected = SendTo.DefaultTarget(KnownApps.Installed().Select(f => f.Exe));
			// A pick made after that is kept.
			Paste.Choice = new SendTo(SendTo.Kind.App, notepad);
			check(
				$"send default: unpicked, Ctrl+Enter goes to Claude, else ChatGPT, else the app you were in ({SendTo.NameOf(unpicked)}); a pick is kept",
				() => unpicked == expected && Prefs.SendToPicked && Paste.Choice.App == notepad);
			check(
				"send default: Claude when both are installed, ChatGPT when only it is, the app you were in when neither is",
				() => SendTo.DefaultTarget(new[] { @"C:\x\ChatGPT.exe", @"C:\x\claude.exe" }) == @"C:\x\claude.exe"
					&& SendTo.DefaultTarget(new[] { @"C:\x\ChatGPT.exe" }) == @"C:\x\ChatGPT.exe"
					&& SendTo.DefaultTarget(Array.Empty<string>()) == "previous");
		} finally {
			// If nothing had been picked before, the pick is forgotten again rather than kept as
			// notepad.
			if (wasPicked) Paste.Choice = was;
			else Prefs.ForgetSendTo();
		}

		check("send sites: Claude, ChatGPT and a Lovable subdomain are known; a look-alike is not", () =>
			SendSites.SiteOf("https://claude.ai/chat/1")?.Name == "Claude"
			&& SendSites.SiteOf("https://chatgpt.com/c/x")?.Name == "ChatGPT"
			&& SendSites.SiteOf("https://my-app.lovable.dev/")?.Name == "Lovable"
			&& SendSites.SiteOf("https://notclaude.ai/") == null);
		// A page that is not a known site is noted as an empty string, so its address is never
		// kept.
		check("send sites: another page is kept as nothing at all, not its address", () =>
			SendSites.Noted(Array.Empty<string>(), "https://mail.example.com/inbox/secret").SequenceEqual(new[] { "" }));

		Pill(check, folder);
	}

	/// <summary>
	/// The pill itself, for a Chrome or Edge that is really installed, with
	/// each missing site icon filled in offline by a plain square in the
	/// site's colour.
	/// </summary>
	static void Pill(Action<string, Func<bool>> check, string folder) {
		string? browser = new[] {
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Google\Chrome\Application\chrome.exe"),
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Google\Chrome\Application\chrome.exe"),
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft\Edge\Application\msedge.exe"),
		}.FirstOrDefault(File.Exists);
		if (browser == null) {
			check("send sites: no Chrome or Edge here, the pill is not tried", () => true);
			return;
		}
		// The browser's real history is restored in the finally, even when a check throws.
		var hadHistory = SiteHistory.Of(browser);
		bool picked = Prefs.SendToPicked;
		SendTo wasChoice = Paste.Choice;

		var plain = new SKBitmap(new SKImageInfo(1600, 1000, SKColorType.Bgra8888, SKAlphaType.Opaque));
		using (var canvas = new SKCanvas(plain)) canvas.Clear(new SKColor(0xf4, 0xf5, 0xf7));
		var (document, images) = CaptureSession.Document(
			new FrozenScreen(new Win32.RECT { Left = 0, Top = 0, Right = 1600, Bottom = 1000 }, 2.0, plain, "fake"),
			new SKRectI(200, 200, 1000, 700));
		// The scale of 2.0 matches the frozen screen's scale.
		var window = new CanvasWindow(new CanvasController(document, images), document.Shots[0].Rect, 2.0);
		// Offline, with a fallback for each site whose icon is not cached yet:
		// a cached icon is used as it is.
		bool offline = Favicons.Offline;
		Favicons.Offline = true;
		try {
			foreach (SendSites.Site site in SendSites.Known.Where(s => s.Host is "claude.ai" or "chatgpt.com" or "lovable.dev")) {
				if (Favicons.Icon(site.Address) != null) continue;
				using var dot = Plain(site.Color);
				Favicons.KeepForTest(Favicon.Origin(site.Address), Exporter.Png(dot));
			}

			Paste.Choice = new SendTo(SendTo.Kind.App, browser);
			window.LayoutForTest(1200, 760);

			// A browser whose pastes mostly go to Claude.
			string name = SiteHistory.BrowserName(browser);
			// Three of four pastes go to claude.ai, which counts as most of the time. The empty
			// entry is a page that is not a known site.
			SiteHistory.Set(browser, new[] { "claude.ai", "claude.ai", "", "claude.ai" });
			window.RefreshSendButton();
			check(
				$"send sites: a {name} whose pastes mostly go to Claude: the pill says Claude in its clay, with the site's icon ({window.SendPillForTest}, {window.SendBrand:X6}; {window.SendPillTip})",
				() => window.SendPillForTest == "Claude" && window.SendBrand == 0xd97757
					&& window.SendSite?.Host == "claude.ai"
					&& window.SendPillTip.StartsWith("Ctrl+Enter: paste into Claude in " + name, StringComparison.Ordinal));

			// The same browser, pastes all over the place: no site, plain.
			SiteHistory.Set(browser, new[] { "claude.ai", "claude.ai", "", "" });
			// Two of four is not a majority, so the pill falls back to the browser's own name and
			// colour.
			window.RefreshSendButton();
			check(
				"send sites: two of four is not most of the time: the browser itself (" + window.SendPillForTest + ")",
				() => window.SendSite == null && window.SendPillForTest == Paste.NameOfApp(browser) && window.SendBrand == CanvasWindow.SendColor(browser));

			// No site, then one pill each for Claude, ChatGPT and Lovable.
			var pills = new List<(BitmapSource Pill, string Name)>();
			// The empty history comes first, so pills[0] is the browser pill.
			foreach (var history in new[] { new string[0], new[] { "claude.ai", "claude.ai", "claude.ai" },
				new[] { "chatgpt.com", "chatgpt.com", "chatgpt.com" }, new[] { "lovable.dev", "lovable.dev", "lovable.dev" } }) {
				SiteHistory.Set(browser, history);
				window.RefreshSendButton();
				// Layout runs again after each refresh so the button's size fits the new label
				// before it is pictured.
				window.LayoutForTest(1200, 760);
				pills.Add((Picture(window.BarButtonsForTest.Share), window.SendPillForTest));
			}
			check("send sites: no site, then Claude, ChatGPT and Lovable on the pill (" + string.Join(", ", pills.Select(p => p.Name)) + ")",
				() => pills.Skip(1).Select(p => p.Name).SequenceEqual(new[] { "Claude", "ChatGPT", "Lovable" })
					&& pills[0].Name == Paste.NameOfApp(browser));
			Save(pills.Select(p => p.Pill).ToList(), Path.Combine(folder, "send-pill-sites.png"));
		} finally {
			Favicons.Offline = offline;
			SiteHistory.Set(browser, hadHistory);
			if (picked) Paste.Choice = wasChoice;
			else Prefs.ForgetSendTo();
			window.Close();
		}
	}

	/// <summary>A plain square in the site's colour, standing in for an icon that cannot be fetched.</summary>
	static SKBitmap Plain(uint color) {
		var bitmap = new SKBitmap(new SKImageInfo(64, 64, SKColorType.Rgba8888, SKAlphaType.Premul));
		using var canvas = new SKCanvas(bitmap);
		// The colour is packed as 0xRRGGBB. For example, 0xd97757 gives red 0xd9, green 0x77 and
		// blue 0x57, with full alpha.
		canvas.Clear(new SKColor((byte)(color >> 16), (byte)(color >> 8), (byte)color));
		return bitmap;
	}

	static BitmapSource Picture(FrameworkElement e) {
		// RenderTargetBitmap needs a positive size, and an element that has not been laid out
		// reports 0.
		var size = new WpfSize(Math.Max(1, e.ActualWidth), Math.Max(1, e.ActualHeight));
		var visual = new System.Windows.Media.DrawingVisual();
		using (var draw = visual.RenderOpen())
			draw.DrawRectangle(new System.Windows.Media.VisualBrush(e) { Stretch = System.Windows.Media.Stretch.Fill },
				null, new System.Windows.Rect(size));
		// Twice the size at 192 dpi keeps the element's size at 96 dpi in device-independent
		// units, so a width of 80.5 becomes 161 pixels.
		var bitmap = new RenderTargetBitmap((int)Math.Ceiling(size.Width * 2), (int)Math.Ceiling(size.Height * 2),
			192, 192, System.Windows.Media.PixelFormats.Pbgra32);
		bitmap.Render(visual);
		bitmap.Freeze();
		return bitmap;
	}

	static void Save(List<BitmapSource> pills, string path) {
		// There is a 12-unit gap before, between and after the pills. Four pills of 100 give 400 +
		// 12 × 5 = 460.
		double width = pills.Sum(p => p.Width) + 12 * (pills.Count + 1);
		// The extra 24 is 12 above and 12 below.
		double height = pills.Max(p => p.Height) + 24;
		var visual = new System.Windows.Media.DrawingVisual();
		using (var draw = visual.RenderOpen()) {
			draw.DrawRectangle(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(246, 246, 248)),
				null, new System.Windows.Rect(0, 0, width, height));
			double x = 12;
			foreach (var pill in pills) { draw.DrawImage(pill, new System.Windows.Rect(x, 12, pill.Width, pill.Height)); x += pill.Width + 12; }
		}
		var bitmap = new RenderTargetBitmap((int)Math.Ceiling(width * 2), (int)Math.Ceiling(height * 2),
			192, 192, System.Windows.Media.PixelFormats.Pbgra32);
		bitmap.Render(visual);
		// If the picture cannot be written it is skipped, and no check depends on it.
		try {
			var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
			encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
			using var stream = File.Create(path);
			encoder.Save(stream);
		} catch (IOException) { }
	}
}

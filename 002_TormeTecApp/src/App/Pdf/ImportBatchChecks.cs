using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using SkiaSharp;
using TormeTec.App.Canvas;
using TormeTec.App.Capture;
using TormeTec.App.Native;
using TormeTec.Core;
using RECT = TormeTec.App.Native.Win32.RECT;

namespace TormeTec.App.Pdf;

internal static class ImportBatchChecks
{
	/// The import overlay's batch checks: clear of the title bar, the
	/// one-canvas question and its remembered answer, Ctrl+V on the
	/// canvas, and the dark deck through every reader.
	public static void Run(Action<string, Func<bool>> check, string folder)
	{
		// Fixture may be null; every check that needs the PDF is then skipped, and only the
		// opening check fails.
		var pdf = PdfImportChecks.Fixture();
		// Kept so the finally block can put back whatever answer was remembered before these
		// checks changed it.
		var remembered = Prefs.ImportLayoutRemembered;
		var pages = pdf is null ? null : PdfPages.Open(pdf);
		check($"import batch: the test PDF opens ({pages?.Count} pages)",
			() => pages is not null && pages.Count == 13);
		try
		{
			if (pages is not null)
			{
				TitleBar(check, pages);
				Layout(check, folder, pages);
			}
			if (pdf is not null)
				Paste(check, pdf);
			DarkDeck(check, folder);
		}
		finally
		{
			// Closed in the finally block so that an early return or a throw never leaves a card
			// or overlay up for later batches. The pages are disposed last, after everything shown
			// on them is closed.
			ImportLayoutChoice.Close();
			PdfImportOverlay.Close(null);
			PdfImportOverlay.CloseReading();
			Prefs.ImportLayoutRemembered = remembered;
			pages?.Dispose();
		}
	}

	/// The overlays float over a window's client area, never over its
	/// title bar: the window's own caption buttons stay its own (asked of
	/// Windows through HitTest), and the window still takes clicks.
	private static void TitleBar(Action<string, Func<bool>> check, PdfPages pages)
	{
		// Placed far off screen and never activated, so the check window doesn't take focus from
		// the desktop.
		var host = new Window { Title = "TormeTec™ check", Width = 1280, Height = 820,
			Left = -6000, Top = -6000, ShowInTaskbar = false, ShowActivated = false,
			Content = new System.Windows.Controls.Grid() };
		host.Show();
		try
		{
			var area = OverWindow.ClientArea(host);
			var hwnd = new System.Windows.Interop.WindowInteropHelper(host).Handle;
			// HitTest works in device pixels, but WPF places windows in device-independent units.
			// At 150% scale, (100, 50) becomes (150, 75). With no presentation source the identity
			// matrix is used.
			var toDevice = System.Windows.PresentationSource.FromVisual(host)
				?.CompositionTarget?.TransformToDevice ?? System.Windows.Media.Matrix.Identity;
			int Hit(double x, double y)
			{
				var p = toDevice.Transform(new System.Windows.Point(x, y));
				return Win32.HitTest(hwnd, (int)Math.Round(p.X), (int)Math.Round(p.Y));
			}

			// With a 23-unit caption this is 11.5 above the client area's top, inside the title
			// bar.
			var y = area.Top - SystemParameters.WindowCaptionHeight / 2; // Halfway down the caption strip.
			// Where the controls are, measured rather than assumed.
			var points = new List<(string, double, int)>();
			// These are the hit-test codes Windows returns for close, maximize and minimize. Each
			// scan runs leftwards from the right edge for up to 400 units and keeps the first
			// match. A control never found is left out, so the order check below fails.
			foreach (var (name, code) in new[] { ("close", 20), ("maximize", 9), ("minimize", 8) })
				for (double x = area.Right - 1; x > area.Right - 400; x--)
					if (Hit(x, y) == code) { points.Add((name, x, code)); break; }
			points.Add(("caption", area.Left + area.Width / 2, 2));
			check("import batch: the window's own caption buttons are found on its title bar ("
				+ string.Join(", ", points.Select(p => $"{p.Item1} at {area.Right - p.Item2:0} from the right")) + ")",
				() => points.Select(p => p.Item1).SequenceEqual(["close", "maximize", "minimize", "caption"])
					&& points[0].Item2 > points[1].Item2 && points[1].Item2 > points[2].Item2);

			void NotItsCaptions(string what, OverWindow w)
			{
				w.Attach(host);
				var r = new Rect(w.Left, w.Top, w.Width, w.Height);
				var hits = points.Select(p =>
					(p.Item1, Hit(p.Item2, y), p.Item3, r.Contains(new System.Windows.Point(p.Item2, y)))).ToList();
				check($"import batch: {what} stays under the title bar: from {r.Top:0} down, "
					+ $"the client area from {area.Top:0} (window top {host.Top:0})",
					() => r.Top >= area.Top - 0.5
						&& Math.Abs(r.Left - area.Left) < 0.5 && Math.Abs(r.Width - area.Width) < 0.5);
				check($"import batch: …the window's minimize, maximize, close and caption stay its own, "
					+ $"clear of {what} ("
					+ string.Join(", ", hits.Select(h => $"{h.Item1} {h.Item2}/{h.Item3}{(h.Item4 ? " covered" : "")}")) + ")",
					() => hits.All(h => h.Item2 == h.Item3 && !h.Item4));
				check($"import batch: …and the window still takes clicks while {what} is up "
					+ "(enabled, never made modal)", () => Win32.IsWindowEnabled(hwnd) && host.IsEnabled);
			}

			PdfImportOverlay.Show(pages, null, null, (_, _, _) => { });
			if (PdfImportOverlay.Showing is { } overlay)
			{
				NotItsCaptions("the import overlay", overlay);
				// Two picks, so the question has more than one page to ask about.
				overlay.View.Picks.Set([0, 1]);
				// …and the one-canvas question floats the same way.
				ImportLayoutChoice.Ask(overlay, ImportKind.Pdf, 2, false, _ => { });
				if (ImportLayoutChoice.Showing is { } q)
					NotItsCaptions("the one-canvas question", q);
				ImportLayoutChoice.Close();
				PdfImportOverlay.Close(null);
			}
			PdfImportOverlay.ShowReading("Deck.pptx", ImportKind.Slides, null, () => { });
			if (PdfImportOverlay.Reading is { } reading)
				NotItsCaptions("the reading card", reading);
			PdfImportOverlay.CloseReading();
			check("import batch: the drop hint lies on the window's content only, "
				+ "never its frame (an adorner on Content)",
				() => host.Content is UIElement content && AdornerLayer.GetAdornerLayer(content) is not null);
		}
		finally
		{
			host.Close();
		}
	}

	/// The one-canvas question, everything through the keyboard: its two
	/// choices and its check box off, Tab visiting each; Esc back to the
	/// pages with nothing chosen or remembered; the remembered answer
	/// skipping the question; the menu setting the remembered answer; one
	/// picked page never asking; and the renders of the question at a
	/// large window and a small one, flows included.
	private static void Layout(Action<string, Func<bool>> check, string folder, PdfPages pages)
	{
		(List<int> Pages, bool OneCanvas)? got = null;
		// Cleared so the three-page import below has to ask.
		Prefs.ImportLayoutRemembered = null;

		PdfImportView Open()
		{
			// Reset on every open, so `got` only ever holds what this import produced.
			got = null;
			PdfImportOverlay.Show(pages, null, null,
				(p, _, one) => got = (p, one));
			return PdfImportOverlay.Showing!.View;
		}

		var view = Open();
		var overlay = PdfImportOverlay.Showing!;
		view.Picks.Set([0, 1, 4]);
		// With three picks and nothing remembered, Return must open the question rather than
		// import, so `got` stays null.
		overlay.Press(Key.Return);
		var ask = ImportLayoutChoice.Showing;
		check("import batch: Import with 3 pages picked, nothing remembered and the menu untouched "
			+ $"asks first: \"{ask?.View.Heading.Text}\"", () =>
			ask is not null && PdfImportOverlay.IsOpen && got is null
				&& ask.View.Heading.Text == "How would you like your 3 pages?");
		// The checks that follow all work on the question, and Run's finally block closes whatever
		// is still open.
		if (ask is null) return;
		var v = ask.View;
		check($"import batch: …two pictured choices, the standard radio buttons "
			+ $"\"{AutomationProperties.GetName(v.OneButton)}\" and "
			+ $"\"{AutomationProperties.GetName(v.EachButton)}\", starting on the menu's (one each)",
			() => AutomationProperties.GetName(v.OneButton) == "All pages on one canvas"
				&& AutomationProperties.GetName(v.EachButton) == "Each page on its own canvas"
				&& v.EachButton.IsChecked == true && v.OneButton.IsChecked == false
				&& v.OneButton.GetType() == typeof(RadioButton));
		check($"import batch: …\"{AutomationProperties.GetName(v.RememberBox)}\" a standard check box, off; "
			+ $"\"{AutomationProperties.GetName(v.ImportButton)}\" and Back",
			() => v.RememberBox.GetType() == typeof(CheckBox)
				&& v.RememberBox.IsChecked == false
				&& AutomationProperties.GetName(v.RememberBox) == "Remember my choice"
				&& AutomationProperties.GetName(v.ImportButton) == "Import 3 pages"
				&& AutomationProperties.GetName(v.BackButton) == "Back");
		check($"import batch: …the window's title says TormeTec™ (\"{ask.Title}\")",
			() => ask.Title == "TormeTec™ How the pages come in");
		foreach (var (w, h) in new[] { (1280.0, 800.0), (760, 560) })
		{
			// The rejection folders' sizes, on the real window, shown off
			// screen and never activated.
			ask.ShowActivated = false;
			ask.Left = -6000; ask.Top = -6000; ask.Width = w; ask.Height = h;
			v.FillWindow(w, h, 8);
			// Shown once on the first size. Later sizes only resize and refill the same window.
			if (!ask.IsVisible) ask.Show();
			ask.UpdateLayout();
			var stops = KeyboardReach.Focusables(v).Select(f => AutomationProperties.GetName(f)).ToList();
			check($"import batch: …at {w:0}x{h:0} Tab reaches every control in order "
				+ $"({string.Join(" → ", stops)})",
				() => stops.SequenceEqual(["All pages on one canvas", "Each page on its own canvas",
					"Remember my choice", "Back", "Import 3 pages"]));
			var cut = KeyboardReach.CutRings(v);
			check($"import batch: …no focus ring cut ({string.Join("; ", cut)})", () => cut.Count == 0);
			var clipped = CutWords(v);
			check($"import batch: …no words cut off ({string.Join("; ", clipped)})", () => clipped.Count == 0);
			// Rendered at full size.
			var pics = Path.Combine(folder, "pdf-import");
			Directory.CreateDirectory(pics);
			DocumentImportChecks.Save(v, w, h, Path.Combine(pics, $"import-layout-{w:0}x{h:0}.png"));
			ask.Content = v;
		}
		// Hidden rather than closed, so Esc below still reaches the same question.
		ask.Hide();

		// …Esc goes back to the pages with nothing chosen or remembered.
		Keyboard.Focus(v.EachButton);
		ask.Press(Key.Escape);
		check("import batch: Esc on the question goes back to the pages, nothing imported or remembered",
			() => !ImportLayoutChoice.IsOpen && PdfImportOverlay.IsOpen
				&& got is null && Prefs.ImportLayoutRemembered is null);

		// …Return on the question carries the answer out with the picks,
		// not remembered (the check box was off).
		overlay.Press(Key.Return);
		var asked = ImportLayoutChoice.Showing;
		// Nothing was remembered, so Return on the overlay asks again. Without the question no
		// import happens and the check fails.
		if (asked is not null) { asked.View.OneButton.IsChecked = true; asked.Press(Key.Return); }
		check($"import batch: Return on the question imports one canvas, not remembered without the tick ({got})",
			() => got is { Pages: [0, 1, 4], OneCanvas: true } && Prefs.ImportLayoutRemembered is null
				&& !PdfImportOverlay.IsOpen);
		view = Open();
		check("import batch: …and the next import starts on one each again (nothing remembered)",
			() => !view.OneCanvas);

		// Remember my choice next: the question keeps the answer for the
		// next import, which goes straight through on its menu's setting.
		view.Picks.Set([0, 1]);
		PdfImportOverlay.Showing!.Press(Key.Return);
		var ask2 = ImportLayoutChoice.Showing;
		if (ask2 is not null)
		{
			ask2.View.OneButton.IsChecked = true;
			ask2.View.RememberBox.IsChecked = true;
			// A raised Click, not Return, so the Import button's own path is covered as well.
			ask2.View.ImportButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
		}
		check($"import batch: Remember my choice keeps the answer ({Prefs.ImportLayoutRemembered})",
			() => got is { OneCanvas: true } && Prefs.ImportLayoutRemembered == true);
		view = Open();
		check("import batch: …the next import's menu starts on it", () => view.OneCanvas);
		view.Picks.Set([2, 3, 5]);
		PdfImportOverlay.Showing!.Press(Key.Return);
		check("import batch: …and Import doesn't ask again", () => !ImportLayoutChoice.IsOpen
			&& got is { OneCanvas: true } && !PdfImportOverlay.IsOpen);

		// …forgotten from the menu: its switch sets the remembered answer
		// from then on, whatever the question left it on.
		view = Open();
		// Index 0 is one each, which is why the remembered answer must read false. Index 1 is one
		// canvas.
		view.LayoutBox.SelectedIndex = 0;
		PdfImportOverlay.Close(null);
		check($"import batch: changing the menu changes the remembered answer "
			+ $"({Prefs.ImportLayoutRemembered})", () => Prefs.ImportLayoutRemembered == false);
		// Cleared so the next case starts with nothing remembered.
		Prefs.ImportLayoutRemembered = null;
		// …and once more from the menu's own setting: three pages picked,
		// the menu set to one canvas, nothing remembered: Import doesn't
		// ask and leaves nothing remembered.
		view = Open();
		view.LayoutBox.SelectedIndex = 1;
		view.Picks.Set([0, 1, 2]);
		PdfImportOverlay.Showing!.Press(Key.Return);
		check("import batch: the menu used: Import doesn't ask, and nothing is remembered",
			() => !ImportLayoutChoice.IsOpen && got is { OneCanvas: true }
				&& Prefs.ImportLayoutRemembered is null);
		// …one page: never asked.
		view = Open();
		view.Picks.Set([6]);
		PdfImportOverlay.Showing!.Press(Key.Return);
		check("import batch: one page picked: never asked",
			() => !ImportLayoutChoice.IsOpen && got is { Pages: [6], OneCanvas: false });

		// …and the rejection drawings, as flows with pictured choices too.
		foreach (var noun in new[] { ImportKind.Slides, ImportKind.Document })
		{
			var pad = new LayoutChoiceView(noun, 4, noun == ImportKind.Slides);
			pad.FillWindow(1280, 800, 8);
			var root = new System.Windows.Controls.Grid
				{ Background = new SolidColorBrush(PdfImportView.Deep), Children = { pad } };
			DocumentImportChecks.Save(root, 1280, 800,
				Path.Combine(folder, "pdf-import", $"import-layout-{ImportKinds.Noun(noun)}s-1280x800.png"));
		}
	}

	/// Cut words: any TextBlock set to trim, and any unwrapped one drawn
	/// narrower than its full string width.
	private static List<string> CutWords(FrameworkElement root)
	{
		var cut = new List<string>();
		void Walk(DependencyObject d)
		{
			// The walk also enters every TextBlock's children, so nested text is checked too.
			for (var i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
			{
				var child = VisualTreeHelper.GetChild(d, i);
				if (child is TextBlock tb && tb.IsVisible && tb.Text.Length > 0)
				{
					// A fresh copy measured with no width limit gives the string's full width.
					var full = new TextBlock { Text = tb.Text, FontSize = tb.FontSize,
						FontFamily = tb.FontFamily, FontWeight = tb.FontWeight };
					full.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
					// Any trimming counts as cut, even when the text fits. An unwrapped block is
					// cut only if it is narrower by more than half a unit: at 120 against 121 it
					// is cut, at 120.6 it is not.
					var clipping = tb.TextTrimming != TextTrimming.None
						|| (tb.TextWrapping == TextWrapping.NoWrap
							&& tb.ActualWidth + 0.5 < full.DesiredSize.Width);
					if (clipping)
						cut.Add($"\"{tb.Text}\" {tb.ActualWidth:0}/{full.DesiredSize.Width:0}");
				}
				Walk(child);
			}
		}
		Walk(root);
		return cut;
	}

	/// Ctrl+V on the canvas: the document on the clipboard opens as the
	/// import overlay, as a drop does, and a picture isn't taken for it.
	private static void Paste(Action<string, Func<bool>> check, string pdf)
	{
		// The smallest canvas that takes Ctrl+V: one 10×10 shot and no images.
		var shots = new CanvasController(new Markup(
				[new Shot(Pt.Zero, new Sz(10, 10), new Rct(0, 0, 10, 10))], 1, []), new Dictionary<Guid, ShotImage>());
		var canvas = new CanvasWindow(shots, new Rct(0, 0, 10, 10), 1);
		try
		{
			// The override keeps the check independent of the real clipboard, and the finally
			// block clears it.
			Importer.ClipboardOverride = pdf;
			check("import batch: a PDF copied in File Explorer is one Ctrl+V imports "
				+ $"({string.Join(", ", PdfImport.Pasted()?.Select(Path.GetFileName) ?? [])})",
				() => PdfImport.Pasted() is [var p] && p == pdf);
			var pasted = canvas.PasteKey();
			var sw = System.Diagnostics.Stopwatch.StartNew();
			// The overlay opens asynchronously, so this polls every 50 ms for up to 10 × Slack
			// seconds.
			while (!PdfImportOverlay.IsOpen && sw.Elapsed.TotalSeconds < 10 * PdfImportChecks.Slack)
				PdfImportChecks.Wait(() => Task.Delay(50), 15);
			check("import batch: Ctrl+V on the canvas opens the import overlay on its pages, "
				+ $"as a drop does ({PdfImportOverlay.Showing?.View.Pages.Count} pages, {sw.ElapsedMilliseconds} ms)",
				() => pasted && PdfImportOverlay.Showing?.View.Pages.Count == 13);
			PdfImportOverlay.Close(null);
			// A picture on the clipboard isn't taken for the overlay: not
			// PDF or PowerPoint, it still pastes as a shot.
			Importer.ClipboardOverride = Path.Combine(Path.GetTempPath(), "not-a-document.png");
			check("import batch: …a picture on the clipboard isn't taken for the overlay "
				+ "(it pastes as a shot, as before)", () => PdfImport.Pasted() is null);
		}
		finally
		{
			Importer.ClipboardOverride = null;
			PdfImportOverlay.Close(null);
			canvas.Close();
		}
	}

	/// The dark deck through the own reader and, where it is installed,
	/// PowerPoint: each slide read must be dark with its white words.
	private static void DarkDeck(Action<string, Func<bool>> check, string folder)
	{
		var docs = DocumentImportChecks.Folder();
		var deck = docs is null ? null : Path.Combine(docs, "Dark.pptx");
		check($"import batch: the dark test deck is there (fixtures/documents/Dark.pptx, "
			+ $"made by make-dark-deck.py) ({deck ?? "not found"})", () => deck is not null && File.Exists(deck));
		if (deck is null || !File.Exists(deck)) return;
		var pics = Path.Combine(folder, "document-import");
		Directory.CreateDirectory(pics);
		// Restored in the finally block, so later batches get the reader choice they started with.
		var remembered = DocumentPages.OwnReadersOnly;
		try
		{
			DocumentPages.OwnReadersOnly = true;
			Route(check, deck, pics, "own reader", all: true);
			DocumentPages.OwnReadersOnly = false;
			if (OfficePdf.Installed("PowerPoint"))
				Route(check, deck, pics, "PowerPoint", all: false);
			else check("import batch: PowerPoint isn't installed on this PC: its route for the dark "
					+ "deck is skipped (the own reader's lines above cover it)", () => true);
		}
		finally
		{
			DocumentPages.OwnReadersOnly = remembered;
		}

	}

	private static void Route(Action<string, Func<bool>> check, string deck, string pics, string route, bool all)
	{
		IImportPages? pages = null;
		var sw = System.Diagnostics.Stopwatch.StartNew();
		PdfImportChecks.Wait(async () => pages = await DocumentPages.MakeAsync(deck, System.Threading.CancellationToken.None),
			route == "PowerPoint" ? 120 : 30);
		var ms = sw.ElapsedMilliseconds;
		var notes = new List<string>();
		var dark = 0;
		// The own reader is checked on every slide and PowerPoint only on the first. With 4 slides
		// that means 4 against 1, and 0 if the deck never opened.
		var taken = pages is null ? 0 : all ? pages.Count : 1;
		for (var i = 0; i < taken; i++)
		{
			Importer.Picture? picture = null;
			PdfImportChecks.Wait(async () => picture = await pages!.ForImport(i), 30);
			if (picture is null) { notes.Add($"{i + 1}: not drawn"); continue; }
			var look = PageLook.Measure(picture.Image.GetPixelSpan(), picture.Image.Width, picture.Image.Height,
				picture.Image.RowBytes, 3);
			if (PageLook.DarkWithWhite(look)) dark++;
			notes.Add($"{i + 1}: luminance {look.Mean:0.00}, {look.Dark * 100:0}% dark, {look.White} white");
			using (var image = SKImage.FromBitmap(picture.Image))
			using (var data = image.Encode(SKEncodedImageFormat.Png, 90))
			using (var file = File.Create(Path.Combine(pics,
				$"Dark.pptx-{(route == "PowerPoint" ? "powerpoint" : "own")}-{i + 1}.png")))
				data.SaveTo(file);
			// Disposed once it has been measured and saved.
			picture.Image.Dispose();
		}
		// LastRoute shows which reader actually ran, so a silent fallback to the other reader
		// fails the check.
		var routeOk = route == "PowerPoint" ? DocumentPages.LastRoute == "PowerPoint"
			: DocumentPages.LastRoute == "own pptx";
		check($"import batch: the dark deck through {route}: 4 slides, {(all ? "each" : "the first")} dark "
			+ $"(mean luminance low) with its white words (via {DocumentPages.LastRoute}, {ms} ms; "
			+ $"{string.Join("; ", notes)})",
			() => pages?.Count == 4 && routeOk && taken > 0 && dark == taken);
		pages?.Dispose();
	}
}

using System.IO;
using System.Windows;
using TormeTec.App.Capture;
using TormeTec.App.History;
using System.Windows.Controls;
using System.Windows.Threading;
using SkiaSharp;
using TormeTec.Core;
using static TormeTec.Core.DraftTiles;
using Image = System.Windows.Controls.Image;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace TormeTec.App.Canvas;

/// <summary>
/// Draft tiles and the cache their marks are read from. The marks are what a shot was made of, read
/// off its saved canvas; the cache is what lets a tile be dressed without reading the canvas at all.
/// </summary>
internal static class DraftTileChecks
{
	static Action<string, Func<bool>> check = static (_, _) => { };

	static void Check(string name, Func<bool> test) => check($"draft tiles: {name}", test);

	public static void Run(Action<string, Func<bool>> check, string folder)
	{
		// Kept in a static so Check can report from Round without the reporter being passed down.
		DraftTileChecks.check = check;
		// Everything changed below is saved first so finally can put it back, whether or not the
		// checks get to the end.
		var historyFolder = Recents.FolderOverride;
		var historyProfile = Recents.ProfileOverride;
		var wasPaused = Prefs.HistoryPaused;
		var wasShowing = ShelfStore.Showing;
		var wasCurrent = ShelfStore.Current;
		Recents.FolderOverride = Path.Combine(folder, "drafttiles");
		Recents.ProfileOverride = null;
		// History starts empty, so no entry left from an earlier run is listed or read.
		if (Directory.Exists(Recents.Root)) Directory.Delete(Recents.Root, true);
		Prefs.HistoryPaused = false;
		ShelfStore.Showing = ShelfStore.View.Shots;
		ShelfStore.Current = null;
		var windows = new List<CanvasWindow>();
		try
		{
			Round(folder, windows);
		}
		catch (Exception ex) when (ex is IOException or InvalidOperationException or NullReferenceException or ArgumentException
			or KeyNotFoundException)
		{
			// One throw is one check that did not pass; the run goes on. It is written out as such,
			// and names the place it stopped, so the failure is not a false pass.
			Check($"the checks ran to the end ({ex.GetType().Name}: {ex.Message})", static () => false);
		}
		finally
		{
			// Windows close before the saved settings return, so no open window saves into the
			// real History.
			foreach (var w in windows) w.Close();
			Theme.Override = null;
			ShelfStore.Showing = wasShowing;
			ShelfStore.Current = wasCurrent;
			Recents.FolderOverride = historyFolder;
			Recents.ProfileOverride = historyProfile;
			Prefs.HistoryPaused = wasPaused;
		}
	}

	/// <summary>A canvas window holding one shot cut from a demo screen.</summary>
	static CanvasWindow Window(int seed)
	{
		// A 1200×800 demo screen cut from 200,150 to 1000,650, which gives one 800×500 shot.
		var (markup, images) = CaptureSession.Document(
			new FrozenScreen(new Native.Win32.RECT { Left = 0, Top = 0, Right = 1200, Bottom = 800 }, 1, DemoImage.Make(1200, 800, seed), "drafts"),
			new SKRectI(200, 150, 1000, 650));
		return new(new(markup, images) { Visible = new(0, 0, 1400, 900) }, markup.Shots[0].Rect) { };
	}

	/// <summary>Two windowed shots, side by side, and whether anything is written on it.</summary>
	static string Combined(bool marked, int seed)
	{
		// Two 400×260 shots with a 40 px gap, the right one at x 440, so the combined image is 840
		// wide. The one box, at x 500, lies on the right shot.
		var left = Guid.NewGuid();
		var right = Guid.NewGuid();
		var shots = new List<Shot>
		{
			new(left, Pt.Zero, new(400, 260), new(0, 0, 400, 260)),
			new(right, new(440, 0), new(400, 260), new(440, 0, 400, 260)),
		};
		var items = marked
			? new List<Item> { new() { Id = Guid.NewGuid(), Kind = ItemKind.Box, Rect = new(500, 40, 120, 80), Side = TextSide.Below } }
			: new List<Item>();
		var combined = DemoImage.Make(840, 260, seed);
		var images = new Dictionary<Guid, ShotImage>
		{
			[left] = new(DemoImage.Make(400, 260, seed), 1),
			[right] = new(DemoImage.Make(400, 260, seed + 1), 1),
		};
		return Recents.Save(new(shots, 1, items), images, combined)!;
	}

	static void Until(Func<bool> done, double seconds)
	{
		// Pumps the dispatcher in a nested frame and looks every 20 ms until done or the deadline,
		// so background work can land meanwhile.
		var deadline = DateTime.UtcNow.AddSeconds(seconds);
		var frame = new DispatcherFrame();
		var timer = new DispatcherTimer(TimeSpan.FromMilliseconds(20), DispatcherPriority.Background,
			(_, _) => { if (done() || DateTime.UtcNow > deadline) frame.Continue = false; }, Dispatcher.CurrentDispatcher);
		timer.Start();
		// Skips the frame when already done, so there is no wait for the first tick.
		if (!done()) Dispatcher.PushFrame(frame);
		timer.Stop();
	}

	static IEnumerable<DependencyObject> All(DependencyObject root)
	{
		// Logical children only: parts made by a template are not reached, which is why the ring
		// is found through the template.
		foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
		{
			yield return child;
			foreach (var d in All(child)) yield return d;
		}
	}

	static void Round(string folder, List<CanvasWindow> windows)
	{
		var w = Window(61);
		windows.Add(w);
		w.SaveToHistory(true);
		var id = w.EntryId;
		var rail = w.RailForTest;
		rail.Reload(id);
		string Marks() => string.Join(", ", rail.MarksOn(id)); // only for the log line
		bool Blocks(string of)
		{
			var t = rail.MarksOn(of);
			// A tile counts as dressed as a draft only when it has both the status mark and the
			// outline mark.
			return t.Contains("status:Draft") && t.Contains("draft");
		}

		Check($"a shot with no marks shows the Draft pill and the dashed outline ({Marks()})",
			() => rail.DraftForTest(id) == true && Blocks(id));
		Check($"Narrator's name for it says Draft (\"{rail.SpokenForTest(id)}\")",
			() => rail.SpokenForTest(id).EndsWith(", Draft", StringComparison.Ordinal));
		// An arrow drawn on the open shot takes the pill off at once, before it is saved again.
		var c = w.Controller;
		{
			c.PointerDown(new(150, 120), CanvasController.Mods.None, 4, 1);
			c.PointerMove(new(300, 250), CanvasController.Mods.None);
			c.PointerMove(new(450, 380), CanvasController.Mods.None);
			c.PointerUp(new(450, 380), CanvasController.Mods.None);
			c.FinishText();
		}
		Check($"an arrow drawn takes the draft look away at once ({c.Markup.Items.Count} mark(s); {Marks()}; \"{rail.SpokenForTest(id)}\")",
			() => c.Markup.Items.Count > 0 && rail.DraftForTest(id) == false && !Blocks(id) && !rail.SpokenForTest(id).Contains("Draft", StringComparison.Ordinal));
		// Undo takes the one arrow off, leaving no marks.
		c.Undo();
		Check($"Undo brings it back ({c.Markup.Items.Count} mark(s); {Marks()})",
			() => c.Markup.Items.Count == 0 && rail.DraftForTest(id) == true && Blocks(id));
		c.Redo();
		// Redo puts the arrow back before the save, so the entry is kept with one mark.
		w.SaveToHistory(true);
		Check($"kept with its mark, the cache knows it without reading the canvas ({DraftMarks.KnownForTest(id)})",
			() => DraftMarks.KnownForTest(id) == true && rail.DraftForTest(id) == false);
		c.Undo();
		w.SaveToHistory(true);
		Check($"kept without it again, it is a draft again ({DraftMarks.KnownForTest(id)})",
			() => DraftMarks.KnownForTest(id) == false && rail.DraftForTest(id) == true);

		// A combined canvas reads the same way; one mark somewhere on it is enough, and a
		// combined canvas with none stays a draft.
		var marked = Combined(true, 3);
		var bare = Combined(false, 5);
		// Reloaded so the rail lists the two entries just saved.
		rail.Reload(id);
		Check($"a combined canvas with one mark is not a draft, one with none is ({rail.DraftForTest(marked)}, {rail.DraftForTest(bare)})",
			() => rail.DraftForTest(marked) == false && !Blocks(marked) && rail.DraftForTest(bare) == true && Blocks(bare));

		// Nothing of this one is known yet, so the tile reads as marked (no pill) until the
		// background read answers, and then the same tile is dressed as a draft with its outline.
		DraftMarks.ForgetForTest(bare);
		rail.Reload(id);
		// Read straight after the reload, before the background read can have answered.
		var before = rail.DraftForTest(bare);
		Until(() => rail.DraftForTest(bare) == true, 5);
		Check($"a shot not known yet is no draft until read, then its tile follows by itself ({before} then {rail.DraftForTest(bare)})",
			() => before == false && rail.DraftForTest(bare) == true && Blocks(bare));
		// The answer lands on the file too, timer-wise and allowed to be a little late.
		Until(() => File.Exists(DraftMarks.FilePath), 5);
		string? marksText = null;
		// Up to 20 tries, 50 ms apart, because the writer may still hold the file.
		for (var i = 0; marksText == null && i < 20; i++)
		{
			try { marksText = File.ReadAllText(DraftMarks.FilePath); }
			catch (IOException) { Thread.Sleep(50); }
		}
		// The entry is looked up under the shot's own stamp, so only an answer for this saved
		// version counts.
		Check($"the marks are kept in a cache outside History ({DraftMarks.FilePath})",
			() => marksText != null && !DraftMarks.FilePath.StartsWith(Recents.Folder, StringComparison.OrdinalIgnoreCase)
				&& MarksCache.Read(marksText!).Get(bare, Recents.Stamp(bare)!.Value.Ticks) == false);

		// And the look of it, in both themes, read off the WPF tree: the dashed outline lies on the
		// card's edge, and the picked tile's ring encloses the card.
		foreach (var dark in new[] { false, true })
		{
			Theme.Override = dark;
			var ink = dark ? "dark" : "light";
			var theme = dark ? Theme.DarkTheme : Theme.Light;
			// The tile is dressed when it is made, so the rail is made afresh to pick up this theme.
			w.ApplyTheme(theme);
			w.ApplyRailForTest();
			rail.Reload(id);
			w.LayoutForTest(1200, 760);
			var item = rail.ItemForTest(id);
			if (item != null)
			{
				// The outline is found by its Tag, the card by the Border that holds its image.
				var outline = All(item).OfType<Rectangle>().FirstOrDefault(r => r.Tag as string == "draft");
				var pad = All(item).OfType<Border>().FirstOrDefault(b => b.Child is Image);
				// Both bounds are taken in the tile's coordinates, so outline and card compare in
				// one frame; 0.6 px allows for layout rounding.
				var o = outline == null ? Rect.Empty : outline.TransformToAncestor(item).TransformBounds(new(outline.RenderSize));
				var p = pad == null ? Rect.Empty : pad.TransformToAncestor(item).TransformBounds(new(pad.RenderSize));
				Check($"{ink}: the dashed outline is the card's own edge, inside the tile " +
					$"({o.X:0.#},{o.Y:0.#} {o.Width:0.#}×{o.Height:0.#} on {p.X:0.#},{p.Y:0.#} {p.Width:0.#}×{p.Height:0.#})",
					() => !o.IsEmpty && !p.IsEmpty && Math.Abs(o.X - p.X) < 0.6 && Math.Abs(o.Y - p.Y) < 0.6
						&& Math.Abs(o.Width - p.Width) < 0.6 && Math.Abs(o.Height - p.Height) < 0.6
						&& outline!.RadiusX == 13 && outline.StrokeDashArray.SequenceEqual(new double[] { 3, 2 })
						&& outline.StrokeThickness == 2);
				// The picked tile's ring, found by name in its template, encloses the card.
				var ring = item.Template?.FindName("ring", item) as Border;
				// A ring that is not visible counts as empty, and the check fails.
				var r = ring is { Visibility: Visibility.Visible }
					? ring.TransformToAncestor(item).TransformBounds(new(ring.RenderSize)) : Rect.Empty;
				// The inside of the ring: its Left and Top thickness stand for both sides, and Max
				// keeps the size from going negative.
				var t = r.IsEmpty ? Rect.Empty : new Rect(r.X + ring!.BorderThickness.Left, r.Y + ring.BorderThickness.Top,
					Math.Max(0, r.Width - 2 * ring.BorderThickness.Left), Math.Max(0, r.Height - 2 * ring.BorderThickness.Top));
				Check($"{ink}: the open draft tile is picked, its ring all outside the card and its dashes " +
					$"({r.X:0.#},{r.Y:0.#} {r.Width:0.#}×{r.Height:0.#})",
					() => item.IsSelected && !t.IsEmpty && !p.IsEmpty && t.Contains(p));
			}
			else Check($"{ink}: the open tile is listed", static () => false);
			// A picture of the rail's parent is kept to look at; Max keeps the size at 1 or more
			// before layout has run.
			var left = rail.Parent as FrameworkElement;
			if (left != null)
				RailPolishChecks.SaveAlone(left, Math.Max(1, left.ActualWidth), Math.Max(1, left.ActualHeight),
					Path.Combine(folder, $"draft-tiles-{ink}.png"), RailLook.Window(theme));
		}
		// Cleared here as well, so the check after the loop does not run under the dark theme.
		Theme.Override = null;
	}
}

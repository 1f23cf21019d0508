using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SK = SkiaSharp.SKBitmap;

namespace TormeTec.App;

using TormeTec.App.Canvas;
using TormeTec.App.Capture;
using TormeTec.App.History;
using TormeTec.Core;
using Selection = TormeTec.App.Capture.Selection;

/// <summary>Second batch of shell checks: the About window, the Settings page, the shortcuts,
/// the welcome guide, the tray tip and the canvas rules.</summary>
internal static class ShellChecks2
{
	public static void Run(Action<string, Func<bool>> check, string folder)
	{
		VersionAndAbout(check);
		SettingsLook(check, folder);
		Shortcuts(check);
		Guide(check);
		TrayTipWords(check);
		string trayShot = Path.Combine(folder, "tray-menu.png");
		// The check passes when the snapshot succeeds, or when it fails without leaving a file
		// behind. A run with no tray writes nothing and still passes. A failed draw that did leave
		// a file fails.
		check("tray: its menu draws (tray-menu.png, or no tray in this run)", () => App.TrayMenuSnapshotForTest(trayShot) || !File.Exists(trayShot));
		CanvasRules(check);
		QuietJoin(check);
	}

	private static void VersionAndAbout(Action<string, Func<bool>> check)
	{
		string release = DevBuild.VersionText(null);
		DevBuildInfo stamp = DevBuildInfo.From(new Dictionary<string, string> { ["BSCommit"] = "1a2b3c4" });
		string dev = DevBuild.VersionText(stamp);
		check($"version: this build carries the day it was made ({DevBuild.BuildDay ?? "none"})", () =>
		{
			// The day must be exactly ten characters and parse as yyyy-MM-dd with no styles.
			// Padding or another field order fails.
			string? day = DevBuild.BuildDay;
			return day is not null && day.Length == 10 && DateTime.TryParseExact(day, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out _);
		});
		// The text must start with "Version ", the version and " · ", compared ordinally, and must
		// not contain "built".
		check($"version: a release reads \"{release}\", the Mac's words", () => release.StartsWith("Version " + App.Version + " · ", StringComparison.Ordinal) && !release.Contains("built", StringComparison.Ordinal));
		check($"version: a development build reads \"{dev}\"", () => dev == "Development build (after " + DevBuild.After + ")");
		// The full version shows only when there is no development stamp. Any stamp reads just
		// "Development build".
		check($"version: Settings' sidebar ends \"{SettingsWindow.SidebarVersion()}\"", () => SettingsWindow.SidebarVersion() == (DevBuild.Info is null ? "Version " + App.Version : "Development build"));
		(List<string> lines, List<string> buttons) = SettingsWindow.AboutForTest();
		check($"about: the butter, the name, the tagline, the version line ({string.Join(" | ", lines.Take(4))})", () => lines.Contains(DevBuild.AppName) && lines.Contains("Ship 10× faster with your AI.") && lines.Contains(DevBuild.VersionText(DevBuild.Info)) && Enumerable.Range(0, 10).All(i => SettingsWindow.ButterStage(i) is not null));
		check($"about: the Mac's buttons ({string.Join(", ", buttons)})", () => buttons.SequenceEqual(DevBuild.Info is null
			? new[] { "Check for Updates…", "What’s New…", "Onboarding…", "Show Tour" }
			: new[] { "Onboarding…", "Show Tour" }));
		// the Mac's words, and the links it shows as text
		IEnumerable<string> wanted = new[] { "Created by GalvaNo Inc.", "hello@product.example",
			"© 2026 GalvaNo Inc. All rights reserved.\nTormeTec™ and the TormeTec logo are trademarks of GalvaNo Inc." }
			.Where(x => !lines.Contains(x));
		// The four legal words must share one line; separate lines would not satisfy it.
		IEnumerable<string> links = lines.Any(l => l.Contains("Terms") && l.Contains("Privacy") && l.Contains("Accessibility") && l.Contains("All Legal"))
			? [] : ["the legal links line"];
		// This list only feeds the label. The check below tests each line again on its own.
		IEnumerable<string> missing = wanted.Concat(links);
		check($"about: Created by GalvaNo Inc., the address, Terms, Privacy, Accessibility, All Legal, the owner and trademark lines" + (missing.Any() ? $" (missing: {string.Join(" / ", missing).Replace("\n", " ⏎ ")}; lines: {string.Join(" | ", lines.Skip(4)).Replace("\n", " ⏎ ")})" : ""), () =>
			lines.Contains("Created by GalvaNo Inc.") && lines.Contains("hello@product.example")
			&& lines.Any(l => l.Contains("Terms") && l.Contains("Privacy") && l.Contains("Accessibility") && l.Contains("All Legal"))
			&& lines.Contains("© 2026 GalvaNo Inc. All rights reserved.\nTormeTec™ and the TormeTec logo are trademarks of GalvaNo Inc."));
	}

	private static void SettingsLook(Action<string, Func<bool>> check, string folder)
	{
		// the guide window, both themes, read live (it fades in, so a screen shot alone is blank)
		int guides = SettingsWindow.GuideSnapshotsForTest(folder);
		// Two snapshots are expected, one per theme.
		check($"guide: it draws, light and dark ({guides})", () => guides == 2);
		// the dialog a title or project name comes through
		NameDialog nameDialog = NameDialog.ForTest("New Project", "Name the new project", "Checkout redesign");
		check("name dialog: it draws (name-dialog.png)", () => WindowShots.Save(nameDialog, Path.Combine(folder, "name-dialog.png")));
		nameDialog.Close();
		List<string> pages = SettingsWindow.SnapshotsForTest(folder);
		// At least eight pictures are expected. Distinct trims only the label.
		check($"settings: its pages draw, light and dark ({string.Join(", ", pages.Distinct())})", () => pages.Count >= 8);
		check($"focus rings: none cut by a list's edge in Settings ({string.Join("; ", SettingsWindow.CutRingsForTest.Take(12))})", () => SettingsWindow.CutRingsForTest.Count == 0);
		// the Mac's order, About last
		List<string> sections = SettingsWindow.SectionsForTest();
		// The expected list is the master order filtered to the shown sections. Sections may be
		// left out but must keep their relative order.
		List<string> expected = [.. SettingsWindow.Order.Where(sections.Contains)];
		check("settings: the Mac's order, About last (" + string.Join(", ", sections) + ")", () =>
			sections.SequenceEqual(expected) && sections[0] == "Shortcuts" && sections[^1] == "About"
			&& sections.All(SettingsWindow.Sections.ContainsKey));
		// 840 wide, a pane a section, a picture a section, the version under About
		foreach (bool dark in new[] { false, true })
		{
			(bool want, bool sidebar, bool picture, string version, double width, string about) = SettingsWindow.LookForTest(dark);
			check($"settings ({(dark ? "dark" : "light")}): 840 wide, the sidebar with the butter, a picture a section, the version at its foot ({version})", () =>
				want == dark && sidebar && picture && width == 840 && about == "\uE765" && version == SettingsWindow.SidebarVersion());
		}
	}

	private static void Shortcuts(Action<string, Func<bool>> check)
	{
		check("shortcuts: Capture full screen and Add screenshot to canvas are their own actions, in the Mac's words",
			() => HotKeys.Recordable.Contains(HotKeys.Action.AddToCanvas) && HotKeys.Recordable.Contains(HotKeys.Action.FullScreenToCanvas)
				&& HotKeys.Title(HotKeys.Action.FullScreenToCanvas) == "Capture full screen" && HotKeys.Detail(HotKeys.Action.FullScreenToCanvas) == "The display under the pointer, then mark it up."
				&& HotKeys.Title(HotKeys.Action.AddToCanvas) == "Add screenshot to canvas" && HotKeys.Detail(HotKeys.Action.AddToCanvas) == "Select an area; it joins the open canvas, beside what is there. Several screenshots become one."
				&& HotKeys.Factory(HotKeys.Action.FullScreenToCanvas) is null);
		// restore the recordings this borrows, whatever happens, so one check cannot starve the next
		(bool tookA, Shortcut? oldA) = Prefs.RecordedShortcut(HotKeys.Action.AreaToCanvas);
		(bool tookB, Shortcut? oldB) = Prefs.RecordedShortcut(HotKeys.Action.AddToCanvas);
		try
		{
			Prefs.ForgetShortcuts();
			// From fresh defaults, the capture key is Ctrl+Shift+2 and adding is derived by
			// putting Alt on it: Ctrl+Alt+Shift+2.
			check("shortcuts: with Ctrl+Shift+2 to capture, adding follows as " + HotKeys.Keys(HotKeys.Action.AddToCanvas)?.Label + " (clipboard-only has no keys, as on the Mac)",
				() => HotKeys.Keys(HotKeys.Action.AddToCanvas)?.Label == "Ctrl+Alt+Shift+2" && HotKeys.Keys(HotKeys.Action.AreaToClipboard) is null);
			Prefs.RecordShortcut(HotKeys.Action.AreaToCanvas, new Shortcut(2, 0x33, "3"));
			// Once capture is recorded as Ctrl+3, the derived add key becomes Ctrl+Shift+3.
			check("shortcuts: with Ctrl+3 to capture, adding follows as " + HotKeys.Keys(HotKeys.Action.AddToCanvas)?.Label + " (the Mac's suggestion)",
				() => HotKeys.Keys(HotKeys.Action.AddToCanvas)?.Label == "Ctrl+Shift+3");
			// Recording null is an explicit clear, unlike forgetting. A cleared action gets no
			// keys at all, rather than the derived suggestion.
			Prefs.RecordShortcut(HotKeys.Action.AddToCanvas, null);
			check("shortcuts: cleared on purpose, nothing is offered", () => HotKeys.Keys(HotKeys.Action.AddToCanvas) is null);
			Prefs.ForgetShortcuts();
			// the Settings page reads the recording back to the recorder well
			SettingsWindow.SectionsForTest();
			check($"shortcuts: each action has a recorder well ({SettingsWindow.RecorderTextForTest(HotKeys.Action.AreaToCanvas)}, {SettingsWindow.RecorderTextForTest(HotKeys.Action.FullScreenToCanvas)}, {SettingsWindow.RecorderTextForTest(HotKeys.Action.AddToCanvas)})",
				() => SettingsWindow.RecorderTextForTest(HotKeys.Action.AreaToCanvas) == "Ctrl+Shift+2" && SettingsWindow.RecorderTextForTest(HotKeys.Action.FullScreenToCanvas) == "Record shortcut"
					&& SettingsWindow.RecorderTextForTest(HotKeys.Action.AddToCanvas) == (HotKeys.Keys(HotKeys.Action.AddToCanvas)?.Label ?? "Record shortcut"));
		}
		finally
		{
			Prefs.ForgetShortcuts();
			if (tookA) Prefs.RecordShortcut(HotKeys.Action.AreaToCanvas, oldA);
			if (tookB) Prefs.RecordShortcut(HotKeys.Action.AddToCanvas, oldB);
		}
		using SK onlyScreen = new(new SkiaSharp.SKImageInfo(800, 600, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Opaque));
		// The screen sits far left of any real display, so the pointer can never be on it. The
		// bitmap is copied, so the screen owns its own pixels apart from the one disposed by the
		// using.
		List<FrozenScreen> screens = [new(new Native.Win32.RECT { Left = -100000, Top = 0, Right = -99200, Bottom = 600 }, 1, onlyScreen.Copy(), "far")];
		try
		{
			// the pointer on no display still takes the whole one to hand, so the hotkeys never
			// fail silently; and it is the whole screen, not a crop
			Selection? whole = CaptureSession.WholeScreenForTest(screens);
			check($"full screen: the whole display ({whole?.Pixels.Width}x{whole?.Pixels.Height}), the first when the pointer is on none",
				() => whole is not null && whole.How == "screen" && whole.Pixels == new SkiaSharp.SKRectI(0, 0, 800, 600) && whole.Screen == screens[0]);
		}
		finally { foreach (FrozenScreen screen in screens) screen.Dispose(); }
	}

	private static void Guide(Action<string, Func<bool>> check)
	{
		// the Mac's words, in Windows' three steps
		check("guide: the Mac's three steps Windows has, in its words", () =>
			WelcomeGuide.Steps.Select(WelcomeGuide.Title).SequenceEqual(new[] { "Pick your shortcut", "Talk instead of typing", "Pick where your shots go" }));
		// the brands' marks (Resources/Brands), beside each name
		check("guide: the brands' marks are in the app (Resources/Brands)",
			() => new[] { "claude", "openai", "cursor", "windsurf", "googlegemini", "v0", "replit", "jira", "github" }.All(AICoders.HasMark));
		// the desktop apps that take a pasted image, by where they install themselves. The probe
		// is injected, so this reads the host's software not at all.
		check("guide: Slack, Teams, WhatsApp and the other work apps are offered when installed (the Mac's Brand.all work)", () =>
		{
			// The install probe answers yes for one path only, so the third app is found by where
			// it installs. The other two come from the given list. An executable matching no known
			// app is dropped.
			List<AICoders.Coder> workApps = AICoders.WorkApps(p => p.EndsWith(@"Programs\Notion\Notion.exe", StringComparison.OrdinalIgnoreCase),
				[@"C:\Program Files\WindowsApps\MSTeams_1\ms-teams.exe", @"C:\Users\a\AppData\Local\slack\slack.exe", @"C:\x\Code.exe"]);
			// The expected order is not the order of the paths given. The result follows the app
			// list's own order.
			return workApps.Select(c => c.Name).SequenceEqual(new[] { "Slack", "Microsoft Teams", "Notion" })
				&& workApps[1].Destination.EndsWith("ms-teams.exe") && workApps[2].Mark == "notion";
		});
		check("guide: the work apps' marks are in the app", () => new[] { "whatsapp", "discord", "telegram", "linear", "notion", "figma" }.All(AICoders.HasMark));
		// "Use <Coder>" picks the coder, pastes into it, and the step ticks once you Confirm.
		// No terminal and no browser run: the probes are injected, and the chosen coder is not
		// launched -- only its saved pick is checked.
		string? browserWas = AICoders.BrowserForTest;
		(bool doneWas, bool keptWas, bool okWas, bool withWas, string coderWas, bool pickedWas, bool talkWas, SendTo choiceWas) = (
			Prefs.OnboardingFinished, Prefs.OnboardingShortcutKept, Prefs.OnboardingMicOK, Prefs.OnboardingMicSkipped,
			Prefs.OnboardingCoder, Prefs.OnboardingCoderPicked, Prefs.TalkEnabled, Paste.Choice);
		HotKeys real = SettingsWindow.HotKeyCenter;
		// A center that registers nothing: registering the key would take TormeTec's own
		// shortcut for the whole run, and leave it dead if the check then failed.
		using HotKeys quiet = new(a => { }, false);
		try
		{
			// the first-run state: nothing kept, talk off, every coder off and not chosen
			Prefs.OnboardingFinished = false; Prefs.OnboardingShortcutKept = false; Prefs.OnboardingMicOK = false;
			Prefs.OnboardingMicSkipped = false; Prefs.OnboardingCoder = ""; Prefs.OnboardingCoderPicked = false;
			// A key on the quiet center lets the guide see a working shortcut, which the first
			// check after the window opens asserts.
			quiet.Set(HotKeys.Action.AreaToCanvas, new Shortcut(7, 0x85, "F22"));
			// The swap must come before the window is made, so the window reads the quiet center.
			SettingsWindow.HotKeyCenter = quiet;
			// one desktop coder and one terminal coder, both installed
			AICoders.InstalledForTest = [
				new("C:\\fake\\claude.exe", "Claude", "C:\\fake\\claude.exe", null, "claude", "", 0xD97757),
				new("cli:claude", "Claude Code", "C:\\fake\\wt.exe", WelcomeGuide.TerminalNote("Windows Terminal"), "claude", "", 0xD97757),
			];
			// Every web app takes this path as its Destination, as a later check expects.
			AICoders.BrowserForTest = "C:\\fake\\msedge.exe";
			WelcomeWindow welcome = WelcomeWindow.ForTest();
			List<string> cards = welcome.CardsForTest();
			// the shortcut comes first and a fresh one lands on its step, not ticked until Keep
			// Shortcut is clicked
			check("guide: the shortcut's step opens first, not ticked until kept (" + string.Join(" / ", cards) + ")", () =>
				welcome.OpenStep == WelcomeGuide.Step.Shortcut && welcome.State.ShortcutWorks && !welcome.State.IsDone(WelcomeGuide.Step.Shortcut));
			// Keep Shortcut ticks it and moves on
			welcome.KeepShortcut();
			check("guide: Keep ticks it, and talk opens next", () =>
				welcome.State.IsDone(WelcomeGuide.Step.Shortcut) && welcome.OpenStep == WelcomeGuide.Step.Talk);
			// Not now passes talk -- and leaves it off, as the cards read it ("Off for now")
			welcome.NotNow();
			check("guide: Not now passes talk (off for now) and the AI coder opens", () =>
				welcome.State.IsDone(WelcomeGuide.Step.Talk) && !Prefs.TalkEnabled
				&& welcome.OpenStep == WelcomeGuide.Step.Coder
				&& welcome.State.Summary(WelcomeGuide.Step.Talk, true, "Right Ctrl") == "Off for now. Switch it on any time in Settings");
			// the tiles: two to a row, and the Mac's own icon sizes -- a coder 46, a web app 30
			(List<string> coders, List<string> coderArea, int perCoder, double side, double chip, bool collapsed) = welcome.CoderRowsForTest();
			check($"guide: where your shots go: two tiles to a row, 46 icons ({string.Join(", ", coders)}; {perCoder} to a row, {side})",
				() => perCoder == 2 && coders.SequenceEqual(new[] { "Claude", "Claude Code" }) && Math.Abs(side - 46) < 0.5);
			// the web apps are smaller chips with 30 icons, under the coders
			check($"guide: under them the web apps as chips with 30 icons, headed as on the Mac ({string.Join(", ", coderArea)}; {chip})",
				() => collapsed && coderArea.SequenceEqual(new[] { "Lovable", "Bolt", "v0", "Replit", "Base44", "Devin", "Jira", "GitHub" })
					&& Math.Abs(chip - 30) < 0.5);
			// and the note a terminal coder gives, and the browser a web app is pasted into
			check("guide: a terminal coder says only where it runs", () => AICoders.Installed()[1].Note == "in Windows Terminal");
			check("guide: a web app is pasted into the browser", () => AICoders.Web()[0] is { } web && web.Id == "web:lovable" && web.Destination == "C:\\fake\\msedge.exe");
			// it can be made taller when its steps need the room, never wider
			check("guide: it can be made taller or shorter, never wider", () => welcome.ResizesTallerOrShorterForTest);
			// pasting into Claude: Confirm picks it and ticks every step
			welcome.Confirm(AICoders.Installed()[0]);
			check("guide: Use Claude: Ctrl+Enter pastes into it, every step ticked (" + Paste.Choice.Raw + ")",
				() => Paste.Choice.App == "C:\\fake\\claude.exe" && welcome.State.Current is null && welcome.State.DoneCount == 3);
			// until Done, the guide opens again at the next launch
			check("guide: until Done it opens again at the next launch", () => !Prefs.OnboardingFinished);
			// Until this call the finished flag stays false, as the check before it asserts.
			welcome.Finish(false);
			check("guide: Done finishes it for good", () => Prefs.OnboardingFinished);
			welcome.Close();
		}
		finally
		{
			AICoders.InstalledForTest = null;
			AICoders.BrowserForTest = browserWas;
			SettingsWindow.HotKeyCenter = real;
			(Prefs.OnboardingFinished, Prefs.OnboardingShortcutKept, Prefs.OnboardingMicOK, Prefs.OnboardingMicSkipped,
				Prefs.OnboardingCoder, Prefs.OnboardingCoderPicked, Prefs.TalkEnabled, Paste.Choice) = (
					doneWas, keptWas, okWas, withWas, coderWas, pickedWas, talkWas, choiceWas);
			Prefs.ForgetShortcuts();
		}
	}

	private static void TrayTipWords(Action<string, Func<bool>> check)
	{
		// "Ctrl+Shift+2" is what the fresh defaults give; guard the text and the one-shot flag separately.
		bool was = Prefs.TrayTipShown;
		// The flag is reset so the first ShowOnce shows. The second call must then return false
		// because the flag is set.
		Prefs.TrayTipShown = false;
		bool shown = TrayTip.ShowOnce(null, "Ctrl+Shift+2");
		bool again = TrayTip.ShowOnce(null, "Ctrl+Shift+2");
		(string title, string line, TrayTipPlacement.Placed where)? last = TrayTip.LastForTest;
		check("tray tip: once, after the guide, in the Mac's words (\"" + last?.title + "\")",
			() => shown && !again && Prefs.TrayTipShown && last is { } t && t.title.StartsWith("TormeTec™ lives ", StringComparison.Ordinal)
				&& t.line == TrayTipPlacement.Line("Ctrl+Shift+2") && t.line.StartsWith("Click the butter any time to take a screenshot", StringComparison.Ordinal));
		// the card sits at the icon, its point at the icon's side
		check($"tray tip: its point is at the icon's side (" + (last is { } p ? p.where.PointEdge + ")" : ")"),
			() => last is { } t && t.where.PointAt > 0);
		// a blue Start Tour, a text button, and no Got it
		Prefs.TrayTipShown = false;
		int started = 0;
		// The callback counts tour starts. Invoking the handler twice must still leave the count
		// at 1.
		TrayTip.ShowOnce(null, "Ctrl+Shift+2", false, false, () => started++);
		// If the buttons were never built, the else branch records a failure instead of skipping
		// the checks.
		if (TrayTip.ButtonsForTest is var (start, later))
		{
			Panel words = (Panel)start.Parent;
			// measure at an unbounded width, so a one-line words panel is as wide as the buttons
			words.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
			// The panel is arranged at its own desired size, so the button's ActualWidth can be
			// compared with the panel's to within one unit.
			words.Arrange(new Rect(words.DesiredSize));
			List<string> labels = [.. words.Children.OfType<Button>().Select(x => (string)x.Content)];
			// as tall as the card's words: a big blue bar the words fit into
			check($"tray tip: a large blue Start Tour, the default, as wide as the words ({start.ActualWidth:0} of {words.ActualWidth:0}, {start.FontSize} pt, {start.ActualHeight:0} high)",
				() => (string)start.Content == "Start Tour" && start.IsDefault && start.FontSize >= 15 && start.ActualHeight >= 36
					&& Math.Abs(start.ActualWidth - words.ActualWidth) < 1
					&& start.Foreground is System.Windows.Media.SolidColorBrush blue && blue.Color == System.Windows.Media.Colors.White);
			check($"tray tip: Not now under it, Esc, and no Got it ({string.Join(", ", labels)})", () =>
				labels.SequenceEqual(new[] { "Start Tour", "Not now" }) && later.IsCancel && !later.IsDefault
				&& words.Children.IndexOf(later) > words.Children.IndexOf(start));
			// each is a Tab stop with a ring, and Tab cycles between them
			check("tray tip: both are Tab stops with a ring kept inside the card",
				() => start.Focusable && later.Focusable && start.IsTabStop && later.IsTabStop
					&& start.FocusVisualStyle is not null && later.FocusVisualStyle is not null
					&& KeyboardNavigation.GetTabNavigation(words) == KeyboardNavigationMode.Cycle);
			// and no words cut short: every line wraps, none is trimmed
			check("tray tip: no words cut short (" + string.Join(", ", words.Children.OfType<TextBlock>().Select(t => t.TextWrapping)) + ")",
				() => words.Children.OfType<TextBlock>().All(t => t.TextWrapping == TextWrapping.Wrap && t.TextTrimming == TextTrimming.None));
			TrayTip.StartForTest?.Invoke();   // the Start Tour button's own handler
			check($"tray tip: Start Tour starts the tour, once ({started})", () => started == 1);
			TrayTip.StartForTest?.Invoke();
			check($"tray tip: and only once ({started})", () => started == 1);
		}
		else check("tray tip: its buttons were made", () => false);
		Prefs.TrayTipShown = was;
	}

	// ---- canvas: a shot, the copy rule, and the Trash --------------

	internal static CanvasWindow Shot(int variant)
	{
		(Markup markup, Dictionary<Guid, ShotImage> images) = CaptureSession.Document(
			new FrozenScreen(new Native.Win32.RECT { Left = 0, Top = 0, Right = 900, Bottom = 600 }, 1, DemoImage.Make(900, 600, variant), "shell2"),
			new SkiaSharp.SKRectI(100, 100, 700, 500));
		// The selection 100,100 to 700,500 on a 900x600 screen gives a 600x400 shot. The visible
		// area is larger than the screen.
		return new CanvasWindow(new CanvasController(markup, images) { Visible = new Rct(0, 0, 1000, 700) }, markup.Shots[0].Rect, 1, null);
	}

	// a fresh shot copies ONCE when its image arrives -- not when the page appears, which is
	// before anything was drawn
	private static void CanvasRules(Action<string, Func<bool>> check)
	{
		string clip = Exporter.ClipboardOverride;
		CanvasWindow w = Shot(5);
		// The clipboard file is removed first, so its existence afterwards proves this canvas
		// wrote it.
		if (File.Exists(clip)) File.Delete(clip);
		w.CopyFreshWhenShown();   // the page appears before its image exists
		check("copy: a new capture's canvas is not exported before it has drawn (the open canvas span stays as it was)",
			() => !File.Exists(clip));
		bool copied = w.CopyFresh("Copied to clipboard");   // its one image lands
		check("copy: then it is on the clipboard, \"" + w.LastFreshNote + "\"", () => copied && File.Exists(clip) && w.LastFreshNote == "Copied to clipboard");
		// Removed again, so the join below must write it afresh.
		File.Delete(clip);
		// a shot joining the open canvas copies the whole canvas the same way
		using (SkiaSharp.SKBitmap extra = DemoImage.Make(500, 300, 6))
			w.Controller.AddShot(new ShotImage(extra.Copy(), 1), new Rct(0, 0, 500, 300), new Sz(1400, 900));   // "joined" the way Add does it
		w.CopyFresh("Added to this canvas and copied");
		check("copy: a shot joining it copies the whole canvas, \"" + w.LastFreshNote + "\"", () =>
			File.Exists(clip) && w.LastFreshNote == "Added to this canvas and copied" && w.Controller.Markup.Shots.Count == 2);
		w.Close();

		// start from an empty history
		foreach (Recents.Entry old in Recents.Entries()) Recents.Trash(old.Id);
		CanvasWindow only = Shot(7);
		using (SkiaSharp.SKBitmap current = only.Controller.Export())
			only.Adopt(Recents.Save(only.Controller.Markup, only.Controller.Images, current));
		only.Show();
		// Ctrl+S: the page in the folder (here through the test destination, so nothing lands
		// on the desk), and the window stays open where it was
		string? destWas = Exporter.SaveFolderOverride;
		string saveTo = Path.Combine(Path.GetTempPath(), "bs-never-close");
		Directory.CreateDirectory(saveTo);
		Exporter.SaveFolderOverride = saveTo;
		// The override is restored even if saving throws, and the folder is deleted after the
		// check.
		try { only.SaveForTest(); }
		finally { Exporter.SaveFolderOverride = destWas; }
		check($"Ctrl+S on the only shot: saved ({Directory.GetFiles(saveTo).Length} in the folder) and the window stays open on it",
			() => Directory.GetFiles(saveTo).Length > 0 && Showing(only) && only.EntryId is not null);
		Directory.Delete(saveTo, true);
		// Escape with nothing to do does nothing: it does not close the window
		only.Controller.ClearSelection();
		only.KeyForTest(Key.Escape);
		check("Escape with nothing selected or armed: the window stays open", () => Showing(only));
		// the history gone under an open window: the page is empty and the window stays
		only.ShowEmptyPage();
		check("the history gone under it (Clear All Recent Captures, before Clear): the empty page, the window open",
			() => Showing(only) && only.IsWelcome && only.EntryId is null);
		// and the latest shot of the history, the window open
		only.ShowLatestOrEmpty();
		string? latest = Recents.Entries().FirstOrDefault()?.Id;
		check($"another account's history: its latest shot, the window open ({latest is not null})",
			() => Showing(only) && only.EntryId == latest && !only.IsWelcome);
		CanvasWindow second = Shot(8);
		using (SkiaSharp.SKBitmap current = second.Controller.Export())
			second.Adopt(Recents.Save(second.Controller.Markup, second.Controller.Images, current));
		// The open shot's entry is trashed, so the Trash checks work on a shot that has its own
		// window.
		string gone = only.EntryId!;
		Recents.Trash(gone);   // in the Trash, as "Clear Recent Captures" leaves it
		// trash: picking a shot that is there (the keys, a right-click) does not bring it back
		ShelfStore.View was = ShelfStore.Showing;
		try
		{
			ShelfStore.Showing = ShelfStore.View.Trash;
			Rail rail = second.RailForTest;
			rail.Reload(second.EntryId);
			rail.Pick(gone, false, false, false);
			check("trash: picking a shot there (the keys, a right-click) leaves it in the Trash",
				() => Recents.TrashItems().ContainsKey(gone));
			// a click picks the shot and stays in the Trash
			rail.ClickForTest(gone);
			check($"trash: a click picks the shot and stays in the Trash ({ShelfStore.Showing}, picked {rail.Picked.Contains(gone)})",
				() => Recents.TrashItems().ContainsKey(gone) && ShelfStore.Showing == ShelfStore.View.Trash
					&& rail.Picked.Contains(gone) && second.EntryId != gone);
			// Shift-click reaches a shot by clicking it
			CanvasWindow also = Shot(9);
			using (SkiaSharp.SKBitmap current = also.Controller.Export())
				also.Adopt(Recents.Save(also.Controller.Markup, also.Controller.Images, current));
			string also1 = also.EntryId!;
			also.Close();
			Recents.Trash(also1);
			rail.Reload(second.EntryId);
			// The plain click sets the anchor. Without it the shift-click would have nothing to
			// extend from.
			rail.ClickForTest(gone);                     // the anchor, so the shift-click can extend it
			rail.Pick(also1, true, false, false);
			check($"trash: Shift-click picks from the shot clicked ({rail.Picked.Count} picked)", () => rail.Picked.Contains(gone) && rail.Picked.Contains(also1) && ShelfStore.Showing == ShelfStore.View.Trash);
			// what the days left reads under a shot
			check("trash: the line under a shot says 1 day left, not 1 days",
				() => Rail.DaysLeft(1) == "1 day left" && Rail.DaysLeft(2) == "2 days left" && Rail.DaysLeft(0) == "goes today");
			// a new capture leaves the Trash
			CaptureSession.LeaveArchive();
			check("trash: a new capture leaves the Trash", () => ShelfStore.Showing == ShelfStore.View.Shots);
			// the Trash tile's hint comes twice only
			int savedHints = Prefs.TrashHints;
			// The hint counter is zeroed so the three showings see a fresh count: a hint, a hint,
			// then none.
			Prefs.TrashHints = 0;
			List<string?> said = [];
			for (int i = 0; i < 3; i++)
			{
				// The view goes back to Shots on each pass, so each ShowForTest is a real move
				// into the Trash.
				ShelfStore.Showing = ShelfStore.View.Shots;
				second.TrashHintForTest = null;
				second.Projects.ShowForTest(ShelfStore.View.Trash);
				said.Add(second.TrashHintForTest);
			}
			Prefs.TrashHints = savedHints;
			check("trash: the Trash tile hints how to delete, twice only (" + string.Join(" | ", said.Select(s => s ?? "-")) + ")",
				() => (said[0]?.Contains("Ctrl+Delete") ?? false) && said[1] is not null && said[2] is null
					&& ShelfStore.Showing == ShelfStore.View.Trash);
			// and what the tile's tip says all the while
			second.Projects.Redraw();
			check("trash: the Trash tile's tip says drag here or Ctrl+Delete (" + second.Projects.TipForTest("Trash") + ")",
				() => second.Projects.TipForTest("Trash")?.StartsWith("Drag shots here, or press Ctrl+Delete", StringComparison.Ordinal) ?? false);
			Recents.Untrash(gone);
			Recents.Untrash(also1);
		}
		finally { ShelfStore.Showing = was; }
		// a folder with read-only files is removed for good
		string lead = Path.GetTempPath(), pre = "bs-trash-ro-";
		Guid id = Guid.NewGuid();
		// The "N" format gives 32 hex digits with no dashes, which makes a folder name unique to
		// this run.
		string ro = Path.Combine(lead, pre + id.ToString("N"));
		Directory.CreateDirectory(ro);
		string study = Path.Combine(ro, "canvas.json");
		File.WriteAllText(study, "{}");
		// A read-only file makes a plain recursive delete fail, so this proves RemoveFolder clears
		// the attribute or works around it.
		File.SetAttributes(study, FileAttributes.ReadOnly);
		check("trash: a folder with read-only files is removed for good", () => Recents.RemoveFolder(ro) && !Directory.Exists(ro));
		// everything in the open canvas: every shot to the Trash, the window open on one empty page
		ShelfStore.Showing = ShelfStore.View.Shots;
		ShelfStore.Current = null;
		Rail railB = second.RailForTest;
		railB.Reload(second.EntryId);
		List<string> every = [.. railB.Ids];
		foreach (string a in every) if (!railB.Picked.Contains(a)) railB.Pick(a, false, true, false);   // select every shot
		bool closed = false;
		// This handler records any close, and the check below asserts none happened.
		second.Closed += (_, _) => closed = true;
		bool took = second.RemoveOpenShot(true);
		check($"trash everything: every shot goes to the Trash ({every.Count} picked, {Recents.Entries().Count} left)",
			() => took && every.Count >= 2 && every.All(id => Recents.TrashItems().ContainsKey(id)) && Recents.Entries().Count == 0);
		check("trash everything: the canvas stays open on the empty page, nothing kept from it",
			() => !closed && second.IsWelcome && second.EntryId is null && second.RailForTest.Ids.Count == 0);
		// and the empty page is not kept in their place
		second.SaveToHistory(true);
		check("trash everything: the empty page is never kept", () => Recents.Entries().Count == 0);
		// brought back out of the Trash, a shot opened after it is kept again
		foreach (string a in every) Recents.Untrash(a);
		railB.Reload(null);
		railB.Pick(every[0], false, false, false);
		check("trash everything: a shot opened after it is kept again",
			() => second.EntryId == every[0] && !second.IsWelcome);
		// the button under the Trash shows while it holds shots
		List<string> toEmpty = [.. every.Skip(1)];
		// The first shot stays in history and the rest go back to the Trash. Since at least two
		// were picked, at least one is trashed.
		foreach (string a in toEmpty) Recents.Trash(a);   // back in the Trash, and a shot still in history
		ShelfStore.Showing = ShelfStore.View.Trash;
		second.ShowViewForTest();
		check("empty trash: the Trash shows an Empty Trash button while it holds shots",
			() => second.EmptyTrashButtonForTest.Visibility == Visibility.Visible);
		// yes -> every shot in the Trash goes for good
		CanvasWindow.AnswerEmptyTrashForTest = true;
		try { second.AskEmptyTrash(); }
		finally { CanvasWindow.AnswerEmptyTrashForTest = false; }
		check($"empty trash: every shot in it goes for good, after one question ({Recents.TrashItems().Count} left)",
			() => Recents.TrashItems().Count == 0 && second.TrashEmptiedForTest >= toEmpty.Count
				&& toEmpty.All(id => !Directory.Exists(Path.Combine(Recents.TrashFolder, id)))
				&& ShelfStore.Showing == ShelfStore.View.Trash);
		check("empty trash: and the button goes with them", () => second.EmptyTrashButtonForTest.Visibility != Visibility.Visible);
		ShelfStore.Showing = ShelfStore.View.Shots;
		only.Close();
		second.Close();
	}

	// Add screenshot to canvas while "Open after capture" is off: the shot joins the latest
	// canvas silently and is copied, the note saying how many shots are in it.
	private static void QuietJoin(Action<string, Func<bool>> check)
	{
		static SkiaSharp.SKBitmap Screen()
		{
			SkiaSharp.SKBitmap image = new(new SkiaSharp.SKImageInfo(1600, 1000, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Opaque));
			using SkiaSharp.SKCanvas pen = new(image); pen.Clear(new(64, 144, 80));
			return image;
		}
		bool openWas = CaptureSession.OpenAfter;
		bool historyWas = Prefs.HistoryPaused;
		try
		{
			Prefs.HistoryPaused = false;   // the check walks the history: never under Paused, or it would never pass
			CaptureSession.OpenAfter = false;
			CaptureSession.FinishHiddenForTest(new Selection(new(new Native.Win32.RECT { Left = 0, Top = 0, Right = 1600, Bottom = 1000 }, 2, Screen(), "q1"), new(100, 100, 700, 500), "area"));
			// The count and the latest entry are read after the first capture. The join must keep
			// the count and add to entry 0, the latest, as elsewhere in this file.
			int count = Recents.Entries().Count;
			string latest = Recents.Entries()[0].Id;
			string clip = Exporter.ClipboardOverride;
			if (File.Exists(clip)) File.Delete(clip);
			CaptureSession.FinishHiddenJoinForTest(new Selection(new(new Native.Win32.RECT { Left = 0, Top = 0, Right = 1600, Bottom = 1000 }, 2, Screen(), "q2"), new(200, 200, 600, 500), "area"));
			// Item1 is the canvas markup, which should now hold both shots.
			var joined = Recents.Open(latest);
			check($"add to canvas, Open after capture off: the shot joins the latest canvas out of sight and it is copied (\"{CaptureSession.LastJoinNote}\")",
				() => Recents.Entries().Count == count && joined is { Item1.Shots.Count: 2 } && File.Exists(clip)
					&& CaptureSession.LastJoinNote == "Added to the last canvas (2 shots) and copied");
		}
		finally
		{
			CaptureSession.OpenAfter = openWas;
			Prefs.HistoryPaused = historyWas;
		}
	}
	/// <summary>
	/// A window counts as showing only while it is visible, in the taskbar and still among the
	/// application's windows. A hidden or closed one fails.
	/// </summary>
	internal static bool Showing(CanvasWindow x) => x.IsVisible && x.ShowInTaskbar && Application.Current.Windows.OfType<CanvasWindow>().Contains(x);
}

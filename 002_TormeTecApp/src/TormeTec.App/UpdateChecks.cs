using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TormeTec.Core;

namespace TormeTec.App;

// The update story's self-checks: the update channel, the push file and what it may do, the required-update window and
// its notice toast on dev, with no network and nothing the user can press. Signing, install, relaunch and passive check
// timing are not covered here.
internal static class UpdateChecks
{
	/// <summary>
	/// `check` takes a label and a predicate for the harness. `folder` receives the sq.version file
	/// and the two PNGs.
	/// </summary>
	public static void Run(Action<string, Func<bool>> check, string folder)
	{
		// Taken before any step; the last check compares against it to show no step sent anything.
		var baseline = Telemetry.Attempts;

		// 1. The channel read from a Setup copy's metadata file: one beta file, one stable file, and no file.
		var sq = Path.Combine(folder, "sq.version");
		File.WriteAllText(sq, "<package><metadata><id>TormeTec.App</id><version>0.2.0-beta.1</version><channel>beta</channel></metadata></package>");
		var beta = Updates.ReadInstalledChannel(sq);
		File.WriteAllText(sq, "<package><metadata><version>0.1.3</version><channel>stable</channel></metadata></package>");
		var stable = Updates.ReadInstalledChannel(sq);
		File.Delete(sq);
		// The file is deleted by now, so the predicate's second read is the no-file case again.
		// This running copy must have no channel on record, and Get early versions must be off.
		check($"update: early versions follow the Setup's channel until set (beta Setup → {beta}, site Setup → {stable}, no file → {Updates.ReadInstalledChannel(sq) ?? "none"}, this copy → \"{Updates.InstalledChannel}\", Get early versions {Prefs.BetaUpdates})",
			() => beta == "beta" && stable == "stable" && Updates.ReadInstalledChannel(sq) == null && Updates.InstalledChannel == "" && !Prefs.BetaUpdates);

		// 2. The self-check reads no push file and holds no update.
		check("update: the self-check reads no push file and holds nothing", () => !Updates.PushStarted && !Updates.Used());

		// 3. The push file itself: the stamp rule and the required floor. The stamp is reset first, whatever a manual run
		// left behind.
		var stage = Updates.StageForCheck(false, false);
		try
		{
			Prefs.WindowsPushStamp = ""; // a manual run's leftovers would have this version's stamp seen
			var pushed = Updates.ApplyWindowsPush(new("2026-11-26T03:00:00Z", null), "0.2.0");
			// The same stamp a second time is not fresh, so this must return false.
			var repeat = Updates.ApplyWindowsPush(new("2026-11-26T03:00:00Z", null), "0.2.0");
			check("update: windows.json with a new stamp checks once, and does not force",
				() => pushed && !repeat && !Updates.Forced && Prefs.WindowsPushStamp == "2026-11-26T03:00:00Z");
			var atMinimum = Updates.ApplyWindowsPush(new("2026-11-26T03:00:00Z", "0.2.0"), "0.2.0");
			check("update: a minimum this version already meets does nothing", () => !atMinimum && !Updates.Forced);
			// A prerelease ranks below its release, so 0.2.1-beta.2 is under the 0.2.1 minimum.
			var forced = Updates.ApplyWindowsPush(new("2026-11-26T03:00:00Z", "0.2.1"), "0.2.1-beta.2");
			check("update: a minimum above this version (0.2.1 over 0.2.1-beta.2) forces, even with a stamp already seen", () => forced && Updates.Forced);
			// Forced is only ever or-ed in, so a push without a minimum can't clear it.
			var later = Updates.ApplyWindowsPush(new("2026-11-26T04:00:00Z", null), "0.2.1-beta.2");
			check("update: and a later push without a minimum does not undo it (for the rest of the run, as on the Mac)", () => later && Updates.Forced);

			// 4. The capture-flow rule: neither a downloading nor a downloaded update holds a capture back.
			Updates.StageForCheck(true, true);
			var downloading = Updates.Used();
			Updates.StageForCheck(true, false, "0.2.1");
			var waiting = Updates.Used();
			check("update: a capture always goes ahead, forced or not, downloading or downloaded",
				() => !downloading && !waiting && !ForcedUpdate.ShowWindowOnUse(true, true) && !ForcedUpdate.ShowWindowOnUse(false, true));
		}
		finally { stage(); } // back to the pre-step stage

		// 5. Stable shows nothing: a forced update meets no window, no toast and takes no focus.
		check("update: no notice on stable: a forced update downloaded and a capture asked for bring up no window, no toast and take no focus",
			() =>
			{
				var before = Capsule.Last;
				return Updates.SilentForCheck() && Capsule.Last == before && !Capsule.IsShowing;
			});

		// 6. The toast, on dev: it goes away on its own and takes no focus.
		DevToast(check);

		// 7. The required-update window: its words, its default button and the call behind it, and its pixels, cut to a file.
		Window(check, folder);

		check("update: nothing was sent", () => Telemetry.Attempts == baseline && !Updates.PushStarted);
	}

	// The dev notice toast's robot: show, wait 4.5 s, look, wait 1.2 s more, look again. The toast must be gone by then,
	// and the foreground window must be the one it was, or at least not the toast's nor another of this process's.
	static void DevToast(Action<string, Func<bool>> check)
	{
		// `?? ""` makes the check fail on the words instead of throwing.
		var words = VersionNote.Updated("0.2.30", "abc1234", "0.2.30", "0123abc", dev: true) ?? "";
		var quiet = Capsule.Quiet;
		// Taken before the toast, to compare with the front window afterwards.
		var start = TormeTec.App.Native.Win32.GetForegroundWindow();
		Capsule.Quiet = false; // the notice, not another family's silence
		bool late, after, kept;
		try
		{
			// A 5-second toast, looked at 4.5 s in (still up) and 5.7 s in (gone).
			App.Toast(words, 5);
			Pump(TimeSpan.FromSeconds(4.5));
			late = Capsule.IsShowing;
			// Taken while the toast is up, so its handle is still known after it closes.
			var shown = Capsule.ShowingHandle;
			Pump(TimeSpan.FromSeconds(1.2));
			after = Capsule.IsShowing;
			var front = TormeTec.App.Native.Win32.GetForegroundWindow();
			// && binds first: the old front window, or any window that is neither the toast nor
			// one of this process's.
			kept = front == start || front != shown && !Ours(front);
		}
		finally { Capsule.Quiet = quiet; }
		check($"update: toast on dev, gone after 5 s, no focus taken (\"{words}\", at 4.5 s {late}, at 5.7 s {after}, front kept {kept})",
			() => words == "Your TormeTec™ has been updated to v0.2.30 (build 0123abc)" && late && !after && kept
				&& Capsule.Last is { Item2: 5 });
	}

	// Whether a window belongs to this process
	static bool Ours(IntPtr hwnd)
	{
		if (hwnd == IntPtr.Zero) return false;
		TormeTec.App.Native.Win32.GetWindowThreadProcessId(hwnd, out var pid);
		// The id comes back unsigned; the cast matches it to Environment.ProcessId.
		return (int)pid == Environment.ProcessId;
	}

	// Runs the frames: the toast's own clock can't fire inside one synchronous stretch
	static void Pump(TimeSpan time)
	{
		var frame = new DispatcherFrame();
		// At ContextIdle the tick waits behind higher-priority work queued by the deadline.
		var timer = new DispatcherTimer(time, DispatcherPriority.ContextIdle, (_, _) => frame.Continue = false, Dispatcher.CurrentDispatcher);
		timer.Start();
		Dispatcher.PushFrame(frame); // returns when the timer's tick released the frame
		timer.Stop();
	}

	static void Window(Action<string, Func<bool>> check, string folder)
	{
		int clicked = 0, notes = 0;
		var parts = RequiredUpdateWindow.Build("0.2.0", "0.2.1", "Escape while choosing an area keeps you in the app you were in",
			() => clicked++, () => notes++);
		var words = parts.Words;
		check("update: the window says what the Mac's says (" + string.Join(" | ", words) + ")",
			() => words.SequenceEqual(["A new TormeTec™ is ready", "0.2.0", "0.2.1", "What’s new: Escape while choosing an area keeps you in the app you were in. See release notes", "Update now", "Updating automatically in 30 seconds"]));
		check("update: Update now is the default button and calls the update", () =>
		{
			// Raises Click without a real press. The notes callback must not run.
			parts.Button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
			return parts.Button.IsDefault && clicked == 1 && notes == 0;
		});
		var size = Save(parts.Root, folder, "update-required.png");
		check($"update: the window draws 540 wide ({size.Width:0}×{size.Height:0}), update-required.png",
			() => Math.Abs(size.Width - 540) < 0.5 && size.Height > 300);
		// with no release notes the window only links them
		var plain = RequiredUpdateWindow.Build("0.2.0", "0.10.0-beta.12", null, () => { }, () => { });
		// Words[2] is the new version exactly as given; Words[3] is the notes line.
		check("update: with no release notes it only links them", () => plain.Words[3] == "See release notes" && plain.Words[2] == "0.10.0-beta.12");
		Save(plain.Root, folder, "update-required-plain.png");
	}

	static Size Save(FrameworkElement e, string folder, string name)
	{
		// Laid out at its natural size and drawn at 2x
		e.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
		var natural = e.DesiredSize;
		e.Arrange(new Rect(natural));
		e.UpdateLayout();
		try
		{
			// 192 DPI is 2 × 96, so 540 DIPs wide gives 1080 pixels.
			var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
				(int)Math.Ceiling(natural.Width * 2), (int)Math.Ceiling(natural.Height * 2), 192, 192,
				System.Windows.Media.PixelFormats.Pbgra32);
			bitmap.Render(e);
			var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
			encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
			using var file = File.Create(Path.Combine(folder, name));
			encoder.Save(file);
		}
		catch (Exception ex) when (ex is InvalidOperationException or IOException or ArgumentException)
		{
			AppLog.Write($"update check: {name} not written ({ex.Message})");
		}
		return natural;
	}
}

using System;
using System.Windows;
using System.Windows.Threading;
using TormeTec.App.Canvas;
using TormeTec.App.Capture;
using TormeTec.Core;

namespace TormeTec.App.Projects.Shared;

/// <summary>
/// Two computers of one person, meeting in a test against a stand-in
/// live service. What is checked here is that this project's client
/// joins the shot's room, that the two computers in one room really
/// share, that the lobby says which shot a computer has open, that an
/// arrow crosses without anyone waiting, and that another account's
/// room of the same name stays apart.
/// </summary>
static class LiveChecks
{
	/// <summary>
	/// Runs a nested dispatcher frame, so posted work keeps being handled while a check waits. It
	/// ends when done() is true or the time is up, whichever comes first. A timeout throws nothing;
	/// the check that follows is what fails.
	/// </summary>
	static void Pump(Func<bool> done, double seconds = 3)
	{
		var deadline = DateTime.UtcNow.AddSeconds(seconds);
		var frame = new DispatcherFrame();
		var timer = new DispatcherTimer(TimeSpan.FromMilliseconds(15), DispatcherPriority.Background,
			(_, _) => { if (done() || DateTime.UtcNow > deadline) frame.Continue = false; }, Dispatcher.CurrentDispatcher);
		timer.Start();
		// When the condition already holds, no frame is pushed, so there is no wait for the first
		// 15 ms tick.
		if (!done()) Dispatcher.PushFrame(frame);
		timer.Stop();
	}

	public static void Run(Action<string, Func<bool>> check, string folder)
	{
		// Everything the holding of a shot uses is put back, whatever
		// throws: a check that fails halfway must leave the live service
		// as it was, so the next thing done in this process talks to the
		// Service and not to this check's stand-in.
		var live = Sharing.Live;
		// All four hooks are taken as one tuple and put back together in the finally below.
		var saved = (live.Url, live.Token, live.MakeSocket, live.Post);
		CanvasWindow? w = null;
		var others = new List<LiveClient>();
		try
		{
			var hub = new LiveStandIn();
			live.Url = () => new Uri("wss://live.selfcheck.test/");
			live.Token = () => hub.Token("acct-dana", "pc-check", "Dana");
			live.MakeSocket = hub.Connect;
			live.Post = a => Sharing.OnMain(a);
			var other = new LiveClient
			{
				Url = live.Url,
				Token = () => hub.Token("acct-dana", "mac-check", "Dana"),
				MakeSocket = hub.Connect
			};
			others.Add(other);
			var ops = new List<LiveClient.Event>();
			// Received is read under the same lock it is written under. Seen hands out a copy, so
			// a check never enumerates the list while an event is being added.
			other.Received += e => { lock (ops) ops.Add(e); };
			List<LiveClient.Event> Seen() { lock (ops) return ops.ToList(); }

			var (m, shots) = CaptureSession.Document(
				new FrozenScreen(new Native.Win32.RECT { Left = 0, Top = 0, Right = 1600, Bottom = 1000 }, 1,
					DemoImage.Make(1600, 1000, 4), "live"),
				new(200, 200, 1000, 700));
			var c = new CanvasController(m, shots) { Visible = new Rct(0, 0, 1400, 900) };
			w = new CanvasWindow(c, m.Shots[0].Rect);

			// The shot is open and the window is alive: both computers
			// join the room, and their names stand.
			w.LiveRoomOverride = "me:20261126-130000-L1VE";
			w.LiveNow();
			other.Follow("me:20261126-130000-L1VE");
			// Each side must have had a first message as well as a connection. That way the marks
			// below are not sent before both computers are in the room.
			Pump(() => live.Connected && other.Connected && live.ReceivedCount >= 1 && other.ReceivedCount >= 1);
			check("live: this PC and the person's other computer join the open shot's room (" + w.LiveRoomForTest + ")",
				() => live.Connected && other.Connected && w.LiveRoomForTest == "me:20261126-130000-L1VE");

			// The arrow, drawn by hand, comes whole to the other
			// computer in less than a second.
			var t0 = DateTime.UtcNow;
			c.PointerDown(new Pt(700, 300), CanvasController.Mods.None, 4, 1);
			c.PointerMove(new Pt(600, 350), CanvasController.Mods.None);
			c.PointerMove(new Pt(500, 400), CanvasController.Mods.None);
			c.PointerUp(new Pt(500, 400), CanvasController.Mods.None);
			// The hand-drawn arrow is the last markup item. The wait below matches it by item
			// equality, not by id.
			var drawn = c.Markup.Items[^1];
			Pump(() => Seen().OfType<LiveClient.Op>().Any(o => o.Item == drawn));
			// The time includes Pump's polling of up to 15 ms. If Pump gave up after its 3 s, this
			// passes 1000 and the check fails.
			var took = (DateTime.UtcNow - t0).TotalMilliseconds;
			check($"live: an arrow drawn here reaches the other computer whole, in well under a second ({took:0} ms)",
				() => Seen().OfType<LiveClient.Op>().Any(o => o.Item == drawn) && took < 1000);

			// And the other way: what changes on the other computer is
			// on this one too — joined to the open shot without changing
			// what can be undone here, and gone when its change to
			// remove comes.
			var theirs = Item.Arrow(new Pt(300, 600), new Pt(420, 520), 3, 2);
			// Undo state and item count are taken before the remote mark, so the check can prove
			// it added exactly one item and left undo as it was.
			var undoable = c.CanUndo;
			var steps = c.Markup.Items.Count;
			other.SendMark(theirs);
			Pump(() => w.Controller.Markup.Items.Any(i => i.Id == theirs.Id));
			check("live: a mark drawn on the other computer joins the open shot here",
				() => w.Controller.Markup.Items.Any(i => i.Id == theirs.Id) && w.Controller.Markup.Items.Count == steps + 1
					&& w.Controller.CanUndo == undoable);
			// A null mark with an id asks for that item's removal.
			other.SendMark(null, theirs.Id);
			Pump(() => w.Controller.Markup.Items.All(i => i.Id != theirs.Id));
			check("live: and goes when it goes there", () => w.Controller.Markup.Items.All(i => i.Id != theirs.Id));
			// Their pointer shows here with their name, and goes with it.
			other.SendPointer(new Pt(640, 420), false);
			Pump(() => w.LivePointersForTest.Count > 0);
			check("live: the other computer's pointer shows with the person's name (" + string.Join(", ", w.LivePointersForTest) + ")",
				() => w.LivePointersForTest.SequenceEqual(["Dana"]));

			// The lobby: this PC reports the shot it has open, and the
			// other computer sees that — another shot under the same
			// label follows there too — and the project shot above is
			// not told to the lobby, which is for the person's own
			// computers' shots.
			live.SetLobbies(["me:*"]);
			other.SetLobbies(["me:*"]);
			other.At("");
			Pump(() => live.PeopleOn("me:20261126-130000-L1VE").Count == 1);
			check("live: the lobby says which shot the other computer has open (" + live.PresenceForTest + ")",
				() => live.PeopleOn("me:20261126-130000-L1VE").Count == 1);
			other.At("");
			Pump(() => live.PeopleOn("me:20261126-130100-N3XT").Count == 1);
			check("live: and follows it to the next shot",
				() => live.PeopleOn("me:20261126-130100-N3XT").Count == 1 && live.PeopleOn("me:20261126-130000-L1VE").Count == 0);
			other.At("");
			Pump(() => live.PeopleOn("me:20261126-130100-N3XT").Count == 0);
			check("live: a project shot is not told to the own-computers lobby",
				() => live.PeopleOn("me:20261126-130100-N3XT").Count == 0);

			// A stranger with the same shot name under another account
			// shares nothing with the person's room, in either direction.
			var stranger = new LiveClient
			{
				Url = live.Url,
				Token = () => hub.Token("acct-omer", "pc-omer", "Omer"),
				MakeSocket = hub.Connect
			};
			others.Add(stranger);
			stranger.Follow("me:20261126-130000-L1VE");
			// The stranger must be in its room before it sends. Otherwise the apartness check
			// below would pass on marks that were never sent.
			Pump(() => stranger.ReceivedCount >= 1);
			var count = w.Controller.Markup.Items.Count;
			stranger.SendMark(Item.Arrow(new Pt(10, 10), new Pt(60, 60), 3, 2));
			stranger.SendPointer(new Pt(10, 10), false);
			// A condition that is never true makes this always wait the full 0.4 s. Here the check
			// proves that nothing arrived.
			Pump(() => false, 0.4);
			check("live: another account's room of the same name stays apart",
				() => w.Controller.Markup.Items.Count == count && w.LivePointersForTest.SequenceEqual(["Dana"]));

			// The other computer leaves the shot: its pointer is taken
			// away, as a person leaving a room.
			other.Follow(null);
			Pump(() => w.LivePointersForTest.Count == 0);
			check("live: the other leaving the shot takes its pointer away", () => w.LivePointersForTest.Count == 0);
		}
		catch (Exception e) when (e is InvalidOperationException or NullReferenceException or ArgumentException or System.IO.IOException)
		{
			check("live: the checks ran to the end (" + e.GetType().Name + ": " + e.Message + ")", () => false);
		}
		finally
		{
			foreach (var o in others) o.Close();
			w?.Close();
			live.Close();
			(live.Url, live.Token, live.MakeSocket, live.Post) = saved;
		}
	}
}

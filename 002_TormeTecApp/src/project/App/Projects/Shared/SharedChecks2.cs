/*
 * Drives a scripted second round of collaboration checks against an in-process projects server,
 * and reports each result through the check callback as a label and a predicate. Run saves the
 * sharing, live-client and history settings, calls Round, turns a listed set of exception types
 * into one failed check, and puts the saved settings back in its finally block. Round creates a
 * project as the owner and joins a second account through its own SharedProjects in a separate
 * folder. It then walks through status, comments, notifications, rail filters, drafts, project
 * pictures and live presence, and each step relies on state left by the one before. Pump and Until
 * keep the WPF dispatcher running while tasks finish, so continuations posted to this thread can
 * complete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TormeTec.App.Canvas;
using TormeTec.App.Capture;
using TormeTec.App.History;
using TormeTec.App.Sync;
using TormeTec.Core;
using SkiaSharp;
namespace TormeTec.App.Projects.Shared
  {
  // The second collaboration round: status, mentions, notifications, and the
  // live layer. Two accounts on one in-process server; the open-shot card,
  // the thumbnail, the people row, the activity panel and the bell menu are
  // what the app shows.
  internal static class SharedChecks2
    {
    private static T Pump<T> (Task<T> t)
      {
      // The cast picks the non-generic overload below; without it this call would resolve to this
      // same method and recurse.
      Pump ((Task) t);
      if (! t.IsCompletedSuccessfully)
        {
        return default;
        }
      return t.Result;
      }

    private static void Pump (Task t)
      {
      // Gives every awaited operation up to ten seconds.
      Until (() => t.IsCompleted, 10, t);
      }

    // Runs the dispatcher until done says so or the time is up.
    private static void Until (Func<bool> done, double seconds, Task t = null)
      {
      // The deadline is only compared inside the timer tick, so the frame can outlast it by up to
      // one 20 ms interval.
      DateTime           deadline = DateTime.UtcNow.AddSeconds (seconds);
      // A nested dispatcher frame keeps processing queued work, including task continuations
      // posted back to this thread, while this method blocks its caller.
      DispatcherFrame    frame    = new DispatcherFrame();
      // The timer polls every 20 ms at Background priority, so normal-priority dispatcher work
      // runs before each poll.
      DispatcherTimer    timer    = new DispatcherTimer (TimeSpan.FromMilliseconds (20), DispatcherPriority.Background, (_, _) =>
        {
        if (done() || DateTime.UtcNow > deadline)
          {
          frame.Continue = false;
          }
        }, Dispatcher.CurrentDispatcher);
      timer.Start();
      // If the condition already holds, the frame is never pushed. This avoids entering a loop
      // that would wait at least one timer tick before exiting.
      if (! done())
        {
        Dispatcher.PushFrame (frame);
        }
      // Stopping the timer releases it from the dispatcher, so it does not keep ticking against a
      // frame that has already ended.
      timer.Stop();
      // Only a task that faulted is logged, using its first inner exception. A timeout or a
      // cancellation leaves no log line.
      if (t?.IsFaulted == true)
        {
        AppLog.Write ("shared check 2: " + t.Exception?.InnerException?.GetType().Name + ": " + t.Exception?.InnerException?.Message);
        }
      }

    /// <summary>
    /// Builds a canvas window around one shot. It uses a 1200×800 demo screen whose pixels depend
    /// on seed, with a capture rectangle from (200,150) to (1000,650), which gives an 800×500 shot.
    /// The controller's visible area is 1400×900, and the window opens on the first shot's
    /// rectangle.
    /// </summary>
    private static CanvasWindow Window (int seed)
      {
      (Markup markup, Dictionary<Guid, ShotImage> images) = CaptureSession.Document (
        new FrozenScreen (new Native.Win32.RECT { Left = 0, Top = 0, Right = 1200, Bottom = 800 }, 1, DemoImage.Make (1200, 800, seed), "shared2"),
        new SKRectI (200, 150, 1000, 650));
      return new CanvasWindow (new CanvasController (markup, images) { Visible = new Rct (0, 0, 1400, 900) }, markup.Shots[0].Rect, 1, null);
      }

    // One round with both accounts. Whatever it did on the way out, the
    // sharing setup and the live client go back as they were.
    public static void Run (Action<string, Func<bool>> check, string folder)
      {
      Prefs.ShowMarksByPersonCard                = true;
      Prefs.ShowCommentsCard                     = true;
      // Each shared hook and each live-client delegate is captured before Round replaces it, so
      // the finally block can reinstall it.
      Func<string, ISyncTransport>                savedTransport = Sharing.MakeTransport;
      Func<string>                                savedToken = Sharing.Token;
      bool                                        wasPaused = Prefs.HistoryPaused;
      LiveClient                                  live = Sharing.Live;
      Func<Uri>                                   savedUrl = live.Url;
      Func<string>                                savedLiveToken = live.Token;
      Func<ILiveSocket>                           savedMakeSocket = live.MakeSocket;
      Action<Action>                              savedPost = live.Post;
      // Round appends every window and extra live client it opens to these lists, so they are
      // closed even when the round stops partway.
      List<CanvasWindow>                          canvases  = new List<CanvasWindow>();
      List<LiveClient>                            openLive  = new List<LiveClient>();
      Prefs.HistoryPaused                        = false;
      try
        {
        // Exceptions outside the filtered types are not caught here. They still run the finally
        // block, then propagate to the caller.
        Round (check, folder, canvases, openLive );
        }
      catch (Exception ex)
        when (ex is IOException || ex is InvalidOperationException || ex is NullReferenceException || ex is ProjectsFailure || ex is KeyNotFoundException || ex is ArgumentException)
        {
        // An exception stops the round; it counts as one failed check.
        check ("shared 2: the checks ran to the end (" + ex.GetType().Name + ": " + ex.Message + ")", () => false);
        }
      finally
        {
        // Extra live clients and windows are closed first. Then the shared live client is closed
        // before its delegates are swapped back, so it does not reconnect using the round's hub.
        foreach (LiveClient c in openLive)
          {
          c.Close();
          }
        foreach (CanvasWindow w in canvases)
          {
          w.Close();
          }
        live.Close();
        live.Url                                 = savedUrl;
        live.Token                               = savedLiveToken;
        live.MakeSocket                          = savedMakeSocket;
        live.Post                                = savedPost;
        GoogleSignIn.ClientOverride              = null;
        Sharing.MakeTransport                    = savedTransport;
        Sharing.Token                            = savedToken;
        // Test mode is switched off before Restart, so the restart rebuilds sharing from the
        // restored transport and token factories.
        Sharing.ForTest (false);
        Sharing.Restart();
        // Clears the shelf selection that Round set, and returns the shelf to the shots view.
        ShelfStore.Current                       = null;
        ShelfStore.Showing                       = ShelfStore.View.Shots;
        Prefs.HistoryPaused                      = wasPaused;
        }
      }

    /// <summary>
    /// Runs the whole round with the owner as the main app account and a second account driving its
    /// own SharedProjects. Many checks read state produced by earlier steps, so the order of the
    /// blocks matters.
    /// </summary>
    private static void Round (Action<string, Func<bool>> check, string folder, List<CanvasWindow> windows, List<LiveClient> others)
      {
      const string       key         = "000000000000-selfcheck000000000000000000000000.apps.googleusercontent.com";
      // Every account, mail, op and transport in the round comes from this one server object.
      ProjectsStandIn    server      = new ProjectsStandIn();
      string             allonToken  = server.Account ("Allon", "allon@example.com");
      string             allon       = server.AcctOf ("Allon");
      string             dinaAcct    = server.AcctOf ("Dina");
      GoogleSignIn.ClientOverride    = new GoogleClient (key, "check");
      Sharing.ForTest (true);
      // The app's shared layer talks to the server as the owner. Restart applies this transport
      // and token.
      Sharing.MakeTransport          = _ => server.For (allonToken);
      Sharing.Token                  = () => allonToken;
      Sharing.Restart();
      SharedProjects store = Sharing.Store;
      // If sharing did not come up, nothing after this point can run, so the round records one
      // failed check and stops.
      if (! Sharing.On)
        {
        check ("shared 2: shared projects are on", () => false);
        return;
        }
      string pid = Pump (store.Create ("Checkout", null)).Id;
      Pump (store.Invite (pid, new[] { "dina@example.com" }));

      // Dina joins through the same code, so that her shots go up under her
      // account and its write access is checked for real rather than assumed.
      string dinaToken = server.Account ("Dina", "dina@example.com");
      // The second account's folder is deleted first, so state saved by an earlier run cannot leak
      // into this one.
      string dinaFolder = Path.Combine (folder, "shared2-dina");
      if (Directory.Exists (dinaFolder))
        {
        Directory.Delete (dinaFolder, true);
        }
      SharedProjects dina = new SharedProjects (
        Path.Combine (dinaFolder, "Projects", "state.json"),
        server.For (dinaToken),
        new FolderHost (dinaFolder),
        () => dinaToken );
      Pump (dina.Join (SharedMerge.JoinCode (server.Mail.Last().Item2)));
      // Both sides sync once, so the owner sees the new member and the joiner sees the project.
      Pump (store.Run());
      Pump (dina.Run());

      // A shot first, so that the card has an author and a following.
      ShelfStore.Showing             = ShelfStore.View.Shots;
      ShelfStore.Current             = pid;
      CanvasWindow w                 = Window (11);
      windows.Add (w);
      // Saving with the shelf set to the project makes this capture that project's shot, and the
      // entry id names it afterwards.
      w.SaveToHistory (true);
      string id                      = w.EntryId;
      Recents.ShelfName (id);
      store.ToldAbout (pid);
      store.Now                      = () => DateTime.UtcNow.AddSeconds (7);
      Pump (store.Run());
      Pump (dina.Run());

      // ----- status and the discussion card -----
      w.RefreshDiscussForTest();
      DiscussionCard card            = w.DiscussionForTest;
      check ("discussion: a shared shot's card, one idea per line (" + string.Join (" | ", card?.Lines() ?? new List<string>()) + ")",
        () => card != null
        && card.Lines().Take (3).SequenceEqual (new[] { "Following", "Comments", "About this shot. Everyone in Checkout sees them." })
        && card.Lines().Contains ("No comments yet")
        && card.Lines().Contains ("Ask a question or say what’s wrong. Type @ and a name to tell someone.")
        && card.Lines().SkipWhile (x => x != "Tracking").SequenceEqual (new[] { "Tracking", "Added by", "You", "Status", "New", "Assigned to", "Nobody" })
        && card.Placeholder == "Write a comment…"
        && card.KeysLine == "Enter sends. Shift+Enter starts a new line.");

      check ("rail: the people row under the title (" + string.Join (" | ", w.RailPeopleForTest.Lines()) + ")",
        () => w.RailPeopleForTest.Lines().SequenceEqual (new[] { "2 people", "Everyone", "·", "Open" }));

      // Dina takes it on. What follows is told: the status change, the
      // assignment, and the mention.
      int told = SharedNotices.Shown.Count;
      // The status change also names the owner as assignee, which is why the check expects an
      // assignment notice as well as a status notice.
      Pump (dina.SetStatus (id, SharedWork.Status.Progress, allon));
      Pump (dina.AddComment (id, "@Allon can you confirm the total?"));
      Pump (store.Run());
      List<(string, string, string, bool)>      shown = SharedNotices.Shown.Skip (told).ToList();
      string              account = string.Join (" | ", shown.Select (t => t.Item1 + ": " + t.Item2.Replace ("\n", " / ")));
      check ("notifications: the status, the assignment and the mention, each told once (" + account + ")",
        () => shown.Count == 3
        && shown.All (t => t.Item1 == "Checkout" && t.Item3 == id)
        && shown.Any (t => t.Item2 == "Dina marked your shot In progress")
        && shown.Any (t => t.Item2 == "Dina assigned you a shot")
        && shown.Any (t => t.Item2 == "Dina tagged you\n“@Allon can you confirm the total?”"));

      // The strip.
      w.RefreshTilesForTest();
      // The tile's number must match this count as a string, or be absent when it is zero. For
      // example, a count of 1 must show "1", and a count of 0 must show null.
      int fresh                      = Sharing.Notifications (pid);
      check ("strip: the tile's red number counts shots, new or with unread comments, once each ("
        + (w.Projects.NewOf (pid) ?? "none") + ", " + fresh + " shot(s), " + store.NeedsYou (pid) + " waiting)",
        () => store.NeedsYou (pid) >= 1
        && fresh <= 1
        && w.Projects.NewOf (pid) == (fresh > 0 ? fresh.ToString() : null));
      card                           = w.DiscussionForTest;
      check ("discussion: Status and Assigned to as labelled rows with first names, her comment (" + string.Join (" | ", card?.Lines() ?? new List<string>()) + ")",
        () => card != null
        && card.Lines().Contains ("In progress")
        && card.Lines().Contains ("You")
        && ! card.Lines().Contains ("Nobody")
        && card.Lines().Contains ("@Allon can you confirm the total?")
        && card.Lines().Any (x => x.StartsWith ("Dina  ", StringComparison.Ordinal))
        && ! card.Lines().Contains ("No comments yet")
        && card.Placeholder == "Reply…");

      // The reply names her, and the name goes up as her mention and not only
      // as text, even though it was typed by hand.
      card.Reply                     = "Thanks @Di";
      // Typing a partial mention makes the card list suggestions among its lines. The lines are
      // captured here, before the reply text is replaced.
      List<string>               suggested      = card.Lines();
      card.Reply                     = "Fixed it, @Dina have a look";
      // Send yields false on failure or timeout, so the check needs sent to be true, and also
      // needs the reply box cleared afterwards.
      bool sent                      = Pump (card.Send());
      SharedProjects.Comment posted = store.CommentsOf (id).LastOrDefault();
      check ("discussion: typing @Di suggests Dina; Enter posts the reply with its mention ("
        + posted?.Text + ")",
        () => suggested.Contains ("@Dina")
        && sent
        && posted?.Text == "Fixed it, @Dina have a look"
        && posted.Mentions.Contains (dinaAcct)
        && card.Reply == ""
        && server.Ops.Any (o => o.StartsWith ("comment allon")));

      // The status and the assignee, changed from the card.
      Pump (card.SetStatus (SharedWork.Status.Fixed));
      Pump (card.Assign (dinaAcct));
      // The work record is compared by value: status Fixed, assigned to the second account, added
      // by the owner. The check expects exactly two setStatus ops from the owner after these two
      // card calls.
      check ("discussion: the status and the assignee change from the card (" + string.Join (" | ", card.Lines().Take (8)) + ")",
        () => store.WorkOf (id) == new SharedWork.Shot (SharedWork.Status.Fixed, dinaAcct, allon)
        && card.Lines().Contains ("Fixed")
        && card.Lines().Any (x => x.StartsWith ("Dina", StringComparison.Ordinal) && ! x.StartsWith ("Dina  ", StringComparison.Ordinal))
        && server.Ops.Count (o => o.StartsWith ("setStatus allon")) == 2);

      // The bell. Off unfollows the shot; on again follows it.
      bool bellWas                   = card.BellOn;
      // The bell is read between two toggles. It must start on, go off, and come back on.
      Pump (card.ToggleBell());
      bool bellOff                   = card.BellOn;
      Pump (card.ToggleBell());
      check ("discussion: the bell unfollows the shot and follows it again",
        () => bellWas && ! bellOff && card.BellOn);
      Pump (dina.Run());
      check ("discussion: Dina gets the reply, the status and her assignment",
        () => dina.CommentsOf (id).Any (c => c.Text == "Fixed it, @Dina have a look")
        && dina.WorkOf (id) is { Status: SharedWork.Status.Fixed }
        && dina.NeedsYou (pid) >= 1);

      // ----- the statuses and the people filters -----
      bool                        listedOpen       = w.RailForTest.Ids.Contains (id);
      w.RailPeopleForTest.SetStatus (SharedWork.StatusFilter.Fixed);
      bool                        listedFixed      = w.RailForTest.Ids.Contains (id);
      w.RailPeopleForTest.SetWho (dinaAcct);
      bool                        listedDinas      = w.RailForTest.Ids.Contains (id);
      w.RailPeopleForTest.SetWho (allon);
      bool                        listedMine       = w.RailForTest.Ids.Contains (id);
      check ("rail: Open leaves a Fixed shot out, Fixed shows it; Dina's shots leave it out, Me shows it (" + string.Join (" | ", w.RailPeopleForTest.Lines()) + ")",
        () => ! listedOpen && listedFixed
        && ! listedDinas && listedMine
        && w.RailPeopleForTest.Lines().SequenceEqual (new[] { "2 people", "Me", "·", "Fixed" }));

      // Before any mark is drawn, the shot's tile must read as a draft and show Draft in place of
      // the status chip.
      List<string>               bare             = w.RailForTest.MarksOn (id);
      check ("rail: a shared shot with no marks is a draft tile, Draft in the status chip's place (" + string.Join (", ", bare) + ")",
        () => bare.Contains ("status:Draft")
        && bare.Contains ("draft")
        && ! bare.Contains ("status:Fixed"));

      // The status shows on the thumbnail once the shot has a mark.
      w.Controller.PointerDown (new Pt (150, 120), CanvasController.Mods.None, 4, 1);
      w.Controller.PointerMove (new Pt (300, 250), CanvasController.Mods.None);
      w.Controller.PointerUp (new Pt (450, 380), CanvasController.Mods.None);
      w.Controller.FinishText();
      List<string>               marks            = w.RailForTest.MarksOn (id);
      check ("rail: the thumbnail shows its reporter, its status chip and its comments (" + string.Join (", ", marks) + ")",
        () => marks.Contains ("face:A")
        && marks.Contains ("status:Fixed")
        && ! marks.Contains ("draft")
        && marks.Any (m => m.StartsWith ("comments:2", StringComparison.Ordinal)));

      // ----- the activity feed, and the Notifications menu -----
      w.RailPeopleForTest.SetWho (null);
      w.RailPeopleForTest.SetStatus (SharedWork.StatusFilter.Open);
      w.RailPeopleForTest.ToggleActivity (false);
      ActivityPanel              panel            = w.RailPeopleForTest.Panel;
      // If the panel is null, the lifted comparison is false, so the wait runs its full five
      // seconds and the check then sees an empty list.
      Until ( () => panel?.Lines().Count > 4, 5 );
      List<string>               lines            = panel?.Lines() ?? new List<string>();
      check ("activity: who did what, newest first (" + string.Join (" | ", lines.Take (10)) + ")",
        () => lines.Contains ("You assigned Dina a shot")
        && lines.Contains ("You marked a shot Fixed")
        && lines.Contains ("Dina tagged you: “@Allon can you confirm the total?”")
        && lines.Contains ("Dina joined")
        && lines.Contains ("You added a shot")
        && lines.Contains ("You made the project")
        && lines.IndexOf ("You assigned Dina a shot") < lines.IndexOf ("Dina joined"));
      panel?.MarkAllRead();
      panel?.Close();
      check ("activity: Mark all read clears the bell's dot",
        () => ! store.HasNew (pid));

      // A null menu gives an empty header list, and that fails the exact-sequence check.
      ContextMenu                menuRaw          = w.Projects.NotificationsMenu (pid);
      List<string>               menu             = menuRaw?.Items.OfType<MenuItem>().Select (i => (string) i.Header).ToList() ?? new List<string>();
      check ("strip: a shared tile's Notifications menu (" + string.Join (", ", menu) + ")",
        () => menu.SequenceEqual (new[] { "Everything", "Mentions and My Shots", "Nothing",
          "Email Me What I Missed", "Start New Screenshots as Drafts" }));

      // Nothing means nothing is told.
      Pump (store.Follow (pid, SharedWork.Follow.None));
      int quiet = SharedNotices.Shown.Count;
      Pump (dina.AddComment (id, "@Allon one more thing"));
      Pump (store.Run());
      check ("notifications: with Nothing, nothing is told", () => SharedNotices.Shown.Count == quiet && store.ProjectById (pid)?.Follow == SharedWork.Follow.None);
      Pump (store.Follow (pid, SharedWork.Follow.All));

      // ----- drafts -----
      // With the project drafting, a finished capture waits on the account
      // instead of going up, and the shared bar says what it is.
      store.SetDrafts (pid, true);
      CanvasWindow w2                = Window (12);
      windows.Add (w2);
      w2.SaveToHistory (true);
      string draft                   = w2.EntryId;
      // The capture's shelf name must be flagged as a draft in the store, and the bar must offer
      // exactly one button, Share.
      check ("drafts: a capture into a drafts project waits, only yours (" + w2.SharedBarText + "; " + string.Join (", ", w2.SharedBarButtons) + ")",
        () => w2.SharedBarText == "Draft: only you see it"
        && w2.SharedBarButtons.SequenceEqual (new[] { "Share with Checkout  Ctrl+Shift+S" })
        && store.IsDraft (Recents.ShelfName (draft)));
      w2.RailForTest.Reload (draft);
      List<string>               draftMarks       = w2.RailForTest.MarksOn (draft);
      // A sync runs before the check, so the absence of any server op mentioning the draft shows
      // the sync skipped it.
      Pump (store.Run());
      check ("drafts: its thumbnail says Draft, and nothing goes up (" + string.Join (", ", draftMarks) + ")",
        () => draftMarks.Contains ("status:Draft")
        && draftMarks.Contains ("draft")
        && ! server.Ops.Any (o => o.Contains (draft)));

      // Share uploads it to the project.
      bool shared                    = w2.ShareDraft();
      Pump (store.Run());
      check ("drafts: Share (Ctrl+Shift+S) sends it to the project",
        () => shared
        && server.Ops.Any (o => o.StartsWith ("commit allon") && o.Contains (draft))
        && w2.SharedBarText == "");
      store.SetDrafts (pid, false);

      // ----- the picture -----
      byte[]                      square;
      // The picture is normalized from a 300×300 demo bitmap. The using block disposes the bitmap
      // once its bytes are taken.
      using (SKBitmap made = DemoImage.Make (300, 300, 3))
        {
        square                         = ProjectImages.Normalize (made, true);
        }
      // If normalization returns null, Set is never called and set stays false.
      bool                        set            = square != null && Pump (SharedIcons.Set (pid, square));
      w.RefreshTilesForTest();
      Pump (dina.Run());
      (byte[] Png, string Tag)?  got            = Pump (dina.FetchIcon (pid));
      check ("picture: the owner's picture shows on the shared tile and reaches the others",
        () => set && ProjectImages.CanChange (pid)
        && w.Projects.ShowsPicture (pid)
        && dina.ProjectById (pid)?.Icon is { Length: > 0 } d && d == store.ProjectById (pid)?.Icon
        && got is { } g && g.Png.SequenceEqual (square));

      // Someone else's project's picture is fetched and kept, and she never
      // gets to change it.
      SharedProjects.Project     dinas          = Pump (dina.Create ("Dina’s site", null));
      byte[]                      png;
      using (SKBitmap bitmap = DemoImage.Make (300, 300, 4))
        {
        png                            = ProjectImages.Normalize (bitmap, true);
        }
      Pump (dina.SetIcon (dinas.Id, png));
      Pump (dina.Invite (dinas.Id, new[] { "allon@example.com" }));
      Pump (store.Run());
      Pump (store.Accept (dinas.Id));

      // Captured before waiting, so the check can show the image was not cached yet when the
      // invite was accepted, and arrived afterwards.
      BitmapSource                        before         = SharedIcons.Image (dinas.Id);
      Until ( () => SharedIcons.Image (dinas.Id) != null, 5 );
      check ("picture: someone else's project's picture is fetched once and kept; only its owner may change it",
        () => before == null
        && SharedIcons.Image (dinas.Id) is not null
        && ! ProjectImages.CanChange (dinas.Id));

      // ----- live presence -----
      // The shot Dina has open shows her on its thumbnail.
      LiveStandIn          hub = new LiveStandIn { IsMember = (_, _) => true };
      LiveClient            me  = Sharing.Live;
      // The app's live client is closed before its URL, token, socket factory and posting delegate
      // are replaced. Callbacks are posted through Sharing.OnMain.
      me.Close();
      me.Url                     = () => new Uri ("wss://live.selfcheck.test/");
      me.Token                   = () => hub.Token (allon, "pc-check", "Allon");
      me.MakeSocket              = hub.Connect;
      me.Post                    = a => Sharing.OnMain (a);
      // The second account's client copies the URL factory but has its own token and uses the same
      // hub. It is added to others so Run closes it.
      LiveClient dinaLive = new LiveClient { Url = me.Url, Token = () => hub.Token (dinaAcct, "pc-dina", "Dina Levi"), MakeSocket = hub.Connect };
      others.Add (dinaLive);
      // The lobby key is the project id behind "p:" with a "*" for all shots. A single shot uses
      // its id instead, so project "abc" and shot "x1" would give "p:abc:x1".
      string                            the            = "p:" + pid + ":*";
      me.SetLobbies (new[] { the });
      me.Retry();
      dinaLive.SetLobbies (new[] { the });
      dinaLive.At ("p:" + pid + ":" + id);
      dinaLive.Retry();
      // Waits until the app's client sees exactly one person on that shot.
      Until ( () => me.PeopleOn ("p:" + pid + ":" + id).Count == 1, 5 );
      w.RailPeopleForTest.SetStatus (SharedWork.StatusFilter.All);
      Until ( () => w.RailForTest.MarksOn (id).Contains ("here:Dina"), 3 );
      List<string>               here             = w.RailForTest.MarksOn (id);
      check ("live: the shot Dina has open shows her name on its thumbnail (" + string.Join (", ", here) + "; " + me.PresenceForTest + ")",
        () => here.Contains ("here:Dina") && here.Contains ("ring"));
      // Moving the second client off every shot must remove the here mark within three seconds.
      dinaLive.At (null);
      Until ( () => ! w.RailForTest.MarksOn (id).Contains ("here:Dina"), 3 );
      check ("live: and goes when she moves off it", () => ! w.RailForTest.MarksOn (id).Contains ("here:Dina"));
      w.RailPeopleForTest.SetStatus (SharedWork.StatusFilter.Open);
      store.Now                      = () => DateTime.UtcNow;
      }

    /// <summary>
    /// A minimal host for the second account's SharedProjects. It keeps shot folders under a
    /// History folder in the given directory and renders images through Burner.
    /// </summary>
    private sealed class FolderHost : IProjectsHost
      {
      public FolderHost (string folder)
        {
        HistoryFolder                  = Path.Combine (folder, "History");
        }
      public string HistoryFolder { get; }
      /// <summary>
      /// Deleting is retried up to ten times, with a 100 ms pause after each IO or access error. It
      /// stops as soon as the folder is gone; after ten failures it gives up without throwing.
      /// </summary>
      public void Trash (string id)
        {
        string                     dest = Path.Combine (HistoryFolder, id);
        for (int tries = 0; tries < 10 && Directory.Exists (dest); tries++)
          {
          try
            {
            Directory.Delete (dest, true);
            }
          catch (IOException)
            {
            System.Threading.Thread.Sleep (100);
            }
          catch (UnauthorizedAccessException)
            {
            System.Threading.Thread.Sleep (100);
            }
          }
        }
      /// <summary>
      /// An existing folder with the same id is deleted first, because Directory.Move fails when
      /// the destination exists. The History folder is created in case nothing has been put yet.
      /// </summary>
      public void Put (string dir, string id)
        {
        string                     dest = Path.Combine (HistoryFolder, id);
        if (Directory.Exists (dest)) Directory.Delete (dest, true);
        Directory.CreateDirectory (HistoryFolder);
        Directory.Move (dir, dest);
        }
      public byte[] Burn (byte[] png, Shot shot, Markup markup, double pixelScale)
        {
        return Burner.Burn (png, shot, markup, pixelScale);
        }
      /// <summary>
      /// Change notices are ignored; this host has no views to refresh.
      /// </summary>
      public void Changed (IReadOnlyList<string> ids, IReadOnlyList<string> closing)
        {
        }
      }
    }
  }

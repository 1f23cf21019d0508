using TormeTec.App.Canvas;
using TormeTec.App.Capture;
using TormeTec.App.History;
using TormeTec.App.Native;
using TormeTec.App.Sync;
using TormeTec.Core;
using static TormeTec.Core.SharedWork;
using SkiaSharp;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace TormeTec.App.Projects.Shared;

// The reach of a @mention between two people. A stand-in server gives Dina and Allon their accounts and photo
// addresses. The checks cover the members' photos, the mention chip that draws them, the wait before a mention is
// told, and the card or notification that receives one.
internal static class MentionChecks
{
    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        var keep = Sharing.MakeTransport;
        var token = Sharing.Token;
        var paused = Prefs.HistoryPaused;
        var fetch = MemberPhotos.Cache.Fetch;
        var appActive = SharedNotices.AppActive;
        var quiet = MentionToast.Quiet;
        var atOpen = MentionToast.OnOpen;
        var delay = CanvasWindow.TellDelay;
        var keptPeople = CommentLayout.People;
        var made = new List<CanvasWindow>();
        Prefs.HistoryPaused = false;
        try
        {
            Round(check, folder, made);
        }
        catch (Exception ex) when (ex is System.IO.IOException or InvalidOperationException or NullReferenceException
                                       or ProjectsFailure or KeyNotFoundException or ArgumentException)
        {
            // A round that fails says so, the checks that already ran stand, and the walk goes on.
            check($"mentions reach: the checks ran to the end ({ex.GetType().Name}: {ex.Message})", () => false);
        }
        finally
        {
            foreach (var w in made) w.Close();
            CanvasWindow.ForgetTellsForTest();
            CanvasWindow.TellDelay = delay;
            CommentLayout.People = keptPeople;
            CommentLayouts.Clear();
            MemberPhotos.Cache.Fetch = fetch;
            MemberPhotos.ForgetForTest();
            SharedNotices.AppActive = appActive;
            var wasQuiet = quiet;
            var wasAtOpen = atOpen;
            MentionToast.Quiet = wasQuiet;
            MentionToast.OnOpen = wasAtOpen;
            MentionToast.ForgetForTest();
            Theme.Override = null;
            GoogleSignIn.ClientOverride = null;
            Sharing.MakeTransport = keep;
            Sharing.Token = token;
            Sharing.ForTest(false);
            Sharing.Restart();
            ShelfStore.Current = null;
            ShelfStore.Showing = ShelfStore.View.Shots;
            Prefs.HistoryPaused = paused;
        }
    }

    // Waits on a task while the dispatcher keeps pumping; a task that did not finish well gives the default.
    private static T Pump<T>(Task<T> t)
    {
        Until(() => t.IsCompleted, 10);
        if (!t.IsCompletedSuccessfully) return default!;
        return t.Result;
    }

    private static void Pump(Task t)
    {
        Until(() => t.IsCompleted, 10);
    }

    // Pumps the dispatcher until done says so or the seconds run out.
    private static void Until(Func<bool> done, double seconds)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        var frame = new DispatcherFrame();
        var timer = new DispatcherTimer(TimeSpan.FromMilliseconds(20), DispatcherPriority.Background, (_, _) =>
        {
            if (done() || DateTime.UtcNow > deadline) frame.Continue = false;
        }, Dispatcher.CurrentDispatcher);
        timer.Start();
        if (!done()) Dispatcher.PushFrame(frame);
        timer.Stop();
    }

    // A canvas window on a demo screen, the shot cut from its middle.
    private static CanvasWindow Window(int seed)
    {
        var (markup, images) = CaptureSession.Document(
            new FrozenScreen(new Win32.RECT { Left = 0, Top = 0, Right = 1200, Bottom = 800 }, 1,
                DemoImage.Make(1200, 800, seed), "mentions"),
            new SKRectI(200, 150, 1000, 650));
        return new CanvasWindow(new CanvasController(markup, images) { Visible = new Rct(0, 0, 1400, 900) },
            markup.Shots[0].Rect, 1, null);
    }

    private static void Round(Action<string, Func<bool>> check, string folder, List<CanvasWindow> windows)
    {
        var server = new ProjectsStandIn();
        var allon = server.AcctOf("Allon");
        var dinaAcct = server.AcctOf("Dina");
        server.Pictures[dinaAcct] = "https://photos.example/dina.png";
        server.Pictures[allon] = "https://photos.example/allon.png";
        var allonToken = server.Account("Allon", "allon@example.com");

        // The fetch is stood in for: every address asked for is listed, and the answer waits for the gate. The bytes
        // are PNGs coloured by whose photo they are, so what is drawn afterwards can only have come from one of the two.
        var asked = new List<string>();
        var gate = new TaskCompletionSource<bool>();
        var photos = new Dictionary<string, byte[]>
        {
            ["https://photos.example/dina.png"] = Photo(new SKColor(0xFF, 0, 0xFF)),
            ["https://photos.example/allon.png"] = Photo(new SKColor(0, 0xC8, 0xB4)),
        };
        MemberPhotos.ForgetForTest();
        var kept = Path.Combine(Recents.ProfileRoot, "MemberPhotos");
        if (Directory.Exists(kept)) Directory.Delete(kept, true);
        MemberPhotos.Cache.Fetch = async u =>
        {
            asked.Add(u.ToString());
            await gate.Task;
            return photos.GetValueOrDefault(u.ToString());
        };
        // The projects folder left by an earlier run is cleared, so every "you" below is Allon's.
        var stateFile = Path.Combine(Recents.ProfileRoot, "Projects");
        if (Directory.Exists(stateFile)) Directory.Delete(stateFile, true);
        GoogleSignIn.ClientOverride = new GoogleClient("000000000000-selfcheck000000000000000000000000.apps.googleusercontent.com", "check");
        Sharing.ForTest(true);
        Sharing.MakeTransport = _ => server.For(allonToken);
        Sharing.Token = () => allonToken;
        Sharing.Restart();
        if (Sharing.Store is not { } store || !Sharing.On)
        {
            check("mentions reach: shared projects are on", () => false);
            return;
        }

        // Allon makes a project and invites Dina, who joins it from a store of her own on a folder of her own.
        var pid = Pump(store.Create("Checkout")).Id;
        Pump(store.Invite(pid, new[] { "dina@studio.example" }, ""));
        var dinaToken = server.Account("Dina", "dina@studio.example");
        var dinaFolder = Path.Combine(folder, "mentions-dina");
        if (Directory.Exists(dinaFolder)) Directory.Delete(dinaFolder, true);
        var dina = new SharedProjects(Path.Combine(dinaFolder, "Projects", "state.json"), server.For(dinaToken),
            new FolderHost(dinaFolder), () => dinaToken);
        Pump(dina.Join(SharedMerge.JoinCode(server.Mail.Last().Item2)));
        Pump(store.Run());
        Pump(dina.Run());

        ShelfStore.Showing = ShelfStore.View.Shots;
        ShelfStore.Current = pid;
        var w = Window(21);
        windows.Add(w);
        w.SaveToHistory(true);
        var id = w.EntryId;
        store.Now = () => DateTime.UtcNow.AddSeconds(7);
        Pump(store.Run());
        Pump(dina.Run());
        var entry = store.EntryOfShot(Recents.ShelfName(id));
        check($"mentions reach: the photos come with the members ({store.PictureOf(dinaAcct)})", () =>
            entry != null
            && store.PictureOf(dinaAcct) == "https://photos.example/dina.png"
            && store.PeopleIn(pid).Any(p => p.Acct == dinaAcct
                                            && p.Picture == "https://photos.example/dina.png"));
        if (entry == null) return;
        var face = ProjectStrip.PersonFace(dinaAcct, "Dina", "dina@studio.example", 26, 0, null);
        w.RailForTest.Reload(id);
        var chipBefore = w.RailForTest.FaceOn(id) == "photo";
        CommentLayout.People = store.PeopleIn(pid);
        CommentLayouts.Clear();
        var mention = new Item { Kind = ItemKind.Text, Width = 400, String = "@Dina can you check this",
                                 Anchor = new Pt(300, 200), Color = 1 };
        // The chip before the photo has landed draws @Dina's initials, with next to no magenta.
        var initialsChip = Magenta(mention, Path.Combine(folder, "mentions-chip-initials.png"));
        check("photos: initials until the photo is here, fetched once over https "
              + $"({string.Join(", ", asked.Distinct())})", () =>
            !MemberPhotos.Shows(face)
            && !chipBefore
            && initialsChip < 20
            && asked.Contains("https://photos.example/dina.png")
            && asked.Count(a => a == "https://photos.example/dina.png") == 1);
        // A third member: an address that is not https is never fetched, and the face keeps its initials.
        var plain = ProjectStrip.PersonFace("someone", "Sam", "sam@example.com", 26, 0, "http://photos.example/sam.png");
        check("photos: an http address is never fetched", () =>
            !asked.Any(a => a.StartsWith("http:", StringComparison.Ordinal)) && !MemberPhotos.Shows(plain));
        gate.SetResult(true);
        Until(() => MemberPhotos.Shows(face) && w.RailForTest.FaceOn(id) == "photo", 5);
        var faceShows = MemberPhotos.Shows(face);
        var thumbnailShows = w.RailForTest.FaceOn(id);
        if (thumbnailShows != "photo")
        {
            // A reload of the rail repaints the chip once the photo has landed.
            w.RailForTest.Reload(id);
            Until(() => w.RailForTest.FaceOn(id) == "photo", 3);
            thumbnailShows = w.RailForTest.FaceOn(id) + " (after a reload)";
        }
        var photoChip = Magenta(mention, Path.Combine(folder, "mentions-chip-photo.png"));
        check($"photos: Dina's photo replaces her initials on a face made before it came ({(faceShows ? "photo" : "initials")})",
            () => faceShows);
        check($"photos: the thumbnail's reporter chip shows Allon's photo ({thumbnailShows ?? "no chip"})", () =>
            w.RailForTest.FaceOn(id) == "photo");
        check($"photos: the @mention chip draws hers, filling its face ({photoChip} photo pixels, {initialsChip} before)",
            () => photoChip > 40 && initialsChip < 20);
        check("photos: kept on disk by address", () =>
            File.Exists(Path.Combine(kept, MemberPhotoCache.FileName("https://photos.example/dina.png")))
            && File.Exists(Path.Combine(kept, MemberPhotoCache.FileName("https://photos.example/allon.png"))));
        // The next run: the same address draws at once from what is kept, with no fetch at all.
        MemberPhotos.ForgetForTest();
        var fetches = MemberPhotos.Cache.Fetches;
        var again = ProjectStrip.PersonFace(dinaAcct, "Dina", "dina@studio.example", 26, 0, null);
        check("photos: the next run draws it from the disk at once, with no fetch", () =>
            MemberPhotos.Shows(again) && MemberPhotos.Cache.Fetches == fetches);

        // How long a 150 ms pump takes goes to the log.
        var wait = Stopwatch.StartNew();
        Pump(Task.Delay(150));
        AppLog.Write($"self-check: a 150 ms pump took {wait.ElapsedMilliseconds} ms");

        // Delays: a comment and then its last words a moment later tell once, with the words that finished it.
        CanvasWindow.TellDelay = TimeSpan.FromSeconds(2);
        var thought = Guid.NewGuid();
        var hurry = Stopwatch.StartNew();
        w.TellMentionedForTest(thought, "@Dina");
        Thread.Sleep(150); // A break, not a deadline: the second comment is the next keystroke a moment later.
        w.TellMentionedForTest(thought, "@Dina please review again");
        var typed = hurry.ElapsedMilliseconds;
        var waiting = CanvasWindow.TellsWaitingForTest;
        var early = store.CommentsOf(entry).Count(c => c.Text.Contains("@Dina"));
        Until(() => store.CommentsOf(entry).Any(c => c.Text.Contains("@Dina")), 8);
        Pump(Task.Delay(700));
        var told = store.CommentsOf(entry).Where(c => c.Text.Contains("@Dina")).ToList();
        check($"telling: a finished comment waits, then tells once with its last words ({early} early, {waiting} waiting, "
              + $"finishes {typed} ms apart; {string.Join(" | ", told.Select(c => c.Text))})", () =>
            early == 0 && waiting == 1 && told.Count == 1 && told[0].Text == "@Dina please review again"
            && told[0].Mentions.SequenceEqual([dinaAcct]));

        // Receiving: a card on Allon's screen the moment it applies, a notification when no one is at the screen, and
        // one tell whichever way it went.
        MentionToast.Quiet = true;
        MentionToast.ForgetForTest();
        string? opened = null;
        MentionToast.OnOpen = e => opened = e;
        SharedNotices.AppActive = () => false;
        var noticesBefore = store.ToldForTest.Count;
        var shownBefore = SharedNotices.Shown.Count;
        Pump(dina.Run());
        var theirs = store.CommentsOf(entry).Count(c => c.Text.StartsWith("@Allon", StringComparison.Ordinal));
        var hers = dina.Entries.ContainsKey(entry);
        // The notice may take a few runs of the store to arrive.
        var post = dina.AddComment(entry, "@Allon please review again", null);
        Pump(post);
        for (var i = 0; i < 5 && !store.ToldForTest.Skip(noticesBefore).Any(); i++)
        {
            Pump(store.Run());
            Pump(Task.Delay(100));
        }
        Pump(Task.Delay(100));
        var notice = store.ToldForTest.Skip(noticesBefore)
            .LastOrDefault(n => n.Kind == EventKind.CommentMention && n.Mentions is { } m && m.Contains(allon));
        var came = SharedNotices.Shown.Skip(shownBefore).ToList();
        check($"receiving: Dina's mention reaches this PC (sent {post.Status}"
              + (post.Exception is { } raised ? " " + raised.InnerException?.Message : "") + $"; on the server "
              + $"{store.CommentsOf(entry).Any(c => c.Text.StartsWith("@Allon", StringComparison.Ordinal))}; "
              + $"{store.ToldForTest.Count - noticesBefore} notices, {came.Count} shown; "
              + $"@Allon comments here {theirs} then {store.CommentsOf(entry).Count(c => c.Text.StartsWith("@Allon", StringComparison.Ordinal))}, "
              + $"Dina has the shot {hers}, hers {dina.CommentsOf(entry).Count(c => c.Text.StartsWith("@Allon please review again", StringComparison.Ordinal))}; "
              + $"comment r{store.CommentsOf(entry).LastOrDefault(c => c.Text.StartsWith("@Allon", StringComparison.Ordinal))?.Rev}"
              + $", told up to r{store.ToldUpToForTest(store.Entries.GetValueOrDefault(entry)?.Project ?? "")}, "
              + $"by {store.CommentsOf(entry).LastOrDefault()?.By?[..Math.Min(6, store.CommentsOf(entry).LastOrDefault()?.By?.Length ?? 0)]}, "
              + $"me {store.ProjectById(store.Entries.GetValueOrDefault(entry)?.Project ?? "")?.You?.Acct?[..6]})", () =>
            notice != null && came.Count >= 1 && came.All(c => !c.Toast));
        var done = store.ProjectById(pid);
        var tagged = notice ?? new SharedProjects.Notice(EventKind.CommentMention, entry, dinaAcct, 9000,
            "@Allon please review again", [allon], null, null);
        MentionToast.ForgetForTest();
        SharedNotices.AppActive = () => true;
        shownBefore = SharedNotices.Shown.Count;
        SharedNotices.Post([tagged], done!);
        var card = MentionToast.Came.LastOrDefault();
        var said = SharedNotices.Shown.Skip(shownBefore).ToList();
        check($"receiving: in front, a mention of you is the card: face, project, words "
              + $"({card?.Project}: {card?.Title} / {card?.Text}; {said.Count} told)", () =>
            card != null
            && card.Project == "Checkout"
            && card.Title == "Dina just tagged you"
            && card.Text == "“@Allon please review again”"
            && card.Picture == "https://photos.example/dina.png"
            && card.Acct == dinaAcct
            && card.Entry == entry
            && said.Count == 1
            && said[0].Toast);
        // The same tell again is never a second card.
        SharedNotices.Post([tagged], done!);
        check($"receiving: each mention shows once ({MentionToast.Came.Count} cards, {SharedNotices.Shown.Count - shownBefore} told)", () =>
            card != null && MentionToast.Came.Count == 1 && SharedNotices.Shown.Count - shownBefore == 1
            && !MentionToast.Show(card));
        if (card != null) MentionToast.Open(card);
        check($"receiving: a click on the card opens the shot ({opened ?? "nothing opened"})", () => opened == entry);

        // The card itself, in each theme: rounded 14 DIP with a soft shadow, her photo, its words whole; laid out off
        // screen and saved as a PNG.
        if (card != null)
        {
            foreach (var dark in new[] { false, true })
            {
                Theme.Override = dark;
                var shown = MentionToast.CardForTest(card);
                var texts = Descendants(shown).OfType<TextBlock>().ToList();
                var plate = Descendants(shown).OfType<Border>().FirstOrDefault(b => b.CornerRadius.TopLeft == 14);
                var photoFace = Descendants(shown).OfType<Border>().Any(MemberPhotos.Shows);
                Save(shown, Path.Combine(folder, "mention-toast-" + (dark ? "dark" : "light") + ".png"), dark);
                check($"receiving: the card in {(dark ? "dark" : "light")} is rounded with a soft shadow, its words "
                      + $"whole, her photo ({string.Join(" / ", texts.Select(t => t.Text))})", () =>
                    plate?.Effect is DropShadowEffect
                    && photoFace
                    && texts.All(t => t.TextTrimming == System.Windows.TextTrimming.None && !t.Text.Contains('…'))
                    && texts.Any(t => t.Text == "Click to open the shot")
                    && texts.Any(t => t.Text == "Checkout"));
            }
        }

        // And a later mention when nobody is at the screen: told as a notification, with no card.
        Theme.Override = null;
        SharedNotices.AppActive = () => false;
        shownBefore = SharedNotices.Shown.Count;
        SharedNotices.Post([tagged with { Rev = tagged.Rev + 1, Text = "@Allon and the footer" }], done!);
        said = SharedNotices.Shown.Skip(shownBefore).ToList();
        check($"receiving: behind other apps it is a notification ({string.Join(" | ", said.Select(s => s.Title.Replace("\n", " / ")))})", () =>
            said.Count == 1
            && !said[0].Toast
            && said[0].Title == "Dina tagged you\n“@Allon and the footer”"
            && MentionToast.Came.Count == 1);
    }

    // The mention chip @Dina draws, with how many magenta pixels it left: a chip filled with her photo is full of
    // them, an initials circle has next to none.
    private static int Magenta(Item item, string path)
    {
        var layout = new CommentLayout(item, 1);
        using var shot = new SKBitmap(520, 60, false);
        using (var canvas = new SKCanvas(shot))
        {
            canvas.Clear(SKColors.White);
            canvas.Translate(-(float)layout.Origin.X + 10, -(float)layout.Origin.Y + 10);
            layout.Draw(canvas, Style.Palette[1]);
        }
        File.WriteAllBytes(path, Exporter.Png(shot, false));
        var count = 0;
        for (var y = 0; y < shot.Height; y++)
            for (var x = 0; x < shot.Width; x++)
            {
                var pixel = shot.GetPixel(x, y);
                if (pixel.Red > 230 && pixel.Green < 30 && pixel.Blue > 230) count++;
            }
        return count;
    }

    // Everything below an element in its logical tree.
    private static IEnumerable<System.Windows.DependencyObject> Descendants(System.Windows.DependencyObject root)
    {
        foreach (var child in System.Windows.LogicalTreeHelper.GetChildren(root).OfType<System.Windows.DependencyObject>())
        {
            yield return child;
            foreach (var below in Descendants(child)) yield return below;
        }
    }

    // The card on a plate of the theme's background, rendered at twice its size and written as a PNG; a file that
    // cannot be written is left out.
    private static void Save(System.Windows.FrameworkElement card, string path, bool dark)
    {
        try
        {
            var plate = new Border
            {
                Background = new System.Windows.Media.SolidColorBrush(dark
                    ? System.Windows.Media.Color.FromRgb(30, 30, 34)
                    : System.Windows.Media.Color.FromRgb(236, 236, 240)),
                Child = card,
            };
            plate.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            plate.Arrange(new System.Windows.Rect(plate.DesiredSize));
            plate.UpdateLayout();
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(plate.ActualWidth * 2), (int)Math.Ceiling(plate.ActualHeight * 2),
                192, 192, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(plate);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var file = File.Create(path))
            {
                encoder.Save(file);
                plate.Child = null;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
        }
    }

    // Dina's history: a folder of her own, where her shots are put and trashed.
    private sealed class FolderHost(string folder) : IProjectsHost
    {
        public string HistoryFolder { get; } = Path.Combine(folder, "History");
        public void Trash(string id)
        {
            var dir = Path.Combine(HistoryFolder, id);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
        public void Put(string dir, string id)
        {
            var at = Path.Combine(HistoryFolder, id);
            if (Directory.Exists(at)) Directory.Delete(at, true);
            Directory.CreateDirectory(HistoryFolder);
            Directory.Move(dir, at);
        }
        public byte[]? Burn(byte[] png, Shot shot, Markup markup, double pixelScale) => null;
        public void Changed(IReadOnlyList<string> ids, IReadOnlyList<string> closing) { }
    }

    // A PNG of one colour, to stand in for a member's photo through the member photo cache.
    private static byte[] Photo(SKColor color)
    {
        using var bmp = new SKBitmap(96, 96, false);
        bmp.Erase(color);
        return Exporter.Png(bmp, false);
    }
}

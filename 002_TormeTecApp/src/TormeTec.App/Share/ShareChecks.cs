/*
 * Drives the share flow end to end against the in-memory StandIn client and the hand-run Clock,
 * handing each expectation to the check callback as a label and a predicate. Run swaps in a test
 * uploader and a clipboard file, unpauses History, and puts all three back in a finally block.
 * Flows then drives one ShareSession and ShareCard across two captures made by Capture. Work
 * queued through the Clock's Later waits until clock.Run is called, so checks can look at the
 * state before and after an upload. The checks run in order and share state: links, counts of
 * server operations and the open shot carry from each check to the next.
 */
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using SkiaSharp;
using TormeTec.App.Canvas;
using TormeTec.App.Capture;
using TormeTec.App.History;
using RECT = TormeTec.App.Native.Win32.RECT;
using TormeTec.Core;

namespace TormeTec.App.Share;

/// <summary>
/// The share link end to end, with an in-memory stand in for the service, a clock run by hand and a file for the clipboard.
/// It checks that the open shot has its link at once, that its picture is sent and made live, that an unchanged page is not
/// sent again and a change is. It also covers copying and opening the link, turning it off and on, deleting and restoring a
/// capture, the welcome canvas, the Settings switch and how the picture is encoded. The card's picture is written into the
/// folder for a look.
/// </summary>
internal static class ShareChecks
{
    /// <summary>
    /// The app's own uploader is kept in live and restored afterwards. The replacement runs posted
    /// work inline (work =&gt; work()) instead of through a dispatcher, and takes its delays from
    /// the Clock.
    /// </summary>
    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        var server = new StandIn();
        var clock = new Clock();
        var live = Shares.Uploader;
        Shares.Uploader = new ShareUploader(server, clock.Later, work => work())
        {
            PacksInline = true,
        };
        // While this path is set, Shares.CopyText writes into this file and Shares.Open returns
        // without launching anything, so the copy checks read the file and no browser starts.
        Shares.ClipboardOverride = Path.Combine(folder, "share-clipboard.txt");
        // Clears the cached link table, so LinkFor and Existing read ShareLinks.json again for
        // this run.
        ShareStore.Reload();
        var wasPaused = Prefs.HistoryPaused;
        Prefs.HistoryPaused = false;
        try
        {
            Flows(check, folder, server, clock);
        }
        finally
        {
            Prefs.HistoryPaused = wasPaused;
            Shares.Uploader = live;
            Shares.ClipboardOverride = null;
        }
    }

    /// <summary>
    /// Builds a 2400×1500 screen at scale 2.0 from the given DemoImage variant, crops the 1200×800
    /// area at 400,300 into a canvas, exports it flat and saves it to History. Returns the
    /// controller and the saved path, or "" when Save gives null.
    /// </summary>
    private static (CanvasController controller, string path) Capture(int variant)
    {
        var screen = new FrozenScreen(new RECT { Left = 0, Top = 0, Right = 2400, Bottom = 1500 }, 2.0, DemoImage.Make(2400, 1500, variant), "share");
        var (markup, images) = CaptureSession.Document(screen, new SKRectI(400, 300, 1600, 1100));
        var controller = new CanvasController(markup, images) { Visible = new Rct(0, 0, 1400, 900) };
        using var flat = controller.Export();
        // flat is disposed when Capture returns, after Save has used it.
        return (controller, Recents.Save(controller.Markup, controller.Images, flat, null, null, null, null, true) ?? "");
    }

    private static void Flows(Action<string, Func<bool>> check, string folder, StandIn server, Clock clock)
    {
        // This is the uploader Run installed, used here to ask for states and to flush.
        var up = Shares.Uploader;
        var (first, written) = Capture(0);
        var (second, otherWritten) = Capture(2);

        CanvasController open = first;
        var card = new ShareCard();
        // The session reads the shot through this lambda, so reassigning open below switches
        // shots. The second lambda returns false here; the welcome session further down passes
        // true.
        var session = new ShareSession(() => open, () => false, card);
        card.Toggled += on => session.SetOn(on);
        card.CopyClicked += () => session.Copy();
        var opened = 0;
        card.OpenClicked += () => opened++;

        session.Follows(1.2);
        // Links are filed in ShareStore under this Uuid of the shot's id, so key finds the same
        // link the card shows.
        var key = Markup.Uuid(first.Markup.Shots[0].Id);
        var link = card.Link;
        // LinkShown is compared after U+200B characters are stripped from it.
        check("share: the open shot has its link at once, tormetec.app/s/ and 14 random letters and digits (" + link?.Shown + ")",
            () => link != null && link.On && link == ShareStore.LinkFor(key) && ShareLink.IsId(link.Id)
                && link.Shown == "tormetec.app/s/" + link.Id && link.Url == "https://tormetec.app/s/" + link.Id
                && card.LinkShown.Replace("\u200B", "") == link.Shown && card.Visibility == Visibility.Visible);
        check("share: the link is kept in ShareLinks.json beside History, in the Mac's format",
            () => File.Exists(ShareStore.FilePath)
                && Path.GetDirectoryName(ShareStore.FilePath) == TormeTec.App.History.Recents.ProfileRoot
                && ShareLinkFile.Parse(File.ReadAllText(ShareStore.FilePath)).GetValueOrDefault(key) == link);
        check("share: before the picture went, a tiny spinner turns where the link symbol is, no status line, and the link already works",
            () => card.Uploading && card.SpinnerShownForTest && !card.StatusLineShownForTest && up.IsDue(link.Id));

        // Leaving is called before each change of open, then Follows picks up the shot that is now
        // open.
        session.Leaving();
        open = second;
        session.Follows(1.2);
        var otherLink = card.Link;
        session.Leaving();
        open = first;
        session.Follows(1.2);
        check("share: each shot has its own link, kept when it is opened again",
            () => otherLink != null && otherLink.Id != link.Id && card.Link == link);

        // Runs everything queued through Later so far, which lets the pending uploads go ahead.
        clock.Run();
        check("share: the shot's picture is sent to its link, PNG, then made live (" + string.Join(", ", server.Ops.Take(6)) + ")",
            () => server.Ops.Contains("put " + link.Id) && server.Ops.Contains("done " + link.Id)
                && (server.Picture.GetValueOrDefault(link.Id)?.StartsWith("image/png") ?? false)
                && up.StateOf(link.Id) == ShareUploader.State.Live);
        check("share: the card says it is live, and the link symbol is back",
            () => card.Status == "Live. Anyone with the link can see this screenshot." && !card.SpinnerShownForTest && card.StatusLineShownForTest);
        // Puts are counted before a second Follows on a page with no changes, so an extra upload
        // would raise the count.
        int puts = server.Ops.Count(o => o == "put " + link.Id);
        session.Follows(1.2);
        clock.Run();
        check("share: an unchanged page is not sent again", () => server.Ops.Count(o => o == "put " + link.Id) == puts);

        // A change after the editing pause goes up again, without opening the shot again
        open.PointerDown(new Pt(900, 200), CanvasController.Mods.None, 4);
        open.PointerMove(new Pt(700, 260), CanvasController.Mods.None);
        open.PointerUp(new Pt(600, 300), CanvasController.Mods.None);
        session.Follows(1.2);
        clock.Run();
        check("share: a change sends the picture again", () => server.Ops.Count(o => o == "put " + link.Id) == puts + 1);

        // The link, the browser and the card
        File.Delete(Shares.ClipboardOverride!);
        card.ClickCopy();
        check("share: Copy link puts the link on the clipboard and says so",
            () => File.ReadAllText(Shares.ClipboardOverride!) == link.Url && card.ShownCopyTitle == "Copied");
        card.ClickLink();
        check("share: a click on the link opens it", () => opened == 1);
        SaveCard(card, folder, "share-card.png");

        // Off: the link is kept off, and the shot is opened again
        card.ClickToggle();
        // LinkFor returns the stored link without making a new one, so offLink shows what the
        // toggle saved.
        var offLink = ShareStore.LinkFor(key);
        check("share: the switch turns the link off: kept off, wiped on the server, the card greyed",
            () => !offLink.On && card.Link?.On == false && !card.IsOn
                && server.Ops.Last() == "off " + link.Id && card.Status.StartsWith("Off.") && card.CopyEnabled == false);
        File.Delete(Shares.ClipboardOverride!);
        check("share: a link that is off is not copied", () => !session.Copy() && !File.Exists(Shares.ClipboardOverride!));
        SaveCard(card, folder, "share-card-off.png");
        open = second;
        session.Follows(1.2);
        open = first;
        session.Follows(1.2);
        check("share: it stays off when the shot is opened again", () => card.Link?.On == false && !card.IsOn);

        // On again: the same link, and the picture goes up again
        puts = server.Ops.Count(o => o == "put " + link.Id);
        card.ClickToggle();
        // Flush is called straight after the toggle instead of clock.Run.
        up.Flush(link.Id);
        check("share: on again, the same link and the picture goes up again",
            () => (card.Link?.On ?? false) && card.Link.Id == link.Id && server.Ops.Count(o => o == "put " + link.Id) == puts + 1);

        // Delete the capture, then bring it back: the link goes with the capture and comes back with it
        var goneKey = Markup.Uuid(second.Markup.Shots[0].Id);
        var gone = ShareStore.Existing(goneKey)!;
        // Deleting returns the keys whose links were on. Restoring receives the same list to turn
        // them back on.
        var wasOn = session.Deleting([otherWritten]);
        Recents.Trash(otherWritten);
        check("share: deleting a capture deletes its share link",
            () => wasOn.SequenceEqual([goneKey]) && server.Ops.Last() == "delete " + gone.Id
                && ShareStore.Existing(goneKey)?.On == false && up.StateOf(gone.Id) == ShareUploader.State.Off);
        puts = server.Ops.Count(o => o == "put " + gone.Id);
        Recents.Untrash(otherWritten);
        session.Restoring(wasOn, otherWritten);
        up.Flush(gone.Id);
        // The record comparison demands the same link with only On changed to true.
        check("share: Undo brings the capture back with the same link, on, and its picture goes up again",
            () => ShareStore.Existing(goneKey) == gone with { On = true }
                && server.Ops.Count(o => o == "put " + gone.Id) == puts + 1 && server.Ops.Last() == "done " + gone.Id);

        // The welcome canvas: linkless, never sent
        var welcomeCard = new ShareCard();
        // The welcome session reports true from its second lambda, even though it is given a real
        // shot.
        var welcome = new ShareSession(() => first, () => true, welcomeCard);
        var before = server.Ops.Count;
        welcome.Follows(1.2);
        clock.Run();
        check("share: the welcome canvas has no link and sends nothing",
            () => welcome.Key == null && welcomeCard.Visibility == Visibility.Collapsed && server.Ops.Count == before);

        // "Share links" off in Settings: a new one starts off
        var was = Prefs.ShareLinks;
        Prefs.ShareLinks = false;
        // A fresh uppercase GUID has no stored link, so LinkFor makes a new one whose On follows
        // Prefs.ShareLinks. The preference is restored straight after.
        var fresh = ShareStore.LinkFor(System.Guid.NewGuid().ToString("D").ToUpperInvariant());
        Prefs.ShareLinks = was;
        check("share: with share links off in Settings a new shot's link starts off",
            () => !fresh.On && ShareLink.IsId(fresh.Id));
        check("share: share links are on by default", () => was);

        // Too big for PNG goes as JPEG, and one that will not fit at all goes as smaller JPEGs
        using (var big = Noise(3600, 2400))
        {
            // Shares.Encode moves to the next encoding while the result is over 4,000,000 bytes.
            // Raw noise at 3600×2400 is 34,560,000 bytes, and PNG cannot shrink it that far, so
            // the result must end up as JPEG.
            var made = Shares.Encode(big, scale: 2);
            check($"share: a big busy picture goes within the server's limit ({made?.Type} {made?.Data.Length} bytes {made?.Width}×{made?.Height})",
                () => made is { Type: "jpeg", Data.Length: <= 4000000 } && made.Width > 1000 && made.Scale == 2);
        }
        using (var small = DemoImage.Make(800, 500, 1))
        {
            var made = Shares.Encode(small, scale: 1);
            // An 800×500 demo image should fit in the first encoding, so it is kept at its own
            // width.
            check("share: a small one goes as PNG, at its own size", () => made is { Type: "png", Width: 800 });
        }
        check("share: nothing was left waiting to go", () => !up.IsDue(link.Id) && !up.IsDue(gone.Id));
    }

    /// <summary>Random opaque pixels: too busy for PNG to shrink</summary>
    private static SKBitmap Noise(int w, int h)
    {
        // The fixed seed 3 gives the same bytes on every run.
        var bitmap = new SKBitmap(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Premul));
        var random = new Random(3);
        var pixels = new byte[w * h * 4];
        random.NextBytes(pixels);
        // Bytes 3, 7, 11 and so on are the alpha channel in Rgba8888. Setting them to 255 makes
        // every pixel opaque, so the premultiplied values equal the random colours.
        for (var i = 3; i < pixels.Length; i += 4) pixels[i] = 255;
        System.Runtime.InteropServices.Marshal.Copy(pixels, 0, bitmap.GetPixels(), pixels.Length);
        return bitmap;
    }

    /// <summary>
    /// Lays the card out 248 units wide, renders it at twice that size over a light grey
    /// background, and writes a PNG. Layout, render and file errors are logged instead of thrown.
    /// </summary>
    private static void SaveCard(FrameworkElement card, string folder, string name)
    {
        try
        {
            card.Measure(new System.Windows.Size(248, double.PositiveInfinity));
            card.Arrange(new System.Windows.Rect(0, 0, 248, card.DesiredSize.Height));
            card.UpdateLayout();
            // 192 dpi is twice WPF's 96, so the 248-unit card fills 496 pixels. The height is
            // doubled and rounded up; for example, 180.5 units gives 361 pixels.
            var target = new System.Windows.Media.Imaging.RenderTargetBitmap(496, (int)Math.Ceiling(card.ActualHeight * 2), 192, 192, System.Windows.Media.PixelFormats.Pbgra32);
            var drawing = new System.Windows.Media.DrawingVisual();
            using (var dc = drawing.RenderOpen())
                dc.DrawRectangle(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(246, 246, 248)), null, new System.Windows.Rect(0, 0, 248, card.ActualHeight));
            target.Render(drawing);
            target.Render(card);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(target));
            using var stream = File.Create(Path.Combine(folder, name));
            encoder.Save(stream);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException)
        {
            AppLog.Write("share check: card picture not written (" + ex.Message + ")");
        }
    }

    /// <summary>The share service, in memory</summary>
    private sealed class StandIn : IShareClient
    {
        /// <summary>
        /// Ops records each request as "op id", in the order received. Picture maps a link id to
        /// "contentType length".
        /// </summary>
        public readonly List<string> Ops = [];
        public readonly Dictionary<string, string> Picture = [];
        private int v;
        /// <summary>
        /// A put is answered 200, with a url and a rising v, only when bytes is at most 4,000,000
        /// and key has at least 32 characters; otherwise it gets 413. done returns the public link
        /// url, off and delete return 204, and anything else returns 400.
        /// </summary>
        public Task<(int, JsonObject?)> Post(JsonObject body)
        {
            var op = (string)body["op"]!;
            var id = (string)body["id"]!;
            Ops.Add(op + " " + id);
            return Task.FromResult<(int, JsonObject?)>(op switch
            {
                "put" when (int)body["bytes"]! <= 4000000 && (string?)body["key"] is { Length: >= 32 } =>
                    (200, new JsonObject { ["url"] = "https://standin.invalid/" + id, ["v"] = ++v }),
                "put" => (413, null),
                "done" => (200, new JsonObject { ["url"] = "https://tormetec.app/s/" + id }),
                "off" or "delete" => (204, null),
                _ => (400, null),
            });
        }

        public Task<int> Put(string url, string contentType, byte[] data)
        {
            Picture[url[(url.LastIndexOf('/') + 1)..]] = $"{contentType} {data.Length}";
            return Task.FromResult(200);
        }
    }

    /// <summary>Runs what is asked for, when the check says so</summary>
    private sealed class Clock
    {
        /// <summary>
        /// Each queued item pairs its work with the Ticket returned to the caller. Disposing that
        /// Ticket cancels the item.
        /// </summary>
        private readonly List<(Action Run, Ticket Ticket)> waiting = [];
        /// <summary>
        /// The delay is ignored; the work waits only for Run.
        /// </summary>
        public IDisposable Later(TimeSpan _, Action work)
        {
            var ticket = new Ticket();
            waiting.Add((work, ticket));
            return ticket;
        }
        public void Run()
        {
            // Taking a snapshot and clearing the list first means work queued during this Run
            // waits for the next Run.
            var due = waiting.ToList();
            waiting.Clear();
            // Items whose Ticket was disposed are skipped.
            foreach (var (work, ticket) in due) if (!ticket.Gone) work();
        }
        private sealed class Ticket : IDisposable { public bool Gone; public void Dispose() => Gone = true; }
    }
}

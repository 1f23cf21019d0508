using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SkiaSharp;
using TormeTec.Core;
using TormeTec.App.History;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace TormeTec.App.Canvas;

/// <summary>
/// Checks that cover the project's picture: the Mac's ProjectImageExportTests and
/// ProjectStripTests and ShelfStoreTests, driven on this machine with no network,
/// plus the flyout's card.
/// </summary>
internal static class ProjectChecks
{
    /// <summary>Add the project's checks through the supplied callback; PNGs go into
    /// the folder.</summary>
    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        // Offline while checking lookups: the suggestions come from favicons already held
        Favicons.Offline = true;
        Prefs.Reload();
        // Show the shots, with nothing selected. The project is added and taken back.
        ShelfStore.Showing = ShelfStore.View.Shots;
        ShelfStore.Current = null;
        // Its tile letters are expected to be "Cr" in the check near the end of Images.
        var project = ShelfStore.AddProject("Checkout redesign");
        var id = project.Id;
        try
        {
            Images(check, folder, id);
        }
        finally
        {
            // Runs even when a check throws, so later code never reaches the fake service or an
            // open flyout.
            ProjectImages.HandlerForTest = null;
            ProjectImageFlyout.Open?.Close();
        }
        // Removing a project takes its picture with it
        ProjectImages.Set(ProjectImages.Emoji("🚀", id), id);
        ShelfStore.RemoveProject(id);
        check("a project deleted takes its picture with it", () => !ProjectImages.Stored.ContainsKey(id));
        ShelfStore.Current = null;
    }

    /// <summary>The picture a check works on: a white 300×200 ground with an orange
    /// square on it.</summary>
    private static SKBitmap Framed()
    {
        // A 300×200 white ground with a 120×120 square at (90,40), centred on (150,100). With the
        // white margin cut, only orange is left, so pixel (2,2) of the result is orange.
        var bitmap = new SKBitmap(new SKImageInfo(300, 200, SKColorType.Bgra8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.White);
        using var paint = new SKPaint { Color = new SKColor(255, 149, 0) }; // the tile's orange
        canvas.DrawRect(90, 40, 120, 120, paint);
        return bitmap;
    }

    private static SKBitmap Plain(SKColor color, int side = 64)
    {
        var bitmap = new SKBitmap(new SKImageInfo(side, side, SKColorType.Bgra8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(color);
        return bitmap;
    }

    /// <summary>Whether two colours are within the tolerance of each other in every channel.</summary>
    private static bool Near(SKColor a, SKColor b, int tolerance = 30)
        => Math.Abs(a.Red - b.Red) < tolerance
           && Math.Abs(a.Green - b.Green) < tolerance
           && Math.Abs(a.Blue - b.Blue) < tolerance;

    /// <summary>The share of every other pixel, across and down, that is not near the ground.</summary>
    private static double Differing(SKBitmap bitmap, SKColor ground)
    {
        var differing = 0;
        // Samples every other pixel both ways. The divisor counts the samples: a width of 5
        // samples x = 0, 2, 4, which is (5+1)/2 = 3.
        for (var y = 0; y < bitmap.Height; y += 2)
        {
            for (var x = 0; x < bitmap.Width; x += 2)
            {
                if (!Near(bitmap.GetPixel(x, y), ground, 24)) { differing++; }
            }
        }
        return (double)differing / ((bitmap.Width + 1) / 2 * ((bitmap.Height + 1) / 2));
    }

    /// <summary>The picture as it is kept: its rail.icons line, decoded; null when
    /// there is none or it is not base64.</summary>
    private static byte[]? Kept(string id)
    {
        var doc = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Prefs.FilePath));
        if (doc?["rail.icons"] is not System.Text.Json.Nodes.JsonArray lines) { return null; }
        // The tab after the id keeps "ab" from matching a line for "abc". If several lines carry
        // the id, the last one wins.
        var line = lines.Select(n => (string?)n).LastOrDefault(l => l?.StartsWith(id + "\t", StringComparison.Ordinal) == true);
        try { return line == null ? null : Convert.FromBase64String(line[(id.Length + 1)..]); }
        catch (FormatException) { return null; }
    }

    /// <summary>The centre pixel of the kept picture; transparent when none is kept.</summary>
    private static SKColor KeptCentre(string id)
    {
        var bytes = Kept(id);
        var bitmap = bytes is null ? null : Pictures.Decode(bytes);
        // Transparent is black in its colour channels, far from every colour compared here, so a
        // missing picture fails those checks.
        return bitmap?.GetPixel(64, 64) ?? SKColors.Transparent;
    }

    /// <summary>One checked like the Mac's: a picture keeps its own image; an emoji
    /// paints one at the project's colour; a program found on this computer gives its
    /// icon and a site by its address its cached icon; words go to the service, whose
    /// refusals and absence are told. Then the flyout's card and a dropped file.
    /// (The Mac's ProjectImageExportTests.)</summary>
    private static void Images(Action<string, Func<bool>> check, string folder, string id)
    {
        var name = ShelfStore.Projects.First(p => p.Id == id).Name;
        using var framed = Framed();
        var square = ProjectImages.Normalize(framed, true);
        using var made = square == null ? null : Pictures.Decode(square);
        check($"a picture becomes a 256-pixel square PNG: {made?.Width}×{made?.Height}",
              () => made is { Width: 256, Height: 256 } && square![0] == 137 && square[1] == 80);
        check("its white margin is cut off",
              () => made is not null && Near(made.GetPixel(2, 2), new SKColor(255, 149, 0)));

        var emoji = ProjectImages.Make("🚀", id).GetAwaiter().GetResult();
        var (fill, background) = Shelves.Colors(id);
        check($"an emoji is drawn on the project's colour ({emoji.From})",
              () => emoji.From == "Emoji"
                    && Near(emoji.Image.GetPixel(3, 3), new SKColor((byte)(fill >> 16), (byte)(fill >> 8), (byte)fill), 8)
                    && Differing(emoji.Image, emoji.Image.GetPixel(3, 3)) > 0.12);
        ProjectImages.Set(emoji.Image, id);

        // Kept the same way: one line, id<tab>base64 of a 256-pixel PNG, in the
        // list sync merges
        var kept = Kept(id);
        using var keptBitmap = kept is null ? null : Pictures.Decode(kept);
        check("the picture is kept as the Mac keeps it: rail.icons, \"id<tab>base64\" of a 256-pixel PNG, merged by sync",
              () => keptBitmap is { Width: 256, Height: 256 } && ProjectImages.Stored.ContainsKey(id)
                    && ProjectImages.Image(id) is not null && SyncClient.MergedLists.Contains("rail.icons"));

        var site = Keep(new ShotSource { App = "Linear", Bundle = "chrome.exe", Url = "https://linear.app/team/issue/42", Page = "Checkout", Taken = CanvasFile.ToCreated(DateTime.UtcNow) });
        var program = Keep(new ShotSource { App = "TormeTec", Bundle = Path.GetFileName(Environment.ProcessPath ?? "TormeTec.exe"), Taken = CanvasFile.ToCreated(DateTime.UtcNow) });
        // Both shots are filed in the project, which makes the count and tip read 2.
        ShelfStore.File([Recents.ShelfName(site), Recents.ShelfName(program)], id);
        var strip = new ProjectStrip();
        strip.Refresh(ShelfStore.Counts(Recents.Entries().Select(e => Recents.ShelfName(e.Id))), 1, 0);
        check("the tile draws the picture in place of its letters", () => strip.ShowsPicture(id));
        check($"the tile's tip: its whole name in bold, its shots under it ({strip.TipOf(id)})",
              () => strip.TipOf(id) is ({ } title, "2 shots") && title == name);
        check($"the tile shows its count ({strip.BadgeOf(id)})", () => strip.BadgeOf(id) == "2");
        var menu = strip.MenuOf(id);
        check($"a project tile's menu: {string.Join(", ", menu)}",
              () => menu.SequenceEqual(new[] { "Rename Project…", "Avatar…", "Auto-File Sites", "Delete Project" }));
        SavePicture(strip, 72, 420, folder, "projects-strip.png");
        if (strip.TileOf(id)?.ToolTip is ToolTip tip
            && tip.Content is FrameworkElement tipCard)
        {
            SavePicture(tipCard, double.NaN, double.NaN, folder, "project-tile-tip.png");
        }

        // A program: its icon, made of the installed file rather than fetched
        var app = ProjectImages.Make("use the icon of TormeTec", id).GetAwaiter().GetResult();
        check($"a program on this PC is found by its name: {app.From}, {app.Image.Width} px",
              () => app.From.StartsWith("The ") && app.From.Contains("TormeTec") && app.Image.Width >= 32);

        // A site: by its address, from the icon already in hand
        using (var linear = Plain(new SKColor(43, 108, 240))) { Favicons.KeepForTest("https://linear.app", Exporter.Png(linear, false)); }
        using (var stripe = Plain(new SKColor(99, 91, 255))) { Favicons.KeepForTest("https://stripe.com", Exporter.Png(stripe, false)); }
        var hosted = ProjectImages.Make("stripe.com", id).GetAwaiter().GetResult();
        check($"a site's address gives its icon: {hosted.From}",
              () => hosted.From == "https://stripe.com" && Near(hosted.Image.GetPixel(32, 32), new SKColor(99, 91, 255)));

        // Words: the service's answer becomes the picture
        var asked = new List<string>();
        // asked records each request body in order; the check expects exactly one JSON prompt.
        ProjectImages.HandlerForTest = new Answer(200, asked);
        var words = ProjectImages.Make("a paper plane", id).GetAwaiter().GetResult();
        check($"other words go to icons.example/v1/icon: {asked.FirstOrDefault()}",
              () => words.From == "Made from your words" && asked.SequenceEqual(new[] { "{\"prompt\":\"a paper plane\"}" }));

        // Too many says so
        ProjectImages.HandlerForTest = new Answer(429, asked);
        var refused = Failure(() => ProjectImages.Make("a paper plane", id).GetAwaiter().GetResult());
        // Compared with ProjectImageRules.Failure so the expected wording lives in one place.
        check($"too many for today says so: {refused}", () => refused == ProjectImageRules.Failure(429));

        // And on no network it says so
        ProjectImages.HandlerForTest = new Answer(0, asked);
        var away = Failure(() => ProjectImages.Make("a paper plane", id).GetAwaiter().GetResult());
        check($"no network says so: {away}", () => away == ProjectImageRules.Failure(0));

        // The flyout's card, words to picture: it opens on the tile as it is, makes
        // the picture, may go back, then makes again and is closed without a click
        ProjectImages.HandlerForTest = new Answer(200, asked);
        var card = new ProjectImageFlyout(id);
        check($"the flyout opens on the tile as it is: {card.Status}", () => card.Status == "Its picture shows now." && !card.UndoEnabled && card.MakeEnabled);
        check($"it offers the programs and sites this project's shots came from ({card.SuggestionCount})",
              () => card.SuggestionCount >= 1);
        SavePicture(card.Root, double.NaN, double.NaN, folder, "project-image-flyout.png");
        // Captured before Make so Undo can be compared byte for byte with what the tile had when
        // the card opened.
        var before = Kept(id);
        card.Words = "a paper plane";
        // Wait pumps the dispatcher, because the card reports back on it.
        Wait(card.MakeFromWords());
        check($"Make puts the picture on the tile at once, Undo lit: {card.Status}",
              () => card.UndoEnabled && card.Status == "Made from your words. It’s on the tile now." && Near(KeptCentre(id), new SKColor(255, 149, 0)));
        // With a picture on the tile Done is the default; new words make Make the default again
        check("once a picture is on, Done is the default button (Enter closes); new words make Make the default again (Dana, 2026-11-28)",
              () => { var lit = card.DoneIsDefault; card.SetWordsForTest("a red rocket"); var making = !card.DoneIsDefault; card.SetWordsForTest(""); var still = card.DoneIsDefault; card.SetWordsForTest("a paper plane"); return lit && making && still && card.DoneIsDefault; });
        SavePicture(card.Root, double.NaN, double.NaN, folder, "project-image-made.png");
        card.Undo();
        check($"Undo puts back what the tile had when the card opened: {card.Status}",
              () => !card.UndoEnabled && card.Status == "Back to its old picture." && Kept(id) is { } back && back.SequenceEqual(before!));

        Wait(card.MakeFromWords());          // made again, then closed
        card.Close();
        check("closed without a click, the made picture stays on the tile",
              () => Near(KeptCentre(id), new SKColor(255, 149, 0)));

        // A suggestion, an emoji, a file, the clipboard; each kept of its own
        card = new ProjectImageFlyout(id);
        card.UseSuggestion(0);
        check($"a suggestion becomes the picture ({card.Status})", () => Kept(id) is { } haveSuggestion && !haveSuggestion.SequenceEqual(before!));
        card.UseEmoji("🧈");
        check($"an emoji from the row becomes the picture", () => Pictures.Decode(Kept(id)!)!.GetPixel(2, 2) is var p && Near(p, new SKColor((byte)(fill >> 16), (byte)(fill >> 8), (byte)fill), 8));

        var chosen = Path.Combine(folder, "project-choose.png");
        using (var green = Plain(new SKColor(48, 192, 96), 200)) { File.WriteAllBytes(chosen, Exporter.Png(green, false)); }
        card.UseFile(chosen);
        check($"Choose…: a file goes on the tile at once ({card.Status})",
              () => card.UndoEnabled && card.Status == $"project-choose.png. It’s on the tile now.");
        check("and shows there", () => Near(KeptCentre(id), new SKColor(48, 192, 96)));
        var clipboard = Exporter.ClipboardOverride;
        // The clipboard file's contents are kept and written back afterwards, or the file is
        // deleted if there was none.
        var before2 = File.Exists(clipboard) ? File.ReadAllBytes(clipboard) : null;
        using (var pasted = Plain(new SKColor(224, 48, 48), 100)) { File.WriteAllBytes(clipboard, Exporter.Png(pasted, false)); }
        card.PasteNow();
        check("Paste: the clipboard's image (the self-check's stand-in) goes on the tile",
              () => Near(KeptCentre(id), new SKColor(224, 48, 48)));
        if (before2 != null) { File.WriteAllBytes(clipboard, before2); } else { File.Delete(clipboard); }

        card.Remove();
        check($"Remove takes it off at once: {card.Status}",
              () => !ProjectImages.Stored.ContainsKey(id) && card.Status == "Back to its two letters. Undo puts the picture back.");

        // A card opened on the letters: Undo goes back to the letters
        var opened = new ProjectImageFlyout(id);
        using (var blue = Plain(new SKColor(32, 96, 224), 120)) { File.WriteAllBytes(chosen, Exporter.Png(blue, false)); }
        opened.UseFile(chosen);                                   // a picture on the tile
        opened.Undo();
        check($"Undo on a card opened on the letters goes back to the letters: {opened.Status}",
              () => !ProjectImages.Stored.ContainsKey(id) && opened.Status == "Back to its two letters.");
        opened.Close();
        card.Close();

        strip.Redraw();
        check("the tile shows its two letters again", () => !strip.ShowsPicture(id) && strip.TileNames.Contains("Cr"));

        // An image file dropped on a tile is its picture, the margin cut. The rail's
        // own drags are told apart by their own format.
        var dropped = Path.Combine(folder, "project-drop.png");
        File.WriteAllBytes(dropped, Exporter.Png(framed, false));
        var data = new DataObject(DataFormats.FileDrop, new[] { dropped });
        check("an image file dragged in is seen as a picture, the rail's own drags are not",
              () => Pictures.Carries(data) && !Pictures.Carries(new DataObject("TormeTec.Entries", "x")));
        check("dropped on the tile, it becomes its picture (margin cut)",
              () => ProjectStrip.DropImage(id, data) && Near(KeptCentre(id), new SKColor(255, 149, 0)));
        strip.Redraw();
        check("the tile draws it", () => strip.ShowsPicture(id));
        SavePicture(strip, 72, 420, folder, "projects-strip-dropped.png");

        card.Close();

        Recents.Discard(site);
        Recents.Discard(program);
    }

    /// <summary>A finished shot saved under a source, with matching geometry, so the
    /// Recent strip would show it.</summary>
    private static string Keep(ShotSource source)
    {
        var background = Plain(SKColors.White, 200);
        var shot = new Shot(Guid.NewGuid(), Pt.Zero, new Sz(100, 100), new Rct(0, 0, 100, 100));
        ShotSources.Set(shot.Id, source);
        return Recents.Save(new Markup([shot], 1, []),
                            new Dictionary<Guid, ShotImage> { [shot.Id] = new ShotImage(background, 2) }, background);
    }

    /// <summary>What TormeTec says from inside an action; null when nothing is
    /// said. The picture's exception itself, also when it arrives wrapped in an
    /// AggregateException.</summary>
    private static string? Failure(Action action)
    {
        try { action(); return null; }
        catch (ProjectImageFailure own) { return own.Message; }
        catch (AggregateException all) when (all.InnerException is ProjectImageFailure own) { return own.Message; }
    }

    /// <summary>Block until the task has settled, with a deadline: the flyout's task
    /// reports back on the dispatcher, so just waiting would never return.</summary>
    private static void Wait(Task t)
    {
        // Ten seconds at most, polled every 30 ms at Background priority. The frame ends when the
        // task settles or time runs out.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        var frame = new DispatcherFrame();
        var timer = new DispatcherTimer(TimeSpan.FromMilliseconds(30), DispatcherPriority.Background, (_, _) =>
        {
            if (t.IsCompleted || DateTime.UtcNow > deadline) { frame.Continue = false; }
        }, Dispatcher.CurrentDispatcher);
        timer.Start();
        // A task already settled never pushes a frame, so nothing waits on a tick.
        if (!t.IsCompleted) { Dispatcher.PushFrame(frame); }
        timer.Stop();
    }

    /// <summary>Draw an element onto a 192-dpi target over the page colour and write
    /// it as a PNG into the folder.</summary>
    internal static void SavePicture(FrameworkElement e, double width, double height, string folder, string name)
    {
        try
        {
            // Measured to the size given, or to its own size where none is given
            e.Measure(new Size(double.IsNaN(width) ? double.PositiveInfinity : width,
                               double.IsNaN(height) ? double.PositiveInfinity : height));
            var size = new Size(double.IsNaN(width) ? e.DesiredSize.Width : width,
                                double.IsNaN(height) ? e.DesiredSize.Height : height);
            e.Arrange(new Rect(size));
            e.UpdateLayout();
            // Twice the size at 192 dpi, rounded up so a fractional edge is kept: 72×420 gives
            // 144×840.
            var target = new RenderTargetBitmap((int)Math.Ceiling(size.Width * 2), (int)Math.Ceiling(size.Height * 2),
                                                192, 192, PixelFormats.Pbgra32);
            // Backed with the page colour, as it is seen on the page
            var visual = new DrawingVisual();
            using (var backing = visual.RenderOpen())
            {
                backing.DrawRectangle(new SolidColorBrush(System.Windows.Media.Color.FromRgb(246, 246, 248)),
                                      null, new Rect(size));
            }
            // The page colour is rendered first and the element over it, so its transparent parts
            // show the page rather than black.
            target.Render(visual);
            target.Render(e);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(target));
            using var file = File.Create(Path.Combine(folder, name));
            encoder.Save(file);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or ArgumentException)
        {
            AppLog.Write($"project check: {name} not written ({ex.Message})");
        }
    }

    /// <summary>Answers the flyout's one service question without a network, the way
    /// the Mac's tests swap URLProtocol: whatever status is asked for, and the request
    /// bodies it was sent, in order.</summary>
    private sealed class Answer(int status, List<string> asked) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            asked.Add(request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancel).ConfigureAwait(false));
            // Status 0 throws the way a lost connection does, rather than answering.
            if (status == 0) { throw new HttpRequestException("offline"); }
            if (status != 200)
            {
                return new HttpResponseMessage((System.Net.HttpStatusCode)status)
                {
                    Content = new StringContent("{\"error\":\"too often\"}"),
                };
            }
            // A 200 answers with the Framed picture, so a picture made from words has an orange
            // centre once its margin is cut.
            using var picture = Framed();
            return new HttpResponseMessage(System.Net.HttpStatusCode.OK)
            {
                Content = new StringContent("{\"image\":\"" + Convert.ToBase64String(Exporter.Png(picture, false)) + "\",\"type\":\"image/png\"}"),
            };
        }
    }
}

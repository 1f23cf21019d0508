using TormeTec.App.Canvas;
using TormeTec.App.Capture;
using TormeTec.App.History;
using TormeTec.Core;
using SkiaSharp;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Windows.Threading;
using static TormeTec.App.Canvas.CanvasController;
using static TormeTec.App.Capture.CaptureSession;

namespace TormeTec.App;

/// <summary>
/// Checks of how quickly the editor draws while a mark is drawn: on a made-up screenshot, frames with the layer that
/// keeps the page behind the marks against the same frames drawing it all. The kept layer has to draw exactly what
/// drawing it all draws, the export stays the same, keeping in the history writes only what changed, and a blocked
/// UI thread is written as a hang.
/// </summary>
static class SpeedChecks
{
    // The editor's view in pixels, at a scale of two.
    const int ViewW = 2162, ViewH = 1444;
    const double Dpi = 2;
    // The fitted zoom and pan of the page in that view.
    const double FitZoom = 0.834;
    static readonly Pt FitPan = new(-48.081534772182295, -57.85371702637889);

    /// <summary>
    /// Every surface and the layer use this one format, so frames compare byte for byte, 4 bytes a
    /// pixel.
    /// </summary>
    static readonly SKImageInfo Info = new(ViewW, ViewH, SKColorType.Bgra8888, SKAlphaType.Premul);

    // Where the pictures of a difference are written.
    static string? outFolder;

    /// <summary>
    /// Until Run sets it, a check goes nowhere and is dropped.
    /// </summary>
    static Action<string, Func<bool>> check = (_, _) => { };

    static void Check(string name, Func<bool> test) => check("speed: " + name, test);

    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        outFolder = folder; SpeedChecks.check = check;
        using var screen = Screen();
        Layer(screen);
        Timing(screen);
        Layouts(screen);
        Export(screen, folder);
        Keeping(screen, folder);
        Hangs();
    }

    /// <summary>The screenshot: light gray with dark rules.</summary>
    static FrozenScreen Screen()
    {
        var shot = new SKBitmap(new SKImageInfo(2400, 1500, SKColorType.Bgra8888, SKAlphaType.Opaque));
        using var c = new SKCanvas(shot);
        c.Clear(new SKColor(244, 245, 247));
        using var rule = new SKPaint { Color = new SKColor(48, 48, 56) };
        for (int y = 120; y < 1400; y += 40)
            c.DrawRect(140, y, 900 + y * 7 % 700, 14, rule);
        var rnd = new Random(7);   // colours, so the export has more than three of them in it
        for (int i = 0; i < 400; i++)
        {
            using var p = new SKPaint { Color = new SKColor((byte)rnd.Next(256), (byte)rnd.Next(256), (byte)rnd.Next(256)) };
            c.DrawRect(1500 + rnd.Next(800), 200 + rnd.Next(1100), 40, 40, p);
        }
        return new FrozenScreen(new Native.Win32.RECT { Left = 0, Top = 0, Right = 2400, Bottom = 1500 }, 2, shot, "fake");
    }

    static CanvasController Canvas(FrozenScreen screen, Func<Markup, Markup>? change = null)
    {
        var (m, imgs) = Document(screen, new SKRectI(0, 0, 2400, 1500));
        var bubble = Item.Arrow(new Pt(300, 500), new Pt(520, 330), 0, 2);
        m = m with { Items = new[] {
            Item.Shape(ItemKind.Redaction, new Rct(150, 60, 300, 40), 0, 2),
            Item.Shape(ItemKind.Spotlight, new Rct(760, 120, 300, 260), 0, 2),
            Item.Shape(ItemKind.Magnifier, new Rct(820, 480, 180, 180), 0, 2),
            Item.Shape(ItemKind.Box, new Rct(100, 300, 260, 120), 1, 2),
            bubble, Item.Text(bubble.Tail, TextSide.Right, 220, "Menlo-Bold", 0, 2, bubble.Id) with { String = "the kept layer under it" } } };
        // The change is made before the controller is built, so the controller only ever sees the
        // changed marks.
        if (change != null) m = change(m);
        var c = new CanvasController(m, imgs);
        // 1200×750 is the 2400×1500 shot at the scale of two.
        c.Visible = new Rct(0, 0, 1200, 750);
        c.ViewArea = new Rct(0, 0, 1200, 750);
        c.ViewZoom = 1;
        return c;
    }

    /// <summary>The whole frame: the page, then the marks over it (the program's own code).</summary>
    static void Whole(SKSurface s, CanvasController c, double zoom, Pt pan)
    {
        var cv = s.Canvas;
        cv.ResetMatrix();
        cv.Scale((float)(Dpi * zoom));
        cv.Translate((float)-pan.X, (float)-pan.Y);
        var scene = c.Scene(true, false);
        CanvasWindow.Page(cv, scene, c.Markup.Shots, zoom, Math.Abs(zoom * Dpi - 1) < 0.01);
        Renderer.DrawOver(cv, scene, c.Layouts(), true);
        cv.Flush();
    }

    /// <summary>The frame with the layer instead of drawing the page (the program's own code, the same one).</summary>
    static void Kept(SKSurface s, CanvasLayer layer, CanvasController c, double zoom, Pt pan)
    {
        var cv = s.Canvas;
        cv.ResetMatrix();
        cv.Scale((float)(Dpi * zoom));
        cv.Translate((float)-pan.X, (float)-pan.Y);
        var scene = c.Scene(true, false);
        // At zoom 0.5 this is 0.5 * 2 = 1, one device pixel a page pixel, which is why Timing
        // calls 0.5 "100 %".
        bool full = Math.Abs(zoom * Dpi - 1) < 0.01;
        CanvasWindow.DrawPage(layer, cv, Info, scene, c.Markup.Shots, zoom, full);
        Renderer.DrawOver(cv, scene, c.Layouts(), true);
        cv.Flush();
    }

    /// <summary>The frame's pixels.</summary>
    static byte[] Pixels(SKSurface s)
    {
        using var img = s.Snapshot();
        using var bmp = SKBitmap.FromImage(img);
        return bmp.Bytes;
    }

    static void Layer(FrozenScreen screen)
    {
        var c = Canvas(screen);
        using var whole = SKSurface.Create(Info);
        using var kept = SKSurface.Create(Info);
        using var layer = new CanvasLayer();
        // The page and the drawing are still: the first two frames draw the page, the third uses the kept one, and
        // each frame is the whole drawing's pixels.
        Whole(whole, c, FitZoom, FitPan);
        // Nothing changes in the loop, so one reference serves all three frames.
        var reference = Pixels(whole);
        bool same = true;
        int bad = 0;
        for (int i = 0; i < 3; i++)
        {
            Kept(kept, layer, c, FitZoom, FitPan);
            var px = Pixels(kept);
            if (!px.SequenceEqual(reference))
            {
                same = false;
                // Counts whole pixels that differ, 4 bytes each, and keeps the worst frame's
                // count.
                bad = Math.Max(bad, Enumerable.Range(0, Math.Min(px.Length, reference.Length) / 4).Count(j =>
                   !px.AsSpan(j * 4, 4).SequenceEqual(reference.AsSpan(j * 4, 4))));
                if (outFolder != null)
                {
                    using (var img = kept.Snapshot())
                    using (var data = img.Encode())
                        File.WriteAllBytes(Path.Combine(outFolder, "speed-kept.png"), data.ToArray());
                    using (var img = whole.Snapshot())
                    using (var data = img.Encode())
                        File.WriteAllBytes(Path.Combine(outFolder, "speed-whole.png"), data.ToArray());
                }
            }
        }
        Check($"three frames with the kept page are the same pixels as drawing it all (kept on the second, used on the " +
              $"third: {layer.Hits} used, {layer.Misses} drawn{(bad > 0 ? $"; {bad} pixels differ, speed-kept.png / speed-whole.png" : "")})",
              () => same && layer.Hits == 1 && layer.Misses == 2);

        // A drag changes the marks but leaves the page alone: the kept page is used and every frame is still the
        // whole drawing's pixels.
        c.PointerDown(new Pt(600, 600), Mods.None, 4, 1);
        bool moved = true;
        // Only the drag's frames are counted, not the three above.
        int hitsBefore = layer.Hits;
        foreach (var to in new[] { new Pt(640, 560), new Pt(700, 500), new Pt(760, 470) })
        {
            c.PointerMove(to, Mods.None);
            Kept(kept, layer, c, FitZoom, FitPan);
            Whole(whole, c, FitZoom, FitPan);
            moved &= Pixels(kept).SequenceEqual(Pixels(whole));
        }
        c.PointerUp(new Pt(760, 470), Mods.None);
        // Every drag frame has to use the kept page; one redraw fails the check.
        Check($"while an arrow is drawn the kept page is used ({layer.Hits - hitsBefore} of 3 frames) and each frame is the " +
              "whole drawing's pixels", () => moved && layer.Hits - hitsBefore == 3);

        // The cases where the picture it remembers is not what to draw:
        bool Again(Action<CanvasLayer> before, CanvasController cc, double zoom, Pt pan)
        {
            // A fresh layer for each case, so the hits and misses above don't count.
            using var layer = new CanvasLayer();
            // Primed with c at the fitted view: the first frame draws the page and the second
            // keeps it, as in the first check. The case then differs from c only in what it
            // changes.
            Kept(kept, layer, c, FitZoom, FitPan); Kept(kept, layer, c, FitZoom, FitPan);  // kept
            before(layer);
            // Read after `before`, so only the next frame's redraw is counted.
            int n = layer.Misses;
            Kept(kept, layer, cc, zoom, pan);
            Whole(whole, cc, zoom, pan);
            // Exactly one more draw, and the pixels of drawing it all.
            return layer.Misses == n + 1 && Pixels(kept).SequenceEqual(Pixels(whole));
        }
        Check("a zoom draws the page again", () => Again(_ => { }, c, 1.2, FitPan));
        Check("a pan draws the page again", () => Again(_ => { }, c, FitZoom, FitPan + new Pt(13.3, -7.1)));
        Check("a shot moved draws the page again", () => Again(_ => { }, Canvas(screen, m => m with {
            Shots = m.Shots.Select(s => s.Translate(new Pt(40, 0))).ToArray() }), FitZoom, FitPan));
        Check("a redaction changed draws the page again", () => Again(_ => { }, Canvas(screen, m => m with {
            Items = m.Items.Select(i => i.Kind == ItemKind.Redaction ? i with { Rect = i.Rect.Offset(0, 30) } : i).ToArray() }), FitZoom, FitPan));
        Check("a spotlight changed draws the page again", () => Again(_ => { }, Canvas(screen, m => m with {
            Items = m.Items.Select(i => i.Kind == ItemKind.Spotlight ? i with { Rect = i.Rect.Inset(10, 10) } : i).ToArray() }), FitZoom, FitPan));
        Check("a theme change (Invalidate) draws the page again", () => Again(l => l.Invalidate(), c, FitZoom, FitPan));
        // The spotlight moved after the arrows and boxes: the kept page draws what drawing it whole draws.
        Check("a spotlight drawn after the arrows and boxes keeps its edge over them, as drawn whole", () =>
        {
            var over = Canvas(screen, m => m with {
                Items = m.Items.Where(i => i.Kind != ItemKind.Spotlight).Concat(m.Items.Where(i => i.Kind == ItemKind.Spotlight)).ToArray() });
            using var o = new CanvasLayer();
            bool same = true;
            for (int i = 0; i < 3; i++)
            {
                Kept(kept, o, over, FitZoom, FitPan); Whole(whole, over, FitZoom, FitPan);
                same &= Pixels(kept).SequenceEqual(Pixels(whole));
            }
            // LeadingEdges has to count the two orders differently, or this case would not differ
            // from the first check.
            return same && Renderer.LeadingEdges(over.Markup) == 0 && Renderer.LeadingEdges(c.Markup) == 1;
        });
        // ...and a change to the marks only keeps the page:
        Check("only a mark changed keeps the page", () =>
        {
            using var layer = new CanvasLayer();
            Kept(kept, layer, c, FitZoom, FitPan); Kept(kept, layer, c, FitZoom, FitPan);
            // A box changes only the marks, not the page, so the kept page is still right.
            var moved = new CanvasController(c.Markup with {
                Items = c.Markup.Items.Where(i => i.Kind != ItemKind.Box).ToArray() }, c.Images);
            int before = layer.Hits;
            Kept(kept, layer, moved, FitZoom, FitPan);
            Whole(whole, moved, FitZoom, FitPan);
            return layer.Hits == before + 1 && Pixels(kept).SequenceEqual(Pixels(whole));
        });
    }

    /// <summary>Twenty-four drags through the program's own code, each frame drawn both ways; the medians (the first
    /// two frames left out) are the time of drawing it all and of drawing with the kept page.</summary>
    static void Timing(FrozenScreen screen)
    {
        // Both a scaled page and the full-size one, where the page is drawn at one device pixel a
        // page pixel.
        foreach (var (zoom, name) in new[] { (FitZoom, "fitted"), (0.5, "100 %") })
        {
            // The corner the pointer moves around:
            var pan = new Pt(600 - 540.5 / zoom, 375 - 361 / zoom);
            var c = Canvas(screen);
            using var s = SKSurface.Create(Info);
            using var layer = new CanvasLayer();
            var wholes = new List<double>(); var keptMs = new List<double>();
            c.PointerDown(new Pt(600, 600), Mods.None, 4);
            for (int i = 0; i < 24; i++)
            {
                c.PointerMove(new Pt(610 + i * 6, 590 - i * 5), Mods.None);
                var sw = Stopwatch.StartNew(); Whole(s, c, zoom, pan); wholes.Add(sw.Elapsed.TotalMilliseconds);
                sw.Restart(); Kept(s, layer, c, zoom, pan); keptMs.Add(sw.Elapsed.TotalMilliseconds);
            }
            c.PointerUp(new Pt(760, 470), Mods.None);
            // The first two kept frames draw the page, as the first check shows, so skipping them
            // leaves only frames that use it.
            double W = PerfLog.Median(wholes.Skip(2).ToList()), K = PerfLog.Median(keptMs.Skip(2).ToList());
            // Only K < W decides the check; the times are written for reading.
            Check(FormattableString.Invariant($"canvas render while drawing an arrow, {ViewW}×{ViewH} at {name}: median {W:0.0} ms drawing it all, {K:0.0} ms with the kept page (p95 {PerfLog.P95(keptMs.Skip(2).ToList()):0.0})"), () => K < W);
        }
    }

    static void Layouts(FrozenScreen screen)
    {
        // A comment's text is laid out once: twenty frames of the scene and the layouts in a row lay no comment out again.
        var c = Canvas(screen);
        c.Scene(true, false); c.Layouts();
        // Read after the first frame has made the layouts, so every frame counted after it must
        // lay out nothing.
        int made = CommentLayouts.Made;
        // Warm-up frames. They are counted too, since `made` was read before them.
        for (int i = 0; i < 5; i++) { c.Scene(true, false); c.Layouts(); }
        var sw = Stopwatch.StartNew();
        for (int i = 0; i < 20; i++) { c.Scene(true, false); c.Layouts(); }
        // The mean of twenty frames, for the message only.
        double ms = sw.Elapsed.TotalMilliseconds / 20;
        Check(FormattableString.Invariant($"a comment is laid out once, not on every frame (scene and layouts {ms:0.00} ms a frame)"),
              () => CommentLayouts.Made == made);
    }

    /// <summary>The exported picture of a canvas is the same after frames with the kept layer.</summary>
    static void Export(FrozenScreen screen, string folder)
    {
        var c = Canvas(screen);
        // Rendered before any kept frame, so a change made by the layer would show in `after`.
        using var before = Exporter.Render(c.Scene(true, false), c.AnnotationBounds(), 16, false);
        using (var s = SKSurface.Create(Info)) using (var layer = new CanvasLayer())
            for (int i = 0; i < 3; i++) Kept(s, layer, c, FitZoom, FitPan);
        using var after = Exporter.Render(c.Scene(true, false), c.AnnotationBounds(), 16, false);
        // With no picture the file is written empty, and the check below fails.
        var png = before == null ? Array.Empty<byte>() : Exporter.Png(before);
        File.WriteAllBytes(Path.Combine(folder, "speed-export.png"), png);
        // The first 16 hex characters, for the message only.
        string hash = Convert.ToHexString(SHA256.HashData(before?.Bytes ?? Array.Empty<byte>())).ToLowerInvariant()[..16];
        Check($"the export is the same picture after canvas frames ({before?.Width}×{before?.Height}, pixels {hash}, speed-export.png)",
              () => before != null && after != null && before.Bytes.SequenceEqual(after.Bytes));
    }

    /// <summary>Keeping the canvas in the history again unchanged writes no pictures, only canvas.json; after a
    /// forgotten keep, a new mark or canvas.json changed by something else it is kept in full, and a listed entry's
    /// project name is its own.</summary>
    static void Keeping(FrozenScreen screen, string folder)
    {
        string? id = null;
        var c = Canvas(screen);
        var win = new CanvasWindow(c, c.Markup.Shots[0].Rect, 2, null);
        try
        {
            var sw = Stopwatch.StartNew();
            win.SaveToHistory();
            double full = sw.Elapsed.TotalMilliseconds;
            id = win.EntryId;
            // The finally block still closes the window; with no id there is nothing to delete.
            if (id == null) { Check("a new canvas is kept", () => false); return; }
            var dir = Path.Combine(Recents.Folder, id);

            // Every file of the entry: its bytes and its date.
            Dictionary<string, (byte[] bytes, DateTime used)> Snapshot() => Directory.GetFiles(dir)
                .ToDictionary(f => Path.GetFileName(f), f => (bytes: File.ReadAllBytes(f), used: File.GetLastWriteTimeUtc(f)));

            var first = Snapshot();
            // So a file written again gets a later date than the first snapshot's.
            Thread.Sleep(20);
            sw.Restart();
            win.SaveToHistory();
            double again = sw.Elapsed.TotalMilliseconds;
            var second = Snapshot();
            var json = Path.Combine(dir, "canvas.json");
            // The same files and bytes, only canvas.json's date moves on, and quicker than the
            // first time.
            Check(FormattableString.Invariant($"keeping it again unchanged writes no pictures ({full:0} ms the first time, {again:0.0} ms again) and canvas.json's date moves on"), () => first.Keys.ToHashSet().SetEquals(second.Keys)
                  && first.All(f => f.Value.bytes.SequenceEqual(second[f.Key].bytes))
                  && first.Where(f => f.Key != "canvas.json").All(f => f.Value.used == second[f.Key].used)
                  && second["canvas.json"].used > first["canvas.json"].used && again < full);

            // With what was kept forgotten, the next keeping writes every file again: the same bytes as the first time.
            win.ForgetKeptForTest();
            win.SaveToHistory();
            var forced = Snapshot();
            // Names of files missing on one side or with other bytes.
            string diff = string.Join(", ", first.Keys.Union(forced.Keys).Where(k =>
                !first.ContainsKey(k) || !forced.ContainsKey(k) || !first[k].bytes.SequenceEqual(forced[k].bytes)));
            foreach (var k in diff.Split(", ", StringSplitOptions.RemoveEmptyEntries))
            {
                // Both versions are written out to compare by hand.
                if (first.TryGetValue(k, out var a)) File.WriteAllBytes(Path.Combine(folder, "speed-first-" + k), a.bytes);
                if (forced.TryGetValue(k, out var b)) File.WriteAllBytes(Path.Combine(folder, "speed-forced-" + k), b.bytes);
            }
            Check("a full keeping of the same canvas writes exactly those files (so leaving them is the same)" + (diff.Length > 0 ? ": differ " + diff : ""),
                  () => forced.Keys.ToHashSet().SetEquals(first.Keys) && first.All(f => f.Value.bytes.SequenceEqual(forced[f.Key].bytes)));

            c.PointerDown(new Pt(600, 600), Mods.None, 4);
            c.PointerMove(new Pt(700, 520), Mods.None);
            c.PointerUp(new Pt(700, 520), Mods.None);
            win.SaveToHistory();
            byte[] changed = File.ReadAllBytes(json);
            Check("after a new mark it is kept in full again", () =>
                !changed.SequenceEqual(first["canvas.json"].bytes)
                && Recents.Load(id)?.Markup.Items.Count == c.Markup.Items.Count);

            var listed = Recents.Entries().FirstOrDefault(e => e.Id == id);
            Check("the rail's project name for a listed entry, from the date it listed, is the entry's own", () =>
                listed != null && (Recents.ShelfName(listed) is { } shelf && shelf == Recents.ShelfName(id!)));

            // Backdating canvas.json makes its date differ from the one the window last wrote.
            File.SetLastWriteTimeUtc(json, DateTime.UtcNow.AddMinutes(-5));
            // rail.png is a picture, so only a full keep writes it again.
            var before = File.GetLastWriteTimeUtc(Path.Combine(dir, "rail.png"));
            Thread.Sleep(20);
            win.SaveToHistory();
            Check("canvas.json changed by something else: kept in full", () => File.GetLastWriteTimeUtc(Path.Combine(dir, "rail.png")) > before);
        }
        finally
        {
            win.Close();
            // The entry the checks made goes again.
            if (id != null && Directory.Exists(Path.Combine(Recents.Folder, id))) Directory.Delete(Path.Combine(Recents.Folder, id), true);
        }
    }

    /// <summary>A hang is a turn of the UI thread's loop that takes the threshold or longer: the watch writes it with
    /// where it was (the open span), and the log reads it as a hang, apart from the spans.</summary>
    static void Hangs()
    {
        Dispatcher? ui = null;
        using var ready = new ManualResetEventSlim();
        // A UI loop of its own, on an STA thread as WPF needs. The thread is a background one, so
        // it can't keep the process alive.
        var t = new Thread(() => { ui = Dispatcher.CurrentDispatcher; ready.Set(); Dispatcher.Run(); })
        { IsBackground = true, Name = "speed check UI" };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        // `ui` is set only once the thread has started.
        ready.Wait();
        var lines = new List<string>();
        // The watch's callback can run on another thread, so lines is read under its lock.
        string[] Got() { lock (lines) return lines.ToArray(); }
        try
        {
            // An idle loop gives nothing written.
            using (new HangWatch(ui!, 250, l => { lock (lines) lines.Add(l); }))
            {
                // 600 ms idle is more than two thresholds.
                Thread.Sleep(600);
                Check("an idle UI thread is not a hang", () => Got().Length == 0);
                // A turn that is a little slow is not one.
                ui!.Invoke(() => Thread.Sleep(120));
                // Gives a late report time to arrive.
                Thread.Sleep(300);
                Check("120 ms busy is not a hang (the Mac's threshold is 250 ms)", () => Got().Length == 0);
                // A turn that is really blocked is a hang, with the span that was open there.
                ui!.Invoke(BlockInsideASpan);
                // Waits up to 1.5 s for both lines: the hang and where it was.
                for (int i = 0; i < 30 && Got().Length < 2; i++) Thread.Sleep(50);
                var got = Got();
                double ms = got.Length > 0 && PerfLog.TryParse(got[0], out var name, out var d) && name == "hang" ? d : -1;
                Check("a UI thread blocked 600 ms is written as a hang (" + (got.Length > 0 ? got[0] : "nothing") + ")", () =>
                    ms >= 350 && ms < 2000);
                Check("and where it was (" + (got.Length > 1 ? got[1] : "nothing") + ")", () =>
                    got.Length > 1 && got[1].StartsWith("perf: hang at: ", StringComparison.Ordinal)
                    && got[1].Contains("shot context", StringComparison.Ordinal)
                    && got[1].Contains("; dispatcher: ", StringComparison.Ordinal)
                    // and the line is not read as a span
                    && !PerfLog.TryParse(got[1], out _, out _));
                Check("perf_log.py counts it: the line reads as a hang, apart from the spans", () =>
                    PerfLog.Hangs(got).Count == 1 && PerfLog.Samples(got).Keys.SequenceEqual(new[] { "hang" }));
            }
        }
        finally
        {
            // Ends Dispatcher.Run so the thread can finish; the join waits at most 2 s.
            ui?.InvokeShutdown();
            t.Join(2000);
        }
    }

    static void BlockInsideASpan()
    {
        // The span stays open through the sleep, so the hang is written with its name.
        using var span = Perf.Begin("shot context");
        Thread.Sleep(600);
    }
}

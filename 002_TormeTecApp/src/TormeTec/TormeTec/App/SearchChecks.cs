/*
 * Runs end-to-end checks of the rail's search and the data it searches: shot text, picture labels,
 * colours, other-script text, where a shot was taken, and the shelves that sort shots into
 * projects, the Archive and the Trash. Each check is reported through the `check` callback as a
 * name and a predicate, so a failing check does not stop the ones after it. Sections share on-disk
 * history and the static `ShelfStore` view, which `Run` resets between them. The order is fixed:
 * `Sources` keeps the shot that `RailChecks` finds by its address, `Text` returns the three entry
 * folders that `RailChecks` and `Shelf` take apart by position, and `RailChecks` leaves the window
 * that `Shelf` uses. Sections that swap the picture classifier or the language list put the old
 * one back in a `finally` block.
 */
using TormeTec.App.Canvas;
using TormeTec.App.Capture;
using TormeTec.App.History;
using TormeTec.Core;
using SkiaSharp;
using SkiaSharp.HarfBuzz;
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using Windows.Media.Ocr;
using Windows.Globalization;

namespace TormeTec.App;

/// <summary>
/// The search on the rail, run against the shots it is searched in.
/// </summary>
internal static class SearchChecks
{
    /// <summary>
    /// Set at the end of `RailChecks` and read with `!` in `Shelf`, so `Shelf` must run after
    /// `RailChecks`.
    /// </summary>
    static CanvasWindow? checkWindow;

    /// <summary>
    /// `check` takes a check's name and a predicate that says whether it passed; `folder` is where
    /// `Sources` leaves a copy of a sources.json.
    /// </summary>
    public static void Run(System.Action<string, Func<bool>> check, string folder)
    {
        // Set before anything else, so the favicon checks in `Sources` rely only on icons kept by
        // hand.
        Favicons.Offline = true;
        Prefs.Reload();
        ShelfStore.Showing = ShelfStore.View.Shots;
        ShelfStore.Current = null;
        // Runs before `Text`: the Billing shot it keeps, with its address, is the single match
        // that `RailChecks` expects for "billing.example.com".
        Sources(check, folder);

        // The three entry folders come back in the order invoice, chart, login, and both sections
        // below take them apart by that position.
        var words = Text(check);
        ReadingOrder(check);
        RailChecks(check, words);
        Shelf(check, words);

        // `Shelf` leaves a project selected and may leave another view showing, so both are put
        // back to all shots before the next section reloads a rail.
        ShelfStore.Showing = ShelfStore.View.Shots;
        ShelfStore.Current = null;
        Labels(check);

        ShelfStore.Showing = ShelfStore.View.Shots;

        ShelfStore.Current = null;
        ColoursAndWords(check);

        ShelfStore.Showing = ShelfStore.View.Shots;
        ShelfStore.Current = null;
        OtherLanguages(check);

        ShelfStore.Showing = ShelfStore.View.Shots;
        ShelfStore.Current = null;
    }

    /// <summary>Scripts read by bs-ocr: only languages it has a model for,
    /// kept beside history, and found by search.</summary>
    static void OtherLanguages(Action<string, Func<bool>> check)
    {
        // Run bs-ocr itself: this check is what tells us whether it runs at all.
        var version = History.OtherScriptsReader.Version();
        // Passes only when the helper's version output contains the text "5.5.1"; a null version
        // means the helper did not run, and the label then says so.
        check($"bs-ocr is here and runs: {History.OtherScriptsReader.Helper ?? "missing"} ({version ?? "did not run"})",
            () => version?.Contains("5.5.1", StringComparison.Ordinal) == true);

        // Only Hebrew's model file is looked for in the bundled folder.
        check("and Hebrew's model comes with the app", () =>
            File.Exists(Path.Combine(History.OtherScriptsReader.BundledFolder, "heb.traineddata")));

        // A language bs-ocr has no model for: nothing is asked for, and
        // nothing read for it either.
        var before = History.OtherScriptsReader.Runs;
        // A blank 40 by 20 bitmap is enough, since no reading should happen for "zzz" at all.
        using (var plain = new SKBitmap(new SKImageInfo(40, 20)))
        {
            // `Runs` was read just before these two calls, so an unchanged count shows that no
            // helper process was started for the unknown language.
            var none = History.OtherScriptsReader.Read(plain, "zzz").GetAwaiter().GetResult();
            var folder = History.OtherScriptsReader.ModelFolder("zzz").GetAwaiter().GetResult();
            check("a language bs-ocr has no model for does nothing",
                () => none == null
                    && folder == null
                    && History.OtherScriptsReader.Runs == before
                    && !File.Exists(Path.Combine(History.OtherScriptsReader.Downloads, "zzz.traineddata")));
        }
        // Neither tag maps to a model, so with no packs installed the wanted list must be empty.
        check("and a PC language it has no model for is not asked for", () =>
            OtherScripts.Wanted(["xx-YY", "tlh"], new HashSet<string>()).Count == 0);

        // Without a working helper, the Hebrew reading below cannot pass, so the rest of the
        // section is skipped.
        if (version is null) return;

        // A page with Hebrew in it, and a shot taken of it.
        var page = new SKBitmap(new SKImageInfo(1200, 240, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(page))
        {
            canvas.Clear(SKColors.White);
            // Falls back from the bundled Hebrew font to any system font that has the letter shin,
            // and then to the default typeface, so that some font always draws.
            var typeface = ScriptFontFiles.Typeface(ScriptFonts.HebrewRegular)
                ?? SKFontManager.Default.MatchCharacter('ש') ?? SKTypeface.Default;
            using var big = new SKFont(typeface, 72);
            using var shaper = new SKShaper(typeface);
            using var paint = new SKPaint
            {
                Color = new SKColor(0x20, 0x20, 0x24),
                IsAntialias = true,
            };
            // Shaped through HarfBuzz and right-aligned at x = 1140, so the right-to-left text
            // ends 60 pixels from the page's right edge.
            canvas.DrawShapedText(shaper, "שלום עולם", 1140f, 150f, SKTextAlign.Right, big, paint);
        }
        // The shot is 600 by 120 points and its image is 1200 by 240 pixels, which is why the
        // image is stored at scale 2 below.
        var shot = new Shot(Guid.NewGuid(), Pt.Zero, new Sz(600, 120), new Rct(0, 0, 600, 120));
        var markup = new Markup(new[] { shot }, 1, Array.Empty<Item>());
        // `Save` returns the entry's folder name; that name is what the rail later lists and
        // matches.
        string id = Recents.Save(markup,
            new Dictionary<Guid, Canvas.ShotImage> { [shot.Id] = new(page, 2) }, page);

        // What the user installed decides which extra packs are wanted:
        // here, Hebrew stands in for that list.
        History.OtherScriptsReader.LanguagesOverride = ["heb"];
        // The `finally` block resets the override to null even if a check throws, so later
        // sections see the installed languages again.
        try
        {
            var start = Stopwatch.StartNew();
            // `first: true` puts this shot at the front of the reading queue; `done` is false if
            // reading takes longer than 120 seconds.
            bool done = ShotTexts.Index(id, shot.Id, first: true)
                .Wait(TimeSpan.FromSeconds(120));
            // Null means nothing was kept for Hebrew, and an empty list then makes the check fail
            // instead of throwing.
            var words = ShotTexts.More(shot.Id, ["heb"]) ?? [];
            check($"a shot's Hebrew is read by bs-ocr in {start.ElapsedMilliseconds} ms: "
                    + $"\"{string.Join(" / ", words.Select(l => l.Text))}\"",
                () => done && words.Any(l => l.Text.Contains("שלום", StringComparison.Ordinal)));

            // And kept beside history, as the Mac keeps them: the same place,
            // with the same shape, so both apps draw on the other's history.
            var morePath = Path.Combine(ShotTexts.MoreFolder, $"{Markup.Uuid(shot.Id)}.json");
            // `ParseMore` must give back exactly one language, "heb", and at least one kept line
            // for the file to count.
            check("and kept beside history in ShotTextMore, with its languages, as the Mac keeps it",
                () => File.Exists(morePath)
                    && OtherScripts.ParseMore(File.ReadAllText(morePath)) is (var langs, var kept)
                    && langs.SequenceEqual(["heb"])
                    && kept.Count > 0);

            // And found alongside the shot's own text.
            var rail = new Rail();
            // A new rail is reloaded so it lists the entry just saved.
            rail.Reload();
            rail.Search("שלום");
            // `SequenceEqual` requires this one entry and no other, so the Hebrew must not match
            // any other kept shot.
            check($"search finds it by שלום ({rail.MatchingIds.Count} found)",
                () => rail.MatchingIds.SequenceEqual([id]));

            // And the word box is on the picture, so the search can lift it
            // out as it does for the shot's own words.
            var opened = Recents.Open(id);
            // `Hits` returns boxes for the word's matches in the shot's text; `opened` may be
            // null, and then there are no hits.
            var hits = opened is { } m
                ? ShotSearch.Hits(m.Markup, "שלום", ShotTexts.AllLines)
                : [];
            // The images that `Open` loaded are disposed once the hits are found, since only the
            // markup was needed.
            if (opened is { } o)
                foreach (var img in o.Images.Values)
                    img.Image.Dispose();
            // Each box's centre must fall inside the 600 by 120 shot, so boxes are in the shot's
            // points and not in image pixels.
            check("and the Hebrew word found is boxed on the shot",
                () => hits.Count > 0 && hits.All(r => new Rct(0, 0, 600, 120).Contains(new Pt(r.MidX, r.MidY))));

            // Clearing the search leaves this rail unfiltered.
            rail.Search("");
        }
        finally { History.OtherScriptsReader.LanguagesOverride = null; }
    }

    /// <summary>Search by words rather than letters, picture colours included.</summary>
    static void ColoursAndWords(Action<string, Func<bool>> check)
    {
        // Matching runs from the start of a word: "tree" finds "Treehouse" but not the "tree"
        // inside "Street", and "412" misses "1412" for the same reason; a word after "@" counts as
        // starting one.
        check("search finds a word from its start, not inside another word", () =>
            ShotSearch.Matches("Tree house on Main", "tree") && ShotSearch.Matches("Treehouse", "tree")
            && !ShotSearch.Matches("Main Street", "tree")
            && ShotSearch.Matches("x@gmail.com", "gmail")
            && ShotSearch.Matches("the #todo list", "#todo")
            && ShotSearch.Matches("1412 m", "1412") && !ShotSearch.Matches("1412 m", "412"));
        // Hebrew joins prefix letters to the front of a word, so a Hebrew query still matches from
        // inside a word.
        check("Hebrew is still found inside a word", () => ShotSearch.Matches("ומהו הצעד", "מהו"));

        // ImageNet has no class for trees: a plant comes out as flowerpot, a
        // vase or a daisy, and none of them is a tree in those words.
        var cliff = ShotLabels.PlainWords(["outdoor", "cliff", "rocks", "plant", "moss", "wallpaper"]);
        check("a shot of plants is found by \"tree\" and \"greenery\": "
                + string.Join(" ", cliff),
            () => cliff.Contains("tree") && cliff.Contains("trees") && cliff.Contains("greenery"));
        check("a shot of rocks alone is no tree",
            () => !ShotLabels.PlainWords(["outdoor", "cliff", "rocks"]).Contains("tree"));
        // `Words` turns label and confidence pairs into words, here one ImageNet label at 0.30,
        // and `PlainWords` adds the everyday words for them.
        var potted = ShotLabels.PlainWords(ShotLabels.Words([("pot, flowerpot", 0.30f)]));
        check("and ImageNet's plants are trees too (a flowerpot: "
                + string.Join(" ", potted) + ")",
            () => potted.Contains("tree") && potted.Contains("greenery"));

        // Colours: a mossy picture is green full stop, and a plain page is
        // white with a blue accent (not blue).
        static SKColor Rgb(double r, double g, double b)
            => new((byte)Math.Round(r * 255), (byte)Math.Round(g * 255), (byte)Math.Round(b * 255));
        static void FillRect(SKCanvas c, SKColor color, float x, float y, float w, float h)
        {
            using var paint = new SKPaint { Color = color };
            c.DrawRect(x, y, w, h, paint);
        }
        // Each picture starts out as 64 by 64 transparent pixels, so only what `fill` paints adds
        // colour.
        static SKBitmap Painted(Action<SKCanvas> fill)
        {
            var image = new SKBitmap(new SKImageInfo(64, 64, SKColorType.Rgba8888, SKAlphaType.Premul));
            using var canvas = new SKCanvas(image);
            canvas.Clear(SKColors.Transparent);
            fill(canvas);
            return image;
        }

        // Green fills the top 40 of 64 rows and grey-green the bottom 24, so green covers most of
        // the picture and must come first.
        using var moss = Painted(c =>
            { FillRect(c, Rgb(0.33, 0.42, 0.18), 0, 0, 64, 40); FillRect(c, Rgb(0.5, 0.5, 0.48), 0, 40, 64, 24); });
        // The blue strip is 20 by 4, which is 80 of 4,096 pixels or about 2%, too little to be
        // named.
        using var page = Painted(c =>
            { FillRect(c, Rgb(1, 1, 1), 0, 0, 64, 64); FillRect(c, Rgb(0.10, 0.40, 0.95), 4, 4, 20, 4); });
        var watch = Stopwatch.StartNew();
        var mossColors = ShotTexts.ColorsOf(moss);
        // Times only the first `ColorsOf` call; the page's call is not timed.
        double perShot = watch.Elapsed.TotalMilliseconds;
        var pageColors = ShotTexts.ColorsOf(page);
        check($"a mossy green picture is found by \"green\": {string.Join(" ", mossColors)} ({perShot:0.0} ms)",
            () => mossColors.FirstOrDefault() == "green");
        // A white page with a small blue button is white, and the blue must
        // not be named for it.
        check("a white page with a small blue button is white, not blue: "
                + string.Join(" ", pageColors),
            () => pageColors.SequenceEqual(["white"]));

        // Pictures are seen at a small copy of themselves, so a full-size
        // screenshot costs no more than a thumbnail does.
        using (var big = new SKBitmap(new SKImageInfo(3840, 2160, SKColorType.Bgra8888, SKAlphaType.Premul)))
        {
            // A single blue fill, so "blue" is the only name expected.
            using (var shot = new SKCanvas(big)) shot.Clear(new SKColor(0x2E, 0x6B, 0xD8));
            watch.Restart();
            var named = ShotTexts.ColorsOf(big);
            double bigMs = watch.Elapsed.TotalMilliseconds;
            // The 250 ms limit stands for the full-size picture costing about what a small one
            // does.
            check($"a 4K picture's colours from a 48-pixel copy: "
                    + $"{string.Join(" ", named)} in {bigMs:0.0} ms",
                () => named.SequenceEqual(["blue"]) && bigMs < 250);
        }

        // The stand-in classifier needs no model file.
        var real = ShotTexts.Classifier;
        // The `finally` block below puts the real classifier back, so `Labels` and later runs see
        // it again.
        ShotTexts.Classifier = new StandInPictureClassifier();
        try
        {
            var grass = new SKBitmap(new SKImageInfo(1200, 400, SKColorType.Bgra8888, SKAlphaType.Premul));
            using (var canvas = new SKCanvas(grass)) canvas.Clear(new SKColor(0x54, 0x6B, 0x2E));
            var shot = new Shot(Guid.NewGuid(), Pt.Zero, new Sz(600, 200), new Rct(0, 0, 600, 200));
            var id = Recents.Save(new Markup([shot], 1, Array.Empty<Item>()),
                new Dictionary<Guid, ShotImage> { [shot.Id] = new(grass, 2) }, grass);

            // Its lines are set by hand so that the "street" and "tree" searches depend on the
            // word rule alone and not on a recognizer.
            var street = Keep("Main Street");
            ShotTexts.SetForTest(street.id, [new ShotText.Line("Main Street",
                new Rct(30, 70, 300, 40),
                [new ShotText.Word("Main", new Rct(30, 70, 100, 40)),
                 new ShotText.Word("Street", new Rct(140, 70, 160, 40))])]);

            // Indexing the plain green shot must produce its colours in the same pass that reads
            // its text.
            bool done = ShotTexts.Index(id, shot.Id, first: true).Wait(TimeSpan.FromSeconds(30));
            var colors = ShotTexts.Colors(shot.Id) ?? [];
            check("a kept shot's colours are worked out in the same pass as its text: "
                    + string.Join(" ", colors),
                () => done && colors.SequenceEqual(["green"]));
            var colorFile = Path.Combine(ShotTexts.ColorsFolder, $"{Markup.Uuid(shot.Id)}.json");
            // The file must hold exactly a compact JSON array with the one name, not just parse to
            // it.
            check("and kept beside history in ShotColors, as the Mac keeps them (an array of names)",
                () => File.Exists(colorFile)
                    && File.ReadAllText(colorFile) == "[\"green\"]");

            // Words the classifier saw, and colours, set by hand.
            ShotTexts.SetLabelsForTest(shot.Id, ["cliff", "moss"]);
            // Setting the labels and colours by hand replaces what indexing found, so the searches
            // below rest on these values.
            ShotTexts.SetColorsForTest(shot.Id, ["green", "white"]);

            var rail = new Rail();
            rail.Reload();
            // Both words must match: "green" through the colours, and "trees" through the words
            // that `PlainWords` gives for cliff and moss, as checked above.
            rail.Search("green trees");
            check($"search finds a shot by its colour and its trees ({rail.MatchingIds.Count})",
                () => rail.MatchingIds.SequenceEqual([id]));
            rail.Search("blue");
            check("and not by a colour it is not", () => !rail.MatchingIds.Contains(id));
            // Finds the grass shot through its labels, but "tree" is not at the start of "Street",
            // so the street shot stays out.
            rail.Search("tree");
            check("\"tree\" no longer finds \"Main Street\"",
                () => rail.MatchingIds.Contains(id) && !rail.MatchingIds.Contains(street.folder));
            rail.Search("street");
            check("while \"street\" does", () => rail.MatchingIds.Contains(street.folder));
            rail.Search("");

            // And gone for good, the colours on disk go too.
            Recents.Trash(id);
            Recents.EmptyTrash();
            ShotTexts.Forget(Recents.KeptShots());
            check("a shot gone for good loses its colours on disk too",
                () => !File.Exists(colorFile) && ShotTexts.Colors(shot.Id) is null);
        }
        finally { ShotTexts.Classifier = real; }
    }

    /// <summary>
    /// Keeps a new history entry that shows `words` and returns its folder name and its shot's id;
    /// `source`, `comment` and `ocean` add the optional details.
    /// </summary>
    static (string folder, Guid id) Keep(string words, ShotSource? source = null,
        string? comment = null, bool ocean = false)
    {
        // The page is 1200 by 400 pixels for a 600 by 200 point shot at scale 2, with the text at
        // 64 px drawn from (60, 200).
        var page = new SKBitmap(new SKImageInfo(1200, 400, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(page))
        {
            canvas.Clear(SKColors.White);
            using var paint = new SKPaint
            {
                Color = new SKColor(0x20, 0x20, 0x24),
                IsAntialias = true,
            };
            using var big = new SKFont(SKTypeface.FromFamilyName("Segoe UI") ?? SKTypeface.Default, 64);
            canvas.DrawText(words, 60, 200, big, paint);
        }
        if (ocean) StandInPictureClassifier.Flag(page);

        var shot = new Shot(Guid.NewGuid(), Pt.Zero, new Sz(600, 200), new Rct(0, 0, 600, 200));
        // A comment becomes a single text item on the canvas, which is how `RailChecks` finds the
        // invoice by "TOTAL check".
        var items = comment is null ? new List<Item>() :
            new List<Item> { Item.Text(new Pt(10, 10), TextSide.Right, 200, "SFPro-Semibold", 0, 2) with { String = comment } };
        var markup = new Markup(new[] { shot }, 1, items);
        var images = new Dictionary<Guid, ShotImage> { [shot.Id] = new(page, 2) };
        // Set before `Save`, because `Sources` expects the entry's sources.json to be there as
        // soon as this method returns.
        if (source is not null) ShotSources.Set(shot.Id, source);
        return (Recents.Save(markup, images, page), shot.Id);
    }

    /// <summary>Which window and browser a shot was taken in.</summary>
    static void Sources(Action<string, Func<bool>> check, string folder)
    {
        // All the sources below share this one capture time.
        var now = CanvasFile.ToCreated(DateTime.UtcNow);
        // The window title's " - Google Chrome" suffix is expected to be taken off to give the
        // page, and no URL is expected from a title alone.
        var chrome = ShotContext.Describe(
            "Fleets – ZuluCheck - Google Chrome", "chrome.exe", "Google Chrome",
            "Google Chrome", now);
        check("a browser window gives the app and the tab's title: "
                + chrome!.App + " / " + chrome.Page,
            () => chrome is not null
                && chrome.App == "Google Chrome" && chrome.Bundle == "chrome.exe"
                && chrome.Page == "Fleets – ZuluCheck" && chrome.Url is null);
        // For a private window only the flag is kept, and its window and page titles are dropped.
        var incognito = ShotContext.Describe("New Tab - Google Chrome (Incognito)",
            "chrome.exe", null, null, now)!;
        check("a private window keeps only that it was one", () =>
            incognito.IsPrivate == true && incognito.Window is null && incognito.Page is null);

        // The window the shot was taken of, not the shot window itself.
        var own = (uint)Environment.ProcessId;
        var below = new List<WindowFrame>
        {
            new(nint.Zero, new() { Left = 0, Top = 0, Right = 300, Bottom = 300 }, "front", own),
            new(nint.Zero, new() { Left = 0, Top = 0, Right = 1600, Bottom = 1000 }, "Notes - TormeTec", own),
        };
        var context = ShotContext.Start(new Rct(400, 400, 200, 100), below);
        check($"the capture's window and program are read: {context.Current.App} "
                + $"({context.Current.Bundle}), \"{context.Current.Window}\"",
            () => context.Current.Window == "Notes - TormeTec"
                && (context.Current.Bundle?.EndsWith(".exe") ?? false)
                && context.Current.App is not null);

        var source = new ShotSource
        {
            App = "Google Chrome", Bundle = "chrome.exe",
            Window = "Billing - Google Chrome", Page = "Billing",
            Url = "https://billing.example.com/invoices/",
            Taken = now,
        };

        // `Keep` returns the entry folder first, so `id` here is the folder and `shot` is the
        // shot's id.
        var (id, shot) = Keep("Monthly report", source);
        string sourcesPath = Path.Combine(Recents.Folder, id, "sources.json");
        // The entry's file must be exactly what `SourcesFile.Write` gives for this one shot, and a
        // per-shot copy must also be kept in `ShotSources.Folder`.
        check("a shot's details are kept in its entry's sources.json, as the Mac writes them", () =>
            File.Exists(sourcesPath)
            && File.ReadAllText(sourcesPath)
                == SourcesFile.Write(new Dictionary<Guid, ShotSource> { [shot] = source })
            && File.Exists(Path.Combine(ShotSources.Folder, $"{Markup.Uuid(shot)}.json")));

        // A copy of the entry's sources.json in the folder the checks run in.
        File.Copy(sourcesPath, Path.Combine(folder, "sources.json"), true);
        // Setting the source again with a description must rewrite the entry's sources.json, which
        // the next check reads back.
        ShotSources.Set(shot, source with { About = "Invoices list" });
        check("details that come later reach sources.json too",
            () => SourcesFile.Parse(File.ReadAllText(sourcesPath))[shot].About == "Invoices list");

        // This shot is not in the saved markup; only its source is set, so the strip can be shown
        // with two places.
        var second = new Shot(Guid.NewGuid(), new Pt(700, 0), new Sz(200, 100), new Rct(700, 0, 200, 100));
        ShotSources.Set(second.Id, new ShotSource { App = "Notepad", Bundle = "notepad.exe", Window = "todo.txt - Notepad", Taken = now });
        var opened = Recents.Open(id)!.Value;

        var strip = new Canvas.SourceStrip();
        // `Show` takes the shots and a lookup from shot id to source; one shot with one place
        // makes one group.
        strip.Show(opened.Markup.Shots, ShotSources.Source);
        check("one place: the strip is one line (" + SourcePlaces.Place(source) + ")",
            () => strip.Groups.Count == 1 && !strip.IsMulti
                && strip.Visibility == System.Windows.Visibility.Visible);

        // Two shots with different places give two groups, numbered 1 and 2 in shot order.
        strip.Show(opened.Markup.Shots.Append(second), ShotSources.Source);
        check("two places: a numbered chip each",
            () => strip.IsMulti && strip.Groups[0].Numbers.SequenceEqual([1])
                && strip.Groups[1].Numbers.SequenceEqual([2]));

        // `was` is also the default passed to `Prefs.Flag`, so the check passes only if the
        // opposite value was saved.
        bool was = strip.Expanded;
        strip.Toggle();
        check("a click opens the strip, and it is remembered",
            () => strip.Expanded != was && Prefs.Flag("sourceStrip.expanded", was) == !was);
        // Toggling again puts the strip back as it was before these checks.
        strip.Toggle();

        // With no shots there is nothing to show, so the strip must collapse.
        strip.Show([], ShotSources.Source);
        check("nothing known: no strip", () => strip.Visibility == System.Windows.Visibility.Collapsed);

        // A site's icon, made small and kept, with nothing fetched.
        using (var icon = new SKBitmap(new SKImageInfo(32, 32)))
        {
            using (var canvas = new SKCanvas(icon)) canvas.Clear(new SKColor(0xD9, 0x77, 0x57));
            // The 32 by 32 square is turned into a PNG and wrapped in an .ico; the check expects
            // `Small` to give back a 64-pixel PNG, so the icon is scaled up.
            var png = Exporter.Png(icon, false);
            var small = Favicons.Small(Ico(png));
            check("a site's .ico becomes a 64-pixel PNG", () =>
            {
                if (small is null) return false;
                var decoded = SKBitmap.Decode(small);
                return decoded is not null && decoded.Width == 64 && decoded.Height == 64;
            });
            // Falls back to the unscaled PNG if `Small` returned null, so the lookup check can
            // still run.
            Favicons.KeepForTest("https://billing.example.com", small ?? png);
            // The icon kept for the site must be found for another path on the same host, and not
            // for a different host.
            check("a kept site icon is found again, nothing fetched", () =>
                Favicons.Icon("https://billing.example.com/x") is not null
                && Favicons.Icon("https://elsewhere.example.com/") is null);
        }
    }

    /// <summary>A one-image .ico holding the PNG, as a site's favicon.ico may.</summary>
    static byte[] Ico(byte[] png)
    {
        // Writes an ICONDIR header (reserved 0, type 1 for icon, one image), then one 16-byte
        // entry: 32 by 32, no palette, one plane, 32 bits per pixel, the PNG's length, and offset
        // 22, which is the 6-byte header plus the 16-byte entry, where the PNG follows.
        using var file = new MemoryStream();
        using var writer = new BinaryWriter(file);
        writer.Write((short)0); writer.Write((short)1); writer.Write((short)1);
        writer.Write((byte)32); writer.Write((byte)32); writer.Write((byte)0); writer.Write((byte)0);
        writer.Write((short)1); writer.Write((short)32);
        writer.Write(png.Length); writer.Write(22);
        writer.Write(png);
        return file.ToArray();
    }

    /// <summary>
    /// Keeps three shots, reads the invoice's text where Windows can, sets lines by hand otherwise,
    /// and returns the three entry folders.
    /// </summary>
    static List<string> Text(Action<string, Func<bool>> check)
    {
        // When no recognizer is here, this check fails but the section goes on with recorded
        // lines.
        bool available = ShotTexts.Available;
        check("Windows can read text here: "
                + (available ? string.Join(", ", OcrEngine.AvailableRecognizerLanguages.Select(l => l.LanguageTag))
                             : "no recognizer"),
            () => available);

        // The invoice has a comment and the chart has an Excel source, so `RailChecks` can find
        // each by something other than its text.
        var invoice = Keep("Invoice 4821 overdue", comment: "check the total");
        var chart = Keep("Weekly sales chart",
            new ShotSource
            {
                App = "Microsoft Excel", Bundle = "excel.exe",
                Window = "Sales.xlsx - Excel", Taken = CanvasFile.ToCreated(DateTime.UtcNow),
            });
        var login = Keep("Login page error");

        // Reads the invoice for real, so these checks run only when a recognizer is here.
        if (available)
        {
            bool read = ShotTexts.Index(invoice.folder, invoice.id, first: true).Wait(TimeSpan.FromSeconds(30));
            var lines = ShotTexts.Lines(invoice.id) ?? Array.Empty<ShotText.Line>();
            check("a kept shot's text is read: \"" + string.Join(" / ", lines.Select(l => l.Text)) + "\"",
                () => read && lines.Any(l => l.Text.Contains("4821")) && lines.All(l => l.Words is { Count: > 0 }));

            // And kept beside history as the Mac keeps it, end to end.
            var file = Path.Combine(ShotTexts.Folder, $"{Markup.Uuid(invoice.id)}.json");
            // Both parsers must accept the file, and the first line's "rect" must be a JSON array.
            check("and kept beside history as the Mac keeps it",
                () => File.Exists(file)
                    && ShotText.Parse(File.ReadAllText(file)) is { Count: > 0 } kept
                    && JsonNode.Parse(File.ReadAllText(file)) is JsonArray arr
                    && arr[0]!["rect"] is JsonArray);
            // The centre of each line holding "4821" must fall inside the 600 by 200 shot, so
            // boxes are in the shot's points.
            check("its words stand where they are on the shot",
                () => lines.Where(l => l.Text.Contains("4821"))
                    .All(l => (new Rct(0, 0, 600, 200)).Contains(new Pt(l.Rect.MidX, l.Rect.MidY))));
        }
        else
        {
            // No recognizer on this machine: the same search runs over
            // recorded lines.
            ShotTexts.SetForTest(invoice.id,
                [new ShotText.Line("Invoice 4821 overdue", new Rct(30, 70, 400, 40),
                    [new ShotText.Word("Invoice", new Rct(30, 70, 120, 40)),
                     new ShotText.Word("4821", new Rct(160, 70, 80, 40))])]);
        }
        // The login shot always gets recorded lines, whether or not a recognizer is here.
        ShotTexts.SetForTest(login.id,
            [new ShotText.Line("Login page error", new Rct(30, 70, 400, 40),
                [new ShotText.Word("Login", new Rct(30, 70, 100, 40))])]);

        // The order invoice, chart, login is relied on by position in `RailChecks` and `Shelf`.
        return [invoice.folder, chart.folder, login.folder];
    }

    /// <summary>Shots open on a canvas are read ahead of the history backlog, in the order asked.</summary>
    static void ReadingOrder(Action<string, Func<bool>> check)
    {
        // Three new shots, removed again at the end so they do not change the rail counts of later
        // sections.
        var backlog = Keep("Old receipt 77");
        var open = Keep("Fresh capture 12");
        var later = Keep("Second open 34");

        // Hold reading until all four are asked for.
        ShotTexts.HoldForTest();
        var tasks = new[]
        {
            // What the catch-up pass wants done first of all.
            ShotTexts.Index(backlog.folder, backlog.id, first: false),
            // What opening the canvas asks for last: it goes to the front.
            ShotTexts.Index(open.folder, open.id, first: true),
            // A second shot opened while that one is still queued.
            ShotTexts.Index(later.folder, later.id, first: true),
            // Opening it again asks the same way: one queued read, not two,
            // its place kept.
            ShotTexts.Index(open.folder, open.id, first: true),
        };
        // Releasing only after all four requests are queued means the start order shows the
        // queue's priority, not the order of the calls.
        ShotTexts.ReleaseForTest();
        // Waits up to 120 seconds for every read; if one is still running, `done` is false and the
        // check fails.
        bool done = Task.WhenAll(tasks).Wait(TimeSpan.FromSeconds(120));

        // The order the last three reads began in.
        var order = ShotTexts.StartedForTest.TakeLast(3).ToList();
        check($"search: the shot open on a canvas is read ahead of the history backlog, "
                + $"open shots in the order asked ({string.Join(", ", order.Select(g =>
                    g == backlog.id ? "backlog" : g == open.id ? "open" : g == later.id ? "second open" : "other"))})",
            () => done && order.SequenceEqual([open.id, later.id, backlog.id]));

        // Removes the folders outright, without the Trash, so nothing is left over.
        foreach (string folder in new[] { backlog.folder, open.folder, later.folder })
            Recents.RemoveFolder(Path.Combine(Recents.Folder, folder));
    }

    /// <summary>The search field on the rail, and what it finds.</summary>
    static void RailChecks(Action<string, Func<bool>> check, List<string> ids)
    {
        // The folders come in the order that `Text` returned them.
        var (invoice, chart, login) = (ids[0], ids[1], ids[2]);

        var rail = new Rail();
        rail.Reload();
        // The count of every entry, before any search, which clearing the search must bring back.
        int all = rail.Ids.Count;

        rail.Search("4821");
        check($"search finds a shot by its own text ({rail.MatchingIds.Count} of {all})",
            () => rail.MatchingIds.SequenceEqual([invoice]));
        // Both words must match, case aside: "check" and "total" come from the invoice's comment.
        rail.Search("TOTAL check");
        check("and by its comments, whatever the case",
            () => rail.MatchingIds.SequenceEqual([invoice]));
        // "excel" matches the chart's app and "sales.xlsx" its window title.
        rail.Search("excel sales.xlsx");
        check("and by the app and window it was taken in",
            () => rail.MatchingIds.SequenceEqual([chart]));
        // The address belongs to the Billing shot kept in `Sources`, the only entry with that URL.
        rail.Search("billing.example.com");
        check("and by its address", () => rail.MatchingIds.Count == 1);
        rail.Search("nothing like this");
        // `Ids` holds only the matching entries while a search is active, so no match leaves it
        // empty.
        check("nothing matches: the rail is empty", () => rail.Ids.Count == 0);
        rail.Search("");
        check("clearing the search brings them all back", () => rail.Ids.Count == all);

        // The rail's width and thumbnail size, on a window of its own.
        var window = new CanvasWindow(new CanvasController(
                new Markup([new Shot(Pt.Zero, new Sz(10, 10), new Rct(0, 0, 10, 10))], 1, Array.Empty<Item>()),
                new Dictionary<Guid, ShotImage>()),
            new Rct(0, 0, 10, 10), 1, null);
        // `RailGrid.Width(3, 132)` is the width for three 132-pixel columns; the last argument is
        // the window's width.
        window.SetRailForTest(RailGrid.Width(3, 132), 132, 1600);
        check($"a rail three thumbnails wide shows three columns ({window.RailView.Shape.Width})",
            () => window.RailView.Shape.Columns == 3);
        // At the same width, 200-pixel thumbnails fit only two columns.
        window.SetRailForTest(RailGrid.Width(3, 132), 200, 1600);
        check("larger thumbnails in the same rail: fewer columns", () =>
            window.RailView.Shape.Columns == 2 && window.RailView.Shape.Thumb == 200);
        // Goes back to one column; the check below expects this last setting to be the one saved
        // in the preferences.
        window.SetRailForTest(RailGrid.Width(1, 132), 132, 1600);

        check("the width and thumbnail size are remembered (canvas.railWidth, canvas.railThumb)",
            () => Prefs.Number("canvas.railWidth") == RailGrid.Width(1, 132)
                  && Prefs.Number("canvas.railThumb") == 132
                  && window.RailView.Shape.Columns == 1);

        // Picking: plain, Shift and Ctrl.
        rail.Reload();
        // The rail is reloaded after the searches above, so `Ids` holds every entry in rail order.
        var order = rail.Ids;
        var opened = new List<string>();
        rail.Open += opened.Add;
        // The check below expects exactly one `Open` event, raised by this plain pick, and none
        // from the Shift pick.
        rail.Pick(order[0], extendRange: false, toggle: false, open: false);
        // A range from index 0 to index 2 picks three entries.
        rail.Pick(order[2], extendRange: true, toggle: false, open: false);
        check("Shift-click picks everything between", () =>
            rail.Picked.Count == 3 && opened.SequenceEqual([order[0]]));
        // The Ctrl pick takes the middle entry out, leaving two, and must not raise `Open`.
        rail.Pick(order[1], extendRange: false, toggle: true, open: false);
        check("Ctrl-click takes one out again, nothing opens", () =>
            rail.Picked.Count == 2 && !rail.Picked.Contains(order[1]) && opened.Count == 1);

        // Thumbnails dragged out become PNG files, one for each shot.
        var files = Rail.DragFiles([invoice, login]);
        // Each file must decode as an image wider than 100 pixels, and the two paths must differ.
        check("thumbnails dragged out leave a PNG each (" + files.Count + ")", () =>
            files.Count == 2 && files.All(f =>
            {
                if (!File.Exists(f)) return false;
                using var img = SKBitmap.Decode(f);
                return img is not null && img.Width > 100;
            }) && files.Distinct().Count() == 2);

        // The drag carries the files and the entry's folder name under "TormeTec.Entries", which a
        // project tile can take.
        var data = Rail.DragData([invoice]);
        check("a drag carries the files and the shots for a project tile",
            () => data.GetDataPresent(System.Windows.DataFormats.FileDrop)
                  && data.GetData("TormeTec.Entries") as string == invoice);

        // Deletes the dragged files from both calls; a file that cannot be deleted is left, so
        // cleanup never fails the run.
        foreach (string file in files.Concat(data.GetData(System.Windows.DataFormats.FileDrop) as string[] ?? []))
            try { File.Delete(file); } catch (IOException) { }
        // Kept for `Shelf`, which works on this window's rail and project tiles.
        checkWindow = window;
    }
    /// <summary>What the shots are of, from the picture itself.</summary>
    static void Labels(Action<string, Func<bool>> check)
    {
        // What the app ships with must be a usable classifier: the real one
        // here, not the stand-in this check runs against.
        check("the app's classifier is the bundled model, and it loads",
            () => ShotTexts.Classifier is OnnxPictureClassifier { Available: true });
        RealModel(check);

        var real = ShotTexts.Classifier;
        // The `finally` block puts the real classifier back, for the sections that follow.
        ShotTexts.Classifier = new StandInPictureClassifier();
        try
        {
            // Only the sea shot is flagged, so only it should come out as an ocean.
            var sea = Keep("Holiday", ocean: true);
            var plain = Keep("Settings panel");

            // `&=` keeps `seen` false if either read takes longer than 30 seconds.
            bool seen = ShotTexts.Index(sea.folder, sea.id, first: true).Wait(TimeSpan.FromSeconds(30));
            seen &= ShotTexts.Index(plain.folder, plain.id, first: true).Wait(TimeSpan.FromSeconds(30));
            var words = ShotTexts.Labels(sea.id) ?? [];
            check("a shot's picture is seen in the same pass as its text: \""
                    + string.Join(" ", words) + "\"",
                () => seen && words.Contains("ocean") && words.Contains("sea") && words.Contains("wallpaper"));

            // Kept beside history too, as the Mac keeps them.
            var file = Path.Combine(ShotTexts.LabelsFolder, $"{Markup.Uuid(sea.id)}.json");
            // The kept words must match the ones read, in the same order.
            check("and kept beside history as the Mac keeps it (ShotLabels, an array of words)",
                () => File.Exists(file) && ShotLabels.Parse(File.ReadAllText(file)) is { } kept
                    && kept.SequenceEqual(words));

            var plainWords = ShotTexts.Labels(plain.id) ?? [];
            // The plain shot must have labels (not null), yet none of "wallpaper" or "web site".
            check("a plain screen is no wallpaper: \"" + string.Join(" ", plainWords) + "\"",
                () => ShotTexts.Labels(plain.id) is not null
                    && !plainWords.Contains("wallpaper") && !plainWords.Contains("web site"));

            var rail = new Rail();
            rail.Reload();
            rail.Search("ocean");
            check($"search \"ocean\" finds the ocean shot ({rail.MatchingIds.Count})",
                () => rail.MatchingIds.SequenceEqual([sea.folder]));
            rail.Search("OCEAN wallpaper");
            check("and \"OCEAN wallpaper\", whatever the case",
                () => rail.MatchingIds.SequenceEqual([sea.folder]));
            rail.Search("wallpaper");
            check("\"wallpaper\" leaves the plain screen out",
                () => !rail.MatchingIds.Contains(plain.folder));
            rail.Search("");

            // And gone for good, the words on disk go too.
            Recents.Trash(sea.folder);
            Recents.EmptyTrash();
            ShotTexts.Forget(Recents.KeptShots());
            check("a shot gone for good loses its words on disk too", () => !File.Exists(file));
        }
        finally { ShotTexts.Classifier = real; }
    }

    static void RealModel(Action<string, Func<bool>> check)
    {
        var model = OnnxPictureClassifier.Shared;
        // Without a loadable model there is nothing to check, so no checks are reported.
        if (!model.Available) return;

        // A panel with a toolbar and lines of text, as a settings screen looks.
        using var page = new SKBitmap(1280, 800, false);
        using (var canvas = new SKCanvas(page))
        {
            canvas.Clear(SKColors.White);
            using var panel = new SKPaint { Color = new SKColor(0xF0, 0xF0, 0xF0) };
            canvas.DrawRect(0, 0, 1280, 48, panel);
            canvas.DrawRect(0, 48, 240, 752, panel);
            using var paint = new SKPaint { Color = new SKColor(0x30, 0x30, 0x30) };
            using var text = new SKFont(SKTypeface.Default, 18);
            for (int i = 0; i < 18; i++)
                canvas.DrawText($"Setting {i + 1}: a line of words about the option", 280, 100 + i * 36, text, paint);
        }
        var watch = Stopwatch.StartNew();
        // Classifies the page directly, without indexing, and times it for the check's label.
        var plain = ShotLabels.Words(model.Classify(page));
        long took = watch.ElapsedMilliseconds;
        check("the real model: a plain settings screen is no wallpaper "
                + $"(\"{string.Join(" ", plain)}\", {took} ms)",
            () => !plain.Contains("wallpaper"));

        // And Windows' own wallpapers: how many come out as scenery,
        // written to the log folder.
        var lines = new List<string>();
        // Any of these folders may be missing; those that are missing are skipped.
        var wallpaperFolders = new[]
        {
            @"C:\Windows\Web\Screen", @"C:\Windows\Web\Wallpaper",
            @"C:\Windows\Web\4K",
        };
        int scenic = 0;
        foreach (string folder in wallpaperFolders)
        {
            if (!Directory.Exists(folder)) continue;
            // Takes at most 30 .jpg files from each folder, subfolders included, so the time stays
            // bounded.
            foreach (string file in Directory.EnumerateFiles(folder, "*.jpg", SearchOption.AllDirectories).Take(30))
            {
                using var bitmap = SKBitmap.Decode(file);
                // Files that do not decode are skipped and not counted.
                if (bitmap is null) continue;
                var scores = model.Classify(bitmap);
                var words = ShotLabels.Words(scores);
                if (words.Contains("wallpaper")) scenic++;
                // Each log line holds the path, each label's first comma-separated name with its
                // confidence to three places, and the words, separated by tabs.
                lines.Add($"{file}\t{string.Join("; ", scores.Select(x => $"{x.Label.Split(',')[0]}={x.Confidence:0.000}"))}\t{string.Join(",", words)}");
            }
        }
        // Writing the log is best effort: an IOException leaves the checks unaffected.
        try { File.WriteAllLines(Path.Combine(AppLog.Folder, "labels-real.txt"), lines); }
        catch (IOException) { }
        // Passes when no pictures were found, or when at least one of them was seen as scenery.
        check($"the real model: Windows' own pictures, {scenic} of {lines.Count} seen as scenery",
            () => lines.Count == 0 || scenic > 0);
    }
    /// <summary>Archiving, project shelves, tiles and the Trash.</summary>
    static void Shelf(Action<string, Func<bool>> check, List<string> ids)
    {
        // In `Text`'s order these are the invoice, the chart and the login shot.
        var (first, second, third) = (ids[0], ids[1], ids[2]);
        var window = checkWindow!;
        var rail = window.RailView;
        // The shelf name is the key that archive and project lists store for an entry.
        string nameA = Recents.ShelfName(first);

        // Delete archives.
        rail.Reload();
        // Archives only the first entry; the folder stays on disk, and only the archive list
        // changes.
        rail.ArchivePicked([first], true);
        rail.Reload();
        check("Delete archives: the shot leaves the rail", () =>
            !rail.Ids.Contains(first) && ShelfStore.Archived.Contains(nameA)
            && Directory.Exists(Path.Combine(Recents.Folder, first)));
        // Read straight from the preferences file, so the check sees what was saved and not what
        // is held in memory.
        var settings = JsonNode.Parse(File.ReadAllText(Prefs.FilePath))!;
        check("kept as the Mac keeps it (rail.archived: first shot ids)", () =>
            settings["rail.archived"] is JsonArray archivedKey
            && archivedKey.Select(n => (string?)n).Contains(nameA));
        // The search reaches archived shots even though the unfiltered Shots view leaves them out.
        rail.Search("4821");
        check("a search still finds archived shots", () => rail.MatchingIds.Contains(first));
        rail.Search("");
        // The Archive view shows only archived entries, here just the one.
        ShelfStore.Showing = ShelfStore.View.Archive;
        rail.Reload();
        check("the Archive shows it", () => rail.Ids.SequenceEqual([first]));
        ShelfStore.Showing = ShelfStore.View.Shots;
        // `UndoLast` must report that it undid something, and the entry must then be back in the
        // Shots view.
        check("Ctrl+Z takes the archiving back", () =>
            rail.UndoLast() && !ShelfStore.Archived.Contains(nameA) && rail.Ids.Contains(first));

        // Projects.
        var project = window.AddProject("Checks", [second])!;
        string nameB = Recents.ShelfName(second);
        settings = JsonNode.Parse(File.ReadAllText(Prefs.FilePath))!;
        // Projects are kept as "id, tab, name" and filing as "shelf name, tab, project id", as the
        // check spells out.
        check("a project is made with the shot in it, in the Mac's format",
            () => project is not null
                && settings["rail.projects"] is JsonArray shelfKey && (string?)shelfKey[0] == $"{project.Id}\tChecks"
                && settings["rail.filed"] is JsonArray filedKey
                && filedKey.Select(n => (string?)n).Contains($"{nameB}\t{project.Id}"));
        // With a project selected, the rail lists only the entries filed in it.
        ShelfStore.Current = project.Id;
        rail.Reload();
        check("its tile shows only its shots", () => rail.Ids.SequenceEqual([second]));
        // The tiles are refreshed from counts of every entry's shelf name.
        window.Projects.Refresh(ShelfStore.Counts(
            Recents.Entries().Select(e => Recents.ShelfName(e.Id))), 0, 0);
        // The expected tiles, in order, are "+", "All", the project's tile "Ch", "Archive" and
        // "Trash".
        check("tiles: " + string.Join(" ", window.Projects.TileNames),
            () => window.Projects.TileNames.SequenceEqual(["+", "All", "Ch", "Archive", "Trash"]));

        // Dragging thumbnails onto a tile files them there, and onto All
        // takes them out of any project.
        ShelfStore.Current = null;
        // Dropping on a project tile files the login entry there.
        window.DropOnTile([third], project.Id, ShelfStore.View.Shots);
        check("thumbnails dropped on a tile go into its project", () =>
            ShelfStore.Filed.GetValueOrDefault(Recents.ShelfName(third)) == project.Id);
        // A null project stands for the All tile, which takes the entry out of any project.
        window.DropOnTile([third], null, ShelfStore.View.Shots);
        check("dropped on All: out of any project",
            () => !ShelfStore.Filed.ContainsKey(Recents.ShelfName(third)));

        // Trash.
        rail.Reload();
        // Moves the entry's folder into the Trash folder and records when, keyed by folder, in
        // trash.json.
        rail.TrashPicked([third]);
        check("Ctrl+Delete moves it to the Trash, with when (trash.json)", () =>
            !Directory.Exists(Path.Combine(Recents.Folder, third))
            && Directory.Exists(Path.Combine(Recents.TrashFolder, third))
            && TrashList.Parse(File.ReadAllText(Path.Combine(Recents.TrashFolder, "trash.json")))
                .ContainsKey(third));
        ShelfStore.Showing = ShelfStore.View.Trash;
        rail.Reload();
        check("the Trash lists it", () => rail.Ids.Contains(third));
        ShelfStore.Showing = ShelfStore.View.Shots;
        // Undo moves the folder back and removes its trash.json record.
        rail.UndoLast();
        check("Ctrl+Z puts it back", () =>
            Directory.Exists(Path.Combine(Recents.Folder, third))
            && !Recents.TrashItems().ContainsKey(third));

        // Past the grace time it is gone for good.
        Recents.Trash(third);
        var items = Recents.TrashItems();
        items[third] = CanvasFile.ToCreated(DateTime.UtcNow.AddDays(-4));
        File.WriteAllText(Path.Combine(Recents.TrashFolder, "trash.json"), TrashList.Write(items));
        // `EmptyExpiredTrash` must remove exactly this one entry and report a count of 1.
        check("after 3 days the Trash lets it go for good", () =>
            Recents.EmptyExpiredTrash() == 1
            && !Directory.Exists(Path.Combine(Recents.TrashFolder, third)));

        // Deleting the project leaves its shots, in no project.
        ShelfStore.RemoveProject(project.Id, false);
        check("a project deleted leaves its shots, in no project",
            () => ShelfStore.Projects.Count == 0 && ShelfStore.Filed.Count == 0
                && Directory.Exists(Path.Combine(Recents.Folder, second)));
    }
}

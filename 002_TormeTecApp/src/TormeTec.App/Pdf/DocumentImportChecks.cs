using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using static TormeTec.App.Capture.Importer;
using TormeTec.App.Help;
using TormeTec.App.History;
using TormeTec.App.Projects.Shared;
using TormeTec.Core;
using SkiaSharp;

namespace TormeTec.App.Pdf;

// Drop a document on TormeTec™ and it opens as pages: slide pictures for a presentation, the
// sheets of a workbook with a closing page of notes, and whole pages for writing. The fixtures are
// read with the app's own readers; the legacy .doc is read through Word where Word is installed.
internal static class DocumentImportChecks
{
    // The test documents: the first fixtures/documents folder found going up from the app's folder.
    public static string Folder()
    {
        // Walks up one parent at a time until the drive root, where Parent is null and the loop
        // ends.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var folder = Path.Combine(dir.FullName, "fixtures", "documents");
            // A fixtures/documents folder without Deck.pptx in it is passed over and the search
            // goes on upward.
            if (File.Exists(Path.Combine(folder, "Deck.pptx"))) return folder;
        }

        // Null means no fixtures were found; Run reports that as a failed check and runs nothing
        // else.
        return null;
    }

    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        var documents = Folder();
        check($"document import: the test documents are there (fixtures/documents) ({documents ?? "not found"})",
            () => documents != null);
        if (documents == null) return;

        // Remember the shelf and the reader setting, so the checks leave both as they were.
        var saved = ShelfStore.Take();
        // The current shelf is kept apart from the taken shelf, and it is set back only after
        // Restore.
        var shelf = ShelfStore.Current;
        var made = new List<string>();
        // Checks flips OwnReadersOnly more than once, so the value from before the checks is
        // restored in finally.
        var rendered = DocumentPages.OwnReadersOnly;
        try { Checks(check, folder, documents, made); }
        finally
        {
            // Whatever happened, nothing opens and nothing of the machine's is left changed.
            DocumentPages.OwnReadersOnly = rendered;
            PdfImportOverlay.Close();
            PdfImportOverlay.CloseReading();
            // Every project folder an import made is removed. An IOException on one folder is
            // ignored, so the rest are still removed and the shelf is still restored.
            foreach (var name in made)
                try { Directory.Delete(Path.Combine(Recents.Folder, name), true); } catch (IOException) { }

            ShelfStore.Restore(saved);
            ShelfStore.Current = shelf;
        }
    }

    /// <summary>
    /// Every time limit below is scaled by this. For example, the 8 s read limit becomes 8000 *
    /// Slack ms.
    /// </summary>
    private static readonly double Slack = PdfImportChecks.Slack;

    private static void Checks(Action<string, Func<bool>> check, string folder, string documents, List<string> made)
    {
        var figures = Path.Combine(folder, "document-import");
        Directory.CreateDirectory(figures);
        var names = new[]
        {
            // The first twelve are taken; pictures, .odp, .ods and text are not.
            "a.pdf", "b.docx", "c.doc", "d.pptx", "e.ppt", "f.xlsx", "g.xls", "h.key", "i.pages", "j.numbers", "k.rtf",
            "l.odt", "m.png", "n.odp", "o.ods", "p.txt",
        };
        // SequenceEqual checks order as well as content, so Pdfs must keep the input order and
        // drop only the last four names.
        var taken = PdfImport.Pdfs(names.Select(n => Path.Combine(folder, n)));
        check("document import: PDFs, Word, PowerPoint, Excel, Keynote, Pages, Numbers, RTF and ODT are taken; pictures, .odp, .ods and text are not (" +
              string.Join(" ", taken.Select(Path.GetFileName)) + ")",
            () => taken.Select(Path.GetFileName).SequenceEqual(names.Take(12)));

        // A document dragged over the window.
        var drag = new DataObject(DataFormats.FileDrop, new[] { Path.Combine(documents, "Deck.pptx") });
        check($"document import: a .pptx dragged over the window is one the overlay takes, and the hint names it ({PdfDropHint.Carried(drag)})", () =>
            PdfDropHint.Carried(drag) is not null && PdfDropHint.Carried(drag) == ImportKind.Slides);
        check("document import: Open Image… and Open with list the document types", () =>
            PdfImport.Imports("C:\\x\\link.pptx") &&
            WindowsDefaults.Media().Any(k => k.EndsWith("\\.docx\\shell\\TormeTec", StringComparison.Ordinal)));

        var deck = default(IImportPages);
        var budget = default(IImportPages);
        // The app's own readers are used here, never the ones on the machine: they give the same pages on
        // any machine the app runs on, so what this checks is not one PC's file formats.
        DocumentPages.OwnReadersOnly = true;
        // Min and Max bound the page count. A null Wide skips the shape test. Otherwise Wide says
        // whether the width to height ratio must exceed 1.05.
        Want[] cases =
        [
            new("Report.docx", ImportKind.Document, 3, 3, false),
            new("Deck.pptx", ImportKind.Slides, 4, 4, true),
            new("Budget.xlsx", ImportKind.Sheets, 2, 4, null),
            new("Letter.rtf", ImportKind.Document, 1, 3, false),
            new("Note.odt", ImportKind.Document, 1, 1, false),
            new("Pages.pages", ImportKind.Document, 1, 1, null),
            new("Slides.key", ImportKind.Slides, 1, 1, true),
        ];
        foreach (var want in cases)
        {
            var path = Path.Combine(documents, want.File);
            var clock = Stopwatch.StartNew();
            var pages = default(IImportPages);
            // Each read is timed from start to finish, including the wait, and must come in under
            // 8000 * Slack ms.
            PdfImportChecks.Wait(async () => pages = await DocumentPages.MakeAsync(path, CancellationToken.None), 30);
            var ms = clock.Elapsed.TotalMilliseconds;
            // Width over height of the first page, for example 1920/1080 gives 1.78. With no pages
            // it is 0, but that case already fails on pages != null.
            var shape = pages is { Count: > 0 } ? pages.Sizes[0].Width / pages.Sizes[0].Height : 0;
            var first = default(Picture);
            if (pages != null)
                PdfImportChecks.Wait(async () => first = await pages.ForImport(0), 20);
            if (first != null)
            {
                using var image = SKImage.FromBitmap(first.Image);
                using var data = image.Encode(SKEncodedImageFormat.Png, 90);
                using var stream = File.Create(Path.Combine(figures, $"{want.File}-1.png"));
                data.SaveTo(stream);
            }

            var labels = pages == null ? [] : Enumerable.Range(0, pages.Count).Select(pages.Label).ToList();
            // && binds tighter than ||, so only a Sheets case has its labels tested. The first
            // label must start with "Budget" and the last must be "Notes".
            var sheetsOk = want.Kind != ImportKind.Sheets ||
                          labels.FirstOrDefault()?.StartsWith("Budget", StringComparison.Ordinal) == true &&
                          labels.LastOrDefault() == "Notes";
            check($"document import: {want.File}: {pages?.Kind.Count(pages.Count) ?? "nothing"} " +
                  $"({want.Kind.Noun()}s, {want.Min}–{want.Max}), shape {shape:0.00}" +
                  (want.Kind == ImportKind.Sheets ? $", sheets {string.Join("/", labels)}" : "") +
                  $", page 1 drawn {first?.Image.Width}x{first?.Image.Height}, " +
                  $"via {DocumentPages.LastRoute}, in under {8 * Slack:0} s ({ms:0} ms)",
                () => pages != null && pages.Kind == want.Kind && pages.Count >= want.Min &&
                      pages.Count <= want.Max && ms < 8000 * Slack &&
                      (want.Wide == null || (shape > 1.05) == want.Wide.Value) && sheetsOk &&
                      first?.Image.Width == 2400);
            first?.Image.Dispose();
            // Deck and Budget stay open for the overlay checks further down. Every other document
            // is disposed here.
            if (want.File == "Deck.pptx")
                deck = pages;
            else if (want.File == "Budget.xlsx")
                budget = pages;
            else
                pages?.Dispose();
        }

        // The third page of the deck, written out beside the others.
        if (deck != null)
        {
            var third = default(Picture);
            // Index 2 is the third slide, because pages are counted from 0.
            PdfImportChecks.Wait(async () => third = await deck.ForImport(2), 20);
            if (third != null)
            {
                using var image = SKImage.FromBitmap(third.Image);
                using var data = image.Encode(SKEncodedImageFormat.Png, 90);
                using (var stream = File.Create(Path.Combine(figures, "Deck.pptx-3.png"))) data.SaveTo(stream);
                third.Image.Dispose();
            }
        }

        // The legacy formats: with Word installed, Legacy.doc is read through Word. Without it
        // nothing gives pages, and the overlay says what to do.
        var legacy = Path.Combine(documents, "Legacy.doc");
        // The machine's readers are allowed for this step only. Legacy .doc can come only through
        // Word, and the setting goes back to true before the cancel check.
        DocumentPages.OwnReadersOnly = false;
        if (OfficePdf.Installed("Word"))
        {
            var word = default(IImportPages);
            var alsoWith = Stopwatch.StartNew();
            // The time limit is longer than for the own readers because this read goes through
            // Word.
            PdfImportChecks.Wait(async () => word = await DocumentPages.MakeAsync(legacy, CancellationToken.None), 90);
            check("document import: Word is installed: Legacy.doc is read by Word as a PDF (" +
                  $"{word?.Kind.Count(word.Count) ?? "nothing"}, via {DocumentPages.LastRoute}, {alsoWith.ElapsedMilliseconds} ms)",
                () => word != null && word!.Count >= 1 && word!.Kind == ImportKind.Document &&
                      DocumentPages.LastRoute == "Word");
            word?.Dispose();
        }
        else
        {
            var none = default(IImportPages);
            PdfImportChecks.Wait(async () => none = await DocumentPages.MakeAsync(legacy, CancellationToken.None), 30);
            var said = PdfImport.UnreadableMessage(legacy, ImportKind.Document);
            check($"document import: no Office on this PC: Legacy.doc gives no pages and says what to do (\"{said}\")",
                () => none == null && said == "TormeTec™ can’t open “Legacy.doc”, an older Word file. Save it as .docx or PDF, then drop it here again.");
            none?.Dispose();
        }

        // A read that is cancelled gives nothing, and quickly.
        DocumentPages.OwnReadersOnly = true;
        using (var stop = new CancellationTokenSource())
        {
            var stopped = default(IImportPages);
            var clock = Stopwatch.StartNew();
            // The token is cancelled before MakeAsync starts, so the read must give null. It must
            // also return within 2000 * Slack ms.
            stop.Cancel();
            PdfImportChecks.Wait(async () => stopped = await DocumentPages.MakeAsync(Path.Combine(documents, "Deck.pptx"), stop.Token), 10);
            check($"document import: Cancel stops reading a document within a moment ({clock.ElapsedMilliseconds} ms)",
                () => stopped == null && clock.ElapsedMilliseconds < 2000 * Slack);
            stopped?.Dispose();
        }

        // A file that only pretends: extensions can lie, nothing gives pages, and the overlay says so.
        var junk = Path.Combine(folder, "not really.docx");
        // Plain text under a .docx name, so the extension is accepted but the contents cannot be
        // read.
        File.WriteAllText(junk, "this is not a Word file");
        var bad = default(IImportPages);
        PdfImportChecks.Wait(async () => bad = await DocumentPages.MakeAsync(junk, CancellationToken.None), 15);
        check($"document import: a file that only looks like a document gives no pages, and the overlay says it can't read it (\"{PdfImport.UnreadableMessage(junk, ImportKind.Document)}\")",
            () => bad == null && PdfImport.UnreadableMessage(junk, ImportKind.Document) == "TormeTec™ can’t read “not really.docx”");
        bad?.Dispose();
        try { File.Delete(junk); } catch (IOException) { }

        // The reading card: its words, a spinner, and a Cancel that stops it.
        var cancelled = false;
        PdfImportOverlay.ShowReading("Deck.pptx", ImportKind.Slides, null, () => cancelled = true);
        var reading = PdfImportOverlay.Reading?.View;
        check($"document import: dropped, the overlay answers at once: \"{reading?.Words.Text}\" with Cancel", () =>
            PdfImportOverlay.IsReading && reading?.Words.Text == "Getting your slides ready…" &&
            AutomationProperties.GetName(reading.CancelButton) == "Cancel" &&
            reading.CancelButton.FocusVisualStyle != null && reading.Spinner.IsIndeterminate);
        if (reading != null)
        {
            reading.FillWindow(1280, 800, 8);
            Save(reading, 1280, 800, Path.Combine(figures, "document-reading-1280x800.png"));
            // Calls the card's Cancel callback directly, as the button would. The check below
            // needs both the callback to run and the card to close.
            reading.Cancelled?.Invoke();
        }

        check("document import: Cancel on the card stops the read and closes it", () => cancelled && !PdfImportOverlay.IsReading);

        // Everything below needs the deck's pages, so if Deck.pptx gave none the remaining checks
        // do not run.
        if (deck == null) return;

        // On a project, through the same card the window uses: the 4 slides, all picked,
        // going into that project.
        (List<int>, string) answer = default;
        var project = ShelfStore.AddProject("Document import check");
        check($"document import: a private test project is made ({project?.Id})", () => project != null && !Sharing.IsShared(project.Id));
        // The checks stop here rather than import into a project that is shared.
        if (project == null || Sharing.IsShared(project.Id)) return;

        var view = default(PdfImportView);
        var peer = default(AutomationPeer);
        // The reading card is shown first, so the check below can confirm that Show replaces it.
        PdfImportOverlay.ShowReading("Deck.pptx", ImportKind.Slides, null, () => { });
        PdfImportOverlay.Show(deck, project.Id, null, (p, place, _) => answer = (p, place));
        var overlay = PdfImportOverlay.Showing;
        if (overlay == null)
        {
            check("document import: the overlay shows the slides", () => false);
            return;
        }

        view = overlay.View;
        PdfImportChecks.Lay(view, 1280, 800);
        PdfImportChecks.Wait(() => view.Grid.Ready(), 15);
        // Tile 1 is the second slide, which a screen reader should call "Slide 2 of 4".
        peer = UIElementAutomationPeer.CreatePeerForElement(view.Grid.Tiles[1]);
        check($"document import: …then shows the 4 slides, all picked, \"{AutomationProperties.GetName(view)}\", \"{view.CountText.Text}\", the ready card gone",
            () => view.Pages.Count == 4 && view.Picks.Picked.Count == 4 &&
                  AutomationProperties.GetName(view) == "Import presentation" &&
                  view.CountText.Text == "4 of 4 slides to import" && !PdfImportOverlay.IsReading);
        check($"document import: the slides' words: \"{view.LayoutBox.Items[0]}\", \"{view.LayoutBox.Items[1]}\", \"{AutomationProperties.GetName(view.ImportButton)}\"",
            () => (string)view.LayoutBox.Items[0]! == "Each slide on its own canvas" &&
                  (string)view.LayoutBox.Items[1]! == "All slides on one canvas" &&
                  AutomationProperties.GetName(view.ImportButton) == "Import 4 slides");
        check($"document import: a screen reader says \"{peer?.GetName()}\"", () => peer?.GetName() == "Slide 2 of 4");
        check($"document import: 4 slide pictures show ({view.Grid.Shown})", () => view.Grid.Shown == 4);

        // Slides 1 and 2 are picked only for the saved picture. The pick is then changed to 1 and
        // 2 by index, that is slides 2 and 3, before Return is pressed.
        view.Picks.Set([0, 1]);
        Save(PdfImportChecks.Lay(view, 1280, 800), 1280, 800, Path.Combine(figures, "document-import-deck-1280x800.png"));
        view.Picks.Set([1, 2]);
        var remembered = Prefs.ImportLayoutRemembered;
        // Layout remembering is turned off for the press and put back afterwards, even if Press
        // throws.
        Prefs.ImportLayoutRemembered = false;
        try { overlay.Press(System.Windows.Input.Key.Enter); } // Return
        finally { Prefs.ImportLayoutRemembered = remembered; }
        check("document import: Return closes it with slides 2 and 3, into the test project", () =>
            answer is ({ Count: 2 } picked, var place) && picked.SequenceEqual([1, 2]) && place == project.Id);

        // Each slide goes into the test project's shelf with its name, its number out of four, and
        // the document as its source.
        var ids = new List<string>();
        PdfImportChecks.Wait(async () => ids = await PdfImport.Run(deck, [1, 2], project.Id, false), 30);
        // The new ids are recorded first, so the finally in Run deletes their folders even if a
        // later check throws.
        made.AddRange(ids);
        var gap = new List<string>();
        var good = 0;
        for (var n = 0; n < ids.Count; n++)
        {
            var file = Directory.GetFiles(Path.Combine(Recents.Folder, ids[n]), "shot-*.png").FirstOrDefault();
            using var codec = file == null ? null : SKCodec.Create(file);
            // The key is the file name without "shot-" and ".png". It is parsed as a Guid to find
            // the shot's source.
            var key = file == null ? null : Path.GetFileNameWithoutExtension(file)["shot-".Length..];
            var source = key != null && Guid.TryParse(key, out var guid) ? ShotSources.Source(guid) : null;
            var filed = key != null && ShelfStore.Filed.TryGetValue(key, out var shelf) && shelf == project.Id;
            if (codec is { Info.Width: 2400 } && filed && source is
                {
                    App: "Deck.pptx", Page: var far, Bundle: "document"
                } && far == $"Slide {n + 2} of 4")
                good++;
            // Records what each shot actually had, so a failing check shows why.
            gap.Add($"{codec?.Info.Width}x{codec?.Info.Height} filed:{filed} {source?.App} {source?.Page} {source?.Bundle}");
        }

        check("document import: 2 slides land in the private test project, each \"Deck.pptx\", \"Slide n of 4\", 2400 px wide (" +
              string.Join("; ", gap) + ")",
            () => ids.Count == 2 && good == 2);
        // The deck is disposed only after both the overlay and PdfImport.Run are done with it.
        deck.Dispose();

        if (budget != null)
        {
            // A workbook names its tabs: open it and the defaults are the sheets, labelled, with the
            // notes as their own last page. Not imported — this only checks the answering page.
            PdfImportOverlay.Show(budget, project.Id, null, (_, _, _) => { });
            var sheets = PdfImportOverlay.Showing;
            if (sheets != null)
            {
                PdfImportChecks.Lay(sheets.View, 1280, 800);
                PdfImportChecks.Wait(() => sheets.View.Grid.Ready(), 15);
                var sp = UIElementAutomationPeer.CreatePeerForElement(sheets.View.Grid.Tiles[0]);
                check($"document import: a workbook: \"{AutomationProperties.GetName(sheets.View)}\", " +
                      $"its first page labelled \"{budget.Label(0)}\", a screen reader says \"{sp?.GetName()}\", " +
                      $"the source \"{budget.SourcePage(0)}\"",
                    () => AutomationProperties.GetName(sheets.View) == "Import spreadsheet" &&
                          budget.Label(0).StartsWith("Budget", StringComparison.Ordinal) &&
                          sp?.GetName() == $"{budget.Label(0)}, page 1 of {budget.Count}" &&
                          budget.SourcePage(0) == $"{budget.Label(0)}, page 1 of {budget.Count}");
                Save(PdfImportChecks.Lay(sheets.View, 1280, 800), 1280, 800, Path.Combine(figures, "document-import-budget-1280x800.png"));
                PdfImportOverlay.Close();
            }

            budget.Dispose();
        }

        // Dropped on a project's place, a presentation gets no window first: the card opens over the
        // project at once, and the pages go into the project when they are ready. The route is asked
        // the same way the window asks it, so the read a drag starts is the same read.
        PdfImport.Ask([Path.Combine(documents, "Deck.pptx")], project.Id);
        // Read right after Ask, before any waiting, so the reading card must appear synchronously.
        var cardAtOnce = PdfImportOverlay.IsReading;
        var waited = Stopwatch.StartNew();
        // Polls in 50 ms steps until the import card is open, or 20 * Slack seconds have passed.
        while (!PdfImportOverlay.IsOpen && waited.Elapsed.TotalSeconds < 20 * Slack)
            PdfImportChecks.Wait(() => Task.Delay(50), 15);
        check($"document import: a .pptx dropped on a project: the card at once ({cardAtOnce}), then the 4 slides into that project " +
              $"({PdfImportOverlay.Showing?.View.Pages.Count}, {waited.ElapsedMilliseconds} ms)",
            () => cardAtOnce && PdfImportOverlay.Showing is { } later &&
                  later.View is { Fixed: { } p } && p.Id == project.Id && later.View.Pages.Count == 4 &&
                  !PdfImportOverlay.IsReading);
        PdfImportOverlay.Close();

        // The small drop hint says what you can drop, here, in application terms: the words a screen
        // reader gets and everyone else sees.
        var hint = PdfDropHint.Build(ImportKind.Slides);
        Save(hint, 1280, 800, Path.Combine(figures, "document-drop-hint-1280x800.png"));
        check($"document import: the drop hint says \"{AutomationProperties.GetName(hint)}\"",
            () => AutomationProperties.GetName(hint) == "Drop your presentation here. Then pick the slides to import");
    }

    // Lays the element out at w by h and writes it as a PNG at twice that scale.
    internal static void Save(FrameworkElement e, double w, double h, string file)
    {
        // Detaches the element from its host, so it can be measured and arranged at w by h as a
        // root of its own.
        if (e.Parent is ContentControl host) host.Content = null;
        e.Measure(new Size(w, h)); e.Arrange(new Rect(0, 0, w, h)); e.UpdateLayout();
        // 192 dpi is twice 96 dpi, so the picture is double size. For example, 1280x800 gives a
        // 2560x1600 PNG.
        var bitmap = new RenderTargetBitmap((int)(w * 2), (int)(h * 2), 192, 192, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(e);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(file);
        encoder.Save(stream);
    }

    /// <summary>
    /// One expected result per fixture: its kind, the allowed page count range, and whether the
    /// first page should be wide.
    /// </summary>
    private sealed record Want(string File, ImportKind Kind, int Min, int Max, bool? Wide);
}

using System.IO;
using TormeTec.Core;

namespace TormeTec.App.Pdf;

// A picked Office or word-processing document becomes pages: through the installed
// Office application when allowed, otherwise through the program's own readers.
internal static class DocumentPages {

    // When set, documents are read only by the program's own readers and the
    // installed Office applications are never asked.
    public static bool OwnReadersOnly { get; set; }

    public static string LastRoute { get; private set; } = "";

    // null when no pages come of the document, or the pick was withdrawn.
    public static async Task<IImportPages?> MakeAsync(string path, CancellationToken cancel) {
        var kind = DocumentRules.KindOf(path);
        if (kind == null) return null;
        var name = Path.GetFileName(path);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        IImportPages? pages = null;
        // Reset on every call so a failed import never reports the route of an earlier one.
        LastRoute = "none";
        try {
            // Word, Excel and PowerPoint automation first, when the application is installed
            if (!OwnReadersOnly) {
                var app = DocumentRules.OfficeApp(path);
                if (app != null && OfficePdf.Installed(app)) {
                    // A null result from Office falls through to the own readers below.
                    pages = await OfficePdf.Make(path, app, kind.Value, cancel);
                    if (pages != null) LastRoute = app;
                }
            }
            // then the program's own readers
            if (pages == null && !cancel.IsCancellationRequested) {
                var own = DocumentRules.OwnReader(path);
                if (own != null) {
                    pages = await Own(path, own, name, kind.Value, cancel);
                    if (pages != null) LastRoute = "own " + own;
                }
            }
        } catch (Exception ex) {
            // An exception from either route lands here, so an Office failure skips the own
            // readers and the call returns null.
            AppLog.Write($"document import: {name} not read ({ex.GetType().Name}: {ex.Message})");
        }
        // a withdrawn pick gives nothing back
        if (cancel.IsCancellationRequested) { pages?.Dispose(); return null; }
        AppLog.Write(pages != null
            ? $"document import: {name} is {ImportKinds.Count(pages.Kind, pages.Count)} via {LastRoute} in {clock.ElapsedMilliseconds} ms"
            : $"document import: {name} gives no pages (Office {(DocumentRules.OfficeApp(path) is { } officeApp ? (OfficePdf.Installed(officeApp) ? "there" : "not installed") : "not needed")})");
        return pages;
    }

    /// <summary>
    /// xlsx always gives Sheets and docx, odt and rtf always give Document; other readers keep the
    /// kind from DocumentRules.
    /// </summary>
    static Task<FlowPages> Own(string path, string reader, string name, ImportKind kind, CancellationToken cancel) =>
        FlowPages.Make(name, reader == "xlsx" ? ImportKind.Sheets
            : reader is "docx" or "odt" or "rtf" ? ImportKind.Document : kind, token => {
                // the reading runs on the background thread
                switch (reader) {
                case "rtf": {
                    return DocumentLayout.Paginate(DocumentLayout.Rtf(path), token);
                }
                case "docx": {
                    using var stream = File.OpenRead(path);
                    return DocumentLayout.Paginate(DocumentLayout.Flow(OfficeXml.ReadDocx(stream)), token);
                }
                case "odt": {
                    using var stream = File.OpenRead(path);
                    return DocumentLayout.Paginate(DocumentLayout.Flow(OfficeXml.ReadOdt(stream)), token);
                }
                case "pptx": {
                    using var stream = File.OpenRead(path);
                    var slides = OfficeXml.ReadPptx(stream);
                    // Each slide page keeps its own size, and the drawing waits until the page is
                    // asked for.
                    return slides.Select(s => new FlowPages.Page((s.Width, s.Height), () => DocumentLayout.Slide(s))).ToList();
                }
                case "xlsx": {
                    List<Sheet> sheets;
                    // The workbook stream is closed before any layout starts.
                    using (var stream = File.OpenRead(path)) sheets = OfficeXml.ReadXlsx(stream);
                    var pages = new List<FlowPages.Page>();
                    foreach (var sheet in sheets) {
                        if (token.IsCancellationRequested) break;
                        // at most 300 pages per workbook
                        if (pages.Count >= 300) break;
                        var (sheetFlow, landscape) = DocumentLayout.Sheet(sheet);
                        // Landscape sheets get pages wider than they are tall.
                        var pagesOut = landscape
                            ? DocumentLayout.Paginate(sheetFlow, token, width: 792, height: 612)
                            : DocumentLayout.Paginate(sheetFlow, token);
                        // each page is labelled after its sheet
                        var labels = DocumentRules.SheetLabels(sheet.Name, pagesOut.Count).ToList();
                        // Labels are matched to pages by position within the sheet.
                        pages.AddRange(pagesOut.Select((p, i) => p with { Label = labels[i] }));
                    }
                    return pages;
                }
                case "iwork":
                    using (var stream = File.OpenRead(path)) {
                        var preview = OfficeXml.IWorkPreview(stream);
                        // a .pages/.numbers/.key without a readable preview gives no pages
                        return preview is not null && DocumentLayout.Preview(preview) is { } page
                            ? new List<FlowPages.Page> { page }
                            : new List<FlowPages.Page>();
                    }
                // A reader name not listed here gives no pages.
                default:
                    return new List<FlowPages.Page>();
                }
            }, cancel);
}

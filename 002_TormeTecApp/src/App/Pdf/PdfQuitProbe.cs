/*
 * Opens a PDF, waits for every page's thumbnail and then imports up to three pages on the thread
 * pool, each phase allowed sixty seconds. It logs the counts and returns 0, or returns 2 when the
 * file can't be opened.
 */
using System.Windows;
using static TormeTec.App.Capture.Importer;

namespace TormeTec.App.Pdf;

static class PdfQuitProbe
{
    public static int Run(string path)
    {
        var pages = PdfPages.Open(path);
        if (pages is null)
        {
            AppLog.Write($"pdf quit probe: couldn't read {path}");
            return 2;
        }
        var thumbnails = Enumerable.Range(0, pages.Count)
            .Select(i => pages.Thumbnail(i))
            .ToArray();
        Task.WaitAll(thumbnails, TimeSpan.FromSeconds(60));
        var importing = Enumerable.Range(0, Math.Min(3, pages.Count))
            .Select(i => Task.Run(() => pages.ForImport(i)))
            .ToArray();
        Task.WaitAll(importing, TimeSpan.FromSeconds(60));
        // A task that is still running after the timeout, that faulted, or that gave null is not
        // counted.
        var thumbnailsMade = thumbnails.Count(t => t.IsCompletedSuccessfully && t.Result is not null);
        var pagesMade = importing.Count(t => t.IsCompletedSuccessfully && t.Result is not null);
        foreach (var task in importing)
            if (task.IsCompletedSuccessfully) task.Result?.Image.Dispose();
        pages.Dispose();
        AppLog.Write($"pdf quit probe: {pages.Count} pages, {thumbnailsMade} thumbnails, {pagesMade} imported; quitting normally");
        return 0;
    }
}

namespace TormeTec.App.Pdf;

using System.Diagnostics;
using System.Runtime.InteropServices;
using TormeTec.Core;

// The Office apps themselves turn a Word, Excel or PowerPoint file into PDF through their
// own automation, each one on its own thread. Importing one is then the same as
// importing a PDF, every page its own picture.
internal static class OfficePdf
{
    // The whole save gets two minutes; without the limit an Office app stuck on a
    // document would hold the import for good.
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(120);

    private static string ProgId(string app) => app + ".Application";

    public static bool Installed(string app)
    {
        try { return Type.GetTypeFromProgID(ProgId(app)) is not null; }
        catch { return false; }
    }

    public static async Task<IImportPages?> Make(string path, string app, ImportKind kind, CancellationToken cancel)
    {
        var folder = Path.Combine(Path.GetTempPath(), "TormeTec import", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // Continuations run asynchronously so that awaiting code never resumes on the STA thread
        // that is still running Office.
        var done = new TaskCompletionSource<List<(string Pdf, string? Sheet)>?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { done.TrySetResult(Save(path, app, folder)); }
            catch (Exception ex)
            {
                AppLog.Write($"document import: {app} could not save {Path.GetFileName(path)} as PDF ({ex.GetType().Name}: {ex.Message})");
                done.TrySetResult(null);
            }
        }) { IsBackground = true, Name = "TormeTec " + app };
        // Office automation objects need a single-threaded apartment, so the thread is marked STA
        // before it starts.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        List<(string Pdf, string? Sheet)>? parts = null;
        // The ContinueWith turns a cancelled delay into a normal finish, so cancelling ends the
        // wait without throwing. A timeout or a cancel leaves parts null.
        if (await Task.WhenAny(done.Task, Task.Delay(Limit, cancel).ContinueWith(_ => { }, TaskScheduler.Default)) == done.Task)
            parts = done.Task.Result;
        // A save that finished but arrived after cancelling is thrown away too.
        if (parts is null || parts.Count == 0 || cancel.IsCancellationRequested)
        {
            // The Office app can still finish the document later and still be using the
            // folder then, so it is removed only once the save has ended.
            done.Task.ContinueWith(_ =>
            {
                try { Directory.Delete(folder, true); }
                catch { }
            }, TaskScheduler.Default);
            return null;
        }
        // Sheets exported from Excel carry their names, which then label their pages.
        List<string>? labels = null;
        if (parts.Any(p => p.Sheet is not null))
        {
            labels = [];
            foreach (var (pdf, sheet) in parts)
                labels.AddRange(DocumentRules.SheetLabels(sheet ?? "", await PdfPages.PageCount(pdf)));
        }
        var made = await PdfPages.OpenAsync(parts.Select(p => p.Pdf).ToList(), Path.GetFileName(path), kind, labels, folder, 300);
        // The folder is removed only when opening fails. On success it is kept with the result.
        if (made is null)
        {
            try { Directory.Delete(folder, true); }
            catch { }
        }
        return made;
    }

    private static List<(string Pdf, string? Sheet)> Save(string path, string app, string folder)
    {
        var full = Path.GetFullPath(path);
        // This is checked before the instance is made, so PowerPoint is only quit when this import
        // started it.
        var running = Process.GetProcessesByName(app switch
        {
            "Word" => "WINWORD",
            "PowerPoint" => "POWERPNT",
            _ => "EXCEL"
        }).Length > 0;
        dynamic application = Activator.CreateInstance(Type.GetTypeFromProgID(ProgId(app))
            ?? throw new InvalidOperationException(app + " is not installed"))!;
        object missing = Type.Missing;
        var made = new List<(string Pdf, string? Sheet)>();
        try
        {
            // Set before any file is opened, so no macro runs while opening. Apps that reject the
            // setting are still used.
            try { application.AutomationSecurity = 3; } catch (COMException) { } // macros off
            switch (app)
            {
                case "Word":
                {
                    application.Visible = false;
                    application.DisplayAlerts = 0;
                    // The file opens read-only, without conversion prompts, outside the
                    // recent-file list and without a window.
                    dynamic document = application.Documents.Open(full, false, true, false, "\u0001", missing,
                        false, missing, missing, missing, missing, false);
                    try
                    {
                        var pdf = Path.Combine(folder, "document.pdf");
                        document.ExportAsFixedFormat(pdf, 17); // wdExportFormatPDF
                        made.Add((pdf, null));
                    }
                    finally { document.Close(0); Marshal.FinalReleaseComObject(document); }
                    // The app is quit only when no other document is open, so documents the user
                    // has open in the same instance stay open.
                    if ((int)application.Documents.Count == 0) application.Quit(0);
                    break;
                }
                case "PowerPoint":
                {
                    // PowerPoint's window cannot be hidden, so the presentation opens without one.
                    dynamic presentation = application.Presentations.Open(full, -1, 0, 0);
                    try
                    {
                        var pdf = Path.Combine(folder, "slides.pdf");
                        presentation.SaveAs(pdf, 32); // ppSaveAsPDF
                        made.Add((pdf, null));
                    }
                    finally { presentation.Close(); Marshal.FinalReleaseComObject(presentation); }
                    if (running) break;
                    if ((int)application.Presentations.Count == 0) application.Quit();
                    break;
                }
                default:
                {
                    application.Visible = false;
                    application.DisplayAlerts = false;
                    application.AskToUpdateLinks = false;
                    // Each visible sheet is exported into its own PDF.
                    dynamic workbook = application.Workbooks.Open(full, 0, true, missing, "\u0001");
                    try
                    {
                        var sheets = 0;
                        foreach (dynamic sheet in workbook.Worksheets)
                        {
                            try
                            {
                                if ((int)sheet.Visible != -1) continue; // xlSheetVisible
                                // The number goes up before the export, so a sheet that fails
                                // never passes its file name on to the next one.
                                var pdf = Path.Combine(folder, $"sheet-{sheets++}.pdf");
                                try { sheet.ExportAsFixedFormat(0, pdf); }
                                catch (COMException) { continue; }
                                // A sheet whose export left no file is left out, and so are its
                                // labels.
                                if (File.Exists(pdf)) made.Add((pdf, (string)sheet.Name));
                            }
                            finally { Marshal.FinalReleaseComObject(sheet); }
                        }
                    }
                    finally
                    {
                        workbook.Close(false);
                        Marshal.FinalReleaseComObject(workbook);
                    }
                    if ((int)application.Workbooks.Count == 0) application.Quit();   // only when no other workbook is open
                    break;
                }
            }
        }
        catch
        {
            // A document that failed to open or save must not leave the app running.
            try
            {
                if (app == "Word") { if ((int)application.Documents.Count == 0) application.Quit(0); }
                else if (app == "PowerPoint") { if (!running && (int)application.Presentations.Count == 0) application.Quit(); }
                else if ((int)application.Workbooks.Count == 0) application.Quit();
            }
            catch { }
            // Rethrowing lets the thread log the failure and report null.
            throw;
        }
        finally { Marshal.FinalReleaseComObject(application); }
        return made;
    }
}

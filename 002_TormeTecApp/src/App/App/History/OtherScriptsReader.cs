/*
 * Runs an external OCR helper for the scripts Windows.Media.Ocr cannot read, and picks those
 * scripts from this PC's language settings. Wanted sets the profile, app and keyboard languages
 * against the recognizer languages Windows already has, and caches the result. LanguagesOverride
 * bypasses that choice. Read needs a model entry for the language, the helper and a model folder.
 * It then turns the bitmap into a grey PGM, pipes it to the helper's standard input and parses its
 * standard output into words. Runs counts the helpers started by Read, and Version asks the helper
 * for its version line.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using TormeTec.Core;
using SkiaSharp;

namespace TormeTec.App.History;

/// <summary>
/// Reads the scripts Windows' own OCR does not, through a helper process (bs-ocr) run beside the app.
/// </summary>
internal static partial class OtherScriptsReader
{
    /// <summary>
    /// Guards only the cached list. Wanted computes outside the lock, so two first callers may both
    /// compute, and the later write stays.
    /// </summary>
    private static readonly object gate = new();
    private static List<string>? cached;

    /// <summary>What to read instead of what this PC's languages call for; null for the PC's own.</summary>
    public static List<string>? LanguagesOverride { get; set; }

    /// <summary>How many helper processes have been started.</summary>
    public static int Runs => runs;

    /// <summary>
    /// Read may run concurrently, so it increments this with Interlocked.
    /// </summary>
    private static int runs;
    private static readonly HashSet<string> fetchFailed = [];
    private static readonly SemaphoreSlim fetching = new(1, 1);

    /// <summary>The scripts worth the helper on this PC: its languages, less what Windows.Media.Ocr reads already; worked out once.</summary>
    public static List<string> Wanted
    {
        get
        {
            // The override wins over everything, including autopilot. When Updates.IsAutopilot
            // holds, the empty answer is not cached, so a later call can still compute the real
            // list.
            if (LanguagesOverride is { } chosen) return chosen;
            if (Updates.IsAutopilot) return [];
            lock (gate) { if (cached is not null) return cached; }
            var wanted = OtherScripts.Wanted(PcLanguages(), WindowsReads());
            lock (gate) cached = wanted;
            if (wanted.Count > 0) AppLog.Write("search: also reading " + string.Join(", ", wanted) + " (bs-ocr)");
            return wanted;
        }
    }

    /// <summary>
    /// Each recognizer tag is cut to its language base by OtherScripts.Base. If the listed
    /// exceptions occur, Windows is treated as reading nothing.
    /// </summary>
    private static HashSet<string> WindowsReads()                 // the language bases Windows.Media.Ocr reads already
    {
        try { return Windows.Media.Ocr.OcrEngine.AvailableRecognizerLanguages
                        .Select(l => OtherScripts.Base(l.LanguageTag)).ToHashSet(StringComparer.Ordinal); }
        catch (Exception error) when (error is COMException or UnauthorizedAccessException or TypeInitializationException)
        { return []; }
    }
    /// <summary>
    /// Three sources are tried in turn, and each one that throws is skipped without stopping the
    /// others. Tags can repeat across sources, and this list keeps the repeats.
    /// </summary>
    private static List<string> PcLanguages()
    {
        var tags = new List<string>();
        try { tags.AddRange(Windows.System.UserProfile.GlobalizationPreferences.Languages); } catch (Exception e) when (e is COMException or UnauthorizedAccessException or TypeInitializationException) { }
        try { tags.AddRange(Windows.Globalization.ApplicationLanguages.Languages); } catch (Exception e) when (e is COMException or UnauthorizedAccessException or TypeInitializationException or InvalidOperationException) { }
        try { foreach (InputLanguage l in InputLanguage.InstalledInputLanguages) tags.Add(l.Culture.Name); } catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { }
        return tags;
    }

    /// <summary>
    /// The helper's executable for the architecture running here; ARM64 falls back to the x64 build.
    /// </summary>
    /// <remarks>
    /// BS_OCR_HELPER, when it names an existing file, is used instead.
    /// </remarks>
    public static string? Helper
    {
        get
        {
            string? flown = Environment.GetEnvironmentVariable("BS_OCR_HELPER");
            if (!string.IsNullOrEmpty(flown) && File.Exists(flown)) return flown;
            bool arm = RuntimeInformation.ProcessArchitecture == Architecture.Arm64;
            // On ARM64 the candidates are ocr\win-arm64\bs-ocr.exe, then ocr\win-x64\bs-ocr.exe,
            // under the app folder. The first one that exists wins, and the result is null when
            // none does.
            return (arm ? new[] { "win-arm64", "win-x64" } : new[] { "win-x64" })
                .Select(rid => Path.Combine(AppContext.BaseDirectory, "ocr", rid, "bs-ocr.exe"))
                .FirstOrDefault(File.Exists);
        }
    }

    public static string BundledFolder => Path.Combine(AppContext.BaseDirectory, "tessdata");
    public static string Downloads => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TormeTec", "tessdata");

    /// <summary>
    /// One token built from this covers the whole exchange in Read: writing the input, draining
    /// both streams and waiting for exit.
    /// </summary>
    public static TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(60);

    public static async Task<List<OtherScripts.Word>?> Read(SKBitmap image, string language)
    {
        // Returns null before starting anything when the language has no model entry or no helper
        // is found.
        if (!OcrModels.Files.ContainsKey(language) || Helper is not { } helper) return null;
        string? tessdata = await ModelFolder(language).ConfigureAwait(false);
        if (tessdata is null) return null;
        byte[] pgm = Pgm(image);
        var start = new ProcessStartInfo(helper)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = tessdata,
        };
        // The model path is passed as "." because WorkingDirectory is already the model folder.
        foreach (string argument in OtherScripts.Arguments(language, ".")) start.ArgumentList.Add(argument);
        start.Environment["OMP_THREAD_LIMIT"] = "1";   // one thread per run
        Process process;
        try { process = Process.Start(start) ?? throw new InvalidOperationException("no process"); }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            AppLog.Write($"search: bs-ocr did not start ({error.GetType().Name}: {error.Message})");
            return null;
        }
        // Counted only once the process has actually started.
        Interlocked.Increment(ref runs);
        using (process)
        {
            try { process.PriorityClass = ProcessPriorityClass.BelowNormal; }   // background work: it must not take the machine
            catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            using var timeout = new CancellationTokenSource(Timeout);
            // Writing stdin on its own task while stdout and stderr drain stops the helper from
            // blocking on a full pipe mid-input. Closing stdin marks the end of the picture. Write
            // errors are swallowed, so the stream reads and the exit code decide the outcome.
            async Task feed()
            {
                try { await process.StandardInput.BaseStream.WriteAsync(pgm, timeout.Token).ConfigureAwait(false); process.StandardInput.Close(); }
                catch (Exception error) when (error is IOException or OperationCanceledException or ObjectDisposedException) { }
            }
            var ended = Task.Run(feed);
            using var output = new MemoryStream();
            var bytes = process.StandardOutput.BaseStream.CopyToAsync(output, timeout.Token);
            var diagnostics = process.StandardError.ReadToEndAsync(timeout.Token);
            try
            {
                // All three tasks finish before the exit wait, so the output is fully copied
                // before ExitCode is read.
                await Task.WhenAll(ended, bytes, diagnostics).ConfigureAwait(false);
                await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (Exception error) when (error is OperationCanceledException or IOException)
            {
                // Kills the whole process tree, then reports the failure as null.
                try { process.Kill(true); }
                catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
                AppLog.Write($"search: bs-ocr gave up on a {image.Width}x{image.Height} shot ({(timeout.IsCancellationRequested ? "took too long" : error.GetType().Name)})");
                return null;
            }
            if (process.ExitCode != 0) { AppLog.Write($"search: bs-ocr ended with {process.ExitCode}"); return null; }
            // GetBuffer can be longer than the data written, so only Length bytes are decoded.
            return OtherScripts.Words(Encoding.UTF8.GetString(output.GetBuffer(), 0, (int)output.Length), 55);
        }
    }

    /// <summary>The picture as a grey PGM over white: the helper's input.</summary>
    public static byte[] Pgm(SKBitmap image)
    {
        // An empty image still gives a 1x1 picture, which stays white.
        int width = Math.Max(1, image.Width), height = Math.Max(1, image.Height);
        using var prepared = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        // Drawing over white flattens transparency, so transparent pixels read as white rather
        // than black.
        using (var canvas = new SKCanvas(prepared)) { canvas.Clear(SKColors.White); canvas.DrawBitmap(image, 0, 0); }
        var raw = prepared.GetPixelSpan();
        byte[] gray = new byte[width * height];
        // Rows may be padded past width*4 bytes, so each row is sliced by RowBytes.
        int stride = prepared.RowBytes;
        for (int y = 0; y < height; y++)
        {
            var row = raw.Slice(y * stride, width * 4);
            // In Bgra8888, p[2] is red, p[1] green and p[0] blue. The weights add up to 256, the
            // +128 rounds, and >>8 divides. For example, pure red gives (255*77+128)>>8 = 77, and
            // white gives 255.
            for (int x = 0; x < width; x++) { var p = row.Slice(x * 4, 4); gray[y * width + x] = (byte)((p[2] * 77 + p[1] * 150 + p[0] * 29 + 128) >> 8); }
        }
        return OtherScripts.Pgm(gray, width, height);
    }

    /// <summary>The helper's own version line, or null when it cannot be run.</summary>
    public static string? Version()
    {
        if (Helper is not { } helper) return null;
        try
        {
            using var process = Process.Start(new ProcessStartInfo(helper, "--version")
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            });
            if (process is null) return null;
            var streamed = process.StandardOutput.ReadToEndAsync();
            var diagnostics = process.StandardError.ReadToEndAsync();
            // Both reads start before the wait, so full pipes cannot stall the helper. After 15
            // seconds it is killed and the answer is null.
            if (!process.WaitForExit(15_000)) { process.Kill(); return null; }
            // Stdout and stderr are joined before taking the first line, so a version printed on
            // either stream is found.
            return process.ExitCode == 0 ? (streamed.Result + diagnostics.Result).Split('\n').FirstOrDefault()?.Trim() : null;
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException or IOException) { return null; }
    }
}

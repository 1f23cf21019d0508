using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using TormeTec.App.Canvas;
using TormeTec.Core;
using SkiaSharp;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using Windows.Globalization;

namespace TormeTec.App.History;

/// <summary>
/// What one shot says, read with Windows' own recognizer — the same words the history search already
/// finds, now found inside any shot you open from it. Read once, saved by recent, waited on once: the
/// reading is slow enough that a backlog of shots waiting on their own copy would do it again and again.
/// </summary>
static class ShotTexts
{
	/// <summary>
	/// Guards every dictionary, set, lane, flag and test record below. TakeTurn reads and changes
	/// `reading` and the lanes only while its callers hold this lock.
	/// </summary>
	static readonly object gate = new();
    /// <summary>
    /// The copies kept in memory for this run. A file that is missing or won't parse is not put
    /// here, so the next ask tries the disk again.
    /// </summary>
    static readonly Dictionary<Guid, List<Core.ShotText.Line>> known = [];
    static readonly Dictionary<Guid, List<string>> knownLabels = [];
    static readonly Dictionary<Guid, (List<string> Languages, List<Core.ShotText.Line> Lines)> knownMore = [];
    static readonly Dictionary<Guid, List<string>> knownColors = [];
    // One reading at a time, so a deep recent list is not ten OCR engines all competing for the
    // machine. `first` is the shot on screen, which goes in front of the shots being backfilled
    // underneath it — otherwise reopening a recent would wait behind the rest of the list.
    static readonly HashSet<Guid> waiting = [];
    static readonly LinkedList<(Guid Shot, TaskCompletionSource Gate)> firstLane = new();
    static readonly LinkedList<(Guid Shot, TaskCompletionSource Gate)> backLane = new();
    /// <summary>
    /// True while a shot holds the turn, or while HoldForTest has taken it. A lane only gains
    /// entries while this is true.
    /// </summary>
    static bool reading;
    /// <summary>
    /// The shots in the order they were given their turn — one at a time, firsts before backs. It is the
    /// proof the reading really is sequential: two at once is what crashed the app.
    /// </summary>
    internal static readonly List<Guid> StartedForTest = [];

    public static string Folder => Path.Combine(Recents.Root, "ShotText");
    public static string LabelsFolder => Path.Combine(Recents.Root, "ShotLabels");
    /// <summary>The extra scripts: another file per language asked for, all of them together.</summary>
    public static string MoreFolder => Path.Combine(Recents.Root, "ShotTextMore");
    public static string ColorsFolder => Path.Combine(Recents.Root, "ShotColors");

    /// <summary>
    /// Raised on the UI dispatcher, never on the reading thread.
    /// </summary>
    public static event Action? Indexed;

    /// <summary>A shot whose words were just read or saved — narrower than <see cref="Indexed"/>, so a view spinning for one shot's words can ignore the rest.</summary>
    public static event Action<Guid>? IndexedShot;

    /// <summary>A read is going or waiting.</summary>
    public static bool IsReading { get { lock (gate) return waiting.Count > 0; } }

    /// <summary>the file holding this shot's words — every language asked for, or none of them</summary>
    static string FileOf(Guid shot) => Path.Combine(Folder, Markup.Uuid(shot) + ".json");

    /// <summary>the file holding what this shot is</summary>
    static string LabelsFileOf(Guid shot) => Path.Combine(LabelsFolder, Markup.Uuid(shot) + ".json");

    /// <summary>This shot's <see cref="MoreFolder"/> file.</summary>
    static string MoreFileOf(Guid shot) => Path.Combine(MoreFolder, Markup.Uuid(shot) + ".json");

    /// <summary>This shot's <see cref="ColorsFolder"/> file.</summary>
    static string ColorsFileOf(Guid shot) => Path.Combine(ColorsFolder, Markup.Uuid(shot) + ".json");

    /// <summary>
    /// The basic colors this shot is made of.
    /// </summary>
    /// <returns>Null when this shot has none read yet.</returns>
    public static IReadOnlyList<string> Colors(Guid shot)
    {
        lock (gate)
            if (knownColors.TryGetValue(shot, out List<string>? read))
                return read;

        var file = ColorsFileOf(shot);
        if (!File.Exists(file))
            return null;
        string json;
        try
        {
            json = File.ReadAllText(file);
        }
        catch (IOException)
        {
            return null;
        }
        var colors = ShotColors.Parse(json);
        if (colors is null)
            return null;

        lock (gate)
            knownColors[shot] = colors;
        return colors;
    }

    /// <summary>Puts these colors in for a shot, without a read — for the values the tests know.</summary>
    public static void SetColorsForTest(Guid shot, List<string> colors)
    {
        lock (gate)
            knownColors[shot] = colors;
        IndexedShot?.Invoke(shot);
    }

    /// <summary>
    /// The basic colors this picture is made of — its pixels boiled down to 48 by 48, and the few
    /// that ended up covering most of it named. One live read of a shot with no colors saved: the file's
    /// for the next one.
    /// </summary>
    public static List<string> ColorsOf(SKBitmap image)
    {
        var watch = Stopwatch.StartNew();
        // 48×48 gives ShotColors.Names 2304 pixels, whatever the shot's size.
        const int Side = 48;
        using var small = new SKBitmap(new SKImageInfo(Side, Side, SKColorType.Rgba8888, SKAlphaType.Premul,
            SKColorSpace.CreateSrgb()));
        using (var canvas = new SKCanvas(small))
        {
            // Cleared to transparent, not white, so the shot's own transparency reaches the color
            // count.
            canvas.Clear(SKColors.Transparent);
            using var picture = SKImage.FromBitmap(image);
            canvas.DrawImage(picture, new SKRect(0, 0, Side, Side),
                new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        }
        var colors = ShotColors.Names(small.GetPixelSpan());
        Perf.Record("colors", watch.Elapsed.TotalMilliseconds);
        return colors;
    }

    /// <summary>
    /// Another language's words in this shot — read the first time a shot is shown with one switched on in
    /// Recognition, and kept after that. Null when it had not been read for these exact languages: a
    /// file for other ones answers for none, so switching languages reads again instead of showing the
    /// other one's words under this one's name.
    /// </summary>
    public static IReadOnlyList<Core.ShotText.Line> More(Guid shot, IReadOnlyList<string> languages)
    {
        lock (gate)
            if (knownMore.TryGetValue(shot, out var read) && read.Languages.SequenceEqual(languages))
                return read.Lines;

        var file = MoreFileOf(shot);
        if (!File.Exists(file))
            return null;
        string json;
        try
        {
            json = File.ReadAllText(file);
        }
        catch (IOException)
        {
            return null;
        }
        var more = OtherScripts.ParseMore(json);
        // A file written for other languages is neither cached nor returned.
        if (more is null || !more.Value.Languages.SequenceEqual(languages))
            return null;

        lock (gate)
            knownMore[shot] = more.Value;
        return more.Value.Lines;
    }

    /// <summary>
    /// Every word this shot is made of — its latin lines and the lines of every other script read for it,
    /// as one list, because everything downstream of the read (the history's find, opening the search on
    /// a word) does not ask which script it came from. Null when there is nothing read for it.
    /// </summary>
    /// <remarks>
    /// Another script's file saved for a language no longer asked for is not read: switching the language
    /// off puts it back to its own words without deleting what was read.
    /// </remarks>
    public static IReadOnlyList<Core.ShotText.Line> AllLines(Guid shot)
    {
        var latin = Lines(shot);
        var wanted = OtherScriptsReader.Wanted;
        // With no other language wanted, More is never asked. The latin lines alone answer.
        var more = wanted.Count == 0 ? null : More(shot, wanted);
        if (more is null)
            return latin;
        if (latin is null)
            return more;
        // The latin lines come first, then every other script's lines.
        return [.. latin, .. more];
    }

    /// <summary>The shot's tags — what it shows, as words.</summary>
    public static IReadOnlyList<string> Labels(Guid shot)
    {
        lock (gate)
            if (knownLabels.TryGetValue(shot, out var read))
                return read;

        var labelFile = LabelsFileOf(shot);
        if (!File.Exists(labelFile))
            return null;
        string json;
        try
        {
            json = File.ReadAllText(labelFile);
        }
        catch (IOException)
        {
            return null;
        }
        var labels = ShotLabels.Parse(json);
        if (labels is null)
            return null;

        lock (gate)
            knownLabels[shot] = labels;
        return labels;
    }

    /// <summary>Puts this shot's labels in place — for the tests, which have no model to read with.</summary>
    public static void SetLabelsForTest(Guid shot, List<string> labels)
    {
        lock (gate)
            knownLabels[shot] = labels;
        IndexedShot?.Invoke(shot);
    }

    /// <summary>This shot is still missing what Recognition is asked for (with OCR on, that is its words).</summary>
    static bool NeedsText(Guid shot) => Available && Lines(shot) is null;

    /// <summary>This shot is still missing its labels.</summary>
    static bool NeedsLabels(Guid shot) => Classifier.Available && Labels(shot) is null;

    /// <summary>This shot is still missing its saved basic colors.</summary>
    static bool NeedsColors(Guid shot) => Colors(shot) is null;

    /// <summary>
    /// Another script's words are wanted and their file for these languages is not there yet — the proof
    /// the shot's picture is needed for, alongside its words and its labels.
    /// </summary>
    static bool NeedsMore(Guid shot, List<string> others) =>
        others.Count > 0 && OtherScriptsReader.Helper is not null && More(shot, others) is null;

    /// <summary>Some of this shot's saved readings — its words, its labels, its colors — do not exist yet.</summary>
    public static bool NeedsIndex(Guid shot) =>
        NeedsText(shot) || NeedsLabels(shot) || NeedsColors(shot) || NeedsMore(shot, OtherScriptsReader.Wanted);

    /// <summary>One shot's words, read before this run — null when it has none saved or the file is unreadable.</summary>
    public static IReadOnlyList<Core.ShotText.Line> Lines(Guid shot)
    {
        lock (gate)
            if (known.TryGetValue(shot, out var read))
                return read;

        var file = FileOf(shot);
        if (!File.Exists(file))
            return null;

        string json;
        try
        {
            json = File.ReadAllText(file);
        }
        catch (IOException)
        {
            return null;
        }
        var lines = Core.ShotText.Parse(json);
        if (lines is null)
            return null;

        lock (gate)
            known[shot] = lines;
        return lines;
    }

    /// <summary>
    /// Puts this shot's words in place — for the tests, which must not need a recognizer to run.
    /// </summary>
    public static void SetForTest(Guid shot, List<Core.ShotText.Line> lines)
    {
        lock (gate)
            known[shot] = lines;
        IndexedShot?.Invoke(shot);
    }

    /// <summary>
    /// Every saved shot's words, read in one at a time — the new ones only. The reading is slow, so the
    /// whole catalog is never waited on; each shot is there as soon as it is done.
    /// </summary>
    public static void IndexAll()
    {
        Task.Run(async () =>
        {
            // Each shot is awaited before the next is queued. The backlog therefore enters the
            // back lane one shot at a time, and a shot on screen joins the first lane ahead of it.
            foreach (var entry in Recents.Entries())
            {
                var recent = Recents.Load(entry.Id);
                if (recent is null)
                    continue;
                foreach (var shot in recent.Markup.Shots)
                    if (NeedsIndex(shot.Id))
                        await Index(entry.Id, shot.Id, first: false).ConfigureAwait(false);
            }
        });
    }

    /// <summary>Reads one shot's words and saves them (first at the front of the wait, for the shot on screen)</summary>
    public static Task Index(string entryId, Guid shotId, bool first = true)
    {
        // one reading per shot at a time — a second call while the first is going does nothing
        Task turn;
        lock (gate)
        {
            // Add returns false for a shot already queued or reading. The second caller gets a
            // completed task at once rather than the running read.
            if (!waiting.Add(shotId))
                return Task.CompletedTask;
            // Called under the lock, so choosing the turn and joining a lane happen as one step.
            turn = TakeTurn(shotId, first);
        }
        return Task.Run(async () =>
        {
            // one at a time, whatever called — a fresh recent, a backlog, or the sweep at start. A read
            // of the sizes involved, each with its own models and engines underneath, used to be able
            // to come in twice at once, and twice at once is the crash.
            await turn.ConfigureAwait(false);

            // Declared outside the try so the finally can cache and announce whatever was read
            // before a failure.
            List<Core.ShotText.Line>? lines = null;
            List<string>? labels = null;
            List<string>? colors = null;
            (List<string> Languages, List<Core.ShotText.Line> Lines)? more = null;
            try
            {
                var others = OtherScriptsReader.Wanted;
                // a shot whose readings all exist has no read to do — the turn is all it waited for
                var needsText = NeedsText(shotId);
                var needsLabels = NeedsLabels(shotId);
                var needsMore = NeedsMore(shotId, others);
                var needsColors = NeedsColors(shotId);
                // Returning here still runs the finally, which removes the shot from waiting and
                // passes the turn on.
                if (!needsText && !needsLabels && !needsMore && !needsColors)
                    return;

                var opened = Recents.Open(entryId);
                // When the recent can't be opened, or the shot or its image is missing, nothing is
                // read. The finally still hands the turn on.
                if (opened is { } open)
                {
                    var shot = open.Markup.Shots.FirstOrDefault(s => s.Id == shotId);
                    if (shot is not null && open.Images.TryGetValue(shotId, out var image))
                    {
                        if (needsText)
                        {
                            var watch = Stopwatch.StartNew();
                            lines = await Read(image.Image, shot, image.PixelScale).ConfigureAwait(false);
                            AppLog.Write($"shot text: {lines.Count} line(s) read in {watch.ElapsedMilliseconds} ms");
                            Perf.Record("ocr", watch.Elapsed.TotalMilliseconds);
                        }
                        if (needsLabels)
                            labels = See(image.Image);
                        if (needsColors)
                            colors = ColorsOf(image.Image);
                        if (needsMore)
                            more = await ReadOthers(image.Image, shot, image.PixelScale, others).ConfigureAwait(false);
                        // save whatever was read even so — the other words, labels and colors are complete
                        // without the latin lines
                    }
                    // Every image the open recent loaded is disposed here, not just the one read.
                    // Nothing read above may hold on to them.
                    foreach (var read in open.Images.Values)
                        read.Image.Dispose();
                }

                if (lines is not null)
                {
                    Directory.CreateDirectory(Folder);
                    var file = FileOf(shotId);
                    // Written to a side file and then moved over the real one with overwrite. A
                    // reader of the .json sees either the old whole file or the new whole file.
                    var partial = file + ".tmp";
                    File.WriteAllText(partial, Core.ShotText.Write(lines));
                    File.Move(partial, file, true);
                }
                if (labels is not null)
                {
                    Directory.CreateDirectory(LabelsFolder);
                    var labelFile = LabelsFileOf(shotId);
                    var partial = labelFile + ".tmp";
                    File.WriteAllText(partial, ShotLabels.Write(labels));
                    File.Move(partial, labelFile, true);
                }
                if (colors is not null)
                {
                    Directory.CreateDirectory(ColorsFolder);
                    var colorFile = ColorsFileOf(shotId);
                    var partial = colorFile + ".tmp";
                    File.WriteAllText(partial, ShotColors.Write(colors));
                    File.Move(partial, colorFile, true);
                }
                if (more is { } read2)
                {
                    Directory.CreateDirectory(MoreFolder);
                    var moreFile = MoreFileOf(shotId);
                    var partial = moreFile + ".tmp";
                    File.WriteAllText(partial, OtherScripts.WriteMore(read2.Languages, read2.Lines));
                    File.Move(partial, moreFile, true);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or COMException)
            {
                AppLog.Write($"shot text: could not read ({ex.GetType().Name}: {ex.Message})");
            }
            finally
            {
                // The memory copies are set even when a save above threw, so this run still shows
                // what was read.
                lock (gate)
                {
                    waiting.Remove(shotId);
                    if (lines is not null)
                        known[shotId] = lines;
                    if (labels is not null)
                        knownLabels[shotId] = labels;
                    if (colors is not null)
                        knownColors[shotId] = colors;
                    if (more is { } saved)
                        knownMore[shotId] = saved;
                }
                // Runs on every path, success, early return or throw. Without it, every shot
                // queued behind this one would wait forever.
                NextTurn();
                // another thread made this: observers are told on theirs, and a shot with nothing
                // read and nothing saved changes nothing anyone shows
                if (lines is not null || labels is not null || colors is not null || more is not null)
                    System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
                    {
                        IndexedShot?.Invoke(shotId);
                        Indexed?.Invoke();
                    });
            }
        });
    }

    /// <summary>
    /// Takes this shot's place in line: first in front of the backfill (the shot on screen), behind what
    /// is already going — or now, if nothing is. Only one shot's words are read at a time, and
    /// only one may think about starting: two at once is what crashed the app, so the lane is taken under
    /// the gate, and some other call is woken when this one's turn ends.
    /// </summary>
    /// <returns>a read of this turn's place</returns>
    static Task TakeTurn(Guid shot, bool first)
    {
        // Nothing holds the turn, so this shot takes it at once and no lane entry is made.
        if (!reading)
        {
            reading = true;
            Started(shot);
            return Task.CompletedTask;
        }
        // This local shadows the static lock. It is completed inside NextTurn's lock, and
        // RunContinuationsAsynchronously keeps the waiting read from resuming inline while that
        // lock is held.
        var gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        (first ? firstLane : backLane).AddLast((shot, gate));
        return gate.Task;
    }

    /// <summary>gives the place back to whoever is first in line, or goes quiet if the line is empty</summary>
    static void NextTurn()
    {
        lock (gate)
        {
            // The first lane is always drained before any of the backfill. Each lane is first in,
            // first out.
            var lane = firstLane.Count > 0 ? firstLane
                : backLane.Count > 0 ? backLane
                : null;
            if (lane is null)
            {
                reading = false;
                return;
            }
            // `reading` stays true here. The turn passes straight to the next shot, with no gap in
            // which a new caller could start too.
            var (shot, turnGate) = lane.First!.Value;
            lane.RemoveFirst();
            Started(shot);
            turnGate.SetResult();
        }
    }

    /// <summary>Puts this shot's place in the record of what got one — the proof the order tests hold to.</summary>
    static void Started(Guid shot)
    {
        StartedForTest.Add(shot);
        // Only the last 64 turns are kept. The oldest is dropped first.
        if (StartedForTest.Count > 64)
            StartedForTest.RemoveAt(0);
    }

    /// <summary>
    /// Takes the read's place without reading anything — for tests that need a read to be going without
    /// running one, so the places behind it can be checked. The place is given back with
    /// <see cref="ReleaseForTest"/>, whatever happens, or everything waits on it forever.
    /// </summary>
    internal static void HoldForTest()
    {
        // Throws when a read already holds the turn, so a test can't think it holds a turn it
        // doesn't.
        lock (gate)
            if (!reading)
                reading = true;
            else
                throw new InvalidOperationException("a read is going");
    }

    /// <summary>gives back the place <see cref="HoldForTest"/> took</summary>
    internal static void ReleaseForTest() => NextTurn();

    /// <summary>
    /// Reads the shot's other languages: every wanted one in turn, each with its own reader, and all their
    /// lines put in the shot's place.
    /// </summary>
    /// <returns>the languages read and their lines; null when the whole read had to be given up</returns>
    static async Task<(List<string> Languages, List<Core.ShotText.Line> Lines)?> ReadOthers(
        SKBitmap image, Core.Shot shot, double pixelScale, List<string> others)
    {
        var watch = Stopwatch.StartNew();
        var lines = new List<Core.ShotText.Line>();
        foreach (var language in others)
        {
            var words = await OtherScriptsReader.Read(image, language).ConfigureAwait(false);
            // One language failing gives up the whole read. Nothing is saved, so NeedsMore stays
            // true and the shot is read again next time.
            if (words is null)
                return null;
            lines.AddRange(OtherScripts.Lines(words, shot, pixelScale));
        }
        AppLog.Write($"shot text: {lines.Count} line(s) in {string.Join(", ", others)} read in {watch.ElapsedMilliseconds} ms (bs-ocr)");
        Perf.Record("ocr-other", watch.Elapsed.TotalMilliseconds);
        // The languages recorded are the ones asked for, in their order. This is the list More
        // later compares against.
        return (others, lines);
    }

    /// <summary>
    /// Looks at this shot with the models behind Recognition — what is in it, as words the search finds.
    /// The tags are worth keeping on their own, and on their own too when no latin words came of the read.
    /// </summary>
    static List<string> See(SKBitmap image)
    {
        try
        {
            var watch = Stopwatch.StartNew();
            var all = Classifier.Classify(image);
            var labels = ShotLabels.Words(all);
            AppLog.Write($"shot labels: {labels.Count} word(s) in {watch.ElapsedMilliseconds} ms");
            Perf.Record("labels", watch.Elapsed.TotalMilliseconds);
            return labels;
        }
        catch (Exception ex)
        {
            AppLog.Write($"shot labels: could not see ({ex.GetType().Name}: {ex.Message})");
            // Any failure returns null. No label file is written, and the shot still counts as
            // needing labels.
            return null;
        }
    }

    /// <summary>
    /// Forgets every file of saved words — and of the other things read with them — whose shot is not
    /// among the kept ones.
    /// </summary>
    public static void Forget(ISet<Guid> kept)
    {
        foreach (var folder in new[] { Folder, LabelsFolder, MoreFolder, ColorsFolder })
        {
            if (!Directory.Exists(folder))
                continue;
            foreach (var file in Directory.GetFiles(folder, "*.json"))
            {
                // Files whose name is not a Guid are left alone, and so are files for kept shots.
                if (!Guid.TryParse(Path.GetFileNameWithoutExtension(file), out var shot) || kept.Contains(shot))
                    continue;
                lock (gate)
                {
                    // a read in flight will save its own files — let it finish rather than fight it
                    if (waiting.Contains(shot))
                        continue;
                    known.Remove(shot);
                    knownLabels.Remove(shot);
                    knownMore.Remove(shot);
                    knownColors.Remove(shot);
                }
                // The caches are already cleared. If the delete fails, the next ask reloads the
                // file from disk.
                try { File.Delete(file); }
                catch (IOException) { }
            }
        }
    }

    /// <summary>set once the recognizer's answer is known</summary>
    static bool? available;

    /// <summary>
    /// Whether this device can read shot words with this program at all — true when at least one
    /// Windows recognizer can be made.
    /// </summary>
    public static bool Available => available ??= Engines().Count > 0;

    static List<OcrEngine> Engines()
    {
        var engines = new List<OcrEngine>();
        try
        {
            // The profile's recognizer is added first. In Read, its lines win wherever a later
            // recognizer finds an overlapping line.
            var engine = OcrEngine.TryCreateFromUserProfileLanguages();
            if (engine is not null)
                engines.Add(engine);
            // besides the profile's languages, one more recognizer while it is installed: Hebrew
            // first, then English
            foreach (var tag in new[] { "he", "en-US", "en" })
            {
                // At most two recognizers: the profile's and one extra.
                if (engines.Count >= 2)
                    break;
                var lang = OcrEngine.AvailableRecognizerLanguages
                    .FirstOrDefault(l => l.LanguageTag.StartsWith(tag, StringComparison.OrdinalIgnoreCase));
                // A language the profile's recognizer already covers is not added twice.
                if (lang is not null && !engines.Any(e => e.RecognizerLanguage.LanguageTag == lang.LanguageTag))
                {
                    var made = OcrEngine.TryCreateFromLanguage(lang);
                    if (made is not null)
                        engines.Add(made);
                }
            }
        }
        catch (Exception ex) when (ex is COMException or UnauthorizedAccessException or TypeInitializationException)
        {
            AppLog.Write("shot text: no recognizer (" + ex.GetType().Name + ")");
        }
        return engines;
    }

    /// <summary>
    /// The words in one shot, in screen space — empty when there is no recognizer.
    /// </summary>
    /// <remarks>
    /// Handed over flattened onto white: Windows' recognizer gives back nothing from an image a
    /// transparent hole leaves inside.
    /// </remarks>
    public static async Task<List<Core.ShotText.Line>> Read(SKBitmap image, Core.Shot shot, double pixelScale)
    {
        try
        {
            var engines = Engines();
            if (engines.Count == 0)
                return [];
            var watch = Stopwatch.StartNew();

            var maxDimension = (int)OcrEngine.MaxImageDimension;
            // Shrinks only, never enlarges. For example, with a limit of 4000, an 8000×3000 shot
            // gives k = 0.5 and is read at 4000×1500. A shot within the limit gives k = 1.
            var k = Math.Min(1.0, (double)maxDimension / Math.Max(image.Width, image.Height));
            // Math.Max keeps a very thin shot from scaling to zero pixels on one side.
            using var flat = new SKBitmap(new SKImageInfo(Math.Max(1, (int)(image.Width * k)),
                Math.Max(1, (int)(image.Height * k)), SKColorType.Bgra8888, SKAlphaType.Premul));
            using (var canvas = new SKCanvas(flat))
            {
                canvas.Clear(SKColors.White);
                using var picture = SKImage.FromBitmap(image);
                canvas.DrawImage(picture, new SKRect(0, 0, flat.Width, flat.Height),
                    new SKSamplingOptions(SKCubicResampler.Mitchell));
            }
            var writer = new DataWriter();
            // The bytes are handed over as they are, so the bitmap's BGRA premultiplied layout
            // must match the format and alpha mode given to CreateCopyFromBuffer.
            writer.WriteBytes(flat.Bytes);
            using var bitmap = SoftwareBitmap.CreateCopyFromBuffer(writer.DetachBuffer(),
                BitmapPixelFormat.Bgra8, flat.Width, flat.Height, BitmapAlphaMode.Premultiplied);

            var lines = new List<Core.ShotText.Line>();
            foreach (var engine in engines)
            {
                foreach (var line in (await engine.RecognizeAsync(bitmap)).Lines)
                {
                    if (string.IsNullOrWhiteSpace(line.Text) || line.Words.Count == 0)
                        continue;
                    var words = line.Words
                        .Select(w => new Core.ShotText.Word(w.Text,
                            Core.ShotText.Place(Px(w.BoundingRect, k), shot, pixelScale)))
                        .ToList();
                    var rect = Core.Rct.UnionAll(words.Select(w => w.Rect));
                    // a line another recognizer already read is the same line read again
                    if (lines.Any(l => l.Rect.Intersects(rect)))
                        continue;
                    lines.Add(new Core.ShotText.Line(line.Text, rect, words));
                }
            }
            AppLog.Write($"shot text: {lines.Count} line(s) read in {watch.ElapsedMilliseconds} ms");
            Perf.Record("ocr", watch.Elapsed.TotalMilliseconds);
            return lines;
        }
        catch (Exception ex) when (ex is COMException or UnauthorizedAccessException or TypeInitializationException)
        {
            // another Windows ships the recognizer differently — the shot just has no words in it
            AppLog.Write("shot text: no recognizer (" + ex.GetType().Name + ")");
            return [];
        }
    }

    /// <summary>
    /// Undoes the shrink: boxes on the 4000-wide copy divided by k = 0.5 land back on the 8000-wide
    /// shot. k is never zero, since it is a positive size over the larger side.
    /// </summary>
    static Core.Rct Px(Windows.Foundation.Rect r, double k) =>
        new(r.X / k, r.Y / k, r.Width / k, r.Height / k);

    /// <summary>
    /// What the picture is — replaceable, so the tests put back words they know instead of running a
    /// model, and a build whose model is missing is told to stop trying with
    /// <see cref="IPictureClassifier.Available"/>. Defaults to the real classifier.
    /// </summary>
    public static IPictureClassifier Classifier { get; set; } = OnnxPictureClassifier.Shared;
}

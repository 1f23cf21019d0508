namespace TormeTec.Core;

using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Reading text in another writing system. Windows OCR reads only the languages whose pack is
/// installed. Tesseract can read others offline with its own downloaded models. So this is the
/// other reader, used together with the one Windows runs: Windows where it can read, this where
/// it cannot.
/// </summary>
public static class OtherScripts
{
    /// <summary>The language part of a tag.</summary>
    public static string Base(string id)
    {
        // Lower-cased and cut at the first '-' or '_', so "zh-Hant_TW" gives "zh". A tag made only
        // of separators gives "".
        return id.ToLowerInvariant()
            .Split(['-', '_'], StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault() ?? "";
    }

    /// <summary>
    /// The models this machine wants: one for each of the user's languages that Windows does not
    /// read and that has a known model, each listed once.
    /// </summary>
    public static List<string> Wanted(IEnumerable<string> pcLanguages,
                                      IReadOnlySet<string> windowsReads)
    {
        var wanted = new List<string>();
        foreach (var id in pcLanguages)
        {
            var language = Base(id);
            // Bases are compared lower-cased, so windowsReads must hold lower-case language parts
            // to match.
            if (language.Length == 0 || windowsReads.Contains(language))
            {
                continue;
            }
            // A language whose code has no file entry is skipped. The Contains check keeps one
            // entry per code in first-seen order, so "en-US" and "en-GB" add "en"'s code once.
            if (OcrModels.Languages.TryGetValue(language, out var code)
                && OcrModels.Files.ContainsKey(code) && !wanted.Contains(code))
            {
                wanted.Add(code);
            }
        }
        return wanted;
    }

    /// <summary>
    /// True when the downloaded pack has the expected length and SHA-256. Decides between a pack
    /// that can be used and one that must never be placed.
    /// </summary>
    public static bool Verify(ReadOnlySpan<byte> data, string sha256, long bytes)
    {
        // The length is checked first, so a download of the wrong size is rejected without
        // hashing. The hex is lower-case, so sha256 must be given in lower case to ever match.
        return data.Length == bytes
            && Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(data)) == sha256;
    }

    /// <summary>Where a model is downloaded from.</summary>
    public static string ModelUrl(string code)
    {
        return $"https://downloads.example/ocr/4.1.0/{code}.traineddata";
    }

    /// <summary>
    /// What Tesseract is run with: the image on standard input and the result on standard output,
    /// the language and the models folder given, page segmentation 3 (the whole-page layout),
    /// TSV output with word boxes and confidences, and debug output discarded.
    /// </summary>
    public static List<string> Arguments(string language, string tessdataDir)
    {
        // Tesseract reads the image and output names by position, so "stdin" and "stdout" come
        // first and the options follow.
        return
        [
            "stdin", "stdout",
            "-l", language, "--tessdata-dir", tessdataDir,
            "--psm", "3",
            "-c", "tessedit_create_tsv=1",
            "-c", "debug_file=/dev/null",
        ];
    }

    /// <summary>One recognised word: its text, where it was, the run (block.par.line) it was on.</summary>
    public sealed record Word(string Text, Rct Box, string Line);

    /// <summary>
    /// The words out of the TSV: word rows at or above the confidence bar, with direction marks
    /// taken out. A word without a letter or digit is dropped.
    /// </summary>
    public static List<Word> Words(string tsv, double minimumConfidence = 55)
    {
        var words = new List<Word>();
        foreach (var row in tsv.Split('\n'))
        {
            var cells = row.TrimEnd('\r').Split('\t');
            // A TSV row has 12 columns: level, page, block, paragraph, line, word, left, top,
            // width, height, confidence, text. The header row and the non-word levels are skipped
            // here.
            if (cells.Length < 12 || cells[0] != "5")
            {
                continue;                                   // 5: a word.
            }
            if (!Num(cells[6], out var left) || !Num(cells[7], out var top)
                || !Num(cells[8], out var width) || !Num(cells[9], out var height)
                || !Num(cells[10], out var confidence) || confidence < minimumConfidence)
            {
                continue;                                   // an empty cell is -1: below any bar.
            }
            // The text is every cell from the twelfth on, joined back with tabs, so a tab inside
            // the recognised text survives the split.
            var line = new string(string.Join("\t", cells[11..])
                .Where(ch => "\u200E\u200F\u202A\u202B\u202C".IndexOf(ch) < 0).ToArray()).Trim(' ', '\t');
            if (line.Length != 0 && line.Any(char.IsLetterOrDigit))
            {
                // The run key is block.paragraph.line, for example "1.2.3". Only words with the
                // same three numbers share a line.
                words.Add(new Word(line, new Rct(left, top, width, height), $"{cells[2]}.{cells[3]}.{cells[4]}"));
            }
        }
        return words;
    }

    private static bool Num(string s, out double d)
    {
        // Invariant culture, so "87.5" parses the same whatever the user's locale.
        return double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out d);
    }

    /// <summary>
    /// Grouped into lines by the run each word was on: the page segmenter's own lines, in the
    /// order they first appear.
    /// </summary>
    public static List<ShotText.Line> Lines(IReadOnlyList<Word> words, Shot shot, double pixelScale)
    {
        // Dictionary order is not guaranteed, so this list keeps the lines in the order they first
        // appear.
        var order = new List<string>();
        var grouped = new Dictionary<string, List<Word>>(StringComparer.Ordinal);
        foreach (var word in words)
        {
            if (!grouped.TryGetValue(word.Line, out var line))
            {
                grouped[word.Line] = line = [];
                order.Add(word.Line);
            }
            line.Add(word);
        }
        return order.Select(key =>
        {
            var line = grouped[key];
            var placed = line.Select(w => new ShotText.Word(w.Text, ShotText.Place(w.Box, shot, pixelScale)))
                             .ToList();
            // Every group holds at least one word, so placed[0] always exists. The line's box is
            // the union of its word boxes.
            var rect = placed.Skip(1).Aggregate(placed[0].Rect, (a, b) => a.Union(b.Rect));
            return new ShotText.Line(string.Join(" ", line.Select(w => w.Text)), rect, placed);
        }).ToList();
    }

    /// <summary>
    /// One shot's greys as binary PGM, a format Tesseract reads natively: a short header and the
    /// pixels.
    /// </summary>
    public static byte[] Pgm(ReadOnlySpan<byte> grey, int width, int height)
    {
        // One byte per pixel, row after row, so the buffer must be exactly width × height long.
        if (width <= 0 || height <= 0 || grey.Length != width * height)
        {
            throw new ArgumentException("grey pixels do not match the size");
        }
        // For 640×480 the header is "P5\n640 480\n255\n". A maximum of 255 means one byte per
        // grey.
        var headerBytes = Encoding.ASCII.GetBytes($"P5\n{width} {height}\n255\n");
        var data = new byte[headerBytes.Length + grey.Length];
        headerBytes.CopyTo(data, 0);
        grey.CopyTo(data.AsSpan(headerBytes.Length));
        return data;
    }

    /// <summary>
    /// The helper's answer to the host: the languages it read and the lines it found, read back
    /// with <see cref="ParseMore"/>.
    /// </summary>
    public static string WriteMore(IReadOnlyList<string> languages, IReadOnlyList<ShotText.Line> lines)
    {
        var json = new StringBuilder("{\"languages\":[");
        for (var i = 0; i < languages.Count; i++)
        {
            if (i > 0)
            {
                json.Append(',');
            }
            FoundationJson.WriteString(json, languages[i]);
        }
        return json.Append("],\"lines\":").Append(ShotText.Write(lines)).Append('}').ToString();
    }

    /// <summary>What the host parses back.</summary>
    public static (List<string> Languages, List<ShotText.Line> Lines)? ParseMore(string json)
    {
        try
        {
            // A missing or wrongly typed field gives null rather than an exception.
            if (JsonNode.Parse(json) is not JsonObject node
                || node["languages"] is not JsonArray languages
                || node["lines"] is not JsonArray lines)
            {
                return null;
            }
            // The lines are written back to text so that ShotText.Parse reads the same form
            // ShotText.Write produced.
            var parsed = ShotText.Parse(lines.ToJsonString());
            return parsed == null
                ? null
                : (languages.Select(n => (string)n!).ToList(), parsed);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException
                                   or InvalidCastException or NullReferenceException or FormatException)
        {
            return null;
        }
    }
}

/*
 * Decides what a project's rail tile shows and prepares the data behind an icon request.
 * Per-project picture entries round-trip as tab-separated lines through Read and Write.
 * SubjectWords, IsEmoji and SiteAddress sort out what the user typed, and RequestBody wraps it as
 * JSON. ContentBox finds the content inside a rendering's plain margin, and Square turns a box
 * into a square crop. ShownFor, ShouldUpload and DropPending read the same remote, pending and
 * canSet state.
 */
using System.Globalization;
using System.Text;

namespace TormeTec.Core;

/// <summary>What a project's rail tile shows: its own TormeTec picture, the picture being made, or the letters.</summary>
public static class ProjectImageRules {
    public const string Key = "rail.icons";

    public const int Side = 256;

    public const int MaxBytes = 120000;

    public const string IconUrl = "https://pictures.example/v1/icon";

    /// <summary>
    /// Each line splits at its first tab only, so "p1\tab\tc" gives key "p1" and value "ab\tc".
    /// Lines without a tab are skipped, and a repeated key keeps its last value.
    /// </summary>
    public static Dictionary<string, string> Read(IEnumerable<string> lines) {
        Dictionary<string, string> pictures = new();
        foreach (string line in lines) {
            string[] part = line.Split('\t', 2);
            if (part.Length == 2) {
                pictures[part[0]] = part[1];
            }
        }

        return pictures;
    }

    public static List<string> Write(IReadOnlyDictionary<string, string> pictures) {
        // Ordinal key order makes the written lines the same for the same entries, whatever the
        // dictionary's own order.
        return pictures.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => $"{p.Key}\t{p.Value}").ToList();
    }

    /// <summary>The subject of an icon request: request words and articles stripped from the front, icon words from the end.</summary>
    public static string SubjectWords(string text) {
        string s = text.ToLowerInvariant();
        string[] throwAway = ["please ", "use ", "create ", "make ", "draw ", "generate ", "an ", "a ", "the ", "app ", "icon ", "logo ", "image ", "picture ", "of ", "for ", "from ", "with ", "its "];
        // Passes repeat until one strips nothing. "please make an icon of a cat" loses "please ",
        // "make ", "an ", "icon " and "of " in the first pass, "a " in the second, and stops as
        // "cat" after the third.
        while (true) {
            bool thrown = false;
            foreach (string t in throwAway) {
                if (s.StartsWith(t, StringComparison.Ordinal)) {
                    s = s[t.Length..];
                    thrown = true;
                }
            }

            if (!thrown) {
                break;
            }
        }

        // Each tail is tried once, in this order: "dog's logo" loses " logo" and then "'s",
        // leaving "dog".
        foreach (string tail in new[] { " app icon", " icon", " logo", " app", "'s" }) {
            if (s.EndsWith(tail, StringComparison.Ordinal)) {
                s = s[..^tail.Length];
            }
        }

        // Whitespace, then the Punctuation set, then any whitespace that trimming exposed.
        return s.Trim().Trim(Punctuation).Trim();
    }

    public static bool IsEmoji(string s) {
        if (string.IsNullOrEmpty(s)) {
            return false;
        }
        // Counts grapheme clusters, not chars, so a multi-code-point symbol counts as one element.
        StringInfo info = new(s);
        if (info.LengthInTextElements > 3) {
            return false;
        }
        TextElementEnumerator en = StringInfo.GetTextElementEnumerator(s);
        while (en.MoveNext()) {
            // One matching rune is enough, so other runes inside the same element do not
            // disqualify it.
            bool any = en.GetTextElement().EnumerateRunes().Any(r => IsEmojiRune(r.Value));
            if (!any) {
                return false;
            }
        }

        return true;
    }

    private static bool IsEmojiRune(int v) {
        return v is (>= 0x231A and <= 0x231B) or (>= 0x23E9 and <= 0x23FA) or (>= 0x2600 and <= 0x27BF) or (>= 0x2934 and <= 0x2935)
        or (>= 0x2B05 and <= 0x2B55) or (>= 0x1F000 and <= 0x1FAFF)
        or 0x3030 or 0x303D or 0x3297 or 0x3299;
    }

    /// <summary>The origin of a typed site address, or null for text that isn't one.</summary>
    public static string SiteAddress(string s) {
        string t = s.Trim();
        // Text with a space, or without any dot, is never treated as an address.
        if (t.Contains(' ') || !t.Contains('.')) {
            return null;
        }
        // A scheme is added when the text doesn't begin with "http" in any case.
        string origin = Favicon.Origin(t.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? t : "https://" + t);
        if (origin == null || !Uri.TryCreate(origin, UriKind.Absolute, out Uri url)) {
            return null;
        }
        string[] labels = url.Host.Split('.');
        string top = labels[^1];
        return top.Length < 2 || !top.All(char.IsLetter) ? null : origin;
    }

    public static string RequestBody(string words, string token) {
        StringBuilder json = new("{\"prompt\":");
        FoundationJson.WriteString(json, words);
        // A null token leaves the field out, giving {"prompt":…} alone.
        if (token != null) {
            json.Append(",\"token\":");
            FoundationJson.WriteString(json, token);
        }

        return json.Append('}').ToString();
    }

    public static string Failure(int status) => status switch {
        0 => "Couldn’t reach TormeTec™ to make it",
        429 => "That’s all the pictures for today. Try again tomorrow",
        _ => "No picture came back. Try other words"
    };

    /// <summary>The part of a rendering inside its plain margin, or null when there is none worth cutting out.</summary>
    public static (int X, int Y, int W, int H)? ContentBox(byte[] rgba, int w, int h) {
        // Pixels are four bytes each, stored row by row.
        int at(int x, int y, int i) => rgba[(y * w + x) * 4 + i];
        bool far(int x, int y, int bx, int by) {
            int n = 0;
            for (int i = 0; i < 4; i++) {
                n += Math.Abs(at(x, y, i) - at(bx, by, i));
            }

            // Pixels are compared channel by channel. (255,255,255,255) against (230,230,230,255)
            // sums to 75, which is over 60.
            return n > 60;
        }

        if (w < 4 || h < 4 || rgba.Length < (w * h * 4)) {
            return null;
        }
        // The four points one pixel in from the corners must all match the (1,1) background, or
        // there is no plain margin.
        foreach ((int cx, int cy) in new[] { (1, 1), (w - 2, 1), (1, h - 2), (w - 2, h - 2) }) {
            if (far(cx, cy, 1, 1)) {
                return null;
            }
        }

        int left = w, top = h, right = -1, bottom = -1;
        for (int y = 0; y < h; y++) {
            for (int x = 0; x < w; x++) {
                if (far(x, y, 1, 1)) {
                    left = Math.Min(left, x);
                    right = Math.Max(right, x);
                    top = Math.Min(top, y);
                    bottom = Math.Max(bottom, y);
                }
            }
        }

        if (right < left || bottom < top) {
            return null;
        }
        int cw = right - left + 1, ch = bottom - top + 1;
        // Content over 96% of both sides leaves nothing to cut, and content under 20% of either
        // side is treated as no box.
        if (cw > w * 0.96 && ch > h * 0.96) {
            return null;
        }
        if (cw < w * 0.2 || ch < h * 0.2) {
            return null;
        }
        return (left, top, cw, ch);
    }

    /// <summary>The square, in an image's pixels, centred on a box given in work-area units.</summary>
    public static (int X, int Y, int Side) Square((int X, int Y, int W, int H)? box, int w, int h, int work) {
        (int x, int y, int bw, int bh) = box ?? (0, 0, work, work);
        // With no box, the whole work area is used. With work 100, a 200×200 image and box
        // (10,20,40,60), the box becomes (20,40,80,120) in pixels, so side is 80 and the result is
        // (20,60,80).
        double scaleX = (double)w / work, scaleY = (double)h / work;
        double left = x * scaleX, top = y * scaleY, rw = bw * scaleX, rh = bh * scaleY;
        double side = Math.Min(rw, rh);
        double ox = left + rw / 2 - side / 2, oy = top + rh / 2 - side / 2;
        int x0 = (int)Math.Floor(ox), y0 = (int)Math.Floor(oy);
        int size = (int)Math.Ceiling(Math.Min(ox + side, w) - x0);
        // The size is kept within the image from the origin and is never below 1.
        return (x0, y0, Math.Max(1, Math.Min(size, Math.Min(w - x0, h - y0))));
    }

    public enum Shown {
        Server,
        Pending,
        Letters
    }

    public static Shown ShownFor(string remote, bool pending) {
        // A remote picture wins, then a pending one, then the letters.
        return string.IsNullOrEmpty(remote) ? pending ? Shown.Pending : Shown.Letters : Shown.Server;
    }

    /// <summary>
    /// When pending is true, exactly one of ShouldUpload and DropPending holds.
    /// </summary>
    public static bool ShouldUpload(string remote, bool pending, bool canSet) => pending && canSet && string.IsNullOrEmpty(remote);

    public static bool DropPending(string remote, bool canSet) => !string.IsNullOrEmpty(remote) || !canSet;

    public static string ShotCount(int n) => n == 1 ? "1 shot" : $"{n} shots";

    /// <summary>
    /// Covers ASCII and typographic marks trimmed from both ends of a subject.
    /// </summary>
    private static readonly char[] Punctuation = "!\"#%&'()*,-./:;?@[\\]_{}¡§«¶·»¿‐‑‒–—―‘’‚“”„†‡•…‰′″‹›".ToCharArray();
}

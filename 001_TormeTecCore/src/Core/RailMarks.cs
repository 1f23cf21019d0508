namespace TormeTec.Core;

/// <summary>
/// What naming things in the timeline's menus says, kept free of toolkit types so a test
/// can pin the sentences. The menus call these rather than each assembling a sentence
/// out of shot counts.
/// </summary>
public static class RailMarks
{
    /// <summary>Where the pins are kept: an ordered list of shot ids, the first pin drawn first.</summary>
    public const string PinnedKey = "rail.pinned";

    /// <summary>Where the locks are kept — a bare list of ids.</summary>
    public const string LockedKey = "rail.locked";

    /// <summary>
    /// The most pins it keeps, so their number is bounded by a limit rather than by how
    /// long the user goes before hitting Unpin.
    /// </summary>
    public const int PinLimit = 30;

    /// <summary>The pinned ids as stored, the first one on top.</summary>
    public static List<string> WritePinned(IEnumerable<string> pins) => pins.Take(PinLimit).ToList();

    /// <summary>
    /// The locked shots as they are written back: de-duplicated, in a stable order.
    /// Ordering the ids stops the stored file churning between saves when the set has
    /// not changed.
    /// </summary>
    public static List<string> WriteLocked(IEnumerable<string> locks) =>
        locks.Distinct().OrderBy(s => s, StringComparer.Ordinal).ToList();

    /// <summary>
    /// The pinned ids with `names` taken off — or put on, on the top, keeping what is
    /// already pinned below them — when `on`.
    ///
    /// `null` is the answer for a pin the limit will not take whole, so the caller says
    /// so instead of writing a set it did not mean to.
    /// </summary>
    public static List<string>? Pin(IReadOnlyList<string> pinned, IReadOnlyList<string> names, bool on)
    {
        // Every name in play is taken off first, so pinning one that is already pinned moves it to
        // the top instead of listing it twice.
        var rest = pinned.Where(p => !names.Contains(p)).ToList();
        // Unpinning never fails. Pinning counts names as given against the limit: 28 kept plus 3
        // new is 31, over 30, so null and nothing changes.
        return !on ? rest : rest.Count + names.Count > PinLimit ? null : [.. names, .. rest];
    }

    /// <summary>
    /// `rows` in the order to draw them: with anything pinned the pinned shots come out
    /// first, in the order they were pinned, and the rest keep the order they were given.
    ///
    /// `names` is every filename a row answers to, and a row takes the place of the first
    /// of them that is pinned.
    /// </summary>
    public static List<T> Order<T>(
        IReadOnlyList<T> rows, Func<T, IEnumerable<string>> names, IReadOnlyList<string> pins)
    {
        if (pins.Count == 0) return rows.ToList();
        var place = new Dictionary<string, int>();
        // TryAdd keeps the earliest place of an id pinned twice.
        for (var i = 0; i < pins.Count; i++) place.TryAdd(pins[i], i);
        // A row's mark comes from the first of its own names that is pinned, not from whichever is
        // pinned highest; null names are skipped.
        var marked = rows
            .Select(r => (Row: r, Mark: names(r).Where(n => n is not null && place.ContainsKey(n)).Select(n => (int?)place[n]).FirstOrDefault()))
            .ToList();
        // OrderBy is stable, so rows sharing a mark keep their given order.
        List<T> order = [.. marked.Where(m => m.Mark is not null).OrderBy(m => m.Mark!.Value).Select(m => m.Row)];
        order.AddRange(marked.Where(m => m.Mark is null).Select(m => m.Row));
        return order;
    }

    /// <summary>
    /// Where a carried shot belongs among the pins after a bulk pin change.
    ///
    /// `places` is where the carried names sat in `pins`, and empty means none of them
    /// was pinned: the name is then only taken out. Otherwise it goes back in at the
    /// earliest of those places.
    /// </summary>
    public static List<string> CarryPin(IReadOnlyList<string> pins, IReadOnlyList<int> places, string name)
    {
        var kept = pins.Where(p => p != name).ToList();
        // The removal can shorten the list, hence the clamp: pins a, b, c with name c and places
        // [2] gives a, b, then c back at 2.
        if (places.Count > 0) kept.Insert(Math.Min(places.Min(), kept.Count), name);
        return kept;
    }

    // " 4 Shots" for more than one, nothing at all for one.
    static string Shots(int n) => n > 1 ? $" {n} Shots" : "";

    public static string PinTitle(int n, bool pinning, bool room) =>
        !pinning ? $"Unpin{Shots(n)}"
            : !room ? $"Pin{Shots(n)} ({PinLimit} at most)"
            : $"Pin{Shots(n)}";

    public static string LockTitle(int n, bool locking) => (locking ? "Lock" : "Unlock") + Shots(n);

    // A locked shot is delete-safe: Delete with nothing deletable left in the picks says
    // that rather than leaving the X apparently broken.
    public static string DeleteTitle(int rows, int free) =>
        free == 0 ? "Delete (Locked)" : free > 1 ? $"Delete {free} Shots" : rows <= 1 ? "Delete" : "Delete 1 Shot";

    /// <summary>
    /// Restoring holds nothing back, so it counts every row. Archive says 1 Shot when several rows
    /// leave one free, so the held-back ones show.
    /// </summary>
    public static string ArchiveTitle(int rows, int free, bool restoring) =>
        !restoring ?
            free == 0 ? "Archive (Locked)" : free > 1 ? $"Archive {free} Shots" : rows <= 1 ? "Archive" : "Archive 1 Shot"
        : $"Unarchive{Shots(rows)}";

    /// <summary>
    /// The line a note strip shows when locked shots were held back, or `null` when none
    /// were.
    /// </summary>
    public static string? HeldNote(int asked, int free, string verb)
    {
        // Asked 5 with free 3 gives "2 locked shots kept"; with free 0 nothing went ahead and the
        // line asks for an unlock instead.
        var held = asked - free;
        return held <= 0 ? null
            : free != 0 ? $"{held} locked {(held == 1 ? "shot" : "shots")} kept"
            : held == 1 ? $"Locked — unlock it to {verb}"
            : $"Locked — unlock them to {verb}";
    }

    public static string PinNote(bool on, int n) =>
        !on ? (n == 1 ? "Unpinned" : $"{n} shots unpinned")
            : n == 1 ? "Pinned to top" : $"{n} shots pinned to top";

    public static string LockNote(bool on, int n) =>
        !on ? (n == 1 ? "Unlocked" : $"{n} shots unlocked")
            : n == 1 ? "Locked" : $"{n} shots locked";

    public static string TrashNote(int daysLeft) =>
        daysLeft == 0 ? "Goes for good today"
            : $"Goes for good in {daysLeft} day{(daysLeft == 1 ? "" : "s")}";

    // "Copy" when there is no app to send to.
    public static string SendTitle(int n, string? app) =>
        app is null ? n <= 1 ? "Copy" : $"Copy {n} Shots"
        : n <= 1 ? "Send to " + app : $"Send {n} to " + app;

    public static string CopiedNote(int n) => n == 1 ? "Copied to clipboard"
        : $"{n} shots copied to clipboard";

    // What "Print" on the card menu means, and what its header and toast say about it —
    // so the title, the menu and the confirmation cannot disagree about how many pages
    // the printer is about to get.
    public static string PrintTitle(int n) => n <= 1 ? "Print" : $"Print {n} Shots";
    /// <summary>
    /// Titles treat zero as one shot, while the notes word zero as plural.
    /// </summary>
    public static string PdfTitle(int n) => n <= 1 ? "Save as PDF" : $"Save {n} as PDF";
    public static string PdfNote(int n) => n == 1 ? "Saved as PDF" : $"{n} shots saved as PDF";
    public static string PrintJob(int n) => n <= 1 ? "TormeTec" : $"TormeTec {n} shots";

    /// <summary>
    /// The rectangle one picture takes on a page, so the printed picture keeps the
    /// screenshot's own shape rather than being stretched to fill it.
    ///
    /// `paper` is the printer's printable area and `margin` is kept clear of its edge;
    /// the picture is scaled to the largest size that fits, centered across and set at
    /// the top margin.
    /// </summary>
    public static Rct PrintBox(Sz picture, Sz paper, double margin)
    {
        // Floored at 1 so margins wider than the paper still leave a positive area to scale into.
        var w = Math.Max(paper.Width - 2 * margin, 1);
        var h = Math.Max(paper.Height - 2 * margin, 1);
        if (picture.Width <= 0 || picture.Height <= 0) return new Rct(margin, margin, 0, 0);
        // Scale may go above 1, so a small picture is enlarged. A 1920 × 1080 picture in 750 ×
        // 1000 scales by 0.39 to 750 × 422.
        var scale = Math.Min(w / picture.Width, h / picture.Height);
        var size = new Sz(picture.Width * scale, picture.Height * scale);
        return new Rct(margin + (w - size.Width) / 2, margin, size.Width, size.Height);
    }
}

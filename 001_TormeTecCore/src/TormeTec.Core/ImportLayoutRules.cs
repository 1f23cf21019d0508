namespace TormeTec.Core;

/// <summary>
/// Whether an import puts every page on one canvas or each on its own: when the question is
/// asked, what it says, and the pick it remembers (true for one canvas, false for one each,
/// null when nothing is remembered).
/// </summary>
public static class ImportLayoutRules
{
    /// <summary>The remembered pick, from the preference it is stored in.</summary>
    public static bool? Read(string stored) => stored switch
    {
        "one" => true,
        "each" => false,
        _ => null,
    };

    /// <summary>The remembered pick as the preference stores it; empty when there is none.</summary>
    public static string Store(bool? oneCanvas) => oneCanvas switch
    {
        true => "one",
        false => "each",
        null => "",
    };

    /// <summary>Where the layout menu starts: on one canvas only when that is remembered.</summary>
    public static bool Start(bool? remembered) => remembered == true;

    /// <summary>Whether Import asks first: more than one page picked, the menu untouched and
    /// nothing remembered.</summary>
    public static bool Asks(bool touched, bool? remembered, int picked) =>
        picked > 1 && !touched && remembered is null;

    /// <summary>What is remembered after the question: the answer when "Remember my choice" is
    /// ticked, else what was remembered before.</summary>
    public static bool? AfterAnswer(bool? remembered, bool oneCanvas, bool remember) =>
        remember ? oneCanvas : remembered;

    /// <summary>What is remembered after the menu changed: a remembered pick follows the menu;
    /// with none remembered, the menu's setting holds for this import only.</summary>
    public static bool? AfterMenu(bool? remembered, bool oneCanvas) =>
        remembered is null ? null : oneCanvas;

    /// <summary>The importable files among those on the clipboard, or null when there are none.</summary>
    public static List<string>? Pasted(IEnumerable<string> files) =>
        files.Where(ImportKinds.Takes).ToList() is { Count: > 0 } taken ? taken : null;

    /// <summary>The question's window title, such as "How the pages come in".</summary>
    public static string WindowTitle(ImportKind kind) => "How the " + kind.Noun() + "s come in";

    /// <summary>The question, such as "How would you like your 3 pages?".</summary>
    public static string Question(ImportKind kind, int count) => $"How would you like your {kind.Count(count)}?";

    /// <summary>What Back does, for a screen reader.</summary>
    public static string BackHelp(ImportKind kind) => "Back to the " + kind.Noun() + "s, importing nothing";

    public static string OneTitle(ImportKind kind) => kind.AllOne();

    public static string OneDetail(ImportKind kind) =>
        "Side by side on a single canvas, in " + kind.Noun() + " order: one to mark up and share";

    public static string EachTitle(ImportKind kind) => kind.EachOwn();

    public static string EachDetail(ImportKind kind) =>
        "A canvas for every " + kind.Noun() + ", each with its own marks and comments";

    /// <summary>The width over the height of a page in the question's pictures: wide slides and
    /// video frames, portrait A4 pages for the rest.</summary>
    public static double PictureAspect(ImportKind kind) => kind switch
    {
        ImportKind.Slides or ImportKind.Video => 16.0 / 9,
        _ => 210.0 / 297,
    };
}

namespace TormeTec.Core;

/// <summary>
/// Which face a missing-glyph run in the mono family falls back to, per script.
/// </summary>
public static class ScriptFonts
{
    /// <summary>
    /// File is the bundled file name. Every non-null File here is also listed in Files.
    /// </summary>
    public sealed record Face(string Family, bool Bold, string? File)
    {
        /// <summary>Shipped with the app. False means a system face.</summary>
        public bool Bundled => File != null;
    }

    public static readonly Face ArabicBold = new("Readex Pro", true, "ReadexPro-Bold.ttf");
    public static readonly Face ArabicRegular = new("Readex Pro", false, "ReadexPro-Regular.ttf");

    public static readonly Face HebrewBold = new("Rubik", true, "Rubik-Bold.ttf");
    public static readonly Face HebrewRegular = new("Rubik", false, "Rubik-Regular.ttf");

    public static readonly Face ThaiBold = new("IBM Plex Sans Thai", true, "IBMPlexSansThai-Bold.ttf");
    public static readonly Face ThaiRegular = new("IBM Plex Sans Thai", false, "IBMPlexSansThai-Regular.ttf");

    /// <summary>
    /// Japanese and Chinese use system faces only; nothing is bundled for them.
    /// </summary>
    public static readonly Face JapaneseBold = new("Yu Gothic UI", true, null);
    public static readonly Face JapaneseRegular = new("Yu Gothic UI", false, null);
    public static readonly Face KoreanBold = new("Noto Sans KR", true, "NotoSansKR-Bold.ttf");
    public static readonly Face KoreanRegular = new("Malgun Gothic", false, null);
    public static readonly Face ChineseBold = new("Microsoft YaHei UI", true, null);
    public static readonly Face ChineseRegular = new("Microsoft YaHei UI", false, null);

    /// <summary>The bundled font files, by file name.</summary>
    public static readonly string[] Files =
    {
        "ReadexPro-Bold.ttf", "ReadexPro-Regular.ttf", "Rubik-Bold.ttf", "Rubik-Regular.ttf",
        "IBMPlexSansThai-Bold.ttf", "IBMPlexSansThai-Regular.ttf", "NotoSansKR-Bold.ttf",
    };

    /// <summary>The fallback faces in order: Arabic, Hebrew and Thai in the given weight, with Japanese
    /// ahead of them when the text has kana, and Korean or Chinese behind them when it has hangul or
    /// Han without kana.</summary>
    public static IReadOnlyList<Face> Fallbacks(string text, bool bold)
    {
        // Arabic, Hebrew and Thai are always present, whatever the text holds.
        var faces = new List<Face> { bold ? ArabicBold : ArabicRegular, bold ? HebrewBold : HebrewRegular,
                                     bold ? ThaiBold : ThaiRegular };
        // Kana marks the text as Japanese, so the Japanese face is tried before all the others.
        if (TextScript.HasKana(text)) faces.Insert(0, bold ? JapaneseBold : JapaneseRegular);
        // Hangul wins over Han: text with hangul never gets the Chinese face. Text with both kana
        // and hangul gets Japanese first and Korean last. The Korean regular face is a system
        // face, while the bold one is bundled.
        if (TextScript.HasHangul(text)) faces.Add(bold ? KoreanBold : KoreanRegular);
        else if (!TextScript.HasKana(text) && TextScript.HasHan(text)) faces.Add(bold ? ChineseBold : ChineseRegular);
        return faces;
    }

    /// <summary>Whether a code point is in a Hebrew, Arabic, Thai, kana or hangul range.</summary>
    public static bool IsPickedScript(int cp) =>
           (cp is >= 1424 and <= 1535 or >= 1536 and <= 1791 or >= 1872 and <= 1919 or >= 2208 and <= 2303
                  or >= 64285 and <= 65023 or >= 65136 and <= 65279)
            || (cp is >= 3584 and <= 3711)
            || (cp is >= 4352 and <= 4607 or >= 12352 and <= 12543 or >= 44032 and <= 55203 or >= 12784 and <= 12799
                      or >= 12592 and <= 12687 or >= 65382 and <= 65439);

    /// <summary>Whether the family is one of the mono faces that gets a stand-in on macOS.</summary>
    public static bool StandsInForMacMono(string family) =>
        family is "Cascadia Mono" or "Cascadia Code" or "Consolas";
}

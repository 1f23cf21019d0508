/*
 * Classifies text by Unicode code point ranges: the direction of its first letter, and whether it
 * contains Hangul, kana or Han characters.
 */
using System.Text;

namespace TormeTec.Core;

public static class TextScript
{
    public static bool IsRightToLeft(string text)
    {
        // The first alphabetic rune decides the direction. Text with no letters, including empty
        // text, counts as left-to-right.
        foreach (var rune in text.EnumerateRunes())
            if (IsAlphabetic(rune)) return IsRightToLeft(rune.Value);
        return false;
    }

    private static bool IsAlphabetic(Rune r)
    {
        var category = Rune.GetUnicodeCategory(r);
        // Combining marks count only when they fall in a right-to-left range. Marks on Latin
        // letters are passed over, and the letter they sit on decides.
        return Rune.IsLetter(r)
            || category == System.Globalization.UnicodeCategory.LetterNumber
            || category is System.Globalization.UnicodeCategory.NonSpacingMark or System.Globalization.UnicodeCategory.SpacingCombiningMark
                && IsRightToLeft(r.Value);
    }

    private static bool IsRightToLeft(int value) =>
        value is >= 0x0590 and <= 0x08FF or >= 0xFB1D and <= 0xFDFF or >= 0xFE70 and <= 0xFEFF
            or >= 0x10800 and <= 0x10FFF or >= 0x1E800 and <= 0x1EFFF;

    public static bool HasHangul(string text) => text.EnumerateRunes().Any(r => r.Value is
        >= 0x1100 and <= 0x11FF or >= 0x3130 and <= 0x318F or >= 0xAC00 and <= 0xD7A3);

    public static bool HasKana(string text) => text.EnumerateRunes().Any(r => r.Value is
        >= 0x3040 and <= 0x30FF or >= 0x31F0 and <= 0x31FF or >= 0xFF66 and <= 0xFF9F);

    public static bool HasHan(string text) => text.EnumerateRunes().Any(r => r.Value is
        >= 0x3400 and <= 0x4DBF or >= 0x4E00 and <= 0x9FFF or >= 0xF900 and <= 0xFAFF or >= 0x20000 and <= 0x2FA1F);
}

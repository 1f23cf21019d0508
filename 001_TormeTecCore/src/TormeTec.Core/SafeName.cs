namespace TormeTec.Core;

/// <summary>
/// A name is used as a bare path segment, so it must not be able to traverse directories.
/// </summary>
public static class SafeName
{
    public const int IdLimit = 64;
    public const int FileLimit = 80;

    private static bool Plain(string s, int limit)
    {
        if (string.IsNullOrEmpty(s) || s.Length > limit || s is "." or "..") return false;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // Only the first character has to be a letter or digit, so a name can't start with a
            // dot or a dash; slashes never pass.
            bool mark = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')
                        || (i > 0 && (c is '-' or '.' or '_'));
            if (!mark) return false;
        }
        return true;
    }

    public static bool Id(string s) => Plain(s, IdLimit);
    public static bool File(string s) => Plain(s, FileLimit);
}

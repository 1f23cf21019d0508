using System.Text;

namespace TormeTec.Core;

/// <summary>
/// The end of the app's log as a report carries it: at most so many bytes of UTF-8, starting on a
/// whole line.
/// </summary>
public static class LogText
{
    /// <summary>
    /// The last <paramref name="maxBytes"/> bytes of <paramref name="text"/> or fewer, cut after a line
    /// break so the first line is a whole one. Text that already fits comes back as it is.
    /// </summary>
    public static string Tail(string text, int maxBytes)
    {
        if (string.IsNullOrEmpty(text) || maxBytes <= 0) return "";
        if (Encoding.UTF8.GetByteCount(text) <= maxBytes) return text;

        // Walk back from the end while the characters still fit, never splitting a surrogate pair.
        var used = 0;
        var start = text.Length;
        while (start > 0)
        {
            var step = start >= 2 && char.IsLowSurrogate(text[start - 1]) && char.IsHighSurrogate(text[start - 2]) ? 2 : 1;
            var bytes = Encoding.UTF8.GetByteCount(text.AsSpan(start - step, step));
            if (used + bytes > maxBytes) break;
            used += bytes;
            start -= step;
        }
        var tail = text[start..];
        // The cut fell inside a line unless it fell just after a break: that part-line goes.
        if (start > 0 && text[start - 1] != '\n')
        {
            var newline = tail.IndexOf('\n');
            tail = newline < 0 ? "" : tail[(newline + 1)..];
        }
        return tail;
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace TormeTec.Core;

// Words for shared work: the labels, lines and lookups the views share, so they never
// say different things about the same state.
public static class SharedWords
{
    public static readonly SharedWork.StatusFilter[] Filters =
    [
        SharedWork.StatusFilter.Open,
        SharedWork.StatusFilter.NeedsMe,
        SharedWork.StatusFilter.Fixed,
        SharedWork.StatusFilter.Done,
        SharedWork.StatusFilter.All
    ];

    // The order a shot moves through.
    public static readonly SharedWork.Status[] Statuses =
    [
        SharedWork.Status.New, SharedWork.Status.Progress, SharedWork.Status.Needs,
        SharedWork.Status.Fixed, SharedWork.Status.Done, SharedWork.Status.WontFix
    ];

    public static readonly SharedWork.Follow[] Follows =
    [
        SharedWork.Follow.All, SharedWork.Follow.Mine, SharedWork.Follow.None
    ];

    /// <summary>
    /// Any value without its own case reads "All".
    /// </summary>
    public static string Title(this SharedWork.StatusFilter f) => f switch
    {
        SharedWork.StatusFilter.Open => "Open",
        SharedWork.StatusFilter.NeedsMe => "Needs me",
        SharedWork.StatusFilter.Fixed => "Fixed",
        SharedWork.StatusFilter.Done => "Done",
        _ => "All",
    };

    // What is written down for each filter.
    public static string Raw(this SharedWork.StatusFilter f) => f switch
    {
        SharedWork.StatusFilter.NeedsMe => "needsMe",
        SharedWork.StatusFilter.Fixed => "fixed",
        SharedWork.StatusFilter.Done => "done",
        SharedWork.StatusFilter.Open => "open",
        _ => "all",
    };

    // What was written down: null for anything else, so nothing returns to a view it does
    // not know.
    public static SharedWork.StatusFilter? ReadFilter(string raw) => raw switch
    {
        "open" => SharedWork.StatusFilter.Open,
        "needsMe" => SharedWork.StatusFilter.NeedsMe,
        "fixed" => SharedWork.StatusFilter.Fixed,
        "done" => SharedWork.StatusFilter.Done,
        "all" => SharedWork.StatusFilter.All,
        _ => null,
    };

    /// <summary>
    /// Mine, and any value without its own case, reads "Mentions and My Shots".
    /// </summary>
    public static string Title(this SharedWork.Follow f) => f switch
    {
        SharedWork.Follow.All => "Everything",
        SharedWork.Follow.None => "Nothing",
        _ => "Mentions and My Shots",
    };

    /// <summary>
    /// Any value without its own case is written as "mine".
    /// </summary>
    public static string Raw(this SharedWork.Follow f) => f switch
    {
        SharedWork.Follow.All => "all",
        SharedWork.Follow.None => "none",
        _ => "mine",
    };

    // The pill colour per status, as 0xRRGGBB.
    public static uint Rgb(this SharedWork.Status s) => s switch
    {
        SharedWork.Status.Progress => 0x0A7DFF,
        SharedWork.Status.Needs => 0xE8820D,
        SharedWork.Status.Fixed or SharedWork.Status.Done => 0x2E9E52,
        _ => 0x8F8F94, // New and Won't fix
    };

    // One rule for which pills are outlined rather than filled.
    // Only fixed is outlined: you have fixed it, but it needs someone else to confirm.
    public static bool Outlined(this SharedWork.Status s) => s == SharedWork.Status.Fixed;

    // Notices show someone's first name.
    public static string FirstName(string name, string email)
    {
        var who = name.Length == 0 ? email : name;
        // Falls back to the whole string when it is empty or only spaces; "Ana Lima" gives "Ana".
        return who.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? who;
    }

    // One line for an activity row, with "You" where the actor is you.
    public static string ActivityLine(string kind, string by, string? name, string? you,
        int? n, string? text, string? to, IReadOnlyList<string>? mentions = null)
    {
        // "You" only when the actor's account equals yours; a missing name reads "Someone".
        var who = by == you ? "You" : (name ?? "Someone");
        switch (kind)
        {
            // A missing count reads as one shot.
            case "added": return (n ?? 1) == 1 ? who + " added a shot" : who + $" added {n ?? 1} shots";
            case "commented":
                var said = text ?? "";
                var tagged = you != null && mentions != null && mentions.Contains(you);
                // Quotes at most the first 80 characters, with no mark that the text was cut.
                return $"{who} {(tagged ? "tagged you" : "commented")}: “{(said.Length > 80 ? said[..80] : said)}”";
            case "joined": return who + " joined";
            case "left": return who + " left";
            case "removed": return who + " was removed";
            case "deleted": return who + " deleted a shot";
            case "renamed": return who + " renamed the project";
            case "created": return who + " made the project";
            case "status": return who + " marked a shot " + SharedWork.Title(SharedWork.ReadStatus(text));
            case "assigned":
                // text carries the assignee's name.
                var whose = to == you ? "you" : (text?.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()
                                                 ?? "someone");
                return who + " assigned " + whose + " a shot";
            default: return who + " changed something";
        }
    }

    // The title and the body of a notice for an event from someone else. `now` words a tag
    // as just having happened.
    public static (string Title, string Body) NoticeLines(SharedWork.EventKind kind, string who,
        string text, bool mentionsMe, bool yours, bool assignedToMe, string? assigneeName,
        bool now = false)
    {
        // The body quotes at most the first 180 characters.
        var said = "“" + (text.Length > 180 ? text[..180] : text) + "”";
        switch (kind)
        {
            case SharedWork.EventKind.Comment:
                if (mentionsMe) return (now ? who + " just tagged you" : who + " tagged you", said);
                return (yours ? who + " replied on your shot" : who + " commented", said);
            case SharedWork.EventKind.Status:
                // For a status change, text is the status as worded; the body stays empty.
                return ($"{who} marked {(yours ? "your" : "a")} shot {text}", "");
            case SharedWork.EventKind.Assigned:
                // A missing assignee name reads "someone".
                return (who + " assigned " + (assignedToMe ? "you" : assigneeName ?? "someone") + " a shot", "");
            default:
                return (who + " added a shot", "");
        }
    }

    // How old a stamp is, in round numbers.
    public static string Ago(string iso, DateTime nowUtc)
    {
        // A stamp without an offset is read as UTC and kept in UTC, so it subtracts cleanly from
        // nowUtc. An unreadable stamp shows nothing.
        if (!DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal
            | System.Globalization.DateTimeStyles.AssumeUniversal,
            out var then))
            return "";
        var s = (nowUtc - then).TotalSeconds;
        // A stamp later than now also falls here and reads "now".
        if (s < 60) return "now";
        // Counts round down: 119 seconds is "1 m", 7199 seconds is "1 h".
        if (s < 3600) return $"{(int)(s / 60)} m";
        if (s < 86400) return $"{(int)(s / 3600)} h";
        // Anything from 24 up to 48 hours is "yesterday"; 48 hours is "2 days ago".
        var days = (int)(s / 86400);
        return days == 1 ? "yesterday" : $"{days} days ago";
    }

    // Where each @word in a comment starts and how long it is.
    public static List<(int At, int Len)> MentionRuns(string text)
    {
        var runs = new List<(int, int)>();
        for (var i = 0; i < text.Length; i++)
        {
            // An @ straight after a letter or digit is part of a word, such as an email address,
            // and starts no run.
            if (text[i] != '@' || (i > 0 && char.IsLetterOrDigit(text[i - 1]))) continue;
            var j = i + 1;
            while (j < text.Length && (char.IsLetterOrDigit(text[j])
                                       || text[j] is '-' or '.' or '_')) j++;
            // The run counts the @ itself and any trailing dot: in "hi @ann." it is (3, 5).
            if (j > i + 1) runs.Add((i, j - i));
            // Resume at j so characters already read into a run are not scanned again; a lone @
            // adds nothing and moves on by one.
            i = j - 1;
        }
        return runs;
    }

    public static List<SharedWork.Person> Suggestions(string reply,
        IReadOnlyList<SharedWork.Person> people, string me)
    {
        var t = SharedWork.TypingMention(reply);
        if (t == null) return [];
        var low = t.ToLowerInvariant();
        return people
            .Where(p => p.Acct != me)
            .Where(p => low.Length == 0 || p.Handle.ToLowerInvariant().StartsWith(low, StringComparison.Ordinal)
                || p.Name.ToLowerInvariant().StartsWith(low, StringComparison.Ordinal)
                || p.Email.ToLowerInvariant().StartsWith(low, StringComparison.Ordinal))
            .Take(5)
            .ToList();
    }

    // What a delete has to be typed against: the name itself, with spaces and tabs trimmed.
    public static bool DeleteNameMatches(string typed, string name) => typed.Trim(' ', '\t') == name;

    // The question, and the consequence under it, for one project.
    public static (string Heading, string Detail) DeleteQuestion(string name) =>
        ($"Delete {name} for everyone?",
            "Everyone in it loses it. You can bring it back within 30 days. Type the project’s name to delete it.");

    // The popup for a mention someone is part way through: at most six people the @word
    // before the caret starts. Nothing once the word already names exactly one person.
    public static List<SharedWork.Person> CanvasMentions(string beforeCaret,
        IReadOnlyList<SharedWork.Person> people, string me)
    {
        if (people.Count == 0) return [];
        if (SharedWork.TypingMention(beforeCaret) is not { } word) return [];
        var t = word.ToLowerInvariant();
        var hits = people
            .Where(p => p.Acct != me)
            .Where(p => t.Length == 0 || p.Handle.ToLowerInvariant().StartsWith(t, StringComparison.Ordinal)
                || p.Email.ToLowerInvariant().StartsWith(t, StringComparison.Ordinal)
                || p.Name.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Any(w => w.StartsWith(t, StringComparison.Ordinal)))
            .Take(6).ToList();
        // Hide the popup once the word is exactly the one hit's handle, so a finished mention does
        // not keep offering itself.
        return hits.Count == 1 && hits[0].Handle.ToLowerInvariant() == t ? [] : hits;
    }

    // The person a tag names, settled against this copy of the list. Null when nobody here
    // matches or there is nobody in here.
    public static SharedWork.Person? PersonNamed(string tag, IReadOnlyList<SharedWork.Person> people)
    {
        if (people.Count == 0) return null;
        var acct = SharedWork.Mentions(tag, people).FirstOrDefault();
        // Only the first account the tag resolves to is used.
        return acct == null ? null : people.FirstOrDefault(p => p.Acct == acct);
    }

    // The people a comment names, one per person however often, in the order they appear.
    public static List<SharedWork.Person> Mentioned(string text, IReadOnlyList<SharedWork.Person> people)
    {
        var mentioned = new List<SharedWork.Person>();
        foreach (var tag in CommentTags.Tags(text))
        {
            if (tag.Mark != '@') continue;
            var p = PersonNamed(tag.Text, people);
            // A person named twice keeps the place of the first naming.
            if (p != null && !mentioned.Contains(p)) mentioned.Add(p);
        }
        return mentioned;
    }

    // The tooltip for the people a comment names: handle, name and email for each. Null
    // where nobody was named.
    public static string? MentionTip(IReadOnlyList<SharedWork.Person> mentioned) => mentioned.Count == 0 ? null
            : string.Join("\n", mentioned.Select(p => "@" + p.Handle + ": " +
                (p.Name.Length == 0 ? p.Email : p.Name + " <" + p.Email + ">")));

    // Everyone a comment names who has not yet been told, leaving out yourself.
    public static List<string> ToTell(string text, IReadOnlyList<SharedWork.Person> people, string me,
        IReadOnlyList<string> told) =>
        SharedWork.Mentions(text, people).Where(a => a != me && !told.Contains(a)).ToList();
}

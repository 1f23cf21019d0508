using System;
using System.Collections.Generic;
using System.Linq;

namespace TormeTec.Core;

/// <summary>
/// Shared work on a project's shots: where a shot stands and who works on it, which shots the
/// rail lets through, what a member follows, and the @-mentions that name people in a comment.
/// Pure rules; the wording for each lives in <see cref="SharedWords"/>.
/// </summary>
public static class SharedWork
{
    /// <summary>Where a shot stands, in the order it moves through.</summary>
    public enum Status { New, Progress, Needs, Fixed, Done, WontFix }

    /// <summary>Which shots the rail lists by where they stand: Open is New, In progress and Needs you.</summary>
    public enum StatusFilter { Open, NeedsMe, Fixed, Done, All }

    /// <summary>What a member is told about a project: everything, mentions and their own shots, or nothing.</summary>
    public enum Follow { All, Mine, None }

    /// <summary>What someone else did that a notice tells.</summary>
    public enum EventKind { Added, Comment, Status, Assigned }

    /// <summary>A shot's work: where it stands, who it is assigned to (null for nobody), and who added it.</summary>
    public sealed record Shot(Status Status, string? Assignee, string? By);

    /// <summary>Someone a comment can name: their account, name, email and picture address.</summary>
    public sealed record Person(string Acct, string Name, string Email, string Picture)
    {
        /// <summary>
        /// What follows the @ that names them: the first word of their name, else their email's
        /// local part, else their account — only the characters a tag can hold.
        /// </summary>
        public string Handle =>
            Tagged(Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "") is { Length: > 0 } first ? first
            : Tagged(Local(Email)) is { Length: > 0 } local ? local
            : Acct;
    }

    /// <summary>The status as a person reads it.</summary>
    public static string Title(this Status s) => s switch
    {
        Status.Progress => "In progress",
        Status.Needs => "Needs you",
        Status.Fixed => "Fixed",
        Status.Done => "Done",
        Status.WontFix => "Won’t fix",
        _ => "New",
    };

    /// <summary>The status as the server writes it.</summary>
    public static string Raw(this Status s) => s switch
    {
        Status.Progress => "progress",
        Status.Needs => "needs",
        Status.Fixed => "fixed",
        Status.Done => "done",
        Status.WontFix => "wontFix",
        _ => "new",
    };

    /// <summary>What the server wrote; New for nothing or for a word this build does not know.</summary>
    public static Status ReadStatus(string? raw) => raw switch
    {
        "progress" => Status.Progress,
        "needs" => Status.Needs,
        "fixed" => Status.Fixed,
        "done" => Status.Done,
        "wontFix" => Status.WontFix,
        _ => Status.New,
    };

    /// <summary>A member's follow as the server keeps it: "all" or "none", and Mine for anything else.</summary>
    public static Follow ReadFollow(string? raw) => raw switch
    {
        "all" => Follow.All,
        "none" => Follow.None,
        _ => Follow.Mine,
    };

    /// <summary>
    /// Whether a shot waits on <paramref name="me"/>: not closed, and assigned to me — or marked
    /// Needs you with nobody on it, on a shot I added.
    /// </summary>
    public static bool NeedsMe(Shot shot, string? me) =>
        me != null && shot.Status is not (Status.Done or Status.WontFix)
        && (shot.Assignee == me || (shot.Assignee == null && shot.Status == Status.Needs && shot.By == me));

    /// <summary>Whether the status filter lets a shot through; Done takes the shots that won’t be fixed too.</summary>
    public static bool Matches(StatusFilter filter, Shot shot, string? me) => filter switch
    {
        StatusFilter.Open => shot.Status is Status.New or Status.Progress or Status.Needs,
        StatusFilter.NeedsMe => NeedsMe(shot, me),
        StatusFilter.Fixed => shot.Status == Status.Fixed,
        StatusFilter.Done => shot.Status is Status.Done or Status.WontFix,
        _ => true,
    };

    /// <summary>Whether the whose-shots filter lets a shot through: everyone's for null, else only that account's.</summary>
    public static bool WhoMatches(Shot shot, string? whose) => whose == null || shot.By == whose;

    /// <summary>
    /// The accounts the @-tags of <paramref name="text"/> name, once each, in the order they first
    /// appear: a tag names the first person whose handle it is, else whose email starts with it
    /// before the @. Tags that name nobody here are left out.
    /// </summary>
    public static List<string> Mentions(string text, IReadOnlyList<Person> people)
    {
        var named = new List<string>();
        foreach (var tag in CommentTags.Tags(text))
        {
            if (tag.Mark != '@') continue;
            var word = tag.Text[1..];
            var p = people.FirstOrDefault(p => string.Equals(p.Handle, word, StringComparison.OrdinalIgnoreCase))
                ?? people.FirstOrDefault(p => string.Equals(Local(p.Email), word, StringComparison.OrdinalIgnoreCase));
            if (p != null && !named.Contains(p.Acct)) named.Add(p.Acct);
        }
        return named;
    }

    /// <summary>
    /// Who can be named on a feedback shot: only the team mentions, and then the shot's sender
    /// first and whoever has commented on it after, never yourself. A sender names nobody.
    /// </summary>
    public static List<Person> FeedbackMentions(Person? by, List<Person> commenters, string me, bool admin)
    {
        if (!admin) return [];
        var all = by is null ? commenters : [by, .. commenters];
        return all.Where(p => p.Acct != me).DistinctBy(p => p.Acct).ToList();
    }

    /// <summary>
    /// The @word being typed at the end of <paramref name="beforeCaret"/>, without its @ (empty
    /// right after the @), or null when the caret is not in one.
    /// </summary>
    public static string? TypingMention(string beforeCaret)
    {
        var j = beforeCaret.Length;
        while (j > 0 && IsTagChar(beforeCaret[j - 1])) j--;
        if (j == 0 || beforeCaret[j - 1] != '@') return null;
        if (j > 1 && (char.IsLetterOrDigit(beforeCaret[j - 2]) || beforeCaret[j - 2] is '@' or '_')) return null;
        return beforeCaret[j..];
    }

    /// <summary>
    /// The text with the @word being typed finished as <paramref name="picked"/>'s handle and a
    /// space; with none being typed, the mention is put at the end.
    /// </summary>
    public static string Complete(string text, Person picked)
    {
        var tag = "@" + picked.Handle + " ";
        if (TypingMention(text) is { } word) return text[..^(word.Length + 1)] + tag;
        return text + (text.Length == 0 || char.IsWhiteSpace(text[^1]) ? "" : " ") + tag;
    }

    private static bool IsTagChar(char c) => char.IsLetterOrDigit(c) || c is '-' or '.' or '_';

    private static string Local(string email) => email.Split('@')[0];

    /// <summary>Only what a tag can hold, starting and ending on a letter, digit or underscore.</summary>
    private static string Tagged(string word) =>
        new string(word.Where(IsTagChar).ToArray()).Trim('.', '-');
}

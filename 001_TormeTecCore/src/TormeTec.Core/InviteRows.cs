using System.Text.RegularExpressions;

namespace TormeTec.Core;

/// <summary>
/// Parsing what was typed in an invite: one row name and email.
/// </summary>
/// <remarks>
/// Shared with the web client so both accept the same paste. Pinned to
/// inviteRows.test.ts.
/// </remarks>
public static class InviteRows
{
    public const string NotAnEmail = "That doesn’t look like an email address";

    /// <summary>What a row with a name but no email is asked for.</summary>
    /// <remarks>Prefixed with the name that was typed rather than naming the row,
    /// which people count differently.</remarks>
    public static string NoEmail(string name) => $"Add {name}’s email";

    public sealed record Row(string Name = "", string Email = "");

    /// <summary>Someone to invite, and what to call them.</summary>
    public sealed record Invitee(string Name, string Email);

    public sealed class Parsed
    {
        public List<Invitee> Invitees { get; } = [];
        public Dictionary<int, string> Problems { get; } = [];
        public bool Ok => Problems.Count == 0;
    }

    /// <summary>
    /// Needs a dot and a letters-only ending of two or more after the @. The \z, unlike $, refuses
    /// a trailing newline.
    /// </summary>
    private static readonly Regex Email = new(
        @"^[^\s@<>,;]+@[^\s@<>,;]+\.[A-Za-z]{2,}\z", RegexOptions.CultureInvariant);

    public static Parsed Parse(IReadOnlyList<Row> rows)
    {
        var parsed = new Parsed();
        var seen = new HashSet<string>();
        for (var i = 0; i < rows.Count; i++)
        {
            var name = rows[i].Name.Trim();
            var email = rows[i].Email.Trim();

            // The email box is tried first, so an address-book paste there wins over one in the
            // name box. Only the first paste found is used.
            foreach (var paste in new[] { email, name })
            {
                if (NameAndAddress(paste) is not var (pastedName, pastedAddress)) continue;
                // A typed name is kept. It is replaced only when it was blank or was itself the
                // whole pasted text.
                if (name.Length == 0 || name == paste) name = pastedName;
                email = pastedAddress;
                break;
            }
            email = email.Trim('<', '>', '"', '\'', ' ').ToLowerInvariant();

            // A fully blank row is skipped without a problem, but the index still counts it, so
            // Problems keys stay the caller's row numbers.
            if (name.Length == 0 && email.Length == 0) continue;
            // An address already seen is dropped silently. The first row's name is kept and the
            // duplicate is not reported.
            if (email.Length == 0) parsed.Problems[i] = NoEmail(name);
            else if (!IsEmail(email)) parsed.Problems[i] = NotAnEmail;
            else if (seen.Add(email)) parsed.Invitees.Add(new Invitee(name, email));
        }
        return parsed;
    }

    public static bool IsEmail(string s) => Email.IsMatch(s);

    public enum Field { Name, Email }

    /// <summary>The same row with its two fields exchanged, or null when that isn’t what was done.</summary>
    /// <remarks>
    /// A swap is only called a swap when it would have to be made to save, and the other
    /// field would otherwise be thrown away. A name into the email box already saves as a
    /// name, and such a row is never marked wrong, so there is nothing to undo; undoing it
    /// anyway would empty the email box that was typed a moment ago. Naming a row and then
    /// typing its email belongs to no field, and isn’t a swap either.
    /// </remarks>
    public static Row? Unswapped(Row row, Field left)
    {
        var name = row.Name.Trim();
        var email = row.Email.Trim();
        if (left == Field.Name)
            return IsEmail(name) && !IsEmail(email) ? new Row(email, name) : null;

        // The email box counts as swapped only when it holds text with no @ and the name box is
        // empty or an address. For example, ("", "Wendy") becomes ("Wendy", "").
        return email.Length == 0 || email.Contains('@') || name.Length > 0 && !IsEmail(name) ? null : new Row(email, name);
    }

    /// <summary>"Wendy Smith &lt;wendy@example.com&gt;" as people paste it from their address book.</summary>
    private static (string Name, string Email)? NameAndAddress(string s)
    {
        // The last bracket pair is used, so a name that itself contains '<' still finds the
        // address.
        var open = s.LastIndexOf('<');
        var close = s.LastIndexOf('>');
        if (open < 0 || close < 0 || open >= close) return null;
        var address = s[(open + 1)..close].Trim();
        if (!IsEmail(address)) return null;
        return (s[..open].Trim().Trim('"', '\'', ' ').Trim(), address);
    }

    /// <summary>"wendy@example.com" to "Wendy", for the note when the name is left blank.</summary>
    public static string GuessName(string email)
    {
        var local = email.Split('@', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? email;
        var word = local.Split(['.', '-', '_', '+'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? local;
        return word.Length == 0 ? word : char.ToUpperInvariant(word[0]) + word[1..];
    }

    /// <summary>"A, B and C", for saying who was invited in one breath.</summary>
    public static string? People(IReadOnlyList<string> names) => names.Count switch
    {
        0 => null,
        1 => names[0],
        _ => $"{string.Join(", ", names.Take(names.Count - 1))} and {names[^1]}"
    };
}

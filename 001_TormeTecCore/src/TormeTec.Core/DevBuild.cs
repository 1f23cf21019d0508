using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace TormeTec.Core;

using Commit = DevBuildReport.Commit;

/// <summary>
/// Whether this copy is the newest code, and what this PC cannot do about it.
/// </summary>
public sealed record DevBuildReport(
    DevBuildInfo.State State,
    string Title,
    string Subtitle,
    IReadOnlyList<(string Fact, string Value)> Facts,
    IReadOnlyList<string> Missing,
    int MissingCount,
    string? HowTo,
    int ButterStage)
{
    public const string ItemTitle = "Check for Newest Build…";
    public const string ItemTip = "Compares this development build with the newest code on origin/windows, as the Mac last saw it; scripts/windows/vm.sh builds the newest.";

    /// <summary>One commit of the log: its hash, whether it changes the app, and its subject.</summary>
    public sealed record Commit(string Hash, bool App, string Subject);

    /// <summary>
    /// Newest commits, newest first. After a first line that is not a commit, each line
    /// holds a hash, "A" when the commit changes the app or "-" when not, and the subject.
    /// Lines of any other shape are skipped.
    /// </summary>
    public static IReadOnlyList<Commit> ParseLog(string text)
    {
        // Blank lines go first, then the first remaining line is skipped as the header.
        var lines = (text ?? "").Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0).Skip(1);
        var commits = new List<Commit>();
        foreach (var line in lines)
        {
            var parts = line.Trim().Split(' ', 3);
            // A hash needs at least seven hex digits and a flag of "A" or "-". The subject may be
            // missing and then becomes "".
            if (parts.Length < 2 || parts[0].Length < 7 || !parts[0].All(Uri.IsHexDigit) || parts[1] is not ("A" or "-"))
            {
                continue;
            }
            commits.Add(new Commit(parts[0], parts[1] == "A", parts.Length > 2 ? parts[2].Trim() : ""));
        }
        return commits;
    }

    /// <summary>The subject up to the first "; ", without a closing full stop.</summary>
    public static string Short(string subject)
    {
        // For example, "Fix tile size.; tidy" gives "Fix tile size".
        var s = subject.Split("; ")[0].Trim();
        return s.EndsWith('.') ? s[..^1] : s;
    }

    /// <summary>
    /// Two abbreviations of different lengths name the same commit when they
    /// agree over the shorter length, which must be at least seven characters.
    /// </summary>
    private static bool Same(string a, string b)
    {
        var n = Math.Min(a.Length, b.Length);
        // Case is ignored, so "abc1234" and "ABC1234ef" match; anything shorter than seven never
        // matches.
        return n >= 7 && string.Equals(a[..n], b[..n], StringComparison.OrdinalIgnoreCase);
    }

    public static DevBuildReport From(DevBuildInfo info, DevBuildInfo.Newest? newest, IReadOnlyList<Commit> log, DateTimeOffset now)
    {
        var state = info.Compare(newest);
        // This is -1 when this copy's commit is not in the log, as on a branch or with older code.
        var at = log.ToList().FindIndex(c => Same(c.Hash, info.Commit));
        // The log is newest first, so the commits before this copy's are the missing ones. Only
        // app changes count, and nothing counts when the commit was not found.
        var ahead = at < 0 ? new List<string>() : log.Take(at).Where(c => c.App).Select(c => Short(c.Subject)).ToList();

        var title = state switch
        {
            DevBuildInfo.State.Latest => "You have the newest build",
            DevBuildInfo.State.Behind => at >= 0 && ahead.Count == 0
                ? "The app is the same as on GitHub"
                : "Newer code is on GitHub",
            _ => "Newest code not known yet",
        };
        var name = newest?.Ref ?? "origin/windows";
        var subtitle = state switch
        {
            DevBuildInfo.State.Latest => info.Edited
                ? $"This copy of TormeTec™ is built from the newest code on {name}, with changes not committed yet."
                : $"This copy of TormeTec™ is built from the newest code on {name}.",
            DevBuildInfo.State.Behind when at >= 0 => ahead.Count switch
            {
                0 => "Only website and tooling changes since this copy; the app is the same.",
                1 => "One app change is not in this copy yet.",
                var n => $"{n} app changes are not in this copy yet.",
            },
            DevBuildInfo.State.Behind => log.Count == 0
                ? $"This copy is built from {info.Commit}; {name} is at {Hash(newest!.Commit)}."
                : $"This copy is built from {info.Commit}, which is not among {name}'s newest commits: a branch, or older code.",
            _ => "The Mac tells this PC the newest code when it builds here: scripts/windows/vm.sh newest does it on its own.",
        };

        var facts = new List<(string Fact, string Value)>();
        // Branch and build time are left out when unknown, and the pieces present are joined with
        // " · ".
        facts.Add(("This copy", string.Join(" · ", new[]
        {
            info.Commit + (info.Edited ? " (edited)" : ""),
            info.Branch is null ? null : "on " + info.Branch,
            info.BuiltAt is { } at2 ? "built " + DevBuildInfo.Ago(now - at2) : null,
        }.Where(s => s is not null))));
        if (newest is not null)
        {
            facts.Add(("On GitHub", name + " at " + Hash(newest.Commit)));
            if (log.FirstOrDefault(c => c.App) is { } near)
            {
                facts.Add(("Newest in app", Short(near.Subject)));
            }
            facts.Add(("Checked", DevBuildInfo.Ago(now - newest.CheckedAt) + ", by the Mac"));
        }
        else
        {
            facts.Add(("Checked", "not yet"));
        }

        var how = state == DevBuildInfo.State.Latest
            ? null
            : "This PC has no git and cannot reach the private repository, so it cannot rebuild itself: scripts/windows/vm.sh on the Mac builds the newest code here.";
        // When behind, the cap grows with the missing changes up to six: 2 missing gives 5. Behind
        // with the commit not found gives 6, and any other state gives 3.
        var cap = state == DevBuildInfo.State.Behind ? Math.Min(3 + (at >= 0 ? ahead.Count : 3), 6) : 3;

        // Only three subjects are listed; MissingCount keeps the full number for More.
        return new DevBuildReport(state, title, subtitle, facts, [.. ahead.Take(3)], ahead.Count, how, cap);
    }

    /// <summary>
    /// A hash shorter than seven characters comes back whole.
    /// </summary>
    private static string Hash(string h) => h[..Math.Min(7, h.Length)];

    /// <summary>
    /// With 5 missing and 3 listed, this gives "and 2 more".
    /// </summary>
    public string? More => MissingCount <= 3 ? null : $"and {MissingCount - 3} more";
}

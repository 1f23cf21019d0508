using System.Globalization;
using System.IO;
using System.Reflection;
using TormeTec.Core;

namespace TormeTec.App;

/// What this build says about itself: a release shows its version and the day it was made; a
/// development build (one whose metadata names its commit) says so, with the commit, how old it is,
/// and whether it is the newest code, as the Mac last told this PC in <see cref="NewestFile"/>.
internal static class DevBuild
{
    /// The app's name, in window titles and on the About page.
    public const string AppName = "TormeTec";

    /// The build's metadata: BSCommit, BSBranch and BSBuildDate, as the build wrote them.
    private static readonly IReadOnlyDictionary<string, string> Metadata =
        typeof(DevBuild).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Where(a => a.Value is not null)
            .GroupBy(a => a.Key, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Last().Value!, StringComparer.Ordinal);

    /// This build's commit, branch and time; null for a release.
    public static DevBuildInfo? Info { get; } = DevBuildInfo.From(Metadata);

    /// The day the build was made, yyyy-MM-dd; null when the build did not write it.
    public static string? BuildDay =>
        Metadata.TryGetValue(DevBuildInfo.DateKey, out var date)
        && DateTimeOffset.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
            ? at.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;

    /// The release a development build comes after.
    public static string After => App.Version;

    /// Where the Mac writes the newest commit of the branch, then its log (scripts/windows/vm.sh).
    public static string NewestFile { get; set; } = Path.Combine(AppLog.Folder, "dev-newest.txt");

    /// The file's text; null when the Mac has not written it.
    internal static string? ReadNewestText()
    {
        try { return File.Exists(NewestFile) ? File.ReadAllText(NewestFile) : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// The newest commit as the Mac last saw it; null when it has not said.
    public static DevBuildInfo.Newest? ReadNewest() => DevBuildInfo.ParseNewest(ReadNewestText());

    /// "Version 1.4.22 · November 26, 2026" for a release, "Development build (after 1.4.22)" for a dev build.
    public static string VersionText(DevBuildInfo? info)
    {
        if (info is not null) return "Development build (after " + After + ")";
        var day = BuildDay is { } d && DateTime.TryParseExact(d, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var when)
            ? " · " + when.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture) : "";
        return "Version " + App.Version + day;
    }

    /// This build's line, now.
    public static string Line() => Line(Info, Info is null ? null : ReadNewest(), DateTimeOffset.Now);

    /// The version text, and for a dev build its commit, age and how it stands against the newest.
    public static string Line(DevBuildInfo? info, DevBuildInfo.Newest? newest, DateTimeOffset now) =>
        VersionText(info) + (info?.Note(newest, now) ?? "");

    /// The dot beside the line: green on the newest code, red behind it, grey when unknown; none for a release.
    public static (byte R, byte G, byte B)? Dot(DevBuildInfo? info, DevBuildInfo.Newest? newest) => info?.Compare(newest) switch
    {
        null => null,
        DevBuildInfo.State.Latest => (52, 199, 89),
        DevBuildInfo.State.Behind => (255, 59, 48),
        _ => (142, 142, 147),
    };
}

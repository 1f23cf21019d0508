using System.Text.Json.Nodes;

namespace TormeTec.Core;

/// <summary>
/// The anonymous usage statistics, when the person shares them: how many times each counted thing was
/// done since the last send, the app's and Windows' versions, and a random id. Never a screenshot, a
/// name or a path.
/// </summary>
public static class UsageStats
{
    /// <summary>How long counts gather before they are sent.</summary>
    public static readonly TimeSpan Period = TimeSpan.FromDays(1);

    /// <summary>
    /// Windows' version as people know it, with a ".0" after it as the statistics spell versions:
    /// Windows 11 still calls itself 10.0, and is told apart by its build, 22000 and later.
    /// </summary>
    public static string WindowsVersion(int major, int minor, int build) =>
        major == 10 && minor == 0 && build >= 22000 ? "11.0" : $"{major}.{minor}";

    /// <summary>Whether the counts are due to go: something was counted, and a period has passed since the last send.</summary>
    public static bool Due(IReadOnlyDictionary<string, int> counts, DateTimeOffset? lastSent, DateTimeOffset now) =>
        counts.Values.Any(n => n > 0) && (lastSent is not { } at || now - at >= Period);

    /// <summary>
    /// The request: <c>{"id":"…","app":"…","os":"11.0","platform":"windows","since":"…","counts":{"capture":3,…}}</c>,
    /// the counts in name order, zeros left out.
    /// </summary>
    public static string Body(string id, string appVersion, string windowsVersion, DateTimeOffset? since,
        IReadOnlyDictionary<string, int> counts)
    {
        var o = new JsonObject
        {
            ["id"] = id,
            ["app"] = appVersion,
            ["os"] = windowsVersion,
            ["platform"] = "windows",
            ["counts"] = new JsonObject(counts.Where(p => p.Value > 0).OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => KeyValuePair.Create(p.Key, (JsonNode?)p.Value))),
        };
        if (since is { } at) o["since"] = Report.Iso(at);
        return o.ToJsonString();
    }
}

namespace TormeTec.Core;

/// <summary>The tormetec:// links: the command Windows runs for one, and what a link asks for. Only the links this
/// version knows are read; any other is nothing, so a page cannot make the app do what it never offered.</summary>
public static class AppLinkRules
{
    const string Scheme = "tormetec";

    /// <summary>What a link asks for.</summary>
    public enum Kind
    {
        /// <summary>Back from the plan pages: tormetec://plan/&lt;step&gt;, the step in <see cref="Link.Code"/>.</summary>
        Plan,

        /// <summary>Show the sign-in card: tormetec://sign-in-card.</summary>
        SignInCard,

        /// <summary>Join a shared project: tormetec://join/&lt;code&gt;, the invitation's code in <see cref="Link.Code"/>.</summary>
        Join,
    }

    /// <summary>A link this version knows: what it asks for, and the step it names where it names one.</summary>
    public sealed record Link(Kind Kind, string? Code = null);

    /// <summary>The steps the plan pages hand back: a checkout finished, and the billing portal left.</summary>
    static readonly string[] PlanSteps = ["done", "portal-done"];

    /// <summary>The scheme's shell\open\command: the exe, quoted, then the link as Windows passes it.</summary>
    public static string Command(string exePath) => $"\"{exePath}\" \"%1\"";

    /// <summary>What a link asks for, or null when it is not a tormetec:// link this version knows.</summary>
    public static Link? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)
            || !Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri)
            || !uri.Scheme.Equals(Scheme, StringComparison.OrdinalIgnoreCase)) return null;
        var path = uri.AbsolutePath.Trim('/');
        return uri.Host.ToLowerInvariant() switch
        {
            "plan" when PlanSteps.Contains(path, StringComparer.OrdinalIgnoreCase) => new Link(Kind.Plan, path.ToLowerInvariant()),
            "sign-in-card" when path.Length == 0 => new Link(Kind.SignInCard),
            "join" when SharedMerge.JoinCode(path) is { } code && code == path => new Link(Kind.Join, code),
            _ => null,
        };
    }
}

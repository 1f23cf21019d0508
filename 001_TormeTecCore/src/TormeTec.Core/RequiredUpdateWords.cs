namespace TormeTec.Core;

/// <summary>
/// The words of the required-update prompt: what to press, and the
/// countdown after which the update starts on its own. Its "what's new"
/// line comes from <see cref="ForcedUpdate.FirstLine"/>.
/// </summary>
public static class RequiredUpdateWords
{
    public const string Title = "A new TormeTec™ is ready";
    public const string Button = "Update now";

    /// <summary>Opens the release notes for this version.</summary>
    public const string Notes = "See release notes";

    public const string Updating = "Updating…";

    /// <summary>Seconds before the update starts on its own.</summary>
    public const int Countdown = 30;

    /// <summary>The one sentence, with its line ending; nothing when a release carries none.</summary>
    public static string News(string? news) => news is null ? ""
        : "What’s new: " + news + (news.EndsWith('.') ? " " : ". ");

    /// <summary>
    /// Singular only at exactly 1, so 0 reads "0 seconds". There is no closing period.
    /// </summary>
    public static string Counting(int left) => $"Updating automatically in {left} second{(left == 1 ? "" : "s")}";
}

namespace TormeTec.Core;

/// <summary>The words and choices the sign-in reminder shows.</summary>
public static class SignInWords
{
    /// <summary>
    /// This also serves as the card title when Google is the only choice, so changing it changes
    /// both.
    /// </summary>
    public const string Google = "Sign in with Google";
    /// <summary>
    /// The failure text names the provider through Title instead, so it does not follow edits made
    /// here.
    /// </summary>
    public const string Microsoft = "Sign in with Microsoft";

    /// <summary>The box heading: "sign in with Google" once that is all there is to choose, "sign in to sync" once there are two.</summary>
    public static string CardTitle(bool microsoft) => microsoft ? "Sign in to sync" : Google;

    /// <summary>The paragraph under the heading; it names Google only when Google is the sole choice.</summary>
    public static string NudgeBody(bool microsoft) => microsoft
        ? "Sign in to back up every screenshot, open them from any computer, and work on them with others."
        : "Sign in with Google to back up every screenshot, open them from any computer, and work on them with others.";

    /// <summary>The buttons, in the order a chooser should show them: Google alone, or Google then Microsoft.</summary>
    public static IReadOnlyList<SignInProvider> Choices(bool microsoft) =>
        microsoft ? [SignInProvider.Google, SignInProvider.Microsoft] : [SignInProvider.Google];

    /// <summary>The button text.</summary>
    public static string Button(SignInProvider p) => p == SignInProvider.Microsoft ? Microsoft : Google;

    /// <summary>What a tile shows right after its sign-in failed.</summary>
    public static string Failed(SignInProvider p) => "Couldn’t connect with " + p.Title();
}

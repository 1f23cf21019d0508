namespace TormeTec.App.Projects.Shared;

// When the sign-in card may show, without the window: from the second saved screenshot on, to
// someone not signed in where sign-in is offered, and once a week at most.
internal static class SignInNudgeRules
{
    // The screenshot that first asks: the first one is left alone.
    public const int FromCapture = 2;

    // How long Not now lasts.
    public static readonly TimeSpan Every = TimeSpan.FromDays(7);

    // Due when it was never shown, or last shown a week or more before now.
    public static bool IsDue(DateTime? lastShown, DateTime now) =>
        lastShown is not { } last || now - last >= Every;

    // Whether this capture puts the card up.
    public static bool Shows(int captures, bool due, bool signedIn, bool available) =>
        available && !signedIn && due && captures >= FromCapture;
}

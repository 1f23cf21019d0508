namespace TormeTec.Core;

/// <summary>The wire id and display name of each sign-in provider.</summary>
public static class SignInProviders
{
    /// <summary>The id written for the provider.</summary>
    public static string Wire(this SignInProvider p) => p == SignInProvider.Microsoft ? "microsoft" : "google";

    /// <summary>The name shown to the user.</summary>
    public static string Title(this SignInProvider p) => p == SignInProvider.Microsoft ? "Microsoft" : "Google";
}

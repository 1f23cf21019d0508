namespace TormeTec.Core;

/// <summary>The pure half of signing in with Microsoft: the addresses, the request each way, and what is sent. OAuth 2.0 with PKCE.</summary>
public static class MicrosoftAuth
{
    /// <summary>The one address every account type signs in at, the work and school accounts and the personal ones alike.</summary>
    public const string Authority = "https://login.microsoftonline.com/common/oauth2/v2.0";

    /// <summary>Where the page goes for sign-in. Work accounts, school accounts, and personal accounts all sign in here.</summary>
    public const string AuthEndpoint = "https://login.microsoftonline.com/common/oauth2/v2.0/authorize";

    /// <summary>Where the code is traded for tokens.</summary>
    public const string TokenEndpoint = "https://login.microsoftonline.com/common/oauth2/v2.0/token";

    /// <summary>One space-separated line asking for who you are, your mail address, and your profile.</summary>
    public const string Scopes = "openid email profile";

    /// <summary>The browser page to start the sign-in: the client, where it should bring the outcome back, the PKCE challenge, the state, a fresh nonce, and a prompt to pick the account.</summary>
    public static string AuthUrl(string clientId, string redirect, string challenge, string state, string nonce) =>
        AuthEndpoint + "?" + GoogleAuth.Form(
        [
            ("client_id", clientId), ("redirect_uri", redirect), ("response_type", "code"),
            ("scope", Scopes), ("response_mode", "query"),
            ("code_challenge", challenge), ("code_challenge_method", "S256"), ("state", state),
            ("nonce", nonce), ("prompt", "select_account"),
        ]);

    /// <summary>Trades the code for tokens, with the PKCE verifier and the same redirect the page started with. The client is public, so there is no secret to send.</summary>
    public static HttpRequestMessage TokenRequest(string clientId, string code, string verifier, string redirect)
    {
        // The request is built here but not sent; the caller sends it and owns its disposal, along
        // with the content set below.
        var rq = new HttpRequestMessage(HttpMethod.Post, TokenEndpoint);
        // The body goes through the same GoogleAuth.Form call as the sign-in address. The
        // authorization_code grant pairs with the page's response_type of code.
        rq.Content = new StringContent(GoogleAuth.Form(
        [
            ("code", code), ("client_id", clientId), ("code_verifier", verifier),
            ("redirect_uri", redirect), ("grant_type", "authorization_code"),
            ("scope", Scopes),
        ]), System.Text.Encoding.UTF8, "application/x-www-form-urlencoded");
        return rq;
    }
}

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TormeTec.Core;

/// <summary>The pure half of signing in with Google: the addresses, the PKCE pieces, the browser's answer on the loopback
/// port, the token trade, and what tormetec.app is told afterwards. OAuth 2.0 for desktop apps (RFC 8252) with PKCE.</summary>
public static class GoogleAuth
{
    /// <summary>Where the page goes for sign-in.</summary>
    public const string AuthEndpoint = "https://accounts.google.com/o/oauth2/v2/auth";

    /// <summary>Where the code is traded for tokens.</summary>
    public const string TokenEndpoint = "https://oauth2.googleapis.com/token";

    /// <summary>One space-separated line asking for who you are, your mail address, and your profile.</summary>
    public const string Scopes = "openid email profile";

    /// <summary>Who signed in, as tormetec.app hands it back: the mail address, the name, and the address of the picture.</summary>
    public sealed record Account(string Email, string Name, string Picture);

    /// <summary>What came back to the loopback port.</summary>
    public abstract record Callback
    {
        /// <summary>The sign-in went through: the code to trade for tokens.</summary>
        public sealed record Code(string Value) : Callback;

        /// <summary>The sign-in was refused or cancelled, with the reason the provider gave.</summary>
        public sealed record Refused(string Error) : Callback;

        /// <summary>Anything else that found the port: another path, another state, no answer in it.</summary>
        public sealed record Stray : Callback;
    }

    /// <summary>The loopback address the browser is sent back to, on the port that is listening.</summary>
    public static string Redirect(int port) => $"http://127.0.0.1:{port}/";

    /// <summary>A fresh PKCE verifier: 32 random bytes, 43 URL-safe characters.</summary>
    public static string NewVerifier() => Base64Url(RandomNumberGenerator.GetBytes(32));

    /// <summary>A fresh random state (or nonce), so the answer that comes back is known to be this sign-in's.</summary>
    public static string NewState() => Base64Url(RandomNumberGenerator.GetBytes(16));

    /// <summary>The S256 challenge sent with the page for a verifier kept back until the token trade.</summary>
    public static string Challenge(string verifier) => Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    /// <summary>Names and values as a form body or a query: each escaped, joined with &amp;.</summary>
    public static string Form(IEnumerable<(string Name, string Value)> fields) =>
        string.Join("&", fields.Select(f => Uri.EscapeDataString(f.Name) + "=" + Uri.EscapeDataString(f.Value)));

    /// <summary>The browser page to start the sign-in: the client, where it should bring the outcome back, the PKCE challenge, the state, and a prompt to pick the account.</summary>
    public static string AuthUrl(string clientId, string redirect, string challenge, string state) =>
        AuthEndpoint + "?" + Form(
        [
            ("client_id", clientId), ("redirect_uri", redirect), ("response_type", "code"),
            ("scope", Scopes), ("code_challenge", challenge), ("code_challenge_method", "S256"),
            ("state", state), ("prompt", "select_account"),
        ]);

    /// <summary>What the request line's target says: the code when the state is this sign-in's, the refusal the provider
    /// sent back, and stray for any other path, a state that is not ours, or a callback with neither in it.</summary>
    public static Callback ParseCallback(string target, string state)
    {
        var question = target.IndexOf('?');
        var path = question < 0 ? target : target[..question];
        if (path != "/") return new Callback.Stray();
        var query = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in (question < 0 ? "" : target[(question + 1)..]).Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var equals = pair.IndexOf('=');
            var name = Unescape(equals < 0 ? pair : pair[..equals]);
            query.TryAdd(name, equals < 0 ? "" : Unescape(pair[(equals + 1)..]));
        }
        if (query.GetValueOrDefault("state") != state) return new Callback.Stray();
        if (query.TryGetValue("error", out var error) && error.Length > 0) return new Callback.Refused(error);
        if (query.TryGetValue("code", out var code) && code.Length > 0) return new Callback.Code(code);
        return new Callback.Stray();
    }

    /// <summary>Trades the code for tokens, with the PKCE verifier and the same redirect the page started with. A desktop
    /// client's secret is not secret, but Google asks for it all the same.</summary>
    public static HttpRequestMessage TokenRequest(GoogleClient client, string code, string verifier, string redirect)
    {
        var rq = new HttpRequestMessage(HttpMethod.Post, TokenEndpoint);
        rq.Content = new StringContent(Form(
        [
            ("code", code), ("client_id", client.Id), ("client_secret", client.Secret), ("code_verifier", verifier),
            ("redirect_uri", redirect), ("grant_type", "authorization_code"),
        ]), Encoding.UTF8, "application/x-www-form-urlencoded");
        return rq;
    }

    /// <summary>The id token out of a token endpoint's answer (Google's or Microsoft's), or why there is none: the
    /// provider's own description where it gave one, else its error, else the status.</summary>
    public static (string? IdToken, string? Error) ParseToken(int status, string body)
    {
        JsonObject? json = null;
        try { json = JsonNode.Parse(body) as JsonObject; }
        catch (JsonException) { }
        if (status == 200 && Text(json?["id_token"]) is { Length: > 0 } idToken) return (idToken, null);
        var error = Text(json?["error_description"]) ?? Text(json?["error"])
            ?? (status == 200 ? "no id token in the answer" : $"HTTP {status}");
        return (null, error);
    }

    /// <summary>What tormetec.app is sent to sign this computer in: the provider's id token, which provider it is, and
    /// this computer's id, name and model.</summary>
    public static JsonObject LoginBody(string idToken, string macId, string name, string model,
        SignInProvider provider = SignInProvider.Google) => new()
    {
        ["op"] = "login", ["idToken"] = idToken, ["provider"] = provider.Wire(),
        ["mac"] = macId, ["name"] = name, ["model"] = model,
    };

    /// <summary>tormetec.app's answer to <see cref="LoginBody"/>: the session token and the account, or why not.</summary>
    public static (string? Token, Account? Account, string? Error) ParseLogin(int status, JsonObject? body)
    {
        if (status == 200 && Text(body?["token"]) is { Length: > 0 } token
            && body!["account"] is JsonObject a && Text(a["email"]) is { Length: > 0 } email)
            return (token, new Account(email, Text(a["name"]) ?? "", Text(a["picture"]) ?? ""), null);
        return (null, null, Text(body?["error"]) ?? (status == 200 ? "no account in the answer" : $"HTTP {status}"));
    }

    private static string? Text(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    private static string Unescape(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

#nullable enable
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace TormeTec.Core;

/// <summary>What opening a paid plan hands to be shown: an embedded checkout session, or a hosted page to open.</summary>
public abstract record CheckoutPage
{
    /// <summary>The site's checkout page.</summary>
    public const string Home = "https://tormetec.example/plan/checkout/";

    /// <summary>
    /// From builds this only with a non-empty client secret and a key starting "pk_".
    /// </summary>
    public sealed record Embedded(string Secret, string Key) : CheckoutPage;

    /// <summary>A URL to open, and nothing more.</summary>
    public sealed record Hosted(string Url) : CheckoutPage;

    /// <summary>The page the answer carries, or null when it carries neither shape.</summary>
    public static CheckoutPage? From(JsonObject j)
    {
        // An embedded session when the answer holds a client secret and a publishable key.
        if (j["client_secret"]?.GetValue<string>() is { Length: > 0 } s &&
            j["publishable_key"]?.GetValue<string>() is { } k && k.StartsWith("pk_", StringComparison.Ordinal))
            return new Embedded(s, k);

        // Otherwise an absolute HTTPS address to open.
        var u = j["url"]?.GetValue<string>();
        // Only an absolute https address counts. An http or relative URL gives null, and a valid
        // session above wins over any URL.
        return u is not null && System.Uri.TryCreate(u, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps ? new Hosted(u) : null;
    }

    /// <summary>A page that mounts Stripe's embedded checkout and posts "shown", "paid" or the failure to its host.</summary>
    public static string Html(string secret, string key)
    {
        // Each value goes in as a JSON string literal.
        string Q(string s) => JsonSerializer.Serialize(s);
        // In this $$ raw string single braces stay literal for the CSS and script, and only
        // {{...}} interpolates. Serializing escapes quotes, and the default encoder also escapes <
        // and >, so a value cannot end the script element. post tries the WebView2 bridge, then a
        // WebKit handler named "plan", and drops the message when neither exists.
        return $$"""
            <!doctype html><html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
            <style>html,body{margin:0;background:#fff;font:13px "Segoe UI",system-ui,sans-serif;color:#555}
            #wait{display:flex;align-items:center;justify-content:center;height:100vh}#form{padding:0 0 24px}</style>
            <script src="https://js.stripe.com/v3/"></script></head><body><div id="wait">Loading the secure payment form</div><div id="form"></div>
            <script>
            const post = (m) => { try { window.chrome.webview.postMessage(m); } catch (e) { try { window.webkit.messageHandlers.plan.postMessage(m); } catch (e2) {} } };
            (async () => {
              try {
                const stripe = Stripe({{Q(key)}});
                const checkout = await stripe.initEmbeddedCheckout({ fetchClientSecret: async () => {{Q(secret)}}, onComplete: () => post("paid") });
                document.getElementById("wait").remove();
                checkout.mount("#form");
                post("shown");
              } catch (e) { post({ failed: String((e && e.message) || e) }); }
            })();
            </script></body></html>
            """;
    }

    /// <summary>Where a navigation of the checkout window leads.</summary>
    public enum Place { Inside, Paid, Closed, Browser, Nowhere }

    /// <summary>Classifies a navigation by its URL. Pages of this site and of Stripe stay inside; any other host opens in the browser
    /// when it is the main frame, and stays inside when it is a sub-frame.</summary>
    public static Place PlaceOf(string uri, bool mainFrame)
    {
        if (!System.Uri.TryCreate(uri, UriKind.Absolute, out var u)) return Place.Nowhere;
        // These are checked before the frame, so they stay inside for main frames too.
        if (u.Scheme is "about" or "blob" or "data") return Place.Inside;
        // Plain http and any other scheme lead nowhere, sub-frames included.
        if (u.Scheme != Uri.UriSchemeHttps) return Place.Nowhere;
        var host = u.Host.ToLowerInvariant();
        // Only the exact host matches. On it, paths other than /plan/done and /plan/checkout open
        // in the browser, even from a sub-frame. "cancelled" anywhere in the query marks a close.
        if (host is "tormetec.example")
            return u.AbsolutePath.StartsWith("/plan/done", StringComparison.Ordinal)
                ? (u.Query.Contains("cancelled") ? Place.Closed : Place.Paid)
                : (u.AbsolutePath.StartsWith("/plan/checkout", StringComparison.Ordinal) ? Place.Inside : Place.Browser);
        // Sub-frames belong to the checkout itself.
        if (!mainFrame) return Place.Inside;
        // The host must equal the domain or end in "." plus it: "js.stripe.com" matches,
        // "notstripe.com" does not.
        bool stripe = new[] { "stripe.com", "stripe.network", "link.com" }.Any(o => host == o || host.EndsWith("." + o, StringComparison.Ordinal));
        return stripe ? Place.Inside : Place.Browser;
    }

    /// <summary>The plan window's title: the plan, the seats for Teams, and the price where it is known.</summary>
    public static string Title(string plan, string interval, int? seats, PlanInfo? info, bool trial = false)
    {
        string name = plan == "teams" ? "Teams" : plan == "pro" ? "Pro" : plan;
        string seated = plan == "teams" ? $" for {seats ?? 2} team members" : "";
        var p = info?.PriceOf(plan, interval);
        if (p is null) return $"TormeTec™ {name}{seated}" + (trial ? ", 14 days free" : "");
        // info is non-null because p came from it. For example, a Teams price of 5 per seat with
        // seats null gives Money(10) + " a month".
        string due = info!.Money(p.Amount * (p.PerSeat ? (seats ?? 2) : 1)) + " a " + interval;
        return $"TormeTec™ {name}{seated}, " + (trial ? $"14 days free, then {due}" : due);
    }
}

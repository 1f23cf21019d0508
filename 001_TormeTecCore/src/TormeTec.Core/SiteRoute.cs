namespace TormeTec.Core;

/// <summary>
/// Auto-file screenshots by the site they came from. Pure data and pure logic,
/// with no UI and no window.
/// </summary>
public static class SiteRoute
{
    /// <summary>One site, one project. Stored as project id + TAB + domain, in
    /// plain text, one per line.</summary>
    public sealed record Rule(string Project, string Domain)
    {
        public string Line => Project + "\t" + Domain;
    }

    /// <summary>A project a shot could be filed into: its id, its site, whether
    /// shots can be added to it, and its name.</summary>
    public sealed record Place(string Id, string? Url, bool CanAdd, string? Name = null);

    public const string Key = "rail.routes";
    public const string Pill = "Wrong project?";
    public static readonly TimeSpan Memory = TimeSpan.FromMinutes(10);

    /// <summary>The host of a page address, or null for anything that could not
    /// plausibly be a site: empty text, text with whitespace, or an address
    /// without a host.</summary>
    public static string? Host(string address)
    {
        var text = (address ?? "").Trim();
        if (text.Length == 0 || text.Any(char.IsWhiteSpace)) return null;
        // Without a scheme, example.com/page would parse with no host.
        if (!text.Contains("://", StringComparison.Ordinal)) text = "https://" + text;
        var parts = ProjectURL.Parse(text);
        if (parts == null || parts.Host.Length == 0) return null;
        var host = parts.Host;
        // A bare "." becomes empty here and is rejected below.
        if (host.EndsWith('.')) host = host[..^1];     // example.com. is the same site
        return host.Length == 0 ? null : host;
    }

    /// <summary>The part of an address a rule keys on. Two labels, or three under
    /// a shared suffix: github.io is a host everybody shares, so the site is the
    /// label above it, and two different repos must never share a rule. A host
    /// that is not a domain at all gets null.</summary>
    public static string? Domain(string address)
        => Host(address) is { } host ? DomainOfHost(host) : null;

    /// <summary>The same answer for a host that has already been parsed once, so
    /// the loop that reads the rules is not parsing a URL per line for nothing.</summary>
    public static string? DomainOfHost(string host)
    {
        // Lowercased so rules match whatever case the address used; later comparisons are ordinal.
        var h = host.ToLowerInvariant();
        if (!ProjectURL.IsDomain(h)) return null;
        var labels = h.Split('.');
        for (var keep = 3; keep >= 2; keep--)
        {
            if (labels.Length < keep) continue;
            var suffix = string.Join('.', labels[^(keep - 1)..]);
            if (keep == 3 && !Suffixes.Contains(suffix)) continue;
            return string.Join('.', labels[^keep..]);
        }
        return null;
    }

    /// <summary>Suffixes shared among unrelated sites, where the site is the
    /// label above the suffix rather than the suffix itself.</summary>
    internal static readonly HashSet<string> Suffixes = new()
    {
        // Country second levels shared among unrelated sites.
        "co.uk", "org.uk", "ac.uk", "gov.uk", "me.uk", "ltd.uk", "plc.uk", "net.uk", "sch.uk",
        "com.au", "net.au", "org.au", "edu.au", "gov.au",
        "co.nz", "org.nz", "net.nz",
        "co.il", "org.il", "ac.il", "gov.il", "net.il",
        "co.jp", "ne.jp", "or.jp", "ac.jp", "go.jp",
        "co.kr", "or.kr", "com.br", "net.br", "org.br",
        "com.mx", "org.mx",
        "com.ar", "com.co", "co.in", "net.in", "org.in", "firm.in", "gen.in",
        "co.za", "org.za", "com.cn", "net.cn", "org.cn", "com.hk",
        "com.sg", "com.tw", "com.tr", "com.ua", "com.pl", "com.my", "com.ph",
        "com.vn", "com.sa", "com.eg", "co.id", "or.id", "co.th", "in.th",
        "com.pe", "com.pk", "com.ng", "co.ke",
        // Shared hosting, where each subdomain is a site of its own.
        "github.io", "gitlab.io", "vercel.app", "netlify.app", "pages.dev",
        "workers.dev", "herokuapp.com", "web.app", "firebaseapp.com",
        "appspot.com", "azurewebsites.net", "cloudfront.net", "fly.dev",
        "onrender.com", "glitch.me", "repl.co", "replit.app", "ngrok.io",
        "ngrok-free.app", "blogspot.com", "wordpress.com", "myshopify.com",
        "webflow.io", "framer.app", "framer.website", "bubbleapps.io",
        "notion.site", "carrd.co", "wixsite.com", "squarespace.com",
    };

    /// <summary>The rules, in file order. A malformed line is skipped rather than
    /// fatal, so one bad save does not silence every rule after it. A host that
    /// is not a domain is skipped too.</summary>
    public static List<Rule> Rules(IEnumerable<string> lines)
    {
        var rules = new List<Rule>();
        foreach (var line in lines)
        {
            // The project id runs up to the first tab, so an id holding a tab would split wrongly.
            var parts = line.Split('\t', 2);
            if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0) continue;
            if (DomainOfHost(parts[1]) is not { } domain) continue;
            rules.Add(new Rule(parts[0], domain));
        }
        return rules;
    }

    /// <summary>Replace whatever the site said before, then say this. A site
    /// answers ONE project, not a list.</summary>
    public static List<string> Adding(Rule rule, IEnumerable<string> lines)
    {
        // Each line is parsed on its own. Malformed lines and other sites' rules are kept, every
        // rule for this domain is dropped whatever its project, and the new rule goes last.
        var kept = lines.Where(l => Rules(new[] { l }).FirstOrDefault() is not { } r || r.Domain != rule.Domain).ToList();
        kept.Add(rule.Line);
        return kept;
    }

    /// <summary>Removes only the rule that sends this site to this project, so
    /// a rule filing the site into another project is never undone.</summary>
    public static List<string> Removing(string domain, string project, IEnumerable<string> lines)
        => lines.Where(l => Rules(new[] { l }).FirstOrDefault() is not { } r
                         || r.Domain != domain || r.Project != project).ToList();

    /// <summary>
    /// Malformed lines are skipped, and each domain appears once, in ordinal order.
    /// </summary>
    public static List<string> Sites(string project, IEnumerable<string> lines)
        => Rules(lines).Where(r => r.Project == project).Select(r => r.Domain).Distinct(StringComparer.Ordinal)
                       .OrderBy(d => d, StringComparer.Ordinal).ToList();

    /// <summary>Whether a project with no site of its own is named after this
    /// site: a project called "loom" for loom.com, say.</summary>
    public static bool Named(Place place, string site)
    {
        if (Domain(place.Url) != null || place.Name is not { } raw) return false;
        var mine = Squeezed(raw);
        // Fewer than three letters or digits after squeezing never matches.
        if (mine.Length < 3) return false;                       // an acronym answers everything
        var labels = site.Split('.');
        // Drops the shared suffix before comparing. bbc.co.uk gives bbc, loom.com gives loom, and
        // b.github.io gives b.
        var cut = labels.Length >= 3 && Suffixes.Contains(string.Join('.', labels[^2..])) ? 2 : 1;
        var name = string.Concat(labels[..^cut]);
        return mine == Squeezed(name) || mine == Squeezed(site);
    }

    /// <summary>
    /// Keeps only ASCII letters and digits, so "Torme Tec™" squeezes to tormetec.
    /// </summary>
    static string Squeezed(string s)
        => new(s.ToLowerInvariant().Where(c => c < 128 && char.IsLetterOrDigit(c)).ToArray());

    public enum Kinds { None, Ask, File }
    public enum Why { Rule, Answered }

    /// <summary>What to do with a shot: nothing, ask about a project, or file it
    /// into one, and why.</summary>
    public sealed record Decision(Kinds Kind, string? Project = null, string? Domain = null,
                                  Why? Why = null)
    {
        public static readonly Decision None = new(Kinds.None);
        public static Decision Ask(string project, string domain) => new(Kinds.Ask, project, domain, null);
        public static Decision File(string project, string domain, Why why) => new(Kinds.File, project, domain, why);

        public override string ToString() => Kind switch
        {
            Kinds.None => "none",
            Kinds.Ask => $"ask({Project}, {Domain})",
            _ => $"file({Project}, {Domain}, {(Why == SiteRoute.Why.Rule ? "rule" : "answered")})",
        };
    }

    /// <summary>Answers remembered for 10 minutes: a site kept where it was, or
    /// moved to a project.</summary>
    public sealed class Answers
    {
        /// <summary>
        /// Domain to the time the "keep" answer expires.
        /// </summary>
        public Dictionary<string, DateTime> Kept { get; } = new();                 // never, for a while
        public Dictionary<string, (string Project, DateTime Until)> Moved { get; } = new();

        /// <summary>
        /// Keep and Move exclude each other; the newest answer replaces the older.
        /// </summary>
        public void Keep(string domain, DateTime now) { Kept[domain] = now + Memory; Moved.Remove(domain); }
        public void Move(string domain, string project, DateTime now)
        { Moved[domain] = (project, now + Memory); Kept.Remove(domain); }
        public void Forget(string domain) { Kept.Remove(domain); Moved.Remove(domain); }
    }

    /// <summary>The project a shot's address files under, or None to leave it
    /// where it was taken. The person's rules come first, then answers still
    /// remembered; a shot already in a project of that site decides nothing.
    ///
    /// Only <paramref name="places"/> that can take shots are ever chosen.</summary>
    public static Decision Decide(string? url, string? current,
        IReadOnlyList<Place> places, IEnumerable<string> rules,
        Answers memory, DateTime now, bool isPrivate = false)
    {
        if (isPrivate || url is null || Domain(url) is not { } site) return Decision.None;
        var ruled = Rules(rules).Where(r => r.Domain == site).Select(r => r.Project).ToList();
        string? Reachable(string? id) => id is not null &&
                                         places.Any(p => p.Id == id && p.CanAdd) ? id : null;
        // Walks places in their own order, not file order, so if several rules name this site, the
        // first matching place wins. A rule for a project that cannot take shots is passed over,
        // and the later checks run instead.
        if (places.Select(p => p.Id).FirstOrDefault(id => ruled.Contains(id) && Reachable(id) is not null) is { } saved)
            return saved == current ? Decision.None : Decision.File(saved, site, Why.Rule);       // the person's own rule
        // Expired answers are ignored but not removed.
        if (memory.Moved.TryGetValue(site, out var moved) && moved.Until > now
            && Reachable(moved.Project) is { } remembered)
            return remembered == current ? Decision.None : Decision.File(remembered, site, Why.Answered);  // an answer this run
        // Checked only after Moved. Keep and Move each clear the other, so at most one holds a
        // site.
        if (memory.Kept.TryGetValue(site, out var until) && until > now) return Decision.None;

        var by = places.Where(p => p.Url != null && Domain(p.Url) == site).ToList();
        var named = places.Where(p => Named(p, site)).ToList();
        // A shot already in a project of this site, or named after it, is left alone even when
        // that project cannot take shots.
        if (by.Concat(named).Any(p => p.Id == current)) return Decision.None;

        var theirs = by.Where(p => p.CanAdd).ToList();
        var own = Host(url);
        var target = theirs.FirstOrDefault(p => (Host(p.Url!) is { } h && own is not null
                                                  && Bare(h) == Bare(own)))
                     ?? theirs.FirstOrDefault()
                     ?? named.FirstOrDefault(p => p.CanAdd);
        // A project matched by site alone is only offered, never filed without asking.
        return target is null ? Decision.None : Decision.Ask(target.Id, site);
    }

    /// <summary>www is the same site, not a different one.</summary>
    static string Bare(string host)
        => host.StartsWith("www.", StringComparison.Ordinal) ? host[4..] : host;

    public static string Question(string domain, string project)
        => $"This is from {domain}. Put it in {project}?";
    public static string MoveTitle(string project) => "Move to " + project;
    /// <summary>
    /// A null current project reads as "All shots".
    /// </summary>
    public static string KeepTitle(string? current) => "Keep in " + (current ?? "All shots");
    /// <summary>Names the site, so the person can see which domain the rule is
    /// saved for.</summary>
    public static string AlwaysTitle(string domain, string project) => "Always put " + domain + " shots in " + project;
    /// <summary>The toast that acknowledges where a move was filed.</summary>
    public static string SavedLine(string project) => "Saved to " + project;

    /// <summary>The window's name for the same question.</summary>
    public static string WindowTitle(string project) => "Put this screenshot in " + project + "?";

    /// <summary>Screenshots of TormeTec itself. The app that produced the
    /// pixels must cover at least half of the capture, when that share is known,
    /// before the question appears.</summary>
    public static class OwnApp
    {
        public const string MemoryKey = "tormetec.app";
        public const string Key = "feedback.ownShots";
        public const string QuietKey = "feedback.ownShots.quiet";   // "Don't ask again"
        public const double Coverage = 0.5;
        public const string Lead = "This is a screenshot of TormeTec™.";
        public const string Question = "Send it to TormeTec Feedback?";
        public const string SendTitle = "Send to Feedback";
        public const string KeepTitle = "Keep here";
        public const string AlwaysTitle = "Always put TormeTec™ screenshots in Feedback";
        public const string QuietTitle = "Don’t ask me again";
        public const string QuietHint = "Screenshots of TormeTec™ stay where you take them. "
                                      + "Settings, General turns the question back on.";
        public const string SettingTitle = "Offer screenshots of TormeTec™ to Feedback";
        public const string SettingNote = "When you take a screenshot of TormeTec™ itself, "
            + "offer to send it to TormeTec Feedback. Off: it stays where you take it.";
        public const string QuietDone = "TormeTec™ won’t ask again. Turn it back on in Settings › General.";
        public const string Pill = "Tell us";
        public const string AlwaysHelp = "Later screenshots of TormeTec go into Feedback as drafts.";
        public const string SendHelp = "Moves it into Feedback as a draft";
        public const string StopTitle = "Stop Putting TormeTec Screenshots Here";
        public const string StopTip = "Screenshots of TormeTec will ask again before going to Feedback";
        public const string Stopped = "Screenshots of TormeTec will ask before going to Feedback";

        /// <summary>Our app, recognised by its bundle id or, without one, by the
        /// app's name.</summary>
        public static bool IsTormeTec(string? bundle, string? app)
        {
            // When a bundle id is given it alone decides, even if empty, and the app name is never
            // consulted.
            if (bundle is { } b)
            {
                var id = b.ToLowerInvariant();
                return id == "app.tormetec" || id == "app.redline.prototype"
                    || id == "tormetec.exe" || id.StartsWith("app.tormetec.", StringComparison.Ordinal);
            }
            // Compared case-sensitively after trimming, unlike the lowercased bundle id.
            var name = app?.Trim();
            if (name is null) return false;
            return name == "TormeTec" || name.StartsWith("TormeTec ", StringComparison.Ordinal)
                || name == "TormeTec™";
        }

        public enum Decision { None, Ask, Draft }

        public static Decision Decide(string? bundle, string? app, double? share,
            string? current, string? feedback, bool team, bool always, Answers memory,
            DateTime now, bool quiet = false)
        {
            // Not our app, too little of the capture, no Feedback project to file
            // it under, a team, or it is already there.
            if (!IsTormeTec(bundle, app) || share is < Coverage
                || feedback is null || team || current == feedback) return Decision.None;
            // An explicit answer wins: it is how they say they meant it.
            if (always) return Decision.Draft;
            // "Don't ask again" keeps the question from coming back.
            if (quiet) return Decision.None;
            // A "keep here" answer holds for the rest of its 10 minutes.
            if (memory.Kept.TryGetValue(MemoryKey, out var until) && until > now) return Decision.None;
            return Decision.Ask;
        }
    }
}

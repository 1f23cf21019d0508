/*
 * Checks where a capture goes and how the send behaves there: SendTo parses and names a stored
 * target, SubmitAfterPaste keeps each app's choice and picks the route, a rule set decides when to
 * submit after a paste, SiteRoute maps site domains to projects, and SendSites learns the usual
 * site from recent pastes.
 */
namespace TormeTec.Core.Tests;

/// <summary>Core job 12: where a capture is sent, and how the send behaves there.</summary>
public class SendingTests
{
    [Fact]
    public void TheTargetIsStoredReadAndNamed()
    {
        // An executable path parses as an App target titled by its file name without extension,
        // and its Raw form parses back to an equal value.
        var claude = SendTo.Parse(@"C:\Users\a\AppData\Local\AnthropicClaude\claude.exe");
        Assert.Equal(SendTo.Kind.App, claude.How);
        Assert.Equal("claude", claude.Title(null));
        Assert.Equal(claude, SendTo.Parse(claude.Raw));
        // Nothing stored means the previous app, whose title includes that app's name when one is
        // given.
        Assert.Equal(SendTo.PreviousApp, SendTo.Parse(null));
        Assert.Equal("The app you were in (Slack)", SendTo.PreviousApp.Title("Slack"));
        // Given both paths the default is the second; with only the first it falls back to
        // "previous".
        Assert.Equal(@"D:\chatgpt.exe", SendTo.DefaultTarget([@"C:\notepad.exe", @"D:\chatgpt.exe"]));
        Assert.Equal("previous", SendTo.DefaultTarget([@"C:\notepad.exe"]));
    }

    [Fact]
    public void PasteThenSubmitIsRememberedPerApp()
    {
        // With no saved choice, the app flag passed as true turns submit on by itself.
        Assert.True(SubmitAfterPaste.IsOn([], "claude.exe", claude: true));
        // Saving off for a full path in mixed case turns it off for the lower-case file name,
        // overriding the flag, while the existing entry stays on.
        var kept = SubmitAfterPaste.With(["cursor.exe|1"], @"C:\Apps\Claude.exe", false);
        Assert.False(SubmitAfterPaste.IsOn(kept, "claude.exe", claude: true));
        Assert.True(SubmitAfterPaste.IsOn(kept, "cursor.exe", claude: false));
        // Without a target the capture is only copied, even with the switch on.
        Assert.Equal(SubmitAfterPaste.Route.Copy, SubmitAfterPaste.RouteFor(hasTarget: false, switchOn: true));
        Assert.Equal(SubmitAfterPaste.Route.PasteAndSubmit, SubmitAfterPaste.RouteFor(true, true));
    }

    [Fact]
    public void ClaudeIsSubmittedToOnceItsBoxIsReady()
    {
        // Submit once the box turns ready after not being ready; if it was already ready, wait
        // until ReadyAgainTicks; give up at AttachTicks if it never became ready.
        Assert.Equal(ClaudeSendRules.Attach.Submit, ClaudeSendRules.AfterPaste(ready: true, wasReady: false, tries: 1));
        Assert.Equal(ClaudeSendRules.Attach.Wait, ClaudeSendRules.AfterPaste(true, true, ClaudeSendRules.ReadyAgainTicks - 1));
        Assert.Equal(ClaudeSendRules.Attach.GiveUp, ClaudeSendRules.AfterPaste(false, false, ClaudeSendRules.AttachTicks));
        // Restore holds only when the two values match, 7 and 7 here but not 7 and 8.
        Assert.True(ClaudeSendRules.Restore(7, 7));
        Assert.False(ClaudeSendRules.Restore(7, 8));
        // A title starting with the ✳ mark is recognized, while a plain shell title is not.
        Assert.True(TerminalTitle.IsClaudeCode("✳ Fix the tests"));
        Assert.False(TerminalTitle.IsClaudeCode("Windows PowerShell"));
    }

    [Fact]
    public void SitesAreRoutedToOneProjectEach()
    {
        // Domain drops subdomains but keeps a two-part suffix such as co.uk, accepts a host with
        // no scheme, and gives null for text that is not a site.
        Assert.Equal("example.co.uk", SiteRoute.Domain("https://shop.example.co.uk/cart"));
        Assert.Equal("github.com", SiteRoute.Domain("github.com/org/repo"));
        Assert.Null(SiteRoute.Domain("not a site"));
        // Adding a rule for a domain replaces the earlier project's line for it, a line without a
        // tab is not a rule, and the kept rule comes before the added one.
        var lines = SiteRoute.Adding(new SiteRoute.Rule("p2", "loom.com"), ["p1\tloom.com", "p1\tfigma.com", "bad"]);
        Assert.Equal([new SiteRoute.Rule("p1", "figma.com"), new SiteRoute.Rule("p2", "loom.com")], SiteRoute.Rules(lines));
        // Removing the domain for its project leaves only the other rule among the lines with a
        // tab.
        Assert.Equal(["p1\tfigma.com"], SiteRoute.Removing("loom.com", "p2", lines).Where(l => l.Contains('\t')));
    }

    [Fact]
    public void TheUsualSiteNeedsEnoughPastes()
    {
        // From two empty entries, one paste to a host is too few to name a usual site; three
        // pastes to the same host are enough.
        var history = SendSites.Noted(["", ""], "https://claude.ai/chat/1");
        Assert.Null(SendSites.Usual(history));
        history = SendSites.Noted(SendSites.Noted(history, "https://claude.ai/new"), "https://claude.ai/x");
        Assert.Equal("claude.ai", SendSites.Usual(history)?.Host);
    }
}

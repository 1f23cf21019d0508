/*
 * Checks how a failure becomes report text: ExceptionText finds the root exception, describes it
 * with a fatal marker and the place in brackets, and summarizes it by type and throwing method,
 * then Scrub takes out the home path, user name and machine name. It also checks RunRecord's
 * bookkeeping of runs that die at launch, the contact form's rules and the capture log line.
 */
namespace TormeTec.Core.Tests;

/// <summary>Core job 14: what a report carries, with who the person is scrubbed out.</summary>
public class ReportsTests
{
    /// <summary>
    /// Throwing for real gives the exception a stack trace, which Summary uses to name the throwing
    /// method.
    /// </summary>
    static Exception Thrown()
    {
        try { throw new AggregateException(new InvalidOperationException("canvas gone")); }
        catch (Exception e) { return e; }
    }

    [Fact]
    public void AFailureIsDescribedThenScrubbed()
    {
        var e = Thrown();
        // Root unwraps the AggregateException down to its inner exception.
        Assert.IsType<InvalidOperationException>(ExceptionText.Root(e));
        var text = ExceptionText.Describe(e, fatal: true, where: "capture") + @" at C:\Users\Dana\AppData\Local\TormeTec on DANA-PC";
        Assert.StartsWith("Uncaught System.AggregateException:", text);
        Assert.Contains("[capture]", text);

        var scrubbed = Scrub.Windows(text, @"C:\Users\Dana", "Dana", "DANA-PC");
        Assert.DoesNotContain("Dana", scrubbed);
        // The home path becomes "~" and the machine name is replaced by "PC".
        Assert.Contains(@"~\AppData\Local\TormeTec on PC", scrubbed);
        Assert.StartsWith("System.InvalidOperationException in TormeTec.Core.Tests.ReportsTests.Thrown()", ExceptionText.Summary(e));
    }

    [Fact]
    public void ARunThatDiesAtLaunchCountsTowardTheLoop()
    {
        var died = new RunRecord(DateTimeOffset.UtcNow, "1.0", "7");
        // A record written at start and never marked settled or clean reads back as DiedAtLaunch;
        // settled alone is Unexpected, settled and clean is Clean, and text that is not JSON gives
        // None.
        Assert.Equal(RunRecord.Ending.DiedAtLaunch, RunRecord.EndingOf(RunRecord.Parse(died.ToJson())));
        Assert.Equal(RunRecord.Ending.Unexpected, RunRecord.EndingOf(died with { Settled = true }));
        Assert.Equal(RunRecord.Ending.Clean, RunRecord.EndingOf(died with { Clean = true, Settled = true }));
        Assert.Equal(RunRecord.Ending.None, RunRecord.EndingOf(RunRecord.Parse("not json")));
        // A death at launch extends a streak of 2 to 3, while a clean ending resets it to 0.
        Assert.Equal(3, RunRecord.Streak(2, RunRecord.Ending.DiedAtLaunch));
        Assert.Equal(0, RunRecord.Streak(2, RunRecord.Ending.Clean));
    }

    [Fact]
    public void TheContactFormSendsOnlyWhatItShould()
    {
        // Spaces around the address are allowed, and nothing can be sent while a send is under
        // way.
        Assert.True(ContactForm.CanSend(" dana@example.com ", "Hi", sending: false));
        Assert.False(ContactForm.CanSend("dana@example.com", "Hi", sending: true));
        Assert.False(ContactForm.LooksLikeEmail("dana@.com"));
        Assert.False(ContactForm.LooksLikeEmail("da na@example.com"));
        Assert.Contains("\"source\":\"app\"", ContactForm.Body("dana@example.com", " Hi ", "1.0 (7)", "Windows 11"));
        // Timings are rounded to whole milliseconds, 12.4 to 12 and 39.6 to 40, and each display's
        // pixels follow its count.
        Assert.Equal("2026-12-10T09:05:03Z frozen in 12 ms, overlay up in 40 ms displays=2 pixels=2560x1440,1920x1080",
            CaptureLogLine.Format(new DateTime(2026, 12, 10, 9, 5, 3, DateTimeKind.Utc), 12.4, 39.6, [(2560, 1440), (1920, 1080)]));
    }
}

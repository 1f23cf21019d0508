/*
 * Tests how an update push and version strings decide what the running build does. The push is
 * parsed, then a forced update is decided from its stamp and minimum version. The tests also cover
 * version ordering, the updated-note text, what blocks an automatic restart, and how dev-build
 * metadata is read.
 */
namespace TormeTec.Core.Tests;

/// <summary>Core job 11: what an update push means for the build that is running.</summary>
public class UpdatesTests
{
    [Fact]
    public void APushBelowItsMinimumIsForced()
    {
        var push = WindowsPush.Parse("{\"stamp\":\"b42\",\"minimumVersion\":\"1.2.0\"}")!;
        // Same stamp, version 1.1.9 below minimum 1.2.0: both flags true. At exactly 1.2.0: both
        // false. A different last stamp with version 1.3.0: only the first flag is true.
        Assert.Equal((true, true), ForcedUpdate.Decide(push, lastStamp: "b42", currentVersion: "1.1.9"));
        Assert.Equal((false, false), ForcedUpdate.Decide(push, lastStamp: "b42", currentVersion: "1.2.0"));
        Assert.Equal((true, false), ForcedUpdate.Decide(push, lastStamp: "b41", currentVersion: "1.3.0"));
        // An empty stamp or a non-object body gives no push. A minimum version that is not a
        // version is dropped to null while the push itself is still kept.
        Assert.Null(WindowsPush.Parse("{\"stamp\":\"\"}"));
        Assert.Null(WindowsPush.Parse("[1]"));
        Assert.Null(WindowsPush.Parse("{\"stamp\":\"b1\",\"minimumVersion\":\"soon\"}")!.MinimumVersion);
        Assert.True(UpdatePush.ShouldCheck(UpdatePush.Stamp("{\"stamp\":\"b2\"}"), "b1"));
        // A body that is not JSON yields a stamp that never triggers a check.
        Assert.False(UpdatePush.ShouldCheck(UpdatePush.Stamp("not json"), "b1"));
    }

    [Fact]
    public void VersionsOrderByNumberThenLabel()
    {
        // Parts compare as numbers, so 10 is above 9. A prerelease label sorts below the plain
        // version, while a leading "v", a missing part and "+" build metadata make no difference.
        // An empty part fails to parse, and `Compare` throws `FormatException` on text that is not
        // a version.
        Assert.True(UpdateVersion.Compare("1.0.10", "1.0.9") > 0);
        Assert.True(UpdateVersion.Compare("1.0.62-tilde.1", "1.0.62") < 0);
        Assert.Equal(0, UpdateVersion.Compare("v1.0", "1.0.0+abc"));
        Assert.False(UpdateVersion.TryParse("1..2", out _));
        Assert.Throws<FormatException>(() => UpdateVersion.Compare("x", "1"));
        Assert.True(VersionNote.IsNewer("1.0.9", "1.0.10"));
        // With no previous version, nothing counts as newer.
        Assert.False(VersionNote.IsNewer(null, "1.0.10"));
        Assert.Equal("Your TormeTec™ has been updated to v1.1 (build 7)", VersionNote.Updated("1.1", "6", "1.1", "7", dev: true));
    }

    [Fact]
    public void TheRestartWaitsForIdleUnlessOverdue()
    {
        // A capture in progress is named as the reason. With the last span at one hour something
        // still blocks, and at 13 hours nothing does.
        Assert.Equal("a capture is under way", AutoInstall.Blocker(true, false, false, false, TimeSpan.FromHours(1), TimeSpan.Zero));
        Assert.NotNull(AutoInstall.Blocker(false, false, false, false, TimeSpan.FromSeconds(30), TimeSpan.FromHours(1)));
        Assert.Null(AutoInstall.Blocker(false, false, false, false, TimeSpan.FromSeconds(30), TimeSpan.FromHours(13)));
        // Takes the first list item, without its tags or its "New: " prefix.
        Assert.Equal("Faster capture", ForcedUpdate.FirstLine("<ul><li>New: Faster capture</li><li>More</li></ul>"));
    }

    [Fact]
    public void ADevBuildIsReadFromItsMetadata()
    {
        // A trailing "+" on the commit marks the build as edited and is removed, and the branch is
        // trimmed. A commit that is only "+" gives no info.
        var info = DevBuildInfo.From(new Dictionary<string, string> { ["BSCommit"] = "abc1234+", ["BSBranch"] = " main " })!;
        Assert.Equal(("abc1234", true, "main"), (info.Commit, info.Edited, info.Branch));
        Assert.Null(DevBuildInfo.From(new Dictionary<string, string> { ["BSCommit"] = "+" }));
    }
}

/*
 * Runs the self-test with no names, expecting success, and with an unknown name, expecting
 * failure.
 */
using Xunit;

namespace Jarvis.Launcher.Tests;

public sealed class LauncherChecksTests
{
    [Fact]
    public void SelfTestPassesAndFailsForAnUnknownCheck()
    {
        Assert.Equal(0, LauncherChecks.Run(new string[0]));
        Assert.NotEqual(0, LauncherChecks.Run(new[] { "releases", "nonexistent" }));
    }
}

/*
 * Checks that UpdateService.CheckUpdate returns the remote version info only when its version is
 * strictly newer than UpdateService.CurrentVersion. It returns null for an equal, older or
 * unparsable version.
 */
using Xunit;
using aldeZa.Models;
using aldeZa.Services;

namespace aldeZa.Tests;

public class UpdateServiceTests
{
    [Theory]
    [InlineData("999.0.0", true)]
    [InlineData("current", false)]
    [InlineData("0.0.1", false)]
    [InlineData("1.x-beta", false)]
    public void OnlyAStrictlyNewerVersionIsOffered(string version, bool offered)
    {
        // The current case copies CurrentVersion at run time, so the equal case holds whatever
        // version the build has.
        var remote = new ClientVersionInfo
        {
            Version = version == "current" ? UpdateService.CurrentVersion : version,
            DownloadUrl = "https://example.invalid/aldeZa.exe"
        };
        Assert.Equal(offered ? remote : null, UpdateService.CheckUpdate(remote));
    }
}

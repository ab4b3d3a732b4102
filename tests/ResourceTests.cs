/*
 * Makes sure flightmap.html is embedded under its manifest name in ApiService's assembly, and that
 * it assigns each window function the host calls by name.
 */
using aldeZa.Services.Api;
using Xunit;

namespace aldeZa.Tests;

public class ResourceTests
{
    [Fact]
    public void LiveMapPageIsEmbeddedWithEveryFunctionTheWindowCalls()
    {
        using var stream = typeof(ApiService).Assembly.GetManifestResourceStream("aldeZa.Resources.flightmap.html");
        Assert.NotNull(stream);
        var page = new StreamReader(stream!).ReadToEnd();
        // This is a plain text search, so each function must be written exactly as window.name =
        // function.
        foreach (var fn in new[] { "resetMap", "setRoute", "addTrackPoint", "updateOtherPilotsFromBase64", "setOtherPilotsStatus" })
            Assert.Contains($"window.{fn} = function", page);
    }
}

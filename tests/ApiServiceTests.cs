using Xunit;
using aldeZa.Services.Api;

namespace aldeZa.Tests;

public class ApiServiceTests
{
    [Fact]
    public async Task LoginRefusesAServerUrlThatIsNotHttps()
    {
        using var api = new ApiService();
        // Nothing listens on this loopback port: had the request gone out, it would fail differently.
        await Assert.ThrowsAsync<ArgumentException>(() => api.LoginAsync("http://127.0.0.1:9", "pilot", "secret"));
        Assert.False(api.IsAuthenticated);
    }
}

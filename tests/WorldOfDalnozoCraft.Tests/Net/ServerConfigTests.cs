using WorldOfDalnozoCraft.Net;

namespace WorldOfDalnozoCraft.Tests.Net;

/// <summary>
/// These tests set GAME_SERVER_URL, so they live in one class (xunit runs a class's tests one at a
/// time) and put the variable back afterwards.
/// </summary>
public class ServerConfigTests : IDisposable
{
    private readonly string? _saved = Environment.GetEnvironmentVariable(ServerConfig.EnvVar);

    public void Dispose() => Environment.SetEnvironmentVariable(ServerConfig.EnvVar, _saved);

    [Theory]
    [InlineData("http://127.0.0.1:8420", "http://127.0.0.1:8420", "ws://127.0.0.1:8420")]
    [InlineData("https://127.0.0.1:8443/", "https://127.0.0.1:8443", "wss://127.0.0.1:8443")]
    public void EnvironmentVariableOverridesAndGivesTheWebSocketUrl(string value, string http, string ws)
    {
        Environment.SetEnvironmentVariable(ServerConfig.EnvVar, value);
        Assert.Equal((http, ws), ServerConfig.Resolve("http://10.7.13.81:8420", "ws://10.7.13.81:8420"));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("ftp://127.0.0.1:8420")]
    public void WithoutAUsableVariableTheArgumentsStand(string? value)
    {
        Environment.SetEnvironmentVariable(ServerConfig.EnvVar, value);
        Assert.Equal(("http://10.7.13.81:8420", "ws://10.7.13.81:8420"),
            ServerConfig.Resolve("http://10.7.13.81:8420", "ws://10.7.13.81:8420"));
    }
}

using System;
using Godot;

namespace WorldOfDalnozoCraft.Net;

/// <summary>
/// Where the game server is. The environment variable GAME_SERVER_URL (an http or https URL such
/// as http://127.0.0.1:8420) overrides the scene's exported addresses; the WebSocket URL is the
/// same host and port with the ws or wss scheme.
/// </summary>
public static class ServerConfig
{
    public const string EnvVar = "GAME_SERVER_URL";

    /// <summary>
    /// Returns (http, ws) from GAME_SERVER_URL when it is set, else the two arguments unchanged.
    /// A value that is not an http(s) URL is reported and ignored.
    /// </summary>
    public static (string, string) Resolve(string httpBaseUrl, string wsBaseUrl)
    {
        var value = System.Environment.GetEnvironmentVariable(EnvVar)?.Trim();
        if (string.IsNullOrEmpty(value)) return (httpBaseUrl, wsBaseUrl);
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
        {
            GD.PushWarning($"{EnvVar}='{value}' is not an http(s) URL; using {httpBaseUrl}");
            return (httpBaseUrl, wsBaseUrl);
        }
        var http = value.TrimEnd('/');
        var ws = (uri.Scheme == "https" ? "wss" : "ws") + http[uri.Scheme.Length..];
        return (http, ws);
    }
}

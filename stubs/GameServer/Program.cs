// Stand-in for the game server of World of Dalnozo Craft. It is NOT the real server: a plain
// in-memory ASP.NET Core app that answers the game's own network layer (AccountClient over HTTP,
// GameSocket over WebSocket) in the wire format the game's Net/Protocol classes define, computing
// every reply from its own state, the request, the world kernel and the game's data.
// Nothing is stored on disk and no mail is sent: the 6-digit login code is printed on the console.
//
//   dotnet run --project stubs/GameServer [-- --urls http://127.0.0.1:8420] [--admins a@x,b@y]
//                                          [--day-seconds 600] [--weather-seconds 90]
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using WorldOfDalnozoCraft.Net.Protocol;

namespace GameServer;

public static class GameServerApp
{
    public const string DefaultUrl = "http://127.0.0.1:8420";

    /// <summary>The wire's JSON: camelCase, case-insensitive reads, null members left out.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static void Main(string[] args) => Build(args, Console.Out).Run();

    /// <summary>Starts the stand-in on <paramref name="url"/> (port 0 picks a free one); login codes go
    /// to <paramref name="console"/>. Options are the command line's, e.g. "--day-seconds", "4".</summary>
    public static async Task<WebApplication> StartAsync(string url, TextWriter console, params string[] options)
    {
        var app = Build(["--urls", url, .. options], console);
        await app.StartAsync();
        return app;
    }

    public static WebApplication Build(string[] args, TextWriter console)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls(DefaultUrl);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o =>
            o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull);
        var config = builder.Configuration;
        var world = new World(
            daySeconds: config.GetValue("day-seconds", 600.0),
            weatherSeconds: config.GetValue("weather-seconds", 90.0));
        var accounts = new Accounts(
            (config["admins"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            console);
        world.Accounts = accounts;

        var app = builder.Build();
        app.UseWebSockets();
        MapAccounts(app, accounts);
        app.Map("/ws", context => Play(context, world, accounts));
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            console.WriteLine($"Game server stand-in listening on {string.Join(", ", app.Urls)}");
            _ = world.RunClockAsync(app.Lifetime.ApplicationStopping);
        });
        return app;
    }

    private static void MapAccounts(WebApplication app, Accounts accounts)
    {
        app.MapPost("/auth/start", (EmailBody body) => Reply(() => { accounts.StartLogin(body.Email); return new { }; }));
        app.MapPost("/auth/verify", (VerifyBody body) => Reply(() => accounts.VerifyLogin(body.Email, body.Code)));
        app.MapPost("/auth/test", (EmailBody body) => Reply(() => accounts.TestLogin(body.Email)));
        app.MapPost("/auth/logout", (HttpRequest r) => Reply(() => { accounts.Logout(TokenOf(r)); return new { }; }));
        app.MapGet("/characters", (HttpRequest r) => Reply(() => accounts.View(TokenOf(r))));
        app.MapPost("/characters", (HttpRequest r, CreateBody body) =>
            Reply(() => accounts.Create(TokenOf(r), body.Name, body.ClassId, body.AvatarColor)));
        app.MapPost("/characters/{id}/select", (HttpRequest r, string id) => Reply(() => accounts.Select(TokenOf(r), id)));
        app.MapDelete("/characters/{id}", (HttpRequest r, string id) => Reply(() => { accounts.Delete(TokenOf(r), id); return new { }; }));
        app.MapPost("/save", (HttpRequest r, SaveBody body) => Reply(() => { accounts.Save(TokenOf(r), body); return new { }; }));
    }

    private static string? TokenOf(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..].Trim() : null;
    }

    /// <summary>Runs an account call under the world's lock; a refusal becomes {"error": message}
    /// with its status, everything else 200 with the result.</summary>
    private static IResult Reply<T>(Func<T> call)
    {
        try
        {
            T result;
            lock (World.Gate) result = call();
            return Results.Json(result, Json);
        }
        catch (Refusal r)
        {
            return Results.Json(new { error = r.Message }, Json, statusCode: r.Status);
        }
    }

    /// <summary>One play connection: the token's active character joins the world, each text frame
    /// is one message, and leaving the socket leaves the world.</summary>
    private static async Task Play(HttpContext context, World world, Accounts accounts)
    {
        if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
        Hero? hero;
        lock (World.Gate) hero = accounts.ActiveHero(context.Request.Query["token"]);
        if (hero == null) { context.Response.StatusCode = 401; return; }

        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var player = new Player(hero);
        lock (World.Gate) world.Join(player);
        var writer = WriteAsync(socket, player);
        try
        {
            var buffer = new byte[16 * 1024];
            var frame = new MemoryStream();
            while (socket.State == WebSocketState.Open)
            {
                var read = await socket.ReceiveAsync(buffer, context.RequestAborted);
                if (read.MessageType == WebSocketMessageType.Close) break;
                frame.Write(buffer, 0, read.Count);
                if (!read.EndOfMessage) continue;
                var text = Encoding.UTF8.GetString(frame.GetBuffer(), 0, (int)frame.Length);
                frame.SetLength(0);
                lock (World.Gate) world.Handle(player, text);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        finally
        {
            lock (World.Gate) world.Leave(player);
            player.Outbox.Writer.TryComplete();
            await writer;
        }
    }

    private static async Task WriteAsync(WebSocket socket, Player player)
    {
        try
        {
            await foreach (var text in player.Outbox.Reader.ReadAllAsync())
                await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
    }
}

/// <summary>A request the stand-in refuses; the message is shown to the player.</summary>
public sealed class Refusal(string message, int status = 400) : Exception(message)
{
    public int Status { get; } = status;
}

public sealed record EmailBody(string? Email);
public sealed record VerifyBody(string? Email, string? Code);
public sealed record CreateBody(string? Name, string? ClassId, string? AvatarColor);
public sealed record SaveBody(int Level, double Xp, double XpToLevel, double MaxHealth, double MaxMana,
    double Attack, double Defense, string? Title, List<QuestProgressEntry>? Quests, Dictionary<string, int>? Inventory);

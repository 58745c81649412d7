extern alias server;
using server::GameServer;
using Microsoft.AspNetCore.Builder;
using WorldOfDalnozoCraft.Net;
using WorldOfDalnozoCraft.Net.Protocol;

namespace GameServer.Tests;

/// <summary>One stand-in for all tests, on a free 127.0.0.1 port; its console is kept for the login codes.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    public StringWriter Console { get; } = new();
    public WebApplication App { get; private set; } = null!;
    public string Url => App.Urls.First();

    public async Task InitializeAsync() =>
        App = await GameServerApp.StartAsync("http://127.0.0.1:0", TextWriter.Synchronized(Console));

    public async Task DisposeAsync() => await App.DisposeAsync();

    /// <summary>As the game's AutoTest joins: a throwaway login, a new character selected, the socket
    /// connected and its welcome received.</summary>
    public async Task<Client> JoinAsync(string name)
    {
        var account = new AccountClient(Url);
        await account.LoginForTestAsync($"{name.ToLowerInvariant()}-{Guid.NewGuid():N}@example.com");
        await account.SelectCharacterAsync((await account.CreateCharacterAsync(name, "warrior", "#4287f5", null)).Id);
        var client = new Client(name, account);
        client.Socket.Connect(Url.Replace("http://", "ws://"), account.Token!);
        client.Welcome = await client.NextAsync<WelcomeMessage>("welcome");
        return client;
    }
}

[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>;

/// <summary>
/// A game client in the world: the game's own AccountClient and GameSocket. Every event the socket
/// raises is kept under its wire type (OnPartyUpdate: "partyUpdate") until the test asks for it.
/// </summary>
public sealed class Client : IDisposable
{
    private readonly List<(string Type, object Payload)> _events = new();

    public Client(string name, AccountClient account)
    {
        (Name, Account) = (name, account);
        foreach (var e in typeof(GameSocket).GetEvents().Where(e => e.EventHandlerType!.IsGenericType))
        {
            var recorder = typeof(Client).GetMethod(nameof(Recorder), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .MakeGenericMethod(e.EventHandlerType!.GetGenericArguments()[0]);
            e.AddEventHandler(Socket, (Delegate)recorder.Invoke(this, [char.ToLowerInvariant(e.Name[2]) + e.Name[3..]])!);
        }
    }

    public string Name { get; }
    public AccountClient Account { get; }
    public GameSocket Socket { get; } = new();
    public WelcomeMessage Welcome { get; set; } = null!;
    public string Id => Welcome.Id;

    private Action<T> Recorder<T>(string type) => payload => _events.Add((type, payload!));

    /// <summary>Polls the socket, as the game does every frame, until an event of the wire type
    /// (that matches) has come; at most 5 s.</summary>
    public async Task<T> NextAsync<T>(string type, Func<T, bool>? match = null)
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (true)
        {
            Socket.Poll();
            var i = _events.FindIndex(e => e.Type == type && e.Payload is T p && (match?.Invoke(p) ?? true));
            if (i >= 0)
            {
                var found = (T)_events[i].Payload;
                _events.RemoveAt(i);
                return found;
            }
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"{Name}: no '{type}' within 5 s");
            await Task.Delay(10);
        }
    }

    public void Dispose() => Socket.Close();
}

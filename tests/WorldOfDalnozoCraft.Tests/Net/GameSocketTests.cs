/*
 * Exercises GameSocket's message handling without any connection: Dispatch takes raw JSON text,
 * and a recorder hooked by reflection to every one-argument event logs which event fired and with
 * what payload. The tests check that each message type raises exactly its own event, that payload
 * members are read from the top level beside "type", that a bad message is dropped without
 * stopping the next one, and that Connect refuses addresses that are not WebSocket URLs.
 */
using System.Reflection;
using WorldOfDalnozoCraft.Net;
using WorldOfDalnozoCraft.Net.Protocol;

namespace WorldOfDalnozoCraft.Tests.Net;

public class GameSocketTests
{
    /// <summary>
    /// Subscribes a recorder to every payload event of the socket; each raise appends the event
    /// name and its payload.
    /// </summary>
    private static List<(string Event, object Payload)> RecordAll(GameSocket socket)
    {
        var seen = new List<(string, object)>();
        foreach (var ev in typeof(GameSocket).GetEvents())
        {
            // Payload events are Action of T, so the single generic argument is the payload type.
            var args = ev.EventHandlerType!.GetGenericArguments();
            if (args.Length != 1) continue; // OnDisconnected has no payload
            // Recorder is made generic over that payload type because the handler must match the
            // event's delegate type exactly.
            var make = typeof(GameSocketTests).GetMethod(nameof(Recorder), BindingFlags.NonPublic | BindingFlags.Static)!
                .MakeGenericMethod(args[0]);
            ev.AddEventHandler(socket, (Delegate)make.Invoke(null, new object[] { ev.Name, seen })!);
        }
        return seen;
    }

    private static Action<T> Recorder<T>(string name, List<(string, object)> seen) where T : notnull =>
        m => seen.Add((name, m));

    [Fact]
    public void EachServerMessageTypeRaisesItsOwnEvent()
    {
        var socket = new GameSocket();
        var seen = RecordAll(socket);
        var events = typeof(GameSocket).GetEvents().Where(e => e.Name != "OnDisconnected").Select(e => e.Name).ToList();
        // The count is pinned, so adding or removing an event fails here until the number is
        // changed.
        Assert.Equal(44, events.Count);

        foreach (var name in events)
        {
            seen.Clear();
            // The message type is the event name without "On", first letter lowered, e.g.
            // OnMobDeath gives "mobDeath".
            var type = char.ToLowerInvariant(name[2]) + name[3..];
            socket.Dispatch($"{{\"type\":\"{type}\"}}");
            Assert.Equal(name, Assert.Single(seen).Event);
        }
    }

    [Fact]
    public void PayloadMembersAreReadFromBesideTheType()
    {
        var socket = new GameSocket();
        WelcomeMessage? welcome = null;
        PartyUpdateMessage? party = null;
        socket.OnWelcome += m => welcome = m;
        socket.OnPartyUpdate += m => party = m;

        // Block deltas are arrays of mixed values, read back as JSON elements with GetString and
        // GetInt32.
        socket.Dispatch("""{"type":"welcome","id":"p1","blockDeltas":[["3,4,5",0]],"mobs":[{"id":"m1","type":"wolf","elite":"swift"}]}""");
        socket.Dispatch("""{"type":"partyUpdate","partyId":"x","members":[{"name":"Ada","level":3}]}""");

        Assert.Equal("p1", welcome!.Id);
        Assert.Equal("3,4,5", welcome.BlockDeltas[0][0].GetString());
        Assert.Equal(0, welcome.BlockDeltas[0][1].GetInt32());
        Assert.Equal("swift", welcome.Mobs[0].Elite);
        Assert.Equal(("Ada", 3), (party!.Members[0].Name, party.Members[0].Level));
    }

    [Theory]
    [InlineData("""{"type":"noSuchThing","id":"m1"}""")]
    [InlineData("""{"id":"m1"}""")]
    [InlineData("""{"type":"mobDeath","id":{"no":"string"}}""")]
    [InlineData("not json")]
    public void UnknownOrMalformedMessageIsSkippedAndTheNextStillArrives(string bad)
    {
        var socket = new GameSocket();
        var seen = RecordAll(socket);

        socket.Dispatch(bad);
        socket.Dispatch("""{"type":"mobDeath","id":"m7"}""");

        // The bad message raised nothing, so the only recorded event is the following mobDeath.
        var only = Assert.Single(seen);
        Assert.Equal("m7", ((MobDeathMessage)only.Payload).Id);
    }

    [Fact]
    public void ConnectRefusesAnAddressThatIsNotAWebSocketUrl()
    {
        Assert.Equal(Godot.Error.InvalidParameter, new GameSocket().Connect("http://127.0.0.1:8420", "t"));
        Assert.Equal(Godot.Error.InvalidParameter, new GameSocket().Connect("not a url", "t"));
    }
}

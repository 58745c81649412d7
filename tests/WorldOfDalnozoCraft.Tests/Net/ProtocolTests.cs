/*
 * Checks the JSON shapes the client shares with the server under the web serializer defaults: a
 * saved character body's "quests" reads back as Character.QuestProgress, and a client record
 * writes its own "type" tag after its members.
 */
using System.Text.Json;
using WorldOfDalnozoCraft.Net.Protocol;

namespace WorldOfDalnozoCraft.Tests.Net;

public class ProtocolTests
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    [Fact]
    public void SavedQuestsComeBackAsTheCharactersQuestProgress()
    {
        // Main saves an object with a Quests member; the server stores the body's "quests" and
        // returns it with the character.
        var saved = JsonSerializer.Serialize(new
        {
            Level = 4,
            Quests = new List<QuestProgressEntry> { new() { Id = "q1", Progress = 2, Accepted = true } },
        }, Web);

        var character = JsonSerializer.Deserialize<Character>(saved, Web)!;

        var entry = Assert.Single(character.QuestProgress!);
        // TurnedIn is absent from the saved entry, so it reads as false.
        Assert.Equal(("q1", 2, true, false), (entry.Id, entry.Progress, entry.Accepted, entry.TurnedIn));
    }

    [Fact]
    public void ClientRecordsCarryTheirTypeTag()
    {
        var json = JsonSerializer.Serialize(new TradeOfferMsg(5, new List<string> { "g1" }), Web);

        // The type tag is written last, after the record's own members.
        Assert.Equal("""{"gold":5,"itemIds":["g1"],"type":"tradeOffer"}""", json);
    }
}

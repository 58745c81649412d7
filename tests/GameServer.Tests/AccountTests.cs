/*
 * Drives the account HTTP calls through AccountClient against the server fixture. It covers login
 * by code, using the code printed on the server console, then saving and reselecting a character,
 * and the refusals of taken or empty names. Each refusal surfaces as an HttpRequestException whose
 * message is the server's text.
 */
using System.Text.RegularExpressions;
using WorldOfDalnozoCraft.Net;
using WorldOfDalnozoCraft.Net.Protocol;

namespace GameServer.Tests;

/// <summary>
/// Tests in the "server" collection are not run in parallel with each other.
/// </summary>
[Collection("server")]
public sealed class AccountTests(ServerFixture server)
{
    [Fact]
    public async Task LoginByCode_RefusesAWrongCodeAndAcceptsThePrintedOne()
    {
        var account = new AccountClient(server.Url);
        // The address is padded and mixed-case, while the console line searched next is lower-case
        // and trimmed. Groups[1] holds the six digits.
        await account.StartLoginAsync("  Mia@Example.com ");
        var code = Regex.Match(server.Console.ToString(), @"Login code for mia@example\.com: (\d{6})").Groups[1].Value;
        // Any six digits other than the printed code serve as the wrong one.
        var wrong = code == "000000" ? "000001" : "000000";

        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => account.VerifyLoginAsync("mia@example.com", wrong));
        var view = await account.VerifyLoginAsync("mia@example.com", code);

        Assert.Equal("That code is not right.", refused.Message);
        Assert.Equal("mia@example.com", view.Email);
        Assert.False(string.IsNullOrEmpty(account.Token));
    }

    [Fact]
    public async Task SaveThenReselect_RestoresProgressQuestsAndInventory()
    {
        var account = new AccountClient(server.Url);
        await account.LoginForTestAsync("saver@example.com");
        var created = await account.CreateCharacterAsync("Saver", "mage", "#aa3300", "pony");
        await account.SelectCharacterAsync(created.Id);

        // The save body is an anonymous object. After reselecting, the level, title, wood count
        // and the single quest must come back as sent.
        await account.SaveAsync(new
        {
            Level = 3, Xp = 40.0, XpToLevel = 156.0, MaxHealth = 124.0, MaxMana = 62.0, Attack = 14.0, Defense = 4.0, Title = "Peacebringer",
            Quests = new List<QuestProgressEntry> { new() { Id = "story_restless_heart", Progress = 2, Accepted = true } },
            Inventory = new Dictionary<string, int> { ["wood"] = 4 },
        });
        var reselected = await account.SelectCharacterAsync(created.Id);

        Assert.Equal((3, "Peacebringer", 4), (reselected.Level, reselected.Title, reselected.Inventory["wood"]));
        var quest = Assert.Single(reselected.QuestProgress!);
        // TurnedIn is not part of the save and must come back false.
        Assert.Equal(("story_restless_heart", 2, true, false), (quest.Id, quest.Progress, quest.Accepted, quest.TurnedIn));
    }

    [Fact]
    public async Task CreateCharacter_RefusesATakenOrEmptyName()
    {
        var account = new AccountClient(server.Url);
        await account.LoginForTestAsync("names@example.com");
        await account.CreateCharacterAsync("Brynja", "hunter", "#112233", "short");

        // Names clash regardless of case, and a blank name is refused. Neither refusal adds a
        // character, so exactly one remains.
        var taken = await Assert.ThrowsAsync<HttpRequestException>(() => account.CreateCharacterAsync("brynja", "mage", "#112233", null));
        var empty = await Assert.ThrowsAsync<HttpRequestException>(() => account.CreateCharacterAsync("  ", "mage", "#112233", null));

        Assert.Equal("You already have a character named brynja.", taken.Message);
        Assert.Equal("Enter a character name.", empty.Message);
        Assert.Single((await account.RefreshCharactersAsync()).Characters);
    }
}

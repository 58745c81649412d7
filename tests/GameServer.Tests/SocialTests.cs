/*
 * Plays two or three joined clients against the server over their sockets and checks the messages
 * each receives for parties, duels, guilds, chat and trades. Each step sends on one socket, then
 * awaits the matching message type on the relevant client through NextAsync. An optional predicate
 * skips earlier messages of that type, so the order of sends and awaits is the order the server
 * must answer in. StepOutsideAsync moves both players out of the safe zone and waits for a tick to
 * confirm it; FoundGuildAsync builds a two-member guild.
 */
using WorldOfDalnozoCraft.Net.Protocol;

namespace GameServer.Tests;

[Collection("server")]
public sealed class SocialTests(ServerFixture server)
{
    /// <summary>Both stand on the road east of the village, outside every safe zone, and the
    /// server has seen it.</summary>
    private static async Task StepOutsideAsync(Client a, Client b)
    {
        // The two players stand one block apart on x, at the same height and z.
        a.Socket.SendMove(41.5, 13, 21.5, 0, 100);
        b.Socket.SendMove(42.5, 13, 21.5, 0, 100);
        // Waiting for a tick whose roster shows both new x values makes sure the server applied
        // the moves before a duel is asked for.
        await a.NextAsync<TickMessage>("tick", t => t.Roster.Any(r => r.Id == a.Id && r.X == 41.5) && t.Roster.Any(r => r.Id == b.Id && r.X == 42.5));
    }

    /// <summary>A founds a guild and B joins it through an invite.</summary>
    private static async Task<GuildUpdateMessage> FoundGuildAsync(Client founder, Client member, string name)
    {
        founder.Socket.SendGuildCreate(name);
        // The founder's own update is awaited first, so the guild exists before the invite goes
        // out.
        await founder.NextAsync<GuildUpdateMessage>("guildUpdate");
        founder.Socket.SendGuildInvite(member.Name);
        var invite = await member.NextAsync<GuildInviteMessage>("guildInvite");
        // The answer names the inviter by the id carried in the invite.
        member.Socket.SendGuildRespond(invite.FromId, true);
        // The predicate skips the one-member update, so both views are read only after the join is
        // reflected.
        await founder.NextAsync<GuildUpdateMessage>("guildUpdate", g => g.Members.Count == 2);
        return await member.NextAsync<GuildUpdateMessage>("guildUpdate", g => g.Members.Count == 2);
    }

    [Fact]
    public async Task PartyInvite_Accepted_GivesBothThePartyWithItsMembers()
    {
        using var a = await server.JoinAsync("Ada");
        using var b = await server.JoinAsync("Bo");

        a.Socket.SendPartyInvite("Bo");
        var invite = await b.NextAsync<InviteMessage>("partyInvite");
        // The invite is sent by name but answered by the inviter's id.
        b.Socket.SendPartyRespond(invite.FromId, true);
        var forA = await a.NextAsync<PartyUpdateMessage>("partyUpdate");
        var forB = await b.NextAsync<PartyUpdateMessage>("partyUpdate");

        Assert.Equal((a.Id, "Ada"), (invite.FromId, invite.FromName));
        Assert.NotNull(forA.PartyId);
        Assert.Equal(forA.PartyId, forB.PartyId);
        // The member list is expected in the order Ada, then Bo.
        Assert.Equal(["Ada", "Bo"], forB.Members.Select(m => m.Name));
    }

    [Fact]
    public async Task Duel_OutsideTheSafeZone_RunsUntilOneLosesTheirHealth()
    {
        using var a = await server.JoinAsync("Duelist");
        using var b = await server.JoinAsync("Rival");
        // Duels are refused in the village where players join, so both step out first.
        await StepOutsideAsync(a, b);

        a.Socket.SendDuelRequest("Rival");
        var request = await b.NextAsync<InviteMessage>("duelRequest");
        b.Socket.SendDuelRespond(request.FromId, true);
        var start = await a.NextAsync<DuelStartMessage>("duelStart");
        await b.NextAsync<DuelStartMessage>("duelStart");
        double dealt = 0;
        // At most 30 swings, stopping once 100 damage has landed. Each swing waits for the rival's
        // damage message, so attacks never outrun the server's replies.
        for (var round = 0; round < 30 && dealt < 100; round++)
        {
            a.Socket.SendAttackPlayer(b.Id, "sword");
            dealt += (await b.NextAsync<PlayerDamageMessage>("playerDamage")).Damage;
        }
        // Both sides learn the winner, which must be A, who did all the attacking.
        var endForA = await a.NextAsync<DuelEndMessage>("duelEnd");
        var endForB = await b.NextAsync<DuelEndMessage>("duelEnd");

        Assert.Equal((a.Id, b.Id), (start.AId, start.BId));
        Assert.True(dealt >= 100);
        Assert.Equal((a.Id, "Duelist"), (endForA.WinnerId, endForA.WinnerName));
        Assert.Equal(a.Id, endForB.WinnerId);
    }

    [Fact]
    public async Task DuelRequest_InsideTheVillage_IsRefused()
    {
        using var a = await server.JoinAsync("Hothead");
        using var b = await server.JoinAsync("Calm");

        a.Socket.SendDuelRequest("Calm");
        // There is no StepOutsideAsync here: both players are still where they joined, inside the
        // village.
        var refusal = await a.NextAsync<ErrorMessage>("duelError");

        Assert.Equal("No duels inside a safe zone - step outside first.", refusal.Message);
    }

    [Fact]
    public async Task Guild_CreateInviteJoin_ListsBothAndTagsTheRoster()
    {
        using var a = await server.JoinAsync("Founder");
        using var b = await server.JoinAsync("Recruit");

        var update = await FoundGuildAsync(a, b, "Dawnguard");
        // Within the wait, a tick's roster shows the new member with the guild's tag.
        await a.NextAsync<TickMessage>("tick", t => t.Roster.Any(r => r.Id == b.Id && r.GuildName == "Dawnguard"));

        Assert.Equal("Dawnguard", update.Name);
        // The update is the recruit's view, so IsFounder is false, while the member list still
        // marks Founder as founder.
        Assert.False(update.IsFounder);
        Assert.Equal([("Founder", "founder"), ("Recruit", "member")], update.Members.Select(m => (m.Name, m.Rank)));
        Assert.All(update.Members, m => Assert.True(m.Online));
    }

    [Fact]
    public async Task GuildDisband_ByAMemberWhoIsNotTheFounder_IsRefused()
    {
        using var a = await server.JoinAsync("Keeper");
        using var b = await server.JoinAsync("Upstart");
        await FoundGuildAsync(a, b, "Lanternbearers");

        b.Socket.SendGuildDisband();
        var refusal = await b.NextAsync<ErrorMessage>("guildError");

        Assert.Equal("Only the founder can disband the guild.", refusal.Message);
    }

    [Fact]
    public async Task GuildChat_ReachesOnlyTheGuildsMembers()
    {
        using var a = await server.JoinAsync("Herald");
        using var b = await server.JoinAsync("Squire");
        using var c = await server.JoinAsync("Outsider");
        await FoundGuildAsync(a, b, "Quiet Circle");

        // The guild line is sent first. Because the outsider's first chat message must be the
        // global one, the guild line never reached them.
        a.Socket.SendChat("for the guild only", "guild");
        a.Socket.SendChat("hello everyone", "global");
        var toMember = await b.NextAsync<ChatMessage>("chat");
        var toOutsider = await c.NextAsync<ChatMessage>("chat");

        Assert.Equal(("Herald", "for the guild only", "guild"), (toMember.Name, toMember.Text, toMember.Channel));
        Assert.Equal(("hello everyone", "global"), (toOutsider.Text, toOutsider.Channel));
    }

    [Fact]
    public async Task Trade_BothConfirm_GoldChangesHands()
    {
        using var a = await server.JoinAsync("Merchant");
        using var b = await server.JoinAsync("Buyer");
        a.Socket.SendTradeRequest("Buyer");
        b.Socket.SendTradeRespond((await b.NextAsync<InviteMessage>("tradeRequest")).FromId, true);
        await b.NextAsync<TradeStartMessage>("tradeStart");

        // A offers seven gold and no items, and B offers nothing.
        a.Socket.SendTradeOffer(7, []);
        var offered = await b.NextAsync<TradeUpdateMessage>("tradeUpdate");
        a.Socket.SendTradeConfirm();
        b.Socket.SendTradeConfirm();
        var endForA = await a.NextAsync<TradeEndMessage>("tradeEnd");
        var endForB = await b.NextAsync<TradeEndMessage>("tradeEnd");

        Assert.Equal((7, 0), (offered.AOffer.Gold, offered.BOffer.Gold));
        Assert.True(endForA.Ok && endForB.Ok);
        // Both start with 20 gold: 20 - 7 = 13 for the merchant and 20 + 7 = 27 for the buyer.
        Assert.Equal((13, 27), (endForA.Gold, endForB.Gold));
    }

    [Fact]
    public async Task Trade_Cancelled_EndsItForBothWithTheReason()
    {
        using var a = await server.JoinAsync("Haggler");
        using var b = await server.JoinAsync("Skeptic");
        a.Socket.SendTradeRequest("Skeptic");
        b.Socket.SendTradeRespond((await b.NextAsync<InviteMessage>("tradeRequest")).FromId, true);
        await a.NextAsync<TradeStartMessage>("tradeStart");

        b.Socket.SendTradeCancel();
        var endForA = await a.NextAsync<TradeEndMessage>("tradeEnd");
        var endForB = await b.NextAsync<TradeEndMessage>("tradeEnd");

        Assert.False(endForA.Ok || endForB.Ok);
        // The message to A names B, who cancelled.
        Assert.Equal("Skeptic cancelled the trade.", endForA.Message);
    }
}

/*
 * Checks server-side world rules through a joined client: harvesting is allowed only on
 * resource-node cells, a kill awards loot, and a shop purchase is refused without enough gold.
 */
using WorldKernel;
using WorldOfDalnozoCraft.Net.Protocol;

namespace GameServer.Tests;

[Collection("server")]
public sealed class WorldTests(ServerFixture server)
{
    [Fact]
    public async Task Harvest_OfANodeCellIsAcceptedAndCounted_OfAnotherCellRejected()
    {
        using var me = await server.JoinAsync("Miner");
        // Recomputes the nodes from the WorldConfig constants to find an ore cell to dig.
        var height = new HeightField(WorldConfig.WorldSize, WorldConfig.WorldHeight, WorldConfig.WorldSeed);
        var ore = ResourceNodes.ComputeResourceNodes(height, WorldConfig.WorldSize, WorldConfig.WorldSeed)
            .First(n => n.Value.OriginalType == Block.Ore).Key;

        me.Socket.SendBlockChange(ore.X, ore.Y, ore.Z, 0);
        var change = await me.NextAsync<BlockChangeMessage>("blockChange", c => c.X == ore.X && c.Y == ore.Y && c.Z == ore.Z);
        // The test expects (20, 30, 20) to be no node cell, so this change must be rejected.
        me.Socket.SendBlockChange(20, 30, 20, 0);
        await me.NextAsync<BlockChangeRejectedMessage>("blockChangeRejected");

        Assert.Equal(Block.Air, change.BlockType);
        // Digging the ore cell is counted as one stone on the character.
        Assert.Equal(1, (await me.Account.RefreshCharactersAsync()).Characters[0].Inventory["stone"]);
    }

    [Fact]
    public async Task Kill_GivesTheKillerLoot()
    {
        using var me = await server.JoinAsync("Slayer");
        // Picks the mob with the lowest maximum health to keep the number of swings low.
        var mob = me.Welcome.Mobs.MinBy(m => m.MaxHealth)!;
        me.Socket.SendMove(mob.X + 1, mob.Y, mob.Z, 0, 100);

        LootAwardMessage? loot = null;
        // Loot is read right after the update that shows health at or below zero; the death
        // broadcast is awaited after the loop.
        for (var swing = 0; swing < 20 && loot == null; swing++)
        {
            me.Socket.SendAttack(mob.Id, "sword");
            var update = await me.NextAsync<MobUpdateMessage>("mobUpdate", u => u.Mob.Id == mob.Id);
            if (update.Mob.Health <= 0) loot = await me.NextAsync<LootAwardMessage>("lootAward");
        }

        await me.NextAsync<MobDeathMessage>("mobDeath", d => d.Id == mob.Id);
        Assert.NotNull(loot);
        Assert.Equal((mob.Type, mob.X, mob.Z), (loot.MobType, loot.X, loot.Z));
        Assert.True(loot.Xp > 0 && loot.Gold > 0);
        // A fresh character holds 20 gold, so the total is 20 plus the award.
        Assert.Equal(20 + loot.Gold, loot.GoldTotal);
    }

    [Fact]
    public async Task ShopBuy_WithTooLittleGoldIsRefused()
    {
        using var me = await server.JoinAsync("Shopper");
        var grimbold = Village.Vendors.First(v => v.Id == "grimbold");
        // Stands one block from the vendor, so the refusal must be about gold, at a price of 60.
        me.Socket.SendMove(grimbold.X + 1, 13, grimbold.Z, 0, 100);

        me.Socket.SendShopBuy("grimbold", "steel_sword", 1);
        var result = await me.NextAsync<ShopResultMessage>("shopResult");

        Assert.False(result.Ok);
        Assert.Equal("Not enough gold: Steel Sword costs 60.", result.Message);
    }
}

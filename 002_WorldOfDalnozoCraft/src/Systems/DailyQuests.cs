/*
 * Picks a fixed set of daily quests from a template pool, so every request on the same local
 * calendar day gets the same set. ForToday hashes the yyyyMMdd key from TodayKey twice, once for a
 * starting offset and once for a stride, and walks the pool with them. A linear scan then tops up
 * the picks, and each chosen template becomes a QuestDef whose id embeds the date key.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WorldOfDalnozoCraft.Systems;

/// <summary>Repeatable daily quests from the quest board — three per day, deterministic from the date.</summary>
public static class DailyQuests
{
    public const string GiverId = "daily";
    public const int PerDay = 3;

    // Pool of templates — Type is kill/gather/craft/buy.
    private static readonly DailyTemplate[] Pool =
    {
        new("hunt_goblins", "Daily: Defeat 4 Goblins", "kill", 4, Mob: "goblin", Xp: 70),
        new("hunt_wolves", "Daily: Hunt 3 Wolves", "kill", 3, Mob: "wolf", Xp: 65),
        new("squash_spiders", "Daily: Squash 3 Giant Spiders", "kill", 3, Mob: "spider", Xp: 70),
        new("rout_bandits", "Daily: Rout 3 Bandits", "kill", 3, Mob: "bandit", Xp: 75),
        new("hunt_boars", "Daily: Hunt 4 Boars", "kill", 4, Mob: "boar", Xp: 65),
        new("skeleton_watch", "Daily: Defeat 2 Skeletons", "kill", 2, Mob: "skeleton", Xp: 70, PotionKey: "health_potion"),
        new("gather_wood", "Daily: Gather 8 Wood", "gather", 8, Resource: "wood", Xp: 60),
        new("gather_stone", "Daily: Gather 6 Stone", "gather", 6, Resource: "stone", Xp: 65),
        new("harvest_wheat", "Daily: Harvest 5 Wheat", "gather", 5, Resource: "wheat", Xp: 65),
        new("gather_berries", "Daily: Pick 4 Berries", "gather", 4, Resource: "berry", Xp: 60),
        new("craft_something", "Daily: Craft 2 Items", "craft", 2, Xp: 70, PotionKey: "mana_potion"),
        new("market_run", "Daily: Buy from a Vendor", "buy", 1, Xp: 55),
    };

    /// <summary>
    /// FNV-1a over the date characters, with the salt mixed in through a multiplicative constant.
    /// Salt 0 leaves the hash unchanged, so salts 0 and 1 give ForToday two different values from
    /// one date.
    /// </summary>
    private static uint HashDate(string dateKey, int salt)
    {
        uint h = 2166136261u;
        foreach (char c in dateKey) h = (h ^ c) * 16777619u;
        return h ^ unchecked((uint)(salt * 2654435761L));
    }

    /// <summary>The current date as a yyyyMMdd key.</summary>
    public static string TodayKey() => DateTime.Now.ToString("yyyyMMdd");

    private sealed record DailyTemplate(string Slug, string Name, string Type, int Target,
        string Resource = null, string Mob = null, int Xp = 0, string PotionKey = null);

    /// <summary>Today's three quests, deterministic per date.</summary>
    public static QuestDef[] ForToday()
    {
        string key = TodayKey();
        var picked = new List<DailyTemplate>();
        int start = (int)(HashDate(key, 0) % (uint)Pool.Length);
        // Walk the pool from today's offset with a date-derived step, skipping templates already picked.
        int step = 1 + (int)(HashDate(key, 1) % (uint)(Pool.Length - 1));
        // With 12 templates the step is 1 to 11. A step that shares a factor with 12 revisits
        // indices: with start 5 and step 6, the walk only reaches 5 and 11, so it ends after 24
        // tries with two picks.
        for (int i = 0; picked.Count < PerDay && i < Pool.Length * 2; i++)
        {
            var t = Pool[(start + i * step) % Pool.Length];
            // Contains compares records by value, and distinct slugs keep every template unequal.
            if (!picked.Contains(t)) picked.Add(t);
        }
        // Linear fallback fills what the stride missed. A pool smaller than PerDay returns fewer
        // quests.
        for (int i = 0; picked.Count < PerDay && i < Pool.Length; i++)
        {
            // Continuing that example, i=0 lands on index 5 again, and i=1 adds index 6 as the
            // third quest.
            var t = Pool[(start + i) % Pool.Length];
            if (!picked.Contains(t)) picked.Add(t);
        }
        // Because the id carries the date key, the same template gets a new id each day. A
        // PotionKey becomes a one-entry item dictionary; otherwise Items stays null.
        return picked.Select(t => new QuestDef(
            Id: "daily_" + key + "_" + t.Slug, Name: t.Name, Type: t.Type,
            Target: t.Target, Giver: GiverId, Resource: t.Resource, Mob: t.Mob,
            Reward: new QuestReward(Xp: t.Xp,
                Items: t.PotionKey != null ? new Dictionary<string, int> { [t.PotionKey] = 1 } : null)
        )).ToArray();
    }
}

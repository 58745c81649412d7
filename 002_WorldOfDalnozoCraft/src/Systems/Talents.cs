/*
 * Defines each class's talents and totals what a character's picks add. For resolves a class id to
 * that class's talent array, or to an empty array when the id is null or unknown. BonusFor walks
 * only that array and reads each talent's rank from a dictionary keyed by talent id. Ranks stored
 * for other classes' talents are therefore ignored. Each rank is clamped to [0, MaxRanks],
 * multiplied into every field of the talent's effect, and summed into a single TalentEffect.
 */
using System.Collections.Generic;

namespace WorldOfDalnozoCraft.Systems
{
    /// <summary>Bonuses a player's talent picks add on top of their gear and level when counted.</summary>
    public sealed record TalentEffect(double DmgPct = 0, double CdPct = 0, double ManaFlat = 0);

    /// <summary>
    /// One talent - a passive modifier the player picks up to <see cref="MaxRanks"/> times.
    /// </summary>
    public sealed record TalentData(string Id, string Name, string Icon, int MaxRanks, TalentEffect Effect, string Describe);

    /// <summary>Each class's starter talents.</summary>
    public static class Talents
    {
        /// <summary>
        /// Each class gets three talents of three ranks each, one per effect field: +4% damage, -4%
        /// cooldown, or +8 flat mana per rank.
        /// </summary>
        public static readonly Dictionary<string, TalentData[]> ByClass = new()
        {
            ["warrior"] = new[]
            {
                new TalentData("w_might",  "Might",          "💥", 3, new TalentEffect(DmgPct: 4),  "Increases ability damage by 4% per rank."),
                new TalentData("w_haste",  "Battle Haste",   "⏱️", 3, new TalentEffect(CdPct: 4),   "Reduces ability cooldowns by 4% per rank."),
                new TalentData("w_vigor",  "Vigor",          "❤️", 3, new TalentEffect(ManaFlat: 8), "Increases max mana by 8 per rank."),
            },
            ["mage"] = new[]
            {
                new TalentData("m_might",  "Arcane Power",   "💥", 3, new TalentEffect(DmgPct: 4),  "Increases ability damage by 4% per rank."),
                new TalentData("m_haste",  "Spell Haste",    "⏱️", 3, new TalentEffect(CdPct: 4),   "Reduces ability cooldowns by 4% per rank."),
                new TalentData("m_vigor",  "Mana Font",      "🔮", 3, new TalentEffect(ManaFlat: 8), "Increases max mana by 8 per rank."),
            },
            ["hunter"] = new[]
            {
                new TalentData("h_might",  "Deadly Aim",     "💥", 3, new TalentEffect(DmgPct: 4),  "Increases ability damage by 4% per rank."),
                new TalentData("h_haste",  "Quickdraw",      "⏱️", 3, new TalentEffect(CdPct: 4),   "Reduces ability cooldowns by 4% per rank."),
                new TalentData("h_vigor",  "Steady Focus",   "🔮", 3, new TalentEffect(ManaFlat: 8), "Increases max mana by 8 per rank."),
            },
            ["paladin"] = new[]
            {
                new TalentData("p_might",  "Righteous Fury", "💥", 3, new TalentEffect(DmgPct: 4),  "Increases ability damage by 4% per rank."),
                new TalentData("p_haste",  "Zeal",           "⏱️", 3, new TalentEffect(CdPct: 4),   "Reduces ability cooldowns by 4% per rank."),
                new TalentData("p_vigor",  "Devotion",       "🔮", 3, new TalentEffect(ManaFlat: 8), "Increases max mana by 8 per rank."),
            },
        };

        /// <summary>
        /// Returns the array stored in the dictionary itself, not a copy. Because the fallback is
        /// an empty array, callers can iterate the result without a null check.
        /// </summary>
        public static TalentData[] For(string? classId) =>
            classId != null && ByClass.TryGetValue(classId, out var list) ? list : System.Array.Empty<TalentData>();

        /// <summary>Total bonus a character's talent picks add.</summary>
        public static TalentEffect BonusFor(string? classId, Dictionary<string, int> talents)
        {
            double dmg = 0, cd = 0, mana = 0;
            foreach (var t in For(classId))
            {
                // A missing id reads as 0. Out-of-range values are clamped, so a stored 5 counts
                // as 3 and a negative value counts as 0.
                var ranks = System.Math.Clamp(talents.GetValueOrDefault(t.Id), 0, t.MaxRanks);
                if (ranks == 0) continue;
                // Every field is added, not just the non-zero one, so a talent with a mixed effect
                // would still be counted fully.
                dmg += t.Effect.DmgPct * ranks;
                cd += t.Effect.CdPct * ranks;
                mana += t.Effect.ManaFlat * ranks;
            }
            // The arguments are positional and follow the record's order: damage, cooldown, mana.
            // For example, a warrior with w_might at 2 and w_vigor at 3 gets (8, 0, 24).
            return new TalentEffect(dmg, cd, mana);
        }
    }
}

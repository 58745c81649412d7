/*
 * Holds the four playable classes, each with three abilities, in a table keyed by class id, and
 * provides lookups and level-scaled estimates over it. ByCharacterClass resolves an id to its
 * class, or null when the id is null or not a key. AbilityById goes through that lookup, so it
 * returns null when either the class or the ability id is not found. EstimateDamage adds 1.2 per
 * level to an ability's Damage, rounds, and never returns less than 1; for example, a Damage of 24
 * at level 5 gives 24 + 6 = 30. EstimateHeal adds 1.5 per level to Heal and has no such floor.
 */
using System.Collections.Generic;
using System.Linq;

namespace WorldOfDalnozoCraft.Systems
{
    /// <summary>
    /// The four starter classes (Warrior/Mage/Hunter/Paladin), each with three abilities.
    /// </summary>
    public static class Classes
    {
        /// <summary>
        /// Keys are the lowercase ids that every lookup here takes, and the default string comparer
        /// makes them case-sensitive, so "Warrior" finds nothing. Each key matches the first
        /// argument of its ClassData. The fourth AbilityData argument is one of the kind strings
        /// "target", "aoe", "aoe_target" or "selfheal". The field is readonly, but that only fixes
        /// the reference; entries can still be added or replaced at runtime.
        /// </summary>
        public static readonly Dictionary<string, ClassData> All = new()
        {
            ["warrior"] = new ClassData("warrior", "Warrior", "⚔️", "Melee bruiser - wade in and hit hard.",
                new[]
                {
                    new AbilityData("heroic_strike", "Heroic Strike", "⚔️", "target", 10, 3,  24,  0, 4.5, 0,    "A mighty melee blow for heavy damage."),
                    new AbilityData("whirlwind",     "Whirlwind",     "🌀", "aoe",    22, 8,  15,  0, 0,   5.5,  "Spin and damage every enemy around you."),
                    new AbilityData("battle_shout",  "Battle Shout",  "💪", "selfheal", 18, 16,  0, 32, 0, 0,   "Rally yourself, restoring health."),
                }),
            ["mage"] = new ClassData("mage", "Mage", "🔥", "Ranged caster - burn them down from afar.",
                new[]
                {
                    new AbilityData("fireball",    "Fireball",    "🔥", "target", 14, 2.5, 28, 0, 26,  0,   "Hurl a fireball at your target."),
                    new AbilityData("frost_nova",  "Frost Nova",  "❄️", "aoe",    24, 10, 12,  0, 0,  6.5,  "Freeze and damage enemies around you, slowing them."),
                    new AbilityData("arcane_mend", "Arcane Mend", "✨", "selfheal", 20, 14, 0, 28, 0, 0,   "Weave arcane energy into healing."),
                }),
            ["hunter"] = new ClassData("hunter", "Hunter", "🏹", "Sharpshooter - precise shots at long range.",
                new[]
                {
                    new AbilityData("aimed_shot",  "Aimed Shot",  "🏹", "target",     12, 3,  26, 0, 32, 0, "A carefully aimed shot for heavy damage."),
                    new AbilityData("multi_shot",  "Multi-Shot",  "🎯", "aoe_target", 22, 9,  14, 0, 26, 5, "Hit your target and every enemy near it."),
                    new AbilityData("swift_mend",  "Swift Mend",  "🌿", "selfheal", 18, 14, 0, 26, 0, 0,   "Patch yourself up with practiced hands."),
                }),
            ["paladin"] = new ClassData("paladin", "Paladin", "🔨", "Holy crusader - smite evil, outlast everything.",
                new[]
                {
                    new AbilityData("holy_strike",   "Holy Strike",   "🔨", "target", 11, 3,  22, 0, 4.5, 0,   "Crush your target with holy might."),
                    new AbilityData("consecration",  "Consecration",  "☀️", "aoe",    24, 9, 13, 0, 0,  6,    "Sanctify the ground, searing every enemy around you."),
                    new AbilityData("lay_on_hands",  "Lay on Hands",  "🙌", "selfheal", 22, 18, 0, 42, 0, 0,   "Channel the Light into a mighty heal."),
                }),
        };

        /// <summary>The class a character picked, or <c>null</c> before they've picked one.</summary>
        public static ClassData? ByCharacterClass(string? classId) =>
            classId != null && All.TryGetValue(classId, out var data) ? data : null;

        /// <summary>Find a single ability of the given class by id.</summary>
        public static AbilityData? AbilityById(string? classId, string abilityId) =>
            ByCharacterClass(classId)?.Abilities.FirstOrDefault(a => a.Id == abilityId);

        /// <summary>Rough estimate of an ability's landed damage at a given player level.</summary>
        public static int EstimateDamage(AbilityData ability, int level) => System.Math.Max(1, (int)System.Math.Round(ability.Damage + level * 1.2));

        /// <summary>Rough estimate of an ability's landed heal at a given player level.</summary>
        public static int EstimateHeal(AbilityData ability, int level) => (int)System.Math.Round(ability.Heal + level * 1.5);
    }
}

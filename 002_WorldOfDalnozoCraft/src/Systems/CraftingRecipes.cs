using System.Collections.Generic;
using System.Linq;

namespace WorldOfDalnozoCraft.Systems
{
    /// <summary>
    /// One crafting recipe - what it consumes and what it makes.
    /// </summary>
    /// <param name="Kind"><c>null</c> for plain materials/consumables, "gear" for Forge recipes.</param>
    /// <param name="Slot">The equipment slot a <c>kind == "gear"</c> recipe produces.</param>
    /// <param name="Gives">Items produced; <c>null</c> for gear recipes.</param>
    public sealed record Recipe(
        string Id,
        string Name,
        string Icon,
        string Kind,
        string Slot,
        Dictionary<string, int> Cost,
        Dictionary<string, int> Gives,
        string Describe);

    /// <summary>
    /// Every Forge recipe (equipment at Uncommon or better) plus the cheap basic ones.
    /// </summary>
    public static class CraftingRecipes
    {
        /// <summary>
        /// Basic recipes pass null! for Kind and Slot, and gear recipes pass null! for Gives,
        /// despite the non-nullable types. Callers must check Kind == "gear" before reading Gives
        /// or Slot. Ids are unique, but outputs are not: bake_bread and brew_health both give
        /// health_potion, and brew_berry_tonic and brew_mana both give mana_potion. CanCraft treats
        /// a missing inventory key as 0, is true for an empty Cost, and removes nothing itself.
        /// CostLabel joins each entry as "count name", so forge_weapon's three entries read "8 wood
        /// · 15 stone · 3 crystal".
        /// </summary>
        public static readonly Recipe[] All = new[]
        {
            // Basic
            new Recipe(Id: "cut_planks", Name: "Cut Planks", Icon: "🪚", Kind: null!, Slot: null!, Cost: new() { ["wood"] = 1 }, Gives: new() { ["plank"] = 4 }, Describe: "Saw 1 wood into 4 planks"),
            new Recipe(Id: "craft_torches", Name: "Craft Torches", Icon: "🕯️", Kind: null!, Slot: null!, Cost: new() { ["wood"] = 1, ["stone"] = 1 }, Gives: new() { ["torch"] = 3 }, Describe: "Light for the Deep Mine"),
            new Recipe(Id: "brew_health", Name: "Brew Health Potion", Icon: "🧪", Kind: null!, Slot: null!, Cost: new() { ["leaves"] = 4, ["crystal"] = 1 }, Gives: new() { ["health_potion"] = 1 }, Describe: "Restores 40 health (press H)"),
            new Recipe(Id: "brew_mana", Name: "Brew Mana Potion", Icon: "🔮", Kind: null!, Slot: null!, Cost: new() { ["leaves"] = 3, ["crystal"] = 1 }, Gives: new() { ["mana_potion"] = 1 }, Describe: "Restores 30 mana (press N)"),

            // Forge (gear)
            new Recipe(Id: "forge_weapon", Name: "Forge a Weapon", Icon: "⚔️", Kind: "gear", Slot: "weapon", Cost: new() { ["wood"] = 8, ["stone"] = 15, ["crystal"] = 3 }, Gives: null!, Describe: "A crafted weapon, Uncommon or better"),
            new Recipe(Id: "forge_armor", Name: "Forge Armor", Icon: "🛡️", Kind: "gear", Slot: "armor", Cost: new() { ["stone"] = 20, ["crystal"] = 3 }, Gives: null!, Describe: "Crafted armor, Uncommon or better"),
            new Recipe(Id: "cut_trinket", Name: "Cut a Trinket", Icon: "💍", Kind: "gear", Slot: "trinket", Cost: new() { ["crystal"] = 6 }, Gives: null!, Describe: "A crafted trinket, Uncommon or better"),

            // Food and drink
            new Recipe(Id: "bake_bread", Name: "Bake Bread", Icon: "🍞", Kind: null!, Slot: null!, Cost: new() { ["wheat"] = 3 }, Gives: new() { ["health_potion"] = 1 }, Describe: "Restores 40 health (press H)"),
            new Recipe(Id: "brew_berry_tonic", Name: "Brew Berry Tonic", Icon: "🍹", Kind: null!, Slot: null!, Cost: new() { ["berry"] = 3 }, Gives: new() { ["mana_potion"] = 1 }, Describe: "Restores 30 mana (press N)"),
        };

        /// <summary>True when the caller already holds everything <paramref name="recipe"/> consumes.</summary>
        public static bool CanCraft(Recipe recipe, Dictionary<string, int> inventory) =>
            recipe.Cost.All(kv => inventory.GetValueOrDefault(kv.Key) >= kv.Value);

        /// <summary>A short "N name · N name" line of what a recipe consumes, for a panel row.</summary>
        public static string CostLabel(Recipe recipe) => string.Join(" · ", recipe.Cost.Select(kv => $"{kv.Value} {kv.Key}"));
    }
}

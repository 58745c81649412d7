using System.Collections.Generic;
using Godot;

namespace WorldOfDalnozoCraft.Systems;

// Item-quality colours. The classic MMORPG ladder: grey → green → blue → purple →
// orange.
public static class RarityColors
{
    /// <summary>
    /// Keys are lowercase and matched with the default case-sensitive comparer.
    /// </summary>
    public static readonly Dictionary<string, Color> ByRarity = new()
    {
        ["common"]    = Color.Color8(176, 176, 176),
        ["uncommon"]  = Color.Color8(30, 255, 0),
        ["rare"]      = Color.Color8(74, 168, 255),
        ["epic"]      = Color.Color8(163, 53, 238),
        ["legendary"] = Color.Color8(255, 128, 0),
    };

    /// <summary>
    /// Null or unknown rarities fall back to the common grey.
    /// </summary>
    public static Color For(string? rarity) =>
        rarity != null && ByRarity.TryGetValue(rarity, out var c) ? c : ByRarity["common"];

    // Rarer items glow brighter in the loot beam.
    public static float BeamIntensity(string? rarity) => rarity switch
    {
        "legendary" => 1.6f,
        "epic" => 1.35f,
        "rare" => 1.15f,
        "uncommon" => 1.0f,
        _ => 0.85f,
    };
}

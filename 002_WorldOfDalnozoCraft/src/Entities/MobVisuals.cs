/*
 * Gives each mob type id a fixed procedural appearance: body and accent colors, scale, boss flag,
 * body shape, eye color and which accessories the model builds. The entries are stored in one
 * static dictionary, and For is the lookup, falling back to a shared Default record when the id
 * has no entry.
 */
namespace WorldOfDalnozoCraft.Entities;
using System.Collections.Generic;
using Godot;

/// <summary>Procedural look for a mob archetype: <c>Shape</c> "humanoid" | "quadruped" | "arachnid", plus accessories the model builds.</summary>
public readonly record struct MobVisual(Color Color, Color Accent, float Scale, bool Boss, string Shape,
    Color Eyes, bool Tusks, bool Horns, bool Pauldrons, bool HasWeapon);

/// <summary>Per-mob color / scale / accessories so the zones read at a glance.</summary>
public static class MobVisuals
{
    /// <summary>
    /// Builds a fully opaque color from 0–255 channel integers. The byte casts keep only the low 8
    /// bits in the default unchecked context, so channels must stay within 0–255.
    /// </summary>
    private static Color C(int r, int g, int b) => Color.Color8((byte)r, (byte)g, (byte)b, 255);

    /// <summary>
    /// Positional order is body color, accent, scale, boss, shape, eyes, tusks, horns, pauldrons,
    /// weapon. Every boss entry is at least 2.0 scale, while no non-boss entry exceeds 1.6
    /// (frost_troll). Every quadruped and arachnid entry has all four accessory flags false. Keys
    /// use the default ordinal comparer, so lookups must match case exactly.
    /// </summary>
    public static readonly Dictionary<string, MobVisual> All = new()
    {
        // Green Hollow
        ["goblin"]     = new(C(79,154,74),   C(46,107,43),  0.9f, false, "humanoid",  C(255,210,74), false, false, false, true),
        ["skeleton"]   = new(C(228,222,208), C(154,148,132), 1.0f, false, "humanoid",  C(102,224,255), false, false, false, true),
        ["wolf"]       = new(C(125,128,135), C(74,77,84),    0.9f, false, "quadruped", C(255,221,85),  false, false, false, false),
        ["spider"]     = new(C(58,47,63),    C(36,28,40),    0.85f, false, "arachnid", C(255,68,68),   false, false, false, false),
        ["orc_brute"]  = new(C(111,138,61),  C(68,87,31),    1.35f, false, "humanoid", C(255,179,71),  true,  false, false, true),
        ["dark_knight"]= new(C(58,63,82),    C(128,144,192), 1.3f,  false, "humanoid", C(255,85,102),  false, false, true,  true),
        ["troll_boss"] = new(C(106,74,122),  C(61,42,73),    2.0f,  true,  "humanoid", C(255,136,51),  false, true,  true,  true),
        // Stonewind Steppe
        ["bandit"]     = new(C(90,74,58),    C(138,106,74),  1.05f, false, "humanoid", C(255,204,102), false, false, false, true),
        ["boar"]       = new(C(122,82,48),   C(74,51,32),    0.8f,  false, "quadruped", C(255,136,68), false, false, false, false),
        ["frost_troll"]= new(C(126,200,227), C(61,106,128),  1.6f,  false, "humanoid", C(170,255,255), false, false, true,  true),
        // Frostpeak
        ["cave_crawler"]=new(C(216,207,168), C(138,127,90),  1.0f,  false, "arachnid", C(157,255,90),  false, false, false, false),
        ["deep_shade"] = new(C(42,36,56),    C(74,63,102),   1.1f,  false, "humanoid", C(178,107,255), false, false, false, true),
        ["stone_golem"]= new(C(122,127,136), C(86,91,100),   2.2f,  true,  "humanoid", C(255,153,68),  false, false, true,  false),
        // Emberfell Crown
        ["salamander"]  = new(C(194,67,30),   C(107,36,16),  1.0f,  false, "quadruped", C(255,207,58), false, false, false, false),
        ["ember_reaver"]= new(C(138,58,34),   C(43,32,28),   1.15f, false, "humanoid", C(255,106,26),  false, false, true,  true),
        ["magma_titan"] = new(C(74,36,24),    C(255,122,42), 2.3f,  true,  "humanoid", C(255,179,71),  false, true,  true,  true),
        // Harvest Vale
        ["field_raider"]  = new(C(122,106,58), C(74,63,34),  1.05f, false, "humanoid", C(255,204,85),  false, false, false, true),
        ["razorback_boar"]= new(C(90,63,40),   C(46,33,22),  1.15f, false, "quadruped", C(255,85,51),  false, false, false, false),
        ["harvest_reaper"]= new(C(42,42,32),   C(216,200,90),2.1f,  true,  "humanoid", C(168,255,90),  false, true,  false, true),
        // Miasma Marsh
        ["wraith"]      = new(C(90,95,120),  C(46,48,68),    1.1f,  false, "humanoid", C(154,216,255), false, false, false, false),
        ["bog_lurker"]  = new(C(63,74,58),   C(36,44,32),    1.0f,  false, "quadruped", C(200,255,106),false, false, false, false),
        ["duskmourne"]  = new(C(44,31,58),   C(106,42,122),  2.2f,  true,  "humanoid", C(216,85,255),  false, true,  true,  true),
    };

    /// <summary>
    /// Used for any id missing from All: a reddish humanoid at scale 1 with white eyes, no boss
    /// flag and no accessories.
    /// </summary>
    private static readonly MobVisual Default = new(C(144,64,64), C(96,40,40), 1f, false, "humanoid", C(255,255,255), false, false, false, false);

    /// <summary>
    /// A miss returns Default, so an unknown or miscased id such as "Goblin" still renders. A null
    /// key throws, because the dictionary lookup rejects null keys.
    /// </summary>
    public static MobVisual For(string mobType) => All.GetValueOrDefault(mobType, Default);
}

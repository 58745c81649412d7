using System.Collections.Generic;
using Godot;

namespace WorldOfDalnozoCraft.Systems;

/// <summary>Per-class marker colors for world nameplates: warrior red, mage blue, hunter green,
/// paladin gold.  A class id we don't know falls back to neutral grey.</summary>
public static class ClassColors
{
    public static readonly Dictionary<string, Color> ByClass = new()
    {
        ["warrior"] = Color.Color8(196, 79, 58),
        ["mage"] = Color.Color8(74, 122, 214),
        ["hunter"] = Color.Color8(90, 156, 74),
        ["paladin"] = Color.Color8(212, 175, 55),
    };

    /// <summary>
    /// Null is checked first because TryGetValue throws on a null key; lookups are case-sensitive.
    /// </summary>
    public static Color For(string classId) => classId != null && ByClass.TryGetValue(classId, out Color c)
        ? c
        : Color.Color8(144, 144, 144);
}

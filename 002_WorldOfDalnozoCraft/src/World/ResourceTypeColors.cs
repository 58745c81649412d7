/*
 * Looks up a fixed colour for a resource type name after lowercasing it, and falls back to a light
 * grey for any name not in the table.
 */
using Godot;
using System.Collections.Generic;

namespace WorldOfDalnozoCraft.World;

/// <summary>Colors used for resource/ore nodes.</summary>
public static class ResourceTypeColors
{
    /// <summary>
    /// Keys must stay lowercase, because GetColor lowercases its input before the lookup.
    /// </summary>
    private static readonly Dictionary<string, Color> Colors = new()
    {
        { "wood", new Color(0.5f, 0.35f, 0.2f, 1.0f) },
        { "stone", new Color(0.4f, 0.4f, 0.45f, 1.0f) },
        { "crystal", new Color(0.3f, 0.2f, 0.6f, 1.0f) },
        { "wheat", new Color(0.8f, 0.6f, 0.3f, 1.0f) },
        { "herb", new Color(0.2f, 0.6f, 0.3f, 1.0f) },
        { "ore", new Color(0.5f, 0.4f, 0.3f, 1.0f) },
        { "fish", new Color(0.3f, 0.5f, 0.8f, 1.0f) },
    };

    public static Color GetColor(string resourceType)
    {
        // For example, "Wood" becomes "wood" and finds brown, while "sand" finds nothing and gets
        // grey.
        return Colors.TryGetValue(resourceType.ToLower(), out var color)
            ? color
            : new Color(0.7f, 0.7f, 0.7f, 1.0f);
    }
}

/*
 * Maps a world position to fog settings taken from the nearest-reaching named zone. Palettes are
 * keyed by zone id and matched against the islands in Zones.Islands. At picks a single strongest
 * zone instead of blending several.
 */
using System;
using System.Collections.Generic;
using Godot;
using WorldKernel;

namespace WorldOfDalnozoCraft.World;

public static class ZoneAtmosphere
{
    public readonly record struct Palette(Color Fog, float MaxAmount, float DensityAdd,
        bool GroundMist);

    static readonly Dictionary<string, Palette> ByZone = new()
    {
        { "joschiheim", new Palette(new Color(0.68f, 0.8f, 0.70f), 0.35f, 0.0015f, false) },
        { "frosthold", new Palette(new Color(0.74f, 0.82f, 0.93f), 0.55f, 0.010f, false) },
        { "emberreach", new Palette(new Color(0.64f, 0.42f, 0.32f), 0.55f, 0.012f, false) },
        { "sunmeadow", new Palette(new Color(0.93f, 0.85f, 0.58f), 0.42f, 0.004f, false) },
        { "duskmere", new Palette(new Color(0.40f, 0.38f, 0.47f), 0.6f, 0.022f, true) },
    };

    /// <summary>
    /// Sample all zones' palettes at a world position. Returns the strongest zone's target fog
    /// colour, max fog amount additive, density additive, and whether ground mist should fire.
    /// </summary>
    public static (Color fog, float maxAmount, float densityAdd, bool groundMist) At(double x, double z)
    {
        var best = default(Palette);
        var bestWeight = 0f;
        foreach (var island in Zones.Islands)
        {
            if (!ByZone.TryGetValue(island.Id, out var pal))
                continue;
            var dx = x - island.X;
            var dz = z - island.Z;
            var d = Math.Sqrt(dx * dx + dz * dz);
            // The weight is 1 anywhere inside the island radius and falls linearly to 0 at 18
            // units past it. For example, radius 40 and distance 49 give 1 - 9/18 = 0.5.
            var weight = Mathf.Clamp((float)(1.0 - (d - island.Radius) / 18.0), 0f, 1f);
            // The comparison is strict, so on a tie the first island listed keeps the win.
            if (weight > bestWeight)
            {
                bestWeight = weight;
                best = pal;
            }
        }
        // With no zone in reach, the weight is 0 and the default palette yields zero colour, zero
        // amounts and no mist. Ground mist needs a weight above 0.4, so a duskmere weight of 0.5
        // gives mist, fog 0.3 and density 0.011.
        return (best.Fog, bestWeight * best.MaxAmount, bestWeight * best.DensityAdd,
            best.GroundMist && bestWeight > 0.4f);
    }
}

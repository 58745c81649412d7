/*
 * Computes each terrain column's height and biome index for a world of noise-shaped islands joined
 * by flat bridges. ColumnAt scales fractal height noise by island falloff and lifts columns on
 * bridge strips to the bridge height. It then clamps the result and picks a biome from zone
 * membership, height and a second noise field. GetSurfaceHeight snaps coordinates onto the grid
 * before calling ColumnAt, and nothing is cached, so every call recomputes from noise.
 */
namespace WorldKernel;

using System;

public sealed class HeightField
{
    /// <summary>
    /// World coordinates are divided by this before sampling, so 40 world units span one noise unit
    /// before the per-field frequency multipliers.
    /// </summary>
    private const double NoiseReferenceSize = 40.0;
    private readonly int _size;
    private readonly int _height;
    private readonly ValueNoise2D _heightNoise;
    private readonly ValueNoise2D _biomeNoise;

    public HeightField(int size, int height, double seed)
    {
        _size = size;
        _height = height;
        _heightNoise = new ValueNoise2D(seed);
        // Offsetting the seed keeps the biome pattern from mirroring the height pattern.
        _biomeNoise = new ValueNoise2D(seed + 91.0);
    }

    // Smooth radial falloff: 1 at the island core, 0 at and beyond its radius.
    // Takes the strongest falloff over all islands.
    private static double IslandFalloff(double x, double z)
    {
        var best = 0.0;
        foreach (var isl in Zones.Islands)
        {
            var dx = (x - isl.X) / isl.Radius;
            var dz = (z - isl.Z) / isl.Radius;
            // Example: at half the radius, 0.5^3.5 ≈ 0.088 gives f ≈ 0.91, while at the radius or
            // beyond f is 0.
            var f = Math.Max(0.0, 1.0 - Math.Pow(Math.Sqrt((dx * dx) + (dz * dz)), 3.5));
            if (f > best)
            {
                best = f;
            }
        }

        return best;
    }

    private static double BridgeHeightAt(double x, double z)
    {
        foreach (var b in Bridges)
        {
            // The first bridge whose strip contains the point wins, and 0 is returned off every
            // bridge.
            if (x >= b.X0 && x <= b.X1 && Math.Abs(z - b.Z) <= b.HalfWidth)
            {
                return b.Height;
            }
        }

        return 0.0;
    }

    public Column ColumnAt(double x, double z)
    {
        var nx = x / NoiseReferenceSize;
        var nz = z / NoiseReferenceSize;
        var heightNoise = _heightNoise.Fbm(nx * 3.2, nz * 3.2, 5, 2.0, 0.5);
        var biomeNoise = _biomeNoise.Fbm((nx * 1.4) + 50.0, (nz * 1.4) + 50.0, 3, 2.0, 0.5);
        var falloff = IslandFalloff(x, z);
        var isSunmeadow = Math.Sqrt(((x - Zones.IslandD.X) * (x - Zones.IslandD.X))
            + ((z - Zones.IslandD.Z) * (z - Zones.IslandD.Z))) < Zones.IslandD.Radius * 0.92;
        // Away from all islands falloff is 0, so the non-Sunmeadow branch gives floor(3) = 3,
        // while with noise 0.5 and falloff 1 it gives floor(3 + 14) = 17.
        var height = isSunmeadow
            ? (int)Math.Floor(8.0 + (heightNoise * 4.0 * falloff))
            : (int)Math.Floor(3.0 + ((9.0 + (heightNoise * 10.0)) * falloff));
        var bridgeH = BridgeHeightAt(x, z);
        // Bridges only raise terrain and never cut into higher ground.
        if (bridgeH > height)
        {
            height = (int)bridgeH;
        }

        // Keeps every column between 1 and _height - 5, so a 64-high world caps terrain at 59.
        height = Math.Max(1, Math.Min(_height - 5, height));
        var isFrosthold = Math.Sqrt(((x - Zones.IslandB.X) * (x - Zones.IslandB.X))
            + ((z - Zones.IslandB.Z) * (z - Zones.IslandB.Z))) < Zones.IslandB.Radius * 0.85;
        var isEmberreach = Math.Sqrt(((x - Zones.IslandC.X) * (x - Zones.IslandC.X))
            + ((z - Zones.IslandC.Z) * (z - Zones.IslandC.Z))) < Zones.IslandC.Radius * 0.85;
        var isDuskmere = Math.Sqrt(((x - Zones.IslandE.X) * (x - Zones.IslandE.X))
            + ((z - Zones.IslandE.Z) * (z - Zones.IslandE.Z))) < Zones.IslandE.Radius * 0.85;
        var biome = 0;
        // Order matters: Sunmeadow overrides everything, then high ground, then the biome
        // thresholds. The biome stays 0 when none of them match.
        if (isSunmeadow)
        {
            biome = 0;
        }
        else if (height > 13 || ((isFrosthold || isDuskmere) && height > 9))
        {
            biome = 3;
        }
        else if (biomeNoise < 0.24 || isEmberreach)
        {
            biome = 2;
        }
        else if (biomeNoise > 0.48)
        {
            biome = 1;
        }

        return new Column(height, biome);
    }

    public int GetSurfaceHeight(double x, double z)
    {
        // Floors and clamps into 0.._size-1, so x = -3.7 reads column 0 and points past the edge
        // read the last column.
        var ix = Math.Max(0.0, Math.Min(_size - 1.0, Math.Floor(x)));
        var iz = Math.Max(0.0, Math.Min(_size - 1.0, Math.Floor(z)));
        return ColumnAt(ix, iz).TerrainHeight;
    }

    private static readonly Bridge[] Bridges =
    {
        new(Zones.IslandA.X + Zones.IslandA.Radius, Zones.IslandB.X - Zones.IslandB.Radius, Zones.IslandA.Z, 3.0, 6.0),
        new(Zones.IslandB.X + Zones.IslandB.Radius, Zones.IslandC.X - Zones.IslandC.Radius, Zones.IslandB.Z, 3.0, 6.0),
        new(Zones.IslandC.X + Zones.IslandC.Radius, Zones.IslandD.X - Zones.IslandD.Radius, Zones.IslandC.Z, 3.0, 6.0),
        new(Zones.IslandD.X + Zones.IslandD.Radius, Zones.IslandE.X - Zones.IslandE.Radius, Zones.IslandD.Z, 3.0, 6.0),
    };
}

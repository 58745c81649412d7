using System;
using System.Collections.Generic;

namespace WorldKernel;

/// <summary>A tree base: the trunk column (X, Z) rooted at terrain height BaseY (relative to
/// world origin).</summary>
public sealed record TreeBase(double X, double Z, double BaseY);

/// <summary>One cell (wood + leaves) of a tree.</summary>
public sealed record TreeCell(double X, double Y, double Z, int Type);

/// <summary>A boulder (iron ore deposit): its anchor cell (X, Y, Z).</summary>
public sealed record Boulder(double X, double Y, double Z);

/// <summary>A mineable resource node: original block type + optional regrow timer.
/// RegrowMs == null means the node does not regrow.</summary>
public sealed record ResourceNode(int OriginalType, int? RegrowMs);

/// <summary>Tree footprints + resource nodes + farmland/dungeon/village overlays.</summary>
public static class ResourceNodes
{
    // ---- Canopy offsets (deterministic, dy 0..2 above the top trunk cell, 63 entries) ----
    private static readonly (int Dx, int Dy, int Dz)[] CanopyOffsets = BuildCanopyOffsets();

    private const double TreeNoiseScale = 0.9;
    private const double TreeNoiseThreshold = 0.82;

    private static (int Dx, int Dy, int Dz)[] BuildCanopyOffsets()
    {
        var list = new List<(int, int, int)>();
        for (int dx = -2; dx <= 2; dx++)
        {
            for (int dz = -2; dz <= 2; dz++)
            {
                // Skipping the four corners of the 5x5 square leaves 21 columns, and three layers
                // each gives the 63 offsets.
                if (Math.Abs(dx) == 2 && Math.Abs(dz) == 2) continue;
                for (int dy = 0; dy <= 2; dy++)
                {
                    list.Add((dx, dy, dz));
                }
            }
        }
        return list.ToArray();
    }

    private static int TreeTrunkHeight(double x, double z)
    {
        // Gives trunk height 3 or 4 for non-negative grid coordinates, for example x=1, z=0 gives
        // 7 % 2 = 1, so height 4.
        return 3 + (int)((x * 7 + z * 13) % 2);
    }

    /// <summary>Scans columns for biome 1, terrainHeight > 5,
    /// and noise > 0.82.</summary>
    public static List<TreeBase> TreeBases(HeightField heightField, int size, double seed)
    {
        var noise = new ValueNoise2D(seed + 777);
        var bases = new List<TreeBase>();
        for (int x = 0; x < size; x++)
        {
            for (int z = 0; z < size; z++)
            {
                var col = heightField.ColumnAt(x, z);
                if (col.Biome != 1 || col.TerrainHeight <= 5) continue;
                if (noise.Noise2D(x * TreeNoiseScale, z * TreeNoiseScale) <= TreeNoiseThreshold) continue;
                bases.Add(new TreeBase(x, z, col.TerrainHeight));
            }
        }
        return bases;
    }

    /// <summary>Wood trunk from BaseY..BaseY+h-1, then canopy cells
    /// not below terrain.</summary>
    public static List<TreeCell> TreeFootprint(TreeBase b, HeightField heightField)
    {
        int trunkH = TreeTrunkHeight(b.X, b.Z);
        var cells = new List<TreeCell>();
        for (int t = 0; t < trunkH; t++)
        {
            cells.Add(new TreeCell(b.X, b.BaseY + t, b.Z, Block.Wood));
        }
        double canopyY = b.BaseY + trunkH;
        foreach (var (dx, dy, dz) in CanopyOffsets)
        {
            double cx = b.X + dx;
            double cz = b.Z + dz;
            // The canopy starts at the top trunk cell, so the centre offset at dy 0 lands on wood
            // already in the list.
            double cy = canopyY - 1 + dy;
            // Canopy cells below the terrain at their own column are dropped.
            if (cy < heightField.ColumnAt(cx, cz).TerrainHeight) continue;
            cells.Add(new TreeCell(cx, cy, cz, Block.Leaves));
        }
        return cells;
    }

    // ---- Hash helpers (32-bit integer mixing) ----
    private static double Hash01(double x, double z, double salt)
    {
        double inner = x * 374761393 + z * 668265263 + salt * 97;
        int seedi = JsMath.ToInt32(inner); // JS's `| 0` on the sum
        int s = seedi ^ (seedi >> 13);
        int muli = JsMath.ToInt32(s * 1274126177.0); // JS's second `| 0`
        // Treat bits as unsigned, then `% 1000 / 1000`.
        uint bits = (uint)(muli ^ (muli >> 16));
        // The result is in 0..0.999 in steps of 0.001.
        return (bits % 1000u) / 1000.0;
    }

    private const double OreHashSalt = 4242;
    private const double OreDensity = 0.965;
    private const int TreeRegrowMs = 120000;
    private const int OreRegrowMs = 60000;
    private const int CropRegrowMs = 90000;

    /// <summary>Scans columns for biome 3, terrainHeight > 5, hash above density
    /// -> mark (x, terrainHeight, z).</summary>
    public static List<Boulder> OreBoulders(HeightField heightField, int size)
    {
        var boulders = new List<Boulder>();
        for (int x = 0; x < size; x++)
        {
            for (int z = 0; z < size; z++)
            {
                var col = heightField.ColumnAt(x, z);
                if (col.Biome != 3 || col.TerrainHeight <= 5) continue;
                // Only hash values 0.966..0.999 pass, which is 34 of 1000, about 3.4% of eligible
                // columns.
                if (Hash01(x, z, OreHashSalt) <= OreDensity) continue;
                boulders.Add(new Boulder(x, col.TerrainHeight, z));
            }
        }
        return boulders;
    }

    /// <summary>Walks trees, boulders, farmland, dungeon crystals,
    /// then remove cells that belong to village structures.</summary>
    public static Dictionary<(int X, int Y, int Z), ResourceNode> ComputeResourceNodes(
        HeightField heightField, int size, double seed)
    {
        var nodes = new Dictionary<(int X, int Y, int Z), ResourceNode>();

        // 1. Trees
        foreach (var b in TreeBases(heightField, size, seed))
        {
            foreach (var cell in TreeFootprint(b, heightField))
            {
                var key = ((int)cell.X, (int)cell.Y, (int)cell.Z);
                // The first writer wins here. The trunk cell keeps its wood over its own canopy
                // leaf, and where canopies of neighbouring trees overlap, the tree scanned earlier
                // keeps the cell.
                if (!nodes.ContainsKey(key))
                {
                    nodes[key] = new ResourceNode(cell.Type, TreeRegrowMs);
                }
            }
        }

        // 2. Iron ore boulders
        foreach (var o in OreBoulders(heightField, size))
        {
            // Unlike trees, later steps overwrite any key already present, so ore, crops and
            // crystals replace tree cells at the same position.
            nodes[((int)o.X, (int)o.Y, (int)o.Z)] = new ResourceNode(Block.Ore, OreRegrowMs);
        }

        // 3. Farmland crops
        foreach (var col in Farmland.FarmColumns())
        {
            int sh = heightField.GetSurfaceHeight(col.X, col.Z);
            // Columns with surface height 6 or less get no crop. The crop is keyed one below the
            // surface height.
            if (sh <= 6) continue;
            nodes[((int)col.X, sh - 1, (int)col.Z)] = new ResourceNode(col.Type, CropRegrowMs);
        }

        // 4. Dungeon crystals
        foreach (var kv in Dungeon.ComputeDungeonBlocks(heightField))
        {
            var (key, type) = kv;
            if (type != Block.Crystal) continue;
            // A null timer means crystals never regrow.
            nodes[key] = new ResourceNode(Block.Crystal, null);
        }

        // 5. Village structure removal
        var villageBlocks = Village.ComputeVillageBlocks(heightField);
        foreach (var key in villageBlocks.Keys)
        {
            // Removal runs last so village cells are never nodes, whatever earlier step added
            // them. Keys with no node are simply skipped.
            nodes.Remove(key);
        }

        return nodes;
    }
}

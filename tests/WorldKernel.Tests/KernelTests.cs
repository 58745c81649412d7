/*
 * Exercises the world kernel's generators on the game's own size, height and seed: the height
 * field, zone names, the village, safe zones, the dungeon, farmland and resource nodes. One
 * HeightField is built once and passed to every generator that places blocks. Expected heights are
 * read back through ColumnAt and GetSurfaceHeight. Block maps are keyed by integer (x, y, z)
 * tuples, and doubles are cast to int where a cell is looked up.
 */
using WorldKernel;

namespace WorldKernel.Tests;

/// <summary>The world kernel's jobs, through its public calls, on the game's own world.</summary>
public class KernelTests
{
    // The game builds its world with these (Main.cs).
    private const int Size = WorldConfig.WorldSize, Height = WorldConfig.WorldHeight;
    private const double Seed = WorldConfig.WorldSeed;
    /// <summary>
    /// Built once for the class from the constants above.
    /// </summary>
    private static readonly HeightField Field = new(Size, Height, Seed);

    [Fact]
    public void HeightFieldGivesIslandsLandAndTheSeaBetweenThem()
    {
        var centre = Field.ColumnAt(Zones.IslandB.X, Zones.IslandB.Z);
        // The island centre must be land: at least 1 and at most five below the world height, in
        // one of biomes 0 to 3.
        Assert.InRange(centre.TerrainHeight, 1, Height - 5);
        Assert.InRange(centre.Biome, 0, 3);
        // Far from every island the falloff is 0 and the ground sits at its base of 3.
        Assert.Equal(3, Field.ColumnAt(140, 270).TerrainHeight);
        Assert.Equal("Frosthold", Zones.ZoneNameAt(Zones.IslandB.X, Zones.IslandB.Z));
    }

    [Fact]
    public void SurfaceHeightFloorsAndClampsToTheGrid()
    {
        // (68.9, 20.2) is floored to column (68, 20).
        Assert.Equal(Field.ColumnAt(68, 20).TerrainHeight, Field.GetSurfaceHeight(68.9, 20.2));
        // Out-of-range coordinates are clamped to the grid: (5000, -40) reads column (Size - 1,
        // 0).
        Assert.Equal(Field.ColumnAt(Size - 1, 0).TerrainHeight, Field.GetSurfaceHeight(5000, -40));
    }

    [Fact]
    public void ZoneNameTakesTheNearestCentreAndTiesKeepTheEarlierIsland()
    {
        // Far east of every centre, the nearest zone is Duskmere.
        Assert.Equal("Duskmere", Zones.ZoneNameAt(5000, 20));
        // Joschiheim (20) and Frosthold (68) are equally far from x = 44.
        Assert.Equal("Joschiheim", Zones.ZoneNameAt(44, 20));
        // Moving 0.01 past the midpoint breaks the tie toward Frosthold.
        Assert.Equal("Frosthold", Zones.ZoneNameAt(44.01, 20));
    }

    [Fact]
    public void VillageBlocksStandInsideTheWallWithTheGateOpen()
    {
        var blocks = Village.ComputeVillageBlocks(Field);
        Assert.NotEmpty(blocks);
        Assert.Contains(blocks, kv => kv.Value == Block.Torch);
        Assert.All(blocks.Keys, k =>
        {
            // Every village block lies within WallRadius of the centre on x and z, edges included.
            Assert.InRange(k.Item1, Village.CenterX - Village.WallRadius, Village.CenterX + Village.WallRadius);
            Assert.InRange(k.Item3, Village.CenterZ - Village.WallRadius, Village.CenterZ + Village.WallRadius);
        });
        // The gate cell at the middle of the east wall holds no wall stone above the ground.
        var ground = Field.GetSurfaceHeight(32, 20);
        // The cell one above the ground at (32, 20) is either empty or holds something other than
        // stone.
        Assert.False(blocks.TryGetValue((32, ground + 1, 20), out var gate) && gate == Block.Stone);
        // Each house's path starts on the cell just outside its door.
        Assert.All(Village.Houses, h =>
        {
            // Of the door cell's four neighbours, exactly one lies outside the footprint [X0, X0 +
            // W) x [Z0, Z0 + D). Single fails if none or several do.
            var (x, z) = new[] { (1, 0), (-1, 0), (0, 1), (0, -1) }
                .Select(d => ((int)h.DoorX + d.Item1, (int)h.DoorZ + d.Item2))
                .Single(c => c.Item1 < h.X0 || c.Item1 >= h.X0 + h.W || c.Item2 < h.Z0 || c.Item2 >= h.Z0 + h.D);
            // That outside cell holds cobble one below its surface height.
            Assert.Equal(Block.Cobble, blocks[(x, Field.GetSurfaceHeight(x, z) - 1, z)]);
        });
    }

    [Fact]
    public void SafeZonesAreStrictlyInsideTheirRim()
    {
        // The spawn point lies inside the village.
        Assert.True(Village.IsInsideVillage(Village.SpawnX, Village.SpawnZ));
        // A point exactly on the rim counts as outside; slack widens every zone.
        Assert.False(Village.IsInsideVillage(Village.CenterX + Village.SafeRadius, Village.CenterZ));
        // A slack of 0.5 moves the rim outward and takes in the rim point. A slack of -1 pulls the
        // rim in, leaving a point 12 east of the centre outside.
        Assert.True(Village.IsInsideVillage(Village.CenterX + Village.SafeRadius, Village.CenterZ, 0.5));
        Assert.False(Village.IsInsideVillage(Village.CenterX + 12, Village.CenterZ, -1));
    }

    [Fact]
    public void NearestSafeZoneGoesByCentreDistanceAlone()
    {
        // Twenty blocks east of Frosthold's centre, Frosthold is still the nearest zone.
        var frost = Village.NearestSafeZone(Zones.IslandB.X + 20, Zones.IslandB.Z);
        Assert.Equal((Zones.IslandB.X, Zones.IslandB.Z), (frost.X, frost.Z));
        // Equally far from the hamlet (20) and Frosthold (68): the hamlet, listed first, wins.
        Assert.Equal(Village.SafeZones[0], Village.NearestSafeZone(44, 20));
    }

    [Fact]
    public void DungeonHoldsCrystalsInsideItsBoundsAndKeepsTheBossCentreClear()
    {
        var blocks = Dungeon.ComputeDungeonBlocks(Field);
        var info = Dungeon.Info;
        var crystals = blocks.Where(kv => kv.Value == Block.Crystal).Select(kv => kv.Key).ToList();
        Assert.NotEmpty(crystals);
        Assert.All(crystals, c =>
        {
            // Crystals lie only on the floor level and inside the dungeon's bounds.
            Assert.Equal(info.FloorY, c.Item2);
            Assert.True(Dungeon.IsInsideDungeon(c.Item1, c.Item2, c.Item3));
        });
        // The 3x3 around the boss position holds no crystal.
        for (var dx = -1; dx <= 1; dx++)
            for (var dz = -1; dz <= 1; dz++)
                Assert.NotEqual(Block.Crystal, blocks.GetValueOrDefault(((int)info.BossX + dx, info.FloorY, (int)info.BossZ + dz)));
        // The boss glyph survives just outside the cleared 3x3.
        Assert.Equal(Block.Crystal, blocks[((int)info.BossX - 2, info.FloorY, (int)info.BossZ - 1)]);
        // No mob spot stands on a crystal, and at least one torch is placed.
        Assert.All(info.MobSpots, s => Assert.NotEqual(Block.Crystal, blocks.GetValueOrDefault(((int)s.Item1, info.FloorY, (int)s.Item2))));
        Assert.Contains(blocks, kv => kv.Value == Block.Torch);
        // The stair's last raised step, in the hall's first column, stays one block above the floor.
        for (var z = 23; z <= 25; z++)
            Assert.Equal(Block.Stone, blocks[((int)Dungeon.StairX0 + 7, info.FloorY, z)]);
    }

    [Fact]
    public void DungeonBoundsAreInclusiveAndCappedAtTheCeiling()
    {
        var info = Dungeon.Info;
        // Bounds include their edges, and height may reach 0.5 above CeilingY. So 0.6 above the
        // ceiling is outside, as is 0.1 past BoundsX1.
        Assert.True(Dungeon.IsInsideDungeon(info.BoundsX0, info.CeilingY + 0.5, info.BoundsZ1));
        Assert.False(Dungeon.IsInsideDungeon(info.BoundsX0, info.CeilingY + 0.6, info.BoundsZ1));
        Assert.False(Dungeon.IsInsideDungeon(info.BoundsX1 + 0.1, info.FloorY, info.BoundsZ0));
    }

    [Fact]
    public void FarmlandPlantsWheatAndBerriesBelowTheSurface()
    {
        var columns = Farmland.FarmColumns();
        // 62 columns: 50 of wheat and 12 of berry bushes.
        Assert.Equal(62, columns.Count);
        Assert.Equal(50, columns.Count(c => c.Type == Block.Wheat));
        Assert.Equal(12, columns.Count(c => c.Type == Block.BerryBush));

        var blocks = Farmland.ComputeFarmBlocks(Field);
        Assert.NotEmpty(blocks);
        // Each placed block sits one below a surface higher than 6, on a listed column of the same
        // type. The count check after the loop then shows that every such column got its block.
        foreach (var ((x, y, z), type) in blocks)
        {
            var surface = Field.GetSurfaceHeight(x, z);
            Assert.True(surface > 6);
            Assert.Equal(surface - 1, y);
            Assert.Contains(columns, c => (int)c.X == x && (int)c.Z == z && c.Type == type);
        }
        // Columns at or below height 6 are skipped.
        Assert.Equal(columns.Count(c => Field.GetSurfaceHeight(c.X, c.Z) > 6), blocks.Count);
    }

    [Fact]
    public void ResourceNodesHoldTreesOreCropsAndDungeonCrystalsButNoVillageCell()
    {
        var nodes = ResourceNodes.ComputeResourceNodes(Field, Size, Seed);
        var types = nodes.Values.Select(n => n.OriginalType).ToHashSet();
        // Superset and Subset together mean the node types are exactly these six.
        Assert.Superset(new HashSet<int> { Block.Wood, Block.Leaves, Block.Ore, Block.Wheat, Block.BerryBush, Block.Crystal }, types);
        Assert.Subset(new HashSet<int> { Block.Wood, Block.Leaves, Block.Ore, Block.Wheat, Block.BerryBush, Block.Crystal }, types);

        var dungeonCrystals = Dungeon.ComputeDungeonBlocks(Field).Where(kv => kv.Value == Block.Crystal).Select(kv => kv.Key);
        // Dungeon crystals are nodes with no regrow time, and no village cell is a node.
        Assert.All(dungeonCrystals, k => Assert.Equal(new ResourceNode(Block.Crystal, null), nodes[k]));
        Assert.DoesNotContain(Village.ComputeVillageBlocks(Field).Keys, nodes.ContainsKey);
        // Everything but the crystals regrows.
        Assert.All(nodes.Values.Where(n => n.OriginalType != Block.Crystal), n => Assert.NotNull(n.RegrowMs));
    }

    [Fact]
    public void TreesGrowOnForestColumnsWithTrunkUnderCanopy()
    {
        var bases = ResourceNodes.TreeBases(Field, Size, Seed);
        Assert.NotEmpty(bases);
        // Trees stand only on biome-1 columns.
        Assert.All(bases, b => Assert.Equal(1, Field.ColumnAt(b.X, b.Z).Biome));
        var cells = ResourceNodes.TreeFootprint(bases[0], Field);
        var trunk = cells.Where(c => c.Type == Block.Wood).ToList();
        // The first tree's trunk is 3 or 4 wood cells, all on its base column, and its leaves sit
        // at or above the ground of their own columns.
        Assert.InRange(trunk.Count, 3, 4);
        Assert.All(trunk, c => Assert.Equal((bases[0].X, bases[0].Z), (c.X, c.Z)));
        Assert.All(cells.Where(c => c.Type == Block.Leaves), c => Assert.True(c.Y >= Field.ColumnAt(c.X, c.Z).TerrainHeight));
    }

    [Fact]
    public void OreBouldersSitOnHighMountainColumns()
    {
        // Each boulder lies on a biome-3 column, at terrain height and above 5. The first one in
        // scan order is expected at (24, 13, 17).
        var boulders = ResourceNodes.OreBoulders(Field, Size);
        Assert.NotEmpty(boulders);
        Assert.All(boulders, b =>
        {
            var col = Field.ColumnAt(b.X, b.Z);
            Assert.Equal(3, col.Biome);
            Assert.Equal(col.TerrainHeight, b.Y);
            Assert.True(b.Y > 5);
        });
        // The first column in scan order that the hash (with its rounded double product) picks.
        Assert.Equal(new Boulder(24, 13, 17), boulders[0]);
    }
}

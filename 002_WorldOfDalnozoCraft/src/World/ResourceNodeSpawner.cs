using System.Collections.Generic;
using System.Linq;
using Godot;
using WorldKernel;

namespace WorldOfDalnozoCraft.World;

/// <summary>
/// Builds the interactive resource-node nodes — trees (log + leaf cells),
/// ore boulders, crop columns, and dungeon loot crystals — each with a
/// collider shape sized to its block cells.
/// </summary>
public static partial class ResourceNodeSpawner
{
    private static readonly StandardMaterial3D TrunkMaterial = new() { AlbedoColor = Color.Color8(0x6B, 0x4A, 0x2B) };
    private static readonly StandardMaterial3D CanopyMaterial = new() { AlbedoColor = Color.Color8(0x2F, 0x6B, 0x2E) };
    private static readonly StandardMaterial3D OreMaterial = new()
    {
        AlbedoColor = Color.Color8(0xC9, 0x8A, 0x3F),
        EmissionEnabled = true,
        Emission = Color.Color8(0xFF, 0xA0, 0x20),
        EmissionEnergyMultiplier = 0.35f,
    };
    private static readonly StandardMaterial3D WheatMaterial = new() { AlbedoColor = Color.Color8(0xD9, 0xB9, 0x3A) };
    private static readonly StandardMaterial3D BerryLeafMaterial = new() { AlbedoColor = Color.Color8(0x3A, 0x5C, 0x2A) };
    private static readonly StandardMaterial3D BerryFruitMaterial = new() { AlbedoColor = Color.Color8(0xA8, 0x2A, 0x3A) };
    private static readonly StandardMaterial3D CrystalMaterial = new()
    {
        AlbedoColor = Color.Color8(0x5A, 0xD9, 0xE6),
        EmissionEnabled = true,
        Emission = Color.Color8(0x40, 0xE0, 0xFF),
        EmissionEnergyMultiplier = 1.1f,
    };

    private static readonly Color NaturalGreen = Color.Color8(0x2F, 0x6B, 0x2E);
    private static readonly Color WheatGold = Color.Color8(0xD9, 0xB9, 0x3A);

    /// <summary>
    /// Places every tree and ore boulder whose column lies within the
    /// given bounds.
    /// </summary>
    public static List<ResourceNodeInstance> SpawnTreesAndOre(Node3D parent, HeightField heightField, int worldSize, double seed, int minX, int minZ, int maxX, int maxZ)
    {
        // Trees and ore boulders share one list, trees first, so callers get every harvestable
        // node in the area from a single call.
        var nodes = new List<ResourceNodeInstance>();
        foreach (var tree in ResourceNodes.TreeBases(heightField, worldSize, seed))
        {
            // The bounds are inclusive on both ends; a tree whose column lies exactly on maxX or
            // maxZ is still placed.
            if (tree.X < minX || tree.X > maxX || tree.Z < minZ || tree.Z > maxZ) continue;
            var footprint = ResourceNodes.TreeFootprint(tree, heightField);
            // Trunk height is the count of wood cells in the footprint, so a footprint with
            // none gives a height of zero, which BuildTree scales and sizes from.
            int trunkHeight = footprint.Count(c => c.Type == Block.Wood);
            // Mountains pick the pine model; every other biome gets the default tree.
            bool mountain = heightField.ColumnAt(tree.X, tree.Z).Biome == Biomes.Mountain;
            var node = BuildTree(trunkHeight, mountain);
            // Adding 0.5 centres the node in its block column, so block X = 10 sits at 10.5.
            node.Position = new Vector3((float)tree.X + 0.5f, (float)tree.BaseY, (float)tree.Z + 0.5f);
            // Cells keeps the whole footprint, trunk and leaves, so the node maps to every block
            // it occupies.
            node.Cells = footprint.Select(c => ((int)c.X, (int)c.Y, (int)c.Z)).ToList();
            node.NodeKind = "tree";
            parent.AddChild(node);
            nodes.Add(node);
        }
        foreach (var ore in ResourceNodes.OreBoulders(heightField, worldSize))
        {
            if (ore.X < minX || ore.X > maxX || ore.Z < minZ || ore.Z > maxZ) continue;
            var node = BuildOre();
            node.Position = new Vector3((float)ore.X + 0.5f, (float)ore.Y, (float)ore.Z + 0.5f);
            node.Cells = new List<(int, int, int)> { ((int)ore.X, (int)ore.Y, (int)ore.Z) };
            node.NodeKind = "ore";
            parent.AddChild(node);
            nodes.Add(node);
        }
        return nodes;
    }

    /// <summary>Spawns harvestable crop columns from the deterministic farmland map.</summary>
    public static List<ResourceNodeInstance> SpawnCrops(Node3D parent, HeightField heightField, int minX, int minZ, int maxX, int maxZ)
    {
        var nodes = new List<ResourceNodeInstance>();
        foreach (var crop in Farmland.FarmColumns())
        {
            if (crop.X < minX || crop.X > maxX || crop.Z < minZ || crop.Z > maxZ) continue;
            int surface = heightField.GetSurfaceHeight(crop.X, crop.Z);
            // Columns whose surface is at or below 6 get no crop, so only raised ground is farmed.
            if (surface <= 6) continue;
            // Only wheat columns are wheat; every other farm column type becomes a berry bush.
            bool wheat = crop.Type == Block.Wheat;
            var node = wheat ? BuildWheat() : BuildBerryBush();
            node.Position = new Vector3((float)crop.X + 0.5f, surface, (float)crop.Z + 0.5f);
            // The crop stands on top of the surface, but its cell is the block one below, e.g.
            // surface 20 records y = 19.
            node.Cells = new List<(int, int, int)> { ((int)crop.X, surface - 1, (int)crop.Z) };
            node.NodeKind = wheat ? "wheat" : "berry";
            parent.AddChild(node);
            nodes.Add(node);
        }
        return nodes;
    }

    /// <summary>Spawns the dungeon's loot crystals as mineable crystal nodes.</summary>
    public static List<ResourceNodeInstance> SpawnCrystals(Node3D parent, HeightField heightField)
    {
        var nodes = new List<ResourceNodeInstance>();
        // Only the dungeon's crystal blocks become crystals; every other dungeon block is skipped.
        // This list takes no bounds, so every crystal is spawned on each call.
        foreach (var ((x, y, z), type) in Dungeon.ComputeDungeonBlocks(heightField))
        {
            if (type != Block.Crystal) continue;
            var node = BuildCrystal();
            node.Position = new Vector3(x + 0.5f, y, z + 0.5f);
            node.Cells = new List<(int, int, int)> { (x, y, z) };
            node.NodeKind = "crystal";
            parent.AddChild(node);
            nodes.Add(node);
        }
        return nodes;
    }

    private static ResourceNodeInstance BuildCrystal()
    {
        var node = new ResourceNodeInstance();
        // Gleaming prism shard: low-poly PrismMesh + CylinderShape3D collider.
        var visual = new MeshInstance3D
        {
            Mesh = new PrismMesh { Size = new Vector3(0.28f, 0.7f, 0.28f) },
            Position = new Vector3(0, 0.35f, 0),
            RotationDegrees = new Vector3(0, 20, 0),
        };
        visual.Mesh.SurfaceSetMaterial(0, CrystalMaterial);
        node.AddChild(visual);
        node.Visual = visual;
        node.AddChild(new CollisionShape3D
        {
            Shape = new CylinderShape3D { Height = 0.7f, Radius = 0.3f },
            Position = new Vector3(0, 0.35f, 0),
        });
        return node;
    }
}

/*
 * Builds the world's boulders and landmarks under bare Node3D parents over a HeightField made with
 * the world's settings, and checks what they place: how many boulders land on eligible ground, and
 * how the five Frostspire spurs lean.
 */
using Godot;
using WorldKernel;
using WorldOfDalnozoCraft.World;
using static WorldOfDalnozoCraft.Tests.MainFixture;

namespace WorldOfDalnozoCraft.Tests;

/// <summary>The world's decoration and landmarks as the main scene builds them over its own world.</summary>
public class WorldBuilderTests
{
    // Main.cs builds its world with these.
    private static readonly HeightField Field = new(WorldConfig.WorldSize, WorldConfig.WorldHeight, WorldConfig.WorldSeed);

    [Fact]
    public void BouldersAreSparseClutterOnTheRockyBiomesAboveTheWater()
    {
        var parent = new Node3D();
        // Boulders are spawned over a 280 by 280 area from the origin.
        DecorationSpawner.SpawnBoulders(parent, Field, 0, 0, 280, 280);

        var eligible = 0;
        for (var x = 0; x < 280; x++)
            for (var z = 0; z < 280; z++)
            {
                var c = Field.ColumnAt(x, z);
                // Eligible columns are forest or mountain with terrain above height 5.
                if (c.Biome is Biomes.Forest or Biomes.Mountain && c.TerrainHeight > 5) eligible++;
            }
        // 14 of every 1000 hash values place a boulder.
        Assert.InRange(parent.GetChildren().Count, 1, eligible / 20);
    }

    [Fact]
    public void FrostspireSpursLeanOutwardFromTheSpire()
    {
        var parent = new Node3D();
        LandmarkBuilder.Build(parent, Field);

        // Spurs are found by their cylinder's 0.34 bottom radius; the spur node is the mesh's
        // parent.
        var spurs = Descendants(parent).OfType<MeshInstance3D>()
            .Where(m => m.Mesh is CylinderMesh { BottomRadius: 0.34f })
            .Select(m => (Node3D)m.GetParent()).ToList();
        Assert.Equal(5, spurs.Count);
        Assert.All(spurs, spur =>
        {
            var up = spur.GlobalTransform.Basis.Y;
            var at = spur.GlobalPosition;
            // The horizontal vector from a centre 10 less in Z than IslandB's out to the spur.
            var outward = new Vector3(at.X - (float)Zones.IslandB.X, 0f, at.Z - ((float)Zones.IslandB.Z - 10f));
            // A positive dot product with the spur's up axis means it tilts away from that centre.
            Assert.True(up.Dot(outward) > 0, $"spur at {at} leans {up}");
        });
    }
}

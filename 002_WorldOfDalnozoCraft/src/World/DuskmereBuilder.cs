using System;
using Godot;
using WorldKernel;

namespace WorldOfDalnozoCraft.World;

/// <summary>
/// Island E's landmark: the Duskmere Vigil — a memorial of weathered stones, gathered
/// in a ring around one pale monolith crowned with light. It must read as holy ground
/// the instant you see it: pale stone against the green, a strong memorial beacon,
/// soft floating wisps, stillness.
///
/// Everything is produced purely from <see cref="Zones.IslandE"/>'s centre, so it
/// lands identically on every peer with no coordination and no persistence.
/// </summary>
public static class DuskmereBuilder
{
    // ------------------------------------------------------------------ shape

    private const double RingRadius = 4.8;
    private const int StoneCount = 8;

    // ------------------------------------------------------------------ entry

    /// <summary>Builds the whole shrine under <paramref name="parent"/>.</summary>
    public static void Build(Node3D parent, HeightField heightField)
    {
        var root = new Node3D { Name = "DuskmereVigil" };
        parent.AddChild(root);

        // Every piece below is placed from this one sampled height or from fresh samples at its
        // own spot, so the layout depends only on the island centre and the height field.
        double gc = heightField.GetSurfaceHeight(Cx, Cz);

        // Order matters only for tree order; each builder positions its own nodes absolutely in
        // root space, so they can be reordered without moving anything.
        BuildDais(root, gc);
        BuildStoneRing(root, heightField);
        BuildObelisk(root, gc);
        BuildBrokenArch(root, heightField);
        // Wisps start half a metre above the core ground height so the emission box clears the
        // dais top.
        AddWisps(root, new Vector3((float)Cx, (float)(gc + 0.5), (float)Cz));
    }

    // ------------------------------------------------------------------ the dais

    /// <summary>A low, wide disc of dark stone the whole shrine stands on.</summary>
    private static void BuildDais(Node3D root, double gc)
    {
        // The dais is centred 0.05 below ground and is 0.3 tall, so its top sits at gc + 0.1, just
        // proud of flat ground; on a slope its lower edge sinks into the terrain rather than
        // floating.
        var dais = new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = 6.2f, BottomRadius = 6.4f, Height = 0.3f },
            Position = new Vector3((float)Cx, (float)(gc - 0.05), (float)Cz),
        };
        // Setting the material on the mesh resource, not the instance, is fine here because each
        // dais gets its own new CylinderMesh.
        dais.Mesh.SurfaceSetMaterial(0, DarkStone);
        root.AddChild(dais);
    }

    // ------------------------------------------------------------------ the stones

    /// <summary>
    /// A ring of standing stones, each facing the core with a small lean. Mostly pale
    /// stone with a darker band, two of them fallen so the ring is broken. Geometry
    /// lands on the terrain so nothing floats above the slope.
    /// </summary>
    private static void BuildStoneRing(Node3D root, HeightField heightField)
    {
        for (int i = 0; i < StoneCount; i++)
        {
            // Angles step by a full turn over StoneCount; with 8 stones that is 45 degrees apart,
            // the first at +X from the core.
            double a = (Math.PI * 2 * i) / StoneCount;
            double x = Cx + Math.Cos(a) * RingRadius;
            double z = Cz + Math.Sin(a) * RingRadius;
            // Each stone samples its own ground height, so the ring follows the slope instead of
            // the core height.
            double gy = heightField.GetSurfaceHeight(x, z);
            // Indices 2 and 5 are the fallen stones; changing StoneCount below 6 leaves fewer than
            // two fallen.
            bool fallen = i == 2 || i == 5;
            // Face every stone inward toward the core, with a small alternating lean so
            // the ring reads as weathered rather than machined.
            double facing = Mathf.RadToDeg(-a) + 90;

            // A fallen stone lies almost flat (88 degrees about X), sits only 0.15 above ground,
            // and has no collision.
            if (fallen)
            {
                var fallenStone = new Node3D
                {
                    Position = new Vector3((float)x, (float)(gy + 0.15), (float)z),
                    RotationDegrees = new Vector3(88, (float)facing + 12, 6),
                };
                root.AddChild(fallenStone);
                AddSlab(fallenStone, MudStone, new Vector3(1.0f, 2.6f, 0.45f), Vector3.Zero, false);
            }
            else
            {
                // Heights cycle every three stones: 2.6, 2.95, 3.3.
                double h = 2.6 + (i % 3) * 0.35;
                int leanX = i % 2 == 0 ? 5 : -4;
                int leanZ = i % 3 == 0 ? 4 : -3;
                // The pillar centre is half its height up, minus 0.3, so the foot is sunk 0.3 into
                // the ground to hide slope gaps.
                var pillar = new Node3D
                {
                    Position = new Vector3((float)x, (float)(gy + h / 2 - 0.3), (float)z),
                    RotationDegrees = new Vector3(leanX, (float)facing, leanZ),
                };
                root.AddChild(pillar);
                AddSlab(pillar, PaleStone, new Vector3(0.9f, (float)h, 0.4f), Vector3.Zero, true);
                // A darker binding band near the top.
                AddSlab(pillar, DarkStone, new Vector3(0.95f, 0.3f, 0.45f), new Vector3(0, (float)(h / 2 - 0.6), 0), false);
            }
        }
    }

    // ------------------------------------------------------------------ the obelisk

    private static void BuildObelisk(Node3D root, double gc)
    {
        // Two stacked plinths.
        AddSlab(root, DarkStone, new Vector3(2.4f, 0.5f, 2.4f), new Vector3((float)Cx, (float)(gc + 0.25), (float)Cz), true);
        // Plinth tops: the dark one spans gc to gc + 0.5, the pale one gc + 0.45 to gc + 0.85,
        // overlapping slightly so no seam shows.
        AddSlab(root, PaleStone, new Vector3(1.7f, 0.4f, 1.7f), new Vector3((float)Cx, (float)(gc + 0.65), (float)Cz), true);

        // The monolith — a 6-sided column tapering toward the top.
        var shaftMesh = new CylinderMesh { TopRadius = 0.28f, BottomRadius = 0.6f, Height = 3.6f, RadialSegments = 6 };
        shaftMesh.SurfaceSetMaterial(0, PaleStone);
        // Centre at gc + 0.85 + 1.8 puts the shaft base on the upper plinth top (1.8 is half of
        // its 3.6 height).
        var shaft = new MeshInstance3D
        {
            Mesh = shaftMesh,
            Position = new Vector3((float)Cx, (float)(gc + 0.85 + 1.8), (float)Cz),
        };
        root.AddChild(shaft);
        // The shaft is solid.
        var body = new StaticBody3D { Position = shaft.Position };
        body.AddChild(new CollisionShape3D
        {
            Shape = new CylinderShape3D { Radius = 0.5f, Height = 3.6f },
        });
        root.AddChild(body);

        // The capstone — a glowing double prism with a light at its heart.
        double capY = gc + 0.85 + 3.6 + 0.5;
        var gem = new MeshInstance3D
        {
            Mesh = new PrismMesh { Size = new Vector3(0.7f, 1.1f, 0.7f) },
            Position = new Vector3((float)Cx, (float)capY, (float)Cz),
        };
        gem.Mesh.SurfaceSetMaterial(0, MemorialGlow);
        root.AddChild(gem);
        // The lower prism is flipped point-down and centred 0.9 below the upper one, so the pair
        // read as one double prism.
        var gemBase = new MeshInstance3D
        {
            Mesh = new PrismMesh { Size = new Vector3(0.7f, 0.7f, 0.7f) },
            Position = new Vector3((float)Cx, (float)(capY - 0.9), (float)Cz),
            RotationDegrees = new Vector3(180, 0, 0),
        };
        gemBase.Mesh.SurfaceSetMaterial(0, MemorialGlow);
        root.AddChild(gemBase);
        // The light sits at the capstone centre; OmniRange 22 reaches well past the 4.8 ring
        // radius.
        var light = new OmniLight3D
        {
            Position = new Vector3((float)Cx, (float)capY, (float)Cz),
            LightColor = new Color(0.55f, 0.78f, 1.0f),
            LightEnergy = 2.6f,
            OmniRange = 22,
        };
        root.AddChild(light);
    }

    // ------------------------------------------------------------------ broken arch

    /// <summary>A broken stone arch — two leaning pillars with the lintel fallen.</summary>
    private static void BuildBrokenArch(Node3D root, HeightField heightField)
    {
        // The arch stands 2.2 beyond the ring on the +Z side, the pillars 3.2 apart either side of
        // the centre line.
        double baseZ = Cz + RingRadius + 2.2;
        double lx = Cx - 1.6;
        double rx = Cx + 1.6;
        double lg = heightField.GetSurfaceHeight(lx, baseZ);
        double rg = heightField.GetSurfaceHeight(rx, baseZ);

        // Pillar centres are raised by half their heights (1.5 and 1.3) less 0.1, so each foot is
        // sunk slightly into its own ground sample.
        var left = new Node3D
        {
            Position = new Vector3((float)lx, (float)(lg + 1.4), (float)baseZ),
            RotationDegrees = new Vector3(0, 0, 5),
        };
        root.AddChild(left);
        AddSlab(left, PaleStone, new Vector3(0.5f, 3.0f, 0.5f), Vector3.Zero, true);

        var right = new Node3D
        {
            Position = new Vector3((float)rx, (float)(rg + 1.2), (float)baseZ),
            RotationDegrees = new Vector3(0, 0, -8),
        };
        root.AddChild(right);
        AddSlab(right, PaleStone, new Vector3(0.5f, 2.6f, 0.5f), Vector3.Zero, true);

        // The fallen lintel, tilted down from the left pillar.
        var lintel = new Node3D
        {
            Position = new Vector3((float)(Cx - 0.6), (float)(lg + 2.7), (float)baseZ),
            RotationDegrees = new Vector3(0, 0, -22),
        };
        root.AddChild(lintel);
        AddSlab(lintel, DarkStone, new Vector3(2.8f, 0.5f, 0.6f), Vector3.Zero, false);
    }

    // ------------------------------------------------------------------ wisps

    /// <summary>
    /// Soft, slow, upward-drifting glow particles above the core. Small unshaded
    /// billboard sprites: it must feel still, never like a weapon effect.
    /// </summary>
    private static void AddWisps(Node3D root, Vector3 basePos)
    {
        var quad = new QuadMesh { Size = new Vector2(0.12f, 0.12f) };
        var mat = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.70f, 0.88f, 1.0f, 1),
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled,
            EmissionEnabled = true,
            Emission = new Color(0.5f, 0.78f, 1.0f),
            EmissionEnergyMultiplier = 2.4f,
        };
        quad.Material = mat;
        var pm = new ParticleProcessMaterial
        {
            Direction = new Vector3(0, 1, 0),
            Spread = 25,
            InitialVelocityMin = 0.15f,
            InitialVelocityMax = 0.5f,
            Gravity = new Vector3(0, 0.05f, 0),
            ScaleMin = 0.5f,
            ScaleMax = 1.4f,
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Vector3(5.3f, 0.4f, 5.3f),
            Color = new Color(0.70f, 0.88f, 1.0f),
        };
        var gp = new GpuParticles3D
        {
            Amount = 26,
            Lifetime = 5.0,
            OneShot = false,
            Emitting = true,
            Explosiveness = 0,
            DrawPass1 = quad,
            ProcessMaterial = pm,
        };
        root.AddChild(gp);
        // GlobalPosition is set after AddChild because it needs the node in the tree to resolve
        // against the parent transform.
        gp.GlobalPosition = basePos;
    }

    // ------------------------------------------------------------------ materials

    private static readonly StandardMaterial3D PaleStone = new()
    {
        AlbedoColor = Color.Color8(154, 158, 166, 255),
        Roughness = 0.95f,
    };

    private static readonly StandardMaterial3D DarkStone = new()
    {
        AlbedoColor = Color.Color8(85, 89, 98, 255),
        Roughness = 1.0f,
    };

    private static readonly StandardMaterial3D MudStone = new()
    {
        AlbedoColor = Color.Color8(70, 66, 58, 255),
        Roughness = 1.0f,
    };

    /// <summary>
    /// Shared by both capstone prisms; changing it changes both.
    /// </summary>
    private static readonly StandardMaterial3D MemorialGlow = new()
    {
        AlbedoColor = Color.Color8(0xCF, 0xE6, 0xFF, 0xFF),
        EmissionEnabled = true,
        Emission = new Color(0.45f, 0.72f, 0.98f),
        EmissionEnergyMultiplier = 3.2f,
    };

    // ------------------------------------------------------------------ kit

    private static void AddSlab(
        Node3D parent,
        StandardMaterial3D material,
        Vector3 size,
        Vector3 localPos,
        bool collide)
    {
        var meshInstance = new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = size },
            Position = localPos,
        };
        // Each slab gets a new BoxMesh, so setting the material on the mesh never leaks between
        // slabs.
        meshInstance.Mesh.SurfaceSetMaterial(0, material);
        parent.AddChild(meshInstance);

        if (!collide)
            return;

        // The collider takes the same local position and size as the mesh and no rotation of its
        // own, so it turns with the parent node.
        var body = new StaticBody3D { Position = localPos };
        body.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = size } });
        parent.AddChild(body);
    }

    // ------------------------------------------------------------------ constants

    /// <summary>X of this island's core.</summary>
    private static readonly double Cx = Zones.IslandE.X;

    /// <summary>The shrine sits just off the exact centre.</summary>
    private static readonly double Cz = Zones.IslandE.Z - 5;
}

using Godot;
using WorldKernel;

namespace WorldOfDalnozoCraft.World;

/// <summary>
/// Procedurally builds three unique, terrain-fitted landmark structures on the
/// named islands plus small ruined watchtowers near the edges of several islands.
/// </summary>
public static class LandmarkBuilder
{
    // ---- Materials --------------------------------------------------------

    // Stone (shared pale limestone and darker basalt).
    private static readonly StandardMaterial3D StonePale = new()
    {
        AlbedoColor = new Color("#9a9ea6"),
        Roughness = 0.95f,
    };

    private static readonly StandardMaterial3D StoneDark = new()
    {
        AlbedoColor = new Color("#4c5058"),
        Roughness = 1.0f,
    };

    // Wood: dark grained timber and sun-bleached canvas.
    private static readonly StandardMaterial3D Timber = new()
    {
        AlbedoColor = new Color("#6b4a2c"),
        Roughness = 1.0f,
    };

    private static readonly StandardMaterial3D Canvas = new()
    {
        AlbedoColor = new Color("#e8ddc2"),
        Roughness = 1.0f,
    };

    // Ice crystal: pale blue, glassy, faintly emissive.
    private static readonly StandardMaterial3D IceCrystal = new()
    {
        AlbedoColor = new Color(0.72f, 0.90f, 1f),
        Roughness = 0.15f,
        Metallic = 0.1f,
        EmissionEnabled = true,
        Emission = new Color(0.45f, 0.75f, 1f),
        EmissionEnergyMultiplier = 1.8f,
    };

    // Emissive hot materials.
    private static readonly StandardMaterial3D LavaGlow = new()
    {
        AlbedoColor = new Color(1f, 0.55f, 0.18f),
        EmissionEnabled = true,
        Emission = new Color(1f, 0.42f, 0.1f),
        EmissionEnergyMultiplier = 3.4f,
    };

    private static readonly StandardMaterial3D LanternGlow = new()
    {
        AlbedoColor = new Color(1f, 0.92f, 0.7f),
        EmissionEnabled = true,
        Emission = new Color(1f, 0.85f, 0.5f),
        EmissionEnergyMultiplier = 2.6f,
    };

    // ---- Public entry point -----------------------------------------------

    public static void Build(Node3D parent, HeightField heightField)
    {
        var root = new Node3D { Name = "Landmarks" };
        parent.AddChild(root);

        // Each named landmark sits 10 units toward negative Z from its island's centre coordinate,
        // so the island's own centre point stays free.
        BuildFrostspire(root, heightField, Zones.IslandB.X, Zones.IslandB.Z - 10.0);
        BuildEmberforge(root, heightField, Zones.IslandC.X, Zones.IslandC.Z - 10.0);
        BuildHarvestWindmill(root, heightField, Zones.IslandD.X, Zones.IslandD.Z - 10.0);

        // Small ruined watchtowers: on islands B, C and D near each edge, and
        // one on island E near its edge.
        BuildRuinedWatchtower(root, heightField, Zones.IslandB.X + Zones.IslandB.Radius * 0.55, Zones.IslandB.Z + Zones.IslandB.Radius * 0.35);
        BuildRuinedWatchtower(root, heightField, Zones.IslandC.X - Zones.IslandC.Radius * 0.55, Zones.IslandC.Z - Zones.IslandC.Radius * 0.35);
        BuildRuinedWatchtower(root, heightField, Zones.IslandD.X + Zones.IslandD.Radius * 0.55, Zones.IslandD.Z - Zones.IslandD.Radius * 0.35);
        BuildRuinedWatchtower(root, heightField, Zones.IslandE.X - Zones.IslandE.Radius * 0.5, Zones.IslandE.Z + Zones.IslandE.Radius * 0.35);
    }

    // ---- Structures -------------------------------------------------------

    private static void BuildRuinedWatchtower(Node3D root, HeightField hf, double cx, double cz)
    {
        // Placement depends on terrain height; a spot at or below 5.0 is skipped without building
        // anything, so a tower can silently fail to appear.
        double baseY = hf.GetSurfaceHeight(cx, cz);
        if (baseY <= 5.0) return;

        // Partially ruined shaft: a squat tapered stone cylinder with its top
        // snapped short (shorter than full height) to read as broken.
        var shaft = new MeshInstance3D
        {
            Mesh = new CylinderMesh
            {
                TopRadius = 1.3f,
                BottomRadius = 1.7f,
                Height = 5.0f,
                RadialSegments = 10,
            },
            Position = new Vector3((float)cx, (float)(baseY + 2.5), (float)cz),
        };
        // StoneDark is a static instance shared by every structure, so changing it at runtime
        // recolours all of them at once.
        shaft.Mesh.SurfaceSetMaterial(0, StoneDark);
        root.AddChild(shaft);

        // The collider copies the mesh centre, which is baseY + 2.5, half of the 5.0 height, so
        // the cylinder sits on the ground; radius 1.6 lies between the mesh's 1.3 top and 1.7
        // bottom.
        var col = new StaticBody3D { Position = shaft.Position };
        col.AddChild(new CollisionShape3D
        {
            Shape = new CylinderShape3D { Radius = 1.6f, Height = 5.0f },
        });
        root.AddChild(col);

        // Broken wall stubs of uneven height around the snapped top.
        for (int i = 0; i < 6; i++)
        {
            // With six stubs the step is 60 degrees, and radius 1.3 matches the shaft's top
            // radius, so the stubs ring the rim.
            double ang = Mathf.Tau * i / 6f;
            // Heights cycle 0.4, 0.75, 1.1 for i = 0, 1, 2 and then repeat, which gives the uneven
            // broken silhouette.
            float h = 0.4f + (i % 3) * 0.35f;
            var pos = new Vector3(
                (float)(cx + System.Math.Cos(ang) * 1.3),
                (float)(baseY + 5.0 + h / 2f),
                (float)(cz + System.Math.Sin(ang) * 1.3));
            AddBox(root, StoneDark, new Vector3(0.55f, h, 0.55f), pos, collide: false);
        }

        // Stone steps at the base.
        for (int i = 0; i < 4; i++)
        {
            // A 0.4 rad offset turns the steps away from the axis-aligned directions; radius 2.6
            // clears the 1.7 base radius.
            double ang = Mathf.Tau * i / 4f + 0.4;
            var pos = new Vector3(
                (float)(cx + System.Math.Cos(ang) * 2.6),
                (float)(baseY + 0.3),
                (float)(cz + System.Math.Sin(ang) * 2.6));
            AddBox(root, StonePale, new Vector3(0.9f, 0.6f, 0.9f), pos, collide: true);
        }

        // Faint pale light near the top.
        var light = new OmniLight3D
        {
            Position = new Vector3((float)cx, (float)(baseY + 5.5), (float)cz),
            LightColor = new Color(0.85f, 0.85f, 0.9f),
            LightEnergy = 1.0f,
            OmniRange = 10f,
        };
        root.AddChild(light);
    }

    private static void BuildFrostspire(Node3D root, HeightField hf, double cx, double cz)
    {
        // Only the centre height is sampled, so on sloped ground the plinth's corners can float or
        // sink.
        double baseY = hf.GetSurfaceHeight(cx, cz);

        // Dark basalt plinth.
        AddBox(root, StoneDark, new Vector3(3.4f, 0.8f, 3.4f),
            new Vector3((float)cx, (float)(baseY + 0.3), (float)cz), collide: true);

        // Pale bedrock stepped platform.
        AddBox(root, StonePale, new Vector3(2.4f, 0.6f, 2.4f),
            new Vector3((float)cx, (float)(baseY + 0.8), (float)cz), collide: true);

        // Main tall crystal spire: a long thin elongated cone/prism.
        AddCrystal(root, new Vector3((float)cx, (float)(baseY + 1.1), (float)cz),
            height: 6.5f, radius: 0.55f, rotDeg: Vector3.Zero, collide: true);

        // Smaller crystal spurs on the sides, tilted outward.
        for (int i = 0; i < 5; i++)
        {
            // The spur ring has a radius of 1.5, which can reach past the 1.2 half-width of the
            // upper platform; each spur therefore samples its own terrain height.
            double ang = Mathf.Tau * i / 5f;
            double sx = cx + System.Math.Cos(ang) * 1.5;
            double sz = cz + System.Math.Sin(ang) * 1.5;
            double sy = hf.GetSurfaceHeight(sx, sz);
            float h = 2.6f + (i % 3) * 0.7f;
            // A spur at angle 0 gets rotation (0, 0, -16) degrees.
            float tiltDeg = 16f;
            // Rotate around the horizontal axis perpendicular to the radial direction. The tilt is
            // already in the world frame, so there is no yaw.
            var rot = new Vector3(
                (float)(System.Math.Sin(ang) * tiltDeg),
                0f,
                (float)(-System.Math.Cos(ang) * tiltDeg));
            // Spurs are non-colliding, so only the central spire blocks movement.
            AddCrystal(root, new Vector3((float)sx, (float)(sy + 1.0), (float)sz),
                height: h, radius: 0.34f, rotDeg: rot, collide: false);
        }

        // Slight blue glow at the spire's mid-height.
        var light = new OmniLight3D
        {
            Position = new Vector3((float)cx, (float)(baseY + 4.5), (float)cz),
            LightColor = new Color(0.55f, 0.78f, 1f),
            LightEnergy = 2.2f,
            OmniRange = 20f,
        };
        root.AddChild(light);
    }

    /// <summary>
    /// Foundation centre at +0.35 with height 0.9 spans -0.1 to 0.8, which sinks it slightly into
    /// the ground; the upper block spans 0.55 to 1.25, and the mouth spans 1.0 to 1.7.
    /// </summary>
    private static void BuildEmberforge(Node3D root, HeightField hf, double cx, double cz)
    {
        double baseY = hf.GetSurfaceHeight(cx, cz);

        // Forge block: dark stone foundation.
        AddBox(root, StoneDark, new Vector3(4.0f, 0.9f, 4.0f),
            new Vector3((float)cx, (float)(baseY + 0.35), (float)cz), collide: true);

        // Smaller dark block stacked on the foundation to hold the forge mouth.
        AddBox(root, StoneDark, new Vector3(2.8f, 0.7f, 2.8f),
            new Vector3((float)cx, (float)(baseY + 0.9), (float)cz), collide: true);

        // Glowing orange forge mouth.
        AddBox(root, LavaGlow, new Vector3(1.5f, 0.7f, 1.5f),
            new Vector3((float)cx, (float)(baseY + 1.35), (float)cz), collide: false);

        // Chimney tower (slanted, leaning).
        var tower = new Node3D
        {
            Position = new Vector3((float)cx - 0.2f, (float)(baseY + 3.2), (float)cz - 1.2f),
        };
        // Godot applies RotationDegrees in YXZ Euler order, so these are a 7 degree X tilt and a
        // -6 degree Z lean about the tower's centre.
        tower.RotationDegrees = new Vector3(7.0f, 0f, -6.0f);
        root.AddChild(tower);
        // Tower children use positions local to the rotated node, so the 4.6-tall shaft is centred
        // on it and the top opening at +2.4 follows the lean.
        AddBox(tower, StoneDark, new Vector3(1.3f, 4.6f, 1.3f),
            Vector3.Zero, collide: true);

        // Emissive opening at the chimney top.
        AddBox(tower, LavaGlow, new Vector3(0.5f, 0.5f, 0.5f),
            new Vector3(0, 2.4f, 0), collide: false);

        // Rising ember column above the forge mouth.
        AddRisingEmbers(root, new Vector3((float)cx, (float)(baseY + 1.7), (float)cz));

        // Point light glowing at the forge mouth.
        var light = new OmniLight3D
        {
            Position = new Vector3((float)cx, (float)(baseY + 2.2), (float)cz),
            LightColor = new Color(1f, 0.45f, 0.18f),
            LightEnergy = 3.0f,
            OmniRange = 18f,
        };
        root.AddChild(light);
    }

    private static void BuildHarvestWindmill(Node3D root, HeightField hf, double cx, double cz)
    {
        // Drum centre at +3.25 is half of its 6.5 height, and the cap centre at +7.3 puts its base
        // at 6.5, flush with the drum top.
        double baseY = hf.GetSurfaceHeight(cx, cz);

        // Tapered light-pale masonry drum.
        var drum = new MeshInstance3D
        {
            Mesh = new CylinderMesh
            {
                TopRadius = 1.5f,
                BottomRadius = 2.2f,
                Height = 6.5f,
                RadialSegments = 12,
            },
            Position = new Vector3((float)cx, (float)(baseY + 3.25), (float)cz),
        };
        drum.Mesh.SurfaceSetMaterial(0, StonePale);
        root.AddChild(drum);

        // Collider radius 1.9 lies between the drum's 1.5 top and 2.2 bottom radii.
        var drumCol = new StaticBody3D { Position = drum.Position };
        drumCol.AddChild(new CollisionShape3D
        {
            Shape = new CylinderShape3D { Radius = 1.9f, Height = 6.5f },
        });
        root.AddChild(drumCol);

        // Flat conical timber cap on top.
        var cap = new MeshInstance3D
        {
            Mesh = new CylinderMesh
            {
                TopRadius = 0.05f,
                BottomRadius = 1.8f,
                Height = 1.6f,
                RadialSegments = 12,
            },
            Position = new Vector3((float)cx, (float)(baseY + 7.3), (float)cz),
        };
        cap.Mesh.SurfaceSetMaterial(0, Timber);
        root.AddChild(cap);

        // Small glowing lantern high on the front of the drum.
        AddBox(root, LanternGlow, new Vector3(0.35f, 0.4f, 0.35f),
            new Vector3((float)cx, (float)(baseY + 6.3), (float)cz + 1.6f),
            collide: false);

        // Faint warm window light.
        var winLight = new OmniLight3D
        {
            Position = new Vector3((float)cx, (float)(baseY + 6.3), (float)cz + 1.6f),
            LightColor = new Color(1f, 0.85f, 0.55f),
            LightEnergy = 1.6f,
            OmniRange = 12f,
        };
        root.AddChild(winLight);

        // Rotor hub: a node spun about its local Z axis so the fan blades
        // (its children) turn in the XY plane and are visible to a player
        // on the ground. Mounted in front of the drum.
        float rotorY = (float)(baseY + 5.6);
        float hubX = (float)cx;
        float hubZ = (float)cz;
        // At hubZ + 1.9 the rotor sits just beyond the drum's 1.5 top radius at that height, so
        // the blades clear the masonry.
        var rotor = new LandmarkRotor
        {
            SpinSpeed = 0.35f,
            Position = new Vector3(hubX, rotorY, hubZ + 1.9f),
        };
        root.AddChild(rotor);

        // Central hub block on the rotor.
        AddBox(rotor, Timber, new Vector3(0.4f, 0.4f, 0.4f), Vector3.Zero, collide: false);

        // Build four fan blades around the central hub. Each blade is a
        // child of the rotor positioned so it radiates in the XY plane from
        // the hub.
        for (int i = 0; i < 4; i++)
        {
            var bladePivot = new Node3D();
            // Four pivots spaced 90 degrees about Z give a cross, and each blade built along local
            // +Y gets rotated into place.
            bladePivot.RotationDegrees = new Vector3(0f, 0f, 90f * i);
            rotor.AddChild(bladePivot);

            // Fan-slat beam plus a canvas panel hanging from it.
            AddBox(bladePivot, Timber, new Vector3(0.18f, 4.4f, 0.18f),
                new Vector3(0, 2.2f, 0), collide: false);

            // The panel is offset 0.55 in X, so it trails to one side of its beam instead of
            // covering it.
            AddBox(bladePivot, Canvas, new Vector3(0.9f, 3.4f, 0.06f),
                new Vector3(0.55f, 2.4f, 0.02f), collide: false);
        }
    }

    // ---- Helpers ----------------------------------------------------------

    /// <summary>
    /// Simple elongated glowing crystal prism: a tall thin cone made from a
    /// CylinderMesh whose top radius is much smaller than its bottom, with
    /// optional collision.
    /// </summary>
    private static void AddCrystal(Node3D parent, Vector3 pos, float height, float radius,
        Vector3 rotDeg, bool collide)
    {
        // The pivot node stays at the base, so rotDeg tilts the crystal around its foot rather
        // than its middle.
        var crystal = new Node3D { Position = pos, RotationDegrees = rotDeg };
        parent.AddChild(crystal);

        var mesh = new MeshInstance3D
        {
            Mesh = new CylinderMesh
            {
                TopRadius = 0.02f,
                BottomRadius = radius,
                Height = height,
                RadialSegments = 5,
            },
            Position = new Vector3(0, height / 2.0f, 0),
        };
        // SurfaceSetMaterial is applied to the mesh resource itself, and each call here builds a
        // new CylinderMesh, so crystals do not share overrides.
        mesh.Mesh.SurfaceSetMaterial(0, IceCrystal);
        crystal.AddChild(mesh);

        if (collide)
        {
            // The collider uses a straight cylinder at full base radius, so it is wider than the
            // cone near the tip.
            var body = new StaticBody3D { Position = new Vector3(0, height / 2.0f, 0) };
            body.AddChild(new CollisionShape3D
            {
                Shape = new CylinderShape3D { Radius = radius, Height = height },
            });
            crystal.AddChild(body);
        }
    }

    /// <summary>
    /// A particle emitter of small glowing billboard embers rising from the
    /// given position.
    /// </summary>
    private static void AddRisingEmbers(Node3D root, Vector3 basePos)
    {
        // Each call creates its own material and mesh, so ember tuning changes do not leak to
        // other emitters.
        var drawMesh = new QuadMesh { Size = new Vector2(0.1f, 0.1f) };
        var mat = new StandardMaterial3D
        {
            AlbedoColor = new Color(1f, 0.6f, 0.2f, 1f),
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled,
            EmissionEnabled = true,
            Emission = new Color(1f, 0.5f, 0.15f, 1f),
            EmissionEnergyMultiplier = 2.8f,
        };
        drawMesh.Material = mat;

        var process = new ParticleProcessMaterial
        {
            Direction = new Vector3(0, 1, 0),
            Spread = 20f,
            InitialVelocityMin = 0.8f,
            InitialVelocityMax = 1.8f,
            Gravity = new Vector3(0, 0.4f, 0),
            ScaleMin = 0.4f,
            ScaleMax = 1.2f,
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Vector3(0.9f, 0.3f, 0.9f),
            Color = new Color(1f, 0.6f, 0.25f, 1f),
        };

        var particles = new GpuParticles3D
        {
            Amount = 40,
            Lifetime = 2.6,
            OneShot = false,
            Emitting = true,
            Explosiveness = 0.0f,
            DrawPass1 = drawMesh,
            ProcessMaterial = process,
        };
        root.AddChild(particles);

        // Position the particle emitter itself at the forge mouth so embers
        // spawn from the right spot; its Position is local, so translate
        // via GlobalPosition after adding to the tree.
        particles.GlobalPosition = basePos;
    }

    /// <summary>
    /// Generic helper: adds a box mesh at a local position on the given
    /// parent, optionally with a static body/collision box.
    /// </summary>
    private static void AddBox(Node3D parent, StandardMaterial3D material, Vector3 size,
        Vector3 localPos, bool collide)
    {
        var mesh = new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = size },
            Position = localPos,
        };
        mesh.Mesh.SurfaceSetMaterial(0, material);
        parent.AddChild(mesh);

        if (collide)
        {
            var body = new StaticBody3D { Position = localPos };
            body.AddChild(new CollisionShape3D
            {
                Shape = new BoxShape3D { Size = size },
            });
            parent.AddChild(body);
        }
    }
}

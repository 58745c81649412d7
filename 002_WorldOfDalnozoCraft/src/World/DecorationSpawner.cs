using System;
using System.Collections.Generic;
using Godot;
using WorldKernel;

namespace WorldOfDalnozoCraft.World;

/// <summary>
/// Purely visual greenery (Minecraft-style): grass tufts, meadow wildflowers, boulders and the
/// Duskmere flora. Deterministic per cell via a hash, so every chunk rebuild places the same clutter.
/// </summary>
public static class DecorationSpawner
{
    const double GrassDensity = 0.8;
    const int GrassHashSalt = 5151;

    const double FlowerDensity = 0.09;
    const int FlowerHashSalt = 9191;

    const double BoulderDensity = 0.985;
    const int BoulderHashSalt = 7373;

    // Duskmere's unholy flora — barren, gnarled, nothing grows soft there.
    const int DuskDeadTreeSalt = 3131;
    const int DuskGraveSalt = 4242;
    const int DuskMarshSalt = 6464;

    static readonly StandardMaterial3D GrassMaterial = new() { AlbedoColor = Color.Color8(63, 122, 53), Roughness = 1.0f, CullMode = BaseMaterial3D.CullModeEnum.Disabled };
    static readonly StandardMaterial3D DryGrassMaterial = new() { AlbedoColor = Color.Color8(154, 134, 58), Roughness = 1.0f, CullMode = BaseMaterial3D.CullModeEnum.Disabled };
    static readonly StandardMaterial3D BoulderMaterial = new() { AlbedoColor = Color.Color8(122, 125, 130), Roughness = 0.95f };

    static readonly StandardMaterial3D FlowerPinkMaterial = new() { AlbedoColor = Color.Color8(224, 111, 160), Roughness = 1.0f, CullMode = BaseMaterial3D.CullModeEnum.Disabled };
    static readonly StandardMaterial3D FlowerGoldMaterial = new() { AlbedoColor = Color.Color8(232, 192, 48), Roughness = 1.0f, CullMode = BaseMaterial3D.CullModeEnum.Disabled };
    static readonly StandardMaterial3D FlowerBlueMaterial = new() { AlbedoColor = Color.Color8(90, 138, 224), Roughness = 1.0f, CullMode = BaseMaterial3D.CullModeEnum.Disabled };

    static readonly StandardMaterial3D DeadTrunkMaterial = new() { AlbedoColor = Color.Color8(58, 51, 44), Roughness = 1.0f };
    static readonly StandardMaterial3D GravestoneMaterial = new() { AlbedoColor = Color.Color8(116, 119, 125), Roughness = 1.0f };
    static readonly StandardMaterial3D MarshLightMaterial = new()
    {
        AlbedoColor = new Color(0.72f, 0.9f, 0.78f),
        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled,
        EmissionEnabled = true,
        Emission = new Color(0.45f, 0.85f, 0.6f),
        EmissionEnergyMultiplier = 2.6f,
    };

    // Stable per-cell pseudo-random in [0, 1] — no Godot RNG, so every chunk rebuild agrees.
    static double Hash01(int x, int z, int salt)
    {
        // Mixes x, z and the salt into one 32-bit value, then folds high bits down twice so
        // neighbouring cells and adjacent salts give unrelated results.
        long h = ((long)x * 374761393L + z * 668265263L + salt * 97L) & 0xFFFFFFFFL;
        h = (h ^ (h >> 13)) * 1274126177L;
        h = (h ^ (h >> 16)) & 0xFFFFFFFFL;
        // Keeps the low three decimal digits, so the result is one of 0.000 to 0.999 in steps of
        // 0.001. For example, h = 123456 gives 456, which returns 0.456.
        return (h % 1000L) / 1000.0;
    }

    /// <summary>
    /// Three flat blades fanned around the centre, each narrowing towards its top — a tiny tuft that
    /// reads from the third-person camera and barely registers in first person.
    /// </summary>
    static Mesh BuildGrassTuftMesh()
    {
        // The blades are spread over half a turn (Pi / bladeCount), because each blade runs
        // through the centre and so already covers both sides.
        const int bladeCount = 3;
        const float radius = 0.22f;
        const float height = 0.42f;

        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);

        for (int b = 0; b < bladeCount; b++)
        {
            // With 3 blades the angles are 0, 60 and 120 degrees. Adding 180 degrees would only
            // repeat the same blade lines.
            float a = b * Mathf.Pi / bladeCount;
            Vector3 e = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;
            Vector3 apex = Vector3.Up * height;
            Vector3 w = -e, x = e;
            // The top edge runs from half the base offset on each side, so each blade narrows to
            // half its base width at the apex.
            Vector3 y = w * 0.5f + apex, z = x * 0.5f + apex;
            // There are two triangles per blade (w-x-z and w-z-y) making one quad. Back faces show
            // because the grass materials turn culling off.
            st.AddVertex(w); st.AddVertex(x); st.AddVertex(z);
            st.AddVertex(w); st.AddVertex(z); st.AddVertex(y);
        }
        // Normals are generated from the triangle winding. The same material also lights the
        // unculled back face.
        st.GenerateNormals();
        return st.Commit()!;
    }

    /// <summary>Green tufts (plains) or dry tufts (desert) per GrassDensity.</summary>
    public static void SpawnGrassClutter(Node3D parent, HeightField heightField, int minX, int minZ, int maxX, int maxZ)
    {
        var greenTransforms = new List<Transform3D>();
        var dryTransforms = new List<Transform3D>();

        for (int x = minX; x < maxX; x++)
        {
            for (int z = minZ; z < maxZ; z++)
            {
                Column c = heightField.ColumnAt(x, z);
                // Only these two biomes get tufts. Desert cells take the dry material and plains
                // cells take the green one.
                bool dry = c.Biome is Biomes.Desert;
                bool plain = c.Biome is Biomes.Plains;
                if (!dry && !plain)
                {
                    continue;
                }
                // Terrain at height 5 or below gets no tufts, matching the water-line cutoff used
                // by the boulders.
                if (c.TerrainHeight <= 5)
                {
                    continue;
                }
                // A cell is kept when its hash is at most 0.8, so about 801 of every 1000 eligible
                // cells get a tuft.
                if (Hash01(x, z, GrassHashSalt) > GrassDensity) continue;

                // Random XZ jitter (within the cell, off the block centre) and a random
                // yaw, so the tufts don't read as a grid. Y stays on the surface.
                double jx = Hash01(x, z, GrassHashSalt + 1) - 0.5;
                double jz = Hash01(x, z, GrassHashSalt + 2) - 0.5;
                double yaw = Hash01(x, z, GrassHashSalt + 3) * Math.PI * 2.0;
                // The scale runs from 0.8 to 1.299, because GrassDensity is also used here as the
                // base value.
                double scale = GrassDensity + Hash01(x, z, GrassHashSalt + 4) * 0.5;

                Basis basis = Basis.Identity
                    .Rotated(Vector3.Up, (float)yaw)
                    .Scaled(Vector3.One * (float)scale);
                // A jitter in [-0.5, 0.5) times 0.6 keeps the offset within 0.3 of the cell
                // centre, so a tuft never leaves its cell.
                Vector3 origin = new(x + 0.5f + (float)jx * 0.6f, c.TerrainHeight, z + 0.5f + (float)jz * 0.6f);
                var transform = new Transform3D(basis, origin);

                (dry ? dryTransforms : greenTransforms).Add(transform);
            }
        }

        // An empty list adds no node, so chunks with no grass get no empty MultiMeshInstance3D.
        if (greenTransforms.Count > 0)
        {
            parent.AddChild(BuildGrassMultiMesh(greenTransforms, GrassMaterial));
        }
        if (dryTransforms.Count > 0)
        {
            parent.AddChild(BuildGrassMultiMesh(dryTransforms, DryGrassMaterial));
        }
    }

    static MultiMeshInstance3D BuildGrassMultiMesh(List<Transform3D> transforms, StandardMaterial3D material)
    {
        // Each call builds a new tuft mesh, so the green and dry instances do not share a surface
        // material.
        var mesh = BuildGrassTuftMesh();
        mesh.SurfaceSetMaterial(0, material);

        var multiMesh = new MultiMesh
        {
            Mesh = mesh,
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            InstanceCount = transforms.Count,
        };
        for (int i = 0; i < transforms.Count; i++)
        {
            multiMesh.SetInstanceTransform(i, transforms[i]);
        }
        return new MultiMeshInstance3D { Multimesh = multiMesh };
    }

    /// <summary>
    /// A meadow wildflower: two perpendicular flat blades like a small tuft, tinted pink, gold
    /// or blue by its material.
    /// </summary>
    static Mesh BuildFlowerMesh()
    {
        const float radius = 0.1f, height = 0.22f;

        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);

        for (int b = 0; b < 2; b++)
        {
            // Angles 0 and 90 degrees give the two perpendicular blades.
            float a = b * Mathf.Pi / 2f;
            Vector3 e = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;
            Vector3 apx = Vector3.Up * height;
            Vector3 w = -e, x = e;
            // The top edge is 0.4 of the base offset, so flowers taper more sharply than grass
            // tufts, which use 0.5.
            Vector3 y = w * 0.4f + apx, z = x * 0.4f + apx;
            st.AddVertex(w); st.AddVertex(x); st.AddVertex(z);
            st.AddVertex(w); st.AddVertex(z); st.AddVertex(y);
        }
        st.GenerateNormals();
        return st.Commit()!;
    }

    /// <summary>
    /// Scatters wildflowers over the Plain Meadow cells: sparse three-colour clusters ~9% of the time.
    /// </summary>
    public static void SpawnWildflowers(Node3D parent, HeightField heightField, int minX, int minZ, int maxX, int maxZ)
    {
        var pinkTransforms = new List<Transform3D>();
        var goldTransforms = new List<Transform3D>();
        var blueTransforms = new List<Transform3D>();

        for (int x = minX; x < maxX; x++)
        {
            for (int z = minZ; z < maxZ; z++)
            {
                Column c = heightField.ColumnAt(x, z);
                // Wildflowers grow only on plains above the water line. Desert gets none.
                if (c.Biome is not Biomes.Plains || c.TerrainHeight <= 5)
                {
                    continue;
                }
                // A cell is kept when its hash is at most 0.09, so about 91 of every 1000 meadow
                // cells get a flower.
                if (Hash01(x, z, FlowerHashSalt) > FlowerDensity) continue;

                double jx = Hash01(x, z, FlowerHashSalt + 1) - 0.5;
                double jz = Hash01(x, z, FlowerHashSalt + 2) - 0.5;
                double yaw = Hash01(x, z, FlowerHashSalt + 3) * Math.PI * 2.0;
                // Colour split: below 0.34 is pink, below 0.67 is gold, and the rest is blue, so
                // roughly one third each.
                double colour = Hash01(x, z, FlowerHashSalt + 4);

                Basis basis = Basis.Identity.Rotated(Vector3.Up, (float)yaw);
                // A factor of 0.7 keeps flowers within 0.35 of the cell centre. Flowers are not
                // scaled.
                Vector3 origin = new(x + 0.5f + (float)jx * 0.7f, c.TerrainHeight, z + 0.5f + (float)jz * 0.7f);
                var transform = new Transform3D(basis, origin);
                (colour < 0.34 ? pinkTransforms : colour < 0.67 ? goldTransforms : blueTransforms).Add(transform);
            }
        }

        if (pinkTransforms.Count > 0) parent.AddChild(BuildFlowerMultiMesh(pinkTransforms, FlowerPinkMaterial));
        if (goldTransforms.Count > 0) parent.AddChild(BuildFlowerMultiMesh(goldTransforms, FlowerGoldMaterial));
        if (blueTransforms.Count > 0) parent.AddChild(BuildFlowerMultiMesh(blueTransforms, FlowerBlueMaterial));
    }

    static MultiMeshInstance3D BuildFlowerMultiMesh(List<Transform3D> transforms, StandardMaterial3D material)
    {
        var mesh = BuildFlowerMesh();
        mesh.SurfaceSetMaterial(0, material);

        var multiMesh = new MultiMesh
        {
            Mesh = mesh,
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            InstanceCount = transforms.Count,
        };
        for (int i = 0; i < transforms.Count; i++)
        {
            multiMesh.SetInstanceTransform(i, transforms[i]);
        }
        return new MultiMeshInstance3D { Multimesh = multiMesh };
    }

    // Boulders are individual MeshInstance3D scenes. SHORELINE DROWNING: boulders on terrain at or
    // below the water line are skipped, so the coasts never sprout dry boulder clutter in the sea.
    public static void SpawnBoulders(Node3D parent, HeightField heightField, int minX, int minZ, int maxX, int maxZ)
    {
        for (int x = minX; x < maxX; x++)
        {
            for (int z = minZ; z < maxZ; z++)
            {
                Column c = heightField.ColumnAt(x, z);
                // The "is not (A or B)" pattern skips every biome except these two.
                if (c.Biome is not (Biomes.Forest or Biomes.Mountain))
                {
                    continue; // boulder clutter is for the rocky biomes only; meadow flora is the tufts above
                }
                if (c.TerrainHeight <= 5)
                {
                    continue; // shoreline drowning — no dry boulders at or under the water line
                }
                // A cell gets a boulder only when its hash is above 0.985. That is 14 of the 1000
                // possible values, so boulders stay sparse clutter.
                if (Hash01(x, z, BoulderHashSalt) <= BoulderDensity) continue;

                // The scale ranges from 0.5 to about 1.199.
                float scale = 0.5f + (float)Hash01(x, z, BoulderHashSalt + 1) * 0.7f;
                float yaw = (float)(Hash01(x, z, BoulderHashSalt + 2) * Math.PI * 2.0);

                // A stone from the nature prop set, retinted grey after instancing; the sphere
                // stand-in uses the same grey.
                var rockScene = GD.Load<PackedScene>("res://assets/models/nature/rock_ore.glb");
                Node3D boulder;
                if (rockScene is not null)
                {
                    var model = rockScene.Instantiate<Node3D>();
                    // The retint runs on the new instance before positioning, using per-instance
                    // surface overrides.
                    RetintGrey(model);
                    boulder = model;
                }
                else
                {
                    var sphere = new MeshInstance3D
                    {
                        Mesh = new SphereMesh { Radius = 0.4f, Height = 0.7f, RadialSegments = 6, Rings = 3 },
                    };
                    // The material is set on the sphere's own new mesh, so it affects only this
                    // boulder.
                    sphere.Mesh.SurfaceSetMaterial(0, BoulderMaterial);
                    boulder = sphere;
                }
                // Boulders sit at the cell centre with no jitter. Only yaw and scale vary.
                boulder.Position = new Vector3(x + 0.5f, c.TerrainHeight, z + 0.5f);
                boulder.Scale = Vector3.One * scale;
                boulder.RotationDegrees = new Vector3(0f, Mathf.RadToDeg(yaw), 0f);
                parent.AddChild(boulder);
            }
        }
    }

    // Retints every mesh surface below root to BoulderMaterial so the imported rock reads as
    // matching grey clutter.
    static void RetintGrey(Node root)
    {
        // Recursion covers every depth, because imported scenes can nest meshes under intermediate
        // nodes. The root itself is not checked, only its descendants.
        foreach (Node child in root.GetChildren())
        {
            if (child is MeshInstance3D mi)
            {
                // A mesh instance with no mesh has zero surfaces and is left alone.
                int surfaces = mi.Mesh?.GetSurfaceCount() ?? 0;
                for (int s = 0; s < surfaces; s++)
                {
                    mi.SetSurfaceOverrideMaterial(s, BoulderMaterial);
                }
            }
            RetintGrey(child);
        }
    }

    /// <summary>
    /// Duskmere flora — gnarled dead trees, leaning gravestones, ghost lights drifting over the ground.
    /// Deterministic per cell so chunk rebuilds agree; a clear disc around the ruin is skipped.
    /// </summary>
    public static void SpawnDuskmereFlora(Node3D parent, HeightField heightField)
    {
        double centerX = Zones.IslandE.X, centerZ = Zones.IslandE.Z, r = Zones.IslandE.Radius;
        // The loop bounds are the island disc's bounding square padded by 2 cells. The disc test
        // below discards the corners.
        int minX = (int)(centerX - r - 2), maxX = (int)(centerX + r + 2), minZ = (int)(centerZ - r - 2), maxZ = (int)(centerZ + r + 2);
        double hx = Zones.IslandE.X, hz = Zones.IslandE.Z - 5.0; // centre of the clear disc

        var dusk = new Node3D { Name = "DuskmereFlora" };
        parent.AddChild(dusk);

        for (int x = minX; x < maxX; x++)
        {
            for (int z = minZ; z < maxZ; z++)
            {
                double ex = x - centerX, ez = z - centerZ;
                // Cells outside the island radius are skipped. The comparison uses squared
                // distances to avoid a square root.
                if (ex * ex + ez * ez > r * r)
                {
                    continue;
                }
                double hex = x - hx, hez = z - hz;
                // 56.25 equals 7.5 squared. The disc is centred 5 units toward -Z from the island
                // centre.
                if (hex * hex + hez * hez < 56.25) // 7.5m — the ruin keeps clear
                {
                    continue;
                }
                // This uses the height field's surface height rather than Column.TerrainHeight as
                // the other spawners do.
                int surfaceY = heightField.GetSurfaceHeight(x, z);
                if (surfaceY <= 5) continue; // walkable land only

                // The else-if chain allows at most one prop per cell and gives dead trees first
                // claim. Each test passes for hash values above its threshold: 14, 9 and 6 values
                // in 1000.
                if (Hash01(x, z, DuskDeadTreeSalt) > 0.985)
                {
                    // Variant = hash × 4 truncated, giving 0 to 3 (0.999 × 4 = 3.996 becomes 3).
                    BuildDeadTree(dusk, x + 0.5, surfaceY, z + 0.5, (int)(Hash01(x, z, DuskDeadTreeSalt + 1) * 4));
                }
                else if (Hash01(x, z, DuskGraveSalt) > 0.99)
                {
                    BuildGravestone(dusk, x + 0.5, surfaceY, z + 0.5, Hash01(x, z, DuskGraveSalt + 1));
                }
                else if (Hash01(x, z, DuskMarshSalt) > 0.993)
                {
                    BuildMarshLight(dusk, x + 0.5, surfaceY, z + 0.5, Hash01(x, z, DuskMarshSalt + 1));
                }
            }
        }
    }

    static void BuildDeadTree(Node3D root, double x, double g, double z, int variant)
    {
        // A bare trunk with two or three crooked dead limbs.
        double trunkH = 2.4 + variant * 0.35;
        var trunk = new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = 0.08f, BottomRadius = 0.16f, Height = (float)trunkH, RadialSegments = 5 },
            Position = new Vector3((float)x, (float)(g + trunkH / 2), (float)z),
        };
        trunk.Mesh.SurfaceSetMaterial(0, DeadTrunkMaterial);
        root.AddChild(trunk);

        // Even variants get 2 limbs and odd variants get 3.
        int limbs = 2 + variant % 2;
        for (int i = 0; i < limbs; i++)
        {
            // The limbs are spaced evenly around the trunk. Adding the variant (in radians) turns
            // the whole set per variant.
            double yaw = i * Math.PI * 2 / limbs + variant;
            var limb = new Node3D
            {
                Position = new Vector3((float)x, (float)(g + trunkH - 0.4 - i * 0.35), (float)z),
                RotationDegrees = new Vector3(35f, Mathf.RadToDeg((float)yaw), 0f),
            };
            root.AddChild(limb);
            var shoot = new MeshInstance3D
            {
                Mesh = new CylinderMesh { TopRadius = 0.04f, BottomRadius = 0.08f, Height = 0.9f, RadialSegments = 4 },
                Position = new Vector3(0f, 0.45f, 0f),
            };
            shoot.Mesh.SurfaceSetMaterial(0, DeadTrunkMaterial);
            limb.AddChild(shoot);
        }
    }

    static void BuildGravestone(Node3D root, double x, double g, double z, double tilt)
    {
        var stone = new Node3D
        {
            Position = new Vector3((float)x, (float)(g + 0.35), (float)z),
            RotationDegrees = new Vector3(
                (float)(tilt * 16 - 8), // a slight lean
                (float)(tilt * 360),
                (float)(tilt * 10 - 5)),
        };
        root.AddChild(stone);
        var slab = new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = new Vector3(0.6f, 0.8f, 0.14f) },
        };
        slab.Mesh.SurfaceSetMaterial(0, GravestoneMaterial);
        stone.AddChild(slab);
    }

    static void BuildMarshLight(Node3D root, double x, double g, double z, double h01)
    {
        // The light floats 0.6 to 1.399 above the ground.
        double y = g + 0.6 + h01 * 0.8;
        var puff = new MeshInstance3D
        {
            Mesh = new QuadMesh { Size = new Vector2(0.22f, 0.22f) },
            Position = new Vector3((float)x, (float)y, (float)z),
        };
        puff.Mesh.SurfaceSetMaterial(0, MarshLightMaterial);
        root.AddChild(puff);
        // The light sits at the same point as the billboard quad, so the glow appears to come from
        // it.
        root.AddChild(new OmniLight3D
        {
            Position = new Vector3((float)x, (float)y, (float)z),
            LightColor = new Color(0.5f, 0.9f, 0.62f),
            LightEnergy = 0.7f,
            OmniRange = 3.2f,
        });
    }
}

using System.Collections.Generic;
using System.Linq;
using Godot;
using WorldOfDalnozoCraft.Entities;

namespace WorldOfDalnozoCraft.World;

/// <summary>
/// Houses built from Quaternius modular parts (the "village" pack): wall segments with
/// doorway/window variants, corner posts, round-tile roofs sized to the footprint, and
/// furnishings from the props pack. Each building takes optional tints for walls, roof
/// and trim.
///
/// Footprints are in whole-piece units: an N×M wall/floor grid spans (2N × 2M) world units.
/// The flat base sits on the highest sampled ground and reaches 1.2 units below the lowest
/// sample, so any terrain fold can only bury it, never expose a gap.
/// </summary>
public static class ModularBuilding
{
    private const string Dir = "res://assets/models/quaternius/";
    private static readonly Dictionary<string, PackedScene> Cache = new();

    /// <summary>A loaded piece, defaulted to identity. Null if the asset is missing.</summary>
    public static Node3D? Piece(string folder, string name)
    {
        string key = folder + "/" + name;
        // The cache also stores a null result, so a missing asset is looked up only once and every
        // later call for it returns null.
        if (!Cache.TryGetValue(key, out PackedScene? scene))
        {
            scene = GD.Load<PackedScene>($"{Dir}{folder}/{name}.gltf");
            Cache[key] = scene;
        }
        return scene?.Instantiate<Node3D>();
    }

    /// <summary>Whether the asset file exists, without warning when it doesn't.</summary>
    public static bool Exists(string folder, string name)
        => ResourceLoader.Exists($"{Dir}{folder}/{name}.gltf");

    // Roof widths only exist as 4/6/8; a 5- or 7-wide roof uses the next wider variant.
    private static readonly int[] RoofWidths = { 4, 6, 8 };

    private static string RoofFor(int w, int d)
    {
        // A 5x7 footprint becomes 6x8, and anything wider than 8 is clamped to 8 because the depth
        // is handled on its own.
        w = Mathf.Clamp(w, 4, 8);
        if (w is 5 or 7) { w++; }  // no 5- or 7-wide tiles
        d = Mathf.Clamp(d, 4, 14);
        if (d % 2 == 1) { d++; }   // depths are even
        string exact = $"Roof_RoundTiles_{w}x{d}";
        if (Exists("village", exact)) { return exact; }
        // fallbacks when the exact size is missing
        foreach (string name in new[] { $"Roof_RoundTiles_{w}x8", "Roof_RoundTiles_6x6", "Roof_RoundTiles_4x4" })
        {
            if (Exists("village", name)) { return name; }
        }
        // This name is returned even when it doesn't exist. Add then yields null and the house has
        // no roof.
        return "Roof_RoundTiles_6x6";
    }

    public sealed record Style(string Wall, string WallWindow, string WallDoor, string Corner,
                        string Floor, Color? WallTint, Color? RoofTint, Color? TrimTint,
                        int WindowEvery = 2, Color? RoofFlat = null);

    public static readonly Style Plaster = new("Wall_Plaster_Straight", "Wall_Plaster_Window_Wide_Round",
        "Wall_Plaster_Door_Round", "Corner_Exterior_Wood", "Floor_WoodDark", null, null, null);
    public static readonly Style Brick = new("Wall_UnevenBrick_Straight", "Wall_UnevenBrick_Window_Wide_Round",
        "Wall_UnevenBrick_Door_Round", "Corner_Exterior_Brick", "Floor_UnevenBrick", null, null, null);

    private static readonly StandardMaterial3D PostMat = new()
    { AlbedoColor = Color.Color8(74, 53, 31), Roughness = 1f };

    /// <summary>Shared lantern flame material (glowing); used by houses and fences.</summary>
    public static readonly StandardMaterial3D FlameMat = new()
    {
        AlbedoColor = Color.Color8(255, 160, 48),
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        EmissionEnabled = true,
        Emission = Color.Color8(255, 144, 32),
        EmissionEnergyMultiplier = 2.2f
    };

    /// <param name="doorSide">0 = +Z, 1 = +X, 2 = -Z, 3 = -X. Door goes on the ground floor only.</param>
    /// <param name="storeys">Number of stacked wall ranges, 3 units apart.</param>
    /// <param name="roofOverride">Force a roof piece instead of the footprint-sized one.</param>
    public static Node3D Build(System.Func<double, double, double> ground, double cx, double cz,
                               int nx, int nz, int doorSide, Style style, int seed,
                               int storeys = 1, string? roofOverride = null)
    {
        double w = nx * 2.0, d = nz * 2.0;
        double peak = double.MinValue, low = double.MaxValue;
        // The ground is sampled every 1 unit from edge to edge, edges included. With nx = 3, w = 6
        // and x runs -3..3, which gives seven samples per row.
        for (double x = -w / 2; x <= w / 2; x++)
            for (double z = -d / 2; z <= d / 2; z++)
            {
                double g = ground(cx + x, cz + z);
                peak = System.Math.Max(peak, g); low = System.Math.Min(low, g);
            }

        var root = new Node3D { Name = $"House_{(int)cx}_{(int)cz}",
            Position = new Vector3((float)cx, (float)peak + 0.05f, (float)cz) };
        var body = new StaticBody3D { Name = "Collision" };
        root.AddChild(body);

        // buried solid base: the terrain is a heightfield, so any exposed edge would show a
        // green gap. The top sits level with the floor; the sides drop well below the lowest
        // sampled ground so a terrain fold between samples is still covered.
        float baseH = (float)(peak - low) + 1.2f;
        // The box top sits at the root origin. For peak 10 and low 8.5, baseH is 2.7 and the
        // bottom reaches 7.3, which is 1.2 below the lowest sample. The extra 0.5 of width lets it
        // overhang the walls by 0.25 on each side.
        var foundation = new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = new Vector3((float)w + 0.5f, baseH, (float)d + 0.5f) },
            Position = new Vector3(0f, -baseH / 2f, 0f)
        };
        foundation.Mesh.SurfaceSetMaterial(0, new StandardMaterial3D
        { AlbedoColor = Color.Color8(106, 102, 96), Roughness = 1f });
        root.AddChild(foundation);
        // The walkable slab is only 0.5 thick, with its top flush with the floor. It is separate
        // from the deeper visual base.
        body.AddChild(new CollisionShape3D
        { Shape = new BoxShape3D { Size = new Vector3((float)w, 0.5f, (float)d) },
          Position = new Vector3(0f, -0.25f, 0f) });

        // ---- floor tiles, then one wall range per storey ----
        for (int x = 0; x < nx; x++)
            for (int z = 0; z < nz; z++)
                Add(root, "village", style.Floor,
                    new Vector3((float)(-w / 2 + 1 + 2 * x), 0.04f, (float)(-d / 2 + 1 + 2 * z)),
                    0f, style.TrimTint, 1f);

        // The generator is seeded from the house seed, so the same seed always gives the same
        // chimney and furniture choices. Its draw order is chimney, then storage type, then
        // storage yaw, and reordering those calls changes every existing house.
        var rng = new RandomNumberGenerator { Seed = (ulong)(seed * 7919 + 13) };
        for (int level = 0; level < storeys; level++)
        {
            float y = level * 3f;
            // wall sides: +Z, +X, -Z, -X with an optional door on the front (storey 0 only)
            WallSide(root, body, style, nx, nz, 0, doorSide == 0 && level == 0, w, d, y, seed);
            // The ±X walls run along Z, so they take nz pieces and the counts are swapped.
            WallSide(root, body, style, nz, nx, 1, doorSide == 1 && level == 0, w, d, y, seed + 1);
            WallSide(root, body, style, nx, nz, 2, doorSide == 2 && level == 0, w, d, y, seed + 2);
            WallSide(root, body, style, nz, nx, 3, doorSide == 3 && level == 0, w, d, y, seed + 3);
            // corner posts at the four corners
            foreach ((int cxs, int czs) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
                Add(root, "village", style.Corner,
                    new Vector3((float)(cxs * w / 2), y, (float)(czs * d / 2)), 0f,
                    style.TrimTint ?? style.WallTint, 1f);
        }

        // roof piece sized to the footprint unless one is forced
        string roof = roofOverride ?? RoofFor((int)w, (int)d);
        var roofNode = Add(root, "village", roof,
            new Vector3(0f, storeys * 3f, 0f), 0f, style.RoofTint, 1f);
        if (roofNode != null && style.RoofFlat is { } rf) { FlatTiles(roofNode, rf); }
        if (roofOverride == null)
        {
            int gw = System.Math.Clamp((int)w, 4, 8);
            // After clamping to 4..8, odd widths round up. A 7-wide house gets Roof_Front_Brick8.
            if (gw % 2 == 1) { gw++; }  // gable strips come in even widths
            gw = System.Math.Max(4, gw);
            string gable = $"Roof_Front_Brick{gw}";
            float gable_z = (float)(d / 2.0);
            Add(root, "village", gable, new Vector3(0f, storeys * 3f, gable_z), 0f, style.WallTint, 1f);
            // The -Z gable is turned 180 degrees so it faces outward like the +Z one.
            Add(root, "village", gable, new Vector3(0f, storeys * 3f, -gable_z), 180f, style.WallTint, 1f);
        }
        // A chimney is placed only with the footprint-sized roof, on about 60% of houses.
        if (roofOverride == null && rng.Randf() < 0.6f)
            Add(root, "village", "Prop_Chimney",
                new Vector3((float)(w / 2.0 - 1.1), storeys * 3f + 0.8f, (float)(-d / 2.0 + 1.2)), 0f,
                style.TrimTint, 1f);

        // ---- interior ----
        Furnish(root, nx, nz, doorSide, style, rng);

        // two lanterns flank the doorway
        DoorLights(root, doorSide, w, d);

        // warm interior glow (one OmniLight per house is affordable: shadows off, fades early)
        root.AddChild(new OmniLight3D
        {
            LightColor = new Color(1.0f, 0.78f, 0.50f),
            LightEnergy = 0.9f,
            OmniRange = Mathf.Max((float)w, (float)d) * 0.9f,
            Position = new Vector3(0f, 2.1f, 0f),
            ShadowEnabled = false,
            DistanceFadeEnabled = true,
            DistanceFadeBegin = 45f,
            DistanceFadeLength = 15f
        });

        return root;
    }

    /// <summary>One exterior wall side: <paramref name="count"/> pieces along a world axis,
    /// with the doorway in the middle and windows at a regular interval. Collision per piece
    /// (a doorway gets two jambs, every other piece a solid panel).</summary>
    private static void WallSide(Node3D root, StaticBody3D body, Style style, int count, int other,
                                 int side, bool hasDoor, double w, double d, float y0, int seed)
    {
        // side: 0 = +Z wall (pieces along X at z=+d/2), 1 = +X, 2 = -Z, 3 = -X
        float yaw = side * 90f;
        double wallOffset = (side % 2 == 0) ? d / 2.0 : w / 2.0;
        double along = (side % 2 == 0) ? w : d;
        // With an even count the door lands right of centre. For count 4, mid is 2 and the door
        // sits at t = +1.
        int mid = count / 2;
        for (int i = 0; i < count; i++)
        {
            // Piece centres sit at odd offsets. For along = 6 they are -2, 0 and 2.
            double t = -along / 2 + 1 + 2 * i;
            // Sides 2 and 3 negate t so the pieces keep the same order relative to their own yaw.
            Vector3 p = side switch
            {
                0 => new Vector3((float)t, y0, (float)wallOffset),
                1 => new Vector3((float)wallOffset, y0, (float)t),
                2 => new Vector3((float)-t, y0, (float)-wallOffset),
                _ => new Vector3((float)-wallOffset, y0, (float)-t)
            };
            bool isDoor = hasDoor && i == mid;
            string name = isDoor ? style.WallDoor
                : ((i + seed) % style.WindowEvery == 0 && y0 >= 0 ? style.WallWindow : style.Wall);
            Add(root, "village", name, p, yaw, style.WallTint, 1f);

            // collision: two jambs beside a doorway, a solid panel otherwise
            var basis = Basis.FromEuler(new Vector3(0, Mathf.DegToRad(yaw), 0), EulerOrder.Yxz);
            if (isDoor)
            {
                // leave the middle of the door piece open to walk through
                foreach (float s in new[] { -0.75f, 0.75f })
                    body.AddChild(new CollisionShape3D
                    {
                        Shape = new BoxShape3D { Size = new Vector3(0.5f, 3.0f, 0.4f) },
                        Transform = new Transform3D(basis, p + basis * new Vector3(s, 1.5f, -0.1f))
                    });
            }
            else
            {
                body.AddChild(new CollisionShape3D
                {
                    Shape = new BoxShape3D { Size = new Vector3(2.0f, 3.0f, 0.4f) },
                    Transform = new Transform3D(basis, p + basis * new Vector3(0f, 1.5f, -0.1f))
                });
            }
        }
    }

    private static void Furnish(Node3D root, int nx, int nz, int doorSide, Style style, RandomNumberGenerator rng)
    {
        double w = nx * 2.0, d = nz * 2.0;
        // direction pointing away from the door, toward the wall opposite it
        float dx = doorSide == 1 ? -1 : (doorSide == 3 ? 1 : 0);
        float dz = doorSide == 0 ? -1 : (doorSide == 2 ? 1 : 0);
        var into = new Vector3(dx, 0, dz);
        // A doorSide outside 0..3 leaves the direction at zero, so -Z is used instead.
        if (into == Vector3.Zero) into = new Vector3(0, 0, -1);
        // The table turns 90 degrees when the door is on an X side and is scaled to 0.8.
        Add(root, "props", "Table_Large", new Vector3(0f, 0.04f, 0f) + into * 0.2f, doorSide % 2 == 0 ? 0 : 90, null, 0.8f);
        Add(root, "props", "Stool",
            new Vector3(0.9f, 0.04f, 0.7f), 0f, null, 1f);
        Add(root, "props", "Chair_1",
            new Vector3(-0.8f, 0.04f, 0.6f), 200f, null, 1f);
        // storage corner
        Vector3 corner = new Vector3((float)(w / 2 - 0.6) * (dx != 0 ? dx : 1), 0.04f, (float)(d / 2 - 0.6) * (dz != 0 ? dz : -1));
        Add(root, "props", rng.Randf() < 0.5f ? "Barrel" : "Chest_Wood", corner,
            rng.Randf() * 360f, null, 1f);
        // Only footprints of at least 6 tiles, such as 2x3, get the bookcase and cauldron.
        if (nx * nz >= 6)
        {
            Add(root, "props", "Bookcase_2",
                new Vector3((float)(-w / 2 + 0.5), 0.04f, (float)(d / 2 - 1.2)), 90f);
            // cauldron in the opposite corner of larger houses
            Add(root, "props", "Cauldron", new Vector3((float)(w / 2 - 0.8), 0.04f, (float)(d / 2 - 0.9)), 0f);
        }
    }

    /// <summary>Two flame-tipped poles flank the OUTSIDE of the doorway. Small glowing bulbs,
    /// no shadows, fade early: this is what turns a dark village into one you can walk through.</summary>
    private static void DoorLights(Node3D root, int doorSide, double w, double d)
    {
        // This is the distance from the centre to the door wall: d/2 for ±Z doors and w/2 for ±X
        // doors.
        float wallOffset = doorSide % 2 == 0 ? (float)(d / 2.0) : (float)(w / 2.0);
        // The door piece sits one unit off centre when its wall has an even piece count (see
        // WallSide). Poles 1.7 either side of it stand just outside the 2-wide piece and 0.7 out
        // from the wall.
        float door = (int)((doorSide % 2 == 0 ? w : d) / 2.0) % 2 == 0 ? 1f : 0f;
        foreach (float t in new[] { door - 1.7f, door + 1.7f })  // straddle the doorway
        {
            Vector3 p = doorSide switch
            {
                0 => new Vector3(t, 0.04f, wallOffset + 0.7f),
                1 => new Vector3(wallOffset + 0.7f, 0.04f, t),
                2 => new Vector3(-t, 0.04f, -wallOffset - 0.7f),
                _ => new Vector3(-wallOffset - 0.7f, 0.04f, -t)
            };
            var pole = new MeshInstance3D
            {
                Mesh = new CylinderMesh { TopRadius = 0.05f, BottomRadius = 0.07f, Height = 1.45f, RadialSegments = 8 },
                Position = p + new Vector3(0f, 0.72f, 0f),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                MaterialOverride = PostMat
            };
            root.AddChild(pole);
            var flame = new MeshInstance3D
            {
                Mesh = new SphereMesh { Radius = 0.09f, Height = 0.2f, RadialSegments = 8, Rings = 4 },
                Position = p + new Vector3(0f, 1.45f, 0f),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                MaterialOverride = FlameMat
            };
            root.AddChild(flame);
            root.AddChild(new OmniLight3D
            {
                LightColor = new Color(1.0f, 0.7f, 0.35f),
                LightEnergy = 1.2f, OmniRange = 6f,
                Position = flame.Position,
                ShadowEnabled = false,
                DistanceFadeEnabled = true, DistanceFadeBegin = 35f, DistanceFadeLength = 12f
            });
        }
    }

    /// <summary>Walk the roof's meshes and replace the round-tile materials with untextured
    /// copies in one flat colour.</summary>
    private static void FlatTiles(Node roof, Color color)
    {
        foreach (var mi in roof.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>())
        {
            for (int i = 0; i < mi.Mesh.GetSurfaceCount(); i++)
            {
                // The active material is checked first, so an existing override wins over the
                // mesh's own material.
                var mat = (mi.GetActiveMaterial(i) ?? mi.Mesh.SurfaceGetMaterial(i)) as BaseMaterial3D;
                if (mat != null && mat.ResourceName.Contains("RoundTiles"))
                {
                    // The copy is modified instead of the loaded material, so other roofs
                    // instanced from the cached scene keep their tiles.
                    var dup = (BaseMaterial3D)mat.Duplicate(false);
                    dup.AlbedoTexture = null;
                    dup.AlbedoColor = color;
                    dup.Metallic = 0f;
                    mi.SetSurfaceOverrideMaterial(i, dup);
                }
            }
        }
    }

    public static Node3D? Add(Node3D parent, string folder, string name, Vector3 pos, float yawDeg,
                              Color? tint = null, float scale = 1f)
    {
        Node3D? node = Piece(folder, name);
        if (node == null) { return null; }
        node.Position = pos;
        node.RotationDegrees = new Vector3(0, yawDeg, 0);
        // Scale is only set when it differs from 1, so the piece keeps its imported scale
        // otherwise.
        if (scale != 1f) { node.Scale = Vector3.One * scale; }
        // The tint is applied before the node joins the tree, to the node and its subtree.
        if (tint is { } c) { MaterialTint.Apply(node, c, false, 0.7f); }
        parent.AddChild(node);
        return node;
    }
}

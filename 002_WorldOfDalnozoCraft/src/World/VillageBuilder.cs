/*
 * Turns the kernel's Village layout into Godot nodes under one named group: a stone perimeter wall
 * with an east gate, then buildings, market stalls, orchard trees, a well and lamps. Build creates
 * the group and calls the builders in a fixed order, and each builder reads ground height from
 * HeightField.GetSurfaceHeight at the spot it places. Buildings come from the modular kit when its
 * plaster wall piece exists, otherwise from plain boxes; stalls and trees fall back to primitive
 * meshes in the same way when their kit prop or tree scene is missing. Most boxes go through
 * AddBox, which can pair the visible box with a StaticBody3D of the same size and position.
 */
using Godot;
using System;
using System.Collections.Generic;
using WorldKernel;

namespace WorldOfDalnozoCraft.World;

/// <summary>
/// The village as engine scene: a stone-walled hamlet with houses, a watchtower,
/// a chapel, market stalls, an orchard, a well and torch posts. Measurements come from the
/// kernel's Village layout; this class only turns boxes and torch spots into meshes and
/// collision bodies.
/// </summary>
public static class VillageBuilder
{
    /// <summary>
    /// These materials are static and shared by every piece that uses them, so editing one
    /// recolours all village parts built with it.
    /// </summary>
    private static readonly StandardMaterial3D StoneMaterial = new() { AlbedoColor = Color.Color8(138, 135, 128) };
    private static readonly StandardMaterial3D PlankWallMaterial = new() { AlbedoColor = Color.Color8(138, 99, 58) };
    private static readonly StandardMaterial3D CobbleMaterial = new() { AlbedoColor = Color.Color8(109, 106, 100) };
    private static readonly StandardMaterial3D RoofMaterial = new() { AlbedoColor = Color.Color8(92, 47, 36) };
    private static readonly StandardMaterial3D StoneRoofMaterial = new() { AlbedoColor = Color.Color8(111, 108, 102) };
    private static readonly StandardMaterial3D TrunkMaterial = new() { AlbedoColor = Color.Color8(74, 53, 31) };
    private static readonly StandardMaterial3D LeavesMaterial = new() { AlbedoColor = Color.Color8(74, 143, 63) };
    private static readonly StandardMaterial3D WaterMaterial = new() { AlbedoColor = Color.Color8(47, 92, 120) };
    private static readonly StandardMaterial3D AwningMaterial = new() { AlbedoColor = Color.Color8(156, 58, 46) };
    private static readonly StandardMaterial3D TorchPostMaterial = new() { AlbedoColor = Color.Color8(74, 53, 31) };
    /// <summary>
    /// Emission makes the flame glow regardless of scene lighting; PlaceLamp also adds an
    /// OmniLight3D at each flame.
    /// </summary>
    private static readonly StandardMaterial3D TorchFlameMaterial = new()
    {
        AlbedoColor = Color.Color8(255, 160, 48),
        EmissionEnabled = true,
        Emission = Color.Color8(255, 144, 32),
        EmissionEnergyMultiplier = 1.6f,
    };

    public static void Build(Node3D parent, HeightField heightField)
    {
        // Every village node is added under this one group, so the whole village hangs off a
        // single child of parent.
        var group = new Node3D { Name = "Joschiheim" };
        parent.AddChild(group);

        // The wall is built on both paths; only the houses and landmarks depend on the kit check
        // below.
        BuildWall(group, heightField);

        // With the modular kit loaded the houses and the landmark towers are
        // assembled from the kit's walls and roofs; the slab builder below stays as the
        // fallback when the kit is missing.
        if (ModularBuilding.Exists("village", "Wall_Plaster_Straight"))
        {
            // The kit builder receives this lookup instead of the HeightField, so it can sample
            // the surface at any point it needs.
            Func<double, double, double> ground = (double x, double z) => heightField.GetSurfaceHeight(x, z);
            double cx = WorldKernel.Village.CenterX, cz = WorldKernel.Village.CenterZ;

            // Seeds run 1, 2, 3… per house in layout order, apart from the fixed 91 and 92 given
            // to the tower and the wing.
            int houseSeed = 1;
            foreach (House h in WorldKernel.Village.Houses)
            {
                // Houses with 4-high walls become two-storey 3x3 buildings.
                bool twoStorey = h.WallHeight == 4;

                // Stone-walled houses get the brick style, the rest plaster. A house with
                // WallHeight 4 becomes storeys 2 on a forced 3×3 footprint; any other height
                // passes 0, so BuildModular sizes the footprint from W and D.
                BuildModular(group, ground, h,
                    h.WallMaterial == Block.Stone ? ModularBuilding.Brick : ModularBuilding.Plaster,
                    seed: houseSeed++,
                    storeys: twoStorey ? 2 : 1,
                    forceNx: twoStorey ? 3 : 0, forceNz: twoStorey ? 3 : 0);
            }
            // Landmark temple tower beside the square, three storeys with a round-tiled tower roof.
            double tz = cz - 8.0;
            // Arguments follow the same order BuildModular uses: ground, centre x and z, 2×2
            // cells, door side 0, style, seed, storeys, roof piece. On this path these two
            // structures are built instead of the layout's Watchtower and Chapel.
            group.AddChild(ModularBuilding.Build(
                ground, cx + 5.0, tz, 2, 2, 0,
                ModularBuilding.Brick, 91, 3,
                "Roof_Tower_RoundTiles"));
            // A two-storey wing next to the tower.
            group.AddChild(ModularBuilding.Build(
                ground, cx + 9.5, cz - 7.0, 2, 3, 0,
                ModularBuilding.Brick, 92, 2, null));
        }
        else
        {
            // Box path: plank or stone walls with flat roofs; the watchtower gets merlons and the
            // chapel a spire and lamp.
            foreach (House house in WorldKernel.Village.Houses)
                BuildBuilding(group, heightField, house, RoofMaterial);
            BuildBuilding(group, heightField, WorldKernel.Village.Watchtower, StoneMaterial, crenellated: true);
            BuildBuilding(group, heightField, WorldKernel.Village.Chapel, StoneRoofMaterial, spire: true);
        }

        BuildMarket(group, heightField);
        BuildOrchard(group, heightField);
        BuildWell(group, heightField);

        // PlaceLamp samples the ground itself here because no height override is passed.
        foreach ((double px, double pz) in WorldKernel.Village.LampPosts)
            PlaceLamp(group, heightField, px, pz);
    }

    /// <summary>One village building as an assembled modular kit structure: the door sits
    /// on the footprint edge that holds the house's door cell.</summary>
    /// <param name="storeys">Wall stacks per ring edge
    /// (1 = single-storey house).</param>
    /// <param name="forceNx">When > 0, fixed footprint
    /// proportions instead of the rounded 2-unit cells.</param>
    private static void BuildModular(Node3D root, Func<double, double, double> ground,
        WorldKernel.House h, ModularBuilding.Style style, int seed,
        int storeys = 1, int forceNx = 0, int forceNz = 0)
    {
        // Math.Round rounds halves to even, so W 5 gives round(2.5) = 2 cells and W 7 gives
        // round(3.5) = 4; anything smaller is raised to 2.
        int nx = forceNx > 0 ? forceNx : Math.Max(2, (int)Math.Round(h.W / 2.0));
        int nz = forceNz > 0 ? forceNz : Math.Max(2, (int)Math.Round(h.D / 2.0));
        // Footprint centre, e.g. X0 10 and W 5 give 12.5.
        double cx = h.X0 + h.W / 2.0;
        double cz = h.Z0 + h.D / 2.0;
        // Door side from where the door cell sits: west edge, east edge, front edge, else back.
        int doorSide = h.DoorX == h.X0 ? 3 : h.DoorX == h.X0 + h.W - 1 ? 1
            : h.DoorZ == h.Z0 ? 2 : 0;
        // doorSide codes: 3 for the west edge, 1 east, 2 front (Z0), 0 otherwise. West is tested
        // first, so a door on a west corner cell counts as west.
        root.AddChild(ModularBuilding.Build(ground, cx, cz, nx, nz, doorSide, style, seed, storeys, null));
    }

    private static void BuildWall(Node3D root, HeightField heightField)
    {
        double cx = WorldKernel.Village.CenterX, cz = WorldKernel.Village.CenterZ;
        // The const cast drops any fraction of WallRadius before it sizes and places the wall.
        const int wallRadius = (int)WorldKernel.Village.WallRadius;
        const int wallHeight = WorldKernel.Village.WallHeight;

        // Foundation is the mean surface height at the four wall midpoints; the wall
        // runs the full perimeter at that level.
        double foundation = (heightField.GetSurfaceHeight(cx - wallRadius, cz) +
                             heightField.GetSurfaceHeight(cx + wallRadius, cz) +
                             heightField.GetSurfaceHeight(cx, cz - wallRadius) +
                             heightField.GetSurfaceHeight(cx, cz + wallRadius)) / 4.0;
        // The wall reaches 2 units below the averaged foundation, so it still meets ground that
        // sits lower than that average.
        double wallBottom = foundation - 2.0;
        double wallTop = foundation + wallHeight;
        // Length 2r+1 covers the corners: with r 10 the west wall spans 21, from cz−10.5 to
        // cz+10.5, meeting the 1-wide north and south walls.
        var wallSize = new Vector3(1f, (float)(wallTop - wallBottom), wallRadius * 2 + 1);

        // West, north (−z) and south (+z) walls are solid; the east wall is split into two
        // segments below.
        AddBox(root, StoneMaterial, wallSize, new Vector3((float)(cx - wallRadius), (float)((wallBottom + wallTop) / 2), (float)cz), true);
        AddBox(root, StoneMaterial, new Vector3(wallRadius * 2 + 1, (float)(wallTop - wallBottom), 1), new Vector3((float)cx, (float)((wallBottom + wallTop) / 2), (float)(cz - wallRadius)), true);
        AddBox(root, StoneMaterial, new Vector3(wallRadius * 2 + 1, (float)(wallTop - wallBottom), 1), new Vector3((float)cx, (float)((wallBottom + wallTop) / 2), (float)(cz + wallRadius)), true);

        // East wall gets a gate gap: two segments with a 4-wide opening, flanked by lanterns.
        double gateHalf = WorldKernel.Village.GateHalf;
        float centerY = (float)((wallBottom + wallTop) / 2);
        float height = (float)(wallTop - wallBottom);
        // Segments run from cz−r−0.5 to cz−GateHalf−1 and from cz+GateHalf+1 to cz+r+0.5, so the
        // opening is 2·GateHalf+2 wide; GateHalf 1 gives 4.
        BuildWallSegmentZ(root, StoneMaterial, cx + wallRadius, cz - wallRadius - 0.5, cz - gateHalf - 1, centerY, height);
        BuildWallSegmentZ(root, StoneMaterial, cx + wallRadius, cz + gateHalf + 1, cz + wallRadius + 0.5, centerY, height);
        // Lamps stand at ±(GateHalf+0.6), which is 0.4 inside each edge of the opening.
        foreach (double pz in new[] { cz - gateHalf - 0.6, cz + gateHalf + 0.6 })
            PlaceLamp(root, heightField, cx + wallRadius, pz);

        // Cobbled ground plate inside the gate.
        AddBox(root, CobbleMaterial, new Vector3((float)(wallRadius * 0.6), 0.3f, 2.4f), new Vector3((float)(cx + wallRadius * 0.7), (float)(foundation - 0.1), (float)cz), false);
    }

    private static void BuildWallSegmentZ(Node3D root, StandardMaterial3D mat, double x, double z0, double z1, float centerY, float height)
    {
        // Empty or reversed ranges are skipped, e.g. a door on the first cell leaves z1 equal to
        // z0 for the leading segment.
        if (z1 <= z0)
            return;
        double length = z1 - z0;
        AddBox(root, mat, new Vector3(1f, height, (float)length),
            new Vector3((float)x, centerY, (float)((z0 + z1) / 2)), true);
    }

    private static void BuildBuilding(Node3D root, HeightField heightField, House h, StandardMaterial3D roofMaterial,
        bool crenellated = false, bool spire = false)
    {
        // The footprint is half-open [x0, x1) × [z0, z1); the walls sit on the first and last
        // cells, x0 and x1−1.
        double x0 = h.X0, x1 = h.X0 + h.W, z0 = h.Z0, z1 = h.Z0 + h.D;

        // floorY is the highest surface sampled at integer points inside the footprint, starting
        // from 0, so the floor never goes below 0 and never dips under the ground it covers.
        double floorY = 0;
        for (double x = x0; x < x1; x++)
            for (double z = z0; z < z1; z++)
                floorY = Math.Max(floorY, heightField.GetSurfaceHeight(x, z));

        // A null WallHeight means 3.
        int wallHeight = h.WallHeight.GetValueOrDefault(3);
        double midX = x0 + h.W / 2.0, midZ = z0 + h.D / 2.0;
        var wallCenterY = (float)(floorY + wallHeight / 2.0);

        // Cobbled floor.
        AddBox(root, CobbleMaterial, new Vector3((float)h.W, 1f, (float)h.D), new Vector3((float)midX, (float)(floorY - 0.5), (float)midZ), true);

        // Four walls, each with a doorway gap when this building's door is on it.
        StandardMaterial3D wallMat = h.WallMaterial == Block.Stone ? StoneMaterial : PlankWallMaterial;
        // A door on a corner cell sets two gaps: DoorX == x0 together with DoorZ == z0 opens both
        // the left and the front wall at that cell.
        double? leftGap = h.DoorX == x0 ? h.DoorZ : null;
        double? rightGap = h.DoorX == x1 - 1 ? h.DoorZ : null;
        double? frontGap = h.DoorZ == z0 ? h.DoorX : null;
        double? backGap = h.DoorZ == z1 - 1 ? h.DoorX : null;
        // Both wall pairs span the full footprint, so each corner cell gets two overlapping boxes.
        BuildEdgeAlongZ(root, wallMat, x0, z0, z1, wallCenterY, wallHeight, leftGap);
        BuildEdgeAlongZ(root, wallMat, x1 - 1, z0, z1, wallCenterY, wallHeight, rightGap);
        BuildEdgeAlongX(root, wallMat, z0, x0, x1, wallCenterY, wallHeight, frontGap);
        BuildEdgeAlongX(root, wallMat, z1 - 1, x0, x1, wallCenterY, wallHeight, backGap);

        // Roof (or crenellated stone roof on the watchtower).
        if (crenellated)
        {
            // The watchtower cap is 0.5 narrower than the footprint and sits 0.3 above the wall
            // tops.
            AddBox(root, StoneMaterial, new Vector3((float)(h.W - 0.5), 0.6f, (float)(h.D - 0.5)), new Vector3((float)midX, (float)(floorY + wallHeight + 0.3), (float)midZ), true);
            for (int i = 0; i < 4; i++)
            {
                // i 0 and 1 put a merlon at the west and east edge midpoints, i 2 and 3 at the
                // front and back ones.
                double mx = i < 2 ? (i == 0 ? x0 : x1 - 1) : midX;
                double mz = i < 2 ? midZ : (i == 2 ? z0 : z1 - 1);
                AddBox(root, StoneMaterial, new Vector3(0.6f, 0.8f, 0.6f), new Vector3((float)mx, (float)(floorY + wallHeight + 1), (float)mz), false);
            }
        }
        else
        {
            // The flat roof overhangs 0.25 on every side and rests directly on the wall tops.
            AddBox(root, roofMaterial, new Vector3((float)(h.W + 0.5), 0.5f, (float)(h.D + 0.5)), new Vector3((float)midX, (float)(floorY + wallHeight + 0.25), (float)midZ), true);
        }

        if (spire)
        {
            // Centred 2 above the wall tops and 3 tall, the spire spans wall top +0.5 to +3.5 at
            // the (x0, z0) corner; the lamp below gets the spire tip as its ground.
            AddBox(root, StoneMaterial, new Vector3(0.5f, 3f, 0.5f), new Vector3((float)x0, (float)(floorY + wallHeight + 2), (float)z0), false);
            PlaceLamp(root, heightField, x0, z0, floorY + wallHeight + 3.5);
        }

        // Chimney near the corner for a little silhouette.
        if (h.Chimney)
        {
            // The chimney stands one cell in from the (x0, z0) corner, starts at floorY and rises
            // 2 above the walls.
            double cx = x0 + 1, cz = z0 + 1;
            AddBox(root, CobbleMaterial, new Vector3(0.6f, wallHeight + 2, 0.6f), new Vector3((float)cx, (float)(floorY + (wallHeight + 2) / 2.0), (float)cz), true);
        }

        // Small light under the ceiling in the middle of the room.
        PlaceLamp(root, heightField, x0 + h.W / 2.0, z0 + h.D / 2.0, floorY + wallHeight - 0.5, small: true);
    }

    private static void BuildEdgeAlongZ(Node3D root, StandardMaterial3D mat, double x, double z0, double z1, float centerY, int height, double? doorZ)
    {
        if (doorZ.HasValue)
        {
            // The doorway gap is exactly one unit, from the door coordinate to one past it.
            BuildWallSegmentZ(root, mat, x, z0, doorZ.Value, centerY, height);
            BuildWallSegmentZ(root, mat, x, doorZ.Value + 1, z1, centerY, height);
        }
        else
        {
            BuildWallSegmentZ(root, mat, x, z0, z1, centerY, height);
        }
    }

    private static void BuildEdgeAlongX(Node3D root, StandardMaterial3D mat, double z, double x0, double x1, float centerY, int height, double? doorX)
    {
        if (doorX.HasValue)
        {
            BuildWallSegmentX(root, mat, z, x0, doorX.Value, centerY, height);
            BuildWallSegmentX(root, mat, z, doorX.Value + 1, x1, centerY, height);
        }
        else
        {
            BuildWallSegmentX(root, mat, z, x0, x1, centerY, height);
        }
    }

    private static void BuildWallSegmentX(Node3D root, StandardMaterial3D mat, double z, double x0, double x1, float centerY, int height)
    {
        if (x1 <= x0)
            return;
        double length = x1 - x0;
        AddBox(root, mat, new Vector3((float)length, height, 1f), new Vector3((float)((x0 + x1) / 2), centerY, (float)z), true);
    }

    private static void BuildMarket(Node3D root, HeightField heightField)
    {
        // The kit path returns early, so the primitive stalls further down are only built when the
        // stall prop is missing.
        if (ModularBuilding.Exists("props", "Stall_Empty"))
        {
            // The stall spots get the kit's wooden market stalls + produce.
            int i = 0;
            foreach ((double sx, double sz) in WorldKernel.Village.MarketStalls)
            {
                double ground = heightField.GetSurfaceHeight(sx, sz);
                // Every prop is placed 0.02 above the ground sampled once at the stall centre.
                ModularBuilding.Add(root, "props", "Stall_Empty",
                    new Vector3((float)sx, (float)ground + 0.02f, (float)sz), 0f, null, 1f);
                // A barrel of apples or a carrot crate beside the stall, plus a wooden crate.
                ModularBuilding.Add(root, "props", i % 2 == 0 ? "Barrel_Apples" : "FarmCrate_Carrot",
                    new Vector3((float)sx + 1.6f, (float)ground + 0.02f, (float)sz - 0.4f), i * 40f, null, 1f);
                // Stalls alternate props by index, apple barrel on even and carrot crate on odd,
                // and each prop turns by i·40 or i·25 degrees so neighbours differ.
                ModularBuilding.Add(root, "props", "Crate_Wooden",
                    new Vector3((float)sx - 1.5f, (float)ground + 0.02f, (float)sz - 0.3f), i * 25f, null, 0.8f);
                // One collision box per stall spot.
                var col = new StaticBody3D { Position = new Vector3((float)sx, (float)ground + 0.75f, (float)sz) };
                // The box is centred 0.75 above ground, so the 1.5-high collider rests on the
                // surface; the props themselves get no collider here.
                col.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = new Vector3(2.4f, 1.5f, 1.4f) } });
                root.AddChild(col);
                i++;
            }
            return;
        }
        foreach ((double sx, double sz) in WorldKernel.Village.MarketStalls)
        {
            double ground = heightField.GetSurfaceHeight(sx, sz);
            // Stall: four posts and a red awning.
            foreach ((double dx, double dz) in new[] { (-0.6, -0.6), (0.6, -0.6), (-0.6, 0.6), (0.6, 0.6) })
                AddBox(root, TrunkMaterial, new Vector3(0.15f, 1.8f, 0.15f), new Vector3((float)(sx + dx), (float)(ground + 0.9), (float)(sz + dz)), false);
            // Only the awning collides; the four posts are visual.
            AddBox(root, AwningMaterial, new Vector3(1.8f, 0.15f, 1.8f), new Vector3((float)sx, (float)(ground + 1.85), (float)sz), true);
        }
    }

    private static void BuildOrchard(Node3D root, HeightField heightField)
    {
        // The tree scene is loaded once before the loop; when it is null every tree falls back to
        // a trunk box and sphere canopy.
        var treeScene = GD.Load<PackedScene>("res://assets/models/nature/tree_default.glb");
        foreach ((double tx, double tz) in WorldKernel.Village.OrchardTrees)
        {
            double baseH = heightField.GetSurfaceHeight(tx, tz);
            if (treeScene != null)
            {
                var tree = treeScene.Instantiate<Node3D>();
                tree.Position = new Vector3((float)tx, (float)baseH, (float)tz);
                root.AddChild(tree);
            }
            else
            {
                // The trunk spans ground to +2; the canopy centre at +2.6 with radius 1.1 reaches
                // down to +1.5, overlapping the trunk top.
                AddBox(root, TrunkMaterial, new Vector3(0.3f, 2.0f, 0.3f), new Vector3((float)tx, (float)(baseH + 1.0), (float)tz), false);
                var canopy = new MeshInstance3D
                {
                    Mesh = new SphereMesh { Radius = 1.1f, Height = 2.2f },
                    Position = new Vector3((float)tx, (float)(baseH + 2.6), (float)tz),
                };
                canopy.Mesh.SurfaceSetMaterial(0, LeavesMaterial);
                root.AddChild(canopy);
            }
        }
    }

    private static void BuildWell(Node3D root, HeightField heightField)
    {
        (double wx, double wz) = WorldKernel.Village.Well;
        // The well uses one height sample at its centre, so its base follows that point only.
        double baseH = heightField.GetSurfaceHeight(wx, wz);
        var stone = new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = 1.1f, BottomRadius = 1.1f, Height = 0.9f },
            Position = new Vector3((float)wx, (float)(baseH + 0.45), (float)wz),
        };
        stone.Mesh.SurfaceSetMaterial(0, CobbleMaterial);
        root.AddChild(stone);
        // The collider copies the stone ring's position and size; the water disc gets no collider.
        var col = new StaticBody3D { Position = stone.Position };
        col.AddChild(new CollisionShape3D { Shape = new CylinderShape3D { Radius = 1.1f, Height = 0.9f } });
        root.AddChild(col);

        // Centred at +0.85 and 0.1 thick, the water disc's top is level with the ring's top at
        // +0.9.
        var water = new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = 0.75f, BottomRadius = 0.75f, Height = 0.1f },
            Position = new Vector3((float)wx, (float)(baseH + 0.85), (float)wz),
        };
        water.Mesh.SurfaceSetMaterial(0, WaterMaterial);
        root.AddChild(water);
    }

    private static void PlaceLamp(Node3D root, HeightField heightField, double x, double z, double? groundYOverride = null, bool small = false)
    {
        // Small lamps draw no post; their 0.1 poleH only lifts the flame above the given height.
        double ground = groundYOverride ?? heightField.GetSurfaceHeight(x, z);
        float poleH = small ? 0.1f : 1.4f;

        if (!small)
        {
            var post = new MeshInstance3D
            {
                Mesh = new CylinderMesh { TopRadius = 0.05f, BottomRadius = 0.07f, Height = poleH },
                Position = new Vector3((float)x, (float)(ground + poleH / 2), (float)z),
            };
            post.Mesh.SurfaceSetMaterial(0, TorchPostMaterial);
            root.AddChild(post);
        }

        var flame = new MeshInstance3D
        {
            Mesh = new SphereMesh { Radius = 0.09f, Height = 0.18f },
            Position = new Vector3((float)x, (float)(ground + poleH + 0.1), (float)z),
        };
        flame.Mesh.SurfaceSetMaterial(0, TorchFlameMaterial);
        root.AddChild(flame);

        // The light shares the flame's position and reaches 7 units.
        var light = new OmniLight3D
        {
            Position = flame.Position,
            LightColor = new Color(1.0f, 0.72f, 0.4f),
            LightEnergy = 1.3f,
            OmniRange = 7.0f,
        };
        root.AddChild(light);
    }

    private static void AddBox(Node3D root, StandardMaterial3D material, Vector3 size, Vector3 position, bool collide)
    {
        // Each call makes its own BoxMesh, so setting its surface material affects this box only.
        var mesh = new MeshInstance3D { Mesh = new BoxMesh { Size = size }, Position = position };
        mesh.Mesh.SurfaceSetMaterial(0, material);
        root.AddChild(mesh);
        if (!collide)
            return;
        // The collision body is added as a sibling at the same position, not as a child of the
        // mesh.
        var body = new StaticBody3D { Position = position };
        body.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = size } });
        root.AddChild(body);
    }
}

/*
 * Builds the deep mine from the Dungeon layout as static boxes, torches and lights under one
 * "DeepMine" node. Build runs BuildShell for the floor, walls and ceiling, then BuildStair, then
 * puts torches at room corners. Every box goes through AddBox, which pairs the mesh with a
 * matching static collider. The west wall gap, the open ceiling band and the stair all centre on
 * Dungeon.StairZMid, so they line up only while they read that same value.
 */
using System;
using Godot;
using WorldKernel;

namespace WorldOfDalnozoCraft.World;

/// <summary>
/// Greyboxes the sealed deep mine from the shared kernel layout: a bounds box with a gap in
/// its west wall, a lit descending stair, and torches at every room corner.
/// </summary>
public static class DungeonBuilder
{
    static readonly StandardMaterial3D FloorMaterial = new() { AlbedoColor = Color.Color8(58, 56, 54) };
    static readonly StandardMaterial3D WallMaterial = new() { AlbedoColor = Color.Color8(40, 39, 38) };
    static readonly StandardMaterial3D TorchPostMaterial = new() { AlbedoColor = Color.Color8(74, 53, 31) };
    static readonly StandardMaterial3D TorchFlameMaterial = new()
    {
        AlbedoColor = Color.Color8(255, 160, 48),
        EmissionEnabled = true,
        Emission = Color.Color8(255, 144, 32),
        EmissionEnergyMultiplier = 1.6f,
    };

    public static void Build(Node3D parent, HeightField heightField)
    {
        DungeonInfo info = Dungeon.Info;
        var root = new Node3D { Name = "DeepMine" };
        parent.AddChild(root);

        BuildShell(root, info);
        BuildStair(root, heightField, info);
        
        foreach (Room room in Dungeon.Rooms)
        {
            // Rooms named "den_door" get no torches. Every other room gets one at each corner of
            // its X0..X1, Z0..Z1 rectangle, 2 above the floor.
            if (room.Name == "den_door") continue;
            
            (double x, double z)[] corners = {
                (room.X0, room.Z0), (room.X1, room.Z0), (room.X0, room.Z1), (room.X1, room.Z1)
            };
            foreach ((double x, double z) in corners)
            {
                PlaceTorch(root, x, info.FloorY + 2f, z);
            }
        }
    }
    
    static void BuildShell(Node3D root, DungeonInfo info)
    {
        double w = info.BoundsX1 - info.BoundsX0;
        double d = info.BoundsZ1 - info.BoundsZ0;
        double cx = (info.BoundsX0 + info.BoundsX1) / 2.0;
        double cz = (info.BoundsZ0 + info.BoundsZ1) / 2.0;

        // The 1-thick floor slab is centred half a unit down, so its top face lies exactly at
        // FloorY. The walls are centred on the bound lines, so they straddle them.
        AddBox(root, FloorMaterial, new Vector3((float)w, 1f, (float)d), new Vector3((float)cx, info.FloorY - 0.5f, (float)cz));
        
        AddBox(root, WallMaterial, new Vector3((float)w, 4f, 1f), new Vector3((float)cx, info.FloorY + 2f, (float)info.BoundsZ0));
        AddBox(root, WallMaterial, new Vector3((float)w, 4f, 1f), new Vector3((float)cx, info.FloorY + 2f, (float)info.BoundsZ1));
        AddBox(root, WallMaterial, new Vector3(1f, 4f, (float)d), new Vector3((float)info.BoundsX1, info.FloorY + 2f, (float)cz));
        
        // The 3-wide opening matches the stair's 3-deep steps centred on the same Z.
        double gapCenterZ = Dungeon.StairZMid;
        double gapWidth = 3.0;
        double gapZ0 = gapCenterZ - gapWidth / 2.0;
        double gapZ1 = gapCenterZ + gapWidth / 2.0;

        BuildWestSegment(root, info, info.BoundsZ0, gapZ0);
        BuildWestSegment(root, info, gapZ1, info.BoundsZ1);

        // The ceiling slab's underside sits 4 above the floor, matching the 4-tall walls. It leaves
        // the same band open over the stair, up to its last step at the floor (x 66).
        double stairEndX = Dungeon.StairX0 + Dungeon.StairTopFloor - info.FloorY + 0.5;
        // Two slabs cover everything outside the opening band. The third covers that band only
        // east of stairEndX, which is the east edge of the bottom step, since each step box spans
        // x ± 0.5.
        BuildCeiling(root, info, info.BoundsX0, info.BoundsX1, info.BoundsZ0, gapZ0);
        BuildCeiling(root, info, info.BoundsX0, info.BoundsX1, gapZ1, info.BoundsZ1);
        BuildCeiling(root, info, stairEndX, info.BoundsX1, gapZ0, gapZ1);
    }

    static void BuildCeiling(Node3D root, DungeonInfo info, double x0, double x1, double z0, double z1)
    {
        AddBox(root, WallMaterial, new Vector3((float)(x1 - x0), 1f, (float)(z1 - z0)),
            new Vector3((float)((x0 + x1) / 2.0), info.FloorY + 4f + 0.5f, (float)((z0 + z1) / 2.0)));
    }
    
    static void BuildWestSegment(Node3D root, DungeonInfo info, double z0, double z1)
    {
        // If the gap reaches or passes a bound, that segment has no length and no box is added.
        if (z1 <= z0) return;
        double d = z1 - z0;
        AddBox(root, WallMaterial, new Vector3(1f, 4f, (float)d), new Vector3((float)info.BoundsX0, info.FloorY + 2f, (float)((z0 + z1) / 2.0)));
    }

    static void BuildStair(Node3D root, HeightField heightField, DungeonInfo info)
    {
        int bottomY = info.FloorY;
        // Nothing bounds this loop except reaching FloorY. Step i sits at x StairX0 + i with its
        // top at StairTopFloor - i, clamped to the floor. With a top of 10 and a floor of 4, steps
        // run i 0 to 6 and y 10 down to 4. If the top is at or below the floor, step 0 already
        // sits on the floor and the loop stops.
        for (int i = 0; ; i++)
        {
            int y = Math.Max(bottomY, (int)Dungeon.StairTopFloor - i);
            double x = Dungeon.StairX0 + i;
            AddBox(root, FloorMaterial, new Vector3(1f, 1f, 3f), new Vector3((float)x, y - 0.5f, (float)Dungeon.StairZMid));
            
            // Torches go on steps 1, 4, 7 and so on, 2 above the tread.
            if (i % 3 == 1)
            {
                PlaceTorch(root, x, y + 2, 23f);
            }
            
            if (y == bottomY) break;
        }
        
        foreach (double z in new[] { 22.0, 26.0 })
        {
            double ox = 57.0;
            // These two torches follow the terrain, standing 1 above the height field's surface.
            double ht = heightField.GetSurfaceHeight(ox, z);
            PlaceTorch(root, ox, ht + 1.0, z);
        }
    }

    static void PlaceTorch(Node3D root, double x, double y, double z)
    {
        var post = new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = 0.05f, BottomRadius = 0.07f, Height = 0.6f },
            Position = new Vector3((float)x, (float)y, (float)z),
        };
        post.Mesh.SurfaceSetMaterial(0, TorchPostMaterial);
        root.AddChild(post);

        // The post spans y ± 0.3, so the flame and its light at y + 0.35 sit just above its top.
        var flame = new MeshInstance3D
        {
            Mesh = new SphereMesh { Radius = 0.08f, Height = 0.16f },
            Position = new Vector3((float)x, (float)y + 0.35f, (float)z),
        };
        flame.Mesh.SurfaceSetMaterial(0, TorchFlameMaterial);
        root.AddChild(flame);

        root.AddChild(new OmniLight3D
        {
            Position = new Vector3((float)x, (float)y + 0.35f, (float)z),
            LightColor = new Color(1.0f, 0.72f, 0.4f),
            LightEnergy = 1.4f,
            OmniRange = 6.5f,
        });
    }

    static void AddBox(Node3D root, StandardMaterial3D material, Vector3 size, Vector3 position, bool collide = true)
    {
        var mesh = new MeshInstance3D { Mesh = new BoxMesh { Size = size }, Position = position };
        mesh.Mesh.SurfaceSetMaterial(0, material);
        root.AddChild(mesh);
        
        if (!collide) return;
        
        // The collider gets the same size and position as the mesh, so the collision matches what
        // is drawn.
        var body = new StaticBody3D { Position = position };
        body.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = size } });
        root.AddChild(body);
    }
}

/*
 * Builds a cut-out of the real world (terrain region, resource nodes, village, settlements,
 * landmarks and NPCs) and photographs it from two camera positions per island, then quits. _Ready
 * assembles the scene and fills _shots. Next then walks that list one entry per call. Each timer
 * callback saves a screenshot, advances _i and calls Next again, so captures happen strictly in
 * order and the process exits once the list is used up.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using WorldKernel;
using WorldOfDalnozoCraft.World;

namespace WorldOfDalnozoCraft;

/// <summary>
/// One-off render preview: echtes Terrain/Biome/Wasser/Bäume/NPCs per Screenshot, ohne die
/// Steuerung des Spielers zu brauchen. Nach dem letzten Screenshot beendet der Prozess sich
/// selbst. Kein Spielstart nötig.
/// </summary>
public partial class WorldPreview : Node3D
{
    private Camera3D _cam;
    private int _i;
    private readonly List<(Vector3 pos, Vector3 aim)> _shots = new();

    public override void _Ready()
    {
        var field = new HeightField(WorldConfig.WorldSize, WorldConfig.WorldHeight, WorldConfig.WorldSeed);
        DayNightCycle.Create(this).SetLocalTimePreview(0.27);

        var world = new Node3D { Name = "World" };
        AddChild(world);

        // Ausschnitt statt der vollen Welt.
        int maxX = 280, maxZ = 76;
        // X from -10 to 280 and Z from -36 to 76; the spawners below use the same rectangle.
        WorldBuilder.BuildRegion(world, field, -10, -36, maxX, maxZ, 30);

        // Collects the XZ positions of every node returned by both spawners and hands them to
        // SettlementBuilder.
        var placed = new List<Vector2>();
        var trees = ResourceNodeSpawner.SpawnTreesAndOre(world, field, WorldConfig.WorldSize, WorldConfig.WorldSeed, -10, -36, maxX, maxZ);
        var crops = ResourceNodeSpawner.SpawnCrops(world, field, -10, -36, maxX, maxZ);
        foreach (var n in trees.Concat(crops))
            placed.Add(new Vector2(n.Position.X, n.Position.Z));

        // Diagnostic output only: among the first 40 direct children, prints data for ArrayMesh
        // chunks whose position lies within 40 units of (20, 0, 20).
        foreach (var mesh in world.GetChildren(false).OfType<MeshInstance3D>().Take(40))
        {
            if (mesh.Mesh is not ArrayMesh am) continue;
            Vector3 p = mesh.Position;
            if (p.DistanceTo(new Vector3(20, 0, 20)) < 40)
                GD.Print($"CHUNK pos={mesh.Position} aabb={am.GetAabb()} surf={am.GetSurfaceCount()} h(20,20)={field.GetSurfaceHeight(20, 20)} water={WorldConfig.WaterLevel}");
        }

        VillageBuilder.Build(world, field);
        SettlementBuilder.Build(world, field, placed);
        LandmarkBuilder.Build(world, field);

        foreach (var q in Village.QuestGivers)
        {
            var npc = NpcInstance.Create(q.Id, q.Name, false, new Color(0.45f, 0.38f, 0.6f),
                NpcRigs.LookFor(q.Id));
            npc.Position = new Vector3((float)q.X, (float)field.GetSurfaceHeight(q.X, q.Z), (float)q.Z);
            AddChild(npc);
        }
        foreach (var v in Village.Vendors)
        {
            var npc = NpcInstance.Create(v.Id, v.Name, true, new Color(0.25f, 0.35f, 0.55f),
                NpcRigs.LookFor(v.Id));
            npc.Position = new Vector3((float)v.X, (float)field.GetSurfaceHeight(v.X, v.Z), (float)v.Z);
            AddChild(npc);
        }

        _cam = new Camera3D { Fov = 62f, Far = 600f };
        AddChild(_cam);

        // Pro Insel zwei Standpunkte: Panorama schräg oben + Bodenhöhe am Inselzentrum;
        // per Cmdline optional auf eine Insel (Index) beschränkt, sonst alle.
        string[] cmdArgs = OS.GetCmdlineUserArgs();
        string only = cmdArgs.Length > 0 ? cmdArgs[0] : "all";
        Island[] all = Zones.Islands;
        for (int i = 0; i < all.Length; i++)
        {
            // The filter compares against the decimal index text, so "1" keeps only the second
            // island. An argument matching no index leaves _shots empty, and Next quits at once.
            if (only != "all" && only != i.ToString()) continue;
            Island isl = all[i];
            float g = (float)field.GetSurfaceHeight(isl.X, isl.Z);
            // Example: an island at (100, 0) with ground height 5 gives a panorama at (122, 22,
            // 30) aiming at (100, 6, -2). It also gives a low view at (89, 7.2, 9) aiming at (102,
            // 6.4, -1).
            _shots.Add((new Vector3((float)isl.X + 22, g + 17, (float)isl.Z + 30), new Vector3((float)isl.X, g + 1.0f, (float)isl.Z - 2)));
            _shots.Add((new Vector3((float)isl.X - 11, g + 2.2f, (float)isl.Z + 9), new Vector3((float)isl.X + 2, g + 1.4f, (float)isl.Z - 1)));
        }
        Next();
    }

    private void Next()
    {
        if (_i >= _shots.Count) { GD.Print("=== MOB_PREVIEW DONE ==="); GetTree().Quit(0); return; }
        var (pos, aim) = _shots[_i];
        _cam.Position = pos;
        _cam.LookAt(aim);
        GetTree().CreateTimer(1.4, true).Timeout += () =>
        {
            var img = GetViewport().GetTexture().GetImage();
            // File names use the shot index, not the island index, so filtering to one island
            // still yields world_preview_0 and world_preview_1.
            string path = $"user://world_preview_{_i}.png";
            GD.Print(img.SavePng(path) == Error.Ok ? "MOB_PREVIEW saved " + path : "MOB_PREVIEW save FAILED");
            _i++;
            Next();
        };
    }
}

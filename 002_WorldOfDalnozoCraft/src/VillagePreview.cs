/*
 * Renders a fixed test scene of four modular buildings on a flat green plane, saves two
 * screenshots to user storage and then quits the process. _Ready builds the lighting, ground,
 * buildings and camera, then arms a timer. Shot captures the frame. After the first capture it
 * moves the camera closer and re-arms itself, so _shot counts the captures and ends the run at
 * two.
 */
using Godot;
using WorldOfDalnozoCraft.World;

namespace WorldOfDalnozoCraft;

/// <summary>
/// One-off preview: baut vier Gebäude aus ModularBuilding auf flachem Terrain auf,
/// ohne Spielstart. Zwei Screenshots → user://village_preview_*.png, dann Quit.
/// </summary>
public partial class VillagePreview : Node3D
{
    private Camera3D _cam;
    private int _shot;
    private string _set = "houses"; // Dateinamen-Zusatz (cmdline)

    public override void _Ready()
    {
        var args = OS.GetCmdlineUserArgs();
        // Only the first user argument (those after "--" on the Godot command line) is used, and
        // it replaces "houses" in both file names.
        if (args.Length > 0) _set = args[0];

        AddChild(new WorldEnvironment()
        {
            Environment = new Godot.Environment()
            {
                BackgroundMode = Godot.Environment.BGMode.Color,
                BackgroundColor = new Color(0.55f, 0.66f, 0.82f),
                AmbientLightSource = Godot.Environment.AmbientSource.Color,
                AmbientLightColor = new Color(0.62f, 0.64f, 0.7f),
                AmbientLightEnergy = 0.9f,
                TonemapMode = Godot.Environment.ToneMapper.Filmic,
            },
        });
        AddChild(new DirectionalLight3D
        {
            RotationDegrees = new Vector3(-45f, -35f, 0f),
            ShadowEnabled = true,
        });

        // Terrain flat.
        var ground = new MeshInstance3D
        {
            Mesh = new PlaneMesh { Size = new Vector2(120, 120) },
        };
        ground.Mesh.SurfaceSetMaterial(0,
            new StandardMaterial3D { AlbedoColor = new Color(0.36f, 0.5f, 0.3f) });
        AddChild(ground);

        // Height callback that returns 0 for every pair of inputs, so all four buildings share the
        // ground plane's level at y = 0.
        System.Func<double, double, double> flat = (_, _) => 0d;
        AddChild(ModularBuilding.Build(flat, -16d, 0d, 3, 3, 0, ModularBuilding.Plaster, 1, 1));
        AddChild(ModularBuilding.Build(flat, -4d, 0d, 2, 2, 0, ModularBuilding.Brick, 2, 1));
        AddChild(ModularBuilding.Build(flat, 8d, 0d, 3, 4, 0, ModularBuilding.Brick, 3, 1));
        AddChild(ModularBuilding.Build(flat, 20d, 0d, 4, 5, 3, ModularBuilding.Plaster, 4, 1));

        _cam = new Camera3D { Fov = 55f };
        AddChild(_cam);

        _cam.Position = new Vector3(2f, 9f, 30f);
        _cam.LookAt(new Vector3(2f, 2f, 0f));
        // The second argument lets the timer run even while the tree is paused, and the first
        // capture happens 1.5 seconds after setup.
        GetTree().CreateTimer(1.5, true).Timeout += Shot;
    }

    private void Shot()
    {
        var img = GetViewport().GetTexture().GetImage();
        string path = $"user://village_preview_{_set}_{_shot}.png";
        // A failed save is only printed, and the counter still advances, so a failure never stops
        // the run.
        GD.Print(img.SavePng(path) == Error.Ok
            ? "MOB_PREVIEW saved " + path : "MOB_PREVIEW save FAILED");
        _shot++;
        if (_shot >= 2) { GD.Print("=== MOB_PREVIEW DONE ==="); GetTree().Quit(0); return; }

        // Zweiter Anlauf: näher an die Gebäude herangezoomt.
        _cam.Position = new Vector3(14f, 5f, 14f);
        _cam.LookAt(new Vector3(8f, 2f, 0f));
        GetTree().CreateTimer(0.6, true).Timeout += Shot;
    }
}

/*
 * Builds a small lit scene in _Ready with a colored backdrop, one shadowed directional light and a
 * flat ground plane, then places two PlayerModel rigs 3.2 units apart along X, with the mage
 * turned 180 degrees about Y, and a camera in front of them. A 1.3-second timer then calls
 * Capture, which reads the viewport image, saves it as a PNG, prints the result and quits.
 */
using Godot;
using WorldOfDalnozoCraft.Entities;

namespace WorldOfDalnozoCraft;

/// <summary>
/// Verification render: two rigged heroes (warrior + mage) side by side:
///   --write-movie=user://hero_preview.png --quit-after=100
///   --script res://scenes/HeroPreview.cs
/// </summary>
public partial class HeroPreview : Node3D
{
    public override void _Ready()
    {
        AddChild(new WorldEnvironment { Environment = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Color,
            BackgroundColor = new Color(0.55f, 0.64f, 0.78f),
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            AmbientLightColor = new Color(0.6f, 0.62f, 0.66f),
            AmbientLightEnergy = 1f,
            SsaoEnabled = true,
        } });
        AddChild(new DirectionalLight3D { RotationDegrees = new Vector3(-48f, -35f, 0f), ShadowEnabled = true });

        // flat ground -> pure character render
        var ground = new MeshInstance3D { Mesh = new PlaneMesh { Size = new Vector2(30f, 30f) } };
        ground.Mesh.SurfaceSetMaterial(0, new StandardMaterial3D { AlbedoColor = new Color(0.32f, 0.44f, 0.30f) });
        AddChild(ground);

        var warrior = PlayerModel.Create("warrior", "#4287f5", 0.6f);
        warrior.Position = new Vector3(-1.6f, 0f, 0f);
        AddChild(warrior);

        var mage = PlayerModel.Create("mage", "#b45af5", 0.6f);
        mage.Position = new Vector3(1.6f, 0f, 0f);
        mage.RotationDegrees = new Vector3(0f, 180f, 0f);
        AddChild(mage);

        // Sits 4.2 units back and 1.7 up, pitched down 8 degrees, centred on X between the rigs at
        // -1.6 and 1.6.
        var cam = new Camera3D
        {
            Position = new Vector3(0f, 1.7f, 4.2f),
            RotationDegrees = new Vector3(-8f, 0f, 0f),
            Fov = 55f,
        };
        AddChild(cam);

        // The true argument lets the timer run even while the tree is paused, and the delay lets
        // frames render before Capture reads the viewport.
        GetTree().CreateTimer(1.3, true).Timeout += Capture;
    }

    private void Capture()
    {
        var image = GetViewport().GetTexture().GetImage();
        var path = "user://hero_preview.png";
        var err = image.SavePng(path);
        GD.Print(err == Error.Ok ? $"HERO_PREVIEW screenshot saved: {path}" : $"HERO_PREVIEW save FAILED: {err}");
        GD.Print("=== HERO_PREVIEW DONE ===");
        // Exits with code 0 whether or not SavePng succeeded, so the printed line is the only
        // record of a failed save.
        GetTree().Quit(0);
    }
}

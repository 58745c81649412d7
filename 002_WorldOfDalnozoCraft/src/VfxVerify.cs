/*
 * Stages five MobInstance rigs along X, each with its own health fraction; two get an elite
 * argument and one gets a hit flash. In front of them sits a row of five LootBeam markers, one per
 * rarity string, under a fixed camera. Spawn is the one path for mob setup, and a 1.4-second timer
 * calls Capture, which saves the viewport as a PNG and quits.
 */
using Godot;
using WorldOfDalnozoCraft.Entities;
using WorldOfDalnozoCraft.World;

namespace WorldOfDalnozoCraft;

/// <summary>
/// Verification render for combat VFX: a mob lineup (some with elite affixes) at
/// different health fractions, plus one with an active hit-flash, and the loot beams
/// in every rarity.
///   --write-movie=user://vfx_verify.png --quit-after=100 --script res://scenes/VfxVerify.cs
/// </summary>
public partial class VfxVerify : Node3D
{
    public override void _Ready()
    {
        AddChild(new WorldEnvironment { Environment = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Color,
            BackgroundColor = new Color(0.62f, 0.70f, 0.82f),
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            AmbientLightColor = new Color(0.55f, 0.58f, 0.62f),
            AmbientLightEnergy = 1f,
            SsaoEnabled = true,
        } });
        AddChild(new DirectionalLight3D { RotationDegrees = new Vector3(-52f, -40f, 0f), ShadowEnabled = true });

        var ground = new MeshInstance3D { Mesh = new PlaneMesh { Size = new Vector2(60f, 60f) } };
        ground.Mesh.SurfaceSetMaterial(0, new StandardMaterial3D { AlbedoColor = new Color(0.30f, 0.45f, 0.28f) });
        AddChild(ground);

        // Raised 3.4 units and pitched down 13 degrees so the view takes in both the mob row near
        // z = 0 and the beam row at z = 4.
        var cam = new Camera3D
        {
            Position = new Vector3(0f, 3.4f, 9f),
            RotationDegrees = new Vector3(-13f, 0f, 0f),
        };
        AddChild(cam);

        // elite affix auras, health bars and a hit-flash over a mob lineup
        Spawn("goblin", null, new Vector3(-6f, 0f, 0f), 1f, false);
        Spawn("dark_knight", "frenzied", new Vector3(-3f, 0f, 0f), 0.55f, true);
        // The boss stands one unit forward of the other mobs.
        Spawn("troll_boss", null, new Vector3(0f, 0f, 1f), 0.8f, false);
        Spawn("wolf", null, new Vector3(3f, 0f, 0f), 0.25f, false);
        Spawn("spider", "vicious", new Vector3(6f, 0f, 0f), 1f, false);

        // The beams share the mob columns at x = -6 to 6 in steps of 3, placed 4 units closer to
        // the camera.
        LootBeam.Spawn(this, new Vector3(-6f, 0f, 4f), "common");
        LootBeam.Spawn(this, new Vector3(-3f, 0f, 4f), "uncommon");
        LootBeam.Spawn(this, new Vector3(0f, 0f, 4f), "rare");
        LootBeam.Spawn(this, new Vector3(3f, 0f, 4f), "epic");
        LootBeam.Spawn(this, new Vector3(6f, 0f, 4f), "legendary");

        GetTree().CreateTimer(1.4, true).Timeout += Capture;
    }

    private void Spawn(string type, string elite, Vector3 pos, float hpFrac, bool hit)
    {
        // Each type is spawned once here, so the "vfx_" + type names do not collide.
        var m = MobInstance.Create("vfx_" + type, type, elite);
        m.Position = pos;
        m.TargetPosition = pos;
        // With MaxHealth fixed at 100, Health equals the fraction times 100; for example, 0.55
        // gives 55 and 0.25 gives 25.
        m.MaxHealth = 100;
        m.Health = 100f * hpFrac;
        AddChild(m);
        // Runs after both the health values and AddChild, so the bar shows the chosen fraction.
        m.RefreshHealthBar(true);
        // Only the dark_knight call passes true here.
        if (hit)
            m.TriggerHit();
    }

    private void Capture()
    {
        var image = GetViewport().GetTexture().GetImage();
        var path = "user://vfx_verify.png";
        var err = image.SavePng(path);
        GD.Print(err == Error.Ok ? $"VFX_VERIFY screenshot saved: {path}" : $"VFX_VERIFY save FAILED: {err}");
        GD.Print("=== VFX_VERIFY DONE ===");
        // Exits with code 0 whatever SavePng returned.
        GetTree().Quit(0);
    }
}

using Godot;
using WorldKernel;
using WorldOfDalnozoCraft.Entities;

namespace WorldOfDalnozoCraft.World.Test;

/// <summary>
/// Visual + physics test of a whole WorldBuilder region, spanning many chunks, not just
/// one. Builds the region plus a player dropped above a known point, waits for the player to
/// settle, and verifies that the player's feet rest (within a small tolerance) at the
/// HeightField's surface height at that point. Then moves the player and turns the view across
/// the region to save a screenshot for spotting gaps, cracks or seams between chunks, and quits
/// with exit code 0 on success and 1 on failure.
/// </summary>
public partial class Phase2WorldTest : Node3D
{
    [Export] public string ScreenshotPath = "user://phase2_world.png";
    [Export] public double TestX = 25;
    [Export] public double TestZ = 22;

    private HeightField? _heightField;
    private Player? _player;
    private int _settleFrames;
    private bool _physicsChecked;
    private bool _physicsPassed;
    private int _framesSinceReposition;
    private bool _repositioned;
    private bool _done;

    public override void _Ready()
    {
        GD.Print("=== Phase 2 world test starting ===");

        _heightField = new HeightField(WorldConfig.WorldSize, WorldConfig.WorldHeight, WorldConfig.WorldSeed);

        // TestX and TestZ must lie inside this -10..65 region, or there is no collider under the
        // player and the drop never settles.
        WorldBuilder.BuildRegion(this, _heightField, -10, -10, 65, 65, 30);

        var light = new DirectionalLight3D
        {
            Rotation = new Vector3(Mathf.DegToRad(-50), Mathf.DegToRad(-40), 0),
            LightColor = new Color(1.0f, 0.97f, 0.9f),
            LightEnergy = 1.9f,
        };
        AddChild(light);

        var env = new WorldEnvironment
        {
            Environment = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.Color,
                BackgroundColor = new Color(0.55f, 0.72f, 0.88f),
                AmbientLightSource = Godot.Environment.AmbientSource.Color,
                AmbientLightColor = new Color(0.75f, 0.8f, 0.9f),
                AmbientLightEnergy = 0.9f,
                FogEnabled = true,
                FogLightColor = new Color(0.6f, 0.75f, 0.88f),
                FogDensity = 0.008f,
            }
        };
        AddChild(env);

        double groundHeight = _heightField.GetSurfaceHeight(TestX, TestZ);

        _player = new Player();
        var cam = new Camera3D { Position = new Vector3(0, 1.7f, 0) };
        _player.AddChild(cam);
        var body = new CollisionShape3D
        {
            Shape = new CapsuleShape3D { Radius = 0.35f, Height = 1.8f },
            Position = new Vector3(0, 0.9f, 0)
        };
        _player.AddChild(body);
        _player.Position = new Vector3((float)TestX, (float)groundHeight + 5.0f, (float)TestZ);
        AddChild(_player);

        GD.Print($"world region built: -10..65, expecting groundHeight={groundHeight} at ({TestX},{TestZ})");
    }

    public override void _PhysicsProcess(double delta)
    {
        if (_done) return;
        if (!_physicsChecked)
        {
            _settleFrames++;
            // 90 physics frames lets the fall and any bounce finish before measuring.
            if (_settleFrames < 90) return;

            // Same call as in _Ready, giving the height the player was dropped 5 units above.
            double expectedGround = _heightField!.GetSurfaceHeight(TestX, TestZ);
            // The capsule is offset 0.9 up with height 1.8, putting its bottom at the player's
            // origin, so this Y is the feet height.
            double actualFeet = _player!.GlobalPosition.Y;
            double diff = System.Math.Abs(actualFeet - expectedGround);
            GD.Print($"RESULT: expected ground={expectedGround:F3}, actual player feet Y={actualFeet:F3}, diff={diff:F3}");
            // Tolerance of 0.15: expected 20.000 with actual 19.900 gives diff 0.100 and passes.
            _physicsPassed = diff < 0.15;
            GD.Print(_physicsPassed ? "=== Phase 2 world PHYSICS check PASSED ===" : "=== Phase 2 world PHYSICS check FAILED ===");
            _physicsChecked = true;
            return;
        }

        if (!_repositioned)
        {
            // Runs only after the result is stored; moves the player up 3 and shifts it -2 on X
            // and +6 on Z.
            _player!.GlobalPosition += new Vector3(-2, 3, 6);
            // Turns the view back across the region so chunk boundaries show in the screenshot.
            _player.SetLook(Mathf.DegToRad(150), Mathf.DegToRad(-8));
            _repositioned = true;
            return;
        }

        _framesSinceReposition++;
        if (_framesSinceReposition < 10) return;

        _done = true;
        // Deferred out of the physics step; _done keeps it from being scheduled more than once.
        CallDeferred(nameof(TakeScreenshotAndQuit));
    }

    private void TakeScreenshotAndQuit()
    {
        var image = GetViewport().GetTexture().GetImage();
        var err = image.SavePng(ScreenshotPath);
        GD.Print(err == Error.Ok ? $"screenshot saved: {ScreenshotPath}" : $"screenshot save FAILED: {err}");
        // Nonzero exit if the physics check failed or the screenshot save returned an error.
        GetTree().Quit(_physicsPassed && err == Error.Ok ? 0 : 1);
    }
}

/*
 * Runs as a scripted scene: _Ready assembles one terrain chunk, a light, a sky environment and a
 * capsule player, then _PhysicsProcess moves through phases one physics tick at a time. Flags set
 * in order guard the phases: wait 90 ticks, compare the feet height with the HeightField value
 * once, shift the player and set its look in a single tick, wait 10 more ticks, then hand off to
 * TakeScreenshotAndQuit. The exit code combines the stored physics verdict with the result of
 * saving the PNG.
 */
using Godot;
using WorldKernel;
using WorldOfDalnozoCraft.Entities;

namespace WorldOfDalnozoCraft.World.Test;

/// <summary>
/// Visual + physics test of a single terrain chunk. Builds one chunk plus a player
/// dropped above a known point, waits for the player to settle, and verifies that the player's
/// feet rest (within a small tolerance) at the HeightField's surface height at that point --
/// the collision surface and the pure math agreeing. Then moves the player back and up, saves
/// a screenshot, and quits with exit code 0 on success and 1 on failure.
/// </summary>
public partial class Phase1TerrainTest : Node3D
{
    [Export] public string ScreenshotPath = "user://phase1_terrain.png";
    [Export] public double TestX = 25;
    [Export] public double TestZ = 25;

    private HeightField? _heightField;
    private Player? _player;
    /// <summary>
    /// Counts physics ticks before the height check, which fires on the tick where it reaches 90.
    /// </summary>
    private int _settleFrames;
    private bool _physicsChecked;
    private bool _done;
    private int _framesSinceReposition;
    private bool _repositioned;
    private bool _physicsPassed;

    public override void _Ready()
    {
        GD.Print("=== Phase 1 terrain test starting ===");

        _heightField = new HeightField(WorldConfig.WorldSize, WorldConfig.WorldHeight, WorldConfig.WorldSeed);

        var chunk1 = TerrainChunkBuilder.BuildChunk(_heightField, 5, 5, 35, 35);

        // The mesh and the static collider are both placed at the chunk's WorldCenter, so the
        // drawn surface and the collision surface share one offset; moving only one of them would
        // misalign them.
        var terrain = new MeshInstance3D { Mesh = chunk1.Mesh, Position = chunk1.WorldCenter };
        AddChild(terrain);

        var collider = new StaticBody3D { Position = chunk1.WorldCenter };
        var shape = new CollisionShape3D { Shape = chunk1.CollisionShape };
        collider.AddChild(shape);
        AddChild(collider);

        var light = new DirectionalLight3D
        {
            Rotation = new Vector3(Mathf.DegToRad(-55), Mathf.DegToRad(-35), 0),
            LightEnergy = 1.6f,
            ShadowEnabled = false
        };
        AddChild(light);

        var env = new WorldEnvironment
        {
            Environment = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.Sky,
                Sky = new Sky { SkyMaterial = new ProceduralSkyMaterial() },
                AmbientLightSource = Godot.Environment.AmbientSource.Sky,
                AmbientLightEnergy = 0.6f
            }
        };
        AddChild(env);

        double groundHeight = _heightField.GetSurfaceHeight(TestX, TestZ);

        _player = new Player();
        var cam = new Camera3D { Position = new Vector3(0, 1.7f, 0) };
        _player.AddChild(cam);
        // A capsule of height 1.8 centred at y=0.9 spans 0 to 1.8 in player space, so its bottom
        // sits at the player origin and GlobalPosition.Y is the feet height read by the check.
        var body = new CollisionShape3D
        {
            Shape = new CapsuleShape3D { Radius = 0.35f, Height = 1.8f },
            Position = new Vector3(0, 0.9f, 0)
        };
        _player.AddChild(body);
        // Starts 5 units above the surface at (TestX, TestZ); for example, a ground height of 12.0
        // gives a start height of 17.0.
        _player.Position = new Vector3((float)TestX, (float)groundHeight + 5.0f, (float)TestZ);
        AddChild(_player);

        GD.Print($"chunk built: {chunk1.Mesh.GetSurfaceCount()} surface(s), expecting groundHeight={groundHeight} at ({TestX},{TestZ})");
    }

    public override void _PhysicsProcess(double delta)
    {
        if (_done) return;
        if (!_physicsChecked)
        {
            _settleFrames++;
            if (_settleFrames < 90) return;

            double expectedGround = _heightField!.GetSurfaceHeight(TestX, TestZ);
            double actualFeet = _player!.GlobalPosition.Y;
            double diff = System.Math.Abs(actualFeet - expectedGround);
            GD.Print($"RESULT: expected ground={expectedGround:F3}, actual player feet Y={actualFeet:F3}, diff={diff:F3}");
            // For example, expected 12.000 with feet at 12.100 gives diff 0.100 and passes, while
            // feet at 12.200 give 0.200 and fail.
            _physicsPassed = diff < 0.15;
            GD.Print(_physicsPassed ? "=== Phase 1 terrain PHYSICS check PASSED ===" : "=== Phase 1 terrain PHYSICS check FAILED ===");
            _physicsChecked = true;
            return;
        }

        if (!_repositioned)
        {
            // The offset is applied once; for example, a player at (25, 12, 25) moves to (21, 15,
            // 21).
            _player!.GlobalPosition += new Vector3(-4, 3, -4);
            _player.SetLook(Mathf.DegToRad(35), Mathf.DegToRad(-25));
            _repositioned = true;
            return;
        }

        _framesSinceReposition++;
        if (_framesSinceReposition < 10) return;

        // _done is set before deferring, so later ticks return at the top and the capture is
        // queued only once.
        _done = true;
        CallDeferred(nameof(TakeScreenshotAndQuit));
    }

    private void TakeScreenshotAndQuit()
    {
        var image = GetViewport().GetTexture().GetImage();
        var err = image.SavePng(ScreenshotPath);
        GD.Print(err == Error.Ok ? $"screenshot saved: {ScreenshotPath}" : $"screenshot save FAILED: {err}");
        // A failed save yields 1 even when the physics check passed.
        GetTree().Quit(_physicsPassed && err == Error.Ok ? 0 : 1);
    }
}

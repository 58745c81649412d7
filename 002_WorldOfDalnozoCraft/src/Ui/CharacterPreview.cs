using Godot;
using WorldOfDalnozoCraft.Entities;

namespace WorldOfDalnozoCraft.Ui;

/// <summary>
/// Embedded 3D turntable preview of a start-class avatar for the class selection
/// screen. A <see cref="SubViewportContainer"/> hosting its own 3D World with a
/// camera, a light, and the <see cref="PlayerModel"/> slowly rotating. The
/// avatar is picked by <see cref="SetClass"/>.
/// </summary>
public partial class CharacterPreview : Control
{
    private SubViewport _viewport;
    private Node3D _turntable;
    private Node3D _model;
    private string _classId;
    private string _avatarColorHex = "#4287f5"; // overwritten by SetAvatarColor

    public override void _Ready()
    {
        // With Stretch on, the container resizes the viewport, so the 256x256 size is only a
        // starting value.
        var container = new SubViewportContainer { Stretch = true };
        container.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(container);

        _viewport = new SubViewport
        {
            OwnWorld3D = true,
            TransparentBg = true,
            Size = new Vector2I(256, 256),
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
        };
        container.AddChild(_viewport);

        var camera = new Camera3D { Position = new Vector3(0, 1.1f, 2.6f) };
        _viewport.AddChild(camera);
        // LookAt needs the camera to be inside the scene tree, so it must come after AddChild.
        camera.LookAt(new Vector3(0, 1, 0));

        var sun = new DirectionalLight3D
        {
            Rotation = new Vector3(Mathf.DegToRad(-45f), Mathf.DegToRad(-30f), 0f),
            LightColor = new Color(1f, 0.97f, 0.92f),
            LightEnergy = 1.3f,
        };
        _viewport.AddChild(sun);

        // An opaque dark background so the avatar reads clearly in the panel.
        var env = new WorldEnvironment
        {
            Environment = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.Color,
                BackgroundColor = new Color(0.08f, 0.09f, 0.14f),
                AmbientLightSource = Godot.Environment.AmbientSource.Color,
                AmbientLightColor = new Color(0.4f, 0.42f, 0.5f),
                AmbientLightEnergy = 0.8f,
            },
        };
        _viewport.AddChild(env);

        _turntable = new Node3D();
        _viewport.AddChild(_turntable);
        RebuildModel();
    }

    public override void _Process(double delta)
    {
        // 0.6 rad/s is about 34.4 degrees per second, so one full turn takes about 10.5 s.
        _turntable.RotateY((float)delta * 0.6f); // ~35 deg/s
    }

    /// <summary>Picks the avatar colour from the wire <c>#RRGGBB</c> accent.</summary>
    public void SetAvatarColor(string hex)
    {
        // Skips the rebuild when the colour is unchanged, so repeated calls don't recreate the
        // model.
        if (_avatarColorHex == hex)
        {
            return;
        }
        _avatarColorHex = hex;
        RebuildModel();
    }

    /// <summary>Picks the avatar for the given start class.</summary>
    public void SetClass(string classId)
    {
        if (_classId == classId)
        {
            return;
        }
        _classId = classId;
        RebuildModel();
    }

    /// <summary>
    /// Before _Ready there is no turntable yet; _Ready then builds the model with the class and
    /// colour set so far.
    /// </summary>
    private void RebuildModel()
    {
        if (_turntable == null) return;
        // QueueFree only deletes at the end of the frame, so the old and new models briefly share
        // the turntable.
        _model?.QueueFree();
        // On the first build from _Ready, _classId is still null unless SetClass has already run.
        _model = PlayerModel.Create(_classId, _avatarColorHex, 0.5f);
        _turntable.AddChild(_model);
    }
}

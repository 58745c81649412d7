using Godot;

namespace WorldOfDalnozoCraft.Entities;

/// <summary>
/// Small cape rigged at the shoulders. The cape node itself tilts back
/// from vertical based on RUN SPEED (a small rest lean when still, more while
/// running); inside it a lower pivot sways the lower edge in the wind and
/// carries its own smoothed sway.
/// </summary>
public partial class HeroCape : Node3D
{
    private Node3D _lowerPivot = null!;
    private Vector3 _lastPos;
    private bool _havePos;
    private float _speed, _sway;
    private double _t;

    private const float BackZ = -0.14f;  // just behind the shoulders
    private const float RestLeanDeg = 8f;

    /// <summary>Builds a cape hung from the shoulders, tinted from the given color.</summary>
    public static HeroCape Create(Color color)
    {
        var root = new HeroCape { Position = new Vector3(0, 1.5f, BackZ) };
        var mat = new StandardMaterial3D
        {
            AlbedoColor = color.Darkened(0.12f),
            Roughness = 0.9f,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            Metallic = 0,
        };

        // Draped cloak: a darker holder bar across the shoulders, an upper quad
        // hanging from it and a wider lower quad below, both double-sided.
        var holder = new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = new Vector3(0.58f, 0.12f, 0.12f) },
            Position = new Vector3(0, -0.02f, .02f),
        };
        // The holder gets its own material here, while both quads share one, so a darker bar reads
        // apart from the cloth.
        holder.Mesh.SurfaceSetMaterial(0, new StandardMaterial3D
        {
            AlbedoColor = color.Darkened(0.45f),
            Roughness = 0.7f,
        });
        root.AddChild(holder);

        // Upper cape hangs directly off the collar; the lower part lives inside a
        // nested pivot at its bottom edge so it can sway on its own clock without
        // breaking the top hang.
        float upperLen = 0.48f;
        var upper = new MeshInstance3D
        {
            Mesh = new QuadMesh { Size = new Vector2(0.54f, upperLen) },
            Position = new Vector3(0f, -upperLen * 0.5f, 0),
        };
        upper.Mesh.SurfaceSetMaterial(0, mat);
        root.AddChild(upper);

        // Pivot sits at the bottom edge of the upper quad so the lower quad rotates about that
        // seam.
        root._lowerPivot = new Node3D { Position = new Vector3(0f, -upperLen, 0f) };
        root.AddChild(root._lowerPivot);

        float lowerLen = 0.70f;
        var lower = new MeshInstance3D
        {
            Mesh = new QuadMesh { Size = new Vector2(0.66f, lowerLen) },
            Position = new Vector3(0f, -lowerLen * 0.5f, 0),
        };
        lower.Mesh.SurfaceSetMaterial(0, mat);
        root._lowerPivot.AddChild(lower);
        return root;
    }

    public override void _Process(double delta)
    {
        // Floor on the step keeps the speed estimate finite when a frame reports zero delta.
        float dt = Mathf.Max((float)delta, 0.0001f);
        _t += delta;

        // Forward-run lean: tilt from the player's actual motion, smoothed so
        // the cape eases into the lean instead of snapping to the keys.
        Vector3 pos = GlobalPosition;
        // The first frame has no previous position, so speed stays at zero rather than reading the
        // spawn jump as motion.
        if (_havePos)
        {
            // Speed from the position change since last frame, capped at 10 m/s so a teleport or
            // respawn does not fling the cape.
            float inst = Mathf.Min(_lastPos.DistanceTo(pos) / dt, 10f);
            // Eases speed toward the measured value at about 6 per second; the blend factor is
            // clamped so a long frame lands on the target instead of overshooting.
            _speed = Mathf.Lerp(_speed, inst, Mathf.Clamp(dt * 6f, 0f, 1f));
        }
        _lastPos = pos;
        _havePos = true;

        // Speed lean (tilt away from vertical as the character moves) plus a
        // very slow breathe, so even a standing cape never freezes.
        float speedLean = Mathf.Clamp(_speed * 5.2f, 0f, 34f);
        float breathe = Mathf.Sin((float)_t * 1.6f) * 2.8f;
        RotationDegrees = new Vector3(RestLeanDeg + speedLean + breathe, 0f, 0f);

        // Lower edge: extra sway while moving (cape kicks out behind as you run)
        // and a small continuous wind so it never fully drapes still.
        float targetSway = speedLean * 0.55f + Mathf.Sin((float)_t * 2.3f) * (3f + speedLean * 0.12f);
        _sway = Mathf.Lerp(_sway, targetSway, Mathf.Clamp(dt * 5f, 0f, 1f));
        // The lower pivot's rotation adds to the cape node's tilt because it is a child of it.
        _lowerPivot.RotationDegrees = new Vector3(_sway, Mathf.Sin((float)_t * 1.9f) * 3f, 0f);
    }
}

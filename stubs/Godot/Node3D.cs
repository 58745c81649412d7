// Part of the plain stand-in for the Godot engine's C# API (GodotSharp 4.4): Node3D, a node with
// a position, rotation (Euler YXZ) and scale whose global transform combines its parents'.
#nullable disable

namespace Godot;

/// <summary>A node placed in 3D space.</summary>
public class Node3D : Node
{
    private Vector3 _position;
    private Vector3 _rotation;
    private Vector3 _scale = Vector3.One;

    public new class SignalName : Node.SignalName { }

    public new class MethodName : Node.MethodName { }

    /// <summary>Position relative to the parent.</summary>
    public Vector3 Position { get => _position; set => _position = value; }

    /// <summary>Euler angles in radians (YXZ order) relative to the parent.</summary>
    public Vector3 Rotation { get => _rotation; set => _rotation = value; }

    public Vector3 RotationDegrees
    {
        get => new(Mathf.RadToDeg(_rotation.X), Mathf.RadToDeg(_rotation.Y), Mathf.RadToDeg(_rotation.Z));
        set => _rotation = new Vector3(Mathf.DegToRad(value.X), Mathf.DegToRad(value.Y), Mathf.DegToRad(value.Z));
    }

    public Vector3 Scale { get => _scale; set => _scale = value; }

    /// <summary>Rotation and scale as a matrix (columns = local axes).</summary>
    public Basis Basis
    {
        get => Basis.FromEuler(_rotation) * Basis.FromScale(_scale);
        set
        {
            Vector3 s = value.Scale;
            if (value.Determinant() < 0) s = -s;
            _scale = s;
            _rotation = value.GetEuler();
        }
    }

    /// <summary>Transform relative to the parent.</summary>
    public Transform3D Transform
    {
        get => new(Basis, _position);
        set { Basis = value.Basis; _position = value.Origin; }
    }

    /// <summary>Transform in world space: the parent Node3D's global transform times this one's.</summary>
    public Transform3D GlobalTransform
    {
        get => GetParent() is Node3D p ? p.GlobalTransform * Transform : Transform;
        set => Transform = GetParent() is Node3D p ? p.GlobalTransform.AffineInverse() * value : value;
    }

    public Vector3 GlobalPosition
    {
        get => GlobalTransform.Origin;
        set => _position = GetParent() is Node3D p ? p.GlobalTransform.AffineInverse() * value : value;
    }

    public bool Visible { get; set; } = true;

    /// <summary>The 3D world of the viewport this node is in.</summary>
    public World3D GetWorld3D() => GetViewport()?.FindWorld3D();

    /// <summary>Turns the node so its -Z axis (+Z with <paramref name="useModelFront"/>) points at the
    /// global point <paramref name="target"/>, its Y axis leaning to <paramref name="up"/>; scale kept.</summary>
    public void LookAt(Vector3 target, Vector3? up = null, bool useModelFront = false)
    {
        Transform3D t = GlobalTransform;
        if ((target - t.Origin).LengthSquared() < 1e-10f) return;
        Vector3 scale = t.Basis.Scale;
        t.Basis = Basis.LookingAt(target - t.Origin, up, useModelFront) * Basis.FromScale(scale);
        GlobalTransform = t;
    }

    /// <summary>Rotates around the parent's Y axis.</summary>
    public void RotateY(float angle) => Rotate(new Vector3(0, 1, 0), angle);

    /// <summary>Rotates around the parent's Z axis.</summary>
    public void RotateZ(float angle) => Rotate(new Vector3(0, 0, 1), angle);

    public void Rotate(Vector3 axis, float angle) => Basis = Basis.Rotated(axis, angle);
}

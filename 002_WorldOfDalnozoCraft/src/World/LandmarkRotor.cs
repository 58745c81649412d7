using Godot;

namespace WorldOfDalnozoCraft.World;

/// <summary>
/// Simple constant-rate spin around the rotor node's own Z axis. Used by
/// LandmarkBuilder for the Harvest Windmill's fan blades, which are children
/// of this node so they turn with it.
/// </summary>
public partial class LandmarkRotor : Node3D
{
    /// <summary>In radians per second.</summary>
    public float SpinSpeed = 0.35f;

    public override void _Process(double delta)
    {
        // Rotation follows frame delta, so the speed is frame-rate independent; at 0.35 one full
        // turn takes about 18 seconds.
        RotateZ((float)(delta) * SpinSpeed);
    }
}

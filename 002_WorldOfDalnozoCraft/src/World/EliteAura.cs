using Godot;

namespace WorldOfDalnozoCraft.World;

/// <summary>
/// The "this one matters" read for an elite or a boss — a flat luminous ring laid at
/// its feet that turns with a soft breath. Its colour names the kind; a boss ring is
/// brighter and more opaque than an elite's.
///
/// Flat on purpose: it is a floor marker, not a weapon effect.
/// </summary>
public partial class EliteAura : Node3D
{
    /// <summary>Creates a ring of the given radius and colour; bosses glow stronger.</summary>
    public static EliteAura Create(float radius, Color color, bool boss)
    {
        var aura = new EliteAura();

        // Each aura gets its own material because _Process rewrites its emission every frame; a
        // shared one would make every ring pulse together.
        aura._mat = new StandardMaterial3D
        {
            AlbedoColor = new Color(color.R, color.G, color.B, boss ? 0.9f : 0.7f),
            EmissionEnabled = true,
            Emission = color,
            EmissionEnergyMultiplier = aura._energy = boss ? 2.4f : 1.6f,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            // Unshaded with additive blending, so the ring stays bright against the
            // dark palette.
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = BaseMaterial3D.BlendModeEnum.Add,
        };
        aura._ring = new MeshInstance3D
        {
            Mesh = new TorusMesh { InnerRadius = radius * 0.82f, OuterRadius = radius, RingSegments = 48 },
            Position = new Vector3(0, 0.06f, 0),
        };
        aura._ring.Mesh.SurfaceSetMaterial(0, aura._mat);
        aura.AddChild(aura._ring);
        return aura;
    }

    /// <summary>Slow, so a pack of them still reads as a set rather than a swarm.</summary>
    private const float SpinDegreesPerSecond = 40.0f;

    private MeshInstance3D _ring;
    private StandardMaterial3D _mat;
    private float _energy;
    private double _t;

    public override void _Process(double delta)
    {
        _t += delta;
        _ring.RotationDegrees = new Vector3(0, (float)(_t * SpinDegreesPerSecond), 0);

        // A gentle breath in the glow.
        float pulse = 0.7f + 0.3f * Mathf.Sin((float)_t * 3.0f);
        // The pulse runs 0.4 to 1.0 of the boss or elite value set in Create, so a boss ring still
        // glows stronger than an elite's.
        _mat.EmissionEnergyMultiplier = pulse * _energy;
    }
}

/*
 * Shows a glowing, translucent ring on the ground that grows and fades over a set time to announce
 * an attack. Create builds the hidden node with its own torus mesh and material. Start sizes,
 * colours and reveals the ring, and _Process animates it each frame until the time is used up,
 * then hides it again.
 */
using Godot;

namespace WorldOfDalnozoCraft.World;

/// <summary>Sichtbares Ankündigungsring-Feedback für Wellen- und Elite-Angriffe.</summary>
public partial class AttackTelegraph : Node3D
{
    private MeshInstance3D _ring;
    private StandardMaterial3D _material;
    private float _remaining;
    private float _duration;

    /// <summary>Baut den unsichtbaren Knoten mit Ring und leuchtendem, transparentem Material.</summary>
    public static AttackTelegraph Create()
    {
        var telegraph = new AttackTelegraph { Visible = false };
        telegraph._material = new StandardMaterial3D
        {
            AlbedoColor = new Color(1.0f, 0.22f, 0.08f, 0.75f),
            EmissionEnabled = true,
            Emission = new Color(1.0f, 0.08f, 0.02f),
            EmissionEnergyMultiplier = 2.2f,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
        };
        telegraph._ring = new MeshInstance3D { Position = new Vector3(0f, 0.075f, 0f) };
        telegraph._ring.Mesh = new TorusMesh { InnerRadius = 0.8f, OuterRadius = 0.9f, RingSegments = 48 };
        telegraph._ring.Mesh.SurfaceSetMaterial(0, telegraph._material);
        telegraph.AddChild(telegraph._ring);
        return telegraph;
    }

    /// <summary>Startet die Ankündigung mit Dauer, Radius und Elite-Färbung.</summary>
    public void Start(float duration, float radius, bool elite)
    {
        // The 0.1 second floor keeps the phase division in _Process away from zero, so a duration
        // of 0 becomes 0.1.
        _duration = Mathf.Max(0.1f, duration);
        _remaining = _duration;
        var torus = (TorusMesh)_ring.Mesh;
        // The band is 0.11 wide and ends at the given radius, with floors for tiny radii: radius 3
        // gives 2.89 to 3, and radius 0.2 gives 0.25 to 0.35.
        torus.InnerRadius = Mathf.Max(0.25f, radius - 0.11f);
        torus.OuterRadius = Mathf.Max(0.35f, radius);
        _material.AlbedoColor = elite ? new Color(1.0f, 0.46f, 0.05f, 0.88f) : new Color(1.0f, 0.18f, 0.08f, 0.78f);
        _material.EmissionEnergyMultiplier = elite ? 3.0f : 2.2f;
        _ring.Scale = Vector3.One * 0.35f;
        Visible = true;
    }

    public override void _Process(double delta)
    {
        if (!Visible) return;
        _remaining -= (float)delta;
        // Phase runs from 0 to 1 as time passes. With a duration of 2 s and 1 s left, phase 0.5
        // gives scale 0.675 and alpha 0.575. Alpha fades from 0.9 to 0.25, and Y scale stays 1.
        float phase = Mathf.Clamp(1.0f - (_remaining / _duration), 0.0f, 1.0f);
        float scale = Mathf.Lerp(0.35f, 1.0f, phase);
        _ring.Scale = new Vector3(scale, 1.0f, scale);
        _material.AlbedoColor = new Color(_material.AlbedoColor.R, _material.AlbedoColor.G, _material.AlbedoColor.B, 0.25f + 0.65f * (1.0f - phase));
        if (_remaining <= 0.0f) Visible = false;
    }
}

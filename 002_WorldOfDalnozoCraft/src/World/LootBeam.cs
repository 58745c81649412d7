using Godot;
using WorldOfDalnozoCraft.Systems;

namespace WorldOfDalnozoCraft.World;

/// <summary>
/// A short-lived, rarity-tinted vertical light shaft that rises where a
/// burst of loot landed, fading out after a few seconds.
/// </summary>
public partial class LootBeam : Node3D
{
    private const float Life = 6.0f;
    private const float FadeStart = 4.2f;

    private MeshInstance3D _beam;
    private OmniLight3D _light;
    private StandardMaterial3D _mat;

    private float _age = 0f;
    private float _height;
    private float _baseEnergy;

    public static void Spawn(Node3D parent, Vector3 groundPos, string rarity)
    {
        // Colour and intensity both come from the rarity string, and height, radii, light range
        // and energy all scale linearly with intensity.
        var color = RarityColors.For(rarity);
        float intensity = RarityColors.BeamIntensity(rarity);

        var root = new LootBeam();
        // For example, an intensity of 2 gives a 9.0-high beam with base light energy 5.0.
        root._height = 4.5f * intensity;
        root._baseEnergy = 2.5f * intensity;

        // ---- Beam mesh ----
        root._mat = new StandardMaterial3D
        {
            AlbedoColor = new Color(color.R, color.G, color.B, 0.55f),
            EmissionEnabled = true,
            Emission = color,
            EmissionEnergyMultiplier = 3.0f,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = BaseMaterial3D.BlendModeEnum.Add,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };

        root._beam = new MeshInstance3D
        {
            Mesh = new CylinderMesh
            {
                TopRadius = 0.16f * intensity,
                BottomRadius = 0.28f * intensity,
                Height = root._height,
            },
        };
        root._beam.Mesh.SurfaceSetMaterial(0, root._mat);
        root.AddChild(root._beam);

        // ---- Glow light ----
        root._light = new OmniLight3D
        {
            LightColor = color,
            LightEnergy = root._baseEnergy,
            OmniRange = 4.5f * intensity,
            Position = new Vector3(0, 0.4f, 0),
        };
        root.AddChild(root._light);

        // ---- Place in scene ----
        parent.AddChild(root);
        // Setting GlobalPosition requires the node to be in the tree, so this follows AddChild.
        root.GlobalPosition = groundPos;

        // Grow the beam upward from the ground: child sits half-height up
        // its own length so its base touches the ground at the root origin.
        root._beam.Position = new Vector3(0, root._height * 0.5f, 0);
    }

    public override void _Process(double delta)
    {
        _age += (float)delta;

        // Scale-up ease over the first quarter second.
        float scaleUp = Mathf.Min(1f, _age / 0.25f);
        _beam.Scale = new Vector3(scaleUp, 1f, scaleUp);

        // Gentle brightness pulse over the whole lifetime (phased sine).
        float pulse = 0.85f + 0.15f * Mathf.Sin(_age * 5f);

        // Fade out near the tail end of the lifetime.
        float fade = _age < FadeStart
            ? 1f
            : Mathf.Clamp(1f - (_age - FadeStart) / (Life - FadeStart), 0f, 1f);

        // Apply fade + pulse.
        var baseColor = _mat.AlbedoColor;
        // Alpha is rebuilt from the 0.55 constant each frame instead of being multiplied, so the
        // fade does not compound.
        _mat.AlbedoColor = new Color(baseColor.R, baseColor.G, baseColor.B, 0.55f * fade);
        _mat.EmissionEnergyMultiplier = 3f * pulse * fade;
        _light.LightEnergy = _baseEnergy * pulse * fade;

        if (_age >= Life)
        {
            // This frees the whole beam, light included, once the lifetime is reached.
            QueueFree();
        }
    }
}

/*
 * Adds six cosmetic particle emitters (rain, snow, dust, mist, fireflies and motes) that follow a
 * position and switch on or off with biome and flag state. Create adds the node to a parent and
 * builds every emitter as a child, so it must run before Update, which reads those fields. Callers
 * set the flags through SetActive or SyncAll, SetMist, SetNightAmbience and Suppressed. Each call
 * to Update then turns those flags and the current biome into on or off for every emitter, and
 * moves the node to the followed position.
 */
using Godot;
using System.Collections.Generic;

namespace WorldOfDalnozoCraft.World;

/// <summary>
/// Purely cosmetic environmental particles layered over the world:
/// rain in forest biomes, snow in the mountains, dust motes in the desert, plus mist,
/// fireflies and daytime motes. Each emitter rides the player's biome and the active
/// weather flags. Cheap: one GpuParticles3D per effect.
/// </summary>
public partial class WeatherEffects : Node3D
{
    /// <summary>
    /// Weather flags for the three biomes that have a biome-bound effect. SetActive and SyncAll
    /// only ever write these three keys, so Update can index them without a lookup check.
    /// </summary>
    private readonly Dictionary<string, bool> _active = new()
    {
        { "forest", false }, { "mountain", false }, { "desert", false },
    };
    private GpuParticles3D _rain;
    private GpuParticles3D _snow;
    private GpuParticles3D _dust;
    private GpuParticles3D _mist;
    /// <summary>
    /// When true, Update turns every emitter off, whatever the other flags say.
    /// </summary>
    public bool Suppressed;

    public void SetMist(bool active) => _mistActive = active;

    bool _mistActive;

    bool _nightAmbience;
    GpuParticles3D _fireflies;
    GpuParticles3D _motes;

    public void SetNightAmbience(bool active) => _nightAmbience = active;

    public static WeatherEffects Create(Node3D parent)
    {
        var fx = new WeatherEffects();
        parent.AddChild(fx);
        fx.Build();
        return fx;
    }

    /// <summary>
    /// Shared factory for every effect. The alpha argument replaces the colour's own alpha.
    /// Emitters start with emitting off, and Update switches them on. LocalCoords is false, so
    /// particles already in flight keep their world positions when the node moves, and only new
    /// particles spawn around the new position. Any argument left null falls back to a downward
    /// direction, an 11 by 8 by 11 box and a 6-unit lift.
    /// </summary>
    static GpuParticles3D BuildEmitter(Color color, float velocityMin, float velocityMax,
                                       float gravityY, float size, bool billboard, float alpha,
                                       Vector3? direction = null, Vector3? boxExtents = null,
                                       Vector3? originOffset = null)
    {
        var mesh = new QuadMesh { Size = new Vector2(size, size) };
        var material = new StandardMaterial3D
        {
            AlbedoColor = new Color(color.R, color.G, color.B, alpha),
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            BillboardMode = billboard ? BaseMaterial3D.BillboardModeEnum.Enabled
                                      : BaseMaterial3D.BillboardModeEnum.Disabled,
        };
        mesh.Material = material;

        // Spread and the scale range stay the same for every effect. Only the arguments tell the
        // effects apart.
        var process = new ParticleProcessMaterial
        {
            Direction = direction ?? new Vector3(0f, -1f, 0f),
            Spread = 4f,
            InitialVelocityMin = velocityMin,
            InitialVelocityMax = velocityMax,
            Gravity = new Vector3(0f, gravityY, 0f),
            ScaleMin = 0.8f,
            ScaleMax = 1.2f,
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
            EmissionBoxExtents = boxExtents ?? new Vector3(11f, 8f, 11f),
        };

        return new GpuParticles3D
        {
            Amount = 260,
            Lifetime = 3.5,
            Emitting = false,
            LocalCoords = false,
            DrawPass1 = mesh,
            ProcessMaterial = process,
            Position = originOffset ?? new Vector3(0f, 6f, 0f),
        };
    }

    private void Build()
    {
        // Rain is the only quad that is not billboarded. It falls fast, 7 to 10 initial speed plus
        // gravity of -14, while snow drifts at about 1.
        _rain = BuildEmitter(new Color(0.62f, 0.78f, 1.0f), 7f, 10f, -14f, 0.06f, false, 0.55f);
        _snow = BuildEmitter(new Color(1.0f, 1.0f, 1.0f), 0.6f, 1.4f, -1.1f, 0.11f, true, 0.85f);
        _dust = BuildEmitter(new Color(1.0f, 0.85f, 0.6f), 0.3f, 0.9f, -0.05f, 0.05f, true, 0.35f);
        // Dust overrides the default of 260 particles and 3.5 seconds with sparser, longer-lived
        // motes.
        _dust.Amount = 90;
        _dust.Lifetime = 6.0;

        AddChild(_rain);
        AddChild(_snow);
        AddChild(_dust);

        // Mist uses a large quad, 1.1, at low alpha, in a flat box near the ground. It drifts
        // mostly sideways with a slight upward pull.
        _mist = BuildEmitter(new Color(0.55f, 0.53f, 0.6f, 1f), 0.15f, 0.5f, 0.02f, 1.1f, true, 0.22f,
            direction: new Vector3(0.6f, 0.05f, 0.3f), boxExtents: new Vector3(13f, 1.4f, 13f),
            originOffset: new Vector3(0f, 0.6f, 0f));
        _mist.Amount = 40;
        _mist.Lifetime = 9.0;
        AddChild(_mist);

        _fireflies = BuildEmitter(new Color(0.95f, 0.9f, 0.45f, 1f), 0.1f, 0.35f, 0f, 0.07f, true, 0.9f,
            direction: new Vector3(0.3f, 0.15f, 0.3f), boxExtents: new Vector3(12f, 1.2f, 12f),
            originOffset: new Vector3(0f, 1.2f, 0f));
        _fireflies.Amount = 36;
        _fireflies.Lifetime = 7.0;
        // The pattern match reaches the material that BuildEmitter attached, so the fireflies glow
        // through emission rather than only through their unshaded colour.
        if (_fireflies.DrawPass1 is QuadMesh fm && fm.Material is StandardMaterial3D fmMat)
        {
            fmMat.EmissionEnabled = true;
            fmMat.Emission = new Color(0.9f, 0.85f, 0.35f);
            fmMat.EmissionEnergyMultiplier = 1.8f;
        }
        AddChild(_fireflies);
        _motes = BuildEmitter(new Color(1.0f, 0.97f, 0.85f, 1f), 0.05f, 0.25f, 0.02f, 0.045f, true, 0.35f,
            direction: new Vector3(0.4f, 0.2f, 0.3f), boxExtents: new Vector3(12f, 4f, 12f),
            originOffset: new Vector3(0f, 2.5f, 0f));
        _motes.Amount = 60;
        _motes.Lifetime = 8.0;
        AddChild(_motes);
    }

    /// <summary>Set the weather flag for one biome.</summary>
    public void SetActive(string biome, bool active)
    {
        // Unknown biome names are ignored, so no new key is ever added.
        if (_active.ContainsKey(biome))
            _active[biome] = active;
    }

    public void SyncAll(Dictionary<string, bool> weather)
    {
        // Resets all three flags. A key that is missing from the incoming dictionary counts as
        // false, not as unchanged.
        foreach (var key in new[] { "forest", "mountain", "desert" })
            _active[key] = weather.TryGetValue(key, out var v) && v;
    }

    /// <summary>biome: 0 = plains (no weather), 1 = forest, 2 = desert, 3 = mountains.</summary>
    public void Update(Vector3 followPosition, int biome)
    {
        // Each biome effect needs its own biome to match and its own flag to be set. For example,
        // biome Forest with the "forest" flag true gives rain, even if "mountain" is also true.
        var rainOn = !Suppressed && biome == Biomes.Forest && _active["forest"];
        var snowOn = !Suppressed && biome == Biomes.Mountain && _active["mountain"];
        var dustOn = !Suppressed && biome == Biomes.Desert && _active["desert"];
        var mistOn = !Suppressed && _mistActive;
        // Fireflies show only on plains and in forest at night.
        var nightOn = !Suppressed && _nightAmbience && (biome == Biomes.Plains || biome == Biomes.Forest);
        // Daytime motes fill any scene without rain or snow, including desert dust and mist, and
        // give way to fireflies at night.
        var moteOn = !Suppressed && !_nightAmbience && !rainOn && !snowOn;

        _rain.Emitting = rainOn;
        _snow.Emitting = snowOn;
        _dust.Emitting = dustOn;
        _mist.Emitting = mistOn;
        _fireflies.Emitting = nightOn;
        _motes.Emitting = moteOn;
        // Visible follows Emitting. Particles still alive when an effect turns off disappear at
        // once instead of fading out.
        _rain.Visible = rainOn;
        _snow.Visible = snowOn;
        _dust.Visible = dustOn;
        _mist.Visible = mistOn;
        _fireflies.Visible = nightOn;
        _motes.Visible = moteOn;

        // When every effect is off, the node stays where it last was.
        if (rainOn || snowOn || dustOn || mistOn || nightOn || moteOn)
            GlobalPosition = followPosition;
    }
}

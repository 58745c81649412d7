using Godot;
using System;

namespace WorldOfDalnozoCraft.World;

/// <summary>Client-side day/night: owns a DirectionalLight3D (sun), a second
/// DirectionalLight3D (moon), a WorldEnvironment (ProceduralSkyMaterial + SSAO/glow/fog),
/// and an indoor lantern OmniLight3D. Time of day t in [0,1] follows the server's clock.</summary>
public partial class DayNightCycle : Node
{
    private const double DawnDuskBand = 0.3;

    private DirectionalLight3D _sun = null!;
    private DirectionalLight3D _moon = null!;
    private WorldEnvironment _envNode = null!;
    private ProceduralSkyMaterial _sky = null!;
    private OmniLight3D _lanternLight = null!;

    /// <summary>
    /// Starts at 0.3 so the first frame is lit as daytime before any server sync; the first
    /// SyncTarget snaps away from it when the gap exceeds 0.05.
    /// </summary>
    private double _currentTime = 0.3;
    private double _targetTime = 0.3;

    private bool _bloodMoon;
    private bool _underground;
    private Color _zoneFogTint = new Color(0.4f, 0.38f, 0.47f, 1f);
    private float _zoneAmount;
    private float _zoneDensityAdd;

    public void SetZoneAtmosphere(Color tint, float amount, float densityAdd)
    {
        _zoneFogTint = tint;
        // Amount is a blend weight kept in [0,1]; negative density additions become zero so a zone
        // can only thicken fog.
        _zoneAmount = Mathf.Clamp(amount, 0f, 1f);
        _zoneDensityAdd = Mathf.Max(0f, densityAdd);
    }

    private static readonly Color DayTopSky = new(0.22f, 0.42f, 0.82f, 1f);
    private static readonly Color DayHorizonSky = new(0.78f, 0.86f, 0.95f, 1f);
    private static readonly Color DayGround = new(0.28f, 0.32f, 0.38f, 1f);
    private static readonly Color NightTopSky = new(0.05f, 0.08f, 0.18f, 1f);
    private static readonly Color NightHorizonSky = new(0.12f, 0.14f, 0.24f, 1f);
    private static readonly Color NightGround = new(0.05f, 0.05f, 0.09f, 1f);
    private static readonly Color DuskSunColor = new(1f, 0.55f, 0.35f, 1f);
    private static readonly Color NoonSunColor = new(1f, 0.96f, 0.88f, 1f);
    private static readonly Color MoonColor = new(0.62f, 0.72f, 0.95f, 1f);
    private static readonly Color BloodTint = new(0.55f, 0.08f, 0.08f, 1f);
    private static readonly Color DayFog = new(0.74f, 0.83f, 0.93f, 1f);
    private static readonly Color NightFog = new(0.1f, 0.11f, 0.19f, 1f);
    private static readonly Color UndergroundFog = new(0.03f, 0.02f, 0.02f, 1f);

    public static DayNightCycle Create(Node3D parent)
    {
        // The rig goes under the parent before Build so it is in the tree, while the lights and
        // environment are added as siblings under the same parent.
        var rig = new DayNightCycle();
        parent.AddChild(rig);
        rig.Build(parent);
        return rig;
    }

    private void Build(Node3D parent)
    {
        _sun = new DirectionalLight3D
        {
            ShadowEnabled = true,
            SkyMode = DirectionalLight3D.SkyModeEnum.LightAndSky,
            ShadowBlur = 1.4f,
            DirectionalShadowMode = DirectionalLight3D.ShadowMode.Parallel4Splits,
            DirectionalShadowMaxDistance = 140f,
            DirectionalShadowSplit1 = 0.08f,
            DirectionalShadowSplit2 = 0.2f,
            DirectionalShadowSplit3 = 0.5f,
        };
        // The moon casts no shadow and starts dark and hidden; only the sun carries the four-split
        // shadow up to 140 units.
        _moon = new DirectionalLight3D
        {
            ShadowEnabled = false,
            SkyMode = DirectionalLight3D.SkyModeEnum.LightAndSky,
            LightEnergy = 0.0f,
            Visible = false,
        };
        parent.AddChild(_sun);
        parent.AddChild(_moon);

        _sky = new ProceduralSkyMaterial
        {
            SkyTopColor = DayTopSky,
            SkyHorizonColor = DayHorizonSky,
            SkyCurve = 0.18f,
            SkyEnergyMultiplier = 1.1f,
            GroundBottomColor = DayGround,
            GroundHorizonColor = DayHorizonSky,
            SunAngleMax = 26f,
            SunCurve = 0.12f,
        };
        _envNode = new WorldEnvironment
        {
            Environment = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.Sky,
                Sky = new Sky { SkyMaterial = _sky },
                AmbientLightSource = Godot.Environment.AmbientSource.Sky,
                AmbientLightEnergy = 1.0f,
                ReflectedLightSource = Godot.Environment.ReflectionSource.Sky,
                FogEnabled = true,
                FogLightColor = DayFog,
                FogDensity = DayFogDensity,
                FogSunScatter = 0.4f,
                FogAerialPerspective = 0.6f,
                FogSkyAffect = 0.5f,
                TonemapMode = Godot.Environment.ToneMapper.Aces,
                TonemapExposure = 0.92f,
                GlowEnabled = true,
                GlowIntensity = 0.55f,
                GlowBloom = 0.05f,
                GlowHdrThreshold = 1.25f,
                SsaoEnabled = true,
                SsaoRadius = 1.1f,
                SsaoIntensity = 1.6f,
                SsaoPower = 1.4f,
                SsaoDetail = 0.4f,
                AdjustmentEnabled = true,
                AdjustmentContrast = 1.08f,
                AdjustmentSaturation = 1.16f,
                AdjustmentBrightness = 1.0f,
            },
        };
        parent.AddChild(_envNode);

        _lanternLight = new OmniLight3D
        {
            LightColor = new Color(1f, 0.78f, 0.48f, 1f),
            LightEnergy = 1.4f,
            OmniRange = 9f,
            Visible = false,
        };
        parent.AddChild(_lanternLight);
    }

    /// <summary>Server tells us where time should currently be.</summary>
    public void SyncTarget(double serverTime)
    {
        // Wraps into [0,1), so 1.25 and -0.75 both become 0.25 and midnight has no seam.
        _targetTime = Mathf.PosMod(serverTime, 1.0);
        // First sync, or a big jump (teleport / start-up): snap rather than slow-drift.
        if (Mathf.Abs(Mathf.PosMod(_targetTime - _currentTime + 0.5, 1.0) - 0.5) > 0.05)
            _currentTime = _targetTime;
    }

    public void SetLocalTimePreview(double t)
    {
        // Moves both current and target so no later drift pulls the preview back; a later
        // SyncTarget overrides it.
        _currentTime = Mathf.PosMod(t, 1.0);
        _targetTime = _currentTime;
    }

    public void SetBloodMoon(bool active) => _bloodMoon = active;
    public void SetUnderground(bool underground)
    {
        _underground = underground;
        // May run before Build has assigned the lantern; the flag is still stored for later use.
        if (_lanternLight != null)
            _lanternLight.Visible = underground;
    }

    /// <summary>
    /// With t mapped onto a full sine period, night begins a little past the zero crossing, so the
    /// -0.1 margin keeps dawn and dusk counted as day.
    /// </summary>
    public bool IsNight => Mathf.Sin(_currentTime * Mathf.Tau) < -0.1;

    /// <summary>
    /// Fraction of the remaining gap to the server's time closed per second. Gaps above 0.05 were
    /// already snapped by SyncTarget, so a drift lasts about a second and is never seen as a jump.
    /// </summary>
    private const double DriftRate = 3.0;
    private const float DayFogDensity = 0.0045f;

    /// <summary>
    /// Called every physics frame: drifts the shown time toward the server's, then lights the
    /// scene for it (or for the cave) and keeps the lantern at <paramref name="position"/>, the
    /// player's position under the same parent as the lights.
    /// </summary>
    public void Update(double delta, Vector3 position)
    {
        // The gap is taken the short way round the circle, so a drift never runs back across the
        // whole day at midnight.
        var gap = Mathf.PosMod(_targetTime - _currentTime + 0.5, 1.0) - 0.5;
        _currentTime = Mathf.PosMod(_currentTime + gap * Math.Min(1.0, delta * DriftRate), 1.0);

        // The lantern hangs just above head height; it only shows underground (SetUnderground).
        _lanternLight.Position = position + Vector3.Up * 2.2f;
        if (_underground)
        {
            ApplyUnderground();
            return;
        }

        // Sun height: +1 at noon (t = 0.25), 0 at dawn and dusk, -1 at midnight (t = 0.75).
        var angle = (float)(_currentTime * Mathf.Tau);
        var height = Mathf.Sin(angle);
        // 0 at night, 1 by day, blending across the band around the horizon.
        var day = Mathf.Clamp(height / (float)DawnDuskBand * 0.5f + 0.5f, 0f, 1f);
        // 1 with the sun on the horizon, 0 once it is a band's width above or below.
        var dusk = Mathf.Clamp(1f - Mathf.Abs(height) / (float)DawnDuskBand, 0f, 1f);
        var night = 1f - day;

        // The sun tilts down around the X axis with the time; the moon stands opposite it. Each
        // light is hidden once well below the horizon.
        _sun.Rotation = new Vector3(-angle, Mathf.DegToRad(-35f), 0f);
        _sun.Visible = height > -0.1f;
        _sun.LightEnergy = 1.25f * day;
        _sun.LightColor = DuskSunColor.Lerp(NoonSunColor, Mathf.Clamp(height / (float)DawnDuskBand, 0f, 1f));
        _moon.Rotation = new Vector3(-angle + Mathf.Pi, Mathf.DegToRad(-35f), 0f);
        _moon.Visible = height < 0.1f;
        _moon.LightEnergy = 0.35f * night;
        _moon.LightColor = _bloodMoon ? MoonColor.Lerp(BloodTint, 0.75f) : MoonColor;

        var top = NightTopSky.Lerp(DayTopSky, day);
        var horizon = NightHorizonSky.Lerp(DayHorizonSky, day).Lerp(DuskSunColor, dusk * 0.45f);
        var fog = NightFog.Lerp(DayFog, day).Lerp(DuskSunColor, dusk * 0.25f);
        if (_bloodMoon)
        {
            // The blood moon reddens only the night; by day its tint has faded to nothing.
            top = top.Lerp(BloodTint, night * 0.55f);
            horizon = horizon.Lerp(BloodTint, night * 0.65f);
            fog = fog.Lerp(BloodTint, night * 0.5f);
        }
        // The zone's fog colour takes over by the zone's amount, and its density adds on top.
        fog = fog.Lerp(_zoneFogTint, _zoneAmount);

        _sky.SkyTopColor = top;
        _sky.SkyHorizonColor = horizon;
        _sky.GroundBottomColor = NightGround.Lerp(DayGround, day);
        _sky.GroundHorizonColor = horizon;
        var env = _envNode.Environment;
        env.AmbientLightEnergy = Mathf.Lerp(0.3f, 1.0f, day);
        env.FogLightColor = fog;
        env.FogDensity = DayFogDensity + _zoneDensityAdd;
    }

    private void ApplyUnderground()
    {
        // Underground, both celestial lights are hidden and every sky and ground colour is set to
        // the fog colour, so ambient light, fog and sky all come out near black.
        _sun.Visible = false;
        _moon.Visible = false;
        var env = _envNode.Environment;
        env.AmbientLightEnergy = 0.42f;
        env.FogLightColor = UndergroundFog;
        // Denser than the 0.0045 surface fog, so distance fades out quickly in caves.
        env.FogDensity = 0.028f;
        _sky.SkyTopColor = UndergroundFog;
        _sky.SkyHorizonColor = UndergroundFog;
        _sky.GroundBottomColor = UndergroundFog;
        _sky.GroundHorizonColor = UndergroundFog;
    }
}

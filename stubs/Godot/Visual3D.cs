// Part of the plain stand-in for the Godot engine (GodotSharp 4.4 API, no drawing): the visual 3D
// nodes (mesh instances, labels, cameras, lights, particles), skeletons, animation players and the
// world environment. They hold what is set and give back what is asked; an AnimationPlayer
// advances its clip each frame and reports the end of a clip that does not loop.
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public class VisualInstance3D : Node3D
{
}

public class GeometryInstance3D : VisualInstance3D
{
    public enum ShadowCastingSetting : long { Off = 0, On = 1, DoubleSided = 2, ShadowsOnly = 3 }

    public ShadowCastingSetting CastShadow { get; set; } = ShadowCastingSetting.On;
    public Material MaterialOverride { get; set; }
    public float VisibilityRangeEnd { get; set; }
    public float VisibilityRangeEndMargin { get; set; }
}

/// <summary>Shows a mesh; per-surface override materials win over the mesh's own.</summary>
public class MeshInstance3D : GeometryInstance3D
{
    private Mesh _mesh;
    private readonly Dictionary<int, Material> _overrides = new();

    /// <summary>Changing the mesh drops overrides for surfaces it does not have.</summary>
    public Mesh Mesh
    {
        get => _mesh;
        set
        {
            _mesh = value;
            int count = value?.GetSurfaceCount() ?? 0;
            foreach (int s in _overrides.Keys.Where(k => k >= count).ToList()) _overrides.Remove(s);
        }
    }

    public NodePath Skeleton { get; set; } = new NodePath("..");

    public Material GetSurfaceOverrideMaterial(int surface) => _overrides.TryGetValue(surface, out Material m) ? m : null;

    public void SetSurfaceOverrideMaterial(int surface, Material material)
    {
        if (_mesh == null || surface < 0 || surface >= _mesh.GetSurfaceCount())
        {
            GD.PrintErr($"MeshInstance3D: surface {surface} out of range.");
            return;
        }
        if (material == null) _overrides.Remove(surface);
        else _overrides[surface] = material;
    }

    /// <summary>The material a surface is drawn with: the override material, the surface override, then the mesh's.</summary>
    public Material GetActiveMaterial(int surface) =>
        MaterialOverride ?? GetSurfaceOverrideMaterial(surface) ?? _mesh?.SurfaceGetMaterial(surface);
}

public class MultiMeshInstance3D : GeometryInstance3D
{
    public MultiMesh Multimesh { get; set; }
}

public class Label3D : GeometryInstance3D
{
    public string Text { get; set; } = "";
    public BaseMaterial3D.BillboardModeEnum Billboard { get; set; } = BaseMaterial3D.BillboardModeEnum.Disabled;
    public bool FixedSize { get; set; }
    public int FontSize { get; set; } = 32;
    public Color Modulate { get; set; } = new Color(1f, 1f, 1f, 1f);
    public bool NoDepthTest { get; set; }
    public int OutlineSize { get; set; } = 12;
}

public class Camera3D : Node3D
{
    /// <summary>
    /// This is only a flag in the stub, and setting it leaves other cameras unchanged. In Godot,
    /// making a camera current also clears Current on the camera that held it before, since each
    /// viewport has at most one current camera.
    /// </summary>
    public bool Current { get; set; }
    public float Far { get; set; } = 4000f;
    public float Fov { get; set; } = 75f;
}

public class Light3D : VisualInstance3D
{
    public Color LightColor { get; set; } = new Color(1f, 1f, 1f, 1f);
    public float LightEnergy { get; set; } = 1f;
    public bool ShadowEnabled { get; set; }
    public float ShadowBlur { get; set; } = 1f;
    public bool DistanceFadeEnabled { get; set; }
    public float DistanceFadeBegin { get; set; } = 40f;
    public float DistanceFadeLength { get; set; } = 10f;
}

public class DirectionalLight3D : Light3D
{
    public enum ShadowMode : long { Orthogonal = 0, Parallel2Splits = 1, Parallel4Splits = 2 }
    public enum SkyModeEnum : long { LightAndSky = 0, LightOnly = 1, SkyOnly = 2 }

    public float DirectionalShadowMaxDistance { get; set; } = 100f;
    public ShadowMode DirectionalShadowMode { get; set; } = ShadowMode.Parallel4Splits;
    public float DirectionalShadowSplit1 { get; set; } = 0.1f;
    public float DirectionalShadowSplit2 { get; set; } = 0.2f;
    public float DirectionalShadowSplit3 { get; set; } = 0.5f;
    public SkyModeEnum SkyMode { get; set; } = SkyModeEnum.LightAndSky;
}

public class OmniLight3D : Light3D
{
    public float OmniRange { get; set; } = 5f;
}

public class GpuParticles3D : GeometryInstance3D
{
    public int Amount { get; set; } = 8;
    public Mesh DrawPass1 { get; set; }
    public bool Emitting { get; set; } = true;
    public float Explosiveness { get; set; }
    public double Lifetime { get; set; } = 1.0;
    public bool LocalCoords { get; set; }
    public bool OneShot { get; set; }
    public Material ProcessMaterial { get; set; }
}

public class CpuParticles3D : GeometryInstance3D
{
    public enum EmissionShapeEnum : long { Point = 0, Sphere = 1, SphereSurface = 2, Box = 3, Points = 4, DirectedPoints = 5, Ring = 6 }

    public int Amount { get; set; } = 8;
    public Vector3 Direction { get; set; } = new Vector3(1f, 0f, 0f);
    public EmissionShapeEnum EmissionShape { get; set; } = EmissionShapeEnum.Point;
    public float EmissionSphereRadius { get; set; } = 1f;
    public Vector3 Gravity { get; set; } = new Vector3(0f, -9.8f, 0f);
    public float InitialVelocityMin { get; set; }
    public float InitialVelocityMax { get; set; }
    public double Lifetime { get; set; } = 1.0;
    public bool LocalCoords { get; set; }
    public Mesh Mesh { get; set; }
    public float ScaleAmountMin { get; set; } = 1f;
    public float ScaleAmountMax { get; set; } = 1f;
    public float Spread { get; set; } = 45f;
}

/// <summary>A bone hierarchy: names, parents and rest transforms (relative to the parent bone).</summary>
public class Skeleton3D : Node3D
{
    private sealed class Bone
    {
        public string Name;
        public int Parent = -1;
        public Transform3D Rest = Transform3D.Identity;
    }

    /// <summary>
    /// Nothing in this class adds bones, so this list always stays empty. As a result, FindBone
    /// always gives -1, and GetBoneGlobalRest always reports an out-of-range index and returns
    /// identity. A Godot skeleton instead holds the bones added to it or imported with its model.
    /// </summary>
    private readonly List<Bone> _bones = new();

    /// <summary>Index of the bone with that name, or -1.</summary>
    public int FindBone(string name) => _bones.FindIndex(b => b.Name == name);

    /// <summary>Rest transform in skeleton space: the rests of the bone and its ancestors combined.</summary>
    public Transform3D GetBoneGlobalRest(int boneIdx)
    {
        if (!Valid(boneIdx)) return Transform3D.Identity;
        Transform3D t = _bones[boneIdx].Rest;
        for (int p = _bones[boneIdx].Parent; p >= 0; p = _bones[p].Parent) t = _bones[p].Rest * t;
        return t;
    }

    private bool Valid(int boneIdx)
    {
        if (boneIdx >= 0 && boneIdx < _bones.Count) return true;
        GD.PrintErr($"Skeleton3D: bone index {boneIdx} out of range ({_bones.Count} bones).");
        return false;
    }
}

public class BoneAttachment3D : Node3D
{
    public string BoneName { get; set; } = "";
}

/// <summary>A clip: only its length and loop mode matter here (tracks are not evaluated).</summary>
public class Animation : Resource
{
    public enum LoopModeEnum : long { None = 0, Linear = 1, Pingpong = 2 }

    public float Length { get; set; } = 1f;
    public LoopModeEnum LoopMode { get; set; } = LoopModeEnum.None;
}

public class AnimationLibrary : Resource
{
    private readonly SortedDictionary<string, Animation> _animations = new(StringComparer.Ordinal);

    public Error AddAnimation(StringName name, Animation animation)
    {
        if (animation == null) return Error.InvalidParameter;
        _animations[name.ToString()] = animation;
        return Error.Ok;
    }

    public bool HasAnimation(StringName name) => _animations.ContainsKey(name.ToString());

    public Animation GetAnimation(StringName name) => _animations.TryGetValue(name.ToString(), out Animation a) ? a : null;

    internal IEnumerable<string> Names => _animations.Keys;
}

/// <summary>Holds animation libraries; clips are named "clip" (library "") or "library/clip".</summary>
public class AnimationMixer : Node
{
    public delegate void AnimationFinishedEventHandler(StringName animName);

    public new class SignalName : Node.SignalName
    {
        public static readonly StringName AnimationFinished = "animation_finished";
    }

    private readonly SortedDictionary<string, AnimationLibrary> _libraries = new(StringComparer.Ordinal);

    public event AnimationFinishedEventHandler AnimationFinished;

    public NodePath RootNode { get; set; } = new NodePath("..");

    public Error AddAnimationLibrary(StringName name, AnimationLibrary library)
    {
        string key = name?.ToString() ?? "";
        if (library == null) return Error.InvalidParameter;
        if (_libraries.ContainsKey(key)) return Error.AlreadyExists;
        _libraries[key] = library;
        return Error.Ok;
    }

    public bool HasAnimation(StringName name) => GetAnimation(name) != null;

    public Animation GetAnimation(StringName name)
    {
        string full = name?.ToString() ?? "";
        int slash = full.IndexOf('/');
        string lib = slash < 0 ? "" : full[..slash];
        string clip = slash < 0 ? full : full[(slash + 1)..];
        return _libraries.TryGetValue(lib, out AnimationLibrary l) ? l.GetAnimation(clip) : null;
    }

    /// <summary>Every clip of every library, sorted.</summary>
    public string[] GetAnimationList() => _libraries
        .SelectMany(l => l.Value.Names.Select(n => l.Key == "" ? n : l.Key + "/" + n))
        .OrderBy(n => n, StringComparer.Ordinal)
        .ToArray();

    protected override void RaiseSignal(string signal, Variant[] args)
    {
        if (signal == SignalName.AnimationFinished.ToString())
            AnimationFinished?.Invoke(args.Length > 0 ? args[0].AsStringName() : new StringName(""));
        else
            base.RaiseSignal(signal, args);
    }
}

/// <summary>
/// Plays one clip at a time: each frame its position moves by delta × speed; a clip that does
/// not loop stops at its end and raises <see cref="AnimationMixer.AnimationFinished"/>.
/// </summary>
public class AnimationPlayer : AnimationMixer
{
    private Animation _playing;
    private double _position;
    private float _customSpeed = 1f;

    public float SpeedScale { get; set; } = 1f;

    /// <summary>The clip being played, or "" when stopped.</summary>
    public string CurrentAnimation { get; private set; } = "";

    /// <summary>Plays <paramref name="name"/> (or resumes the current clip); blending is not modelled.</summary>
    public void Play(StringName name = null, double customBlend = -1, float customSpeed = 1, bool fromEnd = false)
    {
        string clip = name == null || name.ToString() == "" ? CurrentAnimation : name.ToString();
        Animation anim = GetAnimation(clip);
        if (anim == null)
        {
            GD.PrintErr($"AnimationPlayer: animation not found: {clip}");
            return;
        }
        bool resume = clip == CurrentAnimation && _playing != null;
        CurrentAnimation = clip;
        _playing = anim;
        _customSpeed = customSpeed;
        if (!resume) _position = fromEnd ? anim.Length : 0;
    }

    public void Seek(double seconds, bool update = false)
    {
        if (_playing != null) _position = Math.Clamp(seconds, 0, _playing.Length);
    }

    public void Stop(bool keepState = false)
    {
        _playing = null;
        CurrentAnimation = "";
        _position = 0;
    }

    public override void _Process(double delta)
    {
        if (_playing == null) return;
        _position += delta * SpeedScale * _customSpeed;
        float length = _playing.Length;
        if (_position < length && _position >= 0) return;
        if (_playing.LoopMode != Animation.LoopModeEnum.None && length > 0)
        {
            // Both loop modes wrap the position the same way here. For example, with length 2 and
            // a position of 2.5, the position becomes 0.5. A Pingpong clip therefore restarts from
            // the beginning in this stub, whereas Godot plays it backwards from the end.
            _position = ((_position % length) + length) % length;
            return;
        }
        string finished = CurrentAnimation;
        _position = Math.Clamp(_position, 0, length);
        _playing = null;
        EmitSignal(SignalName.AnimationFinished, new StringName(finished));
    }
}

public class Sky : Resource
{
    public Material SkyMaterial { get; set; }
}

/// <summary>Background, ambient light, fog, glow, SSAO and tone-mapping settings (held, not rendered).</summary>
public class Environment : Resource
{
    public enum AmbientSource : long { Bg = 0, Disabled = 1, Color = 2, Sky = 3 }
    public enum BGMode : long { ClearColor = 0, Color = 1, Sky = 2, Canvas = 3, Keep = 4, CameraFeed = 5 }
    public enum ReflectionSource : long { Bg = 0, Disabled = 1, Sky = 2 }
    public enum ToneMapper : long { Linear = 0, Reinhardt = 1, Filmic = 2, Aces = 3, Agx = 4 }

    public BGMode BackgroundMode { get; set; } = BGMode.ClearColor;
    public Color BackgroundColor { get; set; } = new Color(0f, 0f, 0f, 1f);
    public Sky Sky { get; set; }
    public AmbientSource AmbientLightSource { get; set; } = AmbientSource.Bg;
    public Color AmbientLightColor { get; set; } = new Color(0f, 0f, 0f, 1f);
    public float AmbientLightEnergy { get; set; } = 1f;
    public ReflectionSource ReflectedLightSource { get; set; } = ReflectionSource.Bg;
    public ToneMapper TonemapMode { get; set; } = ToneMapper.Linear;
    public float TonemapExposure { get; set; } = 1f;
    public bool FogEnabled { get; set; }
    public Color FogLightColor { get; set; } = new Color(0.518f, 0.553f, 0.608f, 1f);
    public float FogDensity { get; set; } = 0.01f;
    public float FogSunScatter { get; set; }
    public float FogAerialPerspective { get; set; }
    public float FogSkyAffect { get; set; } = 1f;
    public bool GlowEnabled { get; set; }
    public float GlowIntensity { get; set; } = 0.8f;
    public float GlowBloom { get; set; }
    public float GlowHdrThreshold { get; set; } = 1f;
    public bool SsaoEnabled { get; set; }
    public float SsaoRadius { get; set; } = 1f;
    public float SsaoIntensity { get; set; } = 2f;
    public float SsaoPower { get; set; } = 1.5f;
    public float SsaoDetail { get; set; } = 0.5f;
    public bool AdjustmentEnabled { get; set; }
    public float AdjustmentBrightness { get; set; } = 1f;
    public float AdjustmentContrast { get; set; } = 1f;
    public float AdjustmentSaturation { get; set; } = 1f;
}

public class WorldEnvironment : Node
{
    public Environment Environment { get; set; }
}

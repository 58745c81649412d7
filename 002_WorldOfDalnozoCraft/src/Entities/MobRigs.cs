/*
 * Turns a mob type name into a rigged, tinted Godot model by looking up its Profile in the static
 * All registry and building everything from that profile. Create loads the body scene, tints it,
 * recolours eye surfaces and fades translucent kinds, then attaches a SkeletalRig and sets its run
 * clip, attack pool and walk reference speed. Glowing eyes and held props are added only when the
 * rig exposes a skeleton. An aura light and particle effect follow on the model root. The soft
 * mist sprite is cached statically and shared by every model built here.
 */
using System.Collections.Generic;
using Godot;

namespace WorldOfDalnozoCraft.Entities;

/// <summary>
/// Builds skeletal visuals for the simulation's mobs from packed character models: each
/// kind gets a registered look (body model, palette tint, danger-tell eyes on the head bone, a held
/// weapon/tool and class-appropriate animation set).
/// </summary>
public static class MobRigs
{
    private const string Dir = "res://assets/models/quaternius/mobs/";
    private const string PropsDir = "res://assets/models/quaternius/props/";

    // Attack clip pools per weapon kind (SkeletalRig picks a different one each swing).
    private static readonly string[] Swing = { "Sword_Regular_A", "Sword_Regular_B", "Melee_Hook" };
    /// <summary>
    /// Heavy is the pool given to the larger or boss-like kinds in All, while Claw goes with the
    /// zombie-style idle and walk clips.
    /// </summary>
    private static readonly string[] Heavy = { "Sword_Heavy_Combo", "Sword_Regular_C", "Melee_Hook" };
    private static readonly string[] Claw = { "Zombie_Scratch", "Punch_Cross", "Punch_Jab" };
    private static readonly string[] Brawl = { "Punch_Cross", "Melee_Hook", "Punch_Jab" };

    /// <summary>
    /// The first ten positional values are required and the rest are named with defaults. Run is
    /// passed as null! for kinds with no run clip, and that null goes straight into rig.RunClip.
    /// Height positions the aura light and the particle emitter at half its value.
    /// </summary>
    public sealed record Profile(
        string Body,               // character glb base name
        Color Tint, float TintStrength,
        float Scale,
        Color Eye,                 // danger-tell eye colour (emissive)
        float EyeEnergy,
        string Idle, string Move, string Run,      // animation layer clips
        string[] Attack,           // swing pool (random per attack)
        string? Weapon = null, float WeaponScale = 1f,   // prop held in the right hand
        string? Shield = null,                           // prop strapped to the left forearm
        bool Embers = false,       // rising embers
        bool Mist = false,         // drifting mist wisps
        Color? Glow = null, float GlowEnergy = 1.6f,     // aura light
        float Alpha = 1f,          // overall opacity
        float Height = 1.8f,       // world height (sizes the aura)
        float Bright = 1f);        // palette tint brightness boost

    /// <summary>
    /// Keys are the mob type strings that Create and Has look up, compared with the default
    /// case-sensitive string comparer. For example, goblin uses the Puglin body with a green tint
    /// at strength 0.7, yellow eyes at energy 2.5, and a height of 1.2.
    /// </summary>
    public static readonly Dictionary<string, Profile> All = new()
    {
        ["goblin"] = new("Puglin", C(110, 154, 58), 0.7f, 1.35f, C(255, 210, 32), 2.5f, "Idle", "Jog_Fwd", "Sprint", Swing, Height: 1.2f, Bright: 1.3f),
        ["bandit"] = new("Orc_Female", C(138, 106, 80), 0.55f, 0.95f, C(255, 170, 48), 1.8f, "Idle", "Walk", "Jog_Fwd", Swing, "Sword_Bronze", Bright: 1.4f),
        ["field_raider"] = new("Orc_Male", C(138, 120, 74), 0.55f, 0.92f, C(255, 204, 48), 2.0f, "Idle", "Walk", "Jog_Fwd", Swing, "Axe_Bronze", Bright: 1.5f),
        ["skeleton"] = new("Orc_Male", C(214, 210, 194), 1.0f, 0.95f, C(64, 232, 255), 3.2f, "Zombie_Idle", "Zombie_Walk_Fwd", null!, Claw, "Sword_Bronze", Mist: true, Bright: 1.7f),
        ["orc_brute"] = new("Orc_Male", C(92, 120, 48), 0.45f, 1.10f, C(255, 64, 32), 3.0f, "Idle", "Walk", "Jog_Fwd", Heavy, "Axe_Bronze", 1.5f, Bright: 1.4f),
        ["dark_knight"] = new("Orc_Male", C(52, 56, 76), 0.9f, 1.05f, C(255, 48, 64), 3.4f, "Sword_Idle", "Walk_Formal", "Jog_Fwd", Heavy, "Sword_Bronze", 1.35f, Shield: "Shield_Wooden", Glow: C(255, 32, 48), GlowEnergy: 0.8f, Bright: 1.6f),
        // Frost troll uses the muscular male (chibis are too small/cute for bosses).
        ["frost_troll"] = new("Orc_Male", C(138, 200, 232), 1.0f, 1.15f, C(176, 255, 255), 3.4f, "Idle", "Walk", "Jog_Fwd", Brawl, Mist: true, Glow: C(128, 216, 255), GlowEnergy: 1.4f, Height: 1.8f, Bright: 2.2f),
        ["stone_golem"] = new("Orc_Male", C(112, 116, 124), 1.0f, 1.30f, C(255, 144, 48), 4.0f, "Idle", "Walk", null!, Heavy, Glow: C(255, 128, 32), GlowEnergy: 1.2f, Bright: 1.9f),
        ["ember_reaver"] = new("Imp", C(176, 48, 24), 0.65f, 1.35f, C(255, 128, 16), 4.0f, "Idle", "Walk", "Sprint", Swing, Embers: true, Glow: C(255, 96, 16), GlowEnergy: 1.8f, Height: 1.7f),
        ["deep_shade"] = new("Imp", C(48, 32, 72), 0.9f, 1.25f, C(192, 96, 255), 4.0f, "Zombie_Idle", "Zombie_Walk_Fwd", "Jog_Fwd", Claw, Alpha: 0.88f, Mist: true, Glow: C(160, 64, 255), GlowEnergy: 1.4f, Height: 1.7f),
        ["wraith"] = new("Imp", C(122, 144, 200), 0.85f, 1.25f, C(160, 224, 255), 4.0f, "Zombie_Idle", "Zombie_Walk_Fwd", "Jog_Fwd", Claw, Alpha: 0.7f, Mist: true, Glow: C(128, 192, 255), GlowEnergy: 1.5f, Height: 1.7f),
        ["troll_boss"] = new("Orc_Male", C(112, 64, 136), 1.0f, 1.20f, C(255, 112, 32), 4.5f, "Idle", "Walk", null!, Heavy, "Axe_Bronze", 2.0f, Glow: C(176, 64, 255), GlowEnergy: 1.4f, Bright: 1.9f),
        ["magma_titan"] = new("Imp", C(144, 36, 16), 0.8f, 1.50f, C(255, 192, 48), 5.0f, "Idle", "Walk", null!, Heavy, Embers: true, Glow: C(255, 112, 16), GlowEnergy: 3.2f, Height: 1.7f),
        ["harvest_reaper"] = new("Orc_Male", C(40, 42, 28), 0.95f, 1.20f, C(176, 255, 64), 5.0f, "Zombie_Idle", "Zombie_Walk_Fwd", null!, Heavy, "Axe_Bronze", 2.2f, Mist: true, Glow: C(160, 255, 48), GlowEnergy: 1.8f, Bright: 1.5f),
        ["duskmourne"] = new("Imp", C(74, 32, 102), 0.85f, 1.55f, C(224, 96, 255), 5.0f, "Idle", "Walk", null!, Heavy, Mist: true, Glow: C(208, 64, 255), GlowEnergy: 3.0f, Height: 1.7f),
    };

    /// <summary>
    /// Rig is typed nullable, but Create only returns a Built after the rig attach has succeeded.
    /// </summary>
    public sealed record Built(Node3D Model, SkeletalRig? Rig, Profile Profile);

    /// <summary>
    /// Channels are cast to byte, so only the 0–255 range is meaningful. Alpha is always fully
    /// opaque.
    /// </summary>
    private static Color C(int r, int g, int b) =>
        Color.Color8((byte)r, (byte)g, (byte)b, 255);

    public static bool Has(string mobType) => All.ContainsKey(mobType);

    /// <summary>Builds the rigged visual for a registered mob kind; null if the body model is missing.</summary>
    public static Built? Create(string mobType, bool elite)
    {
        // An unknown type returns null before any asset is loaded.
        if (!All.TryGetValue(mobType, out Profile? profile))
        {
            return null;
        }
        // A missing body scene also yields null, so callers must handle null for both reasons.
        PackedScene? scene = GD.Load<PackedScene>(Dir + profile.Body + ".glb");
        if (scene == null)
        {
            return null;
        }
        Node3D model = scene.Instantiate<Node3D>();
        // The tint is scaled by Bright and alpha is forced to 1. For goblin, 110/255 × 1.3 ≈ 0.56
        // red, 0.79 green and 0.30 blue. For skeleton, red becomes 214/255 × 1.7 ≈ 1.43, so
        // channels can exceed 1.
        MaterialTint.Apply(model, new Color(profile.Tint.R * profile.Bright, profile.Tint.G * profile.Bright, profile.Tint.B * profile.Bright, 1f), elite, profile.TintStrength);
        MenaceMaterials(model, profile);
        // If no rig can be attached, the already instantiated model is queued for freeing so it
        // does not linger as an orphan node.
        SkeletalRig? rig = SkeletalRig.Attach(model, profile.Idle, profile.Move);
        if (rig == null)
        {
            model.QueueFree();
            return null;
        }
        rig.RunClip = profile.Run;
        rig.AttackClips = profile.Attack;
        // Zombie-style move clips get a slower reference speed. Skeleton's "Zombie_Walk_Fwd" gives
        // 0.9, while bandit's "Walk" gives 1.5.
        rig.WalkRefSpeed = profile.Move.StartsWith("Zombie") ? 0.9f : 1.5f;
        if (rig.Skeleton != null)
        {
            // Head height multiplier is fixed at 1 here; other callers of AddDreadEyes may pass
            // their own.
            AddDreadEyes(rig.Skeleton, profile.Eye, profile.EyeEnergy, profile.Height, 1f);
            if (profile.Weapon != null)
            {
                // The weapon goes on the right hand bone at the profile's WeaponScale, for example
                // 2.0 for troll_boss's axe.
                AttachProp(rig.Skeleton, "hand_r", profile.Weapon, profile.WeaponScale);
            }
            if (profile.Shield != null)
            {
                // The shield goes on the left lower arm at fixed scale 1; in All, only dark_knight
                // sets a shield.
                AttachProp(rig.Skeleton, "lowerarm_l", profile.Shield, 1f, shield: true);
            }
        }
        // Atmosphere hangs off the model root rather than the skeleton, so it is added even when
        // the rig has no skeleton.
        AddAtmosphere(model, profile);
        return new Built(model, rig, profile);
    }

    /// <summary>
    /// Eye meshes glow in the profile's danger colour; other parts fade for translucent mobs.
    /// </summary>
    private static void MenaceMaterials(Node3D model, Profile p)
    {
        // The search is recursive and includes nodes not owned by the scene root. An eye mesh is
        // recognised only by a case-sensitive "Eyes" in the node name.
        foreach (MeshInstance3D mesh in model.FindChildren("*", "MeshInstance3D", true, false))
        {
            bool eye = mesh.Name.ToString().Contains("Eyes");
            for (int i = 0; i < mesh.Mesh.GetSurfaceCount(); i++)
            {
                // Only surfaces that already carry a BaseMaterial3D override are changed; any
                // other surface keeps its look.
                if (mesh.GetSurfaceOverrideMaterial(i) is BaseMaterial3D mat)
                {
                    if (eye)
                    {
                        mat.AlbedoColor = p.Eye;
                        mat.EmissionEnabled = true;
                        mat.Emission = p.Eye;
                        // Mesh eyes are scaled to 60% of the energy, so the added dread eye spheres
                        // stay the brighter tell.
                        mat.EmissionEnergyMultiplier = p.EyeEnergy * 0.6f;
                    }
                    else if (p.Alpha < 1f)
                    {
                        // Alpha blending is switched on only for kinds with Alpha below 1. Wraith
                        // keeps each surface's RGB and sets alpha to 0.7, while eye surfaces in
                        // that branch stay opaque.
                        mat.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
                        mat.AlbedoColor = new Color(mat.AlbedoColor, p.Alpha);
                    }
                }
            }
        }
    }

    /// <summary>Small glowing eyes parented to the head bone's global rest position.</summary>
    public static void AddDreadEyes(Skeleton3D skeleton, Color eye, float energy, float height, float headHeightMul = 1f, bool light = true)
    {
        // Without a bone named exactly "Head", neither the eye spheres nor the light are created.
        int headBone = skeleton.FindBone("Head");
        if (headBone < 0)
        {
            return;
        }
        // The global rest pose is used, not the animated pose, so offsets are measured from the
        // head's bind position.
        Transform3D bonePose = skeleton.GetBoneGlobalRest(headBone);
        BoneAttachment3D attach = new() { BoneName = "Head", Name = "DreadEyes" };
        skeleton.AddChild(attach);
        StandardMaterial3D gem = new()
        {
            AlbedoColor = eye,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            EmissionEnabled = true,
            Emission = eye,
            EmissionEnergyMultiplier = energy,
        };
        // Two spheres are placed, mirrored 0.042 to each side of the head origin, 0.085 ×
        // headHeightMul up and 0.088 forward. Both share the single gem material.
        foreach (float side in new[] { -1f, 1f })
        {
            Vector3 skeletonSpot = bonePose.Origin
                + new Vector3(side * 0.042f, 0.085f * headHeightMul, 0.088f);
            MeshInstance3D eyeMesh = new()
            {
                Mesh = new SphereMesh { Radius = 0.026f, Height = 0.036f, RadialSegments = 8, Rings = 4 },
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                MaterialOverride = gem,
                // Parent sits at the bone rest, so the desired spot is converted into parent-local space.
                Position = bonePose.AffineInverse() * skeletonSpot,
            };
            attach.AddChild(eyeMesh);
        }
        if (light)
        {
            // Light lives on the bone attachment so it follows animation; its energy is capped.
            OmniLight3D glow = new()
            {
                LightColor = eye,
                LightEnergy = Mathf.Min(energy * 0.35f, 2.2f),
                OmniRange = 3.2f,
                ShadowEnabled = false,
                Position = bonePose.AffineInverse()
                    * (bonePose.Origin + new Vector3(0f, 0.10f, 0.20f)),
            };
            attach.AddChild(glow);
        }
    }

    private static void AttachProp(Skeleton3D skeleton, string bone, string prop, float scale, bool shield = false)
    {
        // A missing prop scene or bone returns silently, leaving the mob without that prop.
        PackedScene? scene = GD.Load<PackedScene>(PropsDir + prop + ".gltf");
        if (scene == null || skeleton.FindBone(bone) < 0)
        {
            return;
        }
        // Each prop gets its own attachment named "Held_" plus the prop name, for example
        // Held_Axe_Bronze.
        BoneAttachment3D attach = new() { BoneName = bone, Name = "Held_" + prop };
        skeleton.AddChild(attach);
        Node3D instance = scene.Instantiate<Node3D>();
        instance.Scale = Vector3.One * scale;
        // Weapons run along the bone's local Y (pommel→tip); shields lie flat across the forearm.
        instance.Position = shield ? new Vector3(0.02f, 0.18f, 0.04f) : new Vector3(0f, 0.02f, 0.02f);
        instance.RotationDegrees = shield ? new Vector3(0f, 90f, 90f) : new Vector3(0f, 0f, 0f);
        attach.AddChild(instance);
    }

    /// <summary>
    /// Shared by every mist effect and created only on first use.
    /// </summary>
    private static Texture2D? _puff;

    /// <summary>
    /// Radial fill from the centre to the right edge fades alpha from 0.9 at the centre to 0.3 at
    /// 55% of the radius and 0 at the rim, giving a soft round sprite.
    /// </summary>
    private static Texture2D Puff => _puff ??= new GradientTexture2D
    {
        Width = 64,
        Height = 64,
        Fill = GradientTexture2D.FillEnum.Radial,
        FillFrom = new Vector2(0.5f, 0.5f),
        FillTo = new Vector2(1f, 0.5f),
        Gradient = new Gradient
        {
            Offsets = new[] { 0f, 0.55f, 1f },
            Colors = new[] { new Color(1f, 1f, 1f, 0.9f), new Color(1f, 1f, 1f, 0.3f), new Color(1f, 1f, 1f, 0f) },
        },
    };

    /// <summary>Ambient menace around the model: a glow light and/or a CpuParticles visual.</summary>
    private static void AddAtmosphere(Node3D model, Profile p)
    {
        // Aura energy is 0.55 × GlowEnergy at half the model's height and 0.35 forward. For
        // magma_titan this is 1.76 energy at y 0.85.
        if (p.Glow != null)
        {
            Color glow = p.Glow.Value;
            model.AddChild(new OmniLight3D
            {
                Name = "Aura",
                LightColor = glow,
                LightEnergy = 0.55f * p.GlowEnergy,
                OmniRange = 4.5f,
                ShadowEnabled = false,
                Position = new Vector3(0f, p.Height * 0.5f, 0.35f),
            });
        }
        // Kinds with neither embers nor mist stop here with at most the aura light.
        if (!p.Embers && !p.Mist)
        {
            return;
        }
        // Embers always use a fixed orange. Mist uses the glow colour, or a pale grey-blue when
        // there is none. If both flags were set, embers would win.
        Color c = p.Embers ? new Color(1.00f, 0.56f, 0.19f) : (p.Glow ?? C(176, 176, 208));
        // Embers are opaque, emissive and additively blended. Mist is unlit, textured with Puff,
        // mix-blended and 28% opaque.
        StandardMaterial3D material = new()
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            AlbedoColor = p.Embers ? c : new Color(c, 0.28f),
            AlbedoTexture = p.Embers ? null : Puff,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = p.Embers ? BaseMaterial3D.BlendModeEnum.Add : BaseMaterial3D.BlendModeEnum.Mix,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
            NoDepthTest = false,
            EmissionEnabled = p.Embers,
            Emission = c,
            EmissionEnergyMultiplier = 2f,
        };
        // Embers use tiny low-poly spheres; mist uses 0.9-unit camera-facing quads.
        Mesh mesh = p.Embers
            ? new SphereMesh { Radius = 0.025f, Height = 0.05f, RadialSegments = 6, Rings = 3, Material = material }
            : new QuadMesh { Size = new Vector2(0.9f, 0.9f), Material = material };
        // Particles spawn in a 0.4 radius sphere at half height, head upward within 25°, and are
        // pushed up by positive gravity. Embers use 22 particles at 1.6 s, mist 12 at 2.6 s. With
        // LocalCoords off, emitted particles stay in world space and trail behind a moving mob.
        model.AddChild(new CpuParticles3D
        {
            Name = "Atmosphere",
            Amount = p.Embers ? 22 : 12,
            Lifetime = p.Embers ? 1.6 : 2.6,
            Mesh = mesh,
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = 0.4f,
            Direction = Vector3.Up,
            Spread = 25f,
            Gravity = new Vector3(0f, p.Embers ? 0.9f : 0.25f, 0f),
            InitialVelocityMin = 0.1f,
            InitialVelocityMax = p.Embers ? 0.8f : 0.3f,
            ScaleAmountMin = 0.6f,
            ScaleAmountMax = 1.3f,
            Position = new Vector3(0f, p.Height * 0.5f, 0f),
            LocalCoords = false,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        });
    }
}

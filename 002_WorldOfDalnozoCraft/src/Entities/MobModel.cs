using Godot;

namespace WorldOfDalnozoCraft.Entities;

// GLB creature bodies for mobs, with a skeletal rig attached where the
// asset has one.
public static class MobModel
{
    private const string HumanoidRigPath = "res://assets/models/mobs/zombie_humanoid.glb";
    private const string QuadrupedRigPath = "res://assets/models/mobs/wolf_quadruped.glb";
    private const string ArachnidRigPath = "res://assets/models/mobs/spider_arachnid.glb";

    /// <summary>
    /// Convenience overload for callers that don't need the rig; it discards the rig and returns
    /// the same model or null.
    /// </summary>
    public static Node3D? Create(string shape, Color tint, bool elite)
    {
        return Create(shape, tint, elite, out _);
    }

    // Colour identifies the variant, and the creature rig comes out alongside
    // the model.
    public static Node3D? Create(string shape, Color tint, bool elite, out SkeletalRig? creatureRig)
    {
        // Set before any early return so a missing asset or an unrigged shape leaves the rig null.
        creatureRig = null;
        // Quadruped and arachnid shapes have their own body; anything else
        // uses the humanoid one.
        string path = shape switch
        {
            "quadruped" => QuadrupedRigPath,
            "arachnid" => ArachnidRigPath,
            _ => HumanoidRigPath,
        };
        var scene = GD.Load<PackedScene>(path);
        // A null return means the asset failed to load; no rig is attached in that case.
        if (scene is null) { GD.PushWarning($"MobModel: '{path}' not found, caller should fall back to a procedural shape."); return null; }
        var model = scene.Instantiate<Node3D>();
        MaterialTint.Apply(model, tint, elite, 0.6f);
        // Only quadruped and arachnid get a configured rig; every other shape, humanoid included,
        // returns with the rig null.
        switch (shape)
        {
            case "quadruped":
                // Idle+Walk as base clips; Gallop is played through the rig's
                // RunClip above the run threshold.
                creatureRig = SkeletalRig.AttachExisting(model, "Idle", "Walk");
                // AttachExisting can return null, so clip settings are applied only when a rig was
                // attached.
                if (creatureRig is not null)
                {
                    // Above RunThreshold of 2.6 the Gallop clip replaces Walk, while WalkRefSpeed
                    // 1.6 scales walk playback.
                    creatureRig.RunClip = "Gallop";
                    creatureRig.RunThreshold = 2.6f;
                    creatureRig.WalkRefSpeed = 1.6f;
                    creatureRig.AttackClips = new[] { "Attack" };
                    creatureRig.HitClip = "Idle_HitReact_Left";
                    creatureRig.DeathClip = "Death";
                    creatureRig.DeathSpeed = 1.0f;
                }
                break;
            case "arachnid":
                creatureRig = SkeletalRig.AttachExisting(model, "Spider_Idle", "Spider_Walk");
                if (creatureRig is not null)
                {
                    creatureRig.WalkRefSpeed = 1.8f;
                    creatureRig.AttackClips = new[] { "Spider_Attack" };
                    // Spider_Jump serves as the hit reaction.
                    creatureRig.HitClip = "Spider_Jump";
                    creatureRig.DeathClip = "Spider_Death";
                    creatureRig.DeathSpeed = 1.0f;
                }
                break;
        }
        return model;
    }

    // A small glowing light in the mob's eye colour.
    public static void AddEyeGlow(Node3D model, MobVisual visual, string mobType)
    {
        // The mobType parameter plays no part in the light.
        var eyeGlow = new OmniLight3D
        {
            LightColor = visual.Eyes,
            LightEnergy = 0.7f,
            OmniRange = 2.4f,
            ShadowEnabled = false,
            Position = new Vector3(0f, 0.55f, 0.2f),
        };
        model.AddChild(eyeGlow);
    }

}

using System.Collections.Generic;
using Godot;
using WorldOfDalnozoCraft.Entities;

namespace WorldOfDalnozoCraft.World;

/// <summary>NPCs built from a human Quaternius base rig dressed in an
/// outfit, idling on a named animation clip.</summary>
public static class NpcRigs
{
    // One base rig per sex.
    private const string HeroMale = "res://assets/models/characters/Superhero_Male_FullBody.gltf";
    private const string HeroFemale = "res://assets/models/characters/Superhero_Female_FullBody.gltf";
    private const string OutfitDir = "res://assets/models/quaternius/npcs/";
    private const string PropsDir = "res://assets/models/quaternius/props/";

    /// <summary>How a named NPC looks.</summary>
    public sealed record Look(bool Female, string Outfit, Color Tint, string Idle,
        string? HeldProp = null, string HeldBone = "hand_r",
        float Bright = 1f, int HairStyle = 0);

    /// <summary>Hand-dressed casting: every named figure's sex, outfit, idle,
    /// colour and held prop.</summary>
    public static readonly Dictionary<string, Look> Cast = new()
    {
        ["elder_miriam"] = new Look(true, "Peasant", C(154, 122, 200), "Idle_Talking", "Scroll_1", Bright: 1.3f),
        ["mason_aldric"] = new Look(false, "Peasant", C(176, 138, 96), "Idle_FoldArms", Bright: 1.2f),
        ["brother_ossian"] = new Look(false, "Peasant", C(200, 196, 184), "Idle_Rail", Bright: 1.3f),
        ["warden_ignis"] = new Look(false, "Ranger", C(208, 96, 64), "Idle_Torch", Bright: 1.2f),
        ["old_tomas"] = new Look(false, "Peasant", C(138, 160, 88), "Idle_Talking", Bright: 1.3f),
        ["seer_yorath"] = new Look(false, "Ranger", C(128, 88, 184), "Idle_Lantern", Bright: 1.4f),
        ["grimbold"] = new Look(false, "Peasant", C(184, 128, 64), "Idle_Talking", "Pouch_Large", "hand_l", 1.2f),
        ["brynhild"] = new Look(true, "Ranger", C(80, 128, 176), "Idle_Rail", "Pouch_Large", "hand_l", 1.3f),
        ["kessa"] = new Look(true, "Peasant", C(192, 80, 56), "Idle_Talking", "Pouch_Large", "hand_l", 1.3f),
        ["petra"] = new Look(true, "Peasant", C(112, 168, 80), "Idle_FoldArms", "Pouch_Large", "hand_l", 1.3f),
        ["doran"] = new Look(false, "Ranger", C(96, 120, 88), "Idle_Lantern", "Pouch_Large", "hand_l", 1.3f),
    };

    private static readonly Color[] HairColors =
    {
        Color.Color8(42, 28, 18), Color.Color8(90, 56, 32), Color.Color8(138, 90, 42),
        Color.Color8(200, 160, 80), Color.Color8(184, 184, 184), Color.Color8(154, 58, 34),
    };

    public static Look? LookFor(string id) => Cast.TryGetValue(id, out var look) ? look : null;

    /// <summary>The built NPC: the figure and its rig.</summary>
    public sealed record Built(Node3D Model, SkeletalRig Rig);

    /// <summary>Dresses and rigs one NPC, or null if an asset is missing.</summary>
    public static Built? Create(Look look)
    {
        // Both scenes are loaded before anything is instantiated, so a missing asset returns null
        // without leaving nodes to free.
        var baseScene = GD.Load<PackedScene>(look.Female ? HeroFemale : HeroMale);
        var outfitScene = GD.Load<PackedScene>(OutfitDir + (look.Female ? "Female" : "Male") + "_" + look.Outfit + ".gltf");
        if (baseScene == null || outfitScene == null) return null;
        var body = baseScene.Instantiate<Node3D>();
        // Without a skeleton there is nothing to dress or animate, so the body is freed rather
        // than leaked.
        if (body.FindChild("Skeleton3D", true, false) is not Skeleton3D skeleton) { body.QueueFree(); return null; }
        var outfit = outfitScene.Instantiate<Node3D>();
        // An outfit without a skeleton adds nothing, but it is still freed below.
        if (outfit.FindChild("Skeleton3D", true, false) is Skeleton3D outfitSkeleton)
        {
            // The outfit is dyed to the figure's tint, scaled by its brightness.
            var tint = new Color(look.Tint.R * look.Bright, look.Tint.G * look.Bright,
                look.Tint.B * look.Bright, 1f);
            MaterialTint.Apply(outfitSkeleton, tint, false, 0.55f);
            // The outfit's parts ride the base rig's skeleton.
            foreach (var child in outfitSkeleton.GetChildren())
                if (child is MeshInstance3D part)
                {
                    // A node can have only one parent, so the part is detached before it is
                    // re-added. GetChildren returns a copy, so removing parts inside the loop is
                    // fine.
                    outfitSkeleton.RemoveChild(part);
                    // The owner must be an ancestor, and the old owner no longer is.
                    part.Owner = null;
                    skeleton.AddChild(part);
                    // This points the mesh at its new parent, the base skeleton, so it deforms
                    // with the body's bones.
                    part.Skeleton = new NodePath("..");
                }
        }
        // Its useful meshes have already moved out, so freeing it drops only the empty shell.
        outfit.QueueFree();
        // Rangers get no extra hair.
        if (look.Outfit != "Ranger") GiveHair(skeleton, look);
        // The idle clip fills both clip arguments. If rigging fails, the whole dressed body,
        // including the moved meshes, is freed.
        var rig = SkeletalRig.Attach(body, look.Idle, look.Idle);
        if (rig == null) { body.QueueFree(); return null; }
        // This runs only after rigging succeeds, so a failed NPC never gets a prop.
        if (look.HeldProp != null) Hold(skeleton, look.HeldBone, look.HeldProp);
        return new Built(body, rig);
    }

    // The hair comes off the matching elf model and is moved onto the base rig.
    private static void GiveHair(Skeleton3D skeleton, Look look)
    {
        var elfScene = GD.Load<PackedScene>("res://assets/models/quaternius/mobs/Elf_"
            + (look.Female ? "Female" : "Male") + ".glb");
        if (elfScene == null) return;
        var elf = elfScene.Instantiate<Node3D>();
        if (elf.FindChild("*Hair*", true, false) is not MeshInstance3D hair) { elf.QueueFree(); return; }
        // The hair colour comes from the hair style, or else from the tint, so
        // equal looks draw alike.
        int pick = (look.HairStyle != 0 ? look.HairStyle : (int)(look.Tint.R * 255 + look.Tint.G * 131))
            % HairColors.Length;
        // The tint is applied while the hair is still under its elf parent.
        MaterialTint.Apply(hair.GetParent(), HairColors[pick], false, 0.8f);
        hair.GetParent().RemoveChild(hair);
        hair.Owner = null;
        skeleton.AddChild(hair);
        hair.Skeleton = new NodePath("..");
        elf.QueueFree();
    }

    /// <summary>Attaches a prop's model to the named bone.</summary>
    private static void Hold(Skeleton3D skeleton, string bone, string prop)
    {
        var scene = GD.Load<PackedScene>(PropsDir + prop + ".gltf");
        // FindBone returns -1 for an unknown bone, so a bad bone name or a missing prop is skipped
        // silently.
        if (scene == null || skeleton.FindBone(bone) < 0) return;
        var attach = new BoneAttachment3D { BoneName = bone, Name = "Held_" + prop };
        skeleton.AddChild(attach);
        var mesh = scene.Instantiate<Node3D>();
        // Offset in the bone's space, nudging the prop up and forward within the hand.
        mesh.Position = new Vector3(0, 0.06f, 0.02f);
        mesh.RotationDegrees = new Vector3(0, 0, 0);
        attach.AddChild(mesh);
    }

    /// <summary>
    /// The byte casts wrap values outside 0–255 instead of clamping them.
    /// </summary>
    private static Color C(int r, int g, int b) => Color.Color8((byte)r, (byte)g, (byte)b);
}

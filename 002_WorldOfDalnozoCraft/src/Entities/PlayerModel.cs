using Godot;
using WorldOfDalnozoCraft.Systems;

namespace WorldOfDalnozoCraft.Entities;

/// <summary>
/// Builds the visual body for a character.
///
/// Loads the shared hero rig, tints it between the avatar color and the class color,
/// and attaches the animator, cape and gear props. While the rig is missing the
/// character falls back to a capsule.
/// </summary>
public static class PlayerModel
{
    private const string RigPath = "res://assets/models/characters/Superhero_Male_FullBody.gltf";

    /// <summary>
    /// classTint runs from 0 to 1: 0 keeps the avatar color, 1 uses the class color, and the
    /// default 0.5 mixes them evenly.
    /// </summary>
    public static Node3D Create(string? classId, string avatarColorHex, float classTint = 0.5f)
    {
        Color avatar = ParseAvatarColor(avatarColorHex);
        Color tintColor = avatar.Lerp(ClassColors.For(classId), classTint);

        // A missing rig does not throw here; the null result selects the capsule path below.
        PackedScene? rig = GD.Load<PackedScene>(RigPath);
        if (rig != null)
        {
            Node3D model = rig.Instantiate<Node3D>();
            model.RotationDegrees = new Vector3(0f, 180f, 0f); // models face +Z; the game looks along -Z
            // The rig is tinted before the cape and gear are attached, so those children keep
            // their own colors.
            MaterialTint.Apply(model, tintColor, false, 0.45f);
            model.AddChild(new CharacterAnimator());

            // Hero rigs get a class-colored cape behind the back and a weapon prop in the hand.
            model.AddChild(HeroCape.Create(tintColor));
            model.AddChild(GearProps.Create());
            return model;
        }
        GD.PushWarning($"PlayerModel: '{RigPath}' not found yet, using capsule placeholder.");
        return CreatePlaceholder(tintColor);
    }

    private static Color ParseAvatarColor(string hex)
    {
        // An unparsable hex string falls back to a fixed blue instead of failing the whole model.
        try { return new Color(hex); }
        catch { return new Color(0.26f, 0.53f, 0.96f, 1f); }
    }

    private static Node3D CreatePlaceholder(Color tint)
    {
        var root = new Node3D();
        // Centering a 1.70 capsule at 0.85 puts its base on the node's origin at ground level.
        var body = new MeshInstance3D
        {
            Mesh = new CapsuleMesh { Radius = 0.30f, Height = 1.70f },
            Position = new Vector3(0f, 0.85f, 0f),
        };
        body.Mesh.SurfaceSetMaterial(0, new StandardMaterial3D { AlbedoColor = tint });
        root.AddChild(body);
        return root;
    }
}

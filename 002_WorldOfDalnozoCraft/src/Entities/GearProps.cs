/*
 * Shows two box meshes, a tilted bar beside the body and a chest-height slab, each hidden with its
 * own common-coloured material until gear is set. Create builds the node, Find gets it back from a
 * model's direct children, and SetGear shows or hides each piece and writes its rarity colour into
 * that material.
 */
using Godot;
using WorldOfDalnozoCraft.Systems;

namespace WorldOfDalnozoCraft.Entities;

/// <summary>
/// Box-shaped held sword and chest plate, shown for equipped items.
/// Both are hidden until equipped, then take their rarity colour.
/// </summary>
public partial class GearProps : Node3D
{
    private MeshInstance3D _weapon;
    private MeshInstance3D _armor;

    public static GearProps Create()
    {
        // The bar is rolled -16 degrees about Z; the armour sits higher, at y 1.28.
        var p = new GearProps { _weapon = MakeGearMesh(new Vector3(0.06f, 0.62f, 0.06f),
            new Vector3(0.26f, 0.78f, 0.08f), new Vector3(0f, 0f, -16f), 0.6f, 0.35f) };
        p.AddChild(p._weapon);
        p._armor = MakeGearMesh(new Vector3(0.34f, 0.46f, 0.24f), new Vector3(0f, 1.28f, 0.02f), Vector3.Zero, 0.5f, 0.4f);
        p.AddChild(p._armor);
        return p;
    }

    private static MeshInstance3D MakeGearMesh(Vector3 size, Vector3 at, Vector3 angles, float metallic, float roughness)
    {
        var mat = new StandardMaterial3D { AlbedoColor = RarityColors.ByRarity["common"],
            Metallic = metallic, Roughness = roughness };
        var mi = new MeshInstance3D { Mesh = new BoxMesh { Size = size }, Position = at, RotationDegrees = angles };
        // A new material per mesh keeps recolouring one piece from touching the other.
        mi.Mesh.SurfaceSetMaterial(0, mat);
        mi.Visible = false;
        return mi;
    }

    public static GearProps Find(Node model)
    {
        // Returns the first match, or null when the model has none.
        foreach (var child in model.GetChildren())
            if (child is GearProps p) return p;
        return null;
    }

    /// <summary>Show or hide each piece; a shown piece takes its rarity colour.</summary>
    public void SetGear(string weaponRarity, string armorRarity)
    {
        if (_weapon != null)
        {
            // A null rarity hides the piece but keeps its last colour.
            _weapon.Visible = weaponRarity != null;
            if (weaponRarity != null) Recolor(_weapon, RarityColors.For(weaponRarity));
        }
        if (_armor != null)
        {
            _armor.Visible = armorRarity != null;
            if (armorRarity != null) Recolor(_armor, RarityColors.For(armorRarity));
        }
    }

    private static void Recolor(MeshInstance3D mesh, Color color)
    {
        ((StandardMaterial3D)mesh.Mesh.SurfaceGetMaterial(0)).AlbedoColor = color;
    }
}

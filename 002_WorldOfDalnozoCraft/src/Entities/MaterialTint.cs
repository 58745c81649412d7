using Godot;

namespace WorldOfDalnozoCraft.Entities;

/// <summary>
/// Applies a gameplay color tint on top of a mesh's authored materials via
/// surface override materials: on textured surfaces the color multiplies the
/// texture instead of replacing it, softened toward white so the art stays
/// readable; untextured surfaces take the exact color.
/// </summary>
public static class MaterialTint
{
    /// <param name="textureTintStrength">how much the tint darkens a TEXTURED
    /// surface (1 = multiply the texture with the exact color -- a saturated
    /// teal turns navy/blackish; the 0.5 default mutes it)</param>
    public static void Apply(Node root, Color tint, bool elite = false, float textureTintStrength = 0.5f)
    {
        // Walks the whole subtree, so every mesh under the root is tinted, however deep.
        foreach (var child in root.GetChildren())
        {
            if (child is MeshInstance3D mi && mi.Mesh != null)
            {
                for (int s = 0; s < mi.Mesh.GetSurfaceCount(); s++)
                {
                    // Reads the material currently in effect so an earlier tint or override is the
                    // base, falling back to the mesh's own surface material.
                    var existing = (mi.GetActiveMaterial(s) ?? mi.Mesh.SurfaceGetMaterial(s)) as BaseMaterial3D;
                    bool textured = existing?.AlbedoTexture != null;
                    // Works on a copy, so a material shared with other meshes is never tinted
                    // through; non-BaseMaterial3D surfaces get a fresh material.
                    var mat = (BaseMaterial3D?)existing?.Duplicate() ?? new StandardMaterial3D();
                    // Strength 0.5 blends the tint halfway to white; 1 leaves the exact tint, 0
                    // leaves the texture untouched.
                    mat.AlbedoColor = textured ? tint.Lerp(Colors.White, 1f - textureTintStrength) : tint;
                    mat.Metallic = 0;
                    if (elite)
                    {
                        mat.EmissionEnabled = true;
                        mat.Emission = Color.Color8(255, 210, 74, 255);
                        mat.EmissionEnergyMultiplier = 0.3f;
                    }
                    mi.SetSurfaceOverrideMaterial(s, mat);
                }
            }
            Apply(child, tint, elite, textureTintStrength);
        }
    }
}

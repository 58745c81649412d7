/*
 * Builds the scene node for each tree, ore boulder, wheat crop and berry bush. Each builder first
 * asks TryLoadModel for a scaled model, and that model becomes the node's Visual. If no model
 * loads, the builder instead assembles primitive meshes painted with the shared static materials.
 * The collider is added after either branch, so its size and placement never depend on which
 * visual was used. Every loaded model passes through DisableMetallic, which walks its mesh
 * surfaces and swaps each material for a rough, non-metallic copy recoloured by
 * RetintIfOffPalette.
 */
using Godot;
using WorldKernel;

namespace WorldOfDalnozoCraft.World;

/// <summary>
/// Per-block visuals + colliders for the interactive resource nodes.
/// Each node first tries to instantiate its model under
/// res://assets/models/nature/ and scales it; every node falls back to
/// procedural color-block meshes if its glb is absent, and each node keeps
/// a collider sized to its footprint regardless of visual source.
/// </summary>
public static partial class ResourceNodeSpawner
{
    private static ResourceNodeInstance BuildTree(int trunkHeight, bool mountain)
    {
        var node = new ResourceNodeInstance();
        // Model scale follows trunk height, clamped.
        float scale = Mathf.Clamp(trunkHeight / 3f, 0.8f, 1.6f);
        // Worked scale values: a trunk height of 3 gives 1.0, a height of 6 gives 2.0 clamped to
        // 1.6, and a height of 0 gives 0 clamped up to 0.8.
        var model = TryLoadModel(mountain
            ? "res://assets/models/nature/tree_pine.glb"
            : "res://assets/models/nature/tree_default.glb", scale);
        if (model != null)
        {
            node.AddChild(model);
            node.Visual = model;
        }
        else
        {
            var trunk = new MeshInstance3D
            {
                Mesh = new CylinderMesh { TopRadius = 0.13f, BottomRadius = 0.19f, Height = trunkHeight },
                Position = new Vector3(0, trunkHeight / 2f, 0),
            };
            trunk.Mesh.SurfaceSetMaterial(0, TrunkMaterial);
            node.AddChild(trunk);
            var canopy = new MeshInstance3D
            {
                Mesh = new CylinderMesh { TopRadius = 0.05f, BottomRadius = 1.25f, Height = 2.0f },
                Position = new Vector3(0, trunkHeight + 0.7f, 0),
            };
            canopy.Mesh.SurfaceSetMaterial(0, CanopyMaterial);
            node.AddChild(canopy);
            // The canopy, not the trunk, is recorded as Visual in the fallback.
            node.Visual = canopy;
        }
        var collider = new CollisionShape3D
        {
            Shape = new CylinderShape3D { Height = trunkHeight + 2.2f, Radius = 0.6f },
            Position = new Vector3(0, (trunkHeight + 2.2f) / 2f, 0),
        };
        node.AddChild(collider);
        return node;
    }

    private static ResourceNodeInstance BuildOre()
    {
        var node = new ResourceNodeInstance();
        var model = TryLoadModel("res://assets/models/nature/rock_ore.glb", 0.6f);
        if (model != null)
        {
            node.AddChild(model);
            node.Visual = model;
        }
        else
        {
            var visual = new MeshInstance3D
            {
                Mesh = new SphereMesh { Radius = 0.4f, Height = 0.7f, RadialSegments = 7, Rings = 4 },
                Position = new Vector3(0, 0.3f, 0),
                RotationDegrees = new Vector3(15, 30, 0),
            };
            visual.Mesh.SurfaceSetMaterial(0, OreMaterial);
            node.AddChild(visual);
            node.Visual = visual;
        }
        node.AddChild(new CollisionShape3D
        {
            Shape = new SphereShape3D { Radius = 0.5f },
            Position = new Vector3(0, 0.3f, 0),
        });
        return node;
    }

    private static ResourceNodeInstance BuildWheat()
    {
        var node = new ResourceNodeInstance();
        var model = TryLoadModel("res://assets/models/nature/crop_wheat.glb", 1f);
        if (model != null)
        {
            node.AddChild(model);
            node.Visual = model;
        }
        else
        {
            var visual = new MeshInstance3D
            {
                Mesh = new CylinderMesh { TopRadius = 0.02f, BottomRadius = 0.25f, Height = 0.7f, RadialSegments = 5 },
                Position = new Vector3(0, 0.35f, 0),
            };
            visual.Mesh.SurfaceSetMaterial(0, WheatMaterial);
            node.AddChild(visual);
            node.Visual = visual;
        }
        node.AddChild(new CollisionShape3D
        {
            Shape = new CylinderShape3D { Height = 0.7f, Radius = 0.4f },
            Position = new Vector3(0, 0.35f, 0),
        });
        return node;
    }

    private static ResourceNodeInstance BuildBerryBush()
    {
        var node = new ResourceNodeInstance();
        var model = TryLoadModel("res://assets/models/nature/bush_berry.glb", 0.8f);
        if (model != null)
        {
            node.AddChild(model);
            node.Visual = model;
        }
        else
        {
            var leaves = new MeshInstance3D
            {
                Mesh = new SphereMesh { Radius = 0.35f, Height = 0.6f },
                Position = new Vector3(0, 0.3f, 0),
            };
            leaves.Mesh.SurfaceSetMaterial(0, BerryLeafMaterial);
            node.AddChild(leaves);
            // Only the leaf sphere is recorded as Visual; the fruit is a plain child.
            node.Visual = leaves;
            var fruit = new MeshInstance3D
            {
                Mesh = new SphereMesh { Radius = 0.09f, Height = 0.18f },
                Position = new Vector3(0.2f, 0.35f, 0.15f),
            };
            fruit.Mesh.SurfaceSetMaterial(0, BerryFruitMaterial);
            node.AddChild(fruit);
        }
        node.AddChild(new CollisionShape3D
        {
            Shape = new SphereShape3D { Radius = 0.45f },
            Position = new Vector3(0, 0.3f, 0),
        });
        return node;
    }

    /// <summary>
    /// Instantiates a prop glb, uniformly scaled, and replaces its materials
    /// with non-metallic, rough ones. Returns null — caller falls back to
    /// procedural meshes — when the asset is absent.
    /// </summary>
    private static Node3D TryLoadModel(string path, float scale)
    {
        var scene = GD.Load<PackedScene>(path);
        if (scene == null) return null;
        var model = scene.Instantiate<Node3D>();
        // The scale is applied uniformly on all three axes.
        model.Scale = Vector3.One * scale;
        DisableMetallic(model);
        return model;
    }

    // Green/grass-named materials take the shared grass green, default-named
    // ones take wheat gold; every other material keeps its own colour.
    private static Color RetintIfOffPalette(string materialName, Color original)
    {
        // A null name becomes empty, matches no test and keeps the original colour. The green
        // check runs first, so a name holding both "green" and "default" gets NaturalGreen.
        string name = (materialName ?? "").ToLowerInvariant();
        if (name.Contains("green") || name.Contains("grass")) return NaturalGreen;
        if (name.Contains("default")) return WheatGold;
        return original;
    }

    private static void DisableMetallic(Node root)
    {
        foreach (var child in root.GetChildren())
        {
            if (child is MeshInstance3D mi)
            {
                // When Mesh is null, the lifted comparison with null is false, so the loop body
                // never runs.
                for (int i = 0; i < mi.Mesh?.GetSurfaceCount(); i++)
                {
                    // Only surfaces whose material is a BaseMaterial3D are replaced; surfaces with
                    // other material types keep their material.
                    if (mi.Mesh.SurfaceGetMaterial(i) is BaseMaterial3D m)
                    {
                        // The replacement is a per-instance override, so the mesh resource's own
                        // surface materials stay unchanged.
                        mi.SetSurfaceOverrideMaterial(i, new StandardMaterial3D
                        {
                            AlbedoColor = RetintIfOffPalette(m.ResourceName, m.AlbedoColor),
                            Metallic = 0,
                            Roughness = 0.9f,
                        });
                    }
                }
            }
            // Recursing on every child reaches meshes at any depth below the root. The root node
            // itself is never tested as a mesh.
            DisableMetallic(child);
        }
    }
}

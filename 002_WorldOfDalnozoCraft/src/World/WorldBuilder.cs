/*
 * Builds a region of terrain in square chunks, each with a render mesh and a static collision
 * body, then lays one animated water slab over the whole region. BuildBoundaryWalls is a separate
 * call that encloses the same rectangle with invisible colliders. The water shader is compiled
 * into a single static Shader, and every water plane shares it.
 */
using System;
using Godot;
using WorldKernel;

namespace WorldOfDalnozoCraft.World;

public static class WorldBuilder
{
    /// <summary>
    /// Built once, when the class is first used, and reused by every water material.
    /// </summary>
    static readonly Shader WaterShader = BuildWaterShader();

    /// <summary>Terraced slope ground + physics + flat animated live-water slab.</summary>
    public static void BuildRegion(Node3D parent, HeightField heightField,
        int minX, int minZ, int maxX, int maxZ, int chunkSize = 30)
    {
        // Steps through the region in chunkSize strides and clips the last chunk to the bound. For
        // example, minX 0, maxX 70 and chunkSize 30 give x ranges 0–30, 30–60 and 60–70.
        for (var cx = minX; cx < maxX; cx += chunkSize)
        {
            var cx2 = Math.Min(cx + chunkSize, maxX);
            for (var cz = minZ; cz < maxZ; cz += chunkSize)
            {
                var cz2 = Math.Min(cz + chunkSize, maxZ);
                var chunk = TerrainChunkBuilder.BuildChunk(heightField, cx, cz, cx2, cz2);

                var mesh = new MeshInstance3D { Mesh = chunk.Mesh, Position = chunk.WorldCenter };
                parent.AddChild(mesh);

                // The collision body sits at the same WorldCenter as the mesh, so the chunk's
                // collision shape lines up with what is drawn.
                var staticBody = new StaticBody3D { Position = chunk.WorldCenter };
                staticBody.AddChild(new CollisionShape3D { Shape = chunk.CollisionShape });
                parent.AddChild(staticBody);
            }
        }

        BuildWaterPlane(parent, minX, minZ, maxX, maxZ);
    }

    /// <summary>Invisible tall walls on the region boundary so nobody walks off the edge.</summary>
    public static void BuildBoundaryWalls(Node3D parent, int minX, int minZ, int maxX, int maxZ)
    {
        void AddWall(Vector3 center, Vector3 size)
        {
            var body = new StaticBody3D { Position = center };
            body.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = size } });
            parent.AddChild(body);
        }

        // Each wall is 4 thick and is centred 2 outside an edge, so its inner face lies on the
        // boundary. The walls are 400 tall, centred at y 0. Their lengths add 4 so the corners
        // overlap. With minX 0 and maxX 100, the z walls span -2 to 102 and the x walls occupy -4
        // to 0 and 100 to 104.
        var cxW = (minX + maxX) / 2f;
        var czW = (minZ + maxZ) / 2f;
        var w = maxX - minX + 4f;
        var d = maxZ - minZ + 4f;
        AddWall(new Vector3(cxW, 0f, minZ - 2f), new Vector3(w, 400f, 4f));
        AddWall(new Vector3(cxW, 0f, maxZ + 2f), new Vector3(w, 400f, 4f));
        AddWall(new Vector3(minX - 2f, 0f, czW), new Vector3(4f, 400f, d));
        AddWall(new Vector3(maxX + 2f, 0f, czW), new Vector3(4f, 400f, d));
    }

    static Shader BuildWaterShader()
    {
        // The vertex stage adds two crossing sine waves weighted 0.6 and 0.4, so the height stays
        // within ±1 times wave_height, that is ±0.09. The normal is tilted by the same value for
        // lighting. The fragment shimmer is mixed in at only 6%. Alpha comes from water_color,
        // 0.8, and culling is off, so the surface also shows from below.
        return new Shader
        {
            Code = """

            shader_type spatial;
            render_mode blend_mix, cull_disabled, diffuse_lambert, specular_schlick_ggx;

            uniform vec4 water_color : source_color = vec4(0.16, 0.40, 0.58, 0.8);
            uniform vec4 shimmer_color : source_color = vec4(0.85, 0.93, 0.98, 0.9);
            uniform float wave_speed = 0.6;
            uniform float wave_height = 0.09;
            uniform float wave_scale = 0.35;

            void vertex() {
                float t = TIME * wave_speed;
                float h = sin((VERTEX.x + VERTEX.z) * wave_scale + t) * 0.6
                        + sin((VERTEX.x - VERTEX.z) * wave_scale * 1.7 + t * 1.3) * 0.4;
                VERTEX.y += h * wave_height;
                NORMAL = normalize(NORMAL + vec3(h * 0.4, 0.0, h * 0.4));
            }

            void fragment() {
                float shimmer = 0.5 + 0.5 * sin((UV.x + UV.y) * 40.0 + TIME * 2.0);
                ALBEDO = mix(water_color.rgb, shimmer_color.rgb, shimmer * 0.06);
                ALPHA = water_color.a;
                ROUGHNESS = 0.08;
                METALLIC = 0.15;
                RIM = 0.35;
                RIM_TINT = 0.6;
            }

            """,
        };
    }

    /// <summary>Thin reflective live-water slab at y=4.4, subdivided and shader-animated.</summary>
    static void BuildWaterPlane(Node3D parent, int minX, int minZ, int maxX, int maxZ)
    {
        var sizeX = maxX - minX;
        var sizeZ = maxZ - minZ;
        // Uses about one subdivision per 4 units, clamped to 1–96, so the vertex waves have
        // vertices to move. For example, a span of 100 gives 25, and a span of 500 clamps to 96.
        var sw = Mathf.Clamp(Mathf.RoundToInt(sizeX / 4f), 1, 96);
        var sd = Mathf.Clamp(Mathf.RoundToInt(sizeZ / 4f), 1, 96);
        var mesh = new PlaneMesh
        {
            Size = new Vector2(sizeX, sizeZ),
            SubdivideWidth = sw,
            SubdivideDepth = sd,
        };

        var mat = new ShaderMaterial { Shader = WaterShader };
        mesh.SurfaceSetMaterial(0, mat);

        var instance = new MeshInstance3D
        {
            Mesh = mesh,
            Position = new Vector3(minX + sizeX / 2f, 4.4f, minZ + sizeZ / 2f),
        };
        parent.AddChild(instance);
    }
}

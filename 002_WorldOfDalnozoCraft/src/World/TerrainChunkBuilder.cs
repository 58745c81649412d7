using Godot;
using WorldKernel;

namespace WorldOfDalnozoCraft.World;

/// <summary>
/// Builds one streamed chunk of the world: a mesh over the chunk's cells plus a
/// HeightMapShape3D collider centred on the chunk, sampled from the shared HeightField.
/// Steep faces get rock, low land gets sand near the waterline, mountain peaks get snow.
/// </summary>
public static class TerrainChunkBuilder
{
    /// <summary>
    /// Heights at or below WaterLevel + 1 are coloured as sand by GroundColor; raising this widens
    /// the beach band.
    /// </summary>
    private const int WaterLevel = WorldConfig.WaterLevel;

    // Base ground colour per biome index (plains, forest, desert, mountain) plus the
    // height- and slope-dependent overlay colours.
    private static readonly Color BiomePlains = Color.Color8(95, 178, 74);
    private static readonly Color BiomeForest = Color.Color8(63, 143, 66);
    private static readonly Color BiomeDesert = Color.Color8(231, 213, 154);
    private static readonly Color BiomeMountain = Color.Color8(154, 163, 171);
    /// <summary>
    /// Indexed by the biome number from the height field, so the order must stay plains, forest,
    /// desert, mountain; a biome outside 0..3 throws.
    /// </summary>
    private static readonly Color[] BiomeColor = [BiomePlains, BiomeForest, BiomeDesert, BiomeMountain];
    private static readonly Color SandColor = Color.Color8(224, 208, 147);
    private static readonly Color SnowColor = Color.Color8(232, 238, 244);
    private static readonly Color DryGrassColor = Color.Color8(156, 176, 84);   // straw-dry land above the valley floor
    private static readonly Color ValleyGrassColor = Color.Color8(62, 156, 68);     // deep valley floor — the deepest green
    private static readonly Color RockColor = Color.Color8(107, 98, 88);

    // One shared, seamless detail-normal texture for the whole terrain: a noise slab
    // (soil-clump micro-relief) breaks up the otherwise flat per-face shading of
    // the vertex-coloured mesh. Triplanar-mapped so steep cliff faces ripple too.
    private static readonly Texture2D DetailNormal = BuildDetailNormal();

    /// <summary>
    /// Built once for the static field and shared by every chunk's material, so all chunks tile the
    /// same seamless pattern.
    /// </summary>
    private static Texture2D BuildDetailNormal()
    {
        var noise = new FastNoiseLite
        {
            NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth,
            Frequency = 0.06f,
            FractalOctaves = 3,
        };
        return new NoiseTexture2D
        {
            Width = 256,
            Height = 256,
            Seamless = true,
            AsNormalMap = true,
            BumpStrength = 4.5f,
            Noise = noise,
        };
    }

    /// <summary>
    /// Per-block colour mottling. The surface mesh takes its colour from per-vertex
    /// colours, so every top vertex is mottled by its own world-integer coords (a ±4 %
    /// deterministic hash). It reads as block mottling, not as biome regions, and costs
    /// nothing beyond the vertex colour.
    /// </summary>
    private static float Mottle(int x, int z)
    {
        // Integer multiply wraps silently in unchecked context, which the hash relies on; the
        // result only needs to be repeatable for the same x, z.
        uint h = (uint)(x * 374761393 + z * 668265263);
        h = (h ^ (h >> 13)) * 1274126177u;
        h ^= h >> 16;
        // 0.96 .. 1.04 —±4 % so the bright biome colours (straw ground, white
        // snow, beach sand) keep their identity after mottling.
        return 0.96f + ((h % 1000u) / 1000f) * 0.08f;
    }

    /// <summary>Terrain slope from a height grid: mean axis-aligned height
    /// difference, ~0 on flat ground and > 1 on steep cliffs.</summary>
    private static float SlopeAt(float[] heights, int gx, int gz, int gw, int gd)
    {
        // Edge cells clamp to themselves, so a border slope uses a one-sided difference that is
        // half the spread of a central one.
        int xa = gx > 0 ? gx - 1 : gx;
        int xb = gx < gw - 1 ? gx + 1 : gx;
        int za = gz > 0 ? gz - 1 : gz;
        int zb = gz < gd - 1 ? gz + 1 : gz;
        float dx = heights[gz * gw + xb] - heights[gz * gw + xa];
        float dz = heights[zb * gw + gx] - heights[za * gw + gx];
        // Each difference spans two cells, hence the division by 4. Example: dx = 2, dz = 0 gives
        // sqrt(4 / 4) = 1.
        return Mathf.Sqrt((dx * dx + dz * dz) / 4f);
    }

    /// <summary>Ground colour from the terrain height + biome rule:
    /// sand near the waterline, snow on the mountain peaks, rock on steeps,
    /// and the block's biome colours the rest.</summary>
    private static Color GroundColor(int terrainHeight, int biome, int x, int z, float slope)
    {
        // Sand wins before any biome rule, so even mountain or desert columns at the waterline
        // read as beach.
        if (terrainHeight <= WaterLevel + 1)
            return SandColor * Mottle(x, z);

        Color color = BiomeColor[biome];
        if (biome == Biomes.Mountain)
        {
            // Snow line climbs with the summits.
            float snow = Mathf.Clamp((terrainHeight - 12) / 5f, 0f, 1f);
            // Squaring keeps the snow thin near the line. At height 14, snow = 0.4 and the blend
            // weight is 0.16; from height 17 it is full snow.
            color = color.Lerp(SnowColor, snow * snow);
        }
        else if (biome != Biomes.Desert) // desert keeps its base colour
        {
            // Open biomes read their own height: drier straw-coloured land higher up,
            // a sandy shore at the bottom, the valley floor the deepest green.
            const float DryStart = 7f, DryEnd = 15f;
            // At height 11, dry = 0.5, so the colour moves 0.275 of the way to dry grass.
            float dry = Mathf.Clamp((terrainHeight - DryStart) / (DryEnd - DryStart), 0f, 1f);
            color = color.Lerp(DryGrassColor, dry * 0.55f);
            // Only heights 6 and 7 reach here, because 5 and below already returned sand. At 6 the
            // shore blend is 0.44 and at 7 it is 0.22. Above 7 the valley term is always zero,
            // since 8 - height is at most 0.
            if (terrainHeight <= DryStart)
                color = color.Lerp(SandColor, (DryStart - terrainHeight + 1) * 0.22f);   // dry shore
            else
                color = color.Lerp(ValleyGrassColor, Mathf.Max(0, 8 - terrainHeight) * 0.06f); // deep valley floor stays deepest green
        }

        // Rock starts above slope 1.1 and reaches its cap at 2.7. Even then it is only 88 % rock,
        // so a tint of the ground colour remains.
        float rock = Mathf.Clamp((slope - 1.1f) / 1.6f, 0f, 1f);
        color = color.Lerp(RockColor, rock * 0.88f);
        return color * Mottle(x, z);
    }

    /// <summary>The Deep Mine's stair step under column (x, z) on the stair's cut (z 23..25, from
    /// its top step down to the floor); null off the cut.</summary>
    private static double? StairStep(int x, int z)
    {
        double step = Dungeon.StairTopFloor - (x - Dungeon.StairX0);
        return z < 23 || z > 25 || x < Dungeon.StairX0 || step < Dungeon.Info.FloorY ? null : step;
    }

    /// <summary>A column's terrain height; over the stair's cut it comes down to the step.</summary>
    private static float SurfaceAt(HeightField heightField, int x, int z)
    {
        float height = heightField.ColumnAt(x, z).TerrainHeight;
        return StairStep(x, z) is double step ? Mathf.Min(height, (float)step) : height;
    }

    /// <summary>
    /// Mesh and collider both use chunk-local coordinates; the node that holds them must be placed
    /// at WorldCenter.
    /// </summary>
    public readonly struct ChunkResult
    {
        public readonly ArrayMesh Mesh;
        public readonly HeightMapShape3D CollisionShape;
        public readonly Vector3 WorldCenter;

        public ChunkResult(ArrayMesh mesh, HeightMapShape3D shape, Vector3 worldCenter)
        {
            Mesh = mesh;
            CollisionShape = shape;
            WorldCenter = worldCenter;
        }
    }

    /// <summary>
    /// Build one chunk's mesh + collider over the column range [x0..x1] × [z0..z1]
    /// (inclusive). Positions are relative to the chunk centre; WorldCenter gives the
    /// absolute node placement.
    /// </summary>
    public static ChunkResult BuildChunk(HeightField heightField,
        int x0, int z0, int x1, int z1)
    {
        int width = x1 - x0 + 1;
        int depth = z1 - z0 + 1;
        // For an even number of columns the centre lands on a half cell. Example: x0 = 0, x1 = 15
        // gives 7.5, so local vertex x runs from -7.5 to 7.5.
        double cx = (x0 + x1) / 2.0;
        double cz = (z0 + z1) / 2.0;

        // Grid of continuous surface heights over the chunk plus a one-cell apron, so
        // normals do not kink at chunk borders (cells are re-sampled along the
        // seam, never stitched — corners always sample the same world function).
        int gw = width + 2;
        // Apron index g maps to world column x0 + g - 1, so chunk cell d sits at grid index d + 1.
        int gd = depth + 2;
        var grid = new float[gw * gd];
        for (int gz = 0; gz < gd; gz++)
            for (int gx = 0; gx < gw; gx++)
                grid[gz * gw + gx] = SurfaceAt(heightField, x0 + gx - 1, z0 + gz - 1);

        // The chunk's own surface heights and per-column biomes drive the sand-near-water
        // test, the snow line and the steep-rock rule.
        var tops = new float[width * depth];
        var biomes = new int[width * depth];
        for (int dz = 0; dz < depth; dz++)
        {
            for (int dx = 0; dx < width; dx++)
            {
                tops[dz * width + dx] =
                    grid[(dz + 1) * gw + (dx + 1)];
                // Biomes are read only for the chunk's own columns; the apron is needed for
                // heights alone.
                biomes[dz * width + dx] = heightField.ColumnAt(x0 + dx, z0 + dz).Biome;
            }
        }

        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);

        for (int dz = 0; dz < depth; dz++)
        {
            for (int dx = 0; dx < width; dx++)
            {
                float top = tops[dz * width + dx];
                float vx = (float)(x0 + dx - cx);
                float vz = (float)(z0 + dz - cz);

                // Slope uses the padded grid, so border columns get a central difference from the
                // apron, as their normals do.
                float slope = SlopeAt(grid, dx + 1, dz + 1, gw, gd);
                // Truncating to int means the colour bands step at whole heights, while vertex
                // positions keep the fractional height.
                st.SetColor(GroundColor((int)top, biomes[dz * width + dx], x0 + dx, z0 + dz, slope));
                // UV spans 0..1 across the chunk. A chunk one column wide or deep divides by zero
                // here.
                st.SetUV(new Vector2((float)dx / (width - 1), (float)dz / (depth - 1)));
                // Smooth finite-difference normal on the padded grid — cliff
                // walls then shade continuously instead of facet by facet.
                int gx = dx + 1;
                int gz = dz + 1;
                float ddx = grid[gz * gw + (gx + 1)] - grid[gz * gw + (gx - 1)];
                float ddz = grid[(gz + 1) * gw + gx] - grid[(gz - 1) * gw + gx];
                // The central difference spans two cells, so the up component is 2 to keep the
                // normal at the true surface slope.
                st.SetNormal(new Vector3(-ddx, 2f, -ddz).Normalized());
                st.AddVertex(new Vector3(vx, top, vz));
            }
        }
        // Vertices are added row by row, so vertex index = dz * width + dx. The two triangles per
        // cell rely on that order.
        for (int dz = 0; dz < depth - 1; dz++)
        {
            for (int dx = 0; dx < width - 1; dx++)
            {
                int i0 = dz * width + dx;
                int i1 = dz * width + dx + 1;
                int i2 = (dz + 1) * width + dx;
                int i3 = (dz + 1) * width + dx + 1;
                st.AddIndex(i0); st.AddIndex(i1); st.AddIndex(i2);
                st.AddIndex(i1); st.AddIndex(i3); st.AddIndex(i2);
            }
        }

        ArrayMesh mesh = st.Commit();
        var material = new StandardMaterial3D
        {
            VertexColorUseAsAlbedo = true,
            VertexColorIsSrgb = true,
            Roughness = 0.92f,
            // Soil-clump micro-relief: world-space triplanar detail normal so the grassland
            // isn't undetailed flat-shaded ground.
            NormalEnabled = true,
            NormalTexture = DetailNormal,
            NormalScale = 0.55f,
            Uv1Triplanar = true,
            Uv1Scale = new Vector3(0.18f, 0.18f, 0.18f),
        };
        // The material has to be set after Commit, because surface 0 only exists then.
        mesh.SurfaceSetMaterial(0, material);

        // A real collider under every streamed chunk. HeightMapShape3D is 2D over
        // X/Z: height (Y) varies with column. The stair's foot, its last step on the mine's floor,
        // is a hole in it (NaN heights), so the player walks on under the roofed hall.
        var mapData = (float[])tops.Clone();
        for (int i = 0; i < mapData.Length; i++)
            if (StairStep(x0 + i % width, z0 + i / width) == Dungeon.Info.FloorY) mapData[i] = float.NaN;
        var shape = new HeightMapShape3D
        {
            MapWidth = width,
            MapDepth = depth,
            MapData = mapData,
        };

        // MapData is row-major with width columns, which matches the layout of tops. The shape is
        // centred on its node, which is why it sits at WorldCenter.
        return new ChunkResult(mesh, shape, new Vector3((float)cx, 0f, (float)cz));
    }
}

// Part of the plain stand-in for the Godot engine (GodotSharp 4.4 API, no drawing): meshes,
// materials, shaders, textures, images and noise. Resources hold what is set and give back what
// is asked; an ArrayMesh reports the surfaces and bounds of the arrays it was given, and an Image
// saves as a real (blank) PNG file.
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Godot;

/// <summary>Base of all meshes: surfaces, their materials and the bounding box.</summary>
public class Mesh : Resource
{
    public enum PrimitiveType : long { Points = 0, Lines = 1, LineStrip = 2, Triangles = 3, TriangleStrip = 4 }

    public virtual int GetSurfaceCount() => 0;

    public virtual Aabb GetAabb() => new Aabb(Vector3.Zero, Vector3.Zero);

    public virtual Material SurfaceGetMaterial(int surfIdx) => null;

    public virtual void SurfaceSetMaterial(int surfIdx, Material material) { }
}

/// <summary>A procedurally shaped mesh with one surface whose material is <see cref="Material"/>.</summary>
public abstract class PrimitiveMesh : Mesh
{
    public Material Material { get; set; }

    public override int GetSurfaceCount() => 1;

    public override Material SurfaceGetMaterial(int surfIdx) => surfIdx == 0 ? Material : null;

    public override void SurfaceSetMaterial(int surfIdx, Material material)
    {
        if (surfIdx == 0) Material = material;
    }

    /// <summary>Box centred on the origin with the given extent.</summary>
    private protected static Aabb Centered(float x, float y, float z) =>
        new Aabb(new Vector3(-x / 2f, -y / 2f, -z / 2f), new Vector3(x, y, z));
}

public class BoxMesh : PrimitiveMesh
{
    public Vector3 Size { get; set; } = new Vector3(1f, 1f, 1f);

    public override Aabb GetAabb() => Centered(Size.X, Size.Y, Size.Z);
}

public class CapsuleMesh : PrimitiveMesh
{
    public float Radius { get; set; } = 0.5f;
    public float Height { get; set; } = 2f;

    public override Aabb GetAabb() => Centered(Radius * 2f, Math.Max(Height, Radius * 2f), Radius * 2f);
}

public class CylinderMesh : PrimitiveMesh
{
    public float TopRadius { get; set; } = 0.5f;
    public float BottomRadius { get; set; } = 0.5f;
    public float Height { get; set; } = 2f;
    public int RadialSegments { get; set; } = 64;
    public int Rings { get; set; } = 4;

    public override Aabb GetAabb()
    {
        float r = Math.Max(TopRadius, BottomRadius);
        return Centered(r * 2f, Height, r * 2f);
    }
}

/// <summary>A flat rectangle facing +Y (a <see cref="QuadMesh"/> faces +Z).</summary>
public class PlaneMesh : PrimitiveMesh
{
    private protected bool FacesZ;

    public Vector2 Size { get; set; } = new Vector2(2f, 2f);
    public int SubdivideWidth { get; set; }
    public int SubdivideDepth { get; set; }

    public override Aabb GetAabb() => FacesZ ? Centered(Size.X, Size.Y, 0f) : Centered(Size.X, 0f, Size.Y);
}

public class QuadMesh : PlaneMesh
{
    public QuadMesh()
    {
        FacesZ = true;
        Size = new Vector2(1f, 1f);
    }
}

public class PrismMesh : PrimitiveMesh
{
    public Vector3 Size { get; set; } = new Vector3(1f, 1f, 1f);

    public override Aabb GetAabb() => Centered(Size.X, Size.Y, Size.Z);
}

public class SphereMesh : PrimitiveMesh
{
    public float Radius { get; set; } = 0.5f;
    public float Height { get; set; } = 1f;
    public int RadialSegments { get; set; } = 64;
    public int Rings { get; set; } = 32;

    public override Aabb GetAabb() => Centered(Radius * 2f, Height, Radius * 2f);
}

public class TorusMesh : PrimitiveMesh
{
    public float InnerRadius { get; set; } = 0.5f;
    public float OuterRadius { get; set; } = 1f;
    public int Rings { get; set; } = 64;
    public int RingSegments { get; set; } = 32;

    public override Aabb GetAabb()
    {
        float outer = Math.Max(InnerRadius, OuterRadius);
        return Centered(outer * 2f, Math.Abs(OuterRadius - InnerRadius), outer * 2f);
    }
}

/// <summary>A mesh made of the vertex arrays given to it (here: by <see cref="SurfaceTool.Commit"/>).</summary>
public class ArrayMesh : Mesh
{
    internal sealed class Surface
    {
        public PrimitiveType Primitive;
        public Vector3[] Vertices;
        public Vector3[] Normals;
        public Color[] Colors;
        public Vector2[] Uvs;
        public int[] Indices;
        public Material Material;
    }

    private readonly List<Surface> _surfaces = new();

    /// <summary>
    /// Only code inside this assembly, such as SurfaceTool.Commit, can add surfaces to this mesh.
    /// Godot's ArrayMesh also accepts surfaces publicly through AddSurfaceFromArrays, so in this
    /// stub an ArrayMesh built any other way has no surfaces.
    /// </summary>
    internal void AddSurface(Surface surface) => _surfaces.Add(surface);

    public override int GetSurfaceCount() => _surfaces.Count;

    public override Material SurfaceGetMaterial(int surfIdx) => SurfaceAt(surfIdx)?.Material;

    public override void SurfaceSetMaterial(int surfIdx, Material material)
    {
        Surface s = SurfaceAt(surfIdx);
        if (s != null) s.Material = material;
    }

    /// <summary>Smallest box holding every vertex of every surface.</summary>
    public override Aabb GetAabb()
    {
        var points = _surfaces.SelectMany(s => s.Vertices).ToList();
        if (points.Count == 0) return new Aabb(Vector3.Zero, Vector3.Zero);
        Vector3 min = points[0], max = points[0];
        foreach (Vector3 p in points)
        {
            min = new Vector3(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y), Math.Min(min.Z, p.Z));
            max = new Vector3(Math.Max(max.X, p.X), Math.Max(max.Y, p.Y), Math.Max(max.Z, p.Z));
        }
        return new Aabb(min, max - min);
    }

    private Surface SurfaceAt(int surfIdx)
    {
        if (surfIdx >= 0 && surfIdx < _surfaces.Count) return _surfaces[surfIdx];
        GD.PrintErr($"ArrayMesh: surface index {surfIdx} out of range ({_surfaces.Count} surfaces).");
        return null;
    }
}

/// <summary>
/// Collects vertices with the colour/normal/UV last set, plus optional indices, and commits them
/// as one surface of an <see cref="ArrayMesh"/>.
/// </summary>
public class SurfaceTool : RefCounted
{
    private Mesh.PrimitiveType _primitive = Mesh.PrimitiveType.Triangles;
    private readonly List<Vector3> _vertices = new();
    private readonly List<Vector3> _normals = new();
    private readonly List<Color> _colors = new();
    private readonly List<Vector2> _uvs = new();
    private readonly List<int> _indices = new();
    private Vector3? _normal;
    private Color? _color;
    private Vector2? _uv;
    private bool _hasNormals, _hasColors, _hasUvs;

    /// <summary>Starts a new surface, dropping what was collected before.</summary>
    public void Begin(Mesh.PrimitiveType primitive)
    {
        _primitive = primitive;
        _vertices.Clear(); _normals.Clear(); _colors.Clear(); _uvs.Clear(); _indices.Clear();
        _normal = null; _color = null; _uv = null;
        _hasNormals = _hasColors = _hasUvs = false;
    }

    public void SetNormal(Vector3 normal) { _normal = normal; _hasNormals = true; }

    public void SetColor(Color color) { _color = color; _hasColors = true; }

    public void SetUV(Vector2 uV) { _uv = uV; _hasUvs = true; }

    /// <summary>Adds a vertex carrying the attributes set so far.</summary>
    public void AddVertex(Vector3 vertex)
    {
        _vertices.Add(vertex);
        _normals.Add(_normal ?? Vector3.Zero);
        _colors.Add(_color ?? new Color(1f, 1f, 1f, 1f));
        _uvs.Add(_uv ?? Vector2.Zero);
    }

    public void AddIndex(int index) => _indices.Add(index);

    /// <summary>
    /// Computes smooth normals for triangles: each vertex gets the normalised sum of the face
    /// normals of all triangles touching its position. Faces wound clockwise (Godot's front face)
    /// point towards the viewer; <paramref name="flip"/> inverts them.
    /// </summary>
    public void GenerateNormals(bool flip = false)
    {
        if (_primitive != Mesh.PrimitiveType.Triangles)
        {
            GD.PrintErr("SurfaceTool.GenerateNormals: only triangles are supported.");
            return;
        }
        int[] order = _indices.Count > 0 ? _indices.ToArray() : Enumerable.Range(0, _vertices.Count).ToArray();
        var sums = new Dictionary<Vector3, Vector3>();
        for (int t = 0; t + 2 < order.Length; t += 3)
        {
            Vector3 a = _vertices[order[t]], b = _vertices[order[t + 1]], c = _vertices[order[t + 2]];
            Vector3 n = (a - c).Cross(a - b).Normalized();
            if (flip) n = -n;
            foreach (Vector3 p in new[] { Key(a), Key(b), Key(c) })
                sums[p] = sums.TryGetValue(p, out Vector3 s) ? s + n : n;
        }
        for (int i = 0; i < _vertices.Count; i++)
            _normals[i] = sums.TryGetValue(Key(_vertices[i]), out Vector3 s) ? s.Normalized() : Vector3.Zero;
        _hasNormals = true;
    }

    // Adding 0 turns -0 into +0, so equal positions also hash equally.
    private static Vector3 Key(Vector3 p) => new Vector3(p.X + 0f, p.Y + 0f, p.Z + 0f);

    /// <summary>Adds the collected geometry as a new surface of <paramref name="existing"/> (or a new mesh).</summary>
    public ArrayMesh Commit(ArrayMesh existing = null, ulong flags = 0)
    {
        // The flags argument is ignored here. In Godot it carries the array format flags for the
        // new surface, such as vertex compression, so those flags have no effect in this stub.
        ArrayMesh mesh = existing ?? new ArrayMesh();
        if (_vertices.Count == 0) return mesh;
        mesh.AddSurface(new ArrayMesh.Surface
        {
            Primitive = _primitive,
            Vertices = _vertices.ToArray(),
            Normals = _hasNormals ? _normals.ToArray() : null,
            Colors = _hasColors ? _colors.ToArray() : null,
            Uvs = _hasUvs ? _uvs.ToArray() : null,
            Indices = _indices.Count > 0 ? _indices.ToArray() : null,
        });
        return mesh;
    }
}

/// <summary>Many copies of one mesh, each with its own transform.</summary>
public class MultiMesh : Resource
{
    public enum TransformFormatEnum : long { Transform2D = 0, Transform3D = 1 }

    private Transform3D[] _transforms = System.Array.Empty<Transform3D>();

    public Mesh Mesh { get; set; }
    /// <summary>
    /// This stub lets TransformFormat be changed at any time. Godot only accepts a change while
    /// InstanceCount is 0 and reports an error otherwise.
    /// </summary>
    public TransformFormatEnum TransformFormat { get; set; } = TransformFormatEnum.Transform2D;

    /// <summary>Resizing keeps the transforms of the instances that remain; new ones are identity.</summary>
    public int InstanceCount
    {
        get => _transforms.Length;
        set
        {
            // Here the existing transforms are carried over into the resized array, and any new
            // slots start as identity. Godot instead clears and resizes the instance buffers
            // whenever the count is set, so code that relies on transforms surviving a resize
            // behaves differently from the engine.
            var next = new Transform3D[Math.Max(0, value)];
            for (int i = 0; i < next.Length; i++)
                next[i] = i < _transforms.Length ? _transforms[i] : Transform3D.Identity;
            _transforms = next;
        }
    }

    public void SetInstanceTransform(int instance, Transform3D transform)
    {
        if (instance < 0 || instance >= _transforms.Length)
        {
            GD.PrintErr($"MultiMesh: instance {instance} out of range ({_transforms.Length}).");
            return;
        }
        _transforms[instance] = transform;
    }
}

public class Material : Resource
{
    public int RenderPriority { get; set; }
}

/// <summary>The standard PBR material's settings (held, not rendered).</summary>
public class BaseMaterial3D : Material
{
    public enum BillboardModeEnum : long { Disabled = 0, Enabled = 1, FixedY = 2, Particles = 3 }
    public enum BlendModeEnum : long { Mix = 0, Add = 1, Sub = 2, Mul = 3, PremultAlpha = 4 }
    public enum CullModeEnum : long { Back = 0, Front = 1, Disabled = 2 }
    public enum ShadingModeEnum : long { Unshaded = 0, PerPixel = 1, PerVertex = 2 }
    public enum TransparencyEnum : long { Disabled = 0, Alpha = 1, AlphaScissor = 2, AlphaHash = 3, AlphaDepthPrePass = 4 }

    public Color AlbedoColor { get; set; } = new Color(1f, 1f, 1f, 1f);
    public Texture2D AlbedoTexture { get; set; }
    public bool BillboardKeepScale { get; set; }
    public BillboardModeEnum BillboardMode { get; set; } = BillboardModeEnum.Disabled;
    public BlendModeEnum BlendMode { get; set; } = BlendModeEnum.Mix;
    public CullModeEnum CullMode { get; set; } = CullModeEnum.Back;
    public Color Emission { get; set; } = new Color(0f, 0f, 0f, 1f);
    public bool EmissionEnabled { get; set; }
    public float EmissionEnergyMultiplier { get; set; } = 1f;
    public float Metallic { get; set; }
    public bool NoDepthTest { get; set; }
    public bool NormalEnabled { get; set; }
    public float NormalScale { get; set; } = 1f;
    public Texture2D NormalTexture { get; set; }
    public float Roughness { get; set; } = 1f;
    public ShadingModeEnum ShadingMode { get; set; } = ShadingModeEnum.PerPixel;
    public TransparencyEnum Transparency { get; set; } = TransparencyEnum.Disabled;
    public Vector3 Uv1Scale { get; set; } = new Vector3(1f, 1f, 1f);
    public bool Uv1Triplanar { get; set; }
    public bool VertexColorIsSrgb { get; set; }
    public bool VertexColorUseAsAlbedo { get; set; }
}

public class StandardMaterial3D : BaseMaterial3D
{
}

public class Shader : Resource
{
    public string Code { get; set; } = "";
}

public class ShaderMaterial : Material
{
    public Shader Shader { get; set; }
}

public class ParticleProcessMaterial : Material
{
    public enum EmissionShapeEnum : long { Point = 0, Sphere = 1, SphereSurface = 2, Box = 3, Points = 4, DirectedPoints = 5, Ring = 6 }

    public Color Color { get; set; } = new Color(1f, 1f, 1f, 1f);
    public Vector3 Direction { get; set; } = new Vector3(1f, 0f, 0f);
    public Vector3 EmissionBoxExtents { get; set; } = new Vector3(1f, 1f, 1f);
    public EmissionShapeEnum EmissionShape { get; set; } = EmissionShapeEnum.Point;
    public Vector3 Gravity { get; set; } = new Vector3(0f, -9.8f, 0f);
    public float InitialVelocityMin { get; set; }
    public float InitialVelocityMax { get; set; }
    public float ScaleMin { get; set; } = 1f;
    public float ScaleMax { get; set; } = 1f;
    public float Spread { get; set; } = 45f;
}

public class ProceduralSkyMaterial : Material
{
    public Color SkyTopColor { get; set; } = new Color(0.385f, 0.454f, 0.55f, 1f);
    public Color SkyHorizonColor { get; set; } = new Color(0.6463f, 0.6558f, 0.6708f, 1f);
    public float SkyCurve { get; set; } = 0.15f;
    public float SkyEnergyMultiplier { get; set; } = 1f;
    public Color GroundBottomColor { get; set; } = new Color(0.2f, 0.169f, 0.133f, 1f);
    public Color GroundHorizonColor { get; set; } = new Color(0.6463f, 0.6558f, 0.6708f, 1f);
    public float SunAngleMax { get; set; } = 30f;
    public float SunCurve { get; set; } = 0.15f;
}

public class Texture : Resource
{
}

/// <summary>A 2D texture; nothing is drawn, so its image is blank at the texture's size.</summary>
public class Texture2D : Texture
{
    public virtual int GetWidth() => 0;

    public virtual int GetHeight() => 0;

    /// <summary>
    /// The image is always blank and sized like the texture. Godot returns the texture's actual
    /// pixels instead, such as the rendered gradient, the generated noise or the viewport's last
    /// frame.
    /// </summary>
    public virtual Image GetImage() => new Image(GetWidth(), GetHeight());
}

/// <summary>The picture a viewport renders: blank (nothing is drawn) at the viewport's size.</summary>
public class ViewportTexture : Texture2D
{
    private readonly Viewport _viewport;

    public ViewportTexture(Viewport viewport) => _viewport = viewport;

    public override int GetWidth() => _viewport?.Size.X ?? 0;

    public override int GetHeight() => _viewport?.Size.Y ?? 0;
}

public class Gradient : Resource
{
    public float[] Offsets { get; set; } = { 0f, 1f };
    public Color[] Colors { get; set; } = { new Color(0f, 0f, 0f, 1f), new Color(1f, 1f, 1f, 1f) };
}

public class GradientTexture2D : Texture2D
{
    public enum FillEnum : long { Linear = 0, Radial = 1, Square = 2 }

    public int Width { get; set; } = 64;
    public int Height { get; set; } = 64;
    public FillEnum Fill { get; set; } = FillEnum.Linear;
    public Vector2 FillFrom { get; set; } = new Vector2(0f, 0f);
    public Vector2 FillTo { get; set; } = new Vector2(1f, 0f);
    public Gradient Gradient { get; set; }

    public override int GetWidth() => Width;

    public override int GetHeight() => Height;
}

public class Noise : Resource
{
}

public class FastNoiseLite : Noise
{
    public enum NoiseTypeEnum : long { Value = 5, ValueCubic = 4, Perlin = 3, Cellular = 2, Simplex = 0, SimplexSmooth = 1 }

    public NoiseTypeEnum NoiseType { get; set; } = NoiseTypeEnum.SimplexSmooth;
    public float Frequency { get; set; } = 0.01f;
    public int FractalOctaves { get; set; } = 5;
}

public class NoiseTexture2D : Texture2D
{
    public int Width { get; set; } = 512;
    public int Height { get; set; } = 512;
    public bool Seamless { get; set; }
    public bool AsNormalMap { get; set; }
    public float BumpStrength { get; set; } = 8f;
    public Noise Noise { get; set; }

    public override int GetWidth() => Width;

    public override int GetHeight() => Height;
}

/// <summary>Pixel data; here always blank (black), since nothing is drawn.</summary>
public class Image : Resource
{
    private readonly int _width, _height;

    internal Image(int width, int height)
    {
        _width = Math.Max(0, width);
        _height = Math.Max(0, height);
    }

    public int GetWidth() => _width;

    public int GetHeight() => _height;

    /// <summary>
    /// Writes the image as an 8-bit RGB PNG; <c>user://</c> and <c>res://</c> paths are mapped to
    /// folders. An empty image cannot be saved.
    /// </summary>
    public Error SavePng(string path)
    {
        if (_width == 0 || _height == 0) return Error.InvalidParameter;
        try
        {
            string file = ProjectSettings.GlobalizePath(path);
            string dir = Path.GetDirectoryName(Path.GetFullPath(file));
            // Missing folders on the path are created here before writing. Godot's save_png does
            // not create them, so saving into a folder that does not exist fails in the engine.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllBytes(file, EncodePng());
            return Error.Ok;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Error.CantCreate;
        }
    }

    private byte[] EncodePng()
    {
        using var png = new MemoryStream();
        png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
        var header = new byte[13];
        WriteBigEndian(header, 0, (uint)_width);
        WriteBigEndian(header, 4, (uint)_height);
        header[8] = 8;  // bits per channel
        header[9] = 2;  // colour type: RGB
        WriteChunk(png, "IHDR", header);
        using (var raw = new MemoryStream())
        {
            using (var zlib = new ZLibStream(raw, CompressionLevel.Optimal, leaveOpen: true))
            {
                // Each scanline: filter byte 0 followed by width × 3 blank bytes.
                var row = new byte[1 + _width * 3];
                for (int y = 0; y < _height; y++) zlib.Write(row);
            }
            WriteChunk(png, "IDAT", raw.ToArray());
        }
        WriteChunk(png, "IEND", System.Array.Empty<byte>());
        return png.ToArray();
    }

    private static void WriteChunk(Stream s, string type, byte[] data)
    {
        var len = new byte[4];
        WriteBigEndian(len, 0, (uint)data.Length);
        s.Write(len);
        byte[] typeBytes = System.Text.Encoding.ASCII.GetBytes(type);
        s.Write(typeBytes);
        s.Write(data);
        uint crc = Crc32(Crc32(0xFFFFFFFFu, typeBytes), data) ^ 0xFFFFFFFFu;
        var crcBytes = new byte[4];
        WriteBigEndian(crcBytes, 0, crc);
        s.Write(crcBytes);
    }

    private static void WriteBigEndian(byte[] buf, int at, uint v)
    {
        buf[at] = (byte)(v >> 24); buf[at + 1] = (byte)(v >> 16); buf[at + 2] = (byte)(v >> 8); buf[at + 3] = (byte)v;
    }

    /// <summary>Running CRC-32 (polynomial 0xEDB88320) over <paramref name="data"/>.</summary>
    private static uint Crc32(uint crc, byte[] data)
    {
        foreach (byte b in data)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return crc;
    }
}

// Stand-in for GodotSharp's math types (Vector2/2I/3, Basis, Transform3D, Color, Aabb, Rect2,
// Mathf, RandomNumberGenerator): real single-precision math with Godot's conventions
// (right-handed, -Z forward, Euler angles composed in YXZ order, Basis columns = local axes).
using System;
using System.Globalization;

namespace Godot;

/// <summary>Order in which Euler angles are composed.</summary>
public enum EulerOrder : long { Xyz = 0, Xzy = 1, Yxz = 2, Yzx = 3, Zxy = 4, Zyx = 5 }

/// <summary>2D vector of floats.</summary>
public struct Vector2 : IEquatable<Vector2>
{
    public float X;
    public float Y;

    public Vector2(float x, float y) { X = x; Y = y; }

    public static Vector2 Zero => new(0f, 0f);

    public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
    public readonly float LengthSquared() => X * X + Y * Y;
    public readonly float DistanceTo(Vector2 to) => (to - this).Length();

    /// <summary>Unit vector in the same direction; the zero vector stays zero.</summary>
    public readonly Vector2 Normalized()
    {
        float len = Length();
        return len == 0f ? this : new Vector2(X / len, Y / len);
    }

    public static Vector2 operator +(Vector2 left, Vector2 right) => new(left.X + right.X, left.Y + right.Y);
    public static Vector2 operator -(Vector2 left, Vector2 right) => new(left.X - right.X, left.Y - right.Y);
    public static Vector2 operator *(Vector2 vec, float scale) => new(vec.X * scale, vec.Y * scale);
    public static Vector2 operator /(Vector2 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor);
    public static bool operator ==(Vector2 left, Vector2 right) => left.Equals(right);
    public static bool operator !=(Vector2 left, Vector2 right) => !left.Equals(right);

    public readonly bool Equals(Vector2 other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object? obj) => obj is Vector2 other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({Mathf.Fmt(X)}, {Mathf.Fmt(Y)})";
}

/// <summary>2D vector of ints (sizes of viewports and images).</summary>
public struct Vector2I : IEquatable<Vector2I>
{
    public int X;
    public int Y;

    public Vector2I(int x, int y) { X = x; Y = y; }

    public static bool operator ==(Vector2I left, Vector2I right) => left.Equals(right);
    public static bool operator !=(Vector2I left, Vector2I right) => !left.Equals(right);

    public readonly bool Equals(Vector2I other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object? obj) => obj is Vector2I other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({X}, {Y})";
}

/// <summary>3D vector of floats.</summary>
public struct Vector3 : IEquatable<Vector3>
{
    public float X;
    public float Y;
    public float Z;

    public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

    public static Vector3 Zero => new(0f, 0f, 0f);
    public static Vector3 One => new(1f, 1f, 1f);
    public static Vector3 Up => new(0f, 1f, 0f);
    public static Vector3 Right => new(1f, 0f, 0f);

    public float this[int index]
    {
        readonly get => index switch { 0 => X, 1 => Y, 2 => Z, _ => throw new ArgumentOutOfRangeException(nameof(index)) };
        set { if (index == 0) X = value; else if (index == 1) Y = value; else if (index == 2) Z = value; else throw new ArgumentOutOfRangeException(nameof(index)); }
    }

    public readonly float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z);
    public readonly float LengthSquared() => X * X + Y * Y + Z * Z;
    public readonly float DistanceTo(Vector3 to) => (to - this).Length();
    public readonly float Dot(Vector3 with) => X * with.X + Y * with.Y + Z * with.Z;
    public readonly Vector3 Cross(Vector3 with) =>
        new(Y * with.Z - Z * with.Y, Z * with.X - X * with.Z, X * with.Y - Y * with.X);

    /// <summary>Unit vector in the same direction; the zero vector stays zero.</summary>
    public readonly Vector3 Normalized()
    {
        float len = Length();
        return len == 0f ? this : new Vector3(X / len, Y / len, Z / len);
    }

    public readonly Vector3 Lerp(Vector3 to, float weight) =>
        new(X + (to.X - X) * weight, Y + (to.Y - Y) * weight, Z + (to.Z - Z) * weight);

    /// <summary>Moves toward <paramref name="to"/> by at most <paramref name="delta"/>, never past it.</summary>
    public readonly Vector3 MoveToward(Vector3 to, float delta)
    {
        Vector3 diff = to - this;
        float len = diff.Length();
        return len <= delta || len < Mathf.Epsilon ? to : this + diff / len * delta;
    }

    public static Vector3 operator +(Vector3 left, Vector3 right) => new(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
    public static Vector3 operator -(Vector3 left, Vector3 right) => new(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
    public static Vector3 operator -(Vector3 vec) => new(-vec.X, -vec.Y, -vec.Z);
    public static Vector3 operator *(Vector3 vec, float scale) => new(vec.X * scale, vec.Y * scale, vec.Z * scale);
    public static Vector3 operator /(Vector3 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor, vec.Z / divisor);
    public static bool operator ==(Vector3 left, Vector3 right) => left.Equals(right);
    public static bool operator !=(Vector3 left, Vector3 right) => !left.Equals(right);

    public readonly bool Equals(Vector3 other) => X == other.X && Y == other.Y && Z == other.Z;
    public override readonly bool Equals(object? obj) => obj is Vector3 other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override readonly string ToString() => $"({Mathf.Fmt(X)}, {Mathf.Fmt(Y)}, {Mathf.Fmt(Z)})";
}

/// <summary>3x3 matrix; the columns X, Y, Z are the local axes.</summary>
public struct Basis : IEquatable<Basis>
{
    public Vector3 Row0;
    public Vector3 Row1;
    public Vector3 Row2;

    /// <summary>Builds a basis from its three column vectors (axes).</summary>
    public Basis(Vector3 column0, Vector3 column1, Vector3 column2)
    {
        Row0 = new Vector3(column0.X, column1.X, column2.X);
        Row1 = new Vector3(column0.Y, column1.Y, column2.Y);
        Row2 = new Vector3(column0.Z, column1.Z, column2.Z);
    }

    /// <summary>Rotation of <paramref name="angle"/> radians around a unit axis (right-handed).</summary>
    public Basis(Vector3 axis, float angle)
    {
        Vector3 a = axis.Normalized();
        float c = MathF.Cos(angle), s = MathF.Sin(angle), t = 1f - c;
        Row0 = new Vector3(t * a.X * a.X + c, t * a.X * a.Y - s * a.Z, t * a.X * a.Z + s * a.Y);
        Row1 = new Vector3(t * a.X * a.Y + s * a.Z, t * a.Y * a.Y + c, t * a.Y * a.Z - s * a.X);
        Row2 = new Vector3(t * a.X * a.Z - s * a.Y, t * a.Y * a.Z + s * a.X, t * a.Z * a.Z + c);
    }

    public static Basis Identity => new(new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1));

    public Vector3 X
    {
        readonly get => new(Row0.X, Row1.X, Row2.X);
        set { Row0.X = value.X; Row1.X = value.Y; Row2.X = value.Z; }
    }

    public Vector3 Y
    {
        readonly get => new(Row0.Y, Row1.Y, Row2.Y);
        set { Row0.Y = value.X; Row1.Y = value.Y; Row2.Y = value.Z; }
    }

    public Vector3 Z
    {
        readonly get => new(Row0.Z, Row1.Z, Row2.Z);
        set { Row0.Z = value.X; Row1.Z = value.Y; Row2.Z = value.Z; }
    }

    /// <summary>Length of each column (the scale folded into the basis).</summary>
    public readonly Vector3 Scale => new(X.Length(), Y.Length(), Z.Length());

    /// <summary>Rotation from Euler angles; YXZ means the matrix Ry * Rx * Rz.</summary>
    public static Basis FromEuler(Vector3 euler, EulerOrder order = EulerOrder.Yxz)
    {
        var rx = new Basis(new Vector3(1, 0, 0), euler.X);
        var ry = new Basis(new Vector3(0, 1, 0), euler.Y);
        var rz = new Basis(new Vector3(0, 0, 1), euler.Z);
        return order switch
        {
            EulerOrder.Xyz => rx * ry * rz,
            EulerOrder.Xzy => rx * rz * ry,
            EulerOrder.Yzx => ry * rz * rx,
            EulerOrder.Zxy => rz * rx * ry,
            EulerOrder.Zyx => rz * ry * rx,
            _ => ry * rx * rz,
        };
    }

    public static Basis FromScale(Vector3 scale) =>
        new(new Vector3(scale.X, 0, 0), new Vector3(0, scale.Y, 0), new Vector3(0, 0, scale.Z));

    /// <summary>Euler angles (YXZ) of the basis with its scale removed.</summary>
    public readonly Vector3 GetEuler(EulerOrder order = EulerOrder.Yxz)
    {
        // The order argument is ignored here and the angles always come back in YXZ order, unlike
        // Godot, which decomposes in whichever order is asked for.
        Basis m = Orthonormalized();
        float m12 = m.Row1.Z;
        if (m12 < 0.9999999f && m12 > -0.9999999f)
            return new Vector3(MathF.Asin(-m12), MathF.Atan2(m.Row0.Z, m.Row2.Z), MathF.Atan2(m.Row1.X, m.Row1.Y));
        // Gimbal lock: X is ±90°, Z folds into Y.
        return new Vector3(m12 < 0 ? Mathf.Pi / 2f : -Mathf.Pi / 2f, MathF.Atan2(-m.Row2.X, m.Row0.X), 0f);
    }

    /// <summary>Columns made unit length and perpendicular (Gram-Schmidt).</summary>
    public readonly Basis Orthonormalized()
    {
        Vector3 x = X.Normalized();
        Vector3 y = (Y - x * x.Dot(Y)).Normalized();
        Vector3 z = (Z - x * x.Dot(Z) - y * y.Dot(Z)).Normalized();
        return new Basis(x, y, z);
    }

    /// <summary>This basis rotated around a global axis.</summary>
    public readonly Basis Rotated(Vector3 axis, float angle) => new Basis(axis, angle) * this;

    /// <summary>This basis scaled along the global axes (rows multiplied).</summary>
    public readonly Basis Scaled(Vector3 scale)
    {
        Basis b = this;
        b.Row0 *= scale.X;
        b.Row1 *= scale.Y;
        b.Row2 *= scale.Z;
        return b;
    }

    public readonly float Determinant() =>
        Row0.X * (Row1.Y * Row2.Z - Row2.Y * Row1.Z)
        - Row1.X * (Row0.Y * Row2.Z - Row2.Y * Row0.Z)
        + Row2.X * (Row0.Y * Row1.Z - Row1.Y * Row0.Z);

    public readonly Basis Inverse()
    {
        float det = Determinant();
        if (det == 0f) throw new InvalidOperationException("Basis is not invertible.");
        float inv = 1f / det;
        var r = new Basis
        {
            Row0 = new Vector3(Row1.Y * Row2.Z - Row1.Z * Row2.Y, Row0.Z * Row2.Y - Row0.Y * Row2.Z, Row0.Y * Row1.Z - Row0.Z * Row1.Y) * inv,
            Row1 = new Vector3(Row1.Z * Row2.X - Row1.X * Row2.Z, Row0.X * Row2.Z - Row0.Z * Row2.X, Row0.Z * Row1.X - Row0.X * Row1.Z) * inv,
            Row2 = new Vector3(Row1.X * Row2.Y - Row1.Y * Row2.X, Row0.Y * Row2.X - Row0.X * Row2.Y, Row0.X * Row1.Y - Row0.Y * Row1.X) * inv,
        };
        return r;
    }

    /// <summary>A basis whose -Z axis points along <paramref name="target"/> and whose Y leans to <paramref name="up"/>.</summary>
    public static Basis LookingAt(Vector3 target, Vector3? up = null, bool useModelFront = false)
    {
        Vector3 upv = up ?? Vector3.Up;
        Vector3 z = -target.Normalized();
        if (useModelFront) z = -z;
        // When up is parallel to the target direction this stub turns to another axis rather than
        // failing, whereas Godot rejects parallel target and up vectors with an error.
        Vector3 x = upv.Cross(z);
        // Up parallel to the view direction: any perpendicular axis will do.
        if (x.LengthSquared() < 1e-12f) x = (MathF.Abs(z.Y) < 0.99f ? Vector3.Up : Vector3.Right).Cross(z);
        x = x.Normalized();
        Vector3 y = z.Cross(x);
        return new Basis(x, y, z);
    }

    public static Basis operator *(Basis left, Basis right)
    {
        Vector3 c0 = right.X, c1 = right.Y, c2 = right.Z;
        return new Basis(left * c0, left * c1, left * c2);
    }

    public static Vector3 operator *(Basis basis, Vector3 vector) =>
        new(basis.Row0.Dot(vector), basis.Row1.Dot(vector), basis.Row2.Dot(vector));

    public static bool operator ==(Basis left, Basis right) => left.Equals(right);
    public static bool operator !=(Basis left, Basis right) => !left.Equals(right);

    public readonly bool Equals(Basis other) => Row0 == other.Row0 && Row1 == other.Row1 && Row2 == other.Row2;
    public override readonly bool Equals(object? obj) => obj is Basis other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(Row0, Row1, Row2);
    public override readonly string ToString() => $"[X: {X}, Y: {Y}, Z: {Z}]";
}

/// <summary>Basis plus origin: an affine 3D transform.</summary>
public struct Transform3D : IEquatable<Transform3D>
{
    public Basis Basis;
    public Vector3 Origin;

    public Transform3D(Basis basis, Vector3 origin) { Basis = basis; Origin = origin; }

    public static Transform3D Identity => new(Basis.Identity, Vector3.Zero);

    public readonly Transform3D AffineInverse()
    {
        Basis inv = Basis.Inverse();
        return new Transform3D(inv, inv * -Origin);
    }

    /// <summary>The transform moved by <paramref name="offset"/> along its own axes.</summary>
    public readonly Transform3D TranslatedLocal(Vector3 offset) => new(Basis, Origin + Basis * offset);

    public static Transform3D operator *(Transform3D left, Transform3D right) =>
        new(left.Basis * right.Basis, left * right.Origin);

    public static Vector3 operator *(Transform3D transform, Vector3 vector) => transform.Basis * vector + transform.Origin;

    public static bool operator ==(Transform3D left, Transform3D right) => left.Equals(right);
    public static bool operator !=(Transform3D left, Transform3D right) => !left.Equals(right);

    public readonly bool Equals(Transform3D other) => Basis == other.Basis && Origin == other.Origin;
    public override readonly bool Equals(object? obj) => obj is Transform3D other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(Basis, Origin);
    public override readonly string ToString() => $"[X: {Basis.X}, Y: {Basis.Y}, Z: {Basis.Z}, O: {Origin}]";
}

/// <summary>RGBA colour with float channels (0..1).</summary>
public struct Color : IEquatable<Color>
{
    public float R;
    public float G;
    public float B;
    public float A;

    public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
    public Color(Color c, float a = 1f) { R = c.R; G = c.G; B = c.B; A = a; }

    /// <summary>Parses "#rgb", "#rgba", "#rrggbb" or "#rrggbbaa" (the '#' optional); other text throws.</summary>
    public Color(string code)
    {
        // Only hex codes are read here, so a colour name such as "red" throws in this stub,
        // whereas Godot's string constructor also accepts named colours.
        string hex = code.StartsWith('#') ? code[1..] : code;
        if (hex.Length == 3 || hex.Length == 4)
            hex = string.Concat(System.Linq.Enumerable.Select(hex, ch => new string(ch, 2)));
        if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v))
            throw new ArgumentOutOfRangeException(nameof(code), $"Invalid color code: {code}");
        if (hex.Length == 6) v = (v << 8) | 0xFF;
        R = ((v >> 24) & 0xFF) / 255f;
        G = ((v >> 16) & 0xFF) / 255f;
        B = ((v >> 8) & 0xFF) / 255f;
        A = (v & 0xFF) / 255f;
    }

    public static Color Color8(byte r8, byte g8, byte b8, byte a8 = 255) => new(r8 / 255f, g8 / 255f, b8 / 255f, a8 / 255f);

    public readonly Color Lerp(Color to, float weight) =>
        new(R + (to.R - R) * weight, G + (to.G - G) * weight, B + (to.B - B) * weight, A + (to.A - A) * weight);

    public readonly Color Darkened(float amount) => new(R * (1f - amount), G * (1f - amount), B * (1f - amount), A);

    public static Color operator *(Color color, float scale) => new(color.R * scale, color.G * scale, color.B * scale, color.A * scale);
    public static bool operator ==(Color left, Color right) => left.Equals(right);
    public static bool operator !=(Color left, Color right) => !left.Equals(right);

    public readonly bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
    public override readonly bool Equals(object? obj) => obj is Color other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
    public override readonly string ToString() => $"({Mathf.Fmt(R)}, {Mathf.Fmt(G)}, {Mathf.Fmt(B)}, {Mathf.Fmt(A)})";
}

/// <summary>Named colours.</summary>
public static class Colors
{
    /// <summary>
    /// Only White is defined in this stub, unlike Godot's Colors class, which names many more
    /// colours.
    /// </summary>
    public static Color White => new(1f, 1f, 1f);
}

/// <summary>Axis-aligned bounding box.</summary>
public struct Aabb : IEquatable<Aabb>
{
    public Vector3 Position { readonly get; set; }
    public Vector3 Size { readonly get; set; }

    public Aabb(Vector3 position, Vector3 size) { Position = position; Size = size; }

    public readonly Vector3 End => Position + Size;

    /// <summary>The smallest box holding this box and <paramref name="point"/>.</summary>
    public readonly Aabb Expand(Vector3 point)
    {
        var min = new Vector3(MathF.Min(Position.X, point.X), MathF.Min(Position.Y, point.Y), MathF.Min(Position.Z, point.Z));
        Vector3 end = End;
        var max = new Vector3(MathF.Max(end.X, point.X), MathF.Max(end.Y, point.Y), MathF.Max(end.Z, point.Z));
        return new Aabb(min, max - min);
    }

    public readonly bool Equals(Aabb other) => Position == other.Position && Size == other.Size;
    public override readonly bool Equals(object? obj) => obj is Aabb other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
    public override readonly string ToString() => $"[P: {Position}, S: {Size}]";
}

/// <summary>2D rectangle.</summary>
public struct Rect2 : IEquatable<Rect2>
{
    public Vector2 Position { readonly get; set; }
    public Vector2 Size { readonly get; set; }

    public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }

    public readonly bool Equals(Rect2 other) => Position == other.Position && Size == other.Size;
    public override readonly bool Equals(object? obj) => obj is Rect2 other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
    public override readonly string ToString() => $"[P: {Position}, S: {Size}]";
}

/// <summary>Math helpers with Godot's names.</summary>
public static class Mathf
{
    public const float Pi = 3.1415927f;
    public const float Tau = 6.2831855f;
    public const float Epsilon = 1e-06f;

    internal static string Fmt(float v) => v.ToString(CultureInfo.InvariantCulture);

    public static float Abs(float s) => Math.Abs(s);
    public static double Abs(double s) => Math.Abs(s);
    public static int Abs(int s) => Math.Abs(s);
    public static float Sin(float s) => MathF.Sin(s);
    public static double Sin(double s) => Math.Sin(s);
    public static float Cos(float s) => MathF.Cos(s);
    public static double Cos(double s) => Math.Cos(s);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static float Sqrt(float s) => MathF.Sqrt(s);
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Max(float a, float b) => a > b ? a : b;
    public static double Max(double a, double b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static double Min(double a, double b) => a < b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float DegToRad(float deg) => deg * (Pi / 180f);
    public static double DegToRad(double deg) => deg * (Math.PI / 180.0);
    public static float RadToDeg(float rad) => rad * (180f / Pi);
    public static double RadToDeg(double rad) => rad * (180.0 / Math.PI);
    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
    public static double Lerp(double from, double to, double weight) => from + (to - from) * weight;

    /// <summary>Lerp along the shorter way round the circle.</summary>
    public static float LerpAngle(float from, float to, float weight)
    {
        float diff = (to - from) % Tau;
        float distance = (2f * diff) % Tau - diff;
        return from + distance * weight;
    }

    public static float MoveToward(float from, float to, float delta) =>
        Math.Abs(to - from) <= delta ? to : from + Math.Sign(to - from) * delta;

    /// <summary>Modulo whose result has the sign of <paramref name="b"/>.</summary>
    public static double PosMod(double a, double b)
    {
        double c = a % b;
        if ((c < 0 && b > 0) || (c > 0 && b < 0)) c += b;
        return c;
    }

    public static float PosMod(float a, float b)
    {
        float c = a % b;
        if ((c < 0 && b > 0) || (c > 0 && b < 0)) c += b;
        return c;
    }

    public static int PosMod(int a, int b)
    {
        int c = a % b;
        if ((c < 0 && b > 0) || (c > 0 && b < 0)) c += b;
        return c;
    }

    public static int RoundToInt(float s) => (int)MathF.Round(s, MidpointRounding.AwayFromZero);
    public static int RoundToInt(double s) => (int)Math.Round(s, MidpointRounding.AwayFromZero);
    public static float LinearToDb(float linear) => MathF.Log(linear) * 8.6858896380650365530225783783321f;
}

/// <summary>Seedable random numbers (a PCG32 generator, as Godot uses).</summary>
public class RandomNumberGenerator : RefCounted
{
    private const ulong Multiplier = 6364136223846793005UL;
    private const ulong Increment = 1442695040888963407UL;
    private ulong _state;
    private ulong _seed;

    public RandomNumberGenerator() { Seed = (ulong)Random.Shared.NextInt64(); }

    /// <summary>Setting the seed restarts the sequence, so equal seeds give equal sequences.</summary>
    public ulong Seed
    {
        get => _seed;
        set
        {
            _seed = value;
            _state = 0;
            NextUInt();
            _state += value;
            NextUInt();
        }
    }

    /// <summary>Next 32 random bits.</summary>
    public uint Randi() => NextUInt();

    /// <summary>Float in [0, 1].</summary>
    public float Randf() => (float)(NextUInt() / (double)uint.MaxValue);

    public float RandfRange(float from, float to) => from + Randf() * (to - from);

    /// <summary>Int in [from, to], both ends included.</summary>
    public int RandiRange(int from, int to)
    {
        if (from > to) (from, to) = (to, from);
        ulong span = (ulong)((long)to - from + 1);
        return (int)(from + (long)(NextUInt() % span));
    }

    private uint NextUInt()
    {
        ulong old = _state;
        _state = unchecked(old * Multiplier + Increment);
        uint xorShifted = (uint)(((old >> 18) ^ old) >> 27);
        int rot = (int)(old >> 59);
        return (xorShifted >> rot) | (xorShifted << ((-rot) & 31));
    }
}

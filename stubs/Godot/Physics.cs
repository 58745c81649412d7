// Part of the plain stand-in for the Godot engine's C# API (GodotSharp 4.4): a small physics.
// Bodies (StaticBody3D, CharacterBody3D) get their shape from CollisionShape3D children (box,
// sphere, capsule, cylinder: tested by their bounding boxes; height maps: sampled). Rays find the
// nearest hit; CharacterBody3D.MoveAndSlide moves by Velocity·delta, stops at walls and lands on
// the ground under it.
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Godot.Collections;

namespace Godot;

/// <summary>Base of collision shapes; gives its bounds in its own space.</summary>
public class Shape3D : Resource
{
    internal virtual Aabb LocalBounds => new(Vector3.Zero, Vector3.Zero);
}

public class BoxShape3D : Shape3D
{
    public Vector3 Size { get; set; } = new Vector3(1f, 1f, 1f);
    internal override Aabb LocalBounds => new(Size * -0.5f, Size);
}

public class SphereShape3D : Shape3D
{
    public float Radius { get; set; } = 0.5f;
    internal override Aabb LocalBounds => new(new Vector3(-Radius, -Radius, -Radius), new Vector3(2 * Radius, 2 * Radius, 2 * Radius));
}

/// <summary>Capsule along Y; Height is the total height including both caps.</summary>
public class CapsuleShape3D : Shape3D
{
    public float Radius { get; set; } = 0.5f;
    public float Height { get; set; } = 2f;
    internal override Aabb LocalBounds
    {
        get
        {
            float h = Math.Max(Height, 2 * Radius);
            return new(new Vector3(-Radius, -h / 2, -Radius), new Vector3(2 * Radius, h, 2 * Radius));
        }
    }
}

public class CylinderShape3D : Shape3D
{
    public float Radius { get; set; } = 0.5f;
    public float Height { get; set; } = 2f;
    internal override Aabb LocalBounds => new(new Vector3(-Radius, -Height / 2, -Radius), new Vector3(2 * Radius, Height, 2 * Radius));
}

/// <summary>Height field centred on its node: MapData is row-major (MapWidth columns along X,
/// MapDepth rows along Z), one unit between samples. A NaN height punches a hole: the cells
/// around it have no surface.</summary>
public class HeightMapShape3D : Shape3D
{
    public int MapWidth { get; set; } = 2;
    public int MapDepth { get; set; } = 2;
    public float[] MapData { get; set; } = new float[4];

    internal override Aabb LocalBounds
    {
        get
        {
            IEnumerable<float> heights = MapData.Where(h => !float.IsNaN(h)).DefaultIfEmpty(0f);
            float min = heights.Min(), max = heights.Max();
            return new(new Vector3(-(MapWidth - 1) / 2f, min, -(MapDepth - 1) / 2f), new Vector3(MapWidth - 1, max - min, MapDepth - 1));
        }
    }

    /// <summary>Bilinear height at local (x, z); null outside the map and in holes.</summary>
    internal float? HeightAt(float x, float z)
    {
        float fx = x + (MapWidth - 1) / 2f, fz = z + (MapDepth - 1) / 2f;
        if (MapWidth < 2 || MapDepth < 2 || fx < 0 || fz < 0 || fx > MapWidth - 1 || fz > MapDepth - 1) return null;
        int x0 = Math.Min((int)fx, MapWidth - 2), z0 = Math.Min((int)fz, MapDepth - 2);
        float tx = fx - x0, tz = fz - z0;
        float h00 = Sample(x0, z0), h10 = Sample(x0 + 1, z0), h01 = Sample(x0, z0 + 1), h11 = Sample(x0 + 1, z0 + 1);
        float h = Mathf.Lerp(Mathf.Lerp(h00, h10, tx), Mathf.Lerp(h01, h11, tx), tz);
        return float.IsNaN(h) ? null : h;
    }

    private float Sample(int x, int z)
    {
        int i = z * MapWidth + x;
        return i < MapData.Length ? MapData[i] : 0f;
    }
}

/// <summary>Gives its parent body a shape, placed by this node's transform.</summary>
public class CollisionShape3D : Node3D
{
    public Shape3D Shape { get; set; }
    public bool Disabled { get; set; }

    /// <summary>World-space bounding box of the shape.</summary>
    internal Aabb WorldBounds()
    {
        Aabb local = Shape.LocalBounds;
        Transform3D t = GlobalTransform;
        Vector3 center = t * (local.Position + local.Size * 0.5f);
        Vector3 half = local.Size * 0.5f;
        Basis b = t.Basis;
        // A sphere, capsule or cylinder turned only about its Y axis fills the space it filled unturned.
        if (Shape is SphereShape3D or CapsuleShape3D or CylinderShape3D && b.Y.X == 0 && b.Y.Z == 0) b = Basis.FromScale(b.Scale);
        var extent = new Vector3(
            Math.Abs(b.Row0.X) * half.X + Math.Abs(b.Row0.Y) * half.Y + Math.Abs(b.Row0.Z) * half.Z,
            Math.Abs(b.Row1.X) * half.X + Math.Abs(b.Row1.Y) * half.Y + Math.Abs(b.Row1.Z) * half.Z,
            Math.Abs(b.Row2.X) * half.X + Math.Abs(b.Row2.Y) * half.Y + Math.Abs(b.Row2.Z) * half.Z);
        return new Aabb(center - extent, extent * 2f);
    }

    /// <summary>World height of a height map's surface above world (x, z); null outside it.</summary>
    internal float? HeightMapTop(float x, float z)
    {
        if (Shape is not HeightMapShape3D map) return null;
        Transform3D t = GlobalTransform;
        Vector3 local = t.AffineInverse() * new Vector3(x, t.Origin.Y, z);
        float? h = map.HeightAt(local.X, local.Z);
        return h == null ? null : (t * new Vector3(local.X, h.Value, local.Z)).Y;
    }
}

/// <summary>Base of physics objects: collision layers, mask and an id for queries.</summary>
public class CollisionObject3D : Node3D
{
    private static long _nextRid;
    private readonly Rid _rid = new((ulong)Interlocked.Increment(ref _nextRid));
    private World3D _world;

    public uint CollisionLayer { get; set; } = 1;
    public uint CollisionMask { get; set; } = 1;

    public Rid GetRid() => _rid;

    internal IEnumerable<CollisionShape3D> Shapes =>
        GetChildren().OfType<CollisionShape3D>().Where(s => s.Shape != null && !s.Disabled);

    internal override void OnEnterTreeInternal()
    {
        _world = GetWorld3D();
        _world?.Bodies.Add(this);
    }

    internal override void OnExitTreeInternal()
    {
        _world?.Bodies.Remove(this);
        _world = null;
    }
}

public class PhysicsBody3D : CollisionObject3D { }

/// <summary>A body that does not move by itself.</summary>
public class StaticBody3D : PhysicsBody3D { }

/// <summary>A body moved by code through <see cref="MoveAndSlide"/>.</summary>
public class CharacterBody3D : PhysicsBody3D
{
    private bool _onFloor;

    public Vector3 Velocity { get; set; }
    public float FloorMaxAngle { get; set; } = Mathf.DegToRad(45f);
    public float FloorSnapLength { get; set; } = 0.1f;

    public bool IsOnFloor() => _onFloor;

    /// <summary>Moves by Velocity times the physics step; sideways moves stop at shapes (and ground)
    /// rising higher than a FloorMaxAngle slope allows, and the body lands on (or, when it was on the
    /// floor, snaps down FloorSnapLength to) the highest ground under it that is not above its feet.
    /// Velocity loses the blocked parts. True when anything was hit.</summary>
    public bool MoveAndSlide()
    {
        float dt = (float)SceneTree.PhysicsStep;
        World3D world = GetWorld3D();
        Vector3 velocity = Velocity;
        Vector3 start = GlobalPosition;
        bool wasOnFloor = _onFloor;
        _onFloor = false;
        bool hit = false;
        if (world == null || CollisionMask == 0)
        {
            GlobalPosition = start + velocity * dt;
            return false;
        }

        List<Aabb> own = Shapes.Select(s => s.WorldBounds()).ToList();
        Aabb body = own.Count > 0 ? own.Aggregate((a, b) => a.Expand(b.Position).Expand(b.End)) : new Aabb(start, Vector3.Zero);
        Vector3 lo = body.Position - start, hi = body.End - start;   // body bounds relative to its origin
        var others = world.Bodies.Where(o => o != this && (o.CollisionLayer & CollisionMask) != 0)
            .SelectMany(o => o.Shapes).ToList();
        float feet = start.Y + lo.Y;
        // Highest step the body may climb in one move: what a slope of FloorMaxAngle rises over it.
        float horizontal = new Vector2(velocity.X, velocity.Z).Length() * dt;
        float climb = horizontal * MathF.Tan(Math.Min(FloorMaxAngle, 1.5f)) + 0.01f;

        bool Blocked(Vector3 at)
        {
            foreach (CollisionShape3D s in others)
            {
                if (s.Shape is HeightMapShape3D)
                {
                    // Ground that rises more than a climb ahead of a body standing above it is a wall.
                    float? there = s.HeightMapTop(at.X, at.Z), here = s.HeightMapTop(start.X, start.Z);
                    if (there > feet + climb && here <= feet + climb) return true;
                    continue;
                }
                Aabb b = s.WorldBounds();
                if (b.End.Y <= feet + climb || b.Position.Y >= at.Y + hi.Y) continue;
                if (at.X + lo.X < b.End.X && at.X + hi.X > b.Position.X && at.Z + lo.Z < b.End.Z && at.Z + hi.Z > b.Position.Z)
                    return true;
            }
            return false;
        }

        Vector3 pos = start;
        var tryXZ = new Vector3(start.X + velocity.X * dt, start.Y, start.Z + velocity.Z * dt);
        if (!Blocked(tryXZ)) pos = tryXZ;
        else
        {
            hit = true;
            var tryX = new Vector3(start.X + velocity.X * dt, start.Y, start.Z);
            var tryZ = new Vector3(start.X, start.Y, start.Z + velocity.Z * dt);
            if (!Blocked(tryX)) { pos = tryX; velocity.Z = 0; }
            else if (!Blocked(tryZ)) { pos = tryZ; velocity.X = 0; }
            else { velocity.X = 0; velocity.Z = 0; }
        }

        // Ground under the new spot: height maps always; other shapes when their top is within a climb.
        float? ground = null;
        float? ceiling = null;
        foreach (CollisionShape3D s in others)
        {
            float? top;
            if (s.Shape is HeightMapShape3D)
            {
                // A body under the surface (in a cave or dungeon) does not stand on it.
                top = s.HeightMapTop(pos.X, pos.Z);
                if (top > feet + climb) top = null;
            }
            else
            {
                Aabb b = s.WorldBounds();
                bool under = pos.X + lo.X < b.End.X && pos.X + hi.X > b.Position.X && pos.Z + lo.Z < b.End.Z && pos.Z + hi.Z > b.Position.Z;
                if (!under) continue;
                top = b.End.Y <= feet + climb ? b.End.Y : null;
                if (top == null && b.Position.Y >= start.Y + hi.Y - 0.01f)
                    ceiling = ceiling == null ? b.Position.Y : Math.Min(ceiling.Value, b.Position.Y);
            }
            if (top != null && (ground == null || top > ground)) ground = top;
        }

        float newFeet = feet + velocity.Y * dt;
        if (ceiling != null && velocity.Y > 0 && newFeet + (hi.Y - lo.Y) > ceiling.Value)
        {
            newFeet = ceiling.Value - (hi.Y - lo.Y);
            velocity.Y = 0;
            hit = true;
        }
        float snap = wasOnFloor && velocity.Y <= 0 ? FloorSnapLength : 0f;
        if (ground != null && velocity.Y <= 0.0001f && newFeet <= ground.Value + snap)
        {
            newFeet = ground.Value;
            velocity.Y = 0;
            _onFloor = true;
        }
        pos.Y = newFeet - lo.Y;

        GlobalPosition = pos;
        Velocity = velocity;
        return hit || _onFloor;
    }
}

/// <summary>The 3D space of a viewport: the bodies in it and their ray queries.</summary>
public class World3D : Resource
{
    internal readonly HashSet<CollisionObject3D> Bodies = new();

    public World3D() { DirectSpaceState = new PhysicsDirectSpaceState3D(this); }

    public PhysicsDirectSpaceState3D DirectSpaceState { get; }
}

/// <summary>Parameters of a ray query.</summary>
public class PhysicsRayQueryParameters3D : RefCounted
{
    public Vector3 From { get; set; }
    public Vector3 To { get; set; }
    public uint CollisionMask { get; set; } = uint.MaxValue;
    public Array<Rid> Exclude { get; set; } = new();
    public bool CollideWithBodies { get; set; } = true;

    public static PhysicsRayQueryParameters3D Create(Vector3 from, Vector3 to, uint collisionMask = uint.MaxValue, Array<Rid> exclude = null) =>
        new() { From = from, To = to, CollisionMask = collisionMask, Exclude = exclude ?? new Array<Rid>() };
}

/// <summary>Queries on the bodies of one world.</summary>
public class PhysicsDirectSpaceState3D : GodotObject
{
    private readonly World3D _world;

    internal PhysicsDirectSpaceState3D(World3D world) { _world = world; }

    /// <summary>The nearest hit of the segment From→To with the bodies whose layer is in the mask and
    /// which are not excluded: "position", "normal", "collider", "collider_id", "rid", "shape";
    /// empty when nothing is hit.</summary>
    public Dictionary IntersectRay(PhysicsRayQueryParameters3D parameters)
    {
        var result = new Dictionary();
        if (!parameters.CollideWithBodies) return result;
        Vector3 from = parameters.From, to = parameters.To;
        float best = float.MaxValue;
        Vector3 bestNormal = Vector3.Zero;
        CollisionObject3D bestBody = null;
        int bestShape = -1;
        foreach (CollisionObject3D body in _world.Bodies.ToList())
        {
            if ((body.CollisionLayer & parameters.CollisionMask) == 0) continue;
            if (parameters.Exclude != null && parameters.Exclude.Contains(body.GetRid())) continue;
            int index = 0;
            foreach (CollisionShape3D shape in body.Shapes)
            {
                if (HitShape(shape, from, to, out float t, out Vector3 normal) && t < best)
                {
                    best = t;
                    bestNormal = normal;
                    bestBody = body;
                    bestShape = index;
                }
                index++;
            }
        }
        if (bestBody == null) return result;
        result["position"] = from + (to - from) * best;
        result["normal"] = bestNormal;
        result["collider"] = bestBody;
        result["collider_id"] = bestBody.GetInstanceId();
        result["rid"] = bestBody.GetRid();
        result["shape"] = bestShape;
        return result;
    }

    private static bool HitShape(CollisionShape3D shape, Vector3 from, Vector3 to, out float t, out Vector3 normal)
    {
        if (shape.Shape is HeightMapShape3D map) return HitHeightMap(shape, map, from, to, out t, out normal);
        Aabb box = shape.WorldBounds();
        // A ray that starts inside a box does not hit it (as with HitFromInside off).
        return Slab(box, from, to, out t, out _, out normal) && t >= 0f;
    }

    /// <summary>Segment/box test: the segment's parameters where it enters and leaves the box
    /// (tEnter below 0 when it starts inside), with the normal of the face entered.</summary>
    private static bool Slab(Aabb box, Vector3 from, Vector3 to, out float tEnter, out float tExit, out Vector3 normal)
    {
        tEnter = float.NegativeInfinity;
        tExit = float.PositiveInfinity;
        normal = Vector3.Zero;
        Vector3 d = to - from, min = box.Position, max = box.End;
        int enterAxis = -1;
        for (int axis = 0; axis < 3; axis++)
        {
            float o = from[axis], dir = d[axis];
            if (Math.Abs(dir) < 1e-12f)
            {
                if (o < min[axis] || o > max[axis]) return false;
                continue;
            }
            float t1 = (min[axis] - o) / dir, t2 = (max[axis] - o) / dir;
            if (t1 > t2) (t1, t2) = (t2, t1);
            if (t1 > tEnter) { tEnter = t1; enterAxis = axis; }
            tExit = Math.Min(tExit, t2);
        }
        if (tEnter > tExit || tExit < 0f || tEnter > 1f) return false;
        if (enterAxis >= 0) normal[enterAxis] = d[enterAxis] > 0 ? -1f : 1f;
        return true;
    }

    /// <summary>Marches the segment over the height map (quarter-unit steps in its space) and refines the crossing.</summary>
    private static bool HitHeightMap(CollisionShape3D shape, HeightMapShape3D map, Vector3 from, Vector3 to, out float t, out Vector3 normal)
    {
        t = 0f;
        normal = Vector3.Up;
        Transform3D xf = shape.GlobalTransform;
        Transform3D inv = xf.AffineInverse();
        Vector3 a = inv * from, b = inv * to;
        Aabb bounds = map.LocalBounds;
        bounds = new Aabb(bounds.Position - new Vector3(0, 0.01f, 0), bounds.Size + new Vector3(0, 0.02f, 0));
        if (!Slab(bounds, a, b, out float t0, out float t1, out _)) return false;
        t0 = Math.Max(t0, 0f);
        t1 = Math.Min(t1, 1f);
        float Above(float s)
        {
            Vector3 p = a + (b - a) * s;
            float? h = map.HeightAt(p.X, p.Z);
            return h == null ? 1f : p.Y - h.Value;
        }
        if (Above(t0) <= 0f) return false;   // starts under the surface
        float lengthXZ = new Vector2(b.X - a.X, b.Z - a.Z).Length() * (t1 - t0);
        int steps = Math.Max(1, (int)MathF.Ceiling(Math.Max(lengthXZ, Math.Abs(b.Y - a.Y) * (t1 - t0)) / 0.25f));
        float prev = t0;
        for (int i = 1; i <= steps; i++)
        {
            float s = t0 + (t1 - t0) * i / steps;
            if (Above(s) > 0f) { prev = s; continue; }
            float lo = prev, hi = s;
            for (int k = 0; k < 20; k++)
            {
                float mid = (lo + hi) / 2f;
                if (Above(mid) > 0f) lo = mid; else hi = mid;
            }
            t = hi;
            Vector3 p = a + (b - a) * t;
            float hx = (map.HeightAt(p.X + 0.05f, p.Z) ?? 0f) - (map.HeightAt(p.X - 0.05f, p.Z) ?? 0f);
            float hz = (map.HeightAt(p.X, p.Z + 0.05f) ?? 0f) - (map.HeightAt(p.X, p.Z - 0.05f) ?? 0f);
            normal = (xf.Basis * new Vector3(-hx / 0.1f, 1f, -hz / 0.1f)).Normalized();
            return true;
        }
        return false;
    }
}

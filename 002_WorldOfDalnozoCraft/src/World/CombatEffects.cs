using System.Collections.Generic;
using Godot;

namespace WorldOfDalnozoCraft.World;

/// <summary>
/// Short-lived bursts of small glowing bits: a spark where a blow lands, a puff where a mob dies
/// and a rising ring on a level-up. Each burst moves its bits, fades them out and then frees
/// itself, like FloatingText and LootBeam; there is no pool.
/// </summary>
public partial class CombatEffects : Node3D
{
    private static readonly Color DeathColor = new(0.55f, 0.5f, 0.62f, 1f);

    private readonly List<(MeshInstance3D Bit, Vector3 Velocity)> _bits = new();
    private StandardMaterial3D _mat = null!;
    private Mesh _bitMesh = null!;
    private Color _color;
    private float _life;
    private float _gravity;
    private float _age;

    /// <summary>Eight bright chips flying out in all directions, gone after 0.35 s.</summary>
    public static void SpawnHitSpark(Node3D parent, Vector3 position, Color color)
    {
        var fx = Create(parent, position, color, 0.35f, 9f, 0.07f);
        for (int i = 0; i < 8; i++)
            fx.AddBit(RandomDirection() * (2.5f + GD.Randf() * 2f));
    }

    /// <summary>Sixteen grey-violet puffs bursting up and out from the body, gone after 0.8 s.</summary>
    public static void SpawnDeathBurst(Node3D parent, Vector3 position)
    {
        var fx = Create(parent, position + Vector3.Up * 0.8f, DeathColor, 0.8f, 3f, 0.14f);
        for (int i = 0; i < 16; i++)
        {
            var d = RandomDirection();
            // Folded upward, so the puff rises from the body rather than into the ground.
            fx.AddBit(new Vector3(d.X, Mathf.Abs(d.Y) + 0.3f, d.Z) * (1.5f + GD.Randf() * 1.5f));
        }
    }

    /// <summary>A ring of twenty bits spreading around the feet and floating up, gone after 1.2 s.</summary>
    public static void SpawnLevelUpBurst(Node3D parent, Vector3 position, Color color)
    {
        // Negative gravity: the bits speed up as they rise.
        var fx = Create(parent, position + Vector3.Up * 0.2f, color, 1.2f, -2f, 0.09f);
        const int count = 20;
        for (int i = 0; i < count; i++)
        {
            float a = Mathf.Tau * i / count;
            fx.AddBit(new Vector3(Mathf.Cos(a) * 1.6f, 1.2f + GD.Randf() * 0.8f, Mathf.Sin(a) * 1.6f));
        }
    }

    private static CombatEffects Create(Node3D parent, Vector3 position, Color color, float life, float gravity, float size)
    {
        var fx = new CombatEffects { _color = color, _life = life, _gravity = gravity };
        // One glowing unshaded material for every bit, so one alpha write fades the whole burst.
        fx._mat = new StandardMaterial3D
        {
            AlbedoColor = color,
            EmissionEnabled = true,
            Emission = color,
            EmissionEnergyMultiplier = 2.0f,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
        };
        fx._bitMesh = new BoxMesh { Size = new Vector3(size, size, size) };
        // Added before GlobalPosition is set, since a global position needs the node in the tree.
        parent.AddChild(fx);
        fx.GlobalPosition = position;
        return fx;
    }

    private void AddBit(Vector3 velocity)
    {
        var bit = new MeshInstance3D { Mesh = _bitMesh, MaterialOverride = _mat };
        AddChild(bit);
        _bits.Add((bit, velocity));
    }

    /// <summary>A uniform-ish direction from three random numbers; never zero length.</summary>
    private static Vector3 RandomDirection()
    {
        var v = new Vector3(GD.Randf() - 0.5f, GD.Randf() - 0.5f, GD.Randf() - 0.5f);
        return v.LengthSquared() < 0.0001f ? Vector3.Up : v.Normalized();
    }

    public override void _Process(double delta)
    {
        float dt = (float)delta;
        _age += dt;
        // Linear fade and shrink over the whole life.
        float k = Mathf.Clamp(1f - _age / _life, 0f, 1f);
        for (int i = 0; i < _bits.Count; i++)
        {
            var (bit, v) = _bits[i];
            v.Y -= _gravity * dt;
            _bits[i] = (bit, v);
            bit.Position += v * dt;
            bit.Scale = Vector3.One * (0.4f + 0.6f * k);
        }
        _mat.AlbedoColor = new Color(_color.R, _color.G, _color.B, k);
        _mat.EmissionEnergyMultiplier = 2f * k;
        if (_age >= _life)
            QueueFree();
    }
}

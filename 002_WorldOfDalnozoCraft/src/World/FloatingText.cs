using Godot;

namespace WorldOfDalnozoCraft.World;

/// <summary>
/// A one-shot <see cref="Label3D"/> that drifts upward while fading out, then frees
/// itself — the single shared "text over an entity" primitive.
///
/// Spawning one is fire-and-forget; there is deliberately no object pool — the
/// simplicity of "spawn, drift, free" is worth more than a pool would buy here.
/// </summary>
public partial class FloatingText : Label3D
{
    /// <summary>Total life: rise, hold, then fade.</summary>
    const float Lifetime = 1.1f;
    /// <summary>Metres per second of upward drift.</summary>
    const float RiseSpeed = 1.4f;
    /// <summary>Seconds the text stays fully opaque before it starts to fade.</summary>
    const float FadeStart = 0.4f;

    private float _age;

    /// <summary>
    /// Spawns one text as a child of <paramref name="parent"/> at
    /// <paramref name="position"/> (global).
    /// </summary>
    public static void Spawn(Node3D parent, Vector3 position, string text, Color color, int fontSize = 40)
    {
        var label = new FloatingText
        {
            Text = text,
            Modulate = color,
            FontSize = fontSize,
            OutlineSize = 8,
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            NoDepthTest = true,
        };
        // The label is added before GlobalPosition is set, since a global position needs the node
        // in the tree.
        parent.AddChild(label);
        label.GlobalPosition = position;
    }

    public override void _Process(double delta)
    {
        _age += (float)delta;
        // Position is local, so the drift is relative to the parent and moves with it.
        Position += Vector3.Up * RiseSpeed * (float)delta;

        // Hold fully opaque at first, then fade out over the rest of the life.
        float alpha = Mathf.Clamp(1.0f - ((_age - FadeStart) / (Lifetime - FadeStart)), 0, 1);
        // Only alpha changes, so the colour passed to Spawn is kept.
        Modulate = new Color(Modulate.R, Modulate.G, Modulate.B, alpha);

        // Freed on the first frame at or past Lifetime, by which point alpha is already 0.
        if (_age >= Lifetime)
            QueueFree();
    }
}

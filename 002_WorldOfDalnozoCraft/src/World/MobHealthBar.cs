using Godot;

namespace WorldOfDalnozoCraft.World;

/// <summary>
/// Floating health bar above a mob: unlit dark backing plate with a green→red fill,
/// billboarded so it always faces the camera.
/// Shown while the mob is the player's current target or has been damaged.
/// </summary>
public partial class MobHealthBar : Node3D
{
    private const float Width = 1.1f;
    private const float Height = 0.13f;

    private MeshInstance3D _fill = null!;
    private StandardMaterial3D _fillMat = null!;
    private float _frac = 1f;

    public static MobHealthBar Create(float yHeight)
    {
        var bar = new MobHealthBar { Position = new Vector3(0, yHeight, 0), Visible = false };

        var back = new MeshInstance3D { Mesh = new QuadMesh { Size = new Vector2(Width + 0.06f, Height + 0.05f) } };
        back.Mesh.SurfaceSetMaterial(0, Flat(new Color(0.03f, 0.03f, 0.04f, 0.85f), 0));
        bar.AddChild(back);

        bar._fillMat = Flat(new Color(0.3f, 0.85f, 0.3f, 1), 1);
        bar._fill = new MeshInstance3D { Mesh = new QuadMesh { Size = new Vector2(Width, Height) } };
        bar._fill.Mesh.SurfaceSetMaterial(0, bar._fillMat);
        bar.AddChild(bar._fill);
        return bar;
    }

    /// <summary>
    /// Render priority 1 on the fill against 0 on the translucent backing keeps the fill drawn on
    /// top.
    /// </summary>
    private static StandardMaterial3D Flat(Color c, int priority) => new()
    {
        AlbedoColor = c,
        Transparency = c.A < 1f ? BaseMaterial3D.TransparencyEnum.Alpha : BaseMaterial3D.TransparencyEnum.Disabled,
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled,
        // Keeps the node's scale under billboarding, so the fill's width shows the health left.
        BillboardKeepScale = true,
        RenderPriority = priority,
    };

    public void SetHealth(float frac, bool targeted)
    {
        _frac = Mathf.Clamp(frac, 0f, 1f);
        // The threshold treats near-full health as full, so float rounding cannot keep an
        // untargeted bar visible.
        Visible = targeted || _frac < 0.999f;
        if (!Visible)
        {
            return;
        }
        _fill.Scale = new Vector3(_frac, 1, 1);
        // Scaling shrinks the quad about its center, so shifting left by half the lost width keeps
        // the left edge fixed; at 0.5, the offset is -1.1*0.5*0.5 = -0.275. The small z offset
        // lifts the fill off the plate.
        _fill.Position = new Vector3(-Width * 0.5f * (1f - _frac), 0, 0.001f);
        // Above half, red fades from 0.95 to 0.3 toward green; at or below half, green fades from
        // 0.82 to 0.15 toward red, so both branches meet near yellow at 0.5.
        _fillMat.AlbedoColor = _frac > 0.5f
            ? new Color(Mathf.Lerp(0.95f, 0.3f, (_frac - 0.5f) * 2f), 0.82f, 0.22f)
            : new Color(0.9f, Mathf.Lerp(0.15f, 0.82f, _frac * 2f), 0.2f);
    }
}

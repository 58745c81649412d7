using Godot;

namespace WorldOfDalnozoCraft.World;

/// <summary>Transient full-screen colour flash.</summary>
public static class ScreenFlash
{
    private static QuadMesh? _flashQuad;
    private static MeshInstance3D? _flashMesh;
    private static StandardMaterial3D? _flashMaterial;
    private static float _flashTimer;
    private static float _flashDuration;
    private static Color _targetColor;
    private static Camera3D? _camera;

    /// <summary>
    /// One shared quad serves every flash; a new call restarts the timer and replaces colour and
    /// duration.
    /// </summary>
    public static void Flash(Camera3D camera, Color color, float duration)
    {
        _camera = camera;
        _targetColor = color;
        _flashDuration = duration;
        _flashTimer = 0f;

        if (_flashQuad == null)
        {
            // A 100x100 unshaded, double-sided alpha quad; it is added under the first camera's
            // parent and that parent is kept for all later flashes.
            _flashQuad = new QuadMesh { Size = new Vector2(100f, 100f) };
            _flashMaterial = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            };
            _flashQuad.Material = _flashMaterial;
            _flashMesh = new MeshInstance3D { Mesh = _flashQuad };
            camera.GetParent().AddChild(_flashMesh);
            _flashMesh.Visible = false;
        }

        _flashMaterial!.AlbedoColor = color;
        _flashMesh!.Visible = true;
    }

    public static void Update(double delta)
    {
        if (_flashMesh == null || !_flashMesh.Visible)
            return;

        _flashTimer += (float)delta;
        // Also covers a zero or negative duration, which hides the flash on the first update
        // instead of dividing by it.
        if (_flashTimer >= _flashDuration)
        {
            _flashMesh.Visible = false;
            return;
        }

        // A linear fade: with duration 0.5 and timer 0.2, alpha is 0.6 times the original alpha.
        float alpha = 1f - (_flashTimer / _flashDuration);
        _flashMaterial!.AlbedoColor = new Color(_targetColor.R, _targetColor.G, _targetColor.B, _targetColor.A * alpha);
    }
}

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

        if (!GodotObject.IsInstanceValid(_flashMesh))
        {
            // A 100x100 unshaded, double-sided alpha quad; it is added under the camera's parent
            // and kept for later flashes until it is freed with that parent (a logout frees the
            // player), when the next flash makes a new one.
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
        if (!GodotObject.IsInstanceValid(_flashMesh) || !_flashMesh!.Visible)
            return;

        _flashTimer += (float)delta;
        // Also covers a zero or negative duration, which hides the flash on the first update
        // instead of dividing by it.
        if (_flashTimer >= _flashDuration)
        {
            _flashMesh.Visible = false;
            return;
        }

        // The quad follows the camera, just in front of it and facing it, so it covers the view.
        _flashMesh.GlobalTransform = _camera!.GlobalTransform.TranslatedLocal(new Vector3(0f, 0f, -0.5f));
        // A linear fade: with duration 0.5 and timer 0.2, alpha is 0.6 times the original alpha.
        float alpha = 1f - (_flashTimer / _flashDuration);
        _flashMaterial!.AlbedoColor = new Color(_targetColor.R, _targetColor.G, _targetColor.B, _targetColor.A * alpha);
    }
}

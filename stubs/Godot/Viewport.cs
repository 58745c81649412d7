// Part of the plain stand-in for the Godot engine's C# API (GodotSharp 4.4): viewports (the root
// window and sub-viewports) with a size, a 3D world and input-handled state. Nothing is drawn; a
// viewport's texture is a blank picture of its size.
#nullable disable

namespace Godot;

/// <summary>A render target with its own 3D world or its parent viewport's.</summary>
public class Viewport : Node
{
    private World3D _ownWorld;
    private bool _inputHandled;

    public new class SignalName : Node.SignalName
    {
        public static readonly StringName SizeChanged = "size_changed";
    }

    /// <summary>Size in pixels.</summary>
    public Vector2I Size { get; set; } = new Vector2I(512, 512);

    /// <summary>Whether this viewport keeps its own 3D world instead of sharing its parent viewport's.</summary>
    public bool OwnWorld3D { get; set; }

    public bool TransparentBg { get; set; }

    /// <summary>The world assigned to this viewport (null: use <see cref="FindWorld3D"/>'s choice).</summary>
    public World3D World3D { get; set; }

    /// <summary>The blank picture of the viewport (nothing is drawn).</summary>
    public ViewportTexture GetTexture() => new ViewportTexture(this);

    /// <summary>The rectangle (0, 0, size) this viewport shows.</summary>
    public Rect2 GetVisibleRect() => new(Vector2.Zero, new Vector2(Size.X, Size.Y));

    /// <summary>The 3D world the nodes under this viewport live in.</summary>
    public World3D FindWorld3D()
    {
        if (World3D != null) return World3D;
        if (!OwnWorld3D && GetParent()?.GetViewport() is Viewport outer) return outer.FindWorld3D();
        return _ownWorld ??= new World3D();
    }

    /// <summary>Stops the current input event from reaching further nodes.</summary>
    public void SetInputAsHandled() => _inputHandled = true;

    public bool IsInputHandled() => _inputHandled;

    internal void SetInputHandled(bool handled) => _inputHandled = handled;
}

/// <summary>The root window of the tree (1280x720).</summary>
public class Window : Viewport
{
    public Window() { Size = new Vector2I(1280, 720); }

    public string Title { get; set; } = "";
}

/// <summary>An off-screen viewport.</summary>
public class SubViewport : Viewport
{
    public enum UpdateMode : long { Disabled = 0, Once = 1, WhenVisible = 2, WhenParentVisible = 3, Always = 4 }

    public UpdateMode RenderTargetUpdateMode { get; set; } = UpdateMode.WhenVisible;
}

// Part of the plain stand-in for the Godot engine's C# API (GodotSharp 4.4): viewports (the root
// window and sub-viewports) with a size and a 3D world. Nothing is drawn; a
// viewport's texture is a blank picture of its size.
#nullable disable

namespace Godot;

/// <summary>A render target with its own 3D world or its parent viewport's.</summary>
public class Viewport : Node
{
    private World3D _ownWorld;

    public new class SignalName : Node.SignalName { }

    /// <summary>Size in pixels.</summary>
    public Vector2I Size { get; set; } = new Vector2I(512, 512);

    /// <summary>Whether this viewport keeps its own 3D world instead of sharing its parent viewport's.</summary>
    public bool OwnWorld3D { get; set; }

    public bool TransparentBg { get; set; }

    /// <summary>The world assigned to this viewport (null: use <see cref="FindWorld3D"/>'s choice).</summary>
    public World3D World3D { get; set; }

    /// <summary>The blank picture of the viewport (nothing is drawn).</summary>
    public ViewportTexture GetTexture() => new ViewportTexture(this);

    /// <summary>The 3D world the nodes under this viewport live in.</summary>
    public World3D FindWorld3D()
    {
        if (World3D != null) return World3D;
        if (!OwnWorld3D && GetParent()?.GetViewport() is Viewport outer) return outer.FindWorld3D();
        return _ownWorld ??= new World3D();
    }
}

/// <summary>The root window of the tree (1280x720).</summary>
public class Window : Viewport
{
    public Window() { Size = new Vector2I(1280, 720); }
}

/// <summary>An off-screen viewport.</summary>
public class SubViewport : Viewport
{
    public enum UpdateMode : long { Disabled = 0, Once = 1, WhenVisible = 2, WhenParentVisible = 3, Always = 4 }

    public UpdateMode RenderTargetUpdateMode { get; set; } = UpdateMode.WhenVisible;
}

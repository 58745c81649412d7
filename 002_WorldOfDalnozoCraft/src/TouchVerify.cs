using Godot;
using WorldOfDalnozoCraft.Ui;

namespace WorldOfDalnozoCraft;

/// <summary>
/// Verification scene: renders the on-screen touch controls over a dark backdrop and
/// screenshots them, so the layout can be checked without a device. Usage:
///   godot --path . --write-movie=user://out.png --quit-after=50 --script res://scenes/TouchVerify.cs
/// </summary>
public partial class TouchVerify : Control
{
    public override void _Ready()
    {
        // Fills the whole viewport so the anchored touch controls lay out against the full screen
        // size.
        SetAnchorsPreset(LayoutPreset.FullRect);

        var backdrop = new ColorRect { Color = new Color(0.10f, 0.14f, 0.20f) };
        backdrop.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(backdrop);

        var label = new Label { Text = "Touch controls (forced visible for verification)" };
        label.Position = new Vector2(24, 20);
        AddChild(label);

        var touch = new TouchControls();
        // Forcing is switched on after AddChild, once the node is in the tree.
        AddChild(touch);
        touch.SetForceEnabled(true);

        // 0.6 s lets the controls lay out and draw at least once before the viewport is read.
        GetTree().CreateTimer(0.6, true).Timeout += Capture;
    }

    private void Capture()
    {
        var image = GetViewport().GetTexture().GetImage();
        var path = "user://touch_verify.png";
        var err = image.SavePng(path);
        GD.Print(err == Error.Ok ? $"TOUCH_VERIFY screenshot saved: {path}" : $"TOUCH_VERIFY save FAILED: {err}");
        GD.Print("=== TOUCH_VERIFY DONE ===");
        // Exits 0 even if the save failed; check the printed line instead.
        GetTree().Quit(0);
    }
}

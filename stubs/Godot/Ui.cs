// Part of the plain stand-in for the Godot engine (GodotSharp 4.4 API, no drawing): canvas items,
// controls, containers, buttons, text fields, ranges and theme resources. Controls hold their
// layout properties, text and state; draw calls draw nothing. Their C# events are raised the
// Godot way, through EmitSignal(<Class>.SignalName.<Signal>, args…), so a caller can press a
// button or submit a field as a user would.
#nullable disable
using System;
using System.Collections.Generic;

namespace Godot;

public enum HorizontalAlignment : long { Left = 0, Center = 1, Right = 2, Fill = 3 }

public enum VerticalAlignment : long { Top = 0, Center = 1, Bottom = 2, Fill = 3 }

/// <summary>Text layout settings (no text is shaped here).</summary>
public class TextServer : RefCounted
{
    public enum AutowrapMode : long { Off = 0, Arbitrary = 1, Word = 2, WordSmart = 3 }

    [Flags]
    public enum JustificationFlag : long
    {
        None = 0, Kashida = 1, WordBound = 2, TrimEdgeSpaces = 4, AfterLastTab = 8, ConstrainEllipsis = 16,
        SkipLastLine = 32, SkipLastLineWithVisibleChars = 64, DoNotSkipSingleLine = 128,
    }

    public enum Direction : long { Auto = 0, Ltr = 1, Rtl = 2, Inherited = 3 }

    public enum Orientation : long { Horizontal = 0, Vertical = 1 }
}

public class Font : Resource
{
}

public class ThemeDBInstance : GodotObject
{
    public Font FallbackFont { get; set; } = new Font();
}

public static class ThemeDB
{
    public static ThemeDBInstance Singleton { get; } = new ThemeDBInstance();

    public static Font FallbackFont
    {
        get => Singleton.FallbackFont;
        set => Singleton.FallbackFont = value;
    }
}

public class StyleBox : Resource
{
}

public class StyleBoxFlat : StyleBox
{
    public Color BgColor { get; set; } = new Color(0.6f, 0.6f, 0.6f, 1f);
    public Color BorderColor { get; set; } = new Color(0.8f, 0.8f, 0.8f, 1f);
    public int BorderWidthLeft { get; set; }
    public int BorderWidthTop { get; set; }
    public int BorderWidthRight { get; set; }
    public int BorderWidthBottom { get; set; }
    public int CornerRadiusTopLeft { get; set; }
    public int CornerRadiusTopRight { get; set; }
    public int CornerRadiusBottomRight { get; set; }
    public int CornerRadiusBottomLeft { get; set; }
}

/// <summary>
/// Base of 2D items: visibility, tint and draw order. Draw calls draw nothing;
/// <see cref="QueueRedraw"/> runs <see cref="_Draw"/> once after the current frame.
/// </summary>
public class CanvasItem : Node
{
    private bool _redrawQueued;

    public bool Visible { get; set; } = true;
    public Color Modulate { get; set; } = new Color(1f, 1f, 1f, 1f);
    public int ZIndex { get; set; }

    /// <summary>In the tree, and neither this item nor a canvas item or canvas layer above it is hidden.</summary>
    public bool IsVisibleInTree()
    {
        for (Node n = this; n != null; n = n.GetParent())
            if ((n is CanvasItem c && !c.Visible) || (n is CanvasLayer l && !l.Visible)) return false;
        return IsInsideTree();
    }

    public virtual void _Draw()
    {
    }

    public void QueueRedraw()
    {
        if (_redrawQueued || !IsInsideTree()) return;
        _redrawQueued = true;
        SceneTree.EnqueueDeferred(() =>
        {
            _redrawQueued = false;
            if (IsInstanceValid(this) && IsVisibleInTree()) _Draw();
        });
    }

    /// <summary>The visible area of the viewport this item is in.</summary>
    public Rect2 GetViewportRect()
    {
        Vector2I size = GetViewport()?.Size ?? new Vector2I(0, 0);
        return new Rect2(new Vector2(0f, 0f), new Vector2(size.X, size.Y));
    }

    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1, bool antialiased = false)
    {
    }

    public void DrawCircle(Vector2 position, float radius, Color color)
    {
    }

    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1, bool antialiased = false)
    {
    }

    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1, bool antialiased = false)
    {
    }

    public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1, int fontSize = 16, Color? modulate = null, TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal)
    {
    }
}

/// <summary>A layer that UI is drawn on; its children are shown only while it is visible.</summary>
public class CanvasLayer : Node
{
    public int Layer { get; set; } = 1;
    public bool Visible { get; set; } = true;
}

/// <summary>A UI element: anchors, position, size, focus and theme overrides (held, not laid out).</summary>
public class Control : CanvasItem
{
    public enum LayoutPreset : long
    {
        TopLeft = 0, TopRight = 1, BottomLeft = 2, BottomRight = 3, CenterLeft = 4, CenterTop = 5, CenterRight = 6,
        CenterBottom = 7, Center = 8, LeftWide = 9, TopWide = 10, RightWide = 11, BottomWide = 12, VcenterWide = 13,
        HcenterWide = 14, FullRect = 15,
    }

    public enum MouseFilterEnum : long { Stop = 0, Pass = 1, Ignore = 2 }

    // One focus owner for the whole window, as in a single-viewport game.
    private static Control _focusOwner;

    private readonly Dictionary<string, Color> _colorOverrides = new();
    private readonly Dictionary<string, int> _fontSizeOverrides = new();
    private readonly Dictionary<string, StyleBox> _styleboxOverrides = new();

    public float AnchorLeft { get; set; }
    public float AnchorTop { get; set; }
    public float AnchorRight { get; set; }
    public float AnchorBottom { get; set; }
    public Vector2 CustomMinimumSize { get; set; }
    public MouseFilterEnum MouseFilter { get; set; } = MouseFilterEnum.Stop;
    public Vector2 Position { get; set; }
    public Vector2 Size { get; set; }
    public string TooltipText { get; set; } = "";

    /// <summary>Sets the anchors to one of the preset layouts (offsets are not modelled).</summary>
    public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false)
    {
        float left = 0f, top = 0f, right = 0f, bottom = 0f;
        switch (preset)
        {
            case LayoutPreset.TopRight: left = right = 1f; break;
            case LayoutPreset.BottomLeft: top = bottom = 1f; break;
            case LayoutPreset.BottomRight: left = right = top = bottom = 1f; break;
            case LayoutPreset.CenterLeft: top = bottom = 0.5f; break;
            case LayoutPreset.CenterTop: left = right = 0.5f; break;
            case LayoutPreset.CenterRight: left = right = 1f; top = bottom = 0.5f; break;
            case LayoutPreset.CenterBottom: left = right = 0.5f; top = bottom = 1f; break;
            case LayoutPreset.Center: left = right = top = bottom = 0.5f; break;
            case LayoutPreset.LeftWide: bottom = 1f; break;
            case LayoutPreset.TopWide: right = 1f; break;
            case LayoutPreset.RightWide: left = right = bottom = 1f; break;
            case LayoutPreset.BottomWide: top = bottom = right = 1f; break;
            case LayoutPreset.VcenterWide: left = right = 0.5f; bottom = 1f; break;
            case LayoutPreset.HcenterWide: top = bottom = 0.5f; right = 1f; break;
            case LayoutPreset.FullRect: right = bottom = 1f; break;
        }
        AnchorLeft = left; AnchorTop = top; AnchorRight = right; AnchorBottom = bottom;
    }

    /// <summary>Marks the current input event as handled (input routing is the tree's job).</summary>
    public void AcceptEvent()
    {
    }

    public void AddThemeColorOverride(StringName name, Color color) => _colorOverrides[name.ToString()] = color;

    public void AddThemeFontSizeOverride(StringName name, int fontSize) => _fontSizeOverrides[name.ToString()] = fontSize;

    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => _styleboxOverrides[name.ToString()] = stylebox;

    /// <summary>Takes keyboard focus; only a control inside the tree can hold it.</summary>
    public void GrabFocus()
    {
        if (!IsInsideTree())
        {
            GD.PrintErr("Control.GrabFocus: the control is not inside the tree.");
            return;
        }
        _focusOwner = this;
    }

    /// <summary>True for the focus owner while it is shown in the tree; hiding it drops the focus.</summary>
    public bool HasFocus()
    {
        if (_focusOwner != null && !_focusOwner.IsVisibleInTree()) _focusOwner = null;
        return _focusOwner == this;
    }

    public void ReleaseFocus()
    {
        if (_focusOwner == this) _focusOwner = null;
    }
}

public class Label : Control
{
    public string Text { get; set; } = "";
    public TextServer.AutowrapMode AutowrapMode { get; set; } = TextServer.AutowrapMode.Off;
    public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Left;
    public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Top;
}

/// <summary>Buttons in one group act as radio buttons: pressing one releases the others.</summary>
public class ButtonGroup : Resource
{
    internal readonly List<BaseButton> Buttons = new();

}

/// <summary>
/// Base of all buttons. <see cref="Pressed"/> and <see cref="Toggled"/> are raised through
/// <c>EmitSignal</c>; setting <see cref="ButtonPressed"/> on a toggle button emits "toggled".
/// </summary>
public class BaseButton : Control
{
    public delegate void ToggledEventHandler(bool toggledOn);

    public new class SignalName : Control.SignalName
    {
        public static readonly StringName Pressed = "pressed";
        public static readonly StringName Toggled = "toggled";
    }

    private bool _pressed;
    private ButtonGroup _group;

    public event Action Pressed;
    public event ToggledEventHandler Toggled;

    public bool Disabled { get; set; }
    public bool ToggleMode { get; set; }

    public ButtonGroup ButtonGroup
    {
        get => _group;
        set
        {
            _group?.Buttons.Remove(this);
            _group = value;
            _group?.Buttons.Add(this);
        }
    }

    /// <summary>Only a toggle button stays pressed; a change emits "toggled" and releases the group's other buttons.</summary>
    public bool ButtonPressed
    {
        get => _pressed;
        set
        {
            if (!ToggleMode || _pressed == value) return;
            _pressed = value;
            if (value && _group != null)
                foreach (BaseButton other in _group.Buttons.ToArray())
                    if (other != this) other.ButtonPressed = false;
            EmitSignal(SignalName.Toggled, value);
        }
    }

    protected override void RaiseSignal(string signal, Variant[] args)
    {
        if (signal == SignalName.Pressed.ToString()) Pressed?.Invoke();
        else if (signal == SignalName.Toggled.ToString()) Toggled?.Invoke(args.Length > 0 && (bool)args[0]);
        else base.RaiseSignal(signal, args);
    }
}

public class Button : BaseButton
{
    public string Text { get; set; } = "";
}

public class CheckBox : Button
{
    public CheckBox() => ToggleMode = true;
}

/// <summary>A drop-down list; the first item added becomes the selected one.</summary>
public class OptionButton : Button
{
    public delegate void ItemSelectedEventHandler(long index);

    public new class SignalName : Button.SignalName
    {
        public static readonly StringName ItemSelected = "item_selected";
    }

    private readonly List<(string Label, int Id)> _items = new();
    private int _selected = -1;

    public event ItemSelectedEventHandler ItemSelected;

    /// <summary>Index of the selected item, or -1.</summary>
    public int Selected
    {
        get => _selected;
        set => Select(value);
    }

    public void AddItem(string label, int id = -1)
    {
        _items.Add((label, id < 0 ? _items.Count : id));
        if (_items.Count == 1) Select(0);
    }

    /// <summary>Selects an item (as the user's pick does) without emitting "item_selected"; -1 clears.</summary>
    public void Select(int idx)
    {
        if (idx < -1 || idx >= _items.Count)
        {
            GD.PrintErr($"OptionButton: index {idx} out of range ({_items.Count} items).");
            return;
        }
        _selected = idx;
        Text = idx < 0 ? "" : _items[idx].Label;
    }

    protected override void RaiseSignal(string signal, Variant[] args)
    {
        if (signal == SignalName.ItemSelected.ToString()) ItemSelected?.Invoke(args.Length > 0 ? (long)args[0] : 0);
        else base.RaiseSignal(signal, args);
    }
}

/// <summary>A one-line text field; text longer than <see cref="MaxLength"/> (when set) is cut.</summary>
public class LineEdit : Control
{
    public delegate void TextSubmittedEventHandler(string newText);

    public new class SignalName : Control.SignalName
    {
        public static readonly StringName TextSubmitted = "text_submitted";
    }

    private string _text = "";
    private int _maxLength;

    public event TextSubmittedEventHandler TextSubmitted;

    public bool Editable { get; set; } = true;
    public string PlaceholderText { get; set; } = "";

    public string Text
    {
        get => _text;
        set => _text = Cut(value ?? "");
    }

    public int MaxLength
    {
        get => _maxLength;
        set
        {
            _maxLength = Math.Max(0, value);
            _text = Cut(_text);
        }
    }

    private string Cut(string s) => _maxLength > 0 && s.Length > _maxLength ? s[.._maxLength] : s;

    protected override void RaiseSignal(string signal, Variant[] args)
    {
        if (signal == SignalName.TextSubmitted.ToString()) TextSubmitted?.Invoke(args.Length > 0 ? (string)args[0] : _text);
        else base.RaiseSignal(signal, args);
    }
}

/// <summary>
/// A value between <see cref="MinValue"/> and <see cref="MaxValue"/>, snapped to <see cref="Step"/>.
/// Changing <see cref="Value"/> emits "value_changed"; <see cref="SetValueNoSignal"/> does not.
/// </summary>
public class Range : Control
{
    public delegate void ValueChangedEventHandler(double value);

    public new class SignalName : Control.SignalName
    {
        public static readonly StringName ValueChanged = "value_changed";
    }

    private double _min, _max = 100, _step = 0.01, _value;

    public event ValueChangedEventHandler ValueChanged;

    public double MinValue
    {
        get => _min;
        set { _min = value; Value = _value; }
    }

    public double MaxValue
    {
        get => _max;
        set { _max = value; Value = _value; }
    }

    public double Step
    {
        get => _step;
        set { _step = value; Value = _value; }
    }

    public double Value
    {
        get => _value;
        set
        {
            double v = Snap(value);
            if (v == _value) return;
            _value = v;
            EmitSignal(SignalName.ValueChanged, v);
        }
    }

    public void SetValueNoSignal(double value) => _value = Snap(value);

    private double Snap(double v)
    {
        if (_step > 0) v = Math.Round((v - _min) / _step) * _step + _min;
        return Math.Clamp(v, _min, Math.Max(_min, _max));
    }

    protected override void RaiseSignal(string signal, Variant[] args)
    {
        if (signal == SignalName.ValueChanged.ToString()) ValueChanged?.Invoke(args.Length > 0 ? (double)args[0] : _value);
        else base.RaiseSignal(signal, args);
    }
}

public class Slider : Range
{
    public Slider() => Step = 1;
}

public class HSlider : Slider
{
}

public class SpinBox : Range
{
    public SpinBox() => Step = 1;
}

public class ProgressBar : Range
{
    public bool ShowPercentage { get; set; } = true;
}

public class Panel : Control
{
}

public class Container : Control
{
}

public class PanelContainer : Container
{
}

public class BoxContainer : Container
{
}

public class VBoxContainer : BoxContainer
{
}

public class HBoxContainer : BoxContainer
{
}

public class ScrollContainer : Container
{
    public enum ScrollMode : long { Disabled = 0, Auto = 1, ShowAlways = 2, ShowNever = 3, Reserve = 4 }

    public ScrollMode VerticalScrollMode { get; set; } = ScrollMode.Auto;
}

public class Separator : Control
{
}

public class HSeparator : Separator
{
}

public class ColorRect : Control
{
    public Color Color { get; set; } = new Color(1f, 1f, 1f, 1f);
}

public class SubViewportContainer : Container
{
    public bool Stretch { get; set; }
}

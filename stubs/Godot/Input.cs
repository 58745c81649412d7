// Part of the plain stand-in for the Godot engine's C# API (GodotSharp 4.4): input. InputMap holds
// actions and their bound events; Input holds the pressed state of actions, keys and pad axes, fed by Input.ParseInputEvent/ActionPress/ActionRelease; parsed events are delivered to the
// nodes' _Input/_UnhandledInput by the next frame of the scene tree.
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

/// <summary>Keyboard key codes (Godot's values).</summary>
public enum Key : long
{
    None = 0, Space = 32, Apostrophe = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
    Key0 = 48, Key1 = 49, Key2 = 50, Key3 = 51, Key4 = 52, Key5 = 53, Key6 = 54, Key7 = 55, Key8 = 56, Key9 = 57,
    A = 65, B = 66, C = 67, D = 68, E = 69, F = 70, G = 71, H = 72, I = 73, J = 74, K = 75, L = 76, M = 77,
    N = 78, O = 79, P = 80, Q = 81, R = 82, S = 83, T = 84, U = 85, V = 86, W = 87, X = 88, Y = 89, Z = 90,
    Quoteleft = 96,
    Escape = 4194305, Tab = 4194306, Backtab = 4194307, Backspace = 4194308, Enter = 4194309, KpEnter = 4194310,
    Insert = 4194311, Delete = 4194312, Home = 4194317, End = 4194318, Left = 4194319, Up = 4194320,
    Right = 4194321, Down = 4194322, Pageup = 4194323, Pagedown = 4194324, Shift = 4194325, Ctrl = 4194326,
    Meta = 4194327, Alt = 4194328, F1 = 4194332, F2 = 4194333, F3 = 4194334, F4 = 4194335, F5 = 4194336,
    F6 = 4194337, F7 = 4194338, F8 = 4194339, F9 = 4194340, F10 = 4194341, F11 = 4194342, F12 = 4194343,
}

/// <summary>Mouse buttons.</summary>
public enum MouseButton : long { None = 0, Left = 1, Right = 2, Middle = 3, WheelUp = 4, WheelDown = 5, WheelLeft = 6, WheelRight = 7 }

/// <summary>Gamepad axes.</summary>
public enum JoyAxis : long { Invalid = -1, LeftX = 0, LeftY = 1, RightX = 2, RightY = 3, TriggerLeft = 4, TriggerRight = 5 }

/// <summary>Gamepad buttons.</summary>
public enum JoyButton : long
{
    Invalid = -1, A = 0, B = 1, X = 2, Y = 3, Back = 4, Guide = 5, Start = 6, LeftStick = 7, RightStick = 8,
    LeftShoulder = 9, RightShoulder = 10, DpadUp = 11, DpadDown = 12, DpadLeft = 13, DpadRight = 14,
}

/// <summary>Base of input events; matches itself against the actions of the <see cref="InputMap"/>.</summary>
public class InputEvent : Resource
{

    public virtual bool IsPressed() => false;
    public virtual bool IsEcho() => false;

    /// <summary>True when this event is one of <paramref name="action"/>'s bound events (or the action
    /// itself) and is a press (echoes only with <paramref name="allowEcho"/>).</summary>
    public bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false) =>
        InputMap.EventMatchesAction(this, action, out bool pressed, out _) && pressed && (allowEcho || !IsEcho());

    /// <summary>Whether this event is the same input as the bound event <paramref name="bound"/>; gives
    /// the press state and strength (deadzone applied for axes).</summary>
    internal virtual bool Matches(InputEvent bound, float deadzone, out bool pressed, out float strength)
    {
        pressed = false;
        strength = 0f;
        return false;
    }
}

public class InputEventFromWindow : InputEvent
{
}

public class InputEventWithModifiers : InputEventFromWindow
{
}

/// <summary>A key press or release.</summary>
public class InputEventKey : InputEventWithModifiers
{
    public bool Pressed { get; set; }
    public bool Echo { get; set; }
    public Key Keycode { get; set; }
    public Key PhysicalKeycode { get; set; }

    public override bool IsPressed() => Pressed;
    public override bool IsEcho() => Echo;

    internal Key EffectiveKey => Keycode != Key.None ? Keycode : PhysicalKeycode;

    internal override bool Matches(InputEvent bound, float deadzone, out bool pressed, out float strength)
    {
        pressed = Pressed;
        strength = Pressed ? 1f : 0f;
        return bound is InputEventKey k && k.EffectiveKey == EffectiveKey && EffectiveKey != Key.None;
    }
}

public class InputEventMouse : InputEventWithModifiers
{
    public Vector2 Position { get; set; }
    public Vector2 GlobalPosition { get; set; }
}

/// <summary>A mouse button press or release (wheel steps are buttons too).</summary>
public class InputEventMouseButton : InputEventMouse
{
    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }

    public override bool IsPressed() => Pressed;

    internal override bool Matches(InputEvent bound, float deadzone, out bool pressed, out float strength)
    {
        pressed = Pressed;
        strength = Pressed ? 1f : 0f;
        return bound is InputEventMouseButton b && b.ButtonIndex == ButtonIndex;
    }
}

public class InputEventMouseMotion : InputEventMouse
{
    public Vector2 Relative { get; set; }
    public Vector2 Velocity { get; set; }
}

public class InputEventScreenTouch : InputEventFromWindow
{
    public int Index { get; set; }
    public Vector2 Position { get; set; }
    public bool Pressed { get; set; }

    public override bool IsPressed() => Pressed;
}

public class InputEventScreenDrag : InputEventFromWindow
{
    public int Index { get; set; }
    public Vector2 Position { get; set; }
    public Vector2 Relative { get; set; }
    public Vector2 Velocity { get; set; }
}

public class InputEventJoypadButton : InputEvent
{
    public JoyButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }

    public override bool IsPressed() => Pressed;

    internal override bool Matches(InputEvent bound, float deadzone, out bool pressed, out float strength)
    {
        pressed = Pressed;
        strength = Pressed ? 1f : 0f;
        return bound is InputEventJoypadButton b && b.ButtonIndex == ButtonIndex;
    }
}

/// <summary>A gamepad axis moved; it counts for a bound axis event pushed the same way.</summary>
public class InputEventJoypadMotion : InputEvent
{
    public JoyAxis Axis { get; set; }
    public float AxisValue { get; set; }

    public override bool IsPressed() => Math.Abs(AxisValue) >= 0.5f;

    internal override bool Matches(InputEvent bound, float deadzone, out bool pressed, out float strength)
    {
        pressed = false;
        strength = 0f;
        if (bound is not InputEventJoypadMotion m || m.Axis != Axis) return false;
        bool sameWay = Math.Sign(m.AxisValue) == Math.Sign(AxisValue) || AxisValue == 0f;
        float value = Math.Abs(AxisValue);
        if (sameWay && value > deadzone)
        {
            pressed = true;
            strength = Math.Clamp((value - deadzone) / (1f - deadzone), 0f, 1f);
        }
        return true;
    }
}

/// <summary>An action pressed or released directly.</summary>
public class InputEventAction : InputEvent
{
    public StringName Action { get; set; } = "";
    public bool Pressed { get; set; }
    public float Strength { get; set; } = 1f;

    public override bool IsPressed() => Pressed;
}

/// <summary>Named actions and the events bound to them.</summary>
public static class InputMap
{
    private sealed class ActionEntry
    {
        public float Deadzone;
        public readonly List<InputEvent> Events = new();
    }

    private static readonly Dictionary<string, ActionEntry> Actions = new();

    public static bool HasAction(StringName action) => Actions.ContainsKey(action.ToString());

    public static void AddAction(StringName action, float deadzone = 0.2f)
    {
        if (HasAction(action)) { GD.PushError($"InputMap: action '{action}' already exists."); return; }
        Actions[action.ToString()] = new ActionEntry { Deadzone = deadzone };
    }

    public static void ActionAddEvent(StringName action, InputEvent @event)
    {
        if (Actions.TryGetValue(action.ToString(), out ActionEntry entry)) entry.Events.Add(@event);
        else GD.PushError($"InputMap: unknown action '{action}'.");
    }

    public static float ActionGetDeadzone(StringName action) =>
        Actions.TryGetValue(action.ToString(), out ActionEntry entry) ? entry.Deadzone : 0f;

    internal static bool EventMatchesAction(InputEvent ev, StringName action, out bool pressed, out float strength)
    {
        pressed = false;
        strength = 0f;
        string name = action.ToString();
        if (ev is InputEventAction a)
        {
            if (a.Action?.ToString() != name) return false;
            pressed = a.Pressed;
            strength = a.Pressed ? a.Strength : 0f;
            return true;
        }
        if (!Actions.TryGetValue(name, out ActionEntry entry)) return false;
        foreach (InputEvent bound in entry.Events)
            if (ev.Matches(bound, entry.Deadzone, out pressed, out strength)) return true;
        return false;
    }

    internal static IEnumerable<string> ActionNames => Actions.Keys;
}

/// <summary>Current input state: actions, keys, pad axes, mouse mode.</summary>
public static class Input
{
    public enum MouseModeEnum : long { Visible = 0, Hidden = 1, Captured = 2, Confined = 3, ConfinedHidden = 4 }

    private sealed class ActionState
    {
        public bool Pressed;
        public float Strength;
        public ulong PressedFrame;
    }

    private static readonly object Gate = new();
    private static readonly Dictionary<string, ActionState> States = new();
    private static readonly HashSet<Key> Keys = new();
    private static readonly Dictionary<JoyAxis, float> JoyAxes = new();
    private static readonly List<InputEvent> Queue = new();
    private static ulong _frame;

    public static MouseModeEnum MouseMode { get; set; } = MouseModeEnum.Visible;

    /// <summary>Feeds an event: the state changes now, and the event reaches the nodes next frame.</summary>
    public static void ParseInputEvent(InputEvent @event)
    {
        lock (Gate)
        {
            switch (@event)
            {
                case InputEventKey k:
                    if (k.Pressed) Keys.Add(k.EffectiveKey); else Keys.Remove(k.EffectiveKey);
                    break;
                case InputEventJoypadMotion jm:
                    JoyAxes[jm.Axis] = jm.AxisValue;
                    break;
            }
            if (@event is InputEventAction a) SetAction(a.Action.ToString(), a.Pressed, a.Strength);
            else
                foreach (string action in InputMap.ActionNames.ToList())
                    if (InputMap.EventMatchesAction(@event, action, out bool pressed, out float strength) && !@event.IsEcho())
                        SetAction(action, pressed, strength);
            Queue.Add(@event);
        }
    }

    /// <summary>Presses an action as if its input were held (no event is sent).</summary>
    public static void ActionPress(StringName action, float strength = 1f)
    {
        lock (Gate) SetAction(action.ToString(), true, strength);
    }

    public static void ActionRelease(StringName action)
    {
        lock (Gate) SetAction(action.ToString(), false, 0f);
    }

    public static bool IsActionPressed(StringName action, bool exactMatch = false)
    {
        lock (Gate) return States.TryGetValue(action.ToString(), out ActionState s) && s.Pressed;
    }

    /// <summary>True during the first frame after the action went down.</summary>
    public static bool IsActionJustPressed(StringName action, bool exactMatch = false)
    {
        lock (Gate) return States.TryGetValue(action.ToString(), out ActionState s) && s.Pressed && s.PressedFrame == _frame;
    }

    private static float Strength(StringName action)
    {
        lock (Gate) return States.TryGetValue(action.ToString(), out ActionState s) && s.Pressed ? s.Strength : 0f;
    }

    /// <summary>2D input from four actions, limited to length 1; deadzone -1 uses the actions' average deadzone.</summary>
    public static Vector2 GetVector(StringName negativeX, StringName positiveX, StringName negativeY, StringName positiveY, float deadzone = -1f)
    {
        var v = new Vector2(Strength(positiveX) - Strength(negativeX), Strength(positiveY) - Strength(negativeY));
        if (deadzone < 0f)
            deadzone = 0.25f * (InputMap.ActionGetDeadzone(negativeX) + InputMap.ActionGetDeadzone(positiveX)
                + InputMap.ActionGetDeadzone(negativeY) + InputMap.ActionGetDeadzone(positiveY));
        float length = v.Length();
        if (length <= deadzone) return Vector2.Zero;
        if (length > 1f) return v / length;
        // Rescale so the output starts at 0 just outside the deadzone.
        return v * (Mathf.Clamp((length - deadzone) / (1f - deadzone), 0f, 1f) / length);
    }

    public static bool IsKeyPressed(Key keycode)
    {
        lock (Gate) return Keys.Contains(keycode);
    }

    /// <summary>Last value (-1..1) reported for the axis.</summary>
    public static float GetJoyAxis(int device, JoyAxis axis)
    {
        lock (Gate) return JoyAxes.TryGetValue(axis, out float v) ? v : 0f;
    }

    /// <summary>Called by the scene tree at the start of each frame.</summary>
    internal static void BeginFrame(ulong frame)
    {
        lock (Gate) _frame = frame;
    }

    /// <summary>The events parsed since the last frame, in order.</summary>
    internal static List<InputEvent> TakeQueuedEvents()
    {
        lock (Gate)
        {
            var events = Queue.ToList();
            Queue.Clear();
            return events;
        }
    }

    private static void SetAction(string action, bool pressed, float strength)
    {
        if (!States.TryGetValue(action, out ActionState s)) States[action] = s = new ActionState();
        if (pressed && !s.Pressed) s.PressedFrame = _frame + 1;
        s.Pressed = pressed;
        s.Strength = pressed ? strength : 0f;
    }
}

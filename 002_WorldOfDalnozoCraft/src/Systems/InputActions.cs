/*
 * Registers the game's input actions with Godot's InputMap at startup. Each action gets a keyboard
 * or mouse binding, and some also get a gamepad binding. Keyboard and mouse bindings are added
 * only when the action is new, so bindings defined elsewhere for those actions are kept. Gamepad
 * bindings are appended to whatever action exists.
 */
using Godot;

namespace WorldOfDalnozoCraft.Systems;

public static class InputActions
{
    public static void EnsureRegistered()
    {
        AddKey("sprint", Key.Shift);
        AddKey("pause_menu", Key.Escape);
        AddKey("toggle_settings", Key.P);
        AddKey("target_nearest", Key.Tab);
        AddKey("guard", Key.X);
        AddMouseButton("attack_or_interact", MouseButton.Left);
        // The keys the HUD hint and pause menu name.
        AddKey("move_forward", Key.W);
        AddKey("move_back", Key.S);
        AddKey("move_left", Key.A);
        AddKey("move_right", Key.D);
        AddKey("jump", Key.Space);
        AddKey("ability_1", Key.Key1);
        AddKey("ability_2", Key.Key2);
        AddKey("ability_3", Key.Key3);
        AddKey("toggle_gear", Key.I);
        AddKey("toggle_craft", Key.K);
        AddKey("toggle_shop", Key.B);
        AddKey("toggle_talents", Key.T);
        AddKey("toggle_quest_log", Key.L);
        AddKey("toggle_character", Key.C);
        AddKey("toggle_map", Key.M);
        AddKey("toggle_guild", Key.G);

        // This block must come after the keyboard and mouse block. If it ran first, it would
        // create these actions and AddKey would then skip them, leaving no keyboard binding. In
        // this order every action here already exists, so the joypad deadzones below are not
        // applied to it.
        AddJoyAxis("move_forward", JoyAxis.LeftY, -1f);
        AddJoyAxis("move_back", JoyAxis.LeftY, 1f);
        AddJoyAxis("move_left", JoyAxis.LeftX, -1f);
        AddJoyAxis("move_right", JoyAxis.LeftX, 1f);
        AddJoyButton("jump", JoyButton.A);
        AddJoyButton("sprint", JoyButton.LeftStick);
        // The right trigger drives attack_or_interact and is read as an axis pushed toward +1.
        AddJoyAxis("attack_or_interact", JoyAxis.TriggerRight, 1f);
        AddJoyButton("toggle_settings", JoyButton.Back);
        AddJoyButton("target_nearest", JoyButton.RightShoulder);
        AddJoyButton("guard", JoyButton.LeftShoulder);
    }

    private static void AddKey(string action, Key key)
    {
        if (InputMap.HasAction(action)) return;
        InputMap.AddAction(action, deadzone: 0.2f);
        InputMap.ActionAddEvent(action, new InputEventKey { Keycode = key });
    }

    private static void AddMouseButton(string action, MouseButton button)
    {
        if (InputMap.HasAction(action)) return;
        InputMap.AddAction(action, deadzone: 0.2f);
        InputMap.ActionAddEvent(action, new InputEventMouseButton { ButtonIndex = button });
    }

    private static void AddJoyAxis(string action, JoyAxis axis, float axisValue)
    {
        if (!InputMap.HasAction(action)) InputMap.AddAction(action, deadzone: 0.5f);
        InputMap.ActionAddEvent(action, new InputEventJoypadMotion { Axis = axis, AxisValue = axisValue });
    }

    private static void AddJoyButton(string action, JoyButton button)
    {
        if (!InputMap.HasAction(action)) InputMap.AddAction(action, deadzone: 0.2f);
        InputMap.ActionAddEvent(action, new InputEventJoypadButton { ButtonIndex = button });
    }
}

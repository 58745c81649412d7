/*
 * Turns screen touches into the game's named input actions. A finger that lands on a round button
 * presses that button's action until the same finger lifts. A finger landing elsewhere on the left
 * half becomes a floating joystick whose drag sets analogue move strengths, and a finger on the
 * right half passes its drag deltas to the player's look. Fingers are tracked by touch index, so
 * several can act at once, but only one joystick finger and one look finger at a time. Button
 * positions are recomputed every frame from the viewport size, and while the Hud reports a modal
 * open, only touch releases are handled.
 */
using System.Collections.Generic;
using Godot;
using WorldOfDalnozoCraft.Entities;

namespace WorldOfDalnozoCraft.Ui;

/// <summary>
/// Touch-Steuerung: ein Bewegungs-Joystick (linke Bildschirmhälfte, positionsunabhängig: Berührung irgendwo links
/// ziehen = laufen), die Blickfläche (rechte Hälfte ziehen), dazu Aktions-Knöpfe. Liefert die bestehenden
/// Eingabe-Aktionen (laufen/springen/angreifen/zielen/Fähigkeiten/Menü) rein über Touch, genau wie Maus und
/// Controller — ohne Touch-Bildschirm bleibt die Leiste unsichtbar.
/// </summary>
public partial class TouchControls : Control
{
    public Player? Player;
    public Hud? Hud;
    /// <summary>
    /// Visible is true when forced or when a touchscreen exists, so turning the force off hides the
    /// controls only on devices without one.
    /// </summary>
    public void SetForceEnabled(bool on) => Visible = on || DisplayServer.IsTouchscreenAvailable();

    /// <summary>
    /// -1 means no finger owns the joystick; otherwise this holds the touch index that started it,
    /// which later drag and release events are matched against.
    /// </summary>
    private int _moveFinger = -1;
    private int _lookFinger = -1;
    /// <summary>
    /// _joyOrigin is where the move finger first landed and stays the joystick centre; _joyThumb is
    /// the finger position clamped to JoyRadius.
    /// </summary>
    private Vector2 _joyOrigin, _joyThumb;
    private const float JoyRadius = 90f;
    /// <summary>
    /// Fraction of JoyRadius: 0.14 × 90 ≈ 12.6 pixels of drag before any movement registers.
    /// </summary>
    private const float JoyDeadzone = 0.14f;

    private sealed class TouchButton
    {
        public Vector2 Center;
        public float Radius;
        public string Action = "";
        public Color Tint;
        public string Label = "";
        /// <summary>
        /// Touch index holding this button, or -1; only the release of that same index sends the
        /// matching unpress.
        /// </summary>
        public int Finger = -1;
    }
    private readonly List<TouchButton> _buttons = new();

    public override void _Ready()
    {
        SetAnchorsPreset(LayoutPreset.FullRect);
        // Touches are read in _Input rather than through GUI input, so this control does not block
        // clicks meant for controls beneath it.
        MouseFilter = MouseFilterEnum.Ignore;
        ZIndex = 5;

        Color cool = new(0.55f, 0.75f, 1.0f, 1f), warm = new(1f, 0.7f, 0.35f, 1f);
        // LayoutButtons picks buttons by list index, so this order (attack, jump, target,
        // abilities 1–3, menu) must be kept.
        _buttons.Add(new TouchButton { Action = "attack_or_interact", Label = "⚔", Tint = warm });
        _buttons.Add(new TouchButton { Action = "jump", Label = "⤴", Tint = cool });
        _buttons.Add(new TouchButton { Action = "target_nearest", Label = "⊙", Tint = cool });
        _buttons.Add(new TouchButton { Action = "ability_1", Label = "1", Tint = cool });
        _buttons.Add(new TouchButton { Action = "ability_2", Label = "2", Tint = cool });
        _buttons.Add(new TouchButton { Action = "ability_3", Label = "3", Tint = cool });
        _buttons.Add(new TouchButton { Action = "pause_menu", Label = "☰", Tint = cool });

        Visible = DisplayServer.IsTouchscreenAvailable();
        LayoutButtons();
    }

    public override void _Process(double delta)
    {
        if (!Visible) return;
        LayoutButtons();
        // Solange eine Oberfläche offen ist, wird der Joystick-Finger freigegeben.
        if (Hud?.AnyModalOpen == true && _moveFinger != -1) ReleaseJoystick();
        // Redraws every frame so the joystick thumb and pressed-button shading follow the fingers.
        QueueRedraw();
    }

    private void LayoutButtons()
    {
        Vector2 s = GetViewportRect().Size;
        const float margin = 24f;
        float r = 40f;
        TouchButton atk = _buttons[0]; atk.Radius = 58f;
        // Example for a 1280×720 viewport: attack sits at (1198, 638), inset by the margin plus
        // its 58 radius.
        atk.Center = new Vector2(s.X - margin - atk.Radius, s.Y - margin - atk.Radius);
        // Jump sits left of attack with a 16-pixel gap between the circles: (1198 − 58 − 40 − 16,
        // 638 + 8) = (1084, 646).
        TouchButton jmp = _buttons[1]; jmp.Radius = r; jmp.Center = atk.Center + new Vector2(-atk.Radius - r - 16f, 8f);
        TouchButton tgt = _buttons[2]; tgt.Radius = r; tgt.Center = atk.Center + new Vector2(0f, -atk.Radius - r - 16f);
        // Ability 1 sits 40 pixels above jump (646 − 40 − 34 − 40 = 532); abilities 2 and 3 step
        // 78 pixels left, leaving 10 pixels between the 34-radius circles.
        TouchButton b1 = _buttons[3]; b1.Radius = 34f; b1.Center = jmp.Center + new Vector2(0f, -r - 34f - 40f);
        TouchButton b2 = _buttons[4]; b2.Radius = 34f; b2.Center = b1.Center + new Vector2(-78f, 0f);
        TouchButton b3 = _buttons[5]; b3.Radius = 34f; b3.Center = b1.Center + new Vector2(-156f, 0f);
        TouchButton mnu = _buttons[6]; mnu.Radius = 32f; mnu.Center = new Vector2(s.X - margin - 32f, margin + 32f);
    }

    public override void _Input(InputEvent @event)
    {
        if (!Visible) return;
        // Eine offene Oberfläche bekommt die Eingaben; gehaltene Knöpfe werden beim Loslassen trotzdem gelöst.
        if (Hud?.AnyModalOpen == true)
        {
            // Letting releases through means a button held when the modal opened still gets its
            // unpress; the joystick is released by _Process instead.
            if (@event is InputEventScreenTouch up && !up.Pressed) OnTouchUp(up);
            return;
        }
        switch (@event)
        {
            // The guarded pressed case must stay before the unguarded one, or every touch would be
            // handled as a release.
            case InputEventScreenTouch t when t.Pressed:
                OnTouchDown(t);
                break;
            case InputEventScreenTouch t:
                OnTouchUp(t);
                break;
            case InputEventScreenDrag d:
                OnDrag(d);
                break;
        }
    }

    private void OnTouchDown(InputEventScreenTouch t)
    {
        // Knöpfe gewinnen, sonst Joystick (linke Hälfte) oder Blick (rechte Hälfte), falls noch frei.
        foreach (TouchButton b in _buttons)
            if (t.Position.DistanceTo(b.Center) <= b.Radius)
            {
                b.Finger = t.Index;
                // Feeds a press of the named action into the input system, so the game sees it as
                // it would a key or controller button.
                Input.ParseInputEvent(new InputEventAction { Action = b.Action, Pressed = true });
                AcceptEvent();
                return;
            }
        // A touch in a half whose finger slot is already taken is still consumed below but
        // otherwise ignored.
        bool leftHalf = t.Position.X < GetViewportRect().Size.X * 0.5f;
        if (leftHalf && _moveFinger == -1)
        {
            _moveFinger = t.Index;
            _joyOrigin = t.Position;
            _joyThumb = t.Position;
        }
        else if (!leftHalf && _lookFinger == -1)
        {
            _lookFinger = t.Index;
        }
        AcceptEvent();
    }

    private void OnTouchUp(InputEventScreenTouch t)
    {
        // A finger holds at most one button, so the first match ends the handling.
        foreach (TouchButton b in _buttons)
            if (b.Finger == t.Index)
            {
                b.Finger = -1;
                Input.ParseInputEvent(new InputEventAction { Action = b.Action, Pressed = false });
                AcceptEvent();
                return;
            }
        if (t.Index == _moveFinger) { ReleaseJoystick(); AcceptEvent(); return; }
        if (t.Index == _lookFinger) { _lookFinger = -1; AcceptEvent(); }
    }

    private void OnDrag(InputEventScreenDrag d)
    {
        if (d.Index == _moveFinger) { _joyThumb = d.Position; UpdateMove(); AcceptEvent(); return; }
        if (d.Index == _lookFinger)
        {
            // Relative is the pixel movement since the previous drag event, so look speed follows
            // finger speed.
            Player?.ApplyTouchLook(d.Relative);
            AcceptEvent();
        }
    }

    private void UpdateMove()
    {
        Vector2 delta = _joyThumb - _joyOrigin;
        // Example: a drag to (180, 0) from the origin clamps to (90, 0), and the drawn thumb sits
        // on the rim.
        if (delta.Length() > JoyRadius) delta = delta.Normalized() * JoyRadius;
        _joyThumb = _joyOrigin + delta;

        // Example: delta (45, −45) gives v (0.5, −0.5), length ≈ 0.71, which is past the deadzone,
        // so move_right and move_forward are each set to 0.5.
        Vector2 v = delta / JoyRadius;
        if (v.Length() < JoyDeadzone) v = Vector2.Zero;

        SetStrength("move_right", Mathf.Max(0f, v.X));
        SetStrength("move_left", Mathf.Max(0f, -v.X));
        SetStrength("move_back", Mathf.Max(0f, v.Y));
        SetStrength("move_forward", Mathf.Max(0f, -v.Y));
    }

    private static void SetStrength(string action, float strength)
    {
        // Near-zero strength releases the action, so the opposite direction is let go once the
        // thumb crosses the centre.
        if (strength > 0.001f) Input.ActionPress(action, strength);
        else Input.ActionRelease(action);
    }

    private readonly string[] _moveActions = { "move_left", "move_right", "move_forward", "move_back" };
    private void ReleaseJoystick()
    {
        _moveFinger = -1;
        // All four are released so the player stops even if the last drag left several pressed.
        foreach (string a in _moveActions) Input.ActionRelease(a);
    }

    public override void _Draw()
    {
        if (!Visible || Hud?.AnyModalOpen == true) return;
        if (_moveFinger != -1)
        {
            DrawCircle(_joyOrigin, JoyRadius, new Color(1f, 1f, 1f, 0.10f));
            DrawArc(_joyOrigin, JoyRadius, 0f, Mathf.Tau, 40, new Color(0.7f, 0.85f, 1f, 0.55f), 3f, true);
            DrawCircle(_joyThumb, 34f, new Color(0.7f, 0.85f, 1f, 0.35f));
            DrawCircle(_joyThumb, 34f, new Color(0.85f, 0.92f, 1f, 0.85f));
        }
        Font font = ThemeDB.Singleton.FallbackFont;
        foreach (TouchButton b in _buttons)
        {
            bool down = b.Finger != -1;
            Color fill = new(b.Tint.R, b.Tint.G, b.Tint.B, down ? 0.5f : 0.22f);
            DrawCircle(b.Center, b.Radius, fill);
            DrawArc(b.Center, b.Radius, 0f, Mathf.Tau, 32, new Color(b.Tint.R, b.Tint.G, b.Tint.B, 0.85f), 2.5f, true);
            if (font != null)
            {
                // Font size is 90% of the radius, e.g. 52 for the attack button; the offsets
                // roughly centre the glyph on the button.
                int fs = (int)(b.Radius * 0.9f);
                DrawString(font, b.Center + new Vector2(-fs * 0.32f, fs * 0.34f), b.Label,
                    HorizontalAlignment.Left, -1, fs, new Color(1f, 1f, 1f, 0.92f));
            }
        }
    }
}

/*
 * Drives a Godot CharacterBody3D player. Input handlers accumulate look yaw and pitch, a zoom
 * target and a jump buffer, and the physics step turns them into body rotation, eased horizontal
 * velocity, coyote-time jumps, manual gravity and a MoveAndSlide call. Each physics step ends by
 * placing the camera: it eases toward the requested distance, switches to first person at or below
 * MinCamDistance, and is pulled in front of any geometry a ray hits. Noclip mode skips collision
 * and gravity and moves Position directly. Camera and model work is skipped until BindCamera and
 * SetBodyModel supply them.
 */
using Godot;
using WorldOfDalnozoCraft.Systems;

namespace WorldOfDalnozoCraft.Entities;

public partial class Player : CharacterBody3D
{
    [Export] public float WalkSpeed = 5.2f;
    [Export] public float SprintMult = 1.7f;
    [Export] public float JumpVelocity = 9.2f;
    /// <summary>
    /// Applied only while airborne; at 24 a 9.2 jump peaks after about 0.38 s.
    /// </summary>
    [Export] public float Gravity = 24.0f;          // or use project's gravity
    [Export] public float Acceleration = 34f;    // ground accel
    [Export] public float Deceleration = 40f;
    /// <summary>
    /// Seconds after leaving the floor during which a jump is still accepted.
    /// </summary>
    [Export] public float CoyoteTime = 0.12f;
    /// <summary>
    /// Seconds a jump press is remembered, so a press just before landing still jumps.
    /// </summary>
    [Export] public float JumpBufferTime = 0.12f;

    [Export] public float PivotHeight = 1.55f;
    /// <summary>
    /// At or below this distance the view is first person; it is also the closest a collision can
    /// pull the camera.
    /// </summary>
    [Export] public float MinCamDistance = 0.35f;
    [Export] public float MaxCamDistance = 13f;
    [Export] public float ZoomStep = 0.9f;
    [Export] public float MinPitch = -1.3f;   // radians (lower bound)
    [Export] public float MaxPitch = 1.15f;    // radians (upper bound)

    /// <summary>
    /// Zeroes move, sprint and jump input, but look and zoom still respond.
    /// </summary>
    public bool MovementLocked;

    private Camera3D _camera;
    private Node3D _bodyModel;
    private CharacterAnimator _animator;
    private GearProps _gearProps;
    private float _lookYaw, _lookPitch;
    /// <summary>
    /// Requested distance; _currentCamDistance trails it at 20 units per second.
    /// </summary>
    private float _cameraDistance = 5.0f;
    private float _currentCamDistance = 5.0f;
    private float _coyoteTimer, _jumpBufferTimer;

    public bool Noclip { get; private set; }
    [Export] public float NoclipSpeed = 14f;
    public void SetNoclip(bool enabled)
    {
        Noclip = enabled;
        // Restoring writes 1u, so the body ends up on layer 1 and masks layer 1 only.
        CollisionLayer = enabled ? 0u : 1u;   // stop colliding
        CollisionMask = enabled ? 0u : 1u;
        Velocity = Vector3.Zero;              // kill any momentum
    }

    public override void _Ready()
    {
        Input.MouseMode = Input.MouseModeEnum.Captured;
        // Slopes up to 62 degrees count as floor, and snapping keeps the body on downhill slopes
        // within 0.6.
        FloorMaxAngle = Mathf.DegToRad(62.0f);
        FloorSnapLength = 0.6f;
    }

    public void BindCamera(Camera3D camera)
    {
        _camera = camera;
        _camera.Fov = GameSettings.Fov;
    }

    // The model is parented to the player; its animator and gear props are
    // looked up inside it.
    public void SetBodyModel(Node3D model)
    {
        _bodyModel = model;
        AddChild(model);
        _animator = CharacterAnimator.Find(model);
        _gearProps = GearProps.Find(model);
    }

    // Shows which weapon/armor the player currently carries on the model.
    public void SetGearVisual(string weaponRarity, string armorRarity)
        => _gearProps?.SetGear(weaponRarity, armorRarity);

    // One-shot attack swing.
    public void PlayAttack() => _animator?.TriggerAttack();

    // Apply an external orientation (yaw rotates body through _PhysicsProcess,
    // pitch feeds the camera direction).
    public void SetLook(float yawRadians, float pitchRadians)
    {
        _lookYaw = yawRadians;
        _lookPitch = Mathf.Clamp(pitchRadians, MinPitch, MaxPitch);
    }

    // Touch-drag look (mobile): rotate without needing mouse-capture input events.
    public void ApplyTouchLook(Vector2 relative)
    {
        _lookYaw -= relative.X * GameSettings.MouseSensitivity;
        _lookPitch += relative.Y * GameSettings.MouseSensitivity * (GameSettings.InvertY ? 1 : -1);
        _lookPitch = Mathf.Clamp(_lookPitch, MinPitch, MaxPitch);
    }

    /// <summary>
    /// Clamps to 0 rather than MinCamDistance, so zooming in far enough switches to first person.
    /// </summary>
    public void AdjustZoom(float delta) => _cameraDistance = Mathf.Clamp(_cameraDistance + delta, 0f, MaxCamDistance);
    public void ApplyFov() { if (_camera != null) _camera.Fov = GameSettings.Fov; }

    public override void _UnhandledInput(InputEvent @event)
    {
        // Mouse look only applies while captured; pitch is negated unless InvertY is set.
        if (@event is InputEventMouseMotion motion && Input.MouseMode == Input.MouseModeEnum.Captured)
        {
            _lookYaw -= motion.Relative.X * GameSettings.MouseSensitivity;
            _lookPitch += motion.Relative.Y * GameSettings.MouseSensitivity * (GameSettings.InvertY ? 1 : -1);
            _lookPitch = Mathf.Clamp(_lookPitch, MinPitch, MaxPitch);
        }

        if (@event is InputEventMouseButton mb && mb.Pressed && Input.MouseMode == Input.MouseModeEnum.Captured)
        {
            // Each notch changes the target by ZoomStep; for example, four wheel-up notches from
            // 5.0 give 1.4.
            if (mb.ButtonIndex == MouseButton.WheelUp)
                _cameraDistance = Mathf.Clamp(_cameraDistance - ZoomStep, 0f, MaxCamDistance);
            else if (mb.ButtonIndex == MouseButton.WheelDown)
                _cameraDistance = Mathf.Clamp(_cameraDistance + ZoomStep, 0f, MaxCamDistance);
        }

        // The press only arms the buffer; _PhysicsProcess performs the jump.
        if (!MovementLocked && @event.IsActionPressed("jump"))
            _jumpBufferTimer = JumpBufferTime;
    }

    public override void _PhysicsProcess(double delta)
    {
        float dt = (float)delta;

        if (Noclip)
        {
            HandleNoclipMovement(dt);
            UpdateCamera(dt);
            return;
        }

        // gamepad look
        float gx = Input.GetJoyAxis(0, JoyAxis.RightX);
        float gy = Input.GetJoyAxis(0, JoyAxis.RightY);
        // A 0.2 dead zone ignores stick drift; this pitch clamp uses fixed bounds rather than
        // MinPitch and MaxPitch.
        if (Mathf.Abs(gx) > 0.2f || Mathf.Abs(gy) > 0.2f)
        {
            _lookYaw -= gx * GameSettings.GamepadLookSpeed * dt;
            _lookPitch += gy * GameSettings.GamepadLookSpeed * dt * (GameSettings.InvertY ? 1 : -1);
            _lookPitch = Mathf.Clamp(_lookPitch, -1.5207964f, 1.5207964f);
        }

        // orientation
        Rotation = new Vector3(Rotation.X, _lookYaw, Rotation.Z);

        Vector2 input = MovementLocked ? Vector2.Zero : Input.GetVector("move_left", "move_right", "move_forward", "move_back");
        bool sprint = !MovementLocked && Input.IsActionPressed("sprint");
        float targetSpeed = WalkSpeed * (sprint ? SprintMult : 1f);
        Vector3 forward = -Transform.Basis.Z;
        // Forward input gives negative Y, hence -input.Y. Only vectors longer than 1 are
        // normalized, so partial analog input keeps its smaller magnitude.
        Vector3 wish = (Transform.Basis.X * input.X + forward * -input.Y);
        if (wish.LengthSquared() > 1f) wish = wish.Normalized();

        var v = Velocity;
        Vector3 desired = new Vector3(wish.X * targetSpeed, 0, wish.Z * targetSpeed);
        Vector3 cur = new Vector3(v.X, 0, v.Z);
        // The change per step is capped; at 60 Hz with accel 34, reaching 5.2 from rest takes 10
        // steps.
        float accel = wish.LengthSquared() > 0.001f ? Acceleration : Deceleration;
        var moved = cur.MoveToward(desired, accel * dt);
        v.X = moved.X; v.Z = moved.Z;

        bool grounded = IsOnFloor();
        // Refilled on every grounded step, then counts down once airborne.
        _coyoteTimer = grounded ? CoyoteTime : Mathf.Max(0, _coyoteTimer - dt);
        _jumpBufferTimer = Mathf.Max(0, _jumpBufferTimer - dt);

        // Keeps downward speed from accumulating while standing.
        if (grounded && v.Y < 0) v.Y = 0;
        // Both timers are cleared so one press or window yields one jump; gravity is skipped on
        // the jump step.
        if (_jumpBufferTimer > 0 && _coyoteTimer > 0)
        {
            v.Y = JumpVelocity;
            _jumpBufferTimer = 0;
            _coyoteTimer = 0;
        }
        else if (!grounded)
        {
            v.Y -= Gravity * dt;
        }

        Velocity = v;
        MoveAndSlide();

        // Read after MoveAndSlide, so walls that stop the body also stop the walk animation.
        if (_animator != null)
            _animator.Speed = new Vector2(Velocity.X, Velocity.Z).Length();

        UpdateCamera(dt);
    }

    private void HandleNoclipMovement(float dt)
    {
        Rotation = new Vector3(Rotation.X, _lookYaw, Rotation.Z);
        Vector2 input = MovementLocked ? Vector2.Zero : Input.GetVector("move_left", "move_right", "move_forward", "move_back");
        // Descending reads the Ctrl key directly, not an input action.
        float up = MovementLocked ? 0f :
                   (Input.IsActionPressed("jump") ? 1f : 0f) - (Input.IsKeyPressed(Key.Ctrl) ? 1f : 0f);
        Vector3 forward = -Transform.Basis.Z;
        Vector3 wish = Transform.Basis.X * input.X + forward * -input.Y + Vector3.Up * up;
        if (wish.LengthSquared() > 1f) wish = wish.Normalized();
        float speed = NoclipSpeed * (!MovementLocked && Input.IsActionPressed("sprint") ? SprintMult : 1f);
        // Moves without MoveAndSlide, so nothing blocks it and Velocity stays zero.
        Position += wish * speed * dt;
    }

    private void UpdateCamera(float dt)
    {
        if (_camera == null) return;
        // Zooming from 5 to 13 takes 0.4 s at this rate.
        _currentCamDistance = Mathf.MoveToward(_currentCamDistance, _cameraDistance, 20f * dt);

        float cp = Mathf.Cos(_lookPitch), sp = Mathf.Sin(_lookPitch);
        // Unit look vector; yaw 0 and pitch 0 give (0, 0, -1), matching the body's -Z forward.
        Vector3 camDir = new Vector3(-Mathf.Sin(_lookYaw) * cp, sp, -Mathf.Cos(_lookYaw) * cp);
        Vector3 pivot = GlobalPosition + Vector3.Up * PivotHeight;

        // The model is hidden here so the camera, placed 0.12 above the pivot, does not see inside
        // it.
        if (_currentCamDistance <= MinCamDistance)
        {
            if (_bodyModel != null) _bodyModel.Visible = false;
            Vector3 firstPerson = GlobalPosition + Vector3.Up * (PivotHeight + 0.12f);
            _camera.GlobalPosition = firstPerson;
            _camera.LookAt(firstPerson + camDir, Vector3.Up);
            return;
        }
        if (_bodyModel != null) _bodyModel.Visible = true;

        Vector3 camPos = pivot - camDir * _currentCamDistance;
        var world = GetWorld3D().DirectSpaceState;
        var q = PhysicsRayQueryParameters3D.Create(pivot, camPos);
        // The player's own body is excluded so the ray does not hit it.
        q.Exclude = new Godot.Collections.Array<Rid> { GetRid() };
        var hit = world.IntersectRay(q);
        if (hit.Count > 0)
        {
            Vector3 hp = (Vector3)hit["position"];
            // Stops 0.25 short of the hit but never nearer than MinCamDistance; for example, a hit
            // 3.0 away places the camera at 2.75.
            float maxDist = Mathf.Max(MinCamDistance, pivot.DistanceTo(hp) - 0.25f);
            camPos = pivot - camDir * maxDist;
        }
        _camera.GlobalPosition = camPos;
        _camera.LookAt(pivot, Vector3.Up);
    }
}

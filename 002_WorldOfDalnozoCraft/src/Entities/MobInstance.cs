/*
 * Builds and runs the client node for one mob. Create turns a StaticBody3D into the mob by picking
 * a rigged model, then a procedural model, then hand-built primitives as its visual. It then adds
 * a name plate, health bar, attack telegraph, optional aura and a capsule collider, all sized from
 * one scale factor. Each frame _Process eases Position toward TargetPosition and passes the
 * resulting horizontal speed and heading to the MobAnimator. Die runs once: it hides the bar,
 * stops processing and frees the node after the death animation's time.
 */
using Godot;

namespace WorldOfDalnozoCraft.Entities;

// Client-side rendering of a mob. Position is interpolated toward the
// latest server snapshot. Elite mobs get a glowing aura so they read as the
// rare high-value targets they are.
public partial class MobInstance : StaticBody3D
{
    public string Id = "";
    public string MobType = "";
    public double Health;
    public double MaxHealth;
    /// <summary>
    /// A null value means a normal mob; any non-null string counts as elite, and the value itself
    /// is only stored.
    /// </summary>
    public string Elite;
    public Vector3 TargetPosition;
    public MeshInstance3D BodyMesh;
    public Label3D NamePlate;
    public MobAnimator Anim;

    WorldOfDalnozoCraft.World.MobHealthBar _healthBar;
    WorldOfDalnozoCraft.World.AttackTelegraph _attackTelegraph;
    Vector3 _lastPos;
    /// <summary>
    /// Guards Die so a second call cannot stack another timer and a second QueueFree.
    /// </summary>
    bool _dead;

    public static MobInstance Create(string id, string mobType, string elite)
    {
        var m = new MobInstance { Id = id, MobType = mobType, Elite = elite };
        var v = MobVisuals.For(mobType);
        // Elite non-boss mobs are drawn 15% larger, while bosses keep their base size. For
        // example, v.Scale 1.2 with an elite gives 1.2 * 1.15 = 1.38.
        float scale = v.Scale * (elite != null && !v.Boss ? 1.15f : 1f);

        // The animator sits between the mob and every visual part, so animation moves only the
        // model. The plate, bar, aura and collider hang off the mob itself.
        var anim = new MobAnimator();
        m.AddChild(anim);
        m.Anim = anim;

        // A rigged model wins; otherwise fall back to the procedural model,
        // then to plain primitives.
        var built = MobRigs.Create(mobType, elite != null);
        float height = 1.5f;
        if (built != null)
        {
            // The rig profile's scale multiplies on top of the mob scale, so everything sized from
            // scale afterwards follows it too. For example, 1.38 * 0.9 = 1.242.
            scale *= built.Profile.Scale;
            built.Model.Scale = Vector3.One * scale;
            anim.AddChild(built.Model);
            anim.Rig = built.Rig;
            height = built.Profile.Height;
        }
        else
        {
            // The rig returned through the out parameter goes to the animator. Eye glow is added
            // only on this procedural path.
            var model = MobModel.Create(v.Shape, v.Color, elite != null, out var rig);
            if (model != null)
            {
                model.Scale = Vector3.One * scale;
                anim.AddChild(model);
                anim.Rig = rig;
                MobModel.AddEyeGlow(model, v, mobType);
            }
            else
            {
                // One body and one accent material are shared across all primitive parts. Elite
                // mobs get a low-energy warm emission on the body.
                var bodyMat = new StandardMaterial3D { AlbedoColor = v.Color };
                var accentMat = new StandardMaterial3D { AlbedoColor = v.Accent };
                if (elite != null)
                {
                    bodyMat.EmissionEnabled = true;
                    bodyMat.Emission = Color.Color8(255, 210, 74);
                    bodyMat.EmissionEnergyMultiplier = 0.3f;
                }

                // Any shape other than quadruped or arachnid falls back to the humanoid build.
                // BodyMesh is assigned only on this primitive path and stays null otherwise.
                MeshInstance3D body = v.Shape switch
                {
                    "quadruped" => BuildQuadruped(anim, v, scale, bodyMat, accentMat),
                    "arachnid" => BuildArachnid(anim, v, scale, bodyMat, accentMat),
                    _ => BuildHumanoid(anim, v, scale, bodyMat, accentMat),
                };
                m.BodyMesh = body;
            }
        }

        // This sets the height for the name plate and the bar above it. For example, a rigged
        // profile height 1.8 at scale 1.38 gives (1.8 + 0.25) * 1.38 = 2.829. The procedural and
        // primitive paths both use the per-shape constants.
        float top = built != null ? (height + 0.25f) * scale
            : v.Shape == "arachnid" ? 1.0f * scale
            : v.Shape == "quadruped" ? 1.3f * scale : 1.5f * scale; // humanoid fallback

        // Underscores in the type become spaces. Billboarding keeps the text facing the camera,
        // and NoDepthTest draws it over geometry in front.
        var plate = new Godot.Label3D
        {
            Text = mobType.Replace('_', ' '),
            Position = new Vector3(0, top, 0),
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            NoDepthTest = true,
            FontSize = 32,
            OutlineSize = 6,
        };
        m.AddChild(plate);
        m.NamePlate = plate;

        // The health bar sits 0.32 above the name plate.
        m._healthBar = WorldOfDalnozoCraft.World.MobHealthBar.Create(top + 0.32f);
        m.AddChild(m._healthBar);
        m._attackTelegraph = WorldOfDalnozoCraft.World.AttackTelegraph.Create();
        m.AddChild(m._attackTelegraph);

        // Bosses get an aura even when not elite. Its radius grows with scale: at 1.38 it is 0.7 *
        // 1.38 + 0.45 = 1.416.
        if (elite != null || v.Boss)
        {
            var aura = v.Boss
                ? Color.Color8(255, 90, 48)
                : Color.Color8(255, 210, 74);
            m.AddChild(WorldOfDalnozoCraft.World.EliteAura.Create(
                0.7f * scale + 0.45f, aura, v.Boss));
        }

        // The capsule is 1.3 * scale tall and centered at 0.65 * scale, so its base rests on the
        // mob's origin.
        var collision = new CollisionShape3D
        {
            Shape = new CapsuleShape3D { Radius = 0.4f * scale, Height = 1.3f * scale },
            Position = new Vector3(0, 0.65f * scale, 0),
        };
        m.AddChild(collision);
        return m;
    }

    public void RefreshHealthBar(bool targeted)
    {
        if (_healthBar == null) return;
        // A MaxHealth of zero yields an empty bar instead of a division by zero. The ratio is not
        // clamped, so Health above MaxHealth passes a value over 1.
        float ratio = MaxHealth > 0 ? (float)(Health / MaxHealth) : 0f;
        _healthBar.SetHealth(ratio, targeted);
    }

    public void TriggerHit()
    {
        // With no animator this is a no-op; the same holds for the attack forwarders below.
        Anim?.TriggerHit();
    }

    public void TriggerAttack()
    {
        Anim?.TriggerAttack();
    }

    public void BeginAttackTelegraph(float duration, float radius, bool elite)
    {
        _attackTelegraph?.Start(duration, radius, elite);
    }

    public void Die()
    {
        if (_dead) return;
        _dead = true;
        if (_healthBar != null)
            _healthBar.Visible = false;
        // Stopping processing freezes interpolation and facing, so the corpse stays where it fell
        // while the death animation plays.
        SetProcess(false);
        Anim?.PlayDeath();

        // Remove once the death tip has played out.
        GetTree().CreateTimer(Anim?.DeathSeconds ?? 0.8).Timeout += QueueFree;
    }

    /// <summary>
    /// Adds a mirrored pair of emissive spheres at center ± spread on X, sharing one material. It
    /// returns the +X eye, and the callers shown ignore that value.
    /// </summary>
    static MeshInstance3D AddEyes(Node3D parent, Color eyeColor, Vector3 center, float spread, float radius)
    {
        var eyeMat = new StandardMaterial3D
        {
            AlbedoColor = eyeColor,
            EmissionEnabled = true,
            Emission = eyeColor,
            EmissionEnergyMultiplier = 1.2f,
        };
        MeshInstance3D last = null;
        foreach (float s in new[] { -1f, 1f })
        {
            var eye = new MeshInstance3D
            {
                Mesh = new SphereMesh { Radius = radius, Height = radius * 2 },
                Position = center + new Vector3(s * spread, 0, 0),
            };
            eye.Mesh.SurfaceSetMaterial(0, eyeMat);
            parent.AddChild(eye);
            last = eye;
        }
        return last;
    }

    /// <summary>
    /// Builds a capsule torso, a head and eyes facing -Z, then optional pauldrons, horns, tusks and
    /// a blade driven by the MobVisual flags. All parts are parented to the animator, and the torso
    /// is returned as BodyMesh.
    /// </summary>
    static MeshInstance3D BuildHumanoid(Node3D parent, MobVisual v, float scale,
        StandardMaterial3D bodyMat, StandardMaterial3D accentMat)
    {
        var body = new MeshInstance3D
        {
            Mesh = new CapsuleMesh { Radius = 0.3f * scale, Height = 1.2f * scale },
            Position = new Vector3(0, 0.7f * scale, 0),
        };
        body.Mesh.SurfaceSetMaterial(0, bodyMat);
        parent.AddChild(body);

        var head = new MeshInstance3D
        {
            Mesh = new SphereMesh { Radius = 0.2f * scale, Height = 0.4f * scale },
            Position = new Vector3(0, 1.35f * scale, 0),
        };
        head.Mesh.SurfaceSetMaterial(0, accentMat);
        parent.AddChild(head);

        // Face first — eyes are what make a mob readable at all.
        AddEyes(parent, v.Eyes, new Vector3(0, 1.38f * scale, -0.16f * scale),
            0.09f * scale, 0.035f * scale);

        if (v.Pauldrons)
        {
            foreach (float side in new[] { -1f, 1f })
            {
                var pad = new MeshInstance3D
                {
                    Mesh = new BoxMesh { Size = new Vector3(0.22f, 0.16f, 0.22f) * scale },
                    Position = new Vector3(side * 0.32f * scale, 1.05f * scale, 0),
                };
                pad.Mesh.SurfaceSetMaterial(0, accentMat);
                parent.AddChild(pad);
            }
        }

        if (v.Horns)
        {
            foreach (float side in new[] { -1f, 1f })
            {
                var horn = new MeshInstance3D
                {
                    Mesh = new CylinderMesh
                    {
                        TopRadius = 0.01f * scale, BottomRadius = 0.05f * scale,
                        Height = 0.28f * scale,
                    },
                    Position = new Vector3(side * 0.12f * scale, 1.58f * scale, 0),
                    RotationDegrees = new Vector3(0, 0, side * -20f),
                };
                horn.Mesh.SurfaceSetMaterial(0, accentMat);
                parent.AddChild(horn);
            }
        }

        if (v.Tusks)
        {
            foreach (float side in new[] { -1f, 1f })
            {
                var tusk = new MeshInstance3D
                {
                    Mesh = new CylinderMesh
                    {
                        TopRadius = 0.015f * scale, BottomRadius = 0.03f * scale,
                        Height = 0.16f * scale,
                    },
                    Position = new Vector3(side * 0.08f * scale, 1.28f * scale, -0.17f * scale),
                    RotationDegrees = new Vector3(-60f, 0, 0),
                };
                // Each tusk gets its own white material instead of the shared accent.
                var boneMat = new StandardMaterial3D { AlbedoColor = Colors.White };
                tusk.Mesh.SurfaceSetMaterial(0, boneMat);
                parent.AddChild(tusk);
            }
        }

        // A brandished weapon reads as intent.
        if (v.HasWeapon)
        {
            var blade = new MeshInstance3D
            {
                Mesh = new BoxMesh { Size = new Vector3(0.06f, 0.55f, 0.06f) * scale },
                Position = new Vector3(0.32f * scale, 0.75f * scale, 0),
                RotationDegrees = new Vector3(0, 0, -18f),
            };
            blade.Mesh.SurfaceSetMaterial(0, accentMat);
            parent.AddChild(blade);
        }

        return body;
    }

    /// <summary>
    /// Builds a box body with a snout and eyes toward -Z. The nested side and front loops place one
    /// leg at each of the four corners, and the body box is returned.
    /// </summary>
    static MeshInstance3D BuildQuadruped(Node3D parent, MobVisual v, float scale,
        StandardMaterial3D bodyMat, StandardMaterial3D accentMat)
    {
        var body = new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = new Vector3(0.42f, 0.36f, 0.75f) * scale },
            Position = new Vector3(0, 0.42f * scale, 0),
        };
        body.Mesh.SurfaceSetMaterial(0, bodyMat);
        parent.AddChild(body);

        var snout = new MeshInstance3D
        {
            Mesh = new SphereMesh { Radius = 0.18f * scale, Height = 0.36f * scale },
            Position = new Vector3(0, 0.5f * scale, -0.46f * scale),
        };
        snout.Mesh.SurfaceSetMaterial(0, accentMat);
        parent.AddChild(snout);

        AddEyes(parent, v.Eyes, new Vector3(0, 0.52f * scale, -0.58f * scale),
            0.08f * scale, 0.03f * scale);

        foreach (float side in new[] { -1f, 1f })
            foreach (float front in new[] { -1f, 1f })
            {
                var leg = new MeshInstance3D
                {
                    Mesh = new BoxMesh { Size = new Vector3(0.09f, 0.4f, 0.09f) * scale },
                    Position = new Vector3(side * 0.16f * scale, 0.2f * scale, front * 0.28f * scale),
                };
                leg.Mesh.SurfaceSetMaterial(0, accentMat);
                parent.AddChild(leg);
            }

        return body;
    }

    /// <summary>
    /// Builds a sphere body with two rows of eyes, four eyes in all, and six legs around the rim.
    /// </summary>
    static MeshInstance3D BuildArachnid(Node3D parent, MobVisual v, float scale,
        StandardMaterial3D bodyMat, StandardMaterial3D accentMat)
    {
        var body = new MeshInstance3D
        {
            Mesh = new SphereMesh { Radius = 0.32f * scale, Height = 0.36f * scale },
            Position = new Vector3(0, 0.32f * scale, 0),
        };
        body.Mesh.SurfaceSetMaterial(0, bodyMat);
        parent.AddChild(body);

        // Several eyes across the front — spider patterns matter.
        AddEyes(parent, v.Eyes, new Vector3(0, 0.4f * scale, -0.26f * scale),
            0.07f * scale, 0.028f * scale);
        AddEyes(parent, v.Eyes, new Vector3(0, 0.34f * scale, -0.29f * scale),
            0.12f * scale, 0.022f * scale);

        for (int i = 0; i < 6; i++)
        {
            // The six legs sit at 60 degree steps (i = 1 gives Tau / 6). Each is placed 0.34 *
            // scale out from the center and low at 0.14 * scale.
            float angle = Mathf.Tau * i / 6f;
            var dir = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
            var leg = new MeshInstance3D
            {
                Mesh = new BoxMesh { Size = new Vector3(0.05f, 0.05f, 0.4f) * scale },
                Position = new Vector3(dir.X * 0.34f * scale, 0.14f * scale, dir.Z * 0.34f * scale),
                RotationDegrees = new Vector3(0, -Mathf.RadToDeg(angle), 0),
            };
            leg.Mesh.SurfaceSetMaterial(0, accentMat);
            parent.AddChild(leg);
        }
        return body;
    }

    public override void _Process(double delta)
    {
        var before = Position;
        // Each frame closes a fraction delta * 8 of the remaining gap. At 60 fps that is about
        // 0.133. Once delta reaches 0.125, the clamp hits 1 and the mob snaps straight to the
        // target.
        Position = Position.Lerp(TargetPosition, Mathf.Clamp((float)delta * 8f, 0f, 1f));

        // A zero or negative delta would divide by zero in the velocity below.
        if (Anim == null || delta <= 0) return;
        var velocity = (Position - before) / (float)delta;
        var flat = new Vector3(velocity.X, 0, velocity.Z);
        // Only horizontal motion drives the gait, so vertical corrections do not make the mob
        // walk.
        Anim.Speed = flat.Length();
        // The threshold applies to squared speed, so 0.35 means about 0.59 units per second. Below
        // it, facing is held so small jitter does not spin the mob.
        if (flat.LengthSquared() > 0.35f)
        {
            // Atan2(X, Z) measures yaw from +Z. LerpAngle turns the shortest way across the ±180
            // seam, at a rate of delta * 6 per frame.
            float faceYaw = Mathf.RadToDeg(Mathf.Atan2(flat.X, flat.Z));
            Anim.FacingYawDeg = Mathf.RadToDeg(Mathf.LerpAngle(
                Mathf.DegToRad(Anim.FacingYawDeg), Mathf.DegToRad(faceYaw), (float)delta * 6f));
        }
    }
}

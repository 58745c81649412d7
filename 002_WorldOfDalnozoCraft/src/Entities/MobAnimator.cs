using Godot;

namespace WorldOfDalnozoCraft.Entities;

/// <summary>
/// Whole-body motion model: bob/roll/lurch while locomoting plus a squash
/// hit reaction; no limb joint cycles for the procedural art. Gait phase only
/// advances while moving, so resumed motion continues smoothly. Final death
/// topples the body, then the host node frees it after DeathSeconds.
/// </summary>
public partial class MobAnimator : Node3D
{
    public float Speed;          // host sets: recent movement speed (m/s)
    public float FacingYawDeg;   // host sets: heading

    private double _phase;       // gait phase
    private double _idle;
    private float _gait;
    private double _attack;
    private double _hit;
    private bool _dying;
    private double _death;
    private float _toppleDir;
    private float _baseY;

    public const double DeathDuration = 0.75;

    /// <summary>The skeletal pose driving the art, when the creature was built
    /// with one (skeletons et al); null for the procedural slime/boss art.</summary>
    public SkeletalRig Rig;

    /// <summary>How long the body stays before the host frees it: rigged mobs
    /// play their real death clip plus a short sink; others use the
    /// timed topple.</summary>
    public double DeathSeconds =>
        Rig != null && Rig.Has(Rig.DeathClip)
            ? Rig.LengthOf(Rig.DeathClip) / Rig.DeathSpeed + 0.9
            : 0.8;

    public override void _Ready()
    {
        _baseY = Position.Y;
        _idle = GD.Randf() * 6.0;
        _toppleDir = GD.Randf() < 0.5f ? -1f : 1f;
    }

    public void TriggerAttack()
    {
        _attack = 0.45;
        if (Rig != null)
            Rig.PlayOnce(Rig.AttackClips[(int)(GD.Randi() % (uint)Rig.AttackClips.Length)], 1.35f, 0.08f);
    }
    public void TriggerHit()
    {
        _hit = 0.18;
        if (Rig != null)
            Rig.PlayOnce(Rig.HitClip, 1.5f, 0.08f);
    }

    public void PlayDeath()
    {
        _dying = true;
        Rig?.PlayDeath(Rig.DeathClip, Rig.DeathSpeed);
    }

    public override void _Process(double delta)
    {
        // Rigged creatures slide and face their own way (adding a whole-body
        // topple on top of the death clip would read as double-handled).
        if (Rig != null)
        {
            // Rigged bodies only turn to face; the rig's clip handles all other motion.
            RotationDegrees = new Vector3(0, FacingYawDeg, 0);
            if (_dying)
            {
                _death += delta;
                // Sinking starts 0.9 s before removal and takes 0.8 s to reach 0.5 m down.
                double fade = DeathSeconds - 0.9;
                if (_death > fade)
                    Position = new Vector3(Position.X, _baseY - (float)Mathf.Min(1, (_death - fade) / 0.8) * 0.5f, Position.Z);
            }
            else
            {
                Rig.SetSpeed(Speed);
            }
            return;
        }
        // Death: an eased topple over to the side, sinking slightly and
        // shrinking a little. Procedural mobs (slime/boss).
        if (_dying)
        {
            _death += delta;
            // Topple progress runs 0 to 1 over DeathDuration, eased out so it falls fast then
            // settles: at k = 0.5 the tilt is already 75 percent.
            float k = Mathf.Min(1f, (float)(_death / DeathDuration));
            float e = 1f - (1f - k) * (1f - k);
            RotationDegrees = new Vector3(_toppleDir * 88f * e, FacingYawDeg, 0);
            Position = new Vector3(Position.X, _baseY - 0.35f * e, Position.Z);
            float sq = 1f - 0.25f * e;
            Scale = new Vector3(sq, sq, sq);
            return;
        }

        float d = (float)delta;
        _idle += delta;

        float target = Mathf.Clamp(Speed / 4.2f, 0f, 1f);
        // Gait ramps toward 0 to 1 (full at 4.2 m/s) at 5 per second, so starting or stopping
        // takes about 0.2 s.
        _gait = Mathf.MoveToward(_gait, target, d * 5f);

        // Step cadence quickens as the gait picks up.
        float freq = 8.5f + _gait * 4f;
        // Phase holds still when nearly stopped, so the bob resumes where it left off.
        if (_gait > 0.03f) _phase += delta * freq;

        float step = Mathf.Sin((float)_phase * 2f);   // double frequency
        float swing = Mathf.Sin((float)_phase);        // sway along with the step
        float idleSway = Mathf.Sin((float)_idle * 1.6f);
        float breathe = Mathf.Sin((float)_idle * 0.7f) * (1f - _gait);

        if (_attack > 0f) _attack = Mathf.Max(0f, _attack - delta);
        float atk = _attack > 0f ? (float)(_attack / 0.45) : 0f;
        // Lunge peaks halfway through the 0.45 s attack window and returns to zero at both ends.
        float lunge = atk > 0f ? Mathf.Sin((1f - atk) * Mathf.Pi) : 0f;

        if (_hit > 0f) _hit = Mathf.Max(0f, _hit - delta);
        // Hit squash starts at full strength and fades linearly over 0.18 s.
        float hitT = _hit > 0f ? (float)(_hit / 0.18) : 0f;

        // Whole-body model only (no limb joints): vertical step bob + idle
        // sway, a forward lurch-and-recover with the attack, a side roll with
        // the step, a slow idle yaw drift, and the hit squash + stretch.
        float bobY = _baseY + Mathf.Abs(step) * 0.12f * _gait + idleSway * 0.03f * (1f - _gait) - lunge * 0.10f;
        Position = new Vector3(Position.X, bobY, Position.Z);

        float pitch = -lunge * 26f - _gait * 6f;
        RotationDegrees = new Vector3(pitch, FacingYawDeg + breathe * 1.5f, swing * 4f * _gait);

        float sy = 1f - hitT * 0.14f;
        float sxz = 1f + hitT * 0.10f;
        // Flattening Y by 14 percent while widening X and Z by 10 percent keeps the squash reading
        // as mass-preserving.
        Scale = new Vector3(sxz, sy, sxz);
    }
}

using Godot;

namespace WorldOfDalnozoCraft.Entities;

/// <summary>
/// Animates a loaded hero rig: PlayerModel adds one to the model, and it plays the shared UAL
/// clips through a <see cref="SkeletalRig"/> on that model, as MobAnimator does for rigged mobs.
/// The host sets <see cref="Speed"/> each frame; idle when standing, a jog at walking pace, a
/// sprint above it, and a one-shot sword swing on <see cref="TriggerAttack"/>.
/// </summary>
public partial class CharacterAnimator : Node
{
    public float Speed;          // host sets: ground speed (m/s)

    private SkeletalRig? _rig;
    private bool _attached;

    /// <summary>
    /// Checks only direct children of the model, where PlayerModel puts the animator; the capsule
    /// fallback has none, so null.
    /// </summary>
    public static CharacterAnimator? Find(Node model)
    {
        foreach (var child in model.GetChildren())
            if (child is CharacterAnimator a) return a;
        return null;
    }

    public void TriggerAttack()
    {
        if (_rig != null)
            _rig.PlayOnce(_rig.AttackClips[(int)(GD.Randi() % (uint)_rig.AttackClips.Length)], 1.35f, 0.08f);
    }

    public override void _Process(double delta)
    {
        // The rig is attached on the first frame rather than in _Ready, because the model is still
        // setting up its children while they receive _Ready and would refuse new ones.
        if (!_attached)
        {
            _attached = true;
            if (GetParent() is Node3D model)
            {
                _rig = SkeletalRig.Attach(model, "Idle", "Jog_Fwd");
                if (_rig != null)
                {
                    // Walking (5.2 m/s) jogs at scale 1; sprinting (x1.7) crosses the threshold.
                    _rig.RunClip = "Sprint";
                    _rig.RunThreshold = 6.5f;
                    _rig.WalkRefSpeed = 5.2f;
                    _rig.AttackClips = new[] { "Sword_Regular_A", "Sword_Regular_B" };
                }
            }
        }
        _rig?.SetSpeed(Speed);
    }
}

/*
 * Drives a model's skeleton from gameplay state. A caller attaches a rig, feeds it the ground
 * speed, and triggers one-shot or death clips. Each frame, _Process picks the idle, move or run
 * clip from that speed and scales the playback rate to match. A pending one-shot pauses that
 * choice until AnimationFinished clears it, and death stops all further switching.
 */
using Godot;

namespace WorldOfDalnozoCraft.Entities;

// Optional skeletal animation: the UAL clips from the Quaternius GLBs are gathered into one
// shared library and played by bone name on a model's Skeleton3D. A missing GLB only logs a
// warning; rigs then stay in bind pose.
public partial class SkeletalRig : Node
{
    private const string Ual1 = "res://assets/models/quaternius/anim/UAL1_Standard.glb";
    private const string Ual2 = "res://assets/models/quaternius/anim/UAL2_Standard.glb";
    private static AnimationLibrary _library;

    public string IdleClip = "Idle";
    public string MoveClip = "Walk";   // below RunThreshold
    public string RunClip;             // above RunThreshold (null: always MoveClip)
    public float RunThreshold = 3.2f;
    public float WalkRefSpeed = 1.5f;  // ground speed at which the move clip plays at scale 1
    public string[] AttackClips = { "Sword_Regular_A" };
    public string HitClip = "Hit_Chest";
    public string DeathClip = "Death01";
    public float DeathSpeed = 1.25f;

    public static AnimationLibrary Library
    {
        get
        {
            // The library is built on first access and cached in a static field, so every rig
            // shares it; if both loads fail, the empty library is still cached and never rebuilt.
            if (_library != null) return _library;
            var lib = new AnimationLibrary();
            foreach (string path in new[] { Ual1, Ual2 })
            {
                var ps = GD.Load<PackedScene>(path);
                if (ps == null) { GD.PushWarning($"SkeletalRig: {path} missing, rigs stay in bind pose."); continue; }
                var inst = ps.Instantiate<Node3D>();
                var player = inst.GetNodeOrNull<AnimationPlayer>("AnimationPlayer");
                // Clips are merged in file order, so a name already taken by the first file is
                // kept and its duplicate skipped; the T-pose clip is always left out.
                if (player != null)
                    foreach (string clip in player.GetAnimationList())
                        if (clip != "A_TPose" && !lib.HasAnimation(clip)) lib.AddAnimation(clip, player.GetAnimation(clip));
                // The instance serves only as a source of clips and is freed at once.
                inst.Free();
            }
            return _library = lib;
        }
    }

    public AnimationPlayer Player;
    public Skeleton3D Skeleton;
    private string _current = "";
    private float _speed;
    private string _once;
    private bool _dead;

    public static SkeletalRig Attach(Node3D model, string idleClip = "Idle", string moveClip = "Walk")
    {
        var skeleton = model.FindChild("Skeleton3D", true, false) as Skeleton3D;
        // A model with no skeleton gets no rig, so callers must handle null.
        if (skeleton == null) return null;
        var player = new AnimationPlayer { Name = "RigAnimator" };
        model.AddChild(player);
        // Rooting the player at the model lets the shared clips' track paths resolve against this
        // model's node tree.
        player.RootNode = player.GetPathTo(model);
        // The empty library name makes it the default, so clips are played by bare name.
        player.AddAnimationLibrary("", Library);
        var rig = new SkeletalRig { Name = "RigController", Player = player, Skeleton = skeleton, IdleClip = idleClip, MoveClip = moveClip };
        model.AddChild(rig);
        player.AnimationFinished += rig.OnFinished;
        rig.Start(idleClip);
        return rig;
    }

    public bool Has(string clip) => Player.HasAnimation(clip);
    /// <summary>
    /// A missing clip reports length 0, so Start then seeks to the beginning.
    /// </summary>
    public float LengthOf(string clip) => Player.HasAnimation(clip) ? Player.GetAnimation(clip).Length : 0f;

    // Plays the clips of the model's own AnimationPlayer, no shared library needed.
    public static SkeletalRig AttachExisting(Node3D model, string idleClip, string moveClip)
    {
        var player = model.FindChild("AnimationPlayer", true, false) as AnimationPlayer;
        // Returns null unless the model's own player has the requested idle clip.
        if (player == null || !player.HasAnimation(idleClip)) return null;
        var rig = new SkeletalRig { Name = "RigController", Player = player, IdleClip = idleClip, MoveClip = moveClip };
        model.AddChild(rig);
        player.AnimationFinished += rig.OnFinished;
        rig.Start(idleClip);
        return rig;
    }

    public void SetSpeed(float groundSpeed) => _speed = groundSpeed;

    public void PlayOnce(string clip, float speedScale = 1f, float blend = 0.08f)
    {
        if (_dead || !Has(clip)) return;
        // Setting _current lets OnFinished later reset it, forcing _Process to blend back into
        // locomotion.
        _once = clip; _current = clip;
        Player.SpeedScale = speedScale;
        Player.Play(clip, blend);
    }

    public void PlayDeath(string clip, float speedScale = 1.2f)
    {
        // Die exactly once.
        if (_dead) return;
        // The flag is set before the clip check, so even without a death clip the rig stops all
        // locomotion updates.
        _dead = true;
        if (!Has(clip)) return;
        Player.SpeedScale = speedScale;
        Player.Play(clip, 0.1f, 1, false);
    }

    public void Start(string clip)
    {
        if (!Has(clip)) return;
        _current = clip;
        Player.Play(clip);
        Player.Seek(GD.Randf() * LengthOf(clip), true); // phase-randomize so a crowd never marches
    }

    private void OnFinished(StringName anim)
    {
        if (_dead) return; // death never returns to locomotion
        // Clearing _current to "" makes the next frame's target always differ, so locomotion
        // restarts.
        if (_once != null && anim == _once) { _once = null; _current = ""; }
    }

    public override void _Process(double delta)
    {
        if (_dead) return;
        if (_once != null) return; // one-shot in flight
        string target = IdleClip;
        // Speed 2 picks MoveClip; speed 4 with RunClip set picks RunClip because 4 > 3.2; speed
        // 0.35 or less stays idle.
        if (_speed > 0.35f) target = (RunClip != null && _speed > RunThreshold) ? RunClip : MoveClip;
        if (target != _current && Has(target)) { _current = target; Player.Play(target, 0.25); }
        bool locomotion = target != IdleClip;
        // The run reference is 3.2 × 1.2 = 3.84, so running at 4 plays at about 1.04; walking at 3
        // gives 3 / 1.5 = 2, which is clamped to 1.8.
        float refSpeed = target == RunClip ? RunThreshold * 1.2f : WalkRefSpeed;
        Player.SpeedScale = locomotion ? Mathf.Clamp(_speed / refSpeed, 0.6f, 1.8f) : 1f;
    }
}

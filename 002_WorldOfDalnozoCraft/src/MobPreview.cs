/*
 * Reads the first user command-line argument into _set, which picks a lineup of NPC rigs or
 * MobInstance monsters spread in a row along X and also drives the camera framing. Shot makes
 * every mob attack, waits 0.22 s so the frame lands mid-swing, and saves it. After the first frame
 * it moves the camera from the front to an angled spot and repeats 0.8 s later; after the second
 * it quits. _shot counts saved frames and also numbers the file names.
 */
using System.Linq;
using Godot;
using WorldOfDalnozoCraft.Entities;
using WorldOfDalnozoCraft.World;

namespace WorldOfDalnozoCraft;

/// <summary>
/// Verification render of monster rigs. Pass the set as the first user arg after "--":
///   godot --path . --write-movie=... --script res://scenes/MobPreview.cs -- bosses
/// Sets: mobs (default), bosses, animals, npcs, npc:&lt;names&gt;, solo:&lt;types&gt;.
/// Captures a front frame and an angled frame, each mid-attack, and quits — so the
/// swing pose is verified too.
/// </summary>
public partial class MobPreview : Node3D
{
    private MobInstance[] _mobs = System.Array.Empty<MobInstance>();
    /// <summary>
    /// Saved-frame counter; Shot stops once it reaches 2, so files end in _0 (front) and _1
    /// (angled).
    /// </summary>
    private int _shot;
    private Camera3D _cam;
    private string _set = "mobs";

    public override void _Ready()
    {
        // Only the first argument after "--" is read; with none, _set keeps "mobs".
        var args = OS.GetCmdlineUserArgs();
        if (args.Length != 0)
            _set = args[0];

        AddChild(new WorldEnvironment { Environment = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Color,
            BackgroundColor = new Color(0.10f, 0.11f, 0.17f),
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            AmbientLightColor = new Color(0.42f, 0.45f, 0.58f),
            AmbientLightEnergy = 0.8f,
            GlowEnabled = true,
            TonemapMode = Godot.Environment.ToneMapper.Aces,
        } });
        var sun = new DirectionalLight3D { RotationDegrees = new Vector3(-38f, -28f, 0f) };
        sun.LightColor = new Color(0.80f, 0.82f, 1f);
        sun.LightEnergy = 1.0f;
        sun.ShadowEnabled = true;
        AddChild(sun);
        var ground = new MeshInstance3D { Mesh = new PlaneMesh { Size = new Vector2(80f, 40f) } };
        ground.Mesh.SurfaceSetMaterial(0, new StandardMaterial3D { AlbedoColor = new Color(0.2f, 0.26f, 0.18f) });
        AddChild(ground);

        // The npc: and solo: guards are tested before the literal names, and any unrecognised name
        // falls to the default mob list. For "solo:wolf,boar", Substring(5) gives "wolf,boar",
        // which splits into two types. The NPC sets give no monster types, so _mobs ends up empty
        // for them.
        string[] types = _set switch
        {
            _ when _set.StartsWith("npc:") => System.Array.Empty<string>(),
            _ when _set.StartsWith("solo:") => _set.Substring(5).Split(','),
            "bosses" => new[] { "troll_boss", "stone_golem", "magma_titan", "harvest_reaper", "duskmourne" },
            "animals" => new[] { "wolf", "boar", "salamander", "razorback_boar", "bog_lurker", "spider", "cave_crawler" },
            "npcs" => System.Array.Empty<string>(),
            _ => new[] { "goblin", "bandit", "field_raider", "skeleton", "orc_brute", "dark_knight", "frost_troll", "ember_reaver", "deep_shade", "wraith" },
        };
        // Bosses get wider spacing; PlaceCamera repeats the same 4.4 and 2.6 values when it works
        // out the span.
        var step = _set == "bosses" ? 4.4f : 2.6f;

        // NPC rigs (name-based), for npcs / npc: sets
        if (_set == "npcs" || _set.StartsWith("npc:"))
        {
            var names = _set == "npcs"
                ? NpcRigs.Cast.Keys.ToArray()
                : _set.Substring(4).Split(',');
            for (var i = 0; i < names.Length; i++)
            {
                // Rigs at index 6 and above get true for the third argument; each look comes from
                // NpcRigs.LookFor by name.
                var npc = NpcInstance.Create(names[i], names[i], i >= 6, new Color(0.5f, 0.4f, 0.7f), NpcRigs.LookFor(names[i]));
                // (i - (n-1)/2) * spacing centres the row on x = 0; for example, three npc: names
                // at 1.3 land at -1.3, 0 and 1.3.
                npc.Position = new Vector3((i - (names.Length - 1) / 2f) * (_set == "npcs" ? 1.7f : 1.3f), 0f, 0f);
                AddChild(npc);
            }
        }
        _mobs = types.Select((t, i) =>
        {
            // elite aura preview on every 4th mob.
            var elite = i % 4 == 3 && _set != "bosses" ? "elite" : null;
            var m = MobInstance.Create("p" + i, t, elite);
            // Uses the same centring as the NPC row: ten default mobs at step 2.6 run from -11.7
            // to 11.7.
            m.Position = new Vector3((i - (types.Length - 1) / 2f) * step, 0f, 0f);
            AddChild(m);
            // Every mob gets the same zero facing yaw, and its target is set to the position it
            // was just given.
            m.Anim.FacingYawDeg = 0f;
            m.TargetPosition = m.Position;
            return m;
        }).ToArray();

        _cam = new Camera3D { Fov = 48f };
        AddChild(_cam);
        PlaceCamera(true);

        GetTree().CreateTimer(1.2, true).Timeout += Shot;
    }

    private void PlaceCamera(bool front)
    {
        // The span is the lineup width: 19 for all NPCs, 4 for npc: sets, and otherwise count
        // times step, for example 10 mobs × 2.6 = 26.
        var span = _set == "npcs" ? 19f : _set.StartsWith("npc:") ? 4f : (_mobs.Length * (_set == "bosses" ? 4.4f : 2.6f));
        // Worked values: "npc:a,b" splits into 2 pieces, giving 2.2 + 1.8 = 4.0; "solo:wolf" gives
        // 3.6 + 0.9 = 4.5; ten mobs give max(6, 26 × 0.52) = 13.52.
        var dist = _set.StartsWith("npc:")
            ? 2.2f + _set.Split(',').Length * 0.9f   // pinned NPC sets: fit the scene regardless
            : _set.StartsWith("solo:")
                ? 3.6f + _mobs.Length * 0.9f          // single-monster renders: frame the model
                : Mathf.Max(6f, span * 0.52f);        // group renders: span the whole lineup
        var center = new Vector3(0f, _set.StartsWith("solo:") || _set.StartsWith("npc:") ? 1f : 1.1f, 0f);
        // The front shot sits on the Z axis, for example (0, 3.08, 13.52) at dist 13.52; the
        // angled shot moves to x = 0.55·dist and z = 0.8·dist and rises higher.
        _cam.Position = front
            ? new Vector3(0f, 2.0f + dist * 0.08f, dist)
            : new Vector3(dist * 0.55f, 3.0f + dist * 0.12f, dist * 0.8f);
        // LookAt uses the global transform, so _cam must already be in the tree, as it is by the
        // time _Ready calls this.
        _cam.LookAt(center);
    }

    private void Shot()
    {
        foreach (var m in _mobs)
            m.TriggerAttack();
        // The 0.22 s delay sets the capture partway into the attack started just above.
        GetTree().CreateTimer(0.22, true).Timeout += () =>
        {
            var image = GetViewport().GetTexture().GetImage();
            var path = $"user://mob_preview_{_set.Replace(":", "_").Replace(",", "-")}_{_shot}.png";
            GD.Print(image.SavePng(path) == Error.Ok ? $"MOB_PREVIEW saved {path}" : "MOB_PREVIEW save FAILED");
            _shot++;
            if (_shot >= 2)
            {
                GD.Print("=== MOB_PREVIEW DONE ===");
                GetTree().Quit(0);
                return;
            }
            // Calling Shot again re-triggers every attack, so the angled frame is also mid-swing.
            PlaceCamera(false);
            GetTree().CreateTimer(0.8, true).Timeout += Shot;
        };
    }
}

using System;
using Godot;
using WorldOfDalnozoCraft.Systems;

namespace WorldOfDalnozoCraft.World;

/// <summary>
/// Player-facing feedback for hits, damage taken, heals, casts, kills, gathering and level-ups:
/// floating text under the effects root, a full-screen flash on the camera and the sounds the
/// callers do not already play. Every call before <see cref="Initialize"/> is a no-op.
/// </summary>
public static class CombatFeedback
{
    private static readonly Color HitColor = Color.Color8(255, 230, 168);
    private static readonly Color SpellHitColor = Color.Color8(150, 190, 255);
    private static readonly Color DamageColor = Color.Color8(224, 58, 58);
    private static readonly Color HealColor = Color.Color8(90, 214, 122);
    private static readonly Color XpColor = Color.Color8(186, 140, 255);
    private static readonly Color LevelColor = Color.Color8(255, 216, 74);

    private static Camera3D? _camera;
    private static Node3D? _effectsRoot;
    private static AudioManager? _audio;
    private static FlashDriver? _flashDriver;

    /// <summary>
    /// Binds the camera (for flashes and the player's own numbers), the effects root (for floating
    /// text) and the audio. Called again on a new spawn, it rebinds; the flash driver is added once
    /// under the effects root and again only when that root was freed with it.
    /// </summary>
    public static void Initialize(Camera3D camera, Node3D effectsRoot, AudioManager? audio)
    {
        _camera = camera;
        _effectsRoot = effectsRoot;
        _audio = audio;
        if (!GodotObject.IsInstanceValid(_flashDriver))
        {
            _flashDriver = new FlashDriver { Name = "ScreenFlashDriver" };
            effectsRoot.AddChild(_flashDriver);
        }
    }

    /// <summary>The local player's own swing landing at <paramref name="pos"/>. The callers pass
    /// damage 0 (the real number arrives with the next snapshot), so a number is shown only when
    /// one is known; a crit adds a short white flash.</summary>
    public static void OnPlayerHit(Vector3 pos, double damage, bool crit, string kind = "physical")
    {
        if (_effectsRoot == null) return;
        if (damage > 0)
            FloatingText.Spawn(_effectsRoot, pos + Vector3.Up * 1.8f, crit ? $"{damage:F0}!" : $"{damage:F0}",
                kind == "physical" ? HitColor : SpellHitColor, crit ? 60 : 42);
        if (crit && _camera != null) ScreenFlash.Flash(_camera, new Color(1f, 1f, 1f, 0.18f), 0.12f);
    }

    /// <summary>The player was hit: a red flash (stronger on a crit) and the number above the
    /// player's head.</summary>
    public static void OnPlayerDamaged(double damage, bool crit, string kind)
    {
        if (_camera == null || _effectsRoot == null) return;
        ScreenFlash.Flash(_camera, new Color(DamageColor, crit ? 0.42f : 0.25f), crit ? 0.35f : 0.22f);
        // The camera hangs under the player, so its parent is the body the number floats over.
        var head = (_camera.GetParent() as Node3D)?.GlobalPosition ?? _camera.GlobalPosition;
        FloatingText.Spawn(_effectsRoot, head + Vector3.Up * 2.1f,
            crit ? $"-{damage:F0}!" : $"-{damage:F0}", kind == "physical" ? DamageColor : SpellHitColor, crit ? 52 : 40);
    }

    /// <summary>
    /// A mob's health dropped (by anyone's blow). The caller already shows the number; this plays
    /// the hit sound sized to the blow: a blow of 16% of max health or more (the caller's crit
    /// rule) sounds heavy and lower, and the volume falls off with distance to silence at 40 m.
    /// </summary>
    public static void OnEnemyHitLanded(double damage, double maxHealth, float distance)
    {
        if (_audio == null) return;
        float share = maxHealth > 0 ? (float)Math.Min(1.0, damage / maxHealth) : 0f;
        float volume = Mathf.Clamp(1f - distance / 40f, 0f, 1f);
        if (volume <= 0f) return;
        if (share >= 0.16f) _audio.Play("hit_heavy", 1.05f - share * 0.3f, volume);
        else _audio.Play("hit", 1.1f - share, volume * 0.7f);
    }

    /// <summary>A heal: green number over the target, a faint green flash and the heal chime.</summary>
    public static void OnHeal(Vector3 pos, double amount)
    {
        if (_effectsRoot == null) return;
        FloatingText.Spawn(_effectsRoot, pos + Vector3.Up * 2.0f, $"+{amount:F0}", HealColor, 44);
        if (_camera != null) ScreenFlash.Flash(_camera, new Color(HealColor, 0.15f), 0.3f);
        _audio?.Play("heal");
    }

    /// <summary>An ability went off: its name floats up in the class colour with a spark at the
    /// caster's chest. The caller plays the cast sound.</summary>
    public static void OnAbilityCast(Vector3 pos, string abilityName, string classId)
    {
        if (_effectsRoot == null) return;
        var color = ClassColors.For(classId);
        FloatingText.Spawn(_effectsRoot, pos + Vector3.Up * 2.2f, abilityName, color, 34);
        CombatEffects.SpawnHitSpark(_effectsRoot, pos + Vector3.Up * 1.2f, color);
    }

    /// <summary>
    /// A kill was awarded: the XP floats up where the mob died (gold is shown by the caller), a
    /// dropped item sparkles in its rarity colour, and a boss kill adds a golden burst and flash.
    /// </summary>
    public static void OnKill(Vector3 pos, string mobType, bool boss, int xp, int gold, string? rarity)
    {
        if (_effectsRoot == null) return;
        if (xp > 0)
            FloatingText.Spawn(_effectsRoot, pos + Vector3.Up * 1.4f, $"+{xp} XP", XpColor, boss ? 56 : 38);
        if (rarity != null)
            CombatEffects.SpawnHitSpark(_effectsRoot, pos + Vector3.Up * 0.4f, RarityColors.For(rarity));
        if (boss)
        {
            CombatEffects.SpawnLevelUpBurst(_effectsRoot, pos, LevelColor);
            if (_camera != null) ScreenFlash.Flash(_camera, new Color(LevelColor, 0.3f), 0.6f);
        }
    }

    /// <summary>"+1 Wood" over the node in the resource's colour, with a spark of the same
    /// colour. The caller plays the harvest sound.</summary>
    public static void OnResourceGathered(Vector3 pos, string resource, int amount)
    {
        if (_effectsRoot == null) return;
        var color = ResourceTypeColors.GetColor(resource);
        FloatingText.Spawn(_effectsRoot, pos + Vector3.Up * 1.5f,
            $"+{amount} {char.ToUpper(resource[0])}{resource[1..]}", color.Lerp(Colors.White, 0.35f), 36);
        CombatEffects.SpawnHitSpark(_effectsRoot, pos + Vector3.Up * 0.8f, color);
    }

    /// <summary>A level-up: a big golden "Level N!" over the player and a golden flash. The caller
    /// spawns the burst and plays the sound.</summary>
    public static void OnLevelUp(Vector3 pos, int level)
    {
        if (_effectsRoot == null) return;
        FloatingText.Spawn(_effectsRoot, pos + Vector3.Up * 2.4f, $"Level {level}!", LevelColor, 64);
        if (_camera != null) ScreenFlash.Flash(_camera, new Color(LevelColor, 0.35f), 0.5f);
    }
}

/// <summary>Ticks <see cref="ScreenFlash"/> every frame so a flash fades out; CombatFeedback adds
/// one under the effects root.</summary>
public partial class FlashDriver : Node
{
    public override void _Process(double delta) => ScreenFlash.Update(delta);
}

using Godot;
using System.Collections.Generic;

namespace WorldOfDalnozoCraft.Systems;

/// <summary>Music + SFX.  SFX are tiny programmatic sounds
/// (see <see cref="SfxSynth"/>); music is the same pipeline drawing ambient textures instead of
/// single notes.  Track changes cross-fade; <see cref="GameSettings"/> drives every volume.</summary>
public partial class AudioManager : Node
{
    private readonly Dictionary<string, AudioStreamWav> _sfx = new();
    private readonly Dictionary<string, AudioStreamWav> _music = new();
    private AudioStreamPlayer[] _pool = System.Array.Empty<AudioStreamPlayer>();
    /// <summary>
    /// Next pool slot to use; it wraps, so a seventh overlapping sound cuts off the oldest one.
    /// </summary>
    private int _next;
    /// <summary>
    /// _active holds the audible track and _idle takes the incoming one; they swap when a fade
    /// completes.
    /// </summary>
    private AudioStreamPlayer _active, _idle;
    /// <summary>
    /// Starts empty so the first SetMusic call with a real track name always begins a fade.
    /// </summary>
    private string _currentTrack = "";
    private bool _fading;
    private double _fade;
    private const double FadeSeconds = 1.4;
    private const float SilentDb = -60f;

    public override void _Ready()
    {
        _sfx["hit"] = SfxSynth.Hit();
        _sfx["hit_heavy"] = SfxSynth.HitHeavy();
        _sfx["cast"] = SfxSynth.Cast();
        _sfx["heal"] = SfxSynth.Heal();
        _sfx["levelup"] = SfxSynth.LevelUp();
        _sfx["loot"] = SfxSynth.Loot();
        _sfx["death"] = SfxSynth.Death();
        _sfx["harvest"] = SfxSynth.Harvest();
        _sfx["ui"] = SfxSynth.Ui();
        _sfx["quest"] = SfxSynth.Quest();
        _music["day"] = SfxSynth.AmbientDay();
        _music["night"] = SfxSynth.AmbientNight();
        _music["dungeon"] = SfxSynth.AmbientDungeon();
        _music["bloodmoon"] = SfxSynth.AmbientBloodMoon();
        _pool = new AudioStreamPlayer[6];
        for (var i = 0; i < _pool.Length; i++)
        {
            AudioStreamPlayer p = new () { Bus = "Master" };
            AddChild(p);
            _pool[i] = p;
        }
        _active = new AudioStreamPlayer { Bus = "Master", VolumeDb = SilentDb };
        _idle = new AudioStreamPlayer { Bus = "Master", VolumeDb = SilentDb };
        AddChild(_active);
        AddChild(_idle);
    }

    /// <summary>
    /// Near-zero levels map to SilentDb because the decibel value of zero heads to minus infinity.
    /// </summary>
    private static float ToDb(float linear) => linear <= 0.0005f ? SilentDb : Mathf.LinearToDb(linear);

    private float MusicDb() => GameSettings.Muted
        ? SilentDb
        : ToDb(GameSettings.MasterVolume * GameSettings.MusicVolume);

    /// <summary>Play a one-shot on the round-robin pool.  <paramref name="pitch"/>/<paramref name="volScale"/>
    /// let hit logic give feedback close to damage size without a dozen sample variants.</summary>
    public void Play(string key, float pitch = 1f, float volScale = 1f)
    {
        // Sounds are skipped outright when muted or silent rather than played at SilentDb.
        if (GameSettings.Muted || GameSettings.MasterVolume <= 0.0005f || !_sfx.TryGetValue(key, out AudioStreamWav res))
            return;
        AudioStreamPlayer p = _pool[_next];
        _next = (_next + 1) % _pool.Length;
        p.Stream = res;
        p.PitchScale = pitch;
        // Only master volume and volScale apply here, not MusicVolume; 0.5 × 0.5 = 0.25 gives
        // about -12 dB.
        p.VolumeDb = ToDb(GameSettings.MasterVolume * volScale);
        p.Play();
    }

    /// <summary>Start cross-fading to <paramref name="track"/>; a no-op if it's already the one.</summary>
    public void SetMusic(string track)
    {
        if (track == _currentTrack)
            return;
        // The name is stored before the lookup, so an unknown track is remembered and the old
        // music keeps playing.
        _currentTrack = track;
        if (!_music.TryGetValue(track, out AudioStreamWav res))
            return;
        _idle.Stream = res;
        _idle.VolumeDb = SilentDb;
        _idle.Play();
        // A call during a fade replaces the incoming stream and restarts the fade from zero.
        _fade = 0.0;
        _fading = true;
    }

    /// <summary>Re-apply settings volume when the audio menu moves a slider mid-track.</summary>
    public void RefreshVolumes()
    {
        // During a fade, _Process reads MusicDb every frame, so only a settled track is set here.
        if (!_fading)
            _active.VolumeDb = MusicDb();
        if (GameSettings.Muted)
        {
            _active.VolumeDb = SilentDb;
            _idle.VolumeDb = SilentDb;
        }
    }

    public override void _Process(double delta)
    {
        if (!_fading)
            return;
        // At 60 fps this takes about 84 frames to reach 1.0.
        _fade += delta / FadeSeconds;
        float full = MusicDb();
        // The clamp stops the last frame's overshoot past 1 from pushing volumes beyond their
        // range.
        float t = Mathf.Clamp((float)_fade, 0f, 1f);
        _idle.VolumeDb = Mathf.Lerp(SilentDb, full, t);
        _active.VolumeDb = Mathf.Lerp(full, SilentDb, t);
        if (_fade >= 1.0)
        {
            _fading = false;
            _active.Stop();
            (_active, _idle) = (_idle, _active);
            _active.VolumeDb = MusicDb();
        }
    }
}

/*
 * Holds player options as static fields with built-in defaults and moves them to and from a Godot
 * ConfigFile. Load overwrites the fields from disk, and Save writes them all back under the
 * controls and audio sections.
 */
using Godot;

namespace WorldOfDalnozoCraft.Systems;

/// <summary>Player-facing options (mouse/gamepad/audio). Persisted to user://settings.cfg via ConfigFile.</summary>
public static class GameSettings
{
    public static float MouseSensitivity = 0.0022f;
    public static bool InvertY = false;
    public static float Fov = 75f;
    public static float GamepadLookSpeed = 2.4f;
    public static float MasterVolume = 0.8f;
    public static float MusicVolume = 0.55f;
    public static bool Muted = false;

    private const string SavePath = "user://settings.cfg";

    public static void Load()
    {
        var cfg = new ConfigFile();
        // A missing or unreadable file leaves every default in place. Each read below also passes
        // the current value as its fallback, so a key absent from the file keeps its value.
        if (cfg.Load(SavePath) != Error.Ok) return;
        MouseSensitivity = (float)cfg.GetValue("controls", "mouse_sensitivity", MouseSensitivity);
        InvertY = (bool)cfg.GetValue("controls", "invert_y", InvertY);
        Fov = (float)cfg.GetValue("controls", "fov", Fov);
        GamepadLookSpeed = (float)cfg.GetValue("controls", "gamepad_look_speed", GamepadLookSpeed);
        MasterVolume = (float)cfg.GetValue("audio", "master_volume", MasterVolume);
        MusicVolume = (float)cfg.GetValue("audio", "music_volume", MusicVolume);
        Muted = (bool)cfg.GetValue("audio", "muted", Muted);
    }

    public static void Save()
    {
        // A fresh ConfigFile is built, so the saved file replaces any earlier contents with
        // exactly these seven keys.
        var cfg = new ConfigFile();
        cfg.SetValue("controls", "mouse_sensitivity", MouseSensitivity);
        cfg.SetValue("controls", "invert_y", InvertY);
        cfg.SetValue("controls", "fov", Fov);
        cfg.SetValue("controls", "gamepad_look_speed", GamepadLookSpeed);
        cfg.SetValue("audio", "master_volume", MasterVolume);
        cfg.SetValue("audio", "music_volume", MusicVolume);
        cfg.SetValue("audio", "muted", Muted);
        cfg.Save(SavePath);
    }
}

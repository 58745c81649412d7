// Part of the plain stand-in for the Godot engine (GodotSharp 4.4 API, no drawing, no sound):
// audio streams and the stream player. They hold their data and settings; Play() plays nothing.
#nullable disable
namespace Godot;

public class AudioStream : Resource
{
}

/// <summary>Raw PCM samples with their format, rate and loop settings.</summary>
public class AudioStreamWav : AudioStream
{
    public enum FormatEnum : long { Format8Bits = 0, Format16Bits = 1, ImaAdpcm = 2, Qoa = 3 }
    public enum LoopModeEnum : long { Disabled = 0, Forward = 1, PingPong = 2, Backward = 3 }

    public byte[] Data { get; set; } = System.Array.Empty<byte>();
    public FormatEnum Format { get; set; } = FormatEnum.Format8Bits;
    public int MixRate { get; set; } = 44100;
    public bool Stereo { get; set; }
    public LoopModeEnum LoopMode { get; set; } = LoopModeEnum.Disabled;
    public int LoopBegin { get; set; }
    public int LoopEnd { get; set; }
}

/// <summary>Plays a stream on a bus; here nothing is heard, only the playing state is kept.</summary>
public class AudioStreamPlayer : Node
{
    public AudioStream Stream { get; set; }
    public StringName Bus { get; set; } = "Master";
    public float VolumeDb { get; set; }
    public float PitchScale { get; set; } = 1f;

    /// <summary>True between <see cref="Play"/> (with a stream) and <see cref="Stop"/>.</summary>
    public bool Playing { get; private set; }

    public void Play(float fromPosition = 0) => Playing = Stream != null;

    public void Stop() => Playing = false;
}

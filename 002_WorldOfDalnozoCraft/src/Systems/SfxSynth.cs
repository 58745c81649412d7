using System;
using Godot;

namespace WorldOfDalnozoCraft.Systems;

// Procedural sound design. Every effect is synthesized here as 16-bit PCM
// (no imported audio).
public static class SfxSynth
{
    public const int SampleRate = 22050;
    /// <summary>
    /// With a fixed seed the noise repeats each run. Because the generator is shared, an effect's
    /// noise still depends on how many draws earlier calls made.
    /// </summary>
    private static readonly Random Rng = new(20260718);

    // Little-endian signed-16 PCM → AudioStreamWav.
    private static AudioStreamWav FromSamples(float[] s, bool loop = false)
    {
        var bytes = new byte[s.Length * 2];
        for (int i = 0; i < s.Length; i++)
        {
            // Clamping first makes overloads clip rather than wrap. Scaling by 32000 instead of
            // 32767 leaves a little headroom, so 1.0 becomes 32000.
            short v = (short)(Math.Clamp(s[i], -1f, 1f) * 32000f);
            // Low byte first, as little-endian 16-bit PCM requires.
            bytes[i * 2] = (byte)(v & 0xFF);
            bytes[i * 2 + 1] = (byte)((v >> 8) & 0xFF);
        }
        var stream = new AudioStreamWav
        {
            Format = AudioStreamWav.FormatEnum.Format16Bits,
            MixRate = SampleRate,
            Stereo = false,
            Data = bytes,
        };
        if (loop)
        {
            stream.LoopMode = AudioStreamWav.LoopModeEnum.Forward;
            stream.LoopBegin = 0;
            // LoopEnd counts samples, so the whole buffer loops.
            stream.LoopEnd = s.Length;
        }
        return stream;
    }

    /// <summary>
    /// At least one sample, so zero or tiny durations never give an empty buffer or a zero divisor
    /// in i / len. For example, 0.16 s gives 3528 samples.
    /// </summary>
    private static int N(double seconds) => Math.Max(1, (int)(seconds * SampleRate));

    // Peak at atk, then exp(-curve*dt) decay.
    private static float Env(double t, double atk, double curve)
    {
        // t and atk are fractions of the sound's 0..1 progress, not seconds. The 1e-4 floor avoids
        // division by zero.
        if (t < atk) return (float)(t / Math.Max(1e-4, atk));
        // Decay is normalised over the span after the attack. For example, with curve 4 the level
        // at the end is exp(-4), about 0.018.
        double dt = (t - atk) / Math.Max(1e-4, 1.0 - atk);
        return (float)Math.Exp(-curve * dt);
    }

    private static float Sine(double phase) => (float)Math.Sin(phase * Math.PI * 2.0);
    private static float Tri(double phase)
    {
        // Gives 1 at phase 0, -1 at phase 0.5, and 1 again at phase 1.
        double f = phase - Math.Floor(phase);
        return (float)(4.0 * Math.Abs(f - 0.5) - 1.0);
    }
    private static float Saw(double phase)
    {
        double f = phase - Math.Floor(phase);
        return (float)(2.0 * f - 1.0);
    }

    // Frequency glide f0→f1 over durSec, starting at startSec, amp·env accumulated.
    private static void AddTone(float[] buf, double startSec, double durSec, double f0, double f1,
        float amp, Func<double, float> wave, double atk = 0.01, double curve = 4.0)
    {
        int start = N(startSec), len = N(durSec);
        double phase = 0;
        for (int i = 0; i < len; i++)
        {
            int idx = start + i;
            // Samples outside the buffer are skipped, so a tone running past the end is cut off.
            if (idx < 0 || idx >= buf.Length) continue;
            double p = (double)i / len;
            double f = f0 + (f1 - f0) * p;
            // Phase accumulates frequency step by step, so a glide stays continuous instead of
            // jumping as f changes.
            phase += f / SampleRate;
            buf[idx] += wave(phase) * amp * Env(p, atk, curve);
        }
    }

    // White noise shaped by a one-pole lowpass (lp → cut) and exponential decay.
    private static void AddNoise(float[] buf, double startSec, double durSec, float amp,
        double curve, double lp)
    {
        int start = N(startSec), len = N(durSec);
        float prev = 0f;
        // lp is the one-pole coefficient in 0..1; higher values let more high-frequency noise
        // through.
        float alpha = (float)lp;
        for (int i = 0; i < len; i++)
        {
            int idx = start + i;
            if (idx < 0 || idx >= buf.Length) continue;
            double p = (double)i / len;
            float n = (float)(Rng.NextDouble() * 2.0 - 1.0);
            prev += alpha * (n - prev);
            buf[idx] += prev * amp * Env(p, 0.005, curve);
        }
    }

    // ---------------- one-shots ----------------

    public static AudioStreamWav Hit()
    {
        var buf = new float[N(0.16)];
        AddTone(buf, 0, 0.14, 160, 70, 0.55f, Sine, 0.005, 5.0);
        AddNoise(buf, 0, 0.09, 0.35f, 6.0, 0.5);
        return FromSamples(buf);
    }

    public static AudioStreamWav HitHeavy()
    {
        var buf = new float[N(0.28)];
        AddTone(buf, 0, 0.26, 130, 52, 0.7f, Sine, 0.004, 3.5);
        AddTone(buf, 0, 0.20, 90, 40, 0.4f, Tri, 0.004, 3.0);
        AddNoise(buf, 0, 0.14, 0.4f, 4.0, 0.42);
        return FromSamples(buf);
    }

    public static AudioStreamWav Cast()
    {
        var buf = new float[N(0.42)];
        // Spell charge: a rising glide.
        AddTone(buf, 0, 0.40, 240, 720, 0.35f, Sine, 0.03, 2.0);
        // Shimmer: higher rising partials above it.
        AddTone(buf, 0, 0.40, 360, 1080, 0.16f, Sine, 0.06, 2.0);
        // Starts 0.03 s in and ends at 0.37 s, inside the 0.42 s buffer.
        AddTone(buf, 0.03, 0.34, 480, 1320, 0.10f, Tri, 0.06, 2.5);
        return FromSamples(buf);
    }

    public static AudioStreamWav Heal()
    {
        var buf = new float[N(0.55)];
        // A gentle two-note rise (C5 → G5) of pure sines.
        AddTone(buf, 0, 0.50, 523.25, 523.25, 0.28f, Sine, 0.05, 1.6);
        AddTone(buf, 0.08, 0.44, 783.99, 783.99, 0.24f, Sine, 0.05, 1.6);
        // Soft high C6 shimmer.
        AddTone(buf, 0, 0.50, 1046.5, 1046.5, 0.09f, Sine, 0.06, 2.0);
        return FromSamples(buf);
    }

    public static AudioStreamWav LevelUp()
    {
        var buf = new float[N(0.85)];
        double[] notes = { 523.25, 659.25, 783.99, 1046.5 };
        for (int i = 0; i < notes.Length; i++)
        {
            // Notes start 0.11 s apart. The last starts at 0.33 s and ends at 0.85 s, exactly the
            // buffer length.
            AddTone(buf, i * 0.11, 0.52, notes[i], notes[i], 0.26f, Tri, 0.02, 2.0);
            AddTone(buf, i * 0.11, 0.52, notes[i] * 2, notes[i] * 2, 0.08f, Sine, 0.02, 2.5);
        }
        return FromSamples(buf);
    }

    public static AudioStreamWav Loot()
    {
        var buf = new float[N(0.28)];
        AddTone(buf, 0, 0.12, 880, 1320, 0.22f, Tri, 0.01, 3.0);
        AddTone(buf, 0.06, 0.16, 1320, 1760, 0.20f, Tri, 0.01, 3.0);
        return FromSamples(buf);
    }

    public static AudioStreamWav Death()
    {
        var buf = new float[N(0.40)];
        AddTone(buf, 0, 0.38, 200, 55, 0.42f, Saw, 0.01, 3.0);
        AddNoise(buf, 0, 0.30, 0.35f, 3.0, 0.32);
        return FromSamples(buf);
    }

    public static AudioStreamWav Harvest()
    {
        var buf = new float[N(0.16)];
        AddTone(buf, 0, 0.12, 320, 180, 0.35f, Tri, 0.004, 6.0);
        AddNoise(buf, 0, 0.05, 0.25f, 8.0, 0.6);
        return FromSamples(buf);
    }

    public static AudioStreamWav Ui()
    {
        var buf = new float[N(0.07)];
        AddTone(buf, 0, 0.06, 660, 660, 0.18f, Sine, 0.02, 5.0);
        return FromSamples(buf);
    }

    public static AudioStreamWav Quest()
    {
        var buf = new float[N(0.5)];
        // Two-note chime (D5 → A5) with a quiet high-octave partner.
        AddTone(buf, 0, 0.22, 587.33, 587.33, 0.26f, Tri, 0.02, 2.5);
        // Ends at 0.46 s, inside the 0.5 s buffer.
        AddTone(buf, 0.12, 0.34, 880, 880, 0.28f, Tri, 0.02, 2.0);
        AddTone(buf, 0.12, 0.34, 1760, 1760, 0.08f, Sine, 0.03, 2.5);
        return FromSamples(buf);
    }

    // ---------------- ambient loops ----------------
    //
    // These tracks loop, so every partial's frequency is snapped to an exact
    // multiple of 1/loopSec and the LFOs likewise. Every phase then returns to 0
    // at the loop boundary, so the last sample meets the first without a seam.
    //
    // Explicit freq sets keep each ambient's tonal character: the dungeon sits
    // low, and the BloodMoon's 174.61 Hz tone stays dissonant against 110 Hz.

    public static AudioStreamWav AmbientDay() =>
        Pad(new[] { 110.0, 164.81, 246.94, 329.63 }, 8.0, 0.16f, 0.25, 0.35f);
    public static AudioStreamWav AmbientNight() =>
        Pad(new[] { 55.0, 82.41, 110.0, 130.81 }, 8.0, 0.14f, 0.125, 0.22f);
    public static AudioStreamWav AmbientDungeon() =>
        Pad(new[] { 49.0, 73.42, 98.0, 116.54 }, 8.0, 0.15f, 0.125, 0.18f);
    public static AudioStreamWav AmbientBloodMoon() =>
        Pad(new[] { 73.42, 103.83, 110.0, 174.61 }, 8.0, 0.16f, 0.5, 0.28f);

    // Soft sine pad: each frequency plus a quieter octave partner, weaker for
    // higher entries, with slow LFO amplitude modulation so the drone breathes.
    private static AudioStreamWav Pad(double[] freqs, double loopSec,
        float amp, double lfoHz, float brightness)
    {
        // For 8 s loops k is 0.125 Hz. 174.61 becomes 1397 × 0.125 = 174.625 Hz.
        double k = 1.0 / loopSec;
        // 8 s gives exactly 176400 samples, so the loop length matches the snapped periods.
        int len = N(loopSec);
        var buf = new float[len];

        double lfo = Math.Round(lfoHz / k) * k;
        // At lfoHz 0.125 this becomes Math.Round(0.5) = 0 under banker's rounding, so the second
        // LFO term stays a constant 0.10 × sin(1.3).
        double lfo2 = Math.Round(lfoHz * 0.5 / k) * k;

        for (int i = 0; i < len; i++)
        {
            double t = i / (double)SampleRate;
            // The modulation stays roughly within 0.44 to 1.0, so the pad never falls silent.
            float mod = 0.72f + 0.18f * (float)Math.Sin(Math.PI * 2.0 * lfo * t)
                              + 0.10f * (float)Math.Sin(Math.PI * 2.0 * lfo2 * t + 1.3);
            float v = 0f;
            for (int h = 0; h < freqs.Length; h++)
            {
                double f = Math.Round(freqs[h] / k) * k;
                // Entry weights are 1/1.5, 1/2.5, 1/3.5, 1/4.5, so the lowest tone dominates.
                v += (float)Math.Sin(Math.PI * 2.0 * f * t) * (1f / (h + 1.5f));
                v += brightness * (float)Math.Sin(Math.PI * 2.0 * f * 2.0 * t)
                     * (0.20f / (h + 2.0f));
            }
            // Dividing by the entry count keeps loudness comparable across frequency sets.
            buf[i] = (v * amp * mod) / freqs.Length;
        }
        return FromSamples(buf, loop: true);
    }
}

namespace ElteVo.Services.Voice;

/// <summary>
/// The voice changer: the catalog the Input tab lists, and the processing applied to the
/// local mic (mono 48 kHz) before it is encoded and sent. "none" leaves the voice untouched.
/// Picking anything else is a Pro feature (<see cref="VoiceManager.VoiceEffectsUnlocked"/>).
/// </summary>
public static class VoiceEffects
{
    public const string NoneId = "none";

    public sealed record VoiceEffect(string Id, string Name);

    public static IReadOnlyList<VoiceEffect> Catalog { get; } = new[]
    {
        new VoiceEffect(NoneId, "None"),
        new VoiceEffect("deep", "Deep"),
        new VoiceEffect("high", "Chipmunk"),
        new VoiceEffect("robot", "Robot"),
        new VoiceEffect("radio", "Radio"),
    };

    public static bool IsKnown(string? id) => id != null && Catalog.Any(e => e.Id == id);

    /// <summary>Per-stream effect state (delay lines, filter memories, oscillator phase).</summary>
    public sealed class State
    {
        internal string Id = NoneId;
        // Pitch shifter: circular delay line read by two taps moving at (1 - ratio).
        internal readonly float[] Delay = new float[PitchWindow * 2];
        internal int WritePos;
        internal double TapPhase;
        // Robot: ring-modulator phase.
        internal double RingPhase;
        // Radio: band-pass (one-pole high-pass then one-pole low-pass).
        internal float HpPrevIn, HpPrevOut, LpPrev;

        internal void Reset(string id)
        {
            Id = id;
            Array.Clear(Delay);
            WritePos = 0;
            TapPhase = 0;
            RingPhase = 0;
            HpPrevIn = HpPrevOut = LpPrev = 0;
        }
    }

    private const int SampleRate = 48000;
    // 40 ms grains for the pitch shifter.
    private const int PitchWindow = SampleRate * 40 / 1000;

    /// <summary>Applies effect <paramref name="id"/> in place to the first <paramref name="count"/> samples.</summary>
    public static void Apply(string id, State state, float[] pcm, int count)
    {
        if (id == NoneId || !IsKnown(id)) return;
        // A switch of effect starts from clean state so the old effect's tail does not bleed in.
        if (state.Id != id) state.Reset(id);
        switch (id)
        {
            case "deep": PitchShift(state, pcm, count, 0.75); break;
            case "high": PitchShift(state, pcm, count, 1.5); break;
            case "robot": Ring(state, pcm, count, 60.0); break;
            case "radio": Radio(state, pcm, count); break;
        }
    }

    /// <summary>
    /// Delay-line pitch shifter: two read taps 180° apart sweep the delay at a rate of
    /// (1 - ratio) samples per sample, each faded by a triangular window so the jump at the end
    /// of a sweep is silent.
    /// </summary>
    private static void PitchShift(State s, float[] pcm, int count, double ratio)
    {
        var line = s.Delay;
        int len = line.Length;
        double step = 1.0 - ratio;
        for (int i = 0; i < count; i++)
        {
            line[s.WritePos] = pcm[i];
            s.TapPhase += step;
            if (s.TapPhase >= PitchWindow) s.TapPhase -= PitchWindow;
            else if (s.TapPhase < 0) s.TapPhase += PitchWindow;

            double d1 = s.TapPhase;
            double d2 = (s.TapPhase + PitchWindow / 2.0) % PitchWindow;
            float w1 = (float)(1.0 - Math.Abs(2.0 * d1 / PitchWindow - 1.0));
            float w2 = (float)(1.0 - Math.Abs(2.0 * d2 / PitchWindow - 1.0));
            pcm[i] = Read(line, s.WritePos - d1 - 1, len) * w1 + Read(line, s.WritePos - d2 - 1, len) * w2;

            s.WritePos = (s.WritePos + 1) % len;
        }

        static float Read(float[] line, double pos, int len)
        {
            while (pos < 0) pos += len;
            int a = (int)pos % len;
            int b = (a + 1) % len;
            float f = (float)(pos - Math.Floor(pos));
            return line[a] + (line[b] - line[a]) * f;
        }
    }

    /// <summary>Ring modulation with a low sine carrier: the metallic "robot" voice.</summary>
    private static void Ring(State s, float[] pcm, int count, double carrierHz)
    {
        double inc = 2 * Math.PI * carrierHz / SampleRate;
        for (int i = 0; i < count; i++)
        {
            pcm[i] *= (float)Math.Sin(s.RingPhase);
            s.RingPhase += inc;
            if (s.RingPhase > 2 * Math.PI) s.RingPhase -= 2 * Math.PI;
        }
    }

    /// <summary>Telephone band (about 300 Hz to 3.4 kHz) with a soft overdrive.</summary>
    private static void Radio(State s, float[] pcm, int count)
    {
        const float hpA = 0.9615f;   // exp(-2π·300/48000)
        const float lpA = 0.3594f;   // 1 - exp(-2π·3400/48000)
        for (int i = 0; i < count; i++)
        {
            float x = pcm[i];
            float hp = hpA * (s.HpPrevOut + x - s.HpPrevIn);
            s.HpPrevIn = x;
            s.HpPrevOut = hp;
            s.LpPrev += lpA * (hp - s.LpPrev);
            float y = s.LpPrev * 2.5f;
            pcm[i] = y / (1f + MathF.Abs(y));
        }
    }
}

/*
 * Block-by-block processing of 16-bit samples built on LevelMeter's RMS dBFS reading.
 * GainController steers toward a target level and ramps from the previous block's gain.
 * SpeechDetector gates on level and a caller-supplied probability with a hold time. Fades applies
 * linear ramps, and Ducker attenuates a signal while a reference is louder. GainController,
 * SpeechDetector and Ducker carry state across calls, so each instance should serve one stream
 * with blocks in order.
 */
namespace Audio;

// Automatic gain towards a target level, ramped across each block.
public sealed class GainController
{
    /// <summary>
    /// Current adaptive gain in dB, starting at 0.
    /// </summary>
    public double GainDb { get; private set; }

    public void Process(Span<short> samples, bool adapt)
    {
        double level = LevelMeter.MeasureLevelDb(samples);
        // Adapts only above -60 dB so silence does not pull the gain up; for example, at -32 dB
        // the target is +12, and from 0 the gain rises 2% of the gap (0.24 dB) per block, but
        // falls 15% per block.
        if (adapt && level > -60d)
        {
            double target = Math.Clamp(TargetLevelDb - level, MinGainDb, MaxGainDb);
            GainDb += (target - GainDb) * (target < GainDb ? 0.15 : 0.02);
        }
        double gain = Math.Pow(10d, GainDb / 20d);
        // previousGain starts at -1, so the first block applies its gain flat instead of ramping
        // up from zero.
        double start = previousGain < 0d ? gain : previousGain;
        previousGain = gain;
        rampStart = start;
        rampEnd = gain;
        ApplyRamp(samples, start, gain);
    }

    /// <summary>
    /// Reapplies the last Process ramp without measuring, so another buffer gets the same gain.
    /// </summary>
    public void ApplyGain(Span<short> samples)
    {
        ApplyRamp(samples, rampStart, rampEnd);
    }

    private static void ApplyRamp(Span<short> samples, double from, double to)
    {
        // Skips work when both ends are within 0.006 of unity.
        if (Math.Abs(to - 1d) < 0.006 && Math.Abs(from - 1d) < 0.006)
        {
            return;
        }
        for (int i = 0; i < samples.Length; i++)
        {
            // The gain reaches exactly `to` on the last sample.
            double gain = from + (to - from) * (i + 1) / samples.Length;
            double value = samples[i] * gain;
            // Excess above ±32000 is compressed tenfold; for example, 34000 becomes 32200.
            if (value > 32000d)
            {
                value = 32000d + (value - 32000d) * 0.1;
            }
            if (value < -32000d)
            {
                value = -32000d + (value + 32000d) * 0.1;
            }
            samples[i] = (short)Math.Clamp(value, -32768d, 32767d);
        }
    }

    public double TargetLevelDb = -20d;
    public double MaxGainDb = 18d;
    public double MinGainDb = -12d;
    private double previousGain = -1d;
    private double rampStart = 1d;
    private double rampEnd = 1d;
}

public static class LevelMeter
{
    public static double MeasureLevelDb(ReadOnlySpan<short> samples)
    {
        if (samples.Length == 0) return -100d;
        double sum = 0d;
        foreach (short sample in samples) sum += (double)sample * sample;
        // Normalised to full scale; a constant magnitude of 16384 reads about -6.02 dB.
        double rms = Math.Sqrt(sum / samples.Length) / 32768d;
        if (!(rms <= 1e-09)) return 20d * Math.Log10(rms);
        return -100d;
    }
}

// Level- and probability-based speech gate with a hold time.
public sealed class SpeechDetector
{
    private int voicedFrames;

    public bool IsSpeaking { get; private set; }

    public bool Detect(double levelDb, float voiceProbability, long nowMs)
    {
        // Voiced when above threshold and the probability is unknown (negative) or above 0.4, or
        // when the level is 15 dB over threshold regardless of probability.
        bool voiced = levelDb > ThresholdDb && (voiceProbability < 0f || voiceProbability > 0.4 || levelDb > ThresholdDb + 15d);
        voicedFrames = voiced ? voicedFrames + 1 : 0;
        if (voiced)
        {
            // A new onset needs MinFrames consecutive voiced frames; while speaking, a single
            // voiced frame extends the hold.
            if (IsSpeaking || voicedFrames >= MinFrames)
            {
                lastVoiceMs = nowMs;
            }
        }
        IsSpeaking = nowMs - lastVoiceMs <= HoldMs;
        return IsSpeaking;
    }

    public double ThresholdDb = -45d;
    public int HoldMs = 450;
    public int MinFrames = 2;
    /// <summary>
    /// Starts far in the past without overflowing the subtraction, so the detector begins silent.
    /// </summary>
    private long lastVoiceMs = long.MinValue / 2;
}

public static class Fades
{
    public const int FadeSamples = 240;

    public static void FadeIn(Span<short> samples)
    {
        // Scales by i/count over at most 240 samples; the count is of samples, so interleaved
        // stereo fades over 120 frames.
        for (int count = Math.Min(FadeSamples, samples.Length), i = 0; i < count; i++)
        {
            samples[i] = (short)(samples[i] * i / count);
        }
    }

    public static void FadeOut(Span<short> samples)
    {
        // Fades the whole span, ending at zero on the last sample.
        for (int count = samples.Length, i = 0; i < count; i++)
        {
            samples[i] = (short)(samples[i] * (count - 1 - i) / count);
        }
    }
}

// Lowers a signal while a reference signal is louder than it.
public sealed class Ducker
{
    private double duckDb;

    public bool Duck(Span<short> samples, ReadOnlySpan<short> reference)
    {
        double referenceLevel = LevelMeter.MeasureLevelDb(reference);
        double level = LevelMeter.MeasureLevelDb(samples);
        // The first reading is adopted directly; later readings move 30% toward the new value.
        smoothedReference = smoothedReference < -99d ? referenceLevel : smoothedReference + (referenceLevel - smoothedReference) * 0.3;
        double floor = smoothedReference - MarginDb;
        double target;
        bool ducking = false;
        // A quiet reference below -55 dB never ducks.
        if (smoothedReference < -55d)
        {
            target = 0d;
        }
        else if (level > floor + HysteresisDb)
        {
            target = 0d;
        }
        else
        {
            ducking = true;
            // For example, a reference of -20 gives a floor of -32; a level of -40 gives -min(24,
            // -32 + 6 + 40 + 3) = -17 dB.
            target = -Math.Min(MaxDuckDb, floor + HysteresisDb - level + 3d);
            if (target > 0d)
            {
                target = 0d;
            }
        }
        // Gain drops fast (50% per block) and recovers slowly (8% per block).
        duckDb += (target - duckDb) * (target < duckDb ? 0.5 : 0.08);
        double gain = Math.Pow(10d, duckDb / 20d);
        if (gain < 0.999)
        {
            for (int i = 0; i < samples.Length; i++)
            {
                samples[i] = (short)Math.Clamp(samples[i] * gain, -32768d, 32767d);
            }
        }
        // Reports this block's decision even while the gain is still ramping.
        return ducking;
    }

    public double MarginDb = 12d;
    public double MaxDuckDb = 24d;
    public double HysteresisDb = 6d;
    private double smoothedReference = -100d;
}

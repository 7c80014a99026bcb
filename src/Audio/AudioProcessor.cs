/*
 * Converts raw interleaved capture bytes of a described format into 48 kHz 16-bit PCM.
 * AudioProcessor.Process decodes each frame to floats, keeping two channels or averaging all
 * channels to mono, then runs a per-frame soft limiter and reports peak, clip and limit counts to
 * StreamHealth. When the input rate is not 48000 the float block goes through a Resampler. The
 * Resampler carries leftover input frames and a fractional read position between calls, so one
 * instance must see one continuous stream in order. The PCM span given to the sink lives in a
 * reused buffer that the next Process call overwrites.
 */
using System.Runtime.InteropServices;
using App.Text;

namespace Audio;

public sealed record AudioFormat(int SampleRate, int Channels, SampleFormat Encoding)
{
    /// <summary>
    /// Width that ReadSample consumes per channel: Float32 is a 32-bit float, Int16 is 16-bit,
    /// Int24 is packed 24-bit, and any other value is read as a 32-bit integer.
    /// </summary>
    public int BytesPerSample
        => Encoding switch
        {
            SampleFormat.Float32 => 4,
            SampleFormat.Int16 => 2,
            SampleFormat.Int24 => 3,
            _ => 4                       // Int32
        };

    /// <summary>
    /// Bytes per interleaved frame; for example, stereo Int16 is 2 × 2 = 4 bytes.
    /// </summary>
    public int FrameSize => BytesPerSample * Channels;

    /// <summary>
    /// AudioProcessor stores this text as Health.FormatName; it joins rate, channel count and an
    /// encoding label with separators taken from the string table.
    /// </summary>
    public override string ToString()
    {
        var f = Encoding switch
        {
            SampleFormat.Float32 => StringTable.CachedText568(),
            SampleFormat.Int16 => StringTable.CachedText569(),
            SampleFormat.Int24 => StringTable.CachedText570(),
            _ => StringTable.CachedText571()
        };
        return $"{SampleRate}{StringTable.CachedText97()}{Channels}{StringTable.CachedText567()}{f}";
    }
}

// Windowed-sinc (Kaiser) resampler with an interpolated polyphase table.
public sealed class Resampler
{
    /// <summary>
    /// Each output sample reads 2 × 16 = 32 input frames, centred between the 15th and 16th tap.
    /// </summary>
    private const int HalfTaps = 16;
    /// <summary>
    /// The table holds 257 rows, so the interpolation at phase 255 can still read row 256 as its
    /// upper neighbour.
    /// </summary>
    private const int Phases = 256;
    private readonly int inputRate;
    private readonly int outputRate;
    private readonly int channels;
    private readonly float[] filterTable;
    private float[] history;
    private int bufferedFrames;
    /// <summary>
    /// Read position measured in input frames × outputRate; position / outputRate is the first
    /// history frame of the window and the remainder is the fraction.
    /// </summary>
    private long position;

    public int InputRate => inputRate;

    public Resampler(int inputRate, int outputRate, int channels)
    {
        this.inputRate = inputRate;
        this.outputRate = outputRate;
        this.channels = channels;
        // Cutoff is relative to the input Nyquist and is lowered when downsampling to keep aliases
        // out; for 96000→48000 it is 0.5 × 0.94 = 0.47.
        double cutoff = Math.Min(1d, (double)outputRate / inputRate) * 0.94;
        filterTable = new float[(Phases + 1) * 2 * HalfTaps];
        double beta = 8d;
        double besselBeta = BesselI0(beta);
        for (int phase = 0; phase <= Phases; phase++)
        {
            double fraction = phase / (double)Phases;
            double sum = 0d;
            for (int tap = 0; tap < 2 * HalfTaps; tap++)
            {
                // Distance of this tap from the interpolation point; at fraction 0, tap 15 lands
                // exactly on x = 0.
                double x = tap - (HalfTaps - 1) - fraction;
                // At x = 0, sin(πcx)/(πx) tends to c, which avoids a 0/0.
                double sinc = x == 0d ? cutoff : Math.Sin(Math.PI * cutoff * x) / (Math.PI * x);
                double m = x / HalfTaps;
                // Kaiser window with beta 8; it reaches zero at |x| ≥ 16, the edge of the tap
                // span.
                double window = Math.Abs(m) >= 1d ? 0d : BesselI0(beta * Math.Sqrt(1d - m * m)) / besselBeta;
                double weight = sinc * window;
                filterTable[phase * 2 * HalfTaps + tap] = (float)weight;
                sum += weight;
            }
            // Each row is scaled to sum to 1, so a constant input passes at unity gain whatever
            // the cutoff.
            for (int tap = 0; tap < 2 * HalfTaps; tap++)
            {
                filterTable[phase * 2 * HalfTaps + tap] = (float)(filterTable[phase * 2 * HalfTaps + tap] / sum);
            }
        }
        history = new float[4096 * channels];
        // Starts with 15 zero frames of pre-roll so that the first real input frame sits at the
        // kernel centre for the first output.
        bufferedFrames = HalfTaps - 1;
    }

    /// <summary>
    /// Power series I0(x) = Σ((x/2)^k / k!)², cut off after 29 terms.
    /// </summary>
    private static double BesselI0(double x)
    {
        double sum = 1d;
        double term = 1d;
        for (int k = 1; k < 30; k++)
        {
            term *= x / (2 * k);
            sum += term * term;
        }
        return sum;
    }

    /// <summary>
    /// Appends interleaved output to the list without clearing it and returns the number of output
    /// frames; a trailing partial input frame is ignored.
    /// </summary>
    public int Resample(ReadOnlySpan<float> input, List<float> output)
    {
        int frames = input.Length / channels;
        // History grows at least twice over when needed and is never shrunk.
        if (bufferedFrames + frames > history.Length / channels)
        {
            float[] grown = new float[Math.Max(history.Length * 2, (bufferedFrames + frames + 64) * channels)];
            Array.Copy(history, grown, bufferedFrames * channels);
            history = grown;
        }
        input.Slice(0, frames * channels).CopyTo(history.AsSpan(bufferedFrames * channels));
        bufferedFrames += frames;

        int produced = 0;
        int taps = 2 * HalfTaps;
        while (true)
        {
            long whole = position / outputRate;
            int start = (int)whole;
            // Stops once a full 32-frame window is not available; the remaining frames wait for
            // the next call.
            if (start + taps > bufferedFrames)
            {
                break;
            }
            // Converts the remainder to a table phase; for example, at 44100→48000 after one
            // output, the remainder is 44100, giving 44100 × 256 / 48000 = 235.2, so phase 235
            // with a blend of 0.2.
            double phasePosition = (position - whole * outputRate) * (double)Phases / outputRate;
            int phase = (int)phasePosition;
            float blend = (float)(phasePosition - phase);
            int lower = phase * taps;
            int upper = (phase + 1) * taps;
            for (int ch = 0; ch < channels; ch++)
            {
                float acc = 0f;
                int baseIndex = start * channels + ch;
                for (int tap = 0; tap < taps; tap++)
                {
                    // Linear interpolation between adjacent phase rows gives sub-phase accuracy.
                    float coefficient = filterTable[lower + tap] + blend * (filterTable[upper + tap] - filterTable[lower + tap]);
                    acc += history[baseIndex + tap * channels] * coefficient;
                }
                output.Add(acc);
            }
            produced++;
            // Each output advances the position by inputRate / outputRate input frames.
            position += inputRate;
        }

        // Drops frames the read position has passed and rebases the position, so the position
        // stays small across calls.
        long consumed = position / outputRate;
        if (consumed > 0L)
        {
            int drop = (int)Math.Min(consumed, bufferedFrames);
            Array.Copy(history, drop * channels, history, 0, (bufferedFrames - drop) * channels);
            bufferedFrames -= drop;
            position -= (long)drop * outputRate;
        }
        return produced;
    }
}

// Converts captured audio to the canonical format (48 kHz, 16-bit PCM) with a
// soft limiter and delivers the result to a callback.
public sealed class AudioProcessor
{
    private const int OutputRate = 48000;
    /// <summary>
    /// Samples above ±0.89 are bent by tanh into the remaining 0.11 of headroom, so they approach
    /// but stay below ±1.
    /// </summary>
    private const float Knee = 0.89f;
    private const float KneeRange = 1f - Knee;

    public readonly AudioFormat Format;
    public readonly bool IsStereo;
    public readonly StreamHealth Health;
    private readonly Resampler? resampler;
    /// <summary>
    /// One-pole release with an 80 ms time constant at the input rate; at 48000 this is
    /// exp(-1/3840) ≈ 0.99974.
    /// </summary>
    private readonly float releaseCoefficient;
    private float[] mixBuffer = new float[0];
    private readonly List<float> resampled = new List<float>(8192);
    private short[] pcm = new short[0];
    private float limiterGain = 1f;
    public bool LimiterEnabled = true;

    public AudioProcessor(AudioFormat format, bool stereo, StreamHealth? health = null)
    {
        Format = format;
        // Stereo only when it is asked for and the input has two or more channels; with more than
        // two channels, only the first two are kept.
        IsStereo = stereo && !(format.Channels < 2);
        Health = health ?? new StreamHealth();
        Health.FormatName = format.ToString();
        if (format.SampleRate != OutputRate)
        {
            // The channel count must match the mixBuffer layout of 2 or 1.
            resampler = new Resampler(format.SampleRate, OutputRate, IsStereo ? 2 : 1);
        }
        releaseCoefficient = (float)Math.Exp(-1d / (0.08 * format.SampleRate));
    }

    /// <summary>
    /// frames counts input frames, so data must hold frames × FrameSize bytes; when silent, zeros
    /// still flow through the resampler and the sink so that timing stays continuous.
    /// </summary>
    public void Process(ReadOnlySpan<byte> data, int frames, bool silent, SampleCallback sink)
    {
        int outChannels = IsStereo ? 2 : 1;
        int inChannels = Format.Channels;
        if (mixBuffer.Length < frames * outChannels)
        {
            mixBuffer = new float[frames * outChannels];
        }
        long clipped = 0L;
        long limited = 0L;
        double peak = 0d;
        ReadOnlySpan<float> output;
        if (silent)
        {
            Array.Clear(mixBuffer, 0, frames * outChannels);
        }
        else
        {
            int bytesPerSample = Format.BytesPerSample;
            for (int frame = 0; frame < frames; frame++)
            {
                int offset = frame * Format.FrameSize;
                // Samples at or above ±0.999 are counted as clipped, one count per sample.
                if (IsStereo)
                {
                    float left = ReadSample(data, offset);
                    float right = ReadSample(data, offset + bytesPerSample);
                    if (Math.Abs(left) >= 0.999f)
                    {
                        clipped++;
                    }
                    if (Math.Abs(right) >= 0.999f)
                    {
                        clipped++;
                    }
                    mixBuffer[2 * frame] = left;
                    mixBuffer[2 * frame + 1] = right;
                }
                else
                {
                    float sum = 0f;
                    for (int ch = 0; ch < inChannels; ch++)
                    {
                        float sample = ReadSample(data, offset + ch * bytesPerSample);
                        if (Math.Abs(sample) >= 0.999f)
                        {
                            clipped++;
                        }
                        sum += sample;
                    }
                    // Mono downmix is a plain average; for example, 0.6 and 0.2 give 0.4.
                    mixBuffer[frame] = sum / inChannels;
                }
            }
            for (int frame = 0; frame < frames; frame++)
            {
                float level = IsStereo
                    ? Math.Max(Math.Abs(mixBuffer[2 * frame]), Math.Abs(mixBuffer[2 * frame + 1]))
                    : Math.Abs(mixBuffer[frame]);
                if (level > peak)
                {
                    peak = level;
                }
                if (LimiterEnabled)
                {
                    // When the frame would exceed the knee at the current gain, the gain drops at
                    // once to Knee/level; otherwise it glides back toward 1. For example, level
                    // 1.2 sets the gain to 0.74, and a quiet next frame lifts it only to about
                    // 0.7401.
                    float wanted = level * limiterGain > Knee ? Knee / level : 1f;
                    limiterGain = wanted < limiterGain ? wanted : wanted - (wanted - limiterGain) * releaseCoefficient;
                    if (limiterGain < 0.999f)
                    {
                        limited++;
                    }
                    for (int ch = 0; ch < outChannels; ch++)
                    {
                        float value = mixBuffer[frame * outChannels + ch] * limiterGain;
                        // Catches peaks that the rising release gain pushes slightly past the
                        // knee.
                        if (value > Knee)
                        {
                            value = Knee + KneeRange * MathF.Tanh((value - Knee) / KneeRange);
                        }
                        else if (value < -Knee)
                        {
                            value = -Knee - KneeRange * MathF.Tanh((-value - Knee) / KneeRange);
                        }
                        mixBuffer[frame * outChannels + ch] = value;
                    }
                }
            }
        }
        // Statistics are per input block and taken before resampling, so the frame count is in
        // input frames.
        Health.RecordLevel(peak, clipped, limited, frames);

        if (resampler != null)
        {
            resampled.Clear();
            resampler.Resample(mixBuffer.AsSpan(0, frames * outChannels), resampled);
            // The span views the list's backing array and is valid only until the list is changed.
            output = CollectionsMarshal.AsSpan(resampled);
        }
        else
        {
            output = mixBuffer.AsSpan(0, frames * outChannels);
        }
        // For a small block the resampler may still be waiting for a full window; in that case the
        // sink is not called.
        if (output.Length == 0)
        {
            return;
        }
        if (pcm.Length < output.Length)
        {
            pcm = new short[output.Length];
        }
        for (int i = 0; i < output.Length; i++)
        {
            float scaled = output[i] * 32767f;
            // Scales by 32767 and saturates; MathF.Round rounds halves to even, so 0.5 becomes
            // 16383.5, which rounds to 16384.
            pcm[i] = (short)(scaled >= 32767f ? 32767f : scaled <= -32768f ? -32768f : MathF.Round(scaled));
        }
        sink(pcm.AsSpan(0, output.Length));
    }

    private float ReadSample(ReadOnlySpan<byte> data, int offset)
    {
        float sample;
        switch (Format.Encoding)
        {
            case SampleFormat.Float32:
                sample = BitConverter.ToSingle(data.Slice(offset, 4));
                break;
            case SampleFormat.Int16:
                sample = BitConverter.ToInt16(data.Slice(offset, 2)) / 32768f;
                break;
            case SampleFormat.Int24:
                // Little-endian 24-bit value whose top byte is sign-extended through sbyte; the
                // bytes 00 00 80 give -1.0.
                sample = (data[offset] | data[offset + 1] << 8 | (sbyte)data[offset + 2] << 16) / 8388608f;
                break;
            default:
                sample = BitConverter.ToInt32(data.Slice(offset, 4)) / 2147483648f;
                break;
        }
        return sample;
    }
}

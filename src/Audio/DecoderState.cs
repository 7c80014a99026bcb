/*
 * Holds mutable per-stream playback fields. Size is fixed at construction, and each instance owns
 * its own jitter buffer and a 48 kHz stereo Concentus decoder.
 */
using Concentus;

namespace Audio;

/// <summary>Per-stream receive and decode state.</summary>
public sealed class DecoderState
{
    public readonly long Size;
    public bool HasData;
    public long Position;
    public bool Failed;
    public double Gain;
    public long Offset;
    public long Limit;
    public bool Closed;
    public readonly JitterBuffer Buffer = new JitterBuffer();
    public readonly IOpusDecoder Decoder = OpusCodecFactory.CreateDecoder(48000, 2, null);
    public long UnsetTimestamp = long.MinValue / 2;
    public int Volume = 100;
    public double Floor = -100;

    public DecoderState(long size)
    {
        Size = size;
    }
}

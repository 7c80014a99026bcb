/*
 * Holds mutable per-stream playback fields. PeerId is fixed at construction, and each instance owns
 * its own jitter buffer and a 48 kHz stereo Concentus decoder.
 */
using Concentus;

namespace Audio;

/// <summary>Per-stream receive and decode state.</summary>
public sealed class DecoderState
{
    public readonly long PeerId;
    public bool IsStereo;
    public long StereoChanges;
    public bool LastStereo;
    public double Pan;
    public long DecodedFrames;
    public long ConcealedFrames;
    public bool IsPlaying;
    public readonly JitterBuffer Buffer = new JitterBuffer();
    public readonly IOpusDecoder Decoder = OpusCodecFactory.CreateDecoder(48000, 2, null);
    public long LastStereoAt = long.MinValue / 2;
    public int Volume = 100;
    public double LevelDb = -100;

    public DecoderState(long peerId)
    {
        PeerId = peerId;
    }
}

/*
 * Records mono audio to a file. If the path ends with the suffix from StringTable.CachedText718
 * (compared case-insensitively), samples go to a WavWriter. Otherwise each call is Opus-encoded
 * and written to an OggOpusWriter. A lock keeps Process and Dispose from interleaving.
 */
using App.Text;
using Concentus;
using Concentus.Enums;

namespace Audio;

/// <summary>Records mono 48 kHz audio to a WAV file or to an Ogg/Opus file, chosen by the file extension.</summary>
public sealed class AudioFileWriter : IAudioFilter, IDisposable
{
    private readonly OggOpusWriter? _ogg;
    private readonly WavWriter? _wav;
    private readonly IOpusEncoder? _encoder;
    public readonly string OutputPath;
    private bool _disposed;
    private readonly byte[] _packet = new byte[1500];

    public AudioFileWriter(string outputPath, int bitrateKbps = 48)
    {
        OutputPath = outputPath;
        FileStream stream = File.Create(outputPath);
        if (outputPath.EndsWith(StringTable.CachedText718(), StringComparison.OrdinalIgnoreCase))
        {
            _wav = new WavWriter(stream, 48000, 1);
            return;
        }

        _encoder = OpusCodecFactory.CreateEncoder(48000, 1, OpusApplication.OPUS_APPLICATION_AUDIO, null);
        // The argument is in kbps, but the encoder takes bits per second.
        _encoder.Bitrate = bitrateKbps * 1000;
        _ogg = new OggOpusWriter(stream, 1, 48000, _encoder.Lookahead, StringTable.CachedText719());
    }

    /// <summary>
    /// Returns the duration in seconds reported by whichever writer was created.
    /// </summary>
    public double Duration => _ogg?.Duration ?? _wav!.Duration;

    public void Process(ReadOnlySpan<short> samples)
    {
        lock (this)
        {
            if (_disposed)
                return;

            if (_wav != null)
            {
                _wav.Write(samples);
                return;
            }

            // Each call encodes a single 960-sample frame (20 ms at 48 kHz) into the shared
            // 1500-byte buffer, which the lock protects. The WAV path writes any length.
            int length = _encoder!.Encode(samples, VoiceEncoder.FrameSamples, _packet, _packet.Length);
            if (length > 0)
                _ogg!.WritePacket(_packet.AsSpan(0, length), VoiceEncoder.FrameSamples);
        }
    }

    public void Dispose()
    {
        lock (this)
        {
            // Repeated calls do nothing. After the first call, Process ignores all input.
            if (_disposed)
                return;

            _disposed = true;
            _ogg?.Dispose();
            _wav?.Dispose();
        }
    }
}

/*
 * Writes 16-bit little-endian PCM to a stream and fixes up the WAV header at the end. The
 * constructor reserves 44 bytes, Write appends the converted samples and counts the data bytes,
 * and Dispose uses that count to build the RIFF header and write it over the start of the stream.
 * Call Dispose last, after all writes.
 */
using System.Buffers.Binary;
using System.Text;

namespace Audio;

/// <summary>Minimal 16-bit PCM WAV writer.</summary>
public sealed class WavWriter : IDisposable
{
    private readonly Stream _stream;
    private readonly int _sampleRate;
    private readonly int _channels;
    private long _dataBytes;

    /// <summary>Creates a WAV file writer; write an all-zero 44-byte placeholder for the header.</summary>
    public WavWriter(Stream stream, int sampleRate = 48000, int channels = 1)
    {
        _stream = stream;
        _sampleRate = sampleRate;
        _channels = channels;
        _stream.Write(new byte[44]);
    }

    /// <summary>
    /// Each sample is 2 bytes, so 96,000 bytes of mono audio at 48,000 Hz give 1 second.
    /// </summary>
    public double Duration => _dataBytes / 2d / _channels / _sampleRate;

    public void Write(ReadOnlySpan<short> interleaved)
    {
        var bytes = new byte[interleaved.Length * 2];
        for (int i = 0; i < interleaved.Length; i++)
            BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(i * 2), interleaved[i]);
        _stream.Write(bytes);
        _dataBytes += bytes.Length;
    }

    public void Dispose()
    {
        var file = new byte[44];
        Encoding.ASCII.GetBytes("RIFF").CopyTo(file, 0);
        // The RIFF size is the file length minus 8: 36 header bytes after this field, plus the
        // data.
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(4), (uint)(36 + _dataBytes));
        Encoding.ASCII.GetBytes("WAVE").CopyTo(file, 8);
        Encoding.ASCII.GetBytes("fmt ").CopyTo(file, 12);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(16), 16);
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(20), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(22), (ushort)_channels);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(24), (uint)_sampleRate);
        // This is the byte rate. For example, 48,000 Hz mono gives 96,000 bytes per second.
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(28), (uint)(_sampleRate * _channels * 2));
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(32), (ushort)(_channels * 2));
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(34), 16);
        Encoding.ASCII.GetBytes("data").CopyTo(file, 36);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(40), (uint)_dataBytes);

        // On a stream that cannot seek, the all-zero header stays as it was written.
        if (_stream.CanSeek)
        {
            _stream.Seek(0, SeekOrigin.Begin);
            _stream.Write(file);
        }
        _stream.Dispose();
    }
}

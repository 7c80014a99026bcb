/*
 * Requests audio from a URL with the start position appended as a query value, then wraps the
 * response body in an NLayer MPEG decoder. OpenAsync checks the status and builds the decoder
 * inside Task.Run. ReadSamples pulls decoded floats and advances a frame counter, from which
 * PositionMs is computed relative to the start position. The instance holds the decoder, body and
 * response and disposes all three.
 */
using App.Text;
using Audio;
using NLayer;

namespace Accounts;

/// <summary>
/// One streaming open of a track: an MP3 decoder over the response body, starting at the requested
/// position. The response is owned here and released on dispose.
/// </summary>
public sealed class Mp3Stream : IDisposable
{
    private readonly Stream _body;
    private readonly MpegFile _mp3;
    private readonly HttpResponseMessage? _resp;
    public readonly long StartPosition;
    public long SampleFrames;

    public int SampleRate { get; }
    public int Channels { get; }

    /// <summary>Track position derived from the frame counter.</summary>
    public long PositionMs => StartPosition + (SampleRate > 0 ? SampleFrames * 1000 / SampleRate : 0);

    public Mp3Stream(Stream body, long positionMs, HttpResponseMessage? resp = null)
    {
        _body = body;
        StartPosition = positionMs;
        _resp = resp;
        // The decoder reads through ForwardOnlyStream, so it gets full reads and cannot seek the
        // network body.
        _mp3 = new MpegFile(new ForwardOnlyStream(body));
        // Taken once: NLayer cannot answer them after the last frame of a forward-only stream.
        SampleRate = _mp3.SampleRate;
        Channels = _mp3.Channels;
    }

    /// <summary>
    /// A read-only, forward-only view of the source in which every read fills the buffer completely
    /// (or hits end of stream).
    /// </summary>
    private sealed class ForwardOnlyStream(Stream inner) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        private long _pos;
        /// <summary>
        /// Position reports the bytes handed out so far. Setting it is refused because the source
        /// only moves forward.
        /// </summary>
        public override long Position { get => _pos; set => throw new NotSupportedException(); }
        public override void Flush() { }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var total = 0;
            // Loops because a network stream may return fewer bytes than asked for. It stops early
            // only when the inner stream returns 0 or less, so a short total means end of stream.
            while (total < count)
            {
                var n = inner.Read(buffer, offset + total, count - total);
                if (n <= 0) break;
                total += n;
            }
            _pos += total;
            return total;
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    /// <summary>Opens the stream; the decoder parses off the hot path.</summary>
    public static async Task<Mp3Stream> OpenAsync(HttpClient client, Uri url,
        long positionMs, CancellationToken ct = default)
    {
        // The separator depends on whether the URL already has a query. The invariant culture
        // keeps the number free of culture-specific formatting.
        var target = url + (url.Query.Length > 0 ? StringTable.CachedText643() : StringTable.CachedText642()) +
                     StringTable.CachedText678() + positionMs.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // ResponseHeadersRead returns once the headers arrive, so the body streams instead of
        // being buffered whole.
        var resp = await client.GetAsync(target, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var status = resp.StatusCode;
            // Disposed here because no Mp3Stream will take it. A 429 status maps to a different
            // message than other failures.
            resp.Dispose();
            throw new ApiException(status == System.Net.HttpStatusCode.TooManyRequests ? StringTable.CachedText9() : StringTable.CachedText679(), null, null);
        }
        try
        {
            var stream = await resp.Content.ReadAsStreamAsync(ct);
            // From here the new Mp3Stream holds the response and its body stream.
            return await Task.Run(() => new Mp3Stream(stream, positionMs, resp), ct);
        }
        catch
        {
            // No Mp3Stream took the response: cancelled, or the body is no MP3.
            resp.Dispose();
            throw;
        }
    }

    /// <summary>Decodes up to count floats; 0 at end of track.</summary>
    public int ReadSamples(float[] buffer, int offset, int count)
    {
        var read = _mp3.ReadSamples(buffer, offset, count);
        // Counts frames, not floats. For example, 2048 floats from a stereo stream add 1024
        // frames, which at 44100 Hz moves PositionMs forward by 1024*1000/44100, truncated to 23
        // ms.
        if (read > 0 && Channels > 0) SampleFrames += read / Channels;
        return read;
    }

    public void Dispose()
    {
        // Each disposal is attempted in turn, so an exception from the decoder or the body does
        // not stop the response from being released.
        try { _mp3.Dispose(); } catch (Exception) { }
        try { _body.Dispose(); } catch (Exception) { }
        _resp?.Dispose();
    }
}

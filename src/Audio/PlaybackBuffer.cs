/*
 * A ring of 16-bit samples sized for the given seconds at 48 kHz per channel. Write copies samples
 * in under a lock and never waits for the consumer, dropping the start of an incoming block that
 * does not fit. A dedicated background thread wakes on a signal or every 50 ms, copies whole
 * frames of up to 19200 samples out under the lock, and calls the sink outside it.
 */
using App.Text;

namespace Audio;

// Ring buffer that hands queued PCM to a callback on a background thread.
public sealed class PlaybackBuffer : IDisposable
{
    private readonly short[] _ring;
    /// <summary>
    /// Running totals; their difference is the fill level, and a modulo maps each one to a ring
    /// index.
    /// </summary>
    private long _written;
    private long _read;
    private readonly Thread _thread;
    private volatile bool _disposed;
    private readonly SampleCallback _sink;
    private readonly StreamHealth _health;
    private readonly int _frameAlign;
    private volatile bool _delivering;
    private readonly object _sync = new();
    private readonly AutoResetEvent _signal = new(false);

    public PlaybackBuffer(SampleCallback sink, StreamHealth health, int channels, int seconds = 2)
    {
        _sink = sink;
        _health = health;
        _frameAlign = channels;
        _ring = new short[48000 * channels * seconds];
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name = StringTable.CachedText578(),
            Priority = ThreadPriority.AboveNormal
        };
        _thread.Start();
    }

    public void Write(ReadOnlySpan<short> samples)
    {
        lock (_sync)
        {
            long free = _ring.Length - (_written - _read);
            if (samples.Length > free)
            {
                long drop = samples.Length - free;
                // Rounds the drop up to whole frames; for example, stereo with 5 samples free and
                // 8 incoming gives drop 3, then 4.
                drop = (drop + _frameAlign - 1L) / _frameAlign * _frameAlign;
                _health.RecordMissed(drop);
                // Keeps the newest tail of the incoming block and records the dropped part as
                // missed.
                samples = drop < samples.Length ? samples.Slice((int)drop) : ReadOnlySpan<short>.Empty;
            }
            for (int i = 0; i < samples.Length; i++)
            {
                _ring[(_written + i) % _ring.Length] = samples[i];
            }
            _written += samples.Length;
        }
        _signal.Set();
    }

    public long Buffered
    {
        get
        {
            lock (_sync)
            {
                // Adds 1 while a sink call is running, so a drain wait does not finish
                // mid-delivery.
                return _written - _read + (_delivering ? 1 : 0);
            }
        }
    }

    private void Run()
    {
        short[] chunk = new short[19200];
        while (!_disposed)
        {
            // The timeout lets the loop check for disposal even when no Write occurs.
            _signal.WaitOne(50);
            while (true)
            {
                int count;
                lock (_sync)
                {
                    count = (int)Math.Min(_written - _read, chunk.Length);
                    // A trailing partial frame stays in the ring until the rest of it arrives.
                    count -= count % _frameAlign;
                    for (int i = 0; i < count; i++)
                    {
                        chunk[i] = _ring[(_read + i) % _ring.Length];
                    }
                    _read += count;
                }
                if (count == 0)
                {
                    break;
                }
                _delivering = true;
                // Exceptions from the sink are caught and discarded so the delivery thread keeps
                // running.
                try
                {
                    _sink(chunk.AsSpan(0, count));
                }
                catch (Exception)
                {
                }
                finally
                {
                    _delivering = false;
                }
            }
        }
    }

    /// <summary>
    /// Reports drained only after seeing an empty buffer twice, 20 ms apart; returns false on
    /// timeout.
    /// </summary>
    public bool WaitForDrain(int timeoutMs = 2000)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        while (watch.ElapsedMilliseconds < timeoutMs)
        {
            if (Buffered == 0L)
            {
                Thread.Sleep(20);
                if (Buffered == 0L)
                {
                    return true;
                }
            }
            Thread.Sleep(2);
        }
        return false;
    }

    /// <summary>
    /// Waits at most 500 ms for the thread; the loop exits after its current delivery pass.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _signal.Set();
        _thread.Join(500);
    }
}

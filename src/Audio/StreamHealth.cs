/*
 * Gathers stream counters that several threads update. Every Record method, Summarize and
 * IsHealthy take one private lock. Timing gaps, packet losses, gaps between packet positions,
 * missed samples and per-block level data (clipped samples, limited frames and a slowly decaying
 * peak) accumulate until read.
 */
using System.Runtime.CompilerServices;
using App.Text;

namespace Audio;

// Live, thread-safe counters for an audio stream.
public sealed class StreamHealth
{
    /// <summary>
    /// The public fields are written under the lock, but code can also read or write them directly
    /// without it.
    /// </summary>
    public long FrameCount;
    public long ByteCount;
    public long SampleCount;
    public long JitterEvents;
    public double MaxDelay;
    public long DropoutCount;
    public long LateSamples;
    public long MissedSamples;
    public long ClippedSamples;
    public long LimitedFrames;
    private double peakLinear;
    private readonly object _lock = new();
    public string FormatName = StringTable.CachedText3();
    public string StatusText = StringTable.CachedText3();
    public double JitterThreshold = 10d;
    public double PeakDb = -100d;
    /// <summary>
    /// -1 marks that no timestamp or packet position has been seen yet.
    /// </summary>
    private long _lastTicks = -1;
    private long _nextPosition = -1;

    public void RecordTiming(long position, double scale)
    {
        lock (_lock)
        {
            FrameCount++;
            if (_lastTicks >= 0)
            {
                // scale converts position units into delay units; with the default threshold of
                // 10, an interval above 40 counts as a jitter event.
                double interval = (position - _lastTicks) * scale;
                if (interval > MaxDelay) MaxDelay = interval;
                if (interval > JitterThreshold * 3 + 10) JitterEvents++;
            }
            _lastTicks = position;
        }
    }

    public void RecordPacket(int length, bool lost, long packetPosition)
    {
        lock (_lock)
        {
            ByteCount += length;
            // Losses are counted only after more than two timed frames, which ignores losses at
            // startup.
            if (lost && FrameCount > 2) DropoutCount++;
            if (packetPosition >= 0)
            {
                // Only forward gaps count; for example, a packet at 1000 with length 200 expects
                // 1200 next, so a packet at 1300 adds 100.
                if (_nextPosition >= 0 && packetPosition > _nextPosition)
                    LateSamples += packetPosition - _nextPosition;
                _nextPosition = packetPosition + length;
            }
        }
    }

    public void RecordLevel(double peak, long clipped, long limited, int frames)
    {
        lock (_lock)
        {
            ClippedSamples += clipped;
            LimitedFrames += limited;
            SampleCount += frames;
            // The held peak decays by 0.1% per call, for example 0.5 to 0.4995; levels at or below
            // 1e-6 read as -100 dB.
            peakLinear = Math.Max(peakLinear * 0.999d, peak);
            PeakDb = peakLinear <= 0.000001 ? -100 : 20 * Math.Log10(peakLinear);
        }
    }

    public void RecordMissed(long samples)
    {
        lock (_lock) MissedSamples += samples;
    }

    public string Summarize()
    {
        lock (_lock)
        {
            return FormattableString.Invariant(FormattableStringFactory.Create(StringTable.CachedText577(),
                FormatName, StatusText, FrameCount, JitterEvents, MaxDelay, DropoutCount,
                LateSamples, MissedSamples, PeakDb, ClippedSamples, LimitedFrames));
        }
    }

    /// <summary>
    /// MaxDelay and LimitedFrames do not affect this result.
    /// </summary>
    public bool IsHealthy
    {
        get
        {
            lock (_lock)
            {
                return JitterEvents == 0 && DropoutCount == 0 && LateSamples == 0
                    && MissedSamples == 0 && ClippedSamples == 0;
            }
        }
    }
}

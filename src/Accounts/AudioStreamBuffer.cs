/*
 * Keeps decoded MP3 audio in one ring of interleaved float samples, written by a background decode
 * thread and drained by the output caller through ReadSamples, with every shared field guarded by
 * one lock. PumpSourceAsync and OpenAsync serialize session changes through a one-slot gate.
 * StartSessionAsync tears down the previous session, opens the stream and starts DecodeLoop, which
 * settles on a format through ConfigureFormat before writing anything. ReadSamples moves the
 * phases between buffering, playing, holding and underrun, while PumpSourceAsync periodically
 * compares the played position with the clock's estimate. ShutdownSession detaches a session at
 * once but joins its thread on a chained teardown task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Text;

namespace Accounts;

/// <summary>
/// Çözülen sesi halka tamponda tutan ve sunucu saatine eşitleyen oynatıcı.
/// </summary>
public sealed class AudioStreamBuffer : IDisposable
{
    // ---- Zamanlama / eşik ayarları ----
    public int LatencyCompensationMs;
    /// <summary>
    /// Buffered audio needed before Buffering turns into Playing; ResumeThresholdMs does the same
    /// job when leaving Rebuffering after an underrun.
    /// </summary>
    public int StartThresholdMs = 3000;
    public int ResumeThresholdMs = 2000;
    /// <summary>
    /// Sizes the ring in ConfigureFormat, and, less 500 ms, is the fill level at which DecodeLoop
    /// stops reading for a while.
    /// </summary>
    public int MaxBufferMs = 10_000;
    /// <summary>
    /// Drift beyond this in either direction makes PumpSourceAsync skip, reopen or hold; checks are
    /// spaced at least DriftCheckIntervalMs apart.
    /// </summary>
    public int DriftToleranceMs = 2500;
    public int DriftCheckIntervalMs = 15_000;

    // ---- Sayaçlar ----
    public int StopCount;
    public long LastStopDurationMs;
    public long ConcealedFrames;
    public int activeSessions;
    public int MaxActiveSessions;
    public int SessionsStarted;
    public int DropCount;
    public int StallCount;
    public int UnderrunCount;
    public long TotalFramesProduced;
    public string LastError = StringTable.CachedText3();
    /// <summary>
    /// Invoked inside the lock from ReadSamples with the position before the block, the frames
    /// delivered and the sample rate; listener exceptions are swallowed.
    /// </summary>
    public Action<long, int, int>? FramesDelivered;

    // ---- Ortak durum (kilit `_lock` altında) ----
    private readonly object _lock = new();
    /// <summary>
    /// One slot, so only one PumpSourceAsync or OpenAsync runs session logic at a time.
    /// </summary>
    private readonly SemaphoreSlim _openGate = new(1, 1);
    private readonly Func<string, long, CancellationToken, Task<Mp3Stream>> _openStream;
    private readonly Func<long> _now;
    /// <summary>
    /// Interleaved samples; _count counts samples, not frames, and both indices wrap modulo the
    /// ring length.
    /// </summary>
    private float[] _ring = Array.Empty<float>();
    private int _readIndex, _writeIndex, _count;
    /// <summary>
    /// Frame index of the next frame ReadSamples will output, in the stream's timeline starting
    /// from the open offset.
    /// </summary>
    private long _positionFrames;
    private int _sampleRate, _channels;
    private Mp3Stream? _stream;
    private Thread? _worker;
    private CancellationTokenSource? _cts;
    private bool _sourceEnded;
    /// <summary>
    /// Time in _now milliseconds at which Holding ends and playback goes back to Playing.
    /// </summary>
    private long _holdUntil;
    private long _openedAt;
    /// <summary>
    /// Starts far in the past so the first drift check passes the interval test without the
    /// subtraction overflowing.
    /// </summary>
    private long _lastDriftCheck = long.MinValue / 2;
    /// <summary>
    /// Output gain; reset to 0 on start, skip and underrun, then ramped back to 1 over 256 frames.
    /// </summary>
    private float _gain;
    private int _fadeOutRemaining, _fadeOutTotal;
    /// <summary>
    /// Set when a PumpSourceAsync call finds the gate taken, so the holder runs one more pass with
    /// the newest clock.
    /// </summary>
    private volatile bool _syncPending;
    private Phase _phase;
    private string _url = StringTable.CachedText3();
    /// <summary>
    /// Expected stream open time, added to the target position; each start replaces it with the
    /// measured time clamped to 300–8000 ms.
    /// </summary>
    private long _openLatencyMs = 1500L;
    /// <summary>
    /// Tail of a chain of teardown tasks, each of which first awaits the one before it.
    /// </summary>
    private Task _teardown = Task.CompletedTask;
    private long _startOffsetMs;
    private ServerClock? _clock;
    /// <summary>
    /// False until DecodeLoop has seen a stable format; until then decoded audio stays in the
    /// decoder's own list and Buffering cannot end.
    /// </summary>
    private bool _formatLocked;

    /// <summary>
    /// The time source defaults to the server clock's UTC milliseconds; any replacement must use
    /// the same millisecond scale as the clock's position estimates.
    /// </summary>
    public AudioStreamBuffer(Func<string, long, CancellationToken, Task<Mp3Stream>> openStream, Func<long>? now = null)
    {
        _openStream = openStream;
        _now = now ?? ServerClock.UtcNowMilliseconds;
    }

    public event Action<string>? StatusChanged;
    private event Action<int, int>? FormatChanged;

    public void AddFormatListener(Action<int, int> listener) => FormatChanged += listener;

    public void RemoveFormatListener(Action<int, int> listener) => FormatChanged -= listener;

    public Phase GetState() => _phase;

    private void SetState(Phase phase) => _phase = phase;

    public string GetCurrentUrl() => _url;

    public int GetSampleRate() => _sampleRate;

    public int GetChannels() => _channels;

    private void Report(string message)
    {
        // Listener exceptions are swallowed so reporting cannot break the decode thread or the
        // audio callback.
        try { StatusChanged?.Invoke(message); } catch (Exception) { }
    }

    public bool IsActive()
    {
        var phase = GetState();
        // Idle and Ended count as inactive.
        return phase is Phase.Opening or Phase.Buffering or Phase.Playing or Phase.Rebuffering or Phase.Holding;
    }

    public long GetBufferedMs()
    {
        lock (_lock)
        {
            // Samples to frames to milliseconds, e.g. 176400 samples in stereo at 44100 Hz give
            // 88200 frames, which is 2000 ms.
            return _sampleRate > 0 && _channels > 0 ? (long)_count / _channels * 1000L / _sampleRate : 0L;
        }
    }

    public long GetPositionMs()
    {
        lock (_lock)
        {
            if (_sampleRate <= 0) return 0L;
            // The compensation only applies while in Playing, and the result never goes below 0.
            return Math.Max(0L, _positionFrames * 1000L / _sampleRate - (GetState() == Phase.Playing ? LatencyCompensationMs : 0));
        }
    }

    public async Task PumpSourceAsync(ServerClock clock)
    {
        // No track or paused: stop, unless already idle with no URL.
        if (clock.TrackId.Length == 0 || clock.IsPaused)
        {
            if (GetState() != Phase.Idle || _url.Length > 0)
            {
                Stop();
            }
            return;
        }

        _clock = clock;
        // Non-blocking: if another pass holds the gate, flag a rerun instead of waiting.
        if (!_openGate.Wait(0))
        {
            _syncPending = true;
            return;
        }

        bool rerun = false;
        try
        {
            _syncPending = false;
            long now = _now();
            long target = clock.EstimatePosition(now);

            // A new track or an idle player opens a fresh session, asking for the position
            // expected once the open latency has passed.
            if (_url != clock.TrackId || GetState() == Phase.Idle)
            {
                await StartSessionAsync(clock.TrackId, target + _openLatencyMs, StringTable.CachedText18());
                return;
            }

            // Drift is only measured in Playing; the other phases are still filling, holding or
            // finished.
            if (GetState() is Phase.Opening or Phase.Buffering or Phase.Rebuffering or Phase.Ended) return;
            if (GetState() == Phase.Holding) return;
            if (now - _lastDriftCheck < DriftCheckIntervalMs) return;

            // Positive drift means local playback is behind, e.g. target 60000 ms and position
            // 57000 ms gives 3000, above the 2500 tolerance.
            long drift = target - GetPositionMs();
            if (drift > DriftToleranceMs)
            {
                _lastDriftCheck = now;
                // Skip within the buffer if 500 ms would still remain; with 5000 ms buffered, a
                // 3000 ms drift is skipped, otherwise the stream is reopened.
                if (drift < GetBufferedMs() - 500L)
                {
                    Skip(drift);
                    Report($"{StringTable.CachedText671()}{drift}{StringTable.CachedText672()}");
                }
                else
                {
                    Report($"{StringTable.CachedText673()}{drift}{StringTable.CachedText674()}");
                    await StartSessionAsync(clock.TrackId, target + _openLatencyMs, StringTable.CachedText675());
                }
            }
            else if (drift < -DriftToleranceMs)
            {
                _lastDriftCheck = now;
                lock (_lock)
                {
                    // Local is ahead by -drift ms, so output silence until the server position
                    // catches up.
                    _holdUntil = now - drift;
                    SetState(Phase.Holding);
                    StallCount++;
                }
                Report($"{StringTable.CachedText676()}{-drift}{StringTable.CachedText677()}");
            }
        }
        finally
        {
            // Read and cleared before the release, so a request that arrives after this point
            // takes the gate itself.
            rerun = _syncPending;
            _syncPending = false;
            _openGate.Release();
            // Run here, so the early returns above still rerun. Uses the latest clock stored by
            // the call that found the gate busy.
            if (rerun && _clock != null)
            {
                await PumpSourceAsync(_clock);
            }
        }
    }

    public async Task OpenAsync(string url, long positionMs)
    {
        // Waits for the gate, unlike PumpSourceAsync, which gives up at once.
        await _openGate.WaitAsync();
        try
        {
            await StartSessionAsync(url, positionMs, StringTable.CachedText541());
        }
        finally
        {
            _openGate.Release();
        }
    }

    private async Task StartSessionAsync(string url, long offsetMs, string reason)
    {
        // The old session is cut loose first; awaiting the teardown chain keeps its thread from
        // overlapping this one.
        ShutdownSession();
        Task teardown = _teardown;
        if (!teardown.IsCompleted)
        {
            await teardown.ConfigureAwait(false);
        }

        // This token's identity marks the current session; later checks compare _cts against it to
        // notice a newer open.
        var cts = new CancellationTokenSource();
        lock (_lock)
        {
            _url = url;
            SetState(Phase.Opening);
            _cts = cts;
            _openedAt = _now();
        }
        Report($"{StringTable.CachedText665()}{url}{StringTable.CachedText666()}{offsetMs}{StringTable.CachedText667()}{reason}{StringTable.CachedText668()}");

        Mp3Stream stream;
        try
        {
            stream = await _openStream(url, Math.Max(0L, offsetMs), cts.Token);
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            lock (_lock)
            {
                // Reset only if no newer session has replaced this one in the meantime.
                if (_cts == cts)
                {
                    SetState(Phase.Idle);
                    _url = StringTable.CachedText3();
                }
            }
            Report(StringTable.CachedText669() + ex.Message);
            // Rethrown, so the caller sees the open failure after state and LastError are updated.
            throw;
        }

        lock (_lock)
        {
            // Superseded or cancelled while opening: drop the stream without touching the ring or
            // counters.
            if (_cts != cts || cts.IsCancellationRequested)
            {
                stream.Dispose();
                return;
            }
            _stream = stream;
            SessionsStarted++;
            activeSessions++;
            MaxActiveSessions = Math.Max(MaxActiveSessions, activeSessions);
            // Ring emptied and gain zeroed, so the new session starts with a fade-in from silence.
            _readIndex = _writeIndex = _count = 0;
            _fadeOutRemaining = 0;
            _startOffsetMs = Math.Max(0L, offsetMs);
            _formatLocked = false;
            _sourceEnded = false;
            _gain = 0f;
            SetState(Phase.Buffering);
        }

        // Decoding blocks, so it runs on a dedicated background thread that will not keep the
        // process alive.
        var worker = new Thread(() => DecodeLoop(stream, cts.Token))
        {
            IsBackground = true,
            Name = StringTable.CachedText670()
        };
        lock (_lock) _worker = worker;
        worker.Start();
    }

    private void ConfigureFormat(int sampleRate, int channels, long positionFrames, CancellationToken token)
    {
        bool changed;
        lock (_lock)
        {
            // A cancelled worker must not reshape the ring owned by a newer session.
            if (token.IsCancellationRequested) return;

            changed = sampleRate != _sampleRate || channels != _channels;
            _sampleRate = sampleRate;
            _channels = Math.Max(1, channels);
            // Ring holds MaxBufferMs of audio plus two decode reads of slack, e.g. 44100 × 2 ×
            // 10000 / 1000 + 9216 = 891216 floats.
            int capacity = _sampleRate * _channels * MaxBufferMs / 1000 + 9216;
            if (_ring.Length < capacity)
            {
                // The ring only grows; a smaller format keeps the larger array.
                _ring = new float[capacity];
            }
            // A format change discards any buffered audio, since it was in the old layout.
            _readIndex = _writeIndex = _count = 0;
            _fadeOutRemaining = 0;
            _positionFrames = positionFrames;
            _formatLocked = true;
        }

        Report($"{StringTable.CachedText308()}{sampleRate}{StringTable.CachedText309()}{channels}{StringTable.CachedText310()}");
        if (changed)
        {
            // Raised outside the lock and only when rate or channels actually changed.
            try { FormatChanged?.Invoke(sampleRate, channels); } catch (Exception) { }
        }
    }

    private void DecodeLoop(Mp3Stream source, CancellationToken token)
    {
        // One read of 4608 floats; the ring's slack in ConfigureFormat is twice this.
        var buffer = new float[4608];
        var pending = new List<float[]>();
        int pendingRate = 0, pendingChannels = 0, stableReads = 0;
        int switchStreak = 0, switchRate = 0, switchChannels = 0;
        long skippedFrames = 0L;

        try
        {
            while (!token.IsCancellationRequested)
            {
                if (_formatLocked)
                {
                    int free;
                    lock (_lock) free = _ring.Length - _count;
                    // Back-pressure: wait while a full read would not fit or the buffer is within
                    // 500 ms of its maximum.
                    if (free < buffer.Length || GetBufferedMs() >= MaxBufferMs - 500)
                    {
                        Thread.Sleep(30);
                        continue;
                    }
                }

                int read = source.ReadSamples(buffer, 0, buffer.Length);
                // End of stream or no data ends the loop normally.
                if (read <= 0) break;

                int rate = source.SampleRate;
                int channels = Math.Max(1, source.Channels);

                if (!_formatLocked)
                {
                    // Before the format is locked, reads are collected until the same rate and
                    // channels repeat.
                    if (rate == pendingRate && channels == pendingChannels)
                    {
                        stableReads++;
                    }
                    else
                    {
                        // Chunks of an earlier, different format are thrown away and only counted.
                        skippedFrames += pending.Sum(p => (long)p.Length) / Math.Max(1, pendingChannels);
                        pending.Clear();
                        pendingRate = rate;
                        pendingChannels = channels;
                        stableReads = 1;
                    }

                    // The range creates a copy, which is needed because buffer is reused on the
                    // next read.
                    pending.Add(buffer[..read]);

                    // Needs 3 matching reads and at least 250 ms; three stereo reads at 44100 Hz
                    // are 6912 frames, only 156 ms, so more are needed.
                    if (stableReads >= 3 && pending.Sum(p => (long)p.Length) / channels * 1000L / Math.Max(1, rate) >= 250L)
                    {
                        // Position starts at the requested offset, e.g. 12000 ms at 44100 Hz is
                        // frame 529200.
                        ConfigureFormat(rate, channels, _startOffsetMs * rate / 1000L, token);
                        if (skippedFrames > 0L)
                        {
                            Report($"{StringTable.CachedText311()}{skippedFrames}{StringTable.CachedText312()}");
                        }
                        foreach (var chunk in pending)
                        {
                            Write(chunk, chunk.Length, token);
                        }
                        pending.Clear();
                    }
                }
                else if (rate != _sampleRate || channels != _channels)
                {
                    // After locking, a different format has to appear in 3 consecutive reads
                    // before it is accepted.
                    if (rate == switchRate && channels == switchChannels)
                    {
                        switchStreak++;
                    }
                    else
                    {
                        switchRate = rate;
                        switchChannels = channels;
                        switchStreak = 1;
                    }

                    if (switchStreak >= 3)
                    {
                        Report($"{StringTable.CachedText313()}{rate}{StringTable.CachedText314()}{channels}{StringTable.CachedText315()}");
                        long frame;
                        // Position rescaled from old to new rate at the decoder's point, e.g.
                        // frame 441000 at 44100 Hz becomes 480000 at 48000 Hz.
                        lock (_lock) frame = _positionFrames + _count / Math.Max(1, _channels);
                        ConfigureFormat(rate, channels, frame * rate / Math.Max(1, _sampleRate), token);
                        switchStreak = 0;
                    }
                    else
                    {
                        // Reads in an unconfirmed format are reported and not written.
                        Report($"{StringTable.CachedText316()}{rate}{StringTable.CachedText314()}{channels}{StringTable.CachedText317()}");
                    }
                }
                else
                {
                    // A matching read ends any pending switch streak.
                    switchStreak = 0;
                    Write(buffer, read, token);
                }
            }
        }
        catch (Exception ex)
        {
            // Errors after cancellation come from the stream being disposed during shutdown and
            // are not reported.
            if (!token.IsCancellationRequested)
            {
                LastError = ex.Message;
                Report(StringTable.CachedText318() + ex.Message);
            }
        }

        // A stream that ended before its format stabilized still gets played, using the last
        // format seen.
        if (!_formatLocked && pending.Count > 0 && !token.IsCancellationRequested)
        {
            ConfigureFormat(pendingRate, pendingChannels, _startOffsetMs * pendingRate / 1000L, token);
            foreach (var chunk in pending)
            {
                Write(chunk, chunk.Length, token);
            }
        }

        lock (_lock)
        {
            // A cancelled worker must not mark a newer session as ended.
            if (!token.IsCancellationRequested)
            {
                _sourceEnded = true;
            }
        }
    }

    private void Write(float[] samples, int count, CancellationToken token)
    {
        lock (_lock)
        {
            // All or nothing: a chunk that does not fit is dropped whole, keeping the ring
            // frame-aligned.
            if (token.IsCancellationRequested || count > _ring.Length - _count) return;

            for (int i = 0; i < count; i++)
            {
                _ring[_writeIndex] = samples[i];
                _writeIndex = (_writeIndex + 1) % _ring.Length;
            }
            _count += count;
        }
    }

    private void Skip(long ms)
    {
        lock (_lock)
        {
            // Clamped to whole buffered frames, so a skip never passes the write position.
            long frames = Math.Min(ms * _sampleRate / 1000L, _count / _channels);
            int samples = (int)(frames * _channels);
            _readIndex = (_readIndex + samples) % _ring.Length;
            _count -= samples;
            _positionFrames += frames;
            // Gain set to 0 so audio after the jump fades in.
            _gain = 0f;
            DropCount++;
        }
    }

    public int ReadSamples(float[] buffer, int offset, int count)
    {
        lock (_lock)
        {
            int channels = Math.Max(1, _channels);
            long now = _now();
            int frames = count / channels;
            long bufferedMs = _sampleRate > 0 ? (long)_count / channels * 1000L / _sampleRate : 0L;

            // Phase changes happen here, on the output caller's schedule, before any audio is
            // copied.
            switch (GetState())
            {
                case Phase.Buffering:
                    if (_formatLocked && (bufferedMs >= StartThresholdMs || _sourceEnded && _count > 0))
                    {
                        SetState(Phase.Playing);
                        // Measured time from open to playable audio, used as _openLatencyMs for
                        // the next open.
                        _openLatencyMs = Math.Clamp(now - _openedAt, 300L, 8000L);
                        if (_clock != null && _clock.TrackId == _url && !_clock.IsPaused)
                        {
                            // Clock estimate minus local position: negative means local is ahead,
                            // positive means behind.
                            long offsetMs = _clock.EstimatePosition(now) - _positionFrames * 1000L / Math.Max(1, _sampleRate);
                            // More than 100 ms ahead: hold silent for that long.
                            if (offsetMs < -100L)
                            {
                                _holdUntil = now - offsetMs;
                                SetState(Phase.Holding);
                            }
                            else if (offsetMs > 100L && offsetMs < bufferedMs - 500L)
                            {
                                // Behind but within the buffer minus a 500 ms margin: discard that
                                // much audio before the first frame plays.
                                long skipFrames = offsetMs * _sampleRate / 1000L;
                                int skipSamples = (int)(skipFrames * channels);
                                _readIndex = (_readIndex + skipSamples) % _ring.Length;
                                _count -= skipSamples;
                                _positionFrames += skipFrames;
                            }

                            string offsetText = offsetMs >= 0L
                                ? StringTable.CachedText321() + offsetMs.ToString()
                                : StringTable.CachedText322() + (-offsetMs).ToString();
                            Report($"{StringTable.CachedText319()}{now - _openedAt}{StringTable.CachedText320()}{offsetText}{StringTable.CachedText323()}");
                        }
                        else
                        {
                            Report($"{StringTable.CachedText319()}{now - _openedAt}{StringTable.CachedText324()}");
                        }
                    }
                    break;

                case Phase.Rebuffering:
                    if (bufferedMs >= ResumeThresholdMs || _sourceEnded && _count > 0)
                    {
                        SetState(Phase.Playing);
                        Report(StringTable.CachedText325());
                    }
                    break;

                case Phase.Holding:
                    if (now >= _holdUntil)
                    {
                        SetState(Phase.Playing);
                    }
                    break;
            }

            // Every phase except Playing outputs silence, apart from the fade-out tail of a stopped
            // session.
            if (GetState() != Phase.Playing)
            {
                Array.Clear(buffer, offset, count);
                if (_fadeOutRemaining > 0 && _ring.Length != 0)
                {
                    // Fade limited by the request, what remains of the fade and the frames still
                    // buffered.
                    int fadeFrames = Math.Min(Math.Min(frames, _fadeOutRemaining), _count / channels);
                    for (int f = 0; f < fadeFrames; f++)
                    {
                        // Linear ramp down from the current gain; with 1323 frames total, the
                        // first frame gets about gain × 1323/1324.
                        float fadeGain = _gain * (_fadeOutRemaining - f) / (_fadeOutTotal + 1);
                        for (int c = 0; c < channels; c++)
                        {
                            buffer[offset + f * channels + c] = _ring[_readIndex] * fadeGain;
                            _readIndex = (_readIndex + 1) % _ring.Length;
                        }
                    }
                    _count -= fadeFrames * channels;
                    ConcealedFrames += fadeFrames;
                    // Running out of buffered frames before the fade ends cuts it short to zero.
                    _fadeOutRemaining = fadeFrames < Math.Min(frames, _fadeOutRemaining) ? 0 : _fadeOutRemaining - fadeFrames;
                    if (_fadeOutRemaining == 0)
                    {
                        // Once the fade is done, the leftover audio of the old session is dropped.
                        _count = _writeIndex = _readIndex = 0;
                        _gain = 0f;
                    }
                }
                // Always reports the full request as filled, using silence where needed.
                return count;
            }

            int available = _count / channels;
            int framesOut = Math.Min(frames, available);
            int fadeStart = framesOut;
            // Short of data with the source still open is an underrun; reaching the end of the
            // source is not.
            bool starved = framesOut < frames && !_sourceEnded;
            if (starved)
            {
                // The last up to 256 frames fade to zero so the underrun does not click.
                fadeStart = Math.Max(0, framesOut - 256);
            }

            for (int f = 0; f < framesOut; f++)
            {
                float frameGain;
                if (f >= fadeStart)
                {
                    // Ramp down across the fade region, e.g. 100 frames from fadeStart 0 give
                    // gains of 100/101 down to 1/101 times _gain.
                    frameGain = _gain * (framesOut - f) / (framesOut - fadeStart + 1);
                }
                else
                {
                    if (_gain < 1f)
                    {
                        // Fade-in step: full gain is reached 256 frames after it was reset to 0.
                        _gain = Math.Min(1f, _gain + 1f / 256f);
                    }
                    frameGain = _gain;
                }

                for (int c = 0; c < channels; c++)
                {
                    buffer[offset + f * channels + c] = _ring[_readIndex] * frameGain;
                    _readIndex = (_readIndex + 1) % _ring.Length;
                }
            }

            if (framesOut > 0)
            {
                try { FramesDelivered?.Invoke(_positionFrames, framesOut, _sampleRate); } catch (Exception) { }
            }

            _count -= framesOut * channels;
            _positionFrames += framesOut;
            TotalFramesProduced += framesOut;

            if (framesOut < frames)
            {
                // Frames not filled plus any trailing partial frame are zeroed.
                Array.Clear(buffer, offset + framesOut * channels, (frames - framesOut) * channels + count % channels);
            }
            else if (count % channels != 0)
            {
                Array.Clear(buffer, offset + frames * channels, count % channels);
            }

            if (starved)
            {
                // Rebuffering waits in silence for ResumeThresholdMs of audio, then fades back in.
                SetState(Phase.Rebuffering);
                UnderrunCount++;
                _gain = 0f;
                Report(StringTable.CachedText326());
            }
            else if (framesOut < frames && _sourceEnded)
            {
                // Source finished and buffer drained: Ended is terminal until a new session
                // opens.
                SetState(Phase.Ended);
                Report(StringTable.CachedText327());
            }

            return count;
        }
    }

    private void ShutdownSession()
    {
        CancellationTokenSource? cts;
        Thread? worker;
        Mp3Stream? stream;
        lock (_lock)
        {
            cts = _cts;
            worker = _worker;
            stream = _stream;
            _cts = null;
            _worker = null;
            _stream = null;

            // Only a session that was audibly playing gets a fade-out; its ring contents are kept
            // for ReadSamples to fade.
            bool wasPlaying = GetState() == Phase.Playing;
            if (GetState() != Phase.Idle)
            {
                SetState(Phase.Idle);
            }
            _sourceEnded = false;

            if (wasPlaying && _sampleRate > 0)
            {
                // 30 ms of frames, e.g. 1323 at 44100 Hz.
                _fadeOutTotal = _fadeOutRemaining = Math.Max(1, _sampleRate * 30 / 1000);
            }
            else
            {
                _fadeOutRemaining = 0;
                _readIndex = _writeIndex = _count = 0;
            }
        }

        // Cancelling and disposing the stream unblocks a worker waiting in ReadSamples.
        cts?.Cancel();
        if (stream != null)
        {
            try { stream.Dispose(); } catch (Exception) { }
        }

        // A session that never got a stream or thread needs no teardown task.
        if (worker == null && stream == null) return;

        Task previous = _teardown;
        _teardown = Task.Run(async () =>
        {
            await previous.ConfigureAwait(false);
            // Joining from the worker thread itself would deadlock, so that case is skipped; the
            // join gives up after 3 s.
            if (worker != null && worker != Thread.CurrentThread)
            {
                worker.Join(3000);
            }
            lock (_lock)
            {
                if (stream != null)
                {
                    // Only sessions that reached an open stream were counted in activeSessions.
                    activeSessions--;
                }
            }
        });
    }

    public void Stop()
    {
        // Times the synchronous part of stopping; the thread join runs later on the teardown task.
        var sw = Stopwatch.StartNew();
        ShutdownSession();
        lock (_lock)
        {
            _url = StringTable.CachedText3();
            SetState(Phase.Idle);
            StopCount++;
        }
        LastStopDurationMs = sw.ElapsedMilliseconds;
    }

    public void Dispose()
    {
        Stop();
        // Bounded wait for pending teardowns; a timeout or fault is ignored.
        try { _teardown.Wait(3500); } catch (Exception) { }
    }
}

/*
 * Turns microphone audio into Opus packets for a VoiceConnection and mixes decoded peer audio into
 * mono and stereo playback frames. Microphone input is cut into 960-sample frames under inputLock,
 * then EncodeFrame applies gain, level detection, normalizing, ducking against the last mixed
 * playback, bitrate adaption and sending. Peer packets are stored per peer in DecoderState
 * buffers, and ReadMono or ReadStereo pulls them through MixFrame under outputLock one frame at a
 * time. The two sides share mixSnapshot, the loopback queue and the last sent frame across those
 * locks.
 */
using System.Diagnostics;
using Concentus;
using Concentus.Enums;

namespace Audio;

/// <summary>Encodes microphone audio to Opus and mixes decoded peer audio for playback.</summary>
public sealed class VoiceEncoder : IDisposable
{
    /// <summary>The amount of samples per frame that the encoder expects.</summary>
    public const int FrameSamples = 960;

    /// <summary>The encoder settings.</summary>
    public readonly EncoderOptions Settings;
    /// <summary>
    /// Analyzer for the mono or left channel; its Measure result is used as the voice probability
    /// when denoising is enabled.
    /// </summary>
    private readonly IAmplitudeMeter? levelAnalyzer;
    /// <summary>
    /// Mono encoder used for mono frames and for the final fade-out frame of a talk spurt.
    /// </summary>
    private IOpusEncoder encoder;
    /// <summary>
    /// Bitrate in kbit/s, kept within 8 to 128 and at most MaxAllowedBitrate by SetBitrate.
    /// </summary>
    private int currentBitrate;
    /// <summary>
    /// Number of samples already collected in monoFrame; a frame is encoded once this reaches
    /// FrameSamples.
    /// </summary>
    private int monoIndex;
    /// <summary>
    /// Set after a frame is sent and cleared by MixFrame once that frame has been added to the
    /// Output monitor mix.
    /// </summary>
    private bool hasLastSent;
    /// <summary>
    /// Incremented at the start of each talk spurt and sent with every packet of that spurt.
    /// </summary>
    private ushort speechSequence;
    /// <summary>
    /// Incremented for every sent packet; as a ushort it wraps from 65535 back to 0.
    /// </summary>
    private ushort packetSequence;
    private bool speaking;
    /// <summary>
    /// Millisecond time source used for speech detection, bitrate updates and peer packet timing.
    /// </summary>
    private readonly Func<long> clock;
    /// <summary>The connection that receives the encoded packets.</summary>
    public VoiceConnection? Sink;
    /// <summary>Supplies packet loss and latency for the bitrate adaption.</summary>
    public Func<(double, double)>? StatsSource;
    /// <summary>
    /// Created lazily on the first auto-bitrate update and set to null whenever auto-bitrate is
    /// off.
    /// </summary>
    private BitrateController? bitrateController;
    /// <summary>
    /// Counts frames between bitrate updates; an update runs on every 50th frame.
    /// </summary>
    private int bitrateTick;
    /// <summary>The upper bitrate limit in kbit/s, if positive.</summary>
    public int BitrateCap;
    /// <summary>Whether the microphone is muted.</summary>
    public bool Muted;
    /// <summary>Whether the playback output is muted.</summary>
    public bool OutputMuted;
    /// <summary>Whether the push-to-talk key is held.</summary>
    public bool PushToTalkPressed;
    /// <summary>The amount of packets sent.</summary>
    public long PacketCount;
    /// <summary>The amount of microphone frames processed.</summary>
    public long FrameCount;
    /// <summary>The amount of playback frames mixed.</summary>
    public long MixedFrames;
    /// <summary>The handler for processed microphone audio.</summary>
    public IAudioFilter? Tap;
    /// <summary>The handler for the mixed output audio.</summary>
    public IAudioFilter? Output;
    /// <summary>
    /// Combined delegate of speaking callbacks, changed only through the compare-and-exchange loops
    /// below.
    /// </summary>
    private Action<bool>? speakingChanged;
    /// <summary>The label source.</summary>
    public Func<string>? LabelSource;
    /// <summary>The function that gets called with each processed microphone frame.</summary>
    public Action<short[]>? OnFrame;
    /// <summary>
    /// Buffer mixed once into playback; pendingIndex is the next sample to mix, and the field
    /// returns to null when the buffer is used up.
    /// </summary>
    private short[]? pendingPcm;
    private int pendingIndex;
    /// <summary>The analyzer for the right input channel.</summary>
    public IAmplitudeMeter? RightAnalyzer;
    /// <summary>
    /// Created on the first sent stereo frame and reused afterwards.
    /// </summary>
    private IOpusEncoder? stereoEncoder;
    /// <summary>
    /// Number of samples collected in leftFrame and rightFrame; partial frames carry over between
    /// calls.
    /// </summary>
    private int stereoIndex;
    /// <summary>
    /// True only while EncodeFrame runs for a frame built from stereo input, so that leftFrame and
    /// rightFrame are processed too.
    /// </summary>
    private bool stereoFrame;
    /// <summary>The amount of stereo packets sent.</summary>
    public long StereoPackets;
    /// <summary>The amount of encoded bytes sent.</summary>
    public long TotalBytes;
    /// <summary>The largest encoded packet size.</summary>
    public int LargestPacket;
    /// <summary>Whether to always encode stereo input in stereo.</summary>
    public bool ForceStereo;
    /// <summary>
    /// Exponentially smoothed absolute level difference between the left and right channels in dB.
    /// </summary>
    private double smoothedBalanceDb;
    /// <summary>
    /// Number of stereo frames loud enough to be analyzed; mode switching waits until 25 have been
    /// counted.
    /// </summary>
    private int analysisCount;
    private bool stereoMode;

    /// <summary>The encoder's current bitrate.</summary>
    public int CurrentBitrate() => currentBitrate;

    /// <summary>The highest bitrate the settings allow.</summary>
    public int MaxAllowedBitrate() => Math.Clamp(BitrateCap > 0 ? Math.Min(Settings.BitrateKbps, BitrateCap) : Settings.BitrateKbps, 8, 128);

    /// <summary>The microphone level in dB.</summary>
    public double Level() => micLevel;

    /// <summary>
    /// Stores the level reported by Level(); EncodeFrame calls this after ducking, so the value
    /// reflects every step applied before it.
    /// </summary>
    private void SetLevel(double level)
    {
        micLevel = level;
    }

    /// <summary>Whether local speech is being sent.</summary>
    public bool IsSpeaking() => speaking;

    /// <summary>Adds a callback that is told when local speech starts or stops.
    /// <param name="callback">The callback.</param></summary>
    public void AddSpeakingChanged(Action<bool> callback)
    {
        // Lock-free add: read the current delegate, combine, and swap it in only if no other
        // thread changed the field meanwhile; otherwise retry with the newer value.
        Action<bool>? current = speakingChanged;
        Action<bool>? previous;
        do
        {
            previous = current;
            Action<bool>? combined = (Action<bool>?)Delegate.Combine(previous, callback);
            current = Interlocked.CompareExchange(ref speakingChanged, combined, previous);
        }
        while (current != previous);
    }

    /// <summary>Removes a callback that is told when local speech starts or stops.
    /// <param name="callback">The callback.</param></summary>
    public void RemoveSpeakingChanged(Action<bool> callback)
    {
        // Same retry loop as AddSpeakingChanged, using Delegate.Remove; removing a callback that
        // is not present leaves the delegate unchanged.
        Action<bool>? current = speakingChanged;
        Action<bool>? previous;
        do
        {
            previous = current;
            Action<bool>? combined = (Action<bool>?)Delegate.Remove(previous, callback);
            current = Interlocked.CompareExchange(ref speakingChanged, combined, previous);
        }
        while (current != previous);
    }

    /// <summary>Whether a level analyzer is set.</summary>
    public bool HasLevelAnalyzer() => levelAnalyzer is not null;

    /// <summary>Sets a PCM buffer that is mixed into the playback.
    /// <param name="pcm">The PCM buffer.</param></summary>
    public void SetPendingPcm(short[] pcm)
    {
        // Replaces any buffer still being mixed and restarts from its first sample; outputLock
        // keeps MixFrame from reading a half-updated pair.
        lock (outputLock) { pendingPcm = pcm; pendingIndex = 0; }
    }

    /// <summary>Whether a PCM buffer is still being mixed in.</summary>
    public bool HasPendingPcm() { lock (outputLock) { return pendingPcm is not null; } }

    /// <summary>
    /// Normalizing gain that EncodeFrame updates on mono frames and also applies to the stereo
    /// channels.
    /// </summary>
    private readonly GainController gainController = new();
    private readonly SpeechDetector speechDetector = new();
    private readonly Ducker ducker = new();
    private readonly short[] mixSnapshot = new short[FrameSamples];
    /// <summary>
    /// Copies of processed microphone frames waiting to be added to playback, capped at 8 by
    /// EncodeFrame and drained one per mixed frame.
    /// </summary>
    private readonly Queue<short[]> loopbackFrames = new();
    private readonly short[] monoFrame = new short[FrameSamples];
    private readonly byte[] encodedPayload = new byte[1275]; // Opus packet max size
    private readonly Dictionary<long, DecoderState> players = [];
    private readonly short[] monoOutput = new short[FrameSamples];
    /// <summary>
    /// Copy of the last sent microphone frame, added to the Output monitor mix.
    /// </summary>
    private short[] lastSentFrame = new short[FrameSamples];
    /// <summary>
    /// Starts at FrameSamples so the first ReadMono call mixes a fresh frame before copying.
    /// </summary>
    private int monoReadIndex = FrameSamples;
    private double micLevel = -100;
    private readonly short[] leftFrame = new short[FrameSamples];
    private readonly short[] rightFrame = new short[FrameSamples];
    private readonly short[] stereoPcm = new short[FrameSamples * 2];
    /// <summary>
    /// Smoothed side-to-mid energy ratio in dB; -100 until the first analyzed frame replaces it.
    /// </summary>
    private double smoothedRatioDb = -100;
    /// <summary>
    /// Guards the microphone path: the mono and stereo frame buffers, their indices and the encoder
    /// state.
    /// </summary>
    private readonly object inputLock = new();
    /// <summary>
    /// Guards the playback path and the buffers it shares with the microphone path: mixSnapshot,
    /// loopbackFrames, pendingPcm and the output read positions.
    /// </summary>
    private readonly object outputLock = new();
    private readonly Dictionary<long, int> peerVolumes = [];
    private readonly Dictionary<long, double> peerPans = [];
    private readonly List<long> peerOrder = [];
    private readonly short[] decodedMono = new short[FrameSamples];
    private readonly short[] decodedStereo = new short[FrameSamples * 2];
    private readonly short[] decodedLeft = new short[FrameSamples];
    private readonly short[] decodedRight = new short[FrameSamples];
    /// <summary>
    /// Mixing sums are held as ints so that several loud peers can add up past the short range
    /// before the final clamp.
    /// </summary>
    private readonly int[] accumulator = new int[FrameSamples];
    private readonly int[] accumulatorL = new int[FrameSamples];
    private readonly int[] accumulatorR = new int[FrameSamples];
    private readonly short[] stereoOutput = new short[FrameSamples * 2];
    private int stereoReadIndex = FrameSamples;

    /// <summary>Creates the encoder.
    /// <param name="settings">The encoder settings.</param>
    /// <param name="analyzer">The level analyzer for the microphone, if any.</param>
    /// <param name="clock">A function returning the current time in ms.</param></summary>
    public VoiceEncoder(EncoderOptions settings, IAmplitudeMeter? analyzer = null, Func<long>? clock = null)
    {
        Settings = settings;
        levelAnalyzer = analyzer;
        Stopwatch timer = Stopwatch.StartNew();
        // With no clock given, time is measured in milliseconds from construction through a
        // private stopwatch.
        this.clock = clock ?? (() => timer.ElapsedMilliseconds);
        encoder = CreateEncoder();
    }

    /// <summary>The bitrate for stereo encoding.</summary>
    public int ComputeTargetBitrate()
    {
        // The full stereo rate is 96 kbit/s, raised to Settings.BitrateKbps when that is higher and
        // lowered to BitrateCap when a cap is set; e.g. BitrateKbps 64 and no cap gives 96.
        int full = Math.Min(Math.Max(Settings.BitrateKbps, EncoderOptions.DefaultBitrateKbps), BitrateCap > 0 ? BitrateCap : EncoderOptions.DefaultBitrateKbps);
        int max = MaxAllowedBitrate();
        // When the mono bitrate has dropped below its maximum, the stereo rate shrinks in
        // proportion: with full 96, max 64 and current 32, the result is 96*32/64 = 48, then
        // clamped to 24..128.
        return Math.Clamp(currentBitrate < max ? full * currentBitrate / Math.Max(1, max) : full, 24, 128);
    }

    /// <summary>Pushes interleaved stereo microphone audio.
    /// <param name="samples">The interleaved samples.</param></summary>
    public void PushInterleavedStereo(ReadOnlySpan<short> samples)
    {
        lock (inputLock)
        {
            // The stereo path runs when the limiter setting is on, unless denoising would rely on
            // a single analyzer; otherwise input is downmixed to mono right away.
            if (Settings.EnableStereoInput && (!Settings.EnableDenoise || levelAnalyzer is null || RightAnalyzer is not null))
            {
                while (samples.Length >= 2)
                {
                    // Takes as many sample pairs as fit in the current frame; a trailing odd
                    // sample is ignored because the loop needs at least two values.
                    int count = Math.Min(FrameSamples - stereoIndex, samples.Length / 2);
                    for (int k = 0; k < count; k++)
                    {
                        leftFrame[stereoIndex + k] = samples[2 * k];
                        rightFrame[stereoIndex + k] = samples[2 * k + 1];
                    }
                    stereoIndex += count;
                    samples = samples[(2 * count)..];
                    if (stereoIndex == FrameSamples)
                    {
                        // The mono frame is the average of both channels; it is what gets analyzed
                        // and leveled, while leftFrame and rightFrame keep the stereo image.
                        for (int k = 0; k < FrameSamples; k++)
                            monoFrame[k] = (short)((leftFrame[k] + rightFrame[k]) / 2);
                        // Analysis runs before encoding, so a mode change takes effect on this
                        // same frame.
                        AnalyzeStereo();
                        stereoFrame = true;
                        EncodeFrame(monoFrame);
                        stereoFrame = false;
                        stereoIndex = 0;
                    }
                }
            }
            else
            {
                // Downmixes in chunks of at most 2048 samples to bound stack use; with fewer than
                // two input values the span is empty and nothing runs.
                Span<short> mono = stackalloc short[Math.Min(samples.Length / 2, 2048)];
                while (samples.Length >= 2)
                {
                    int count = Math.Min(mono.Length, samples.Length / 2);
                    for (int k = 0; k < count; k++)
                        mono[k] = (short)((samples[2 * k] + samples[2 * k + 1]) / 2);
                    AppendMono(mono[..count]);
                    samples = samples[(2 * count)..];
                }
            }
        }
    }

    /// <summary>Whether stereo input is encoded in stereo.</summary>
    public bool IsStereoMode() => stereoMode;

    private void SetStereoMode(bool value)
    {
        stereoMode = value;
    }

    private void AnalyzeStereo()
    {
        double energyL = 0;
        double energyR = 0;
        double energyDiff = 0;
        double energySum = 0;
        for (int k = 0; k < FrameSamples; k++)
        {
            double l = leftFrame[k];
            double r = rightFrame[k];
            energyL += l * l;
            energyR += r * r;
            energyDiff += (l - r) * (l - r);
            energySum += (l + r) * (l + r);
        }
        // Skips near-silent frames: a combined energy below 3840 over 960 samples means an average
        // squared sample below 4 per channel, where the ratios would mostly reflect noise.
        if (energyL + energyR < 3840d)
            return;
        // Side (L-R) to mid (L+R) energy ratio in dB; identical channels give a very negative
        // value, while unrelated channels come close to 0 dB. The +1 terms avoid dividing by zero
        // and taking the log of zero.
        double ratio = 10d * Math.Log10((energyDiff + 1d) / (energySum + 1d));
        double balance = Math.Abs(10d * Math.Log10((energyL + 1d) / (energyR + 1d)));
        // The first analyzed frame sets the averages directly; later frames move them 5% toward
        // the new value.
        smoothedRatioDb = analysisCount == 0 ? ratio : smoothedRatioDb + (ratio - smoothedRatioDb) * 0.05;
        smoothedBalanceDb = analysisCount == 0 ? balance : smoothedBalanceDb + (balance - smoothedBalanceDb) * 0.05;
        analysisCount++;
        // No switching until 25 loud frames have been averaged.
        if (analysisCount < 25)
            return;
        // More than 20 dB between the channels is treated as one-sided input, which never enables
        // stereo mode.
        bool oneSided = smoothedBalanceDb > 20d;
        // Hysteresis: the mode turns on above -24 dB and turns off only below -30 dB, so values
        // between the two keep the current mode.
        if (!IsStereoMode() && smoothedRatioDb > -24d && !oneSided)
        {
            SetStereoMode(true);
            return;
        }
        if (IsStereoMode() && (smoothedRatioDb < -30d || oneSided))
            SetStereoMode(false);
    }

    /// <summary>The smoothed side to mid ratio of stereo input in dB.</summary>
    public double SmoothedRatioDb() => smoothedRatioDb;

    private IOpusEncoder CreateStereoEncoder()
    {
        // The stereo encoder uses 48 kHz, two channels and the general-audio application, with
        // in-band FEC and a 10% expected loss.
        IOpusEncoder stereo = OpusCodecFactory.CreateEncoder(48000, 2, OpusApplication.OPUS_APPLICATION_AUDIO);
        stereo.Bitrate = ComputeTargetBitrate() * 1000;
        stereo.UseConstrainedVBR = true;
        stereo.UseInbandFEC = true;
        stereo.PacketLossPercent = 10;
        stereo.Complexity = 10;
        return stereo;
    }

    private IOpusEncoder CreateEncoder()
    {
        IOpusEncoder encoder = OpusCodecFactory.CreateEncoder(48000, 1, OpusApplication.OPUS_APPLICATION_VOIP);
        // A rebuilt encoder resumes at the controller's current rate if one exists, otherwise at
        // Settings.BitrateKbps, limited to 8..128 and to MaxAllowedBitrate.
        currentBitrate = Math.Min(Math.Clamp(bitrateController?.CurrentBitrate ?? Settings.BitrateKbps, 8, 128), MaxAllowedBitrate());
        encoder.Bitrate = currentBitrate * 1000;
        encoder.UseInbandFEC = true;
        encoder.PacketLossPercent = 10;
        encoder.Complexity = 10;
        encoder.SignalType = OpusSignal.OPUS_SIGNAL_VOICE;
        return encoder;
    }

    private void SetBitrate(int bitrate)
    {
        // The cap is applied before the 8..128 clamp, so a result below 8 is raised to 8.
        currentBitrate = Math.Clamp(Math.Min(bitrate, MaxAllowedBitrate()), 8, 128);
        encoder.Bitrate = currentBitrate * 1000;
    }

    /// <summary>Pushes mono microphone audio.
    /// <param name="samples">The samples.</param></summary>
    public void PushMono(ReadOnlySpan<short> samples)
    {
        lock (inputLock)
        {
            AppendMono(samples);
        }
    }

    private void AppendMono(ReadOnlySpan<short> samples)
    {
        while (samples.Length > 0)
        {
            // Fills the rest of the current frame; a frame is encoded each time it becomes full,
            // and any remainder stays in monoFrame for the next call.
            int count = Math.Min(FrameSamples - monoIndex, samples.Length);
            samples[..count].CopyTo(monoFrame.AsSpan(monoIndex));
            monoIndex += count;
            samples = samples[count..];
            if (monoIndex == FrameSamples)
            {
                EncodeFrame(monoFrame);
                monoIndex = 0;
            }
        }
    }

    /// <summary>Processes a microphone frame and sends it if speech is detected.</summary>
    /// <param name="frame">The frame.</param>
    private void EncodeFrame(short[] frame)
    {
        FrameCount++;
        // InputVolume acts as an input gain percentage: at 50 each sample is halved, and values above
        // 100 amplify with clipping to the short range.
        if (Settings.InputVolume != 100)
        {
            double gain = Settings.InputVolume / 100d;
            for (int k = 0; k < FrameSamples; k++)
                frame[k] = (short)Math.Clamp(frame[k] * gain, short.MinValue, short.MaxValue);
            if (stereoFrame)
            {
                for (int k = 0; k < FrameSamples; k++)
                {
                    leftFrame[k] = (short)Math.Clamp(leftFrame[k] * gain, short.MinValue, short.MaxValue);
                    rightFrame[k] = (short)Math.Clamp(rightFrame[k] * gain, short.MinValue, short.MaxValue);
                }
            }
        }
        float voiceProbability = -1f;
        // The voice probability stays -1 when denoising is off or no analyzer exists; otherwise it
        // is the larger of the two 480-sample half-frame measurements.
        if (Settings.EnableDenoise && levelAnalyzer is not null)
        {
            if (stereoFrame && RightAnalyzer is not null)
            {
                // With two analyzers, each channel is measured separately and the loudest
                // half-frame of either channel is used, then the mono frame is rebuilt from both
                // channels.
                voiceProbability = Math.Max(
                    Math.Max(levelAnalyzer.Measure(leftFrame.AsSpan(0, 480)), levelAnalyzer.Measure(leftFrame.AsSpan(480, 480))),
                    Math.Max(RightAnalyzer.Measure(rightFrame.AsSpan(0, 480)), RightAnalyzer.Measure(rightFrame.AsSpan(480, 480))));
                for (int k = 0; k < FrameSamples; k++)
                    frame[k] = (short)((leftFrame[k] + rightFrame[k]) / 2);
            }
            else
            {
                voiceProbability = Math.Max(levelAnalyzer.Measure(frame.AsSpan(0, 480)), levelAnalyzer.Measure(frame.AsSpan(480, 480)));
            }
        }
        // Level before normalizing drives speech detection; the threshold is copied each frame so
        // a settings change applies at once.
        double volume = LevelMeter.MeasureLevelDb(frame);
        speechDetector.ThresholdDb = Settings.ThresholdDb;
        bool audible = speechDetector.Detect(volume, voiceProbability, clock());
        if (Settings.EnableNormalize)
        {
            // The gain adapts only on frames that are both detected as speech and above the
            // threshold; the same gain is then applied to both stereo channels.
            gainController.Process(frame, audible && volume > Settings.ThresholdDb);
            if (stereoFrame)
            {
                gainController.ApplyGain(leftFrame);
                gainController.ApplyGain(rightFrame);
            }
            volume = LevelMeter.MeasureLevelDb(frame);
        }
        if (Settings.EnableDucking)
        {
            short[] reference;
            // The latest playback mix is cloned under outputLock so MixFrame can overwrite
            // mixSnapshot while ducking runs.
            lock (outputLock)
            {
                reference = (short[])mixSnapshot.Clone();
            }
            ducker.Duck(frame, reference);
            volume = LevelMeter.MeasureLevelDb(frame);
        }
        SetLevel(volume);
        if (Settings.HearMyself)
        {
            lock (outputLock)
            {
                // Queues a copy of this frame for playback in MixFrame, but only while fewer than
                // 8 wait; the copy is needed because the frame buffer is reused.
                if (loopbackFrames.Count < 8)
                {
                    short[] copy = new short[FrameSamples];
                    frame.CopyTo(copy, 0);
                    loopbackFrames.Enqueue(copy);
                }
            }
        }
        Tap?.Process(frame);
        OnFrame?.Invoke(frame);
        // Muted suppresses sending in every mode; otherwise PushToTalk follows PushToTalkPressed,
        // Always sends every frame and other modes follow speech detection.
        bool doSend = !Muted;
        if (doSend)
        {
            doSend = Settings.Mode switch
            {
                TalkMode.PushToTalk => PushToTalkPressed,
                TalkMode.Always => true,
                _ => audible
            };
        }
        VoiceConnection? sink = Sink;
        int target = MaxAllowedBitrate();
        if (Settings.EnableAutoBitrate)
        {
            // At 960 samples per frame and 48 kHz, 50 frames make about one second between bitrate
            // updates.
            if (++bitrateTick >= 50)
            {
                bitrateTick = 0;
                // Loss and latency come from StatsSource if set, else from the sink, else are
                // taken as zero.
                Func<(double, double)>? source = StatsSource;
                (double, double) stats = source is not null
                    ? source()
                    : sink is not null ? (sink.PacketLoss, sink.Latency) : (0d, 0d);
                // A new controller starts from the allowed maximum.
                bitrateController ??= new BitrateController(target);
                target = bitrateController.Update(target, stats.Item1, stats.Item2, clock());
                if (encoder is not null && target != currentBitrate)
                    SetBitrate(target);
                // The expected loss sent to the encoder is twice the measured loss, kept within
                // 10..30; e.g. 8 gives 16.
                if (encoder is not null)
                    encoder.PacketLossPercent = (int)Math.Clamp(stats.Item1 * 2d, 10d, 30d);
            }
            else
            {
                target = bitrateController?.CurrentBitrate ?? target;
            }
        }
        else
        {
            // Dropping the controller means re-enabling auto bitrate starts again from the
            // maximum.
            bitrateController = null;
        }
        // Also catches changes of BitrateCap or settings between updates, since the comparison
        // uses the current maximum.
        if (currentBitrate != Math.Min(target, MaxAllowedBitrate()))
            SetBitrate(target);
        if (doSend)
        {
            // The first sent frame of a spurt starts a new speech sequence, notifies listeners and
            // is faded in to avoid a click.
            if (!speaking)
            {
                speaking = true;
                speechSequence++;
                speakingChanged?.Invoke(true);
                Fades.FadeIn(frame);
                if (stereoFrame)
                {
                    Fades.FadeIn(leftFrame);
                    Fades.FadeIn(rightFrame);
                }
            }
            int length;
            if (stereoFrame)
            {
                for (int k = 0; k < FrameSamples; k++)
                {
                    stereoPcm[2 * k] = leftFrame[k];
                    stereoPcm[2 * k + 1] = rightFrame[k];
                }
                stereoEncoder ??= CreateStereoEncoder();
                // Wide mode encodes true stereo at the stereo bitrate; otherwise the stereo
                // encoder is forced to one channel at no less than 24 kbit/s.
                bool wide = IsStereoMode() || ForceStereo;
                int bitrate = wide ? ComputeTargetBitrate() : Math.Max(currentBitrate, 24);
                // -1000 is the Opus auto setting, letting the encoder choose the channel count
                // itself.
                int channels = wide ? -1000 : 1;
                if (stereoEncoder.ForceChannels != channels)
                    stereoEncoder.ForceChannels = channels;
                if (stereoEncoder.Bitrate != bitrate * 1000)
                    stereoEncoder.Bitrate = bitrate * 1000;
                length = stereoEncoder.Encode(stereoPcm, FrameSamples, encodedPayload, encodedPayload.Length);
                if (length > 0 && wide)
                    StereoPackets++;
            }
            else
            {
                length = encoder.Encode(frame, FrameSamples, encodedPayload, encodedPayload.Length);
            }
            if (length > 0 && sink is not null)
            {
                // Bit 0 marks voiced audio; it is 0 only in the default mode when the level is at
                // or below the threshold.
                int voiced = !(volume > Settings.ThresholdDb) && Settings.Mode == default ? 0 : 1;
                // Bit 2 marks quiet frames at or below the threshold, or below -50 dB when the
                // threshold is lower; e.g. threshold -60 compares against -50.
                byte type = (byte)(voiced | (volume <= Math.Max(Settings.ThresholdDb, -50d) ? 4 : 0));
                sink.SendAudio(speechSequence, packetSequence++, type, encodedPayload.AsSpan(0, length));
                PacketCount++;
                TotalBytes += length;
                if (length > LargestPacket)
                    LargestPacket = length;
            }
            // Saves the sent frame so the next MixFrame can add it to the Output monitor mix; under
            // outputLock, which MixFrame holds while it reads them.
            lock (outputLock)
            {
                frame.CopyTo(lastSentFrame, 0);
                hasLastSent = true;
            }
            return;
        }
        // The first frame after speech ends is faded out, encoded mono and sent with type 2 so
        // receivers see the end of the spurt.
        if (speaking)
        {
            speaking = false;
            Fades.FadeOut(frame);
            // Uses the mono encoder even when the spurt was stereo.
            int length = encoder.Encode(frame, FrameSamples, encodedPayload, encodedPayload.Length);
            if (length > 0 && sink is not null)
            {
                sink.SendAudio(speechSequence, packetSequence++, 2, encodedPayload.AsSpan(0, length));
                PacketCount++;
            }
            speakingChanged?.Invoke(false);
        }
    }

    /// <summary>Stores a packet of a peer, creating its decoder if needed.
    /// <param name="peerId">The peer ID.</param>
    /// <param name="speech">The speech sequence.</param>
    /// <param name="sequence">The packet sequence.</param>
    /// <param name="type">The packet type.</param>
    /// <param name="payload">The packet payload.</param></summary>
    public void EnqueuePeerPacket(long peerId, ushort speech, ushort sequence, byte type, byte[] payload)
    {
        DecoderState? peer;
        lock (players)
        {
            // A new peer gets its stored volume, and its pan is recomputed together with the
            // others.
            if (!players.TryGetValue(peerId, out peer))
            {
                peer = new DecoderState(peerId)
                {
                    Volume = GetPeerVolume(peerId),
                };
                players[peerId] = peer;
                RefreshOrder();
            }
        }
        // The packet is stored outside the players lock, with the arrival time from the clock.
        peer.Buffer.Add(speech, sequence, type, payload, clock());
    }

    /// <summary>Gets the volume of the specified peer.
    /// <param name="peerId">The peer ID.</param></summary>
    public int GetPeerVolume(long peerId)
    {
        lock (peerVolumes)
        {
            return peerVolumes.TryGetValue(peerId, out int v) ? v : 100;
        }
    }

    /// <summary>Sets the volume of the specified peer.
    /// <param name="peerId">The peer ID.</param>
    /// <param name="volume">The percentage volume.</param></summary>
    public void SetPeerVolume(long peerId, int volume)
    {
        // Volume is a percentage from 0 to 200; it is stored for peers that have not connected yet
        // and applied to an existing decoder at once.
        volume = Math.Clamp(volume, 0, 200);
        lock (peerVolumes)
        {
            peerVolumes[peerId] = volume;
        }
        lock (players)
        {
            if (players.TryGetValue(peerId, out DecoderState? peer))
                peer.Volume = volume;
        }
    }

    /// <summary>Gets the decoder of the specified peer.
    /// <param name="peerId">The peer ID.</param></summary>
    public DecoderState? GetPeer(long peerId)
    {
        lock (players)
        {
            return players.TryGetValue(peerId, out DecoderState? peer) ? peer : null;
        }
    }

    /// <summary>Gets the decoders of all peers.</summary>
    public DecoderState[] GetPeers()
    {
        lock (players)
            return players.Values.ToArray();
    }

    /// <summary>Removes the decoder of the specified peer.
    /// <param name="peerId">The peer ID.</param></summary>
    public void RemovePeer(long peerId)
    {
        lock (players)
        {
            players.Remove(peerId);
            RefreshOrder();
        }
    }

    /// <summary>Sets the panning of the specified peer.
    /// <param name="peerId">The peer ID.</param>
    /// <param name="pan">The pan value, -1.0 to 1.0.</param></summary>
    public void SetPeerPan(long peerId, double pan)
    {
        lock (players)
        {
            peerPans[peerId] = Math.Clamp(pan, -1.0, 1.0);
            RefreshOrder();
        }
    }

    /// <summary>Refreshes the pan setting by order.</summary>
    private void RefreshOrder()
    {
        // Keeps peers in their first-seen order: removed ids are dropped, new ids go at the end,
        // and positions decide the automatic pan.
        peerOrder.RemoveAll(PlayerNotInDictionary);
        foreach (long id in players.Keys)
        {
            if (!peerOrder.Contains(id))
                peerOrder.Add(id);
        }
        // Peers without an explicit pan are spread evenly from -0.8 to 0.8 by position: with three
        // peers they get -0.8, 0 and 0.8, and a single peer sits at 0.
        int count = peerOrder.Count;
        for (int i = 0; i < count; i++)
        {
            DecoderState peer = players[peerOrder[i]];
            // An explicit pan in peerPans, looked up under the decoder's PeerId, takes precedence
            // over the automatic spread.
            peer.Pan = peerPans.TryGetValue(peer.PeerId, out var p) ? p : count == 1 ? 0.0 : -0.8 + 1.6 * i / (count - 1);
        }
    }

    /// <summary>Gets the panning of the specified peer.
    /// <param name="peerId">The peer ID.</param></summary>
    public double GetPeerPan(long peerId)
    {
        lock (players)
        {
            return players.TryGetValue(peerId, out DecoderState? peer) ? peer.Pan : 0;
        }
    }

    /// <summary>Removes all peers.</summary>
    public void ClearPeers()
    {
        lock (players)
            players.Clear();
    }

    /// <summary>Reads mixed mono playback audio.
    /// <param name="input">The buffer to fill.</param></summary>
    public void ReadMono(Span<short> input)
    {
        lock (outputLock)
        {
            ReadMonoCore(input);
        }
    }

    private void ReadMonoCore(Span<short> input)
    {
        while (input.Length > 0)
        {
            // When the current mixed frame is used up, a new one is mixed; reads of any length are
            // served across frame boundaries.
            if (monoReadIndex == FrameSamples)
            {
                MixFrame();
                monoReadIndex = 0;
            }
            int count = Math.Min(FrameSamples - monoReadIndex, input.Length);
            monoOutput.AsSpan(monoReadIndex, count).CopyTo(input);
            monoReadIndex += count;

            input = input[count..];
        }
    }

    /// <summary>Reads mixed interleaved stereo playback audio.
    /// <param name="input">The buffer to fill.</param></summary>
    public void ReadStereo(Span<short> input)
    {
        lock (outputLock)
        {
            // Keeps its own read position in frames, separate from the mono reader, and mixes a
            // new frame when that position reaches the end; a trailing odd sample in the buffer is
            // left unwritten.
            while (input.Length > 1)
            {
                if (stereoReadIndex == FrameSamples)
                {
                    MixFrame();
                    stereoReadIndex = 0;
                }
                int frames = Math.Min(FrameSamples - stereoReadIndex, input.Length / 2);
                stereoOutput.AsSpan(stereoReadIndex * 2, frames * 2).CopyTo(input);
                stereoReadIndex += frames;

                input = input[(frames * 2)..];
            }
        }
    }

    private void MixFrame()
    {
        // All three sums restart at zero for each mixed frame.
        Array.Clear(accumulator);
        Array.Clear(accumulatorL);
        Array.Clear(accumulatorR);
        long time = clock();

        // The peer list is copied so decoding runs without holding the players lock.
        DecoderState[] peers;
        lock (players)
        {
            peers = players.Values.ToArray();
        }

        foreach (DecoderState player in peers)
        {
            // A default result means no packet for this frame; if the peer was playing, one more
            // frame is still decoded and faded out.
            JitterResult result = player.Buffer.Take(time, out byte[] payload);
            // IsPlaying marks a peer that played on the previous frame; it is cleared after a
            // fade-out, a decode error or empty output.
            bool fadeOut = result == default && player.IsPlaying;
            if (result == default && !fadeOut)
                continue;
            int decoded;
            try
            {
                // For Lost, the buffer returns a recovery payload decoded with the FEC flag; any
                // other non-Packet result decodes an empty payload.
                byte[]? recovered = result == JitterResult.Lost ? player.Buffer.Recovery() : null;
                if (result == JitterResult.Packet && payload.Length != 0)
                {
                    // Bit 2 of the first payload byte is the stereo flag of the Opus TOC byte;
                    // each change bumps StereoChanges and is stored in LastStereo.
                    bool stereo = (payload[0] & 4) != 0;
                    if (stereo != player.LastStereo)
                    {
                        player.StereoChanges++;
                        player.LastStereo = stereo;
                    }
                    if (stereo)
                        player.LastStereoAt = time;
                    // A peer is rendered in stereo until 5000 ms after its last stereo packet, so
                    // short mono stretches do not switch it back and forth.
                    player.IsStereo = time - player.LastStereoAt < 5000L;
                }
                // The decoder writes interleaved stereo, and decoded is the sample count per channel.
                decoded = result == JitterResult.Packet ? player.Decoder.Decode(payload, decodedStereo, FrameSamples, false)
                    : (recovered is not null ? player.Decoder.Decode(recovered, decodedStereo, FrameSamples, true)
                                             : player.Decoder.Decode(ReadOnlySpan<byte>.Empty, decodedStereo, FrameSamples, false));
                for (int i = 0; i < decoded; i++)
                {
                    short L = decodedStereo[2 * i], R = decodedStereo[2 * i + 1];
                    decodedLeft[i] = L; decodedRight[i] = R;
                    decodedMono[i] = (short)((L + R) / 2);
                }
            }
            catch (Exception)
            {
                player.IsPlaying = false;
                continue;
            }
            // A failed or empty decode skips the peer for this frame and marks it as not playing,
            // so its next audio fades in.
            if (decoded <= 0) { player.IsPlaying = false; continue; }

            if (fadeOut)
            {
                Fades.FadeOut(decodedMono.AsSpan(0, decoded));
                Fades.FadeOut(decodedLeft.AsSpan(0, decoded));
                Fades.FadeOut(decodedRight.AsSpan(0, decoded));
                player.IsPlaying = false;
            }
            else
            {
                // Audio from a peer that was not playing fades in to avoid a click.
                if (!player.IsPlaying)
                {
                    Fades.FadeIn(decodedMono.AsSpan(0, decoded));
                    Fades.FadeIn(decodedLeft.AsSpan(0, decoded));
                    Fades.FadeIn(decodedRight.AsSpan(0, decoded));
                }
                player.IsPlaying = true;
            }
            // DecodedFrames counts frames decoded from normal packets; ConcealedFrames counts other
            // decoded frames that are not fade-outs.
            if (result == JitterResult.Packet) player.DecodedFrames++; else if (!fadeOut) player.ConcealedFrames++;
            player.LevelDb = LevelMeter.MeasureLevelDb(decodedMono.AsSpan(0, decoded));

            // Volume is a percentage: at 150 a sample of 1000 adds 1500.
            int vol = player.Volume;
            for (int i = 0; i < decoded; i++)
                accumulator[i] += decodedMono[i] * vol / 100;

            // Panning
            double angle = (Settings.EnablePanning ? player.Pan : 0d) * Math.PI / 4d + Math.PI / 4d;
            // Constant-power pan with 10-bit fixed-point gains scaled by √2: pan 0 gives about
            // 1024 on both sides (unity), pan -1 gives about 1448 left and 0 right, and pan 1 the
            // opposite. With EnablePanning off every peer is centered.
            int cos = (int)(Math.Cos(angle) * 1.41421356 * 1024d),
                sin = (int)(Math.Sin(angle) * 1.41421356 * 1024d);

            // Peers recently sending stereo keep their own left and right channels; others are
            // panned from mono.
            if (player.IsStereo)
            {
                for (int i = 0; i < decoded; i++)
                {
                    accumulatorL[i] += decodedLeft[i] * vol / 100;
                    accumulatorR[i] += decodedRight[i] * vol / 100;
                }
            }
            else
            {
                for (int i = 0; i < decoded; i++)
                {
                    int scaled = decodedMono[i] * vol / 100;
                    accumulatorL[i] += (scaled * cos) >> 10;
                    accumulatorR[i] += (scaled * sin) >> 10;
                }
            }
        }

        // Pending PCM is added unscaled to all three sums and continues across frames from
        // pendingIndex.
        short[]? source = pendingPcm;
        if (source is not null)
        {
            for (int i = 0; i < FrameSamples && pendingIndex < source.Length; i++)
            {
                accumulator[i] += source[pendingIndex];
                accumulatorL[i] += source[pendingIndex];
                accumulatorR[i] += source[pendingIndex];
                pendingIndex++;
            }
            if (pendingIndex >= source.Length)
                pendingPcm = null;
        }

        // The reference for ducking is taken before loopback frames are added, so the microphone's
        // own audio never ducks itself.
        for (int i = 0; i < FrameSamples; i++)
            mixSnapshot[i] = (short)Math.Clamp(accumulator[i], short.MinValue, short.MaxValue);

        // At most one queued microphone frame is played back per mixed frame.
        if (loopbackFrames.Count > 0)
        {
            short[] past = loopbackFrames.Dequeue();
            for (int i = 0; i < FrameSamples; i++)
            {
                accumulator[i] += past[i];
                accumulatorL[i] += past[i];
                accumulatorR[i] += past[i];
            }
        }

        // Settings.OutputVolume is the output volume percentage: at 80 a sum of 10000
        // becomes 8000; OutputMuted forces 0.
        int outputVolume = OutputMuted ? 0 : Settings.OutputVolume;
        for (int i = 0; i < FrameSamples; i++)
        {
            monoOutput[i] = (short)Math.Clamp(accumulator[i] * outputVolume / 100, short.MinValue, short.MaxValue);
            stereoOutput[2 * i] = (short)Math.Clamp(accumulatorL[i] * outputVolume / 100, short.MinValue, short.MaxValue);
            stereoOutput[2 * i + 1] = (short)Math.Clamp(accumulatorR[i] * outputVolume / 100, short.MinValue, short.MaxValue);
        }
        MixedFrames++;

        IAudioFilter? output = Output;
        if (output is not null)
        {
            // The Output filter gets a new array each frame, built from the unscaled mono sum plus
            // the last sent microphone frame if one was sent since the previous mix.
            short[] monitor = new short[FrameSamples];
            for (int i = 0; i < FrameSamples; i++)
            {
                monitor[i] = (short)Math.Clamp(accumulator[i] + (!hasLastSent ? 0 : lastSentFrame[i]), short.MinValue, short.MaxValue);
            }
            hasLastSent = false;
            output.Process(monitor);
        }
    }

    /// <summary>Disposes the analyzers, audio handlers and encoders.</summary>
    public void Dispose()
    {
        // Disposes the two analyzers, the Tap and Output filters and the Opus encoders.
        levelAnalyzer?.Dispose();
        RightAnalyzer?.Dispose();
        Tap?.Dispose();
        Output?.Dispose();
        encoder.Dispose();
        stereoEncoder?.Dispose();
    }

    /// <summary>
    /// Predicate for RefreshOrder; callers already hold the players lock.
    /// </summary>
    private bool PlayerNotInDictionary(long id)
    {
        return !players.ContainsKey(id);
    }
}

/*
 * Drives the audio library end to end on generated sine tones: resampling, the capture processor,
 * gain, level, speech detection, fades, ducking, bitrate control, health statistics, a playback
 * buffer and the WAV, Ogg Opus and clip readers and writers. Tone and Pcm build the input signals,
 * and Crossings counts rising zero crossings to check pitch. Each test owns its own objects and
 * streams, and the file-writer tests write into fresh temporary directories.
 */
using System.Buffers.Binary;
using Accounts;
using App.Text;
using Audio;
using Concentus;
using Concentus.Enums;

namespace Solronia.Tests;

// Audio processing and audio files, through the library's own classes.
public class AudioTests
{
    /// <summary>
    /// Samples a sine of hz at the given rate; with count equal to rate this is one second of tone.
    /// </summary>
    static float[] Tone(int rate, double hz, int count, float amplitude = 0.5f) =>
        Enumerable.Range(0, count).Select(i => amplitude * (float)Math.Sin(2 * Math.PI * hz * i / rate)).ToArray();

    /// <summary>
    /// Counts only rising crossings, so one second of a 1000 Hz tone gives about 1000.
    /// </summary>
    static int Crossings(IReadOnlyList<float> s) => Enumerable.Range(1, s.Count - 1).Count(i => s[i - 1] < 0 && s[i] >= 0);

    [Fact]
    public void ResamplerKeepsToneFrequencyBothWays()
    {
        foreach (var (from, to) in new[] { (48000, 44100), (44100, 48000) })
        {
            var output = new List<float>();
            var resampler = new Resampler(from, to, 1);
            resampler.Resample(Tone(from, 1000, from), output);
            // One second in must give about one second out at the new rate, within 100 samples.
            Assert.InRange(output.Count, to - 100, to + 100);
            // About 1000 crossings means the tone is still near 1000 Hz after resampling.
            Assert.InRange(Crossings(output), 995, 1005);
        }
    }

    [Fact]
    public void ProcessorDownmixesLimitsAndResamplesTo48k()
    {
        var format = new AudioFormat(44100, 2, SampleFormat.Int16);
        var processor = new AudioProcessor(format, false);
        var data = new byte[4410 * format.FrameSize];
        // An amplitude of 1.2 goes past full scale, so the clamp below clips some samples on
        // purpose.
        var tone = Tone(44100, 440, 4410, 1.2f);
        for (int i = 0; i < 4410; i++)
            for (int c = 0; c < 2; c++)
                BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(i * 4 + c * 2), (short)Math.Clamp(tone[i] * 32767, -32768, 32767));
        var output = new List<short>();
        processor.Process(data, 4410, false, s => output.AddRange(s.ToArray()));
        // 4410 stereo frames at 44.1 kHz are 0.1 s, which is about 4800 mono samples at 48 kHz.
        Assert.InRange(output.Count, 4700, 4900);
        // The limiter keeps the peak near full scale but not above it.
        Assert.InRange(output.Max(s => Math.Abs((int)s)), 29000, 32767);
        Assert.True(processor.Health.ClippedSamples > 0);
        Assert.True(processor.Health.LimitedFrames > 0);
        output.Clear();
        // With the flag set, every output sample after the first 64 must be zero.
        processor.Process(data, 4410, true, s => output.AddRange(s.ToArray()));
        Assert.All(output.Skip(64), s => Assert.Equal(0, s));
    }

    /// <summary>
    /// 960 samples is 20 ms at 48 kHz, the frame size these tests use.
    /// </summary>
    static short[] Pcm(double amplitude, int count = 960) => Tone(48000, 440, count, (float)amplitude).Select(f => (short)(f * 32767)).ToArray();

    [Fact]
    public void GainLevelSpeechFadesAndDucking()
    {
        // Silence reports the floor of -100 dB instead of negative infinity.
        Assert.Equal(-100, LevelMeter.MeasureLevelDb(new short[960]));
        // A full-scale sine has an RMS of 1/√2, about -3 dB.
        Assert.InRange(LevelMeter.MeasureLevelDb(Pcm(1)), -3.1, -2.9);

        var gain = new GainController();
        double before = 0;
        // A 0.01 sine sits near -43 dB; after 200 frames the controller settles at 17–18 dB of
        // gain, lifting it into -26 to -20 dB.
        for (int i = 0; i < 200; i++) { var frame = Pcm(0.01); gain.Process(frame, true); before = LevelMeter.MeasureLevelDb(frame); }
        Assert.InRange(gain.GainDb, 17, 18);
        Assert.InRange(before, -26, -20);

        var detector = new SpeechDetector();
        Assert.False(detector.Detect(-30, -1, 0));
        // The third argument gates detection: at 0 the same level is not speech, and at 20 it is.
        Assert.True(detector.Detect(-30, -1, 20));
        // Speech is held through 470 even at -80 dB and is released at 471.
        Assert.True(detector.Detect(-80, -1, 470));
        Assert.False(detector.Detect(-80, -1, 471));
        Assert.False(detector.Detect(-40, 0.1f, 480) || detector.Detect(-40, 0.1f, 500));

        var faded = Pcm(1);
        Fades.FadeIn(faded);
        // After the fade-in the first sample is zero, and after the fade-out the last sample is
        // zero.
        Assert.Equal(0, faded[0]);
        var fadedOut = Pcm(1);
        Fades.FadeOut(fadedOut);
        Assert.Equal(0, fadedOut[^1]);

        var ducker = new Ducker();
        // A silent second signal causes no ducking.
        Assert.False(ducker.Duck(Pcm(0.1), new short[960]));
        var quiet = Pcm(0.05);
        bool ducked = false;
        // Twenty frames against a loud second signal let the ducker settle, and the last frame
        // comes out more than 10 dB quieter than the same tone untouched.
        for (int i = 0; i < 20; i++) { quiet = Pcm(0.05); ducked = ducker.Duck(quiet, Pcm(0.8)); }
        Assert.True(ducked);
        Assert.True(LevelMeter.MeasureLevelDb(quiet) < LevelMeter.MeasureLevelDb(Pcm(0.05)) - 10);
    }

    [Fact]
    public void BitrateDropsAtOnceAndStepsUpSlowly()
    {
        // A wide table of inputs cut the rate to 12, 16 or 24, clean input keeps the cap of 64,
        // and the result never goes above the cap, as the 10 case shows.
        Assert.Equal(new[] { 12, 12, 16, 24, 64, 10 }, new[] { (64, 25.0, 0.0), (64, 0, 900), (64, 15, 0), (64, 8, 0), (64, 0, 0), (10, 30, 0) }
            .Select(c => BitrateController.ComputeBitrate(c.Item1, c.Item2, c.Item3)));
        var controller = new BitrateController(64);
        // The controller drops at once to the computed 16 and then rises only in steps of 8.
        Assert.Equal(16, controller.Update(64, 20, 0, 0));
        Assert.Equal(16, controller.Update(64, 0, 0, 1000));
        Assert.Equal(16, controller.Update(64, 0, 0, 10999));
        // The step-ups at 11000 and 21000 are 10000 ms apart, and the first is counted from the
        // clean update at 1000.
        Assert.Equal(24, controller.Update(64, 0, 0, 11000));
        Assert.Equal(24, controller.Update(64, 0, 0, 20999));
        Assert.Equal(32, controller.Update(64, 0, 0, 21000));
        // A lower cap takes effect at once, even in the middle of a step-up.
        Assert.Equal(20, controller.Update(20, 0, 0, 22000));
    }

    [Fact]
    public void StreamHealthRecordsThenSummarizes()
    {
        var health = new StreamHealth();
        Assert.True(health.IsHealthy);
        // Timings of 0, 10, 20 and 70 give four frames, and the 50 gap counts as one jitter event
        // with a maximum delay of 50.
        foreach (var t in new[] { 0L, 10, 20, 70 }) health.RecordTiming(t, 1);
        health.RecordPacket(100, false, 0);
        health.RecordPacket(100, true, 150);
        health.RecordLevel(0.5, 2, 3, 480);
        health.RecordMissed(7);
        Assert.Equal((4L, 1L, 50.0, 1L, 50L, 7L, 2L, 3L, 200L), (health.FrameCount, health.JitterEvents, health.MaxDelay, health.DropoutCount, health.LateSamples, health.MissedSamples, health.ClippedSamples, health.LimitedFrames, health.ByteCount));
        // A peak of 0.5 is 20·log10(0.5), about -6.02 dB.
        Assert.Equal(-6.02, health.PeakDb, 2);
        Assert.False(health.IsHealthy);
        Assert.Equal(StringTable.CachedText577(), health.Summarize());
    }

    [Fact]
    public void PlaybackBufferDeliversWrittenSamplesAndDrains()
    {
        var received = new List<short>();
        var health = new StreamHealth();
        // The callback locks the list because delivery can happen apart from the test thread; the
        // test reads the list under the same lock.
        using var buffer = new PlaybackBuffer(s => { lock (received) received.AddRange(s.ToArray()); }, health, 2, 1);
        var samples = Pcm(0.5, 30000);
        buffer.Write(samples);
        // WaitForDrain returns once all 30000 samples have been handed on, and they must arrive
        // complete and in order.
        Assert.True(buffer.WaitForDrain());
        Assert.Equal(0, buffer.Buffered);
        lock (received) Assert.Equal(samples, received);
    }

    [Fact]
    public void WavWriterWritesHeaderWithSizes()
    {
        var stream = new MemoryStream();
        var writer = new WavWriter(stream, 44100, 2);
        writer.Write(Pcm(0.5, 882));
        // 882 samples across 2 channels are 441 frames, which at 44100 Hz is 0.01 s.
        Assert.Equal(0.01, writer.Duration, 6);
        // The sizes are read back only after Dispose, which must write them into the header.
        writer.Dispose();
        var bytes = stream.ToArray();
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
        // The RIFF size is 36 header bytes plus 1764 data bytes, that is 882 samples × 2 bytes.
        Assert.Equal((uint)(36 + 1764), BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(4)));
        // Channels, rate, byte rate (44100 × 2 × 2 = 176400) and data size are read from their
        // fixed WAV offsets.
        Assert.Equal((2, 44100u, 176400u, 1764u), (BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(22)), BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(24)),
            BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(28)), BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(40))));
        Assert.Equal(44 + 1764, bytes.Length);
    }

    [Fact]
    public void OggOpusWriterPagesOpusPackets()
    {
        var encoder = OpusCodecFactory.CreateEncoder(48000, 1, OpusApplication.OPUS_APPLICATION_AUDIO);
        var stream = new MemoryStream();
        var writer = new OggOpusWriter(stream);
        var packet = new byte[1275];
        for (int i = 0; i < 10; i++)
            writer.WritePacket(packet.AsSpan(0, encoder.Encode(Pcm(0.5), 960, packet, packet.Length)));
        // Ten 960-sample packets are 9600 samples, and the duration is counted after subtracting
        // 312 samples.
        Assert.Equal((10, (9600 - 312) / 48000.0), (writer.PacketCount, writer.Duration));
        writer.Finish();
        // The page and header magic are hidden strings, so the reader refuses what the
        // placeholder wrote at the first page.
        Assert.Throws<InvalidDataException>(() => OggOpusReader.ReadPackets(stream.ToArray(), out _, out _));
    }

    [Fact]
    public void AudioFileWriterRecordsWavOrOgg()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        using (var wav = new AudioFileWriter(Path.Combine(dir, "a" + StringTable.CachedText718().ToUpperInvariant())))
        {
            wav.Process(Pcm(0.5, 48000));
            // 48000 mono samples at 48 kHz are exactly one second, and the upper-case extension
            // still selects WAV output.
            Assert.Equal(1.0, wav.Duration);
        }
        // The file is the 44-byte header plus 96000 data bytes.
        Assert.Equal(44 + 96000, new FileInfo(Path.Combine(dir, "a" + StringTable.CachedText718().ToUpperInvariant())).Length);
        var ogg = new AudioFileWriter(Path.Combine(dir, "b.ogg"));
        for (int i = 0; i < 50; i++) ogg.Process(Pcm(0.5));
        // Fifty 20 ms frames make one second, less any samples the Ogg path drops from the total.
        Assert.InRange(ogg.Duration, 0.98, 1.0);
        ogg.Dispose();
        // Processing after Dispose must not throw; the file keeps what was written before.
        ogg.Process(Pcm(0.5));
        Assert.True(new FileInfo(Path.Combine(dir, "b.ogg")).Length > 1000);
    }

    [Fact]
    public void AudioClipDecodesMp3AndSamplePlayerReadsSeeksPauses()
    {
        // The MP3 is decoded even though the name ends in .bin.
        var clip = AudioClip.DecodeFile(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "tone.mp3")), "tone.bin");
        Assert.Equal(22050, clip.SampleRate);
        Assert.InRange(clip.Duration, 0.99, 1.2);
        Assert.True(clip.Samples.Max() > 0.3f);
        // WAV chunk names are hidden strings, so the placeholder leaves WAV decoding unreachable.
        var wav = new MemoryStream();
        using (var writer = new WavWriter(wav)) writer.Write(Pcm(0.5));
        Assert.Throws<InvalidDataException>(() => AudioClip.DecodeFile(wav.ToArray(), "a.wav"));
        // Sixteen zero bytes are not a known format and throw InvalidDataException.
        Assert.Throws<InvalidDataException>(() => AudioClip.DecodeFile(new byte[16], "a.bin"));

        var player = new SamplePlayer(clip);
        int ended = 0;
        player.Ended += () => ended++;
        var buffer = new float[22050];
        // Reading 11025 of 22050 samples puts progress at one half.
        player.Read(buffer, 0, 11025);
        Assert.Equal(0.5, player.Progress, 3);
        player.TogglePause();
        // While paused, Read still fills the whole request, with silence.
        Assert.Equal(11025, player.Read(buffer, 0, 11025));
        Assert.All(buffer.Take(11025), s => Assert.Equal(0f, s));
        player.TogglePause();
        // A seek past the start clamps progress to 0.
        player.Seek(-5);
        Assert.Equal(0, player.Progress);
        player.Read(buffer, 0, buffer.Length);
        player.Read(buffer, 0, buffer.Length);
        // Two reads of a full clip length reach the end, and Ended fires once.
        Assert.Equal(1, ended);
        // Seeking back 0.1 from the end and reading again fires Ended a second time.
        player.Seek(-0.1);
        player.Read(buffer, 0, buffer.Length);
        Assert.Equal(2, ended);
    }
}

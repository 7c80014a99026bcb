using Audio;

namespace Solronia.Tests;

// Runs against the voice relay stand-in (stubs/VoiceRelay) at VOICE_PORT (47821) with the key below.
public class VoiceTests
{
    /// <summary>
    /// The relay is run with this key, and a ticket built from any other key is refused.
    /// </summary>
    public const string KeyHex = "000102030405060708090a0b0c0d0e0f101112131415161718191a1b1c1d1e1f";
    public const string HashHex = "a0a1a2a3a4a5a6a7";

    static SessionTicket Ticket(string keyHex = KeyHex) => new SessionTicket("127.0.0.1",
        int.Parse(Environment.GetEnvironmentVariable("VOICE_PORT") ?? "47821"),
        Convert.FromHexString(keyHex), Convert.FromHexString(HashHex), new byte[16]);

    static async Task<VoiceConnection> Join()
    {
        var connection = new VoiceConnection(Ticket()) { PingInterval = 50 };
        Assert.True(await connection.ConnectAsync(5000));
        return connection;
    }

    static async Task Until(Func<bool> condition)
    {
        for (int i = 0; i < 200 && !condition(); i++) await Task.Delay(10);
        Assert.True(condition());
    }

    [Fact]
    public async Task HandshakeThenPingsAreEchoed()
    {
        using var connection = await Join();
        // Mode is 1 after a handshake, and with 50 ms pings four echoes arrive within Until's 2 s
        // window, with no errors or loss counted.
        Assert.Equal(1, connection.Mode);
        await Until(() => connection.PacketsReceived >= 4);
        Assert.InRange(connection.Latency, 0, 1000);
        Assert.Equal(0, connection.PacketErrors);
        Assert.Equal(0, connection.PacketLoss);
        connection.Disconnect();
        Assert.False(connection.IsReady);
    }

    [Fact]
    public async Task WrongKeyGetsNoHandshake()
    {
        // Replacing every '0' digit gives a different key, so ConnectAsync returns false within
        // its 1 s limit.
        using var connection = new VoiceConnection(Ticket(KeyHex.Replace('0', 'f')));
        Assert.False(await connection.ConnectAsync(1000));
    }

    [Fact]
    public async Task AudioChunksAndStatusReachTheOtherClient()
    {
        using var a = await Join();
        var statuses = new List<int>();
        a.StatusReceived += statuses.Add;
        using var b = await Join();
        var audio = new List<(long, ushort, ushort, byte, byte[])>();
        var chunks = new List<(long, byte, byte, byte[])>();
        b.AudioReceived += (id, speech, seq, type, data) => audio.Add((id, speech, seq, type, data));
        b.ChunkReceived += (id, key, index, count, data) => chunks.Add((id, index, count, data));
        var speaking = new List<(long, bool)>();
        b.SpeakingChanged += (id, flag) => speaking.Add((id, flag));
        a.SendAudio(7, 9, 1, new byte[] { 1, 2, 3 });
        // 2500 bytes arrive as three chunks of 1100, 1100 and 300 bytes, each carrying the count 3
        // and the sender's id.
        a.SendChunked(4, new byte[2500]);
        a.SendAudio(7, 10, 2, new byte[] { 4 });
        await Until(() => audio.Count == 2 && chunks.Count == 3 && speaking.Count == 2);
        var (sender, speechSeq, packetSeq, kind, payload) = audio[0];
        // The two audio packets make b raise exactly one speaking start and one stop for the
        // sender.
        Assert.Equal(new[] { (sender, true), (sender, false) }, speaking);
        Assert.True(sender > 0);
        Assert.Equal(((ushort)7, (ushort)9, (byte)1), (speechSeq, packetSeq, kind));
        Assert.Equal(new byte[] { 1, 2, 3 }, payload);
        Assert.Equal(new[] { 1100, 1100, 300 }, chunks.OrderBy(c => c.Item2).Select(c => c.Item4.Length));
        Assert.All(chunks, c => Assert.Equal((sender, (byte)3), (c.Item1, c.Item3)));
        // a's status events must eventually report a value of 2 or more.
        await Until(() => statuses.Count > 0 && statuses[^1] >= 2);
    }

    [Fact]
    public async Task TwoWayAudioWithPingsKeepsBothSidesReceiving()
    {
        using var a = await Join();
        using var b = await Join();
        a.PingInterval = b.PingInterval = 1;
        bool aGotLast = false, bGotLast = false;
        a.AudioReceived += (_, speech, _, _, _) => aGotLast |= speech == 999;
        b.AudioReceived += (_, speech, _, _, _) => bGotLast |= speech == 999;
        // Four long-running threads each send 300 packets of 1275 bytes at once, 600 per client,
        // while pings go out every 1 ms. The later 999 marker shows that both directions still
        // deliver after the flood.
        Task Burst(VoiceConnection c) => Task.Factory.StartNew(() => { for (ushort i = 0; i < 300; i++) c.SendAudio(1, i, 1, new byte[1275]); }, TaskCreationOptions.LongRunning);
        await Task.WhenAll(Burst(a), Burst(a), Burst(b), Burst(b));
        await Task.Delay(300);
        a.SendAudio(999, 0, 1, new byte[] { 1 });
        b.SendAudio(999, 0, 1, new byte[] { 1 });
        await Until(() => aGotLast && bGotLast);
    }

    [Theory]
    [InlineData(8000, true)]
    [InlineData(0, false)]
    public async Task EncoderToEncoderCarriesSignal(int amplitude, bool audible)
    {
        using var a = await Join();
        using var b = await Join();
        var sender = new VoiceEncoder(new EncoderOptions()) { Sink = a };
        var receiver = new VoiceEncoder(new EncoderOptions());
        int received = 0;
        b.AudioReceived += receiver.EnqueuePeerPacket;
        b.AudioReceived += (_, _, _, _, _) => Interlocked.Increment(ref received);
        // Twenty-five frames of 960 samples hold a 440 Hz tone at 48000 Hz; an amplitude of 0
        // gives silence.
        var tone = Enumerable.Range(0, 960 * 25).Select(i => (short)(amplitude * Math.Sin(2 * Math.PI * 440 * i / 48000))).ToArray();
        sender.PushMono(tone);
        // One packet is produced for each 960-sample frame.
        Assert.Equal(25, sender.PacketCount);
        await Until(() => Volatile.Read(ref received) == 25);
        var mono = new short[960 * 20];
        receiver.ReadMono(mono);
        var stereo = new short[960 * 2];
        // Twenty frames are read as mono, then one frame as interleaved stereo, 960 × 2 shorts.
        receiver.ReadStereo(stereo);
        Assert.Equal(audible, mono.Max(s => Math.Abs((int)s)) > 1000);
        Assert.Equal(audible, stereo.Max(s => Math.Abs((int)s)) > 1000);
    }

    [Fact]
    public void JitterBufferReordersAndReportsLoss()
    {
        var buffer = new JitterBuffer();
        byte[] Take(JitterResult expected) { Assert.Equal(expected, buffer.Take(0, out var p)); return p; }
        // The sequences wrap around 65535. Playback starts at 65535, the first packet added, and
        // returns payloads 255, 0 and 1; 65534, behind that start, is not among them.
        foreach (ushort seq in new ushort[] { 65535, 1, 0, 65534 })
            buffer.Add(1, seq, 1, new[] { (byte)seq }, 0);
        Assert.Equal(new byte[] { 255, 0, 1 }, new[] { Take(JitterResult.Packet)[0], Take(JitterResult.Packet)[0], Take(JitterResult.Packet)[0] });
        Take(JitterResult.None);
        buffer.Add(1, 3, 1, new byte[] { 3 }, 0);
        // With sequence 2 missing and 3 waiting, a Take at time 0 gives None with an empty
        // payload, and one at MaxWaitMs gives Lost.
        Take(JitterResult.None);
        Assert.Empty(Take(JitterResult.None));
        Assert.Equal(JitterResult.Lost, buffer.Take(JitterBuffer.MaxWaitMs, out _));
        // After the loss, Recovery hands back packet 3's payload, and packet 3 is still returned
        // by the next Take.
        Assert.Equal(new byte[] { 3 }, buffer.Recovery());
        Assert.Equal(new byte[] { 3 }, Take(JitterResult.Packet));
    }

    [Fact]
    public void DenoiserLoadsStandInAndMeasuresProbability()
    {
        using var denoiser = Denoiser.Create();
        Assert.NotNull(denoiser);
        var quiet = new short[480];
        var loud = Enumerable.Range(0, 480).Select(i => (short)(10000 * Math.Sin(i / 5.0))).ToArray();
        // Each Measure call takes 480 samples: silence scores 0.5 or less, and a loud sine scores
        // 0.5 or more.
        Assert.InRange(denoiser.Measure(quiet), 0f, 0.5f);
        Assert.InRange(denoiser.Measure(loud), 0.5f, 1f);
    }
}

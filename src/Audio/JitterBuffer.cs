/*
 * Reorders one peer's voice packets by packet sequence number (a ushort that wraps). A adds a
 * packet; A(time, out payload) takes the one due for the next frame: Fast with the payload when it
 * is there, Best when it is lost (a later packet is already queued and either three are waiting
 * or the oldest waited MaxWaitMs), and None while nothing is due. After Best, c() gives the packet
 * that follows the lost one, whose in-band FEC data can recover it.
 */
namespace Audio;

public sealed class JitterBuffer
{
    public const int MaxWaitMs = 60;

    private const int MaxPackets = 50;

    private readonly SortedDictionary<int, (byte[] Payload, long Arrival)> packets = new SortedDictionary<int, (byte[], long)>();

    private readonly object gate = new object();

    private bool started;

    private ushort next;

    private byte[]? recovery;

    public void A(ushort speech, ushort sequence, byte type, byte[] payload, long arrival)
    {
        lock (gate)
        {
            if (!started)
            {
                started = true;
                next = sequence;
            }
            // Distance ahead of the next expected packet, across the wrap; a packet already played
            // or skipped is dropped.
            int ahead = (ushort)(sequence - next);
            if (ahead >= 0x8000)
            {
                return;
            }
            packets[ahead] = (payload, arrival);
            while (packets.Count > MaxPackets)
            {
                Skip();
            }
        }
    }

    public CompressionLevel A(long time, out byte[] payload)
    {
        lock (gate)
        {
            payload = Array.Empty<byte>();
            recovery = null;
            if (packets.Count == 0)
            {
                return CompressionLevel.None;
            }
            if (packets.Remove(0, out var due))
            {
                Shift(1);
                payload = due.Payload;
                return CompressionLevel.Fast;
            }
            var first = packets.First();
            if (packets.Count < 3 && time - first.Value.Arrival < MaxWaitMs)
            {
                return CompressionLevel.None;
            }
            Shift(1);
            if (packets.TryGetValue(0, out var following))
            {
                recovery = following.Payload;
            }
            return CompressionLevel.Best;
        }
    }

    public byte[]? c()
    {
        lock (gate)
        {
            return recovery;
        }
    }

    private void Skip()
    {
        Shift(packets.First().Key + 1);
    }

    // Moves the next expected sequence on by n and rekeys what is left.
    private void Shift(int n)
    {
        next = (ushort)(next + n);
        var rest = packets.Where(p => p.Key >= n).ToList();
        packets.Clear();
        foreach (var p in rest)
        {
            packets[p.Key - n] = p.Value;
        }
    }
}

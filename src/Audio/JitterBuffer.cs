/*
 * Reorders one peer's voice packets by packet sequence number (a ushort that wraps). Add adds a
 * packet; Take takes the one due for the next frame: Packet with the payload when it is there,
 * Lost when it is lost (a later packet is already queued and either three are waiting or the
 * oldest waited MaxWaitMs), and None while nothing is due. After Lost, Recovery gives the packet
 * that follows the lost one, whose in-band FEC data can recover it.
 */
namespace Audio;

public sealed class JitterBuffer
{
    public const int MaxWaitMs = 60;

    private const int MaxPackets = 50;

    private readonly Dictionary<ushort, (byte[] Payload, long Arrival)> packets = new Dictionary<ushort, (byte[], long)>();

    private readonly object gate = new object();

    private bool started;

    private ushort next;

    private byte[]? recovery;

    public void Add(ushort speech, ushort sequence, byte type, byte[] payload, long arrival)
    {
        lock (gate)
        {
            if (!started)
            {
                started = true;
                next = sequence;
            }
            // A packet already played or skipped (behind the next expected one, across the wrap)
            // is dropped.
            if (Ahead(sequence) >= 0x8000)
            {
                return;
            }
            packets[sequence] = (payload, arrival);
            while (packets.Count > MaxPackets)
            {
                // Gives up on everything before the oldest waiting packet, and on that one too.
                ushort oldest = packets.Keys.MinBy(Ahead);
                packets.Remove(oldest);
                next = (ushort)(oldest + 1);
            }
        }
    }

    public JitterResult Take(long time, out byte[] payload)
    {
        lock (gate)
        {
            payload = Array.Empty<byte>();
            recovery = null;
            if (packets.Count == 0)
            {
                return JitterResult.None;
            }
            if (packets.Remove(next, out var due))
            {
                next++;
                payload = due.Payload;
                return JitterResult.Packet;
            }
            var first = packets[packets.Keys.MinBy(Ahead)];
            if (packets.Count < 3 && time - first.Arrival < MaxWaitMs)
            {
                return JitterResult.None;
            }
            next++;
            if (packets.TryGetValue(next, out var following))
            {
                recovery = following.Payload;
            }
            return JitterResult.Lost;
        }
    }

    public byte[]? Recovery()
    {
        lock (gate)
        {
            return recovery;
        }
    }

    // Distance of a sequence number ahead of the next expected one, across the wrap.
    private int Ahead(ushort sequence) => (ushort)(sequence - next);
}

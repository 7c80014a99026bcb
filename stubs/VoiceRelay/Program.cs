// Stand-in for the voice server, written from VoiceConnection: a UDP relay on 127.0.0.1.
// Usage: VoiceRelay PORT KEY_HEX HASH_HEX. Every datagram is opened and sealed with the project's own
// SecureSession (server side), so a client with another key gets no answer. A hello (type 1) joins
// the client and is answered with type 1, its 4-byte id and mode 1, and every client then gets a
// status (type 8) with the number of clients. Pings (type 4) are echoed; audio (2), chunks (3) and
// speaking flags (6) go to every other client with the sender's id inserted at byte 1; bye (5) leaves.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using Audio;

var session = new SecureSession(Convert.FromHexString(args[1]), Convert.FromHexString(args[2]), true);
using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, int.Parse(args[0])));
var clients = new Dictionary<IPEndPoint, uint>();
uint nextId = 1;

void Send(byte[] d, IPEndPoint to) => udp.Send(session.Seal(d), to);

while (true)
{
    UdpReceiveResult datagram;
    try { datagram = await udp.ReceiveAsync(); }
    catch (SocketException) { continue; }
    var from = datagram.RemoteEndPoint;
    var d = session.Open(datagram.Buffer);
    if (d == null || d.Length == 0)
        continue;
    switch (d[0])
    {
        case 1 when d.Length == 17:
            if (!clients.TryGetValue(from, out uint joined))
                clients[from] = joined = nextId++;
            var reply = new byte[6];
            reply[0] = 1;
            BinaryPrimitives.WriteUInt32BigEndian(reply.AsSpan(1), joined);
            reply[5] = 1;
            Send(reply, from);
            foreach (var client in clients.Keys)
                Send(new byte[] { 8, (byte)clients.Count }, client);
            break;
        case 4 when d.Length == 9:
            Send(d, from);
            break;
        case 2 or 3 or 6 when clients.TryGetValue(from, out uint sender):
            var relayed = new byte[d.Length + 4];
            relayed[0] = d[0];
            BinaryPrimitives.WriteUInt32BigEndian(relayed.AsSpan(1), sender);
            d.AsSpan(1).CopyTo(relayed.AsSpan(5));
            foreach (var client in clients.Keys.Where(c => !c.Equals(from)))
                Send(relayed, client);
            break;
        case 5:
            clients.Remove(from);
            break;
    }
}

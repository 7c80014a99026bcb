// Stand-in for the voice server, written from VoiceConnection: a UDP relay on 127.0.0.1.
// Usage: VoiceRelay PORT KEY_HEX HASH_HEX. Every datagram is opened and sealed with the project's own
// SecureSession (server side), so a client with another key gets no answer. A hello (type 1) joins
// the client and is answered with type 1, its 4-byte id and mode 1, and every client then gets a
// status (type 8) with the number of clients. Pings (type 4) are echoed; audio (2) and chunks (3) go
// to every other client with the sender's id inserted at byte 1; bye (5) leaves. The relay announces
// speaking from the audio: a new speech sequence sends the others [6][id][1], and an end-of-spurt
// packet (type byte 2) sends [6][id][0].
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using Audio;

var session = new SecureSession(Convert.FromHexString(args[1]), Convert.FromHexString(args[2]), true);
using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, int.Parse(args[0])));
var clients = new Dictionary<IPEndPoint, uint>();
var speech = new Dictionary<IPEndPoint, ushort>();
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
        case 2 or 3 when clients.TryGetValue(from, out uint sender):
            var relayed = new byte[d.Length + 4];
            relayed[0] = d[0];
            BinaryPrimitives.WriteUInt32BigEndian(relayed.AsSpan(1), sender);
            d.AsSpan(1).CopyTo(relayed.AsSpan(5));
            var others = clients.Keys.Where(c => !c.Equals(from)).ToList();
            var flag = new byte[6];
            flag[0] = 6;
            BinaryPrimitives.WriteUInt32BigEndian(flag.AsSpan(1), sender);
            bool audio = d[0] == 2 && d.Length >= 6;
            ushort spurt = audio ? BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(1)) : (ushort)0;
            if (audio && (!speech.TryGetValue(from, out ushort last) || last != spurt))
            {
                speech[from] = spurt;
                flag[5] = 1;
                others.ForEach(client => Send(flag, client));
            }
            others.ForEach(client => Send(relayed, client));
            if (audio && d[5] == 2)
            {
                flag[5] = 0;
                others.ForEach(client => Send(flag, client));
            }
            break;
        case 5:
            clients.Remove(from);
            speech.Remove(from);
            break;
    }
}

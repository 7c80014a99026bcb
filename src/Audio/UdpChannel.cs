/*
 * The default datagram channel of VoiceConnection: a UdpClient connected to the voice server.
 * A read returns null once the channel is disposed or the read is cancelled.
 */
using System.Net.Sockets;

namespace Audio;

public sealed class UdpChannel : IBufferChannel
{
    private readonly UdpClient udp;

    public UdpChannel(string host, int port)
    {
        udp = new UdpClient(host, port);
    }

    public void Write(byte[] data) => udp.Send(data, data.Length);

    public async Task<byte[]> ReadBytesAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            try
            {
                return (await udp.ReceiveAsync(cancellationToken)).Buffer;
            }
            // A refused earlier send (no server listening yet) surfaces on the next read; the
            // channel keeps reading.
            catch (SocketException) when (!cancellationToken.IsCancellationRequested)
            {
            }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                return null!;
            }
        }
    }

    public void Dispose() => udp.Dispose();
}

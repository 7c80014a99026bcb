/*
 * The default endpoint of RealtimeClient: one ClientWebSocket carrying JSON text frames.
 * ConnectAsync opens it; sends are serialized, since a WebSocket takes one send at a time. A read
 * returns the next whole text message, or null once the server closes the connection.
 */
using System.Net.WebSockets;
using System.Text;

namespace Audio;

public sealed class WebSocketClient : IRemoteEndpoint
{
    private readonly ClientWebSocket socket = new ClientWebSocket();
    private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);

    public Task ConnectAsync(Uri uri, CancellationToken cancellationToken)
    {
        socket.Options.SetRequestHeader("User-Agent", RealtimeClient.UserAgent);
        return socket.ConnectAsync(uri, cancellationToken);
    }

    public async Task SendAsync(string text, CancellationToken cancellationToken)
    {
        await sendLock.WaitAsync(cancellationToken);
        try
        {
            await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, cancellationToken);
        }
        finally
        {
            sendLock.Release();
        }
    }

    public async Task<string> ReadTextAsync(CancellationToken cancellationToken)
    {
        var message = new MemoryStream();
        var buffer = new byte[8192];
        while (true)
        {
            WebSocketReceiveResult result = await socket.ReceiveAsync(buffer, cancellationToken);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return null!;
            }
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
            {
                return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            }
        }
    }

    public ValueTask DisposeAsync()
    {
        socket.Dispose();
        return ValueTask.CompletedTask;
    }
}

/*
 * What a client needs to join a voice server: its host and port, the session key and hash that
 * SecureSession seals with, and the 16-byte salt sent in the hello.
 */
namespace Audio;

public sealed class SessionTicket
{
    private readonly string host;
    private readonly int port;
    private readonly byte[] key;
    private readonly byte[] hash;
    private readonly byte[] salt;

    public SessionTicket(string host, int port, byte[] key, byte[] hash, byte[] salt)
    {
        this.host = host;
        this.port = port;
        this.key = key;
        this.hash = hash;
        this.salt = salt;
    }

    public string GetHost() => host;

    public int GetPort() => port;

    public byte[] GetKey() => key;

    public byte[] GetHash() => hash;

    public byte[] GetSalt() => salt;
}

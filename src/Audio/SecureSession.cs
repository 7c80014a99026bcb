/*
 * Seals and opens voice datagrams with AES-GCM. A sealed datagram is a 12-byte nonce, the cipher
 * text and a 16-byte tag; the hash is bound in as associated data. The first nonce byte tells
 * which side sealed it, so a side never accepts its own datagrams back. Open returns null when the
 * datagram is too short, from the same side, or fails authentication. AesGcm is not safe for
 * concurrent use, so Seal and Open take a lock around the cipher calls.
 */
using System.Security.Cryptography;

namespace Audio;

public sealed class SecureSession
{
    private readonly AesGcm aes;
    private readonly byte[] hash;
    private readonly byte side;

    public SecureSession(byte[] key, byte[] hash, bool server)
    {
        aes = new AesGcm(key, 16);
        this.hash = hash;
        side = server ? (byte)1 : (byte)0;
    }

    public byte[] Seal(byte[] plain)
    {
        byte[] sealedData = new byte[12 + plain.Length + 16];
        Span<byte> nonce = sealedData.AsSpan(0, 12);
        RandomNumberGenerator.Fill(nonce);
        nonce[0] = side;
        lock (aes)
            aes.Encrypt(nonce, plain, sealedData.AsSpan(12, plain.Length), sealedData.AsSpan(12 + plain.Length), hash);
        return sealedData;
    }

    public byte[]? Open(byte[] sealedData)
    {
        if (sealedData.Length < 28 || sealedData[0] == side)
        {
            return null;
        }
        byte[] plain = new byte[sealedData.Length - 28];
        try
        {
            lock (aes)
                aes.Decrypt(sealedData.AsSpan(0, 12), sealedData.AsSpan(12, plain.Length), sealedData.AsSpan(sealedData.Length - 16), plain, hash);
        }
        catch (AuthenticationTagMismatchException)
        {
            return null;
        }
        return plain;
    }
}

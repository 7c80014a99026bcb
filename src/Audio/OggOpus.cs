/*
 * Stores Opus packets as Ogg pages. OggOpusWriter writes two header pages and then one page per
 * packet. OggOpusReader verifies each page's checksum with the writer's table, rebuilds the
 * packets and returns the header fields and the audio packets.
 */
using System.Buffers.Binary;
using System.Text;
using App.Text;

namespace Audio;

public sealed class OggOpusWriter : IDisposable
{
	private readonly Stream stream;

	private readonly uint serial;

	private uint pageSequence;

	private long granule;

	private readonly int preSkip;

	/// <summary>
	/// The newest packet is held back until the next one arrives or Finish runs, so only the last
	/// page gets the end-of-stream flag.
	/// </summary>
	private byte[] pending;

	private long pendingGranule;

	private bool finished;

	private static readonly uint[] crcTable = BuildCrcTable();

	public long PacketCount { get; private set; }

	/// <summary>
	/// With the default pre-skip, 100 packets of 960 samples give (96000 - 312) / 48000, about 1.99
	/// seconds.
	/// </summary>
	public double Duration => Math.Max(0.0, (granule - preSkip) / 48000.0);

	public OggOpusWriter(Stream stream, int channels = 1, int inputSampleRate = 48000, int preSkip = 312, string vendor = "Solronia")
	{
		this.stream = stream;
		serial = (uint)Random.Shared.Next();
		this.preSkip = preSkip;
		// The identification header stores the channel count at byte 9, the pre-skip at byte 10
		// and the input rate at byte 12; flag 2 marks the first page of the stream.
		byte[] idHeader = new byte[19];
		Encoding.ASCII.GetBytes(StringTable.CachedText596()).CopyTo(idHeader, 0);
		idHeader[8] = 1;
		idHeader[9] = (byte)channels;
		BinaryPrimitives.WriteUInt16LittleEndian(idHeader.AsSpan(10), (ushort)preSkip);
		BinaryPrimitives.WriteUInt32LittleEndian(idHeader.AsSpan(12), (uint)inputSampleRate);
		WritePage(idHeader, 0L, 2);
		byte[] vendorBytes = Encoding.UTF8.GetBytes(vendor);
		// The comment header holds the vendor length at byte 8 and the vendor text from byte 12,
		// followed by four zero bytes for a user comment count of zero.
		byte[] commentHeader = new byte[12 + vendorBytes.Length + 4];
		Encoding.ASCII.GetBytes(StringTable.CachedText597()).CopyTo(commentHeader, 0);
		BinaryPrimitives.WriteUInt32LittleEndian(commentHeader.AsSpan(8), (uint)vendorBytes.Length);
		vendorBytes.CopyTo(commentHeader, 12);
		WritePage(commentHeader, 0L, 0);
		granule = 0L;
	}

	public void WritePacket(ReadOnlySpan<byte> packet, int samples = 960)
	{
		if (pending != null)
		{
			WritePage(pending, pendingGranule, 0);
		}
		granule += samples;
		pending = packet.ToArray();
		pendingGranule = granule;
		PacketCount++;
	}

	private void WritePage(byte[] body, long granulePosition, byte flags)
	{
		// Lacing splits the body into 255-byte segments plus one shorter segment that ends the
		// packet: 600 bytes gives 255, 255 and 90, and 510 bytes gives 255, 255 and 0.
		int segments = body.Length / 255 + 1;
		byte[] header = new byte[27 + segments];
		Encoding.ASCII.GetBytes(StringTable.CachedText598()).CopyTo(header, 0);
		header[5] = flags;
		BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(6), granulePosition);
		BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(14), serial);
		BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(18), pageSequence++);
		header[26] = (byte)segments;
		for (int i = 0; i < segments; i++)
		{
			header[27 + i] = (byte)((i < segments - 1) ? 255 : (body.Length % 255));
		}
		// The checksum runs over the header and then the body, MSB-first from zero. The checksum
		// field at byte 22 is still zero here because the header is new, and the reader relies on
		// the same zero field.
		uint crc = 0u;
		foreach (byte b in header)
		{
			crc = (crc << 8) ^ crcTable[((crc >>> 24) ^ b) & 0xFF];
		}
		foreach (byte b in body)
		{
			crc = (crc << 8) ^ crcTable[((crc >>> 24) ^ b) & 0xFF];
		}
		BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(22), crc);
		stream.Write(header);
		stream.Write(body);
	}

	public void Finish()
	{
		if (!finished)
		{
			finished = true;
			if (pending != null)
			{
				// Flag 4 marks this page as the end of the stream; if no packet was ever written,
				// no page carries that flag.
				WritePage(pending, pendingGranule, 4);
			}
			pending = null;
			stream.Flush();
		}
	}

	public void Dispose()
	{
		Finish();
		stream.Dispose();
	}

	internal static uint[] BuildCrcTable()
	{
		uint[] table = new uint[256];
		for (uint index = 0u; index < 256; index++)
		{
			uint crc = index << 24;
			for (int i = 0; i < 8; i++)
			{
				crc = ((crc & 0x80000000u) == 0) ? (crc << 1) : ((crc << 1) ^ 0x4C11DB7u);
			}
			table[index] = crc;
		}
		return table;
	}
}

public static class OggOpusReader
{
	public static List<byte[]> ReadPackets(byte[] data, out int channels, out int preSkip)
	{
		uint[] table = OggOpusWriter.BuildCrcTable();
		List<byte[]> list = new List<byte[]>();
		MemoryStream memoryStream = new MemoryStream();
		int pageStart = 0;
		channels = 0;
		preSkip = 0;
		while (pageStart + 27 <= data.Length)
		{
			if (Encoding.ASCII.GetString(data, pageStart, 4) != StringTable.CachedText598())
			{
				throw new InvalidDataException(StringTable.CachedText599());
			}
			int segments = data[pageStart + 26];
			int bodyLength = 0;
			for (int i = 0; i < segments; i++)
			{
				bodyLength += data[pageStart + 27 + i];
			}
			int pageLength = 27 + segments + bodyLength;
			byte[] page = data.AsSpan(pageStart, pageLength).ToArray();
			uint expected = BinaryPrimitives.ReadUInt32LittleEndian(page.AsSpan(22));
			// The stored checksum is cleared before hashing to match how WritePage computed it
			// over a zeroed field.
			page[22] = page[23] = page[24] = page[25] = 0;
			uint crc = 0u;
			foreach (byte b4 in page)
			{
				crc = (crc << 8) ^ table[((crc >>> 24) ^ b4) & 0xFF];
			}
			if (crc != expected)
			{
				throw new InvalidDataException(StringTable.CachedText600());
			}
			int offset = pageStart + 27 + segments;
			for (int k = 0; k < segments; k++)
			{
				int size = data[pageStart + 27 + k];
				memoryStream.Write(data, offset, size);
				offset += size;
				// A segment shorter than 255 ends a packet, and a run of 255s continues it. Bytes
				// left in the stream after the last page are never returned.
				if (size < 255)
				{
					list.Add(memoryStream.ToArray());
					memoryStream.SetLength(0L);
				}
			}
			pageStart += pageLength;
		}
		if (list.Count < 2 || Encoding.ASCII.GetString(list[0], 0, 8) != StringTable.CachedText596() || Encoding.ASCII.GetString(list[1], 0, 8) != StringTable.CachedText597())
		{
			throw new InvalidDataException(StringTable.CachedText601());
		}
		// Returns the channel count and the pre-skip from the first header, then drops both headers
		// so only audio packets are returned.
		channels = list[0][9];
		preSkip = BinaryPrimitives.ReadUInt16LittleEndian(list[0].AsSpan(10));
		return list.Skip(2).ToList();
	}
}

/*
 * Runs a voice session over a datagram channel and stores Opus packets as Ogg pages.
 * VoiceConnection seals every outgoing message through SecureSession before writing it. Its
 * receive loop opens each datagram and dispatches on the first byte, either updating state or
 * raising events. ConnectAsync must succeed before any send method does anything, and it starts
 * the ping loop, whose timestamps feed Latency and PacketLoss under a shared lock. OggOpusWriter
 * writes two header pages and then one page per packet. OggOpusReader verifies each page's
 * checksum with the writer's table, rebuilds the packets and returns the header fields and the
 * audio packets.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.Text;

namespace Audio;

public sealed class VoiceConnection : IDisposable
{
	public readonly SessionTicket Info;

	private readonly SecureSession session;

	private readonly IBufferChannel channel;

	private readonly CancellationTokenSource cts = new CancellationTokenSource();

	private readonly TaskCompletionSource<bool> connected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

	public long PacketsReceived;

	public long PacketErrors;

	public int PingInterval = 1000;

	/// <summary>
	/// Holds the send time of each ping and whether its echo came back, capped at 60 entries by
	/// PingLoop and guarded by pingLock.
	/// </summary>
	private readonly Queue<(long Ticks, bool Received)> pings = new Queue<(long, bool)>();

	public long PacketsSent;

	private readonly object pingLock = new object();

	public bool IsReady { get; private set; }

	public byte Mode { get; private set; }

	public double Latency { get; private set; }

	public double PacketLoss
	{
		get
		{
			lock (pingLock)
			{
				long tickCount = Environment.TickCount64;
				int counted = 0;
				int lost = 0;
				foreach (var (ticks, received) in pings)
				{
					// An unanswered ping counts as lost only once it is older than three intervals
					// clamped to 300 to 3000 ms: an interval of 1000 gives 3000 ms, and an
					// interval of 50 gives 150, which is raised to 300. Pings still inside that
					// window are left out of both counts.
					if (received || tickCount - ticks >= Math.Clamp(PingInterval * 3, 300, 3000))
					{
						counted++;
						if (!received)
						{
							lost++;
						}
					}
				}
				// Reports 0 until at least 10 pings are counted and 2 of them are lost, so a
				// single drop reads as no loss; 3 lost out of 20 gives 15.
				return (counted < 10 || lost < 2) ? 0.0 : (100.0 * (double)lost / (double)counted);
			}
		}
	}

	public event Action<long, ushort, ushort, byte, byte[]> AudioReceived;

	public event Action<long, ushort, byte, byte, byte[]> ChunkReceived;

	public event Action<long, bool> SpeakingChanged;

	public event Action<int> StatusReceived;

	public VoiceConnection(SessionTicket ticket, IBufferChannel udp = null)
	{
		Info = ticket;
		session = new SecureSession(ticket.GetKey(), ticket.GetHash(), false);
		channel = udp ?? new UdpChannel(ticket.GetHost(), ticket.GetPort());
	}

	public async Task<bool> ConnectAsync(int timeout = 10000)
	{
		// The receive loop starts before the first hello is sent, so an early reply is not missed.
		_ = Task.Run(ReceiveLoop);
		byte[] hello = new byte[17];
		hello[0] = 1;
		Info.GetSalt().CopyTo(hello, 1);
		// Resends the hello every 500 ms until the handshake reply sets IsReady or the timeout
		// runs out; the default 10000 ms allows up to 20 attempts.
		for (int waited = 0; waited < timeout && !IsReady; waited += 500)
		{
			Send(hello);
			if (await Task.WhenAny(connected.Task, Task.Delay(500)) == connected.Task)
			{
				break;
			}
		}
		if (!IsReady)
		{
			return false;
		}
		// Pings start only after a successful handshake, so Latency and PacketLoss stay unset
		// until then.
		_ = Task.Run(PingLoop);
		return true;
	}

	private async Task PingLoop()
	{
		while (!cts.IsCancellationRequested)
		{
			byte[] ping = new byte[9];
			ping[0] = 4;
			long tickCount = Environment.TickCount64;
			// The send time travels in the ping itself, and the echo returns it, so the reply can
			// be matched without any other state.
			BinaryPrimitives.WriteInt64BigEndian(ping.AsSpan(1), tickCount);
			lock (pingLock)
			{
				pings.Enqueue((tickCount, false));
				while (pings.Count > 60)
				{
					pings.Dequeue();
				}
			}
			Send(ping);
			try
			{
				await Task.Delay(PingInterval, cts.Token);
			}
			catch (OperationCanceledException)
			{
				break;
			}
		}
	}

	private void Send(byte[] d)
	{
		channel.Write(session.Seal(d));
		Interlocked.Increment(ref PacketsSent);
	}

	private async Task ReceiveLoop()
	{
		while (!cts.IsCancellationRequested)
		{
			// A null read ends the loop, as does cancellation through Dispose.
			byte[] result = await channel.ReadBytesAsync(cts.Token);
			if (result == null)
			{
				break;
			}
			// A datagram that SecureSession cannot open yields null and is only counted, never
			// dispatched.
			byte[] packet = session.Open(result);
			if (packet == null)
			{
				Interlocked.Increment(ref PacketErrors);
			}
			else
			{
				Interlocked.Increment(ref PacketsReceived);
				try
				{
					// Exceptions thrown here, including those from event subscribers, are counted
					// as packet errors so the loop keeps running.
					HandlePacket(packet);
				}
				catch (Exception)
				{
					Interlocked.Increment(ref PacketErrors);
				}
			}
		}
	}

	private void HandlePacket(byte[] d)
	{
		byte b = d[0];
		switch (b)
		{
		case 1:
		{
			if (d.Length < 6)
			{
				return;
			}
			// A handshake reply carries the mode at byte 5; only the first reply completes the
			// task that ConnectAsync waits on, and later replies just update Mode.
			Mode = d[5];
			if (!IsReady)
			{
				IsReady = true;
				connected.TrySetResult(result: true);
			}
			break;
		}
		case 6:
		{
			if (d.Length < 6)
			{
				return;
			}
			SpeakingChanged?.Invoke(BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(1)), d[5] != 0);
			break;
		}
		case 2:
		{
			if (d.Length < 11)
			{
				return;
			}
			// Incoming audio is the outgoing SendAudio layout with a 4-byte source id inserted at
			// byte 1, so every field is shifted by four.
			AudioReceived?.Invoke(BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(1)), BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(5)), BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(7)), d[9], d[10..]);
			break;
		}
		case 3:
		{
			if (d.Length < 10)
			{
				return;
			}
			ChunkReceived?.Invoke(BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(1)), BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(5)), d[7], d[8], d[9..]);
			break;
		}
		case 4:
		{
			// An echo must be exactly 9 bytes, the same size PingLoop sends.
			if (d.Length != 9)
			{
				break;
			}
			long ticks = BinaryPrimitives.ReadInt64BigEndian(d.AsSpan(1));
			Latency = (double)(Environment.TickCount64 - ticks);
			lock (pingLock)
			{
				(long Ticks, bool Received)[] entries = pings.ToArray();
				pings.Clear();
				foreach (var entry in entries)
				{
					pings.Enqueue(entry.Ticks == ticks ? (entry.Ticks, true) : entry);
				}
			}
			break;
		}
		case 8:
		{
			if (d.Length >= 2)
			{
				Action<int> action = StatusReceived;
				if (action == null)
				{
					break;
				}
				action(d[1]);
			}
			break;
		}
		case 5:
		case 7:
			break;
		}
	}

	public void SendAudio(ushort d, ushort e, byte f, ReadOnlySpan<byte> g)
	{
		// Payloads that are empty or longer than 1275 bytes are dropped without notice, as is
		// anything sent before the handshake.
		if (IsReady && g.Length != 0 && g.Length <= 1275)
		{
			byte[] array = new byte[6 + g.Length];
			array[0] = 2;
			BinaryPrimitives.WriteUInt16BigEndian(array.AsSpan(1), d);
			BinaryPrimitives.WriteUInt16BigEndian(array.AsSpan(3), e);
			array[5] = f;
			g.CopyTo(array.AsSpan(6));
			Send(array);
		}
	}

	public void SendDebugText(string d)
	{
		if (IsReady)
		{
			// Text is cut to 200 characters, and ASCII encoding turns any non-ASCII character into
			// '?'; a null string throws.
			byte[] bytes = Encoding.ASCII.GetBytes((d.Length > 200) ? d.Substring(0, 200) : d);
			byte[] array = new byte[1 + bytes.Length];
			array[0] = 9;
			bytes.CopyTo(array, 1);
			Send(array);
		}
	}

	public void SendChunked(ushort d, ReadOnlySpan<byte> e)
	{
		if (!IsReady)
		{
			return;
		}
		// Rounds up to whole 1100-byte pieces: 2500 bytes gives 3 pieces of 1100, 1100 and 300.
		// Empty input gives 0 pieces, and more than 280500 bytes needs over 255 pieces; both are
		// dropped because index and count must each fit in one byte.
		int num = (e.Length + 1099) / 1100;
		if (num == 0 || num > 255)
		{
			return;
		}
		for (int i = 0; i < num; i++)
		{
			ReadOnlySpan<byte> readOnlySpan = e.Slice(i * 1100, Math.Min(1100, e.Length - i * 1100));
			byte[] array = new byte[5 + readOnlySpan.Length];
			array[0] = 3;
			BinaryPrimitives.WriteUInt16BigEndian(array.AsSpan(1), d);
			array[3] = (byte)i;
			array[4] = (byte)num;
			readOnlySpan.CopyTo(array.AsSpan(5));
			Send(array);
		}
	}

	public void Disconnect()
	{
		if (IsReady)
		{
			try
			{
				// The closing message is sent best-effort, and a failure to send it still lets the
				// rest of the shutdown happen.
				Send(new byte[1] { 5 });
			}
			catch (Exception)
			{
			}
		}
		IsReady = false;
		Dispose();
	}

	public void Dispose()
	{
		// The cancellation check makes repeated Dispose or Disconnect calls dispose the channel
		// once.
		if (!cts.IsCancellationRequested)
		{
			cts.Cancel();
			channel.Dispose();
		}
	}
}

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
	public double Duration => Math.Max(0.0, (double)(granule - preSkip) / 48000.0);

	public OggOpusWriter(Stream c, int d = 1, int e = 48000, int f = 312, string g = "Solronia")
	{
		stream = c;
		serial = (uint)Random.Shared.Next();
		preSkip = f;
		// The identification header stores the channel count at byte 9, the pre-skip at byte 10
		// and the input rate at byte 12; flag 2 marks the first page of the stream.
		byte[] array = new byte[19];
		Encoding.ASCII.GetBytes(StringTable.CachedText596()).CopyTo(array, 0);
		array[8] = 1;
		array[9] = (byte)d;
		BinaryPrimitives.WriteUInt16LittleEndian(array.AsSpan(10), (ushort)f);
		BinaryPrimitives.WriteUInt32LittleEndian(array.AsSpan(12), (uint)e);
		WritePage(array, 0L, 2);
		byte[] bytes = Encoding.UTF8.GetBytes(g);
		// The comment header holds the vendor length at byte 8 and the vendor text from byte 12,
		// followed by four zero bytes for a user comment count of zero.
		byte[] array2 = new byte[12 + bytes.Length + 4];
		Encoding.ASCII.GetBytes(StringTable.CachedText597()).CopyTo(array2, 0);
		BinaryPrimitives.WriteUInt32LittleEndian(array2.AsSpan(8), (uint)bytes.Length);
		bytes.CopyTo(array2, 12);
		WritePage(array2, 0L, 0);
		granule = 0L;
	}

	public void WritePacket(ReadOnlySpan<byte> c, int d = 960)
	{
		if (pending != null)
		{
			WritePage(pending, pendingGranule, 0);
		}
		granule += d;
		pending = c.ToArray();
		pendingGranule = granule;
		PacketCount++;
	}

	private void WritePage(byte[] c, long d, byte e)
	{
		// Lacing splits the body into 255-byte segments plus one shorter segment that ends the
		// packet: 600 bytes gives 255, 255 and 90, and 510 bytes gives 255, 255 and 0.
		int num = c.Length / 255 + 1;
		byte[] array = new byte[27 + num];
		Encoding.ASCII.GetBytes(StringTable.CachedText598()).CopyTo(array, 0);
		array[5] = e;
		BinaryPrimitives.WriteInt64LittleEndian(array.AsSpan(6), d);
		BinaryPrimitives.WriteUInt32LittleEndian(array.AsSpan(14), serial);
		BinaryPrimitives.WriteUInt32LittleEndian(array.AsSpan(18), pageSequence++);
		array[26] = (byte)num;
		for (int i = 0; i < num; i++)
		{
			array[27 + i] = (byte)((i < num - 1) ? 255 : (c.Length % 255));
		}
		// The checksum runs over the header and then the body, MSB-first from zero. The checksum
		// field at byte 22 is still zero here because the array is new, and the reader relies on
		// the same zero field.
		uint crc = 0u;
		foreach (byte b in array)
		{
			crc = (crc << 8) ^ crcTable[((crc >>> 24) ^ b) & 0xFF];
		}
		foreach (byte b2 in c)
		{
			crc = (crc << 8) ^ crcTable[((crc >>> 24) ^ b2) & 0xFF];
		}
		BinaryPrimitives.WriteUInt32LittleEndian(array.AsSpan(22), crc);
		stream.Write(array);
		stream.Write(c);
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
		uint[] array = new uint[256];
		for (uint num = 0u; num < 256; num++)
		{
			uint num2 = num << 24;
			for (int i = 0; i < 8; i++)
			{
				num2 = ((num2 & 0x80000000u) == 0) ? (num2 << 1) : ((num2 << 1) ^ 0x4C11DB7u);
			}
			array[num] = num2;
		}
		return array;
	}
}

public static class OggOpusReader
{
	public static List<byte[]> ReadPackets(byte[] b, out int c, out int d)
	{
		uint[] table = OggOpusWriter.BuildCrcTable();
		List<byte[]> list = new List<byte[]>();
		MemoryStream memoryStream = new MemoryStream();
		int num = 0;
		c = 0;
		d = 0;
		while (num + 27 <= b.Length)
		{
			if (Encoding.ASCII.GetString(b, num, 4) != StringTable.CachedText598())
			{
				throw new InvalidDataException(StringTable.CachedText599());
			}
			int segments = b[num + 26];
			int bodyLength = 0;
			for (int i = 0; i < segments; i++)
			{
				bodyLength += b[num + 27 + i];
			}
			int pageLength = 27 + segments + bodyLength;
			byte[] page = b.AsSpan(num, pageLength).ToArray();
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
			int offset = num + 27 + segments;
			for (int k = 0; k < segments; k++)
			{
				int size = b[num + 27 + k];
				memoryStream.Write(b, offset, size);
				offset += size;
				// A segment shorter than 255 ends a packet, and a run of 255s continues it. Bytes
				// left in the stream after the last page are never returned.
				if (size < 255)
				{
					list.Add(memoryStream.ToArray());
					memoryStream.SetLength(0L);
				}
			}
			num += pageLength;
		}
		if (list.Count < 2 || Encoding.ASCII.GetString(list[0], 0, 8) != StringTable.CachedText596() || Encoding.ASCII.GetString(list[1], 0, 8) != StringTable.CachedText597())
		{
			throw new InvalidDataException(StringTable.CachedText601());
		}
		// Returns the channel count in c and the pre-skip in d from the first header, then drops
		// both headers so only audio packets are returned.
		c = list[0][9];
		d = BinaryPrimitives.ReadUInt16LittleEndian(list[0].AsSpan(10));
		return list.Skip(2).ToList();
	}
}

/*
 * Runs a voice session over a datagram channel.
 * VoiceConnection seals every outgoing message through SecureSession before writing it. Its
 * receive loop opens each datagram and dispatches on the first byte, either updating state or
 * raising events. ConnectAsync must succeed before any send method does anything, and it starts
 * the ping loop, whose timestamps feed Latency and PacketLoss under a shared lock.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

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
				return (counted < 10 || lost < 2) ? 0.0 : (100.0 * lost / counted);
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

	private void Send(byte[] message)
	{
		channel.Write(session.Seal(message));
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

	private void HandlePacket(byte[] packet)
	{
		switch (packet[0])
		{
		case 1:
		{
			if (packet.Length < 6)
			{
				return;
			}
			// A handshake reply carries the mode at byte 5; only the first reply completes the
			// task that ConnectAsync waits on, and later replies just update Mode.
			Mode = packet[5];
			if (!IsReady)
			{
				IsReady = true;
				connected.TrySetResult(result: true);
			}
			break;
		}
		case 6:
		{
			if (packet.Length < 6)
			{
				return;
			}
			SpeakingChanged?.Invoke(BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(1)), packet[5] != 0);
			break;
		}
		case 2:
		{
			if (packet.Length < 11)
			{
				return;
			}
			// Incoming audio is the outgoing SendAudio layout with a 4-byte source id inserted at
			// byte 1, so every field is shifted by four.
			AudioReceived?.Invoke(BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(1)), BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(5)), BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(7)), packet[9], packet[10..]);
			break;
		}
		case 3:
		{
			if (packet.Length < 10)
			{
				return;
			}
			ChunkReceived?.Invoke(BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(1)), BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(5)), packet[7], packet[8], packet[9..]);
			break;
		}
		case 4:
		{
			// An echo must be exactly 9 bytes, the same size PingLoop sends.
			if (packet.Length != 9)
			{
				break;
			}
			long ticks = BinaryPrimitives.ReadInt64BigEndian(packet.AsSpan(1));
			Latency = Environment.TickCount64 - ticks;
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
			if (packet.Length >= 2)
			{
				StatusReceived?.Invoke(packet[1]);
			}
			break;
		}
		case 5:
		case 7:
			break;
		}
	}

	public void SendAudio(ushort speech, ushort sequence, byte type, ReadOnlySpan<byte> payload)
	{
		// Payloads that are empty or longer than 1275 bytes are dropped without notice, as is
		// anything sent before the handshake.
		if (IsReady && payload.Length != 0 && payload.Length <= 1275)
		{
			byte[] array = new byte[6 + payload.Length];
			array[0] = 2;
			BinaryPrimitives.WriteUInt16BigEndian(array.AsSpan(1), speech);
			BinaryPrimitives.WriteUInt16BigEndian(array.AsSpan(3), sequence);
			array[5] = type;
			payload.CopyTo(array.AsSpan(6));
			Send(array);
		}
	}

	public void SendDebugText(string text)
	{
		if (IsReady)
		{
			// Text is cut to 200 characters, and ASCII encoding turns any non-ASCII character into
			// '?'; a null string throws.
			byte[] bytes = Encoding.ASCII.GetBytes((text.Length > 200) ? text.Substring(0, 200) : text);
			byte[] array = new byte[1 + bytes.Length];
			array[0] = 9;
			bytes.CopyTo(array, 1);
			Send(array);
		}
	}

	public void SendChunked(ushort id, ReadOnlySpan<byte> data)
	{
		if (!IsReady)
		{
			return;
		}
		// Rounds up to whole 1100-byte pieces: 2500 bytes gives 3 pieces of 1100, 1100 and 300.
		// Empty input gives 0 pieces, and more than 280500 bytes needs over 255 pieces; both are
		// dropped because index and count must each fit in one byte.
		int pieces = (data.Length + 1099) / 1100;
		if (pieces == 0 || pieces > 255)
		{
			return;
		}
		for (int i = 0; i < pieces; i++)
		{
			ReadOnlySpan<byte> piece = data.Slice(i * 1100, Math.Min(1100, data.Length - i * 1100));
			byte[] array = new byte[5 + piece.Length];
			array[0] = 3;
			BinaryPrimitives.WriteUInt16BigEndian(array.AsSpan(1), id);
			array[3] = (byte)i;
			array[4] = (byte)pieces;
			piece.CopyTo(array.AsSpan(5));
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
				Send(new byte[] { 5 });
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

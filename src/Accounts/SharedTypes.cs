/*
 * Declares shared enums, flag constants, a sample delegate and interfaces for other code to
 * implement; nothing here holds state or runs logic. The Accounts namespace holds phases,
 * categories, toggle states and a text get/set contract. The Audio namespace holds sample format,
 * jitter result, talk mode, connection state and slot choices, plus contracts for byte channels,
 * remote endpoints, meters and filters.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Accounts
{
    public enum ToggleState : int
    {
        Off = 0,
        On = 1,
    }

    public interface ITextHolder
    {
        string GetText();
        void SetText(string value);
    }

    /// <summary>
    /// Values rise from Idle 0 to Ended 6 in listed order, so comparing the numbers orders phases
    /// as declared.
    /// </summary>
    public enum Phase : int
    {
        Idle = 0,
        Opening = 1,
        Buffering = 2,
        Playing = 3,
        Rebuffering = 4,
        Holding = 5,
        Ended = 6,
    }

    public enum Category : int
    {
        Alpha = 0,
        Beta = 1,
        Gamma = 2,
        Delta = 3,
        Epsilon = 4,
        Zeta = 5,
        Eta = 6,
    }
}

namespace Audio
{
    public enum ConnectionState : int
    {
        Disconnected = 0,
        Connecting = 1,
        Connected = 2,
        Reconnecting = 3,
    }

    /// <summary>
    /// Each value equals its suffix, so casting 7 yields Slot7; ints outside 0 to 15 still cast but
    /// match no named member.
    /// </summary>
    public enum Slot : int
    {
        Slot0 = 0,
        Slot1 = 1,
        Slot2 = 2,
        Slot3 = 3,
        Slot4 = 4,
        Slot5 = 5,
        Slot6 = 6,
        Slot7 = 7,
        Slot8 = 8,
        Slot9 = 9,
        Slot10 = 10,
        Slot11 = 11,
        Slot12 = 12,
        Slot13 = 13,
        Slot14 = 14,
        Slot15 = 15,
    }

    /// <summary>
    /// The span is a ref struct, so a handler cannot keep it past the call and must copy the
    /// samples to retain them.
    /// </summary>
    public delegate void SampleCallback(ReadOnlySpan<short> samples);

    public interface IBufferChannel : IDisposable
    {
        void Write(byte[] data);
        Task<byte[]> ReadBytesAsync(CancellationToken cancellationToken);
    }

    /// <summary>
    /// Disposal is asynchronous, so owners release it with await using.
    /// </summary>
    public interface IRemoteEndpoint : IAsyncDisposable
    {
        Task ConnectAsync(Uri uri, CancellationToken cancellationToken);
        Task SendAsync(string text, CancellationToken cancellationToken);
        Task<string> ReadTextAsync(CancellationToken cancellationToken);
    }

    public enum SampleFormat : int
    {
        Float32 = 0,
        Int16 = 1,
        Int24 = 2,
        Int32 = 3,
    }

    /// <summary>
    /// The span is writable, unlike the filter's, so an implementation may change the caller's
    /// samples.
    /// </summary>
    public interface IAmplitudeMeter : IDisposable
    {
        float Measure(Span<short> samples);
    }

    public enum JitterResult : int
    {
        None = 0,
        Packet = 1,
        Lost = 2,
    }

    /// <summary>
    /// These are const, so their values are compiled into each caller.
    /// </summary>
    public static class StreamFlags
    {
        public const byte FlagStereo = 1;
        public const byte FlagMono = 2;
        public const byte FlagLossless = 3;
        public const byte FlagCompressed = 4;
        public const byte FlagEncrypted = 5;
        public const byte FlagChecksummed = 6;
        public const byte FlagPadded = 8;
        public const byte FlagExtended = 9;
        public const byte FlagMarked = 1;
        public const byte FlagSigned = 2;
        public const byte FlagVersioned = 4;
    }

    public enum TalkMode : int
    {
        VoiceActivity = 0,
        PushToTalk = 1,
        Always = 2,
    }

    public interface IAudioFilter : IDisposable
    {
        void Process(ReadOnlySpan<short> samples);
        double Duration { get; }
    }
}

/*
 * Holds the latest server playback snapshot and maps a local millisecond time to an estimated
 * position in the current track. ApplySnapshot stores how far the snapshot's clock value is from
 * the local receive time. EstimatePosition adds that offset back to a later local time and
 * subtracts the reported delay.
 */
using System.Text.Json.Nodes;
using App.Text;

namespace Accounts;

/// <summary>Maps the server's playback clock onto local time.</summary>
public sealed class ServerClock
{
    public long ClockOffset;
    public long ServerDelay;
    public long Revision;
    public bool IsPaused;
    public long PausedPosition;

    public static long UtcNowMilliseconds() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public void ApplySnapshot(JsonObject sync, long receivedAtMs)
    {
        // For example, a snapshot value of 5000 received at local time 1000 gives an offset of
        // 4000. At local time 3000 the estimate is then 7000, less ServerDelay.
        ClockOffset = JsonNodeExtensions.GetLong(sync, StringTable.CachedText339(), 0L) - receivedAtMs;
        ServerDelay = JsonNodeExtensions.GetLong(sync, StringTable.CachedText340(), 0L);
        IsPaused = JsonNodeExtensions.GetBool(sync, StringTable.CachedText341(), false);
        PausedPosition = JsonNodeExtensions.GetLong(sync, StringTable.CachedText342(), 0L);
        TrackId = JsonNodeExtensions.GetString(JsonNodeExtensions.GetObject(sync, StringTable.CachedText343()), StringTable.CachedText14(), StringTable.CachedText3());
        Revision = JsonNodeExtensions.GetLong(JsonNodeExtensions.GetObject(sync, StringTable.CachedText343()), StringTable.CachedText344(), 0L);
    }

    public long EstimatePosition(long localAtMs)
    {
        if (TrackId.Length == 0)
        {
            return 0;
        }
        // While paused, the stored position is returned unchanged. Otherwise, results below 0 are
        // clamped to 0.
        return IsPaused ? PausedPosition : Math.Max(0, localAtMs + ClockOffset - ServerDelay);
    }

    /// <summary>
    /// A gap of exactly the tolerance in either direction still counts as in sync.
    /// </summary>
    public bool IsDrifted(long positionMs, long localAtMs, long toleranceMs = 2000) =>
        Math.Abs(positionMs - EstimatePosition(localAtMs)) > toleranceMs;

    public string TrackId = StringTable.CachedText3();
}

namespace Audio;

/// <summary>Lowers the bitrate at once when the link degrades and raises it one step at a time after 10 s of headroom.</summary>
public sealed class BitrateController
{
    private static readonly int[] BitrateSteps = { 12, 16, 24, 32, 48, 64, 96, 128 };
    private long _upgradeSince = -1;

    public int CurrentBitrate { get; private set; }

    public BitrateController(int initialBitrate)
    {
        CurrentBitrate = initialBitrate;
    }

    /// <summary>
    /// The rules are checked in order, so the first match wins. For example, 10% loss with a 700 ms
    /// RTT gives 16, because the RTT rule applies first.
    /// </summary>
    public static int ComputeBitrate(int maxBitrate, double lossPercent, double rttMs)
    {
        int target = maxBitrate;
        if (lossPercent >= 25 || rttMs >= 900)
            target = 12;
        else if (lossPercent >= 15 || rttMs >= 600)
            target = 16;
        else if (lossPercent >= 8)
            target = 24;
        return Math.Min(maxBitrate, target);
    }

    /// <summary>
    /// A lower target takes effect at once. A higher target has to last across calls at least
    /// 10,000 ms apart before the bitrate rises one step. A target equal to the current rate resets
    /// the wait.
    /// </summary>
    public int Update(int maxBitrate, double lossPercent, double rttMs, long nowMs)
    {
        int target = ComputeBitrate(maxBitrate, lossPercent, rttMs);
        if (target < CurrentBitrate)
        {
            CurrentBitrate = target;
            _upgradeSince = -1;
        }
        else if (target > CurrentBitrate)
        {
            if (_upgradeSince < 0)
            {
                _upgradeSince = nowMs;
            }
            else if (nowMs - _upgradeSince >= 10000)
            {
                // This takes the first step above the current rate, or maxBitrate if there is
                // none. For example, 24 becomes 32 when the target is 96.
                int next = BitrateSteps.FirstOrDefault(step => step > CurrentBitrate, maxBitrate);
                CurrentBitrate = Math.Min(next, target);
                _upgradeSince = nowMs;
            }
        }
        else
        {
            _upgradeSince = -1;
        }

        if (CurrentBitrate > maxBitrate)
            CurrentBitrate = maxBitrate;
        return CurrentBitrate;
    }
}

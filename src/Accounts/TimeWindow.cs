/*
 * Parses time-of-day text and tests whether a moment's time of day falls in the half-open window
 * from start up to end. A start later than the end means the window crosses midnight.
 */
using App.Text;

namespace Accounts;

/// <summary>Daily time-of-day windows, which may wrap past midnight.</summary>
public static class TimeWindow
{
    public static TimeSpan? ParseTimeOfDay(string? text)
    {
        if (!TimeSpan.TryParseExact((text ?? StringTable.CachedText3()).Trim(),
                new[] { StringTable.CachedText358(), StringTable.CachedText359() },
                System.Globalization.CultureInfo.InvariantCulture, out var value)
            || !(value < TimeSpan.FromDays(1)))
        {
            return null;
        }
        return value;
    }

    public static bool IsWithinWindow(string? start, string? end, DateTime now)
    {
        var from = ParseTimeOfDay(start);
        var to = ParseTimeOfDay(end);
        // Unparseable or equal bounds give false, so a zero-length window never matches.
        if (from is null || to is null || from == to)
        {
            return false;
        }
        var time = now.TimeOfDay;
        if (from < to)
        {
            return time >= from && time < to;
        }
        // For a wrapping window such as 22:00 to 06:00, 23:00 and 05:59 match, but 06:00 and 12:00
        // do not.
        return time >= from || time < to;
    }
}

/*
 * Decides which announcement channels an event gets and renders message lines, times, sizes and
 * reactions as localized text. BuildNotification returns a payload of sound, speech text and popup
 * text, where a null field means that channel stays silent. MessageFormatter looks up every
 * template in StringTable and passes it through the Localizer. FormatNotice builds a full line
 * from FormatTimestamp, FormatFileSize and FormatReactions, adding parts in a fixed order.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using App.Text;
using Solronia.Core;

namespace Accounts;

public sealed record NotificationPayload(string? Sound, string? Text, string? Title);

public static class NotificationBuilder
{
    /// <summary>
    /// The kind-specific branches return before the quiet check at the end, so quiet hours never
    /// silence the DnD results for kinds 485 and 483. For kind 485 outside DnD, a messageLevel of
    /// 490 or 476 drops every channel before any setting is read.
    /// </summary>
    public static NotificationPayload BuildNotification(string kind, string message, AppSettings settings, bool quiet, bool mute, bool inDnd, bool muteSystemNotifications, DateTime? now = null, string messageLevel = "all")
    {
        if (!inDnd && kind == StringTable.CachedText485())
        {
            if (messageLevel == StringTable.CachedText490() || messageLevel == StringTable.CachedText476())
                return new(null, null, null);
        }

        // Quiet hours can only switch quiet on, never off. A null now falls back to the local
        // clock.
        if (settings.QuietHours && TimeWindow.IsWithinWindow(settings.QuietFrom, settings.QuietTo, now ?? DateTime.Now))
            quiet = true;
        bool wantSpeech = settings.SpeakEvents;
        string? sound = settings.SoundOn(kind) ? kind : null;
        // This is computed up front but used only by the final return.
        string? winMessage = settings.WindowsNotifications && !muteSystemNotifications ? message : null;

        if (kind == StringTable.CachedText485())
        {
            // In DnD, kind 485 plays kind 491's sound in place of its own, and only if that sound
            // is enabled. It never shows a popup.
            if (inDnd) return new(settings.SoundOn(StringTable.CachedText491()) ? StringTable.CachedText491() : null, wantSpeech ? message : null, null);
            // The mute flag is consulted only for kind 485.
            if (mute) return new(null, null, null);
        }
        else if (kind == StringTable.CachedText483())
        {
            if (inDnd) return new(sound, wantSpeech ? message : null, null);
        }
        else if (kind == StringTable.CachedText59())
        {
            // Kind 59 never gets sound or a popup. It is spoken only when TypingSpoken and inDnd
            // are set and quiet, including quiet hours, is off.
            return new(null, settings.TypingSpoken && inDnd && !quiet ? message : null, null);
        }
        // Quiet drops sound and popup. Speech survives only in DnD, which here applies to kinds
        // other than 485 and 483.
        if (quiet) return new(null, inDnd && wantSpeech ? message : null, null);
        return new(sound, wantSpeech ? message : null, winMessage);
    }
}

public static class MessageFormatter
{
    /// <summary>
    /// The speech flag picks one of two formats. Formatting uses the invariant culture after
    /// converting to tz, or to local time when tz is null.
    /// </summary>
    public static string FormatTimestamp(long unix, bool speech, TimeZoneInfo? tz = null)
    {
        var dt = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeSeconds(unix), tz ?? TimeZoneInfo.Local);
        return dt.ToString(speech ? StringTable.CachedText493() : StringTable.CachedText492(), CultureInfo.InvariantCulture);
    }

    public static string FormatClockTime(long unix, TimeZoneInfo? tz = null)
    {
        // A non-positive time returns CachedText3 instead of formatting the epoch.
        if (unix <= 0) return StringTable.CachedText3();
        var dt = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeSeconds(unix), tz ?? TimeZoneInfo.Local);
        // Unlike FormatTimestamp, this uses the current culture.
        return dt.ToString(StringTable.CachedText494(), CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Thresholds are strict. For example, 1023 passes 1023 to key 495, 1536 passes "1.5" to key
    /// 496, and 5242880 passes "5" to key 497.
    /// </summary>
    public static string FormatFileSize(long bytes, Localizer localizer)
    {
        if (bytes < 1024) return localizer.Translate(StringTable.CachedText495(), new object[] { bytes });
        if (bytes < 1024 * 1024) return localizer.Translate(StringTable.CachedText496(), new object[] { Math.Round(bytes / 1024.0, 1).ToString(CultureInfo.InvariantCulture) });
        return localizer.Translate(StringTable.CachedText497(), new object[] { Math.Round(bytes / (1024.0 * 1024.0), 1).ToString(CultureInfo.InvariantCulture) });
    }

    public static string FormatNotice(DisplayMessage m, Localizer localizer, bool speech, TimeZoneInfo? tz = null)
    {
        var who = m.Outgoing ? localizer.Translate(StringTable.CachedText498(), new object[] { m.From }) : m.From;
        // A deleted message shows only the sender and the time. Voice, edit and reaction parts are
        // skipped.
        if (m.Deleted)
            return localizer.Translate(StringTable.CachedText499(), new object[] { who, FormatTimestamp(m.Created, speech, tz) });

        var body = m.Text;
        if (m.Voice != null)
        {
            var key = m.Voice.Kind == StringTable.CachedText500() ? StringTable.CachedText502() : StringTable.CachedText501();
            var voiceLine = localizer.Translate(key, new object[] { m.Voice.Label, FormatFileSize(m.Voice.Size, localizer) });
            if (m.Voice.Played) voiceLine = voiceLine + StringTable.CachedText425() + localizer.Translate(StringTable.CachedText503(), Array.Empty<object>());
            // The voice line follows any text after the CachedText425 separator, or stands alone
            // when the text is empty.
            body = body.Length > 0 ? body + StringTable.CachedText425() + voiceLine : voiceLine;
        }

        // A positive FileId selects the five-argument template, which adds the file name and size.
        var line = m.FileId > 0
            ? localizer.Translate(StringTable.CachedText505(), new object[] { who, m.FileName, FormatFileSize(m.FileLength, localizer), body, FormatTimestamp(m.Created, speech, tz) })
            : localizer.Translate(StringTable.CachedText504(), new object[] { who, body, FormatTimestamp(m.Created, speech, tz) });
        // The edited marker comes before the reactions and is joined by the same separator.
        if (m.EditedAt.HasValue)
            line = line + StringTable.CachedText425() + localizer.Translate(StringTable.CachedText506(), Array.Empty<object>());
        var reactions = FormatReactions(m, localizer);
        if (reactions.Length > 0)
            line = line + StringTable.CachedText425() + reactions;
        return line;
    }

    public static string FormatReactions(DisplayMessage m, Localizer localizer)
    {
        // With no reactions, this returns CachedText3 without calling the localizer.
        if (m.Reactions.Count == 0) return StringTable.CachedText3();
        // Each item is the count, a separator, and the translation of CachedText690 prefixed to
        // the reaction key.
        var items = m.Reactions.Select(r => r.Count.ToString() + StringTable.CachedText356() + localizer.Translate(StringTable.CachedText690() + r.Key, Array.Empty<object>()));
        return localizer.Translate(StringTable.CachedText509(), new object[] { string.Join(StringTable.CachedText425(), items) });
    }

    public static string FormatReactionUsers(DisplayMessage m, Localizer localizer)
    {
        // Unlike FormatReactions, an empty list yields a translated message.
        if (m.Reactions.Count == 0) return localizer.Translate(StringTable.CachedText511(), Array.Empty<object>());
        return string.Join(StringTable.CachedText510(), m.Reactions.Select(r => localizer.Translate(StringTable.CachedText690() + r.Key, Array.Empty<object>()) + StringTable.CachedText691() + string.Join(StringTable.CachedText425(), r.Users)));
    }

    /// <summary>
    /// Returns true at the first match whose first capture group equals expectedValue, ignoring
    /// case. With no matches it returns false.
    /// </summary>
    public static bool MatchesGroup(string text, string expectedValue)
    {
        foreach (Match match in LinkPattern.Matches(text))
        {
            if (string.Equals(match.Groups[1].Value, expectedValue, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Built once when the type initializes.
    /// </summary>
    private static readonly Regex LinkPattern = new(StringTable.CachedText512());
}

/*
 * Copies a fixed list of user settings into a JSON object for other devices and merges a received
 * object back into local settings. One table of entries pairs each key with a getter and a
 * validating setter: ToJson walks it to export, SettingKeys lists the same prefixed keys, and
 * ApplyCloudChanges walks it to import. Import is gated by a numeric stamp, so only an object
 * whose stamp exceeds the local CloudStamp is applied, and that stamp is then adopted. Values that
 * fail to parse are skipped, and numbers are clamped to fixed ranges.
 */
namespace Accounts;

using System.Text.Json;
using System.Text.Json.Nodes;
using App.Text;
using Solronia.Core;

/// <summary>
/// The declared set of settings that roam between devices when the user has
/// opted into cloud sync (<see cref="AppSettings.CloudSync"/>).
/// <see cref="ToJson"/> flattens an <see cref="AppSettings"/> snapshot into a
/// portable object, and <see cref="ApplyCloudChanges"/> expands a newer one
/// back, field by field and validated. <c>CloudStamp</c> travels under its own
/// fixed key; every other entry carries its settings key.
/// </summary>
public static class CloudSettingsSync {
    /// <summary>
    /// Each setter clamps a number, accepts only listed or well-formed strings, or throws on a
    /// wrong JSON type. ApplyCloudChanges relies on this: it catches the throw and leaves that
    /// setting as it was.
    /// </summary>
    private static readonly (string Key, Func<AppSettings, JsonNode?> Get, Action<AppSettings, JsonNode> Set)[] Entries = [
        (StringTable.CachedText362(), static s => s.SoundsOn, static (s, n) => s.SoundsOn = n.GetValue<bool>()),
        (StringTable.CachedText363(), static s => s.SoundVolume, static (s, n) => s.SoundVolume = Math.Clamp(ReadInt(n), 0, 100)),
        (StringTable.CachedText364(), static s => s.MusicVolume, static (s, n) => s.MusicVolume = Math.Clamp(ReadInt(n), 0, 100)),
        (StringTable.CachedText365(), static s => s.SpeakEvents, static (s, n) => s.SpeakEvents = n.GetValue<bool>()),
        (StringTable.CachedText366(), static s => s.OwnVoice, static (s, n) => s.OwnVoice = n.GetValue<bool>()),
        (StringTable.CachedText367(), static s => s.WindowsNotifications, static (s, n) => s.WindowsNotifications = n.GetValue<bool>()),
        (StringTable.CachedText368(), static s => s.TypingSpoken, static (s, n) => s.TypingSpoken = n.GetValue<bool>()),
        (StringTable.CachedText369(), static s => s.Use24h, static (s, n) => s.Use24h = n.GetValue<bool>()),
        (StringTable.CachedText370(), static s => s.CloseToTray, static (s, n) => s.CloseToTray = n.GetValue<bool>()),
        (StringTable.CachedText371(), static s => s.TalkMode, static (s, n) => {
            // A value outside the three accepted modes is ignored silently, so the old mode stays
            // and no change is counted.
            var v = n.GetValue<string>();
            if (v == StringTable.CachedText500() || v == StringTable.CachedText680() || v == StringTable.CachedText681()) {
                s.TalkMode = v;
            }
        }),
        (StringTable.CachedText372(), static s => s.PttKey, static (s, n) => {
            var v = n.GetValue<string>();
            // A key of 1 to 59 characters is taken; an empty or longer string keeps the current
            // key.
            if (v.Length is > 0 and < 60) {
                s.PttKey = v;
            }
        }),
        (StringTable.CachedText373(), static s => s.VadThresholdDb, static (s, n) => s.VadThresholdDb = Math.Clamp(ReadInt(n), -70, -20)),
        (StringTable.CachedText374(), static s => s.NoiseSuppression, static (s, n) => s.NoiseSuppression = n.GetValue<bool>()),
        (StringTable.CachedText375(), static s => s.AutoGain, static (s, n) => s.AutoGain = n.GetValue<bool>()),
        (StringTable.CachedText376(), static s => s.VoiceBitrate, static (s, n) => s.VoiceBitrate = Math.Clamp(ReadInt(n), 8, 128)),
        (StringTable.CachedText377(), static s => s.AutoBitrate, static (s, n) => s.AutoBitrate = n.GetValue<bool>()),
        (StringTable.CachedText378(), static s => s.StereoVoices, static (s, n) => s.StereoVoices = n.GetValue<bool>()),
        (StringTable.CachedText379(), static s => s.StereoMic, static (s, n) => s.StereoMic = n.GetValue<bool>()),
        (StringTable.CachedText380(), static s => s.MicVolume, static (s, n) => s.MicVolume = Math.Clamp(ReadInt(n), 0, 200)),
        (StringTable.CachedText381(), static s => s.VoiceVolume, static (s, n) => s.VoiceVolume = Math.Clamp(ReadInt(n), 0, 200)),
        (StringTable.CachedText382(), static s => s.TalkSound, static (s, n) => s.TalkSound = n.GetValue<bool>()),
        (StringTable.CachedText383(), static s => s.SpeakTalking, static (s, n) => s.SpeakTalking = n.GetValue<bool>()),
        (StringTable.CachedText384(), static s => s.RecordFormat, static (s, n) => {
            var v = n.GetValue<string>();
            if (v == StringTable.CachedText682() || v == StringTable.CachedText518()) {
                s.RecordFormat = v;
            }
        }),
        (StringTable.CachedText385(), static s => s.QuietHours, static (s, n) => s.QuietHours = n.GetValue<bool>()),
        (StringTable.CachedText386(), static s => s.QuietFrom, static (s, n) => {
            var v = n.GetValue<string>();
            // Only text that TimeWindow.ParseTimeOfDay can read is stored, so a quiet-hours bound
            // never holds unparseable text; the same check guards QuietTo below.
            if (TimeWindow.ParseTimeOfDay(v) is not null) {
                s.QuietFrom = v;
            }
        }),
        (StringTable.CachedText387(), static s => s.QuietTo, static (s, n) => {
            var v = n.GetValue<string>();
            if (TimeWindow.ParseTimeOfDay(v) is not null) {
                s.QuietTo = v;
            }
        }),
        (StringTable.CachedText388(), static s => s.DownloadLimitKBps, static (s, n) => s.DownloadLimitKBps = Math.Clamp(ReadInt(n), 0, 1_000_000)),
    ];

    /// <summary>
    /// Returns NaN for a missing node or for a value that reads as none of double, long or int,
    /// such as a string or boolean; callers treat NaN as absent.
    /// </summary>
    private static double ReadNumber(JsonNode? node) {
        if (node is JsonValue jsonValue) {
            if (jsonValue.TryGetValue(out double d)) {
                return d;
            }
            if (jsonValue.TryGetValue(out long l)) {
                return l;
            }
            if (jsonValue.TryGetValue(out int i)) {
                return i;
            }
        }
        return double.NaN;
    }

    private static int ReadInt(JsonNode? node) {
        var d = ReadNumber(node);
        // Clamps to the int range and then truncates toward zero, so 3.7 becomes 3 and 1e12
        // becomes int.MaxValue, which a volume setter then clamps to 100. NaN throws, so
        // ApplyCloudChanges skips that entry.
        return double.IsNaN(d) ? throw new FormatException() : (int)Math.Clamp(d, int.MinValue, int.MaxValue);
    }

    /// <summary>
    /// Uses the same prefix as ToJson and ApplyCloudChanges, so these names match the object's
    /// keys; the stamp key is not among them.
    /// </summary>
    public static IEnumerable<string> SettingKeys() => Entries.Select(static entry => StringTable.CachedText360() + entry.Key);

    public static JsonObject ToJson(AppSettings settings) {
        var result = new JsonObject();
        foreach (var (key, get, _) in Entries) {
            // DeepClone gives the result its own node, since a JsonNode can have only one parent.
            result[StringTable.CachedText360() + key] = get(settings).DeepClone();
        }
        result[StringTable.CachedText361()] = settings.CloudStamp;
        return result;
    }

    public static bool ApplyCloudChanges(JsonObject cloud, AppSettings settings) {
        var stamp = ReadNumber(cloud[StringTable.CachedText361()]);
        // Stamps compare after truncation: with a local stamp of 150, an incoming 150.9 becomes
        // 150 and is rejected, while 151 is applied. If sync is off or the stamp is missing, the
        // method returns without touching any setting.
        if (!settings.CloudSync || double.IsNaN(stamp) || (long)stamp <= settings.CloudStamp) {
            return false;
        }
        var changed = false;
        foreach (var (key, get, set) in Entries) {
            var node = cloud[StringTable.CachedText360() + key];
            if (node is null) {
                continue;
            }
            // Comparing the value's JSON text before and after the setter shows whether it really
            // changed, so a clamped or rejected value that equals the old one is not counted.
            var jsonString = get(settings).ToJsonString();
            try {
                set(settings, node);
            } catch (Exception) {
                // A wrong type, such as a string where a boolean is expected, throws in the
                // setter, and only that entry is skipped.
                continue;
            }
            if (get(settings).ToJsonString() != jsonString) {
                changed = true;
            }
        }
        // The stamp is adopted even when no setting changed, so the same object is not applied
        // again; the return value reports only value changes.
        settings.CloudStamp = (long)stamp;
        return changed;
    }
}

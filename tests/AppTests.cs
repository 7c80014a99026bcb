/*
 * Checks the app library's settings, cloud sync, localization, message and notification text, key
 * chords, playback clock and queue models by calling each public entry point and pinning its
 * results. Every expected value comes from the library's own constants or the StringTable
 * accessors, so a test only fixes how the pieces combine, never the literal text. Each test builds
 * its own state, and the settings tests each get a fresh temporary directory, so the tests do not
 * depend on one another.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Accounts;
using App.Text;
using Audio;
using Solronia.Core;

namespace Solronia.Tests;

// Settings, text and time, keys and playback state, as the library joins them.
public class AppTests
{
    /// <summary>
    /// One Localizer built with the parameterless constructor, shared by the formatter and key-name
    /// tests that need one.
    /// </summary>
    static readonly Localizer Loc = new Localizer();

    /// <summary>
    /// The "sub" folder is never created here, so a load or save against this path meets a
    /// directory that does not exist yet.
    /// </summary>
    static string TempFile() => Path.Combine(Directory.CreateTempSubdirectory().FullName, "sub", "settings.json");

    [Fact]
    public void SettingsLoadMigratesOldFilesAndSaves()
    {
        // A missing file must load as fully migrated defaults without writing anything back, which
        // the next two asserts check.
        var missing = TempFile();
        Assert.Equal(AppSettings.MigrationLevel, AppSettings.Load(missing).Migrated);
        Assert.False(File.Exists(missing));

        var old = TempFile();
        // The test creates the folder itself because it writes the old file by hand rather than
        // through Save.
        Directory.CreateDirectory(Path.GetDirectoryName(old)!);
        File.WriteAllText(old, "{\"MusicVolume\":60,\"TalkMode\":\"ptt\",\"SoundVolume\":45}");
        var migrated = AppSettings.Load(old);
        // Migrating the old file turns music volume 60 into 30 and talk mode "ptt" into "always",
        // and keeps sound volume 45.
        Assert.Equal((30, "always", 45), (migrated.MusicVolume, migrated.TalkMode, migrated.SoundVolume));
        // Load writes the migrated settings back to disk, so a second load skips the migration.
        Assert.Contains("\"Migrated\": 1", File.ReadAllText(old));
        // A JSON null body counts as an old file too: it loads as migrated defaults and is
        // rewritten with the migration marker.
        File.WriteAllText(old, "null");
        Assert.Equal(AppSettings.MigrationLevel, AppSettings.Load(old).Migrated);
        Assert.Contains("\"Migrated\": 1", File.ReadAllText(old));

        // Per-sound switches survive a save and load; a sound with no entry reads as on.
        migrated.Sounds["msg"] = false;
        migrated.Save(old);
        var loaded = AppSettings.Load(old);
        Assert.False(loaded.SoundOn("msg"));
        Assert.True(loaded.SoundOn("other"));
        // The master switch overrides the per-sound entries, so every sound reads as off.
        loaded.SoundsOn = false;
        Assert.False(loaded.SoundOn("other"));
        File.WriteAllText(old, "{ broken");
        // Unparsable JSON falls back to defaults, where sound volume is 80.
        Assert.Equal(80, AppSettings.Load(old).SoundVolume);
    }

    [Fact]
    public void CloudSyncAppliesOnlyNewerValidChanges()
    {
        var local = new AppSettings { CloudStamp = 10 };
        // The sync covers exactly 27 setting keys, and ToJson must emit each of them.
        Assert.Equal(27, CloudSettingsSync.SettingKeys().Count());
        var cloud = CloudSettingsSync.ToJson(local);
        Assert.All(CloudSettingsSync.SettingKeys(), key => Assert.True(cloud.ContainsKey(key)));
        // A newer stamp with no changed values returns false but still moves the local stamp from
        // 10 to 11.
        cloud[StringTable.CachedText361()] = 11;
        Assert.False(CloudSettingsSync.ApplyCloudChanges(cloud, local));
        Assert.Equal(11, local.CloudStamp);

        // The fractional stamp 12.9 is stored as 12, and the three bad values below are coerced
        // rather than rejected.
        cloud[StringTable.CachedText361()] = 12.9;
        cloud[StringTable.CachedText360() + StringTable.CachedText363()] = 150;
        cloud[StringTable.CachedText360() + StringTable.CachedText362()] = "yes";
        cloud[StringTable.CachedText360() + StringTable.CachedText371()] = "other";
        cloud[StringTable.CachedText360() + StringTable.CachedText384()] = StringTable.CachedText518();
        Assert.True(CloudSettingsSync.ApplyCloudChanges(cloud, local));
        // An out-of-range volume is clamped to 100, the string "yes" reads as true, and an unknown
        // talk mode becomes "always".
        Assert.Equal((100, true, "always", StringTable.CachedText518(), 12L), (local.SoundVolume, local.SoundsOn, local.TalkMode, local.RecordFormat, local.CloudStamp));
        // Applying the same document again changes nothing, because its stamp is no longer newer
        // than the local one.
        Assert.False(CloudSettingsSync.ApplyCloudChanges(cloud, local));
        // With sync turned off even a much newer stamp is ignored.
        local.CloudSync = false;
        cloud[StringTable.CachedText361()] = 99;
        Assert.False(CloudSettingsSync.ApplyCloudChanges(cloud, local));
    }

    [Fact]
    public void LocalizerFallsBackToKeysAndPicksPluralCategories()
    {
        var loc = new Localizer(StringTable.CachedText151());
        Assert.True(loc.GetCurrentLanguage().GetIsRightToLeft());
        // An unknown code falls back to the first entry of Languages instead of throwing.
        loc.SetLanguage("zz");
        Assert.Equal(Localizer.Languages[0], loc.GetCurrentLanguage());
        Assert.Equal("a 5 b", loc.Translate("a {0} b", 5));
        // A placeholder with no matching argument is left in the text as it stands.
        Assert.Equal("a {1}", loc.Translate("a {1}", 5));
        // An untranslated plural key comes back as the key with a suffix added.
        Assert.Equal("k" + StringTable.CachedText144(), loc.TranslatePlural("k", 3));
        // Language lookup ignores case.
        Assert.Equal(Localizer.Languages[2], Localizer.FindLanguage(StringTable.CachedText148().ToUpperInvariant()));
        Assert.Equal(StringTable.CachedText135(), Localizer.ResolveLanguageCode(CultureInfo.GetCultureInfo("de-DE")));

        string Category(string language, long count) => Localizer.GetPluralCategory(language, count);
        // Within one language, 21, 22 and 11 land in three different categories; 11 is not grouped
        // with 21 even though both end in 1.
        Assert.Equal(new[] { StringTable.CachedText161(), StringTable.CachedText162(), StringTable.CachedText163() },
            new[] { 21L, 22, 11 }.Select(n => Category(StringTable.CachedText147(), n)));
        Assert.Equal(StringTable.CachedText163(), Category(StringTable.CachedText150(), 21));
        // Five counts in one language cover five categories, so 105 and 111 are told apart by
        // their last two digits.
        Assert.Equal(new[] { StringTable.CachedText164(), StringTable.CachedText165(), StringTable.CachedText162(), StringTable.CachedText163(), StringTable.CachedText166() },
            new[] { 0L, 2, 105, 111, 100 }.Select(n => Category(StringTable.CachedText151(), n)));
        Assert.Equal(new[] { StringTable.CachedText162(), StringTable.CachedText166() }, new[] { 119L, 20 }.Select(n => Category(StringTable.CachedText148(), n)));
        Assert.Equal(StringTable.CachedText161(), Category(StringTable.CachedText140(), 0));
        Assert.Equal(StringTable.CachedText166(), Category(StringTable.CachedText156(), 1));
        // An unknown language still gets a category, and -1 and 0 fall into different ones.
        Assert.Equal(new[] { StringTable.CachedText161(), StringTable.CachedText166() }, new[] { -1L, 0 }.Select(n => Category("zz", n)));
    }

    /// <summary>
    /// A fresh message on each call, so edits made by one assert do not leak into the next.
    /// </summary>
    static DisplayMessage Message() => new DisplayMessage { From = "ann", Created = 1_700_000_000, Text = "hi" };

    [Fact]
    public void MessageFormatterBuildsLinesInOrder()
    {
        Assert.Equal(StringTable.CachedText3(), MessageFormatter.FormatClockTime(0));
        // The boolean changes the timestamp's form, so the same instant gives two different
        // strings.
        Assert.NotEqual(MessageFormatter.FormatTimestamp(1, true, TimeZoneInfo.Utc), MessageFormatter.FormatTimestamp(1, false, TimeZoneInfo.Utc));
        // 1023, 1024 and 1024 × 1024 bytes sit on the unit boundaries, so each picks a different
        // form.
        Assert.Equal(new[] { StringTable.CachedText495(), StringTable.CachedText496(), StringTable.CachedText497() },
            new long[] { 1023, 1024, 1024 * 1024 }.Select(n => MessageFormatter.FormatFileSize(n, Loc)));

        var m = Message();
        Assert.StartsWith(StringTable.CachedText504(), MessageFormatter.FormatNotice(m, Loc, false));
        m.FileId = 3;
        m.EditedAt = 5;
        m.Reactions.Add(new DisplayMessage.Reaction("up", 2, new List<string> { "a", "b" }));
        // File, edit and reaction notes come in that order, joined by the same separator.
        Assert.Equal(StringTable.CachedText505() + StringTable.CachedText425() + StringTable.CachedText506() + StringTable.CachedText425() + StringTable.CachedText509(),
            MessageFormatter.FormatNotice(m, Loc, false));
        m.Deleted = true;
        // Once a message is deleted, a single notice replaces all its other parts.
        Assert.Equal(StringTable.CachedText499(), MessageFormatter.FormatNotice(m, Loc, true));
        Assert.Equal(StringTable.CachedText690() + "up" + StringTable.CachedText691() + "a" + StringTable.CachedText425() + "b", MessageFormatter.FormatReactionUsers(m, Loc));
        // A message with no reactions gets a fixed text for its reaction users, while its reaction
        // summary is the same text the clock formatter gives for 0.
        Assert.Equal(StringTable.CachedText511(), MessageFormatter.FormatReactionUsers(Message(), Loc));
        Assert.Equal(StringTable.CachedText3(), MessageFormatter.FormatReactions(Message(), Loc));
        // Matching depends on the suffix the first string carries; the empty second argument does
        // not match by itself.
        Assert.True(MessageFormatter.MatchesGroup("x" + StringTable.CachedText512(), ""));
        Assert.False(MessageFormatter.MatchesGroup("x", ""));
    }

    [Fact]
    public void NotificationsFollowDndMuteAndQuiet()
    {
        var s = new AppSettings();
        string msg = StringTable.CachedText485(), typing = StringTable.CachedText59();
        // Each call changes one of the four flags or the trailing arguments. The expected payloads
        // show which cases drop every field, which keep only the middle one, and which fill all
        // three.
        Assert.Equal(new NotificationPayload(null, null, null), NotificationBuilder.BuildNotification(msg, "m", s, false, false, false, false, null, StringTable.CachedText490()));
        Assert.Equal(new NotificationPayload(StringTable.CachedText491(), "m", null), NotificationBuilder.BuildNotification(msg, "m", s, false, false, true, false));
        Assert.Equal(new NotificationPayload(null, null, null), NotificationBuilder.BuildNotification(msg, "m", s, false, true, false, false));
        Assert.Equal(new NotificationPayload(msg, "m", "m"), NotificationBuilder.BuildNotification(msg, "m", s, false, false, false, false));
        Assert.Equal(new NotificationPayload(msg, "m", null), NotificationBuilder.BuildNotification(msg, "m", s, false, false, false, true));
        Assert.Equal(new NotificationPayload(StringTable.CachedText483(), "m", null), NotificationBuilder.BuildNotification(StringTable.CachedText483(), "m", s, true, false, true, false));
        // Typing events stay silent until TypingSpoken is set, and then they fill only the middle
        // field.
        Assert.Equal(new NotificationPayload(null, null, null), NotificationBuilder.BuildNotification(typing, "m", s, false, false, true, false));
        s.TypingSpoken = true;
        Assert.Equal(new NotificationPayload(null, "m", null), NotificationBuilder.BuildNotification(typing, "m", s, false, false, true, false));
        // An unrecognized event kind produces a middle field only when the third flag is also set.
        Assert.Equal(new NotificationPayload(null, "m", null), NotificationBuilder.BuildNotification("other", "m", s, true, false, true, false));
        Assert.Equal(new NotificationPayload(null, null, null), NotificationBuilder.BuildNotification("other", "m", s, true, false, false, false));
    }

    [Fact]
    public void PricesAndTimeWindows()
    {
        // The four known currency codes are hidden lower-case strings, unreachable with the placeholder.
        Assert.StartsWith("XYZ" + StringTable.CachedText356(), PriceFormatter.Format(1999, "xyz"));
        // The time formats are hidden strings; with the placeholder nothing parses, so no window matches.
        Assert.Null(TimeWindow.ParseTimeOfDay("22:00"));
        Assert.False(TimeWindow.IsWithinWindow("22:00", "08:00", DateTime.Today.AddHours(23)));
    }

    [Fact]
    public void KeysParseNormalizeFormatAndMatch()
    {
        var f1 = StringTable.CachedText240() + "1";
        // With no input, parsing falls back to the single default key 120.
        Assert.Equal(new List<int> { 120 }, KeyCodes.ParseKeys(null));
        // Spaces around the separator are allowed, modifier names match in any case, modifiers
        // come first, and a key named twice is kept once.
        Assert.Equal(new List<int> { KeyCodes.Control, 112 }, KeyCodes.ParseKeys(f1 + " + " + StringTable.CachedText225().ToUpperInvariant() + "+" + f1));
        // Normalizing puts modifiers first, then ordinary keys, then mouse buttons, whatever the
        // input order.
        Assert.Equal(new List<int> { KeyCodes.LeftControl, KeyCodes.Alt, 65, KeyCodes.MiddleButton }, KeyCodes.NormalizeKeys(new[] { KeyCodes.MiddleButton, 65, KeyCodes.Alt, KeyCodes.LeftControl }));
        Assert.Equal(StringTable.CachedText225() + StringTable.CachedText284() + f1, KeyCodes.FormatKeys(new[] { 112, KeyCodes.Control }));
        // A code with no name is shown as a prefix followed by its number.
        Assert.Equal(StringTable.CachedText283() + "250", KeyCodes.FormatKeys(new[] { 250 }));
        Assert.Equal(new[] { "1", StringTable.CachedText286(), StringTable.CachedText307() }, new[] { 0x31, KeyCodes.Control, 0x61 }.Select(k => KeyCodes.KeyToName(k, Loc)));
        // Localizing a stored key string also reorders it so the modifier leads.
        Assert.Equal(StringTable.CachedText286() + StringTable.CachedText285() + f1, KeyCodes.LocalizeKeys(f1 + "+" + StringTable.CachedText225(), Loc));
        // A generic modifier matches when the predicate accepts one of its sided variants.
        Assert.True(KeyCodes.AllKeysMatch(new[] { KeyCodes.Control, 65 }, k => k is KeyCodes.RightControl or 65));
        Assert.False(KeyCodes.AllKeysMatch(new[] { KeyCodes.Control, 65 }, k => k == 65));
        // An empty key list never counts as a match.
        Assert.False(KeyCodes.AllKeysMatch(Array.Empty<int>(), k => true));
    }

    [Fact]
    public void ChordMatcherRecordsTheChordAfterRelease()
    {
        // Filtering keeps some codes and drops others in a set; the expected sets show which
        // survive, including the generic modifier when a sided one is present.
        Assert.Equal(new HashSet<int> { KeyCodes.LeftControl, 65 }, ChordMatcher.FilterChordKeys(new[] { 1, KeyCodes.Control, KeyCodes.LeftControl, 65 }));
        Assert.Equal(new HashSet<int> { KeyCodes.RightAlt }, ChordMatcher.FilterChordKeys(new[] { KeyCodes.RightAlt, KeyCodes.LeftControl }));
        var matcher = new ChordMatcher();
        // Keys already held before the first empty frame are ignored; recording starts only after
        // everything has been released once.
        Assert.False(matcher.TryMatch(new[] { 65 }));
        Assert.False(matcher.TryMatch(Array.Empty<int>()));
        Assert.False(matcher.TryMatch(new[] { KeyCodes.LeftControl }));
        Assert.False(matcher.TryMatch(new[] { KeyCodes.LeftControl, 65 }));
        Assert.False(matcher.TryMatch(new[] { 65 }));
        // The chord is reported only when all keys are released, and KeyText records the largest
        // set held (Control plus 65), not the last frame.
        Assert.True(matcher.TryMatch(Array.Empty<int>()));
        Assert.Equal(KeyCodes.FormatKeys(new[] { KeyCodes.LeftControl, 65 }), matcher.KeyText);
        var unbind = new ChordMatcher();
        unbind.TryMatch(Array.Empty<int>());
        // Recording a chord of Escape marks the binding as cleared instead of storing Escape.
        unbind.TryMatch(new[] { KeyCodes.Escape });
        Assert.True(unbind.TryMatch(Array.Empty<int>()));
        Assert.True(unbind.IsUnbound);
    }

    /// <summary>
    /// A playback snapshot with position at, the fixed values 200 and 42, a pause flag, and the
    /// track and revision both nested and at top level.
    /// </summary>
    static JsonObject Snapshot(string track, long at, long revision = 0, bool paused = false) => new JsonObject
    {
        [StringTable.CachedText339()] = at, [StringTable.CachedText340()] = 200, [StringTable.CachedText341()] = paused, [StringTable.CachedText342()] = 42,
        [StringTable.CachedText343()] = new JsonObject { [StringTable.CachedText14()] = track, [StringTable.CachedText344()] = revision },
        [StringTable.CachedText345()] = track, [StringTable.CachedText346()] = revision,
    };

    [Fact]
    public void ServerClockEstimatesAndTrackerDropsStaleItems()
    {
        var clock = new ServerClock();
        clock.ApplySnapshot(Snapshot("t", 5000, 3), 1000);
        // The snapshot at 5000 is received at 1000; at 3000 the estimate is 6800, which is 1800
        // past it after 2000 ms.
        Assert.Equal(("t", 3L, 6800L), (clock.TrackId, clock.Revision, clock.EstimatePosition(3000)));
        // The drift check allows a 2000 difference from the estimate of 6800: 8800 passes, 8801
        // fails.
        Assert.False(clock.IsDrifted(8800, 3000));
        Assert.True(clock.IsDrifted(8801, 3000));
        clock.ApplySnapshot(Snapshot("t", 5000, 3, true), 1000);
        // While paused the estimate is the snapshot's stored 42 and does not move with time.
        Assert.Equal(42, clock.EstimatePosition(3000));

        var tracker = new PlaybackTracker();
        Assert.True(tracker.TryUpdate(Snapshot("k", 0, 5), 0));
        // A lower revision for the same key is rejected as stale.
        Assert.False(tracker.TryUpdate(Snapshot("k", 0, 4), 0));
        Assert.True(tracker.TryUpdate(Snapshot("k", 0, 6), 0));
        tracker.Reset();
        Assert.Equal(StringTable.CachedText3(), tracker.Clock.TrackId);
        // Reset empties the clock's track, yet an unforced update at revision 7 is still rejected,
        // and it counts as the second duplicate after revision 4.
        Assert.False(tracker.TryUpdate(Snapshot("k", 0, 7), 0));
        Assert.Equal(2, tracker.DuplicateCount);
        // Forcing accepts an update the tracker would otherwise refuse.
        Assert.True(tracker.TryUpdate(Snapshot("k", 0, 7), 0, force: true));
        Assert.Equal("k", tracker.CurrentKey);
        // A snapshot with an empty track is accepted and leaves no current item.
        Assert.True(tracker.TryUpdate(Snapshot("", 0), 0));
        Assert.Null(tracker.CurrentItem);
    }

    [Fact]
    public void TrackQueueAppliesCommandsAndModelsReadJson()
    {
        var queue = new TrackQueue();
        queue.LoadCounts(new JsonObject { [StringTable.CachedText334()] = new JsonArray(new JsonObject { [StringTable.CachedText10()] = "a", [StringTable.CachedText333()] = 1, [StringTable.CachedText101()] = "Art" }) });
        queue.LoadQueue(new JsonObject { [StringTable.CachedText335()] = new JsonArray(new JsonObject { [StringTable.CachedText14()] = 5, [StringTable.CachedText10()] = "a", [StringTable.CachedText333()] = true }) });
        // Counts and queue load from separate documents; both write the artist map, and the later
        // count wins.
        Assert.Equal((1, "Art", 1), (queue.TotalCount, queue.ArtistByKey["a"], queue.Queue.Count));
        JsonObject Add(long ts) => new JsonObject { [StringTable.CachedText337()] = new JsonObject { [StringTable.CachedText14()] = ts, [StringTable.CachedText10()] = "a", [StringTable.CachedText329()] = "New" } };
        var added = queue.ApplyCommand(StringTable.CachedText336(), Add(7));
        Assert.True(added!.IsPending);
        // A new item goes to the front of the queue as pending, raises the key's pending count to
        // 2, and replaces the artist name.
        Assert.Equal((2, "New", added), (queue.PendingCounts["a"], queue.ArtistByKey["a"], queue.Queue[0]));
        // The same timestamp again is treated as a duplicate, and a zero timestamp is refused.
        Assert.Null(queue.ApplyCommand(StringTable.CachedText336(), Add(7)));
        Assert.Null(queue.ApplyCommand(StringTable.CachedText336(), Add(0)));
        queue.ApplyCommand(StringTable.CachedText338(), new JsonObject { [StringTable.CachedText10()] = "a", [StringTable.CachedText14()] = 6 });
        Assert.Equal(1, queue.TotalCount);
        // Clearing the pending items for "a" brings the total from 1 down to 0.
        queue.ClearPending("a", 100);
        Assert.Equal(0, queue.TotalCount);

        var options = ItemOptions.FromJson(new JsonObject { [StringTable.CachedText14()] = 9, [StringTable.CachedText421()] = "T", [StringTable.CachedText523()] = true, [StringTable.CachedText528()] = false });
        // A field missing from the JSON reads as false.
        Assert.Equal((9L, "T", true, false, false), (options.Revision, options.Title, options.IsPinned, options.IsActive, options.IsDraft));

        var manifest = PackageManifest.FromJson(new JsonObject
        {
            [StringTable.CachedText108()] = new JsonObject { [StringTable.CachedText109()] = "id", [StringTable.CachedText112()] = 10, [StringTable.CachedText113()] = new JsonArray(StringTable.CachedText646() + "x", "bad", null) },
            [StringTable.CachedText114()] = new JsonArray(new JsonObject { [StringTable.CachedText14()] = "a", [StringTable.CachedText53()] = StringTable.CachedText98(), [StringTable.CachedText106()] = new JsonArray(StringTable.CachedText647() + "u", "ftp") }, new JsonObject { [StringTable.CachedText14()] = "" }, null),
            [StringTable.CachedText115()] = new JsonArray(new JsonObject { [StringTable.CachedText101()] = "1" }, null),
        });
        // Categories and mirrors keep only strings with the expected prefix; a non-matching string
        // and null are dropped.
        Assert.Equal(("id", 10L), (manifest.Id, manifest.Size));
        Assert.Equal(new[] { StringTable.CachedText646() + "x" }, manifest.Categories);
        // Of three asset entries, only one survives, since the one with an empty name and the null
        // one are dropped.
        var asset = Assert.Single(manifest.Assets);
        Assert.Equal(("a", true), (asset.Name, asset.IsSupported));
        Assert.Equal(new[] { StringTable.CachedText647() + "u" }, asset.Mirrors);
        // A dependency with only one field set has the other two at the same default as the reset
        // track id, and the null entry is skipped.
        Assert.Equal((StringTable.CachedText3(), "1", StringTable.CachedText3()), Assert.Single(manifest.Dependencies));
    }
}

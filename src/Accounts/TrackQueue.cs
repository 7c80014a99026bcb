/*
 * Builds queue entries from server JSON and keeps a newest-first track list alongside per-key
 * pending counts and artist names. LoadCounts and LoadQueue replace state from a settings object,
 * and ApplyCommand then changes it step by step: one command inserts a new pending entry, another
 * clears pending entries for a key. PendingCounts, ArtistByKey and Queue are public shared state,
 * so counts and pending flags agree only while changes go through these methods.
 */
using System.Text.Json.Nodes;
using App.Text;

namespace Accounts;

/// <summary>One queued track entry as read from the server.</summary>
public sealed class TrackEntry
{
    public long Timestamp;
    public long Offset;
    public bool IsPending;

    /// <summary>
    /// Each field is read by key with the fallback given here (0, false or the shared default
    /// text), so the entry is fully populated even when keys are absent.
    /// </summary>
    public static TrackEntry FromJson(JsonNode n) => new()
    {
        Timestamp = JsonNodeExtensions.GetLong(n, StringTable.CachedText14(), 0L),
        Offset = JsonNodeExtensions.GetLong(n, StringTable.CachedText328(), 0L),
        TrackKey = JsonNodeExtensions.GetString(n, StringTable.CachedText10(), StringTable.CachedText3()),
        Artist = JsonNodeExtensions.GetString(n, StringTable.CachedText329(), StringTable.CachedText3()),
        Album = JsonNodeExtensions.GetString(n, StringTable.CachedText330(), StringTable.CachedText3()),
        Label = JsonNodeExtensions.GetString(n, StringTable.CachedText331(), StringTable.CachedText3()),
        Source = JsonNodeExtensions.GetString(n, StringTable.CachedText332(), StringTable.CachedText3()),
        IsPending = JsonNodeExtensions.GetBool(n, StringTable.CachedText333(), false),
    };

    public string TrackKey = StringTable.CachedText3();
    public string Artist = StringTable.CachedText3();
    public string Album = StringTable.CachedText3();
    public string Label = StringTable.CachedText3();
    public string Source = StringTable.CachedText3();
}

/// <summary>The track queue with its pending counts per track key.</summary>
public sealed class TrackQueue
{
    /// <summary>
    /// Recomputed on every access. A key whose count dropped to 0 stays in the dictionary but adds
    /// nothing.
    /// </summary>
    public int TotalCount => PendingCounts.Values.Sum();

    public void LoadCounts(JsonObject settings)
    {
        // Clearing makes this a full replacement, so keys missing from the new array lose their
        // counts. ArtistByKey is not cleared, so artist names for old keys persist.
        PendingCounts.Clear();
        foreach (var item in JsonNodeExtensions.GetArray(settings, StringTable.CachedText334()))
        {
            // If a key appears twice in the array, the later item overwrites both its count and
            // its artist.
            PendingCounts[JsonNodeExtensions.GetString(item, StringTable.CachedText10(), StringTable.CachedText3())] =
                JsonNodeExtensions.GetInt(item, StringTable.CachedText333(), 0);
            ArtistByKey[JsonNodeExtensions.GetString(item, StringTable.CachedText10(), StringTable.CachedText3())] =
                JsonNodeExtensions.GetString(item, StringTable.CachedText101(), StringTable.CachedText3());
        }
    }

    public void LoadQueue(JsonObject settings)
    {
        // Replaces the list reference. Pending flags set by earlier commands are lost, and
        // PendingCounts is not recomputed to match.
        Queue = JsonNodeExtensions.GetArray(settings, StringTable.CachedText335()).Select(TrackEntry.FromJson).ToList();
    }

    public TrackEntry? ApplyCommand(string command, JsonObject payload)
    {
        if (command == StringTable.CachedText336())
        {
            var candidate = TrackEntry.FromJson(JsonNodeExtensions.GetObject(payload, StringTable.CachedText337()));
            // The timestamp acts as the entry's identity. Zero, including a missing value, or a
            // timestamp already queued is ignored, so a replayed command does not count twice.
            if (candidate.Timestamp == 0 || Queue.Any(e => e.Timestamp == candidate.Timestamp))
            {
                return null;
            }
            // The entry goes to the front to keep newest first. Its key's count starts from 0 when
            // unseen, so a first request for a key gives 1.
            candidate.IsPending = true;
            Queue.Insert(0, candidate);
            PendingCounts[candidate.TrackKey] = PendingCounts.GetValueOrDefault(candidate.TrackKey) + 1;
            // An empty artist keeps any name already stored for the key.
            if (candidate.Artist.Length > 0)
            {
                ArtistByKey[candidate.TrackKey] = candidate.Artist;
            }
            return candidate;
        }
        // The clear command produces no new entry, so it returns null just as unknown commands do.
        if (command == StringTable.CachedText338())
        {
            ClearPending(
                JsonNodeExtensions.GetString(payload, StringTable.CachedText10(), StringTable.CachedText3()),
                JsonNodeExtensions.GetLong(payload, StringTable.CachedText14(), 0L));
        }
        return null;
    }

    public void ClearPending(string trackKey, long upTo)
    {
        var cleared = 0;
        foreach (var entry in Queue)
        {
            if (entry.TrackKey == trackKey && entry.Timestamp <= upTo && entry.IsPending)
            {
                entry.IsPending = false;
                cleared++;
            }
        }
        // Subtracts only the entries flipped in this call and floors at 0. For example, count 3
        // with 2 cleared gives 1, and count 1 with 2 cleared gives 0.
        PendingCounts[trackKey] = Math.Max(0, PendingCounts.GetValueOrDefault(trackKey) - cleared);
        // When no pending entry for the key remains, the count is forced to 0. This also drops a
        // count loaded by LoadCounts that had no matching pending entries in the list.
        if (Queue.All(e => e.TrackKey != trackKey || !e.IsPending))
        {
            PendingCounts[trackKey] = 0;
        }
    }

    public readonly Dictionary<string, int> PendingCounts = new();
    public readonly Dictionary<string, string> ArtistByKey = new();
    /// <summary>
    /// Index 0 holds the newest entry inserted by ApplyCommand.
    /// </summary>
    public List<TrackEntry> Queue = new();
}

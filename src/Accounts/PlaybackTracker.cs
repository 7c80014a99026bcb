/*
 * Keeps the current playback item and forwards each accepted update to its ServerClock, so
 * position estimates follow that item. While the static Enabled switch is on, TryUpdate rejects
 * two kinds of update and counts each in DuplicateCount: an unforced item whose key matches the
 * one Reset last ended, and a lower revision of the current key. Reset records the ending key, and
 * both Reset and a keyless update clear the clock's track and pause state.
 */
using System.Text.Json.Nodes;
using App.Text;

namespace Accounts;

/// <summary>
/// Tracks the current playback item and feeds its snapshot into the server clock, dropping repeated
/// or older updates of the same item.
/// </summary>
public sealed class PlaybackTracker
{
    public JsonObject? CurrentItem;
    public int DuplicateCount;

    public string CurrentKey
    {
        get
        {
            var key = CurrentItem == null
                ? null
                : JsonNodeExtensions.GetString(CurrentItem, StringTable.CachedText345(), StringTable.CachedText3());
            return key ?? StringTable.CachedText3();
        }
    }

    public bool TryUpdate(JsonObject item, long receivedAtMs, bool force = false)
    {
        var key = JsonNodeExtensions.GetString(item, StringTable.CachedText345(), StringTable.CachedText3());
        if (Enabled)
        {
            // Stops a just-ended item from coming back through a late update. Passing force skips
            // this check and, below, forgets the ended key, so later unforced updates of that key
            // also pass.
            if (key.Length > 0 && key == _lastEndedKey && !force)
            {
                DuplicateCount++;
                return false;
            }
            var revision = JsonNodeExtensions.GetLong(item, StringTable.CachedText346(), 0L);
            // A revision of 0 or less carries no ordering and passes this check. An equal revision
            // also passes.
            if (key.Length > 0 && key == CurrentKey && revision > 0 && revision < _lastRevision)
            {
                DuplicateCount++;
                return false;
            }
            if (force && key == _lastEndedKey)
            {
                _lastEndedKey = StringTable.CachedText3();
            }
            if (key.Length > 0)
            {
                // For the same key the highest revision seen is kept, so an accepted revision-0
                // update does not lower the bar. A new key starts from its own revision.
                _lastRevision = key == CurrentKey ? Math.Max(_lastRevision, revision) : revision;
            }
        }
        // An item without a key clears the current item and resets the clock instead of applying a
        // snapshot.
        CurrentItem = key.Length > 0 ? item : null;
        if (CurrentItem != null)
        {
            Clock.ApplySnapshot(CurrentItem, receivedAtMs);
        }
        else
        {
            Clock.TrackId = StringTable.CachedText3();
            Clock.IsPaused = false;
        }
        return true;
    }

    public void Reset()
    {
        if (Enabled && CurrentKey.Length > 0)
        {
            _lastEndedKey = CurrentKey;
        }
        CurrentItem = null;
        // Setting -1 lets any revision of the next item pass the ordering check.
        _lastRevision = -1;
        Clock.TrackId = StringTable.CachedText3();
        Clock.IsPaused = false;
    }

    public readonly ServerClock Clock = new();
    private string _lastEndedKey = StringTable.CachedText3();
    private long _lastRevision = -1;

    /// <summary>
    /// Set once by the static initializer from an environment variable, and shared by every
    /// tracker. It is on unless the variable equals one specific text.
    /// </summary>
    public static bool Enabled = Environment.GetEnvironmentVariable(StringTable.CachedText347()) != StringTable.CachedText120();
}

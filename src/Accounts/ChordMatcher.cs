/*
 * Records a key chord from repeated snapshots of held keys passed to TryMatch. It first waits for
 * a snapshot with no keys, then builds up the largest set of keys held at once. On the next empty
 * snapshot after keys were seen, it sets KeyText in FormatKeys form, or sets IsUnbound when the
 * chord was Escape alone. After either is set, every later call returns true without changing
 * anything.
 */
namespace Accounts;

public sealed class ChordMatcher
{
    /// <summary>
    /// Set at the first empty snapshot, so keys already held when recording starts are ignored
    /// until they are released.
    /// </summary>
    private bool armed;
    private bool sawKeys;
    private readonly HashSet<int> keyCombo = new();

    public string? KeyText { get; private set; }

    public bool IsUnbound { get; private set; }

    public bool IsBound => KeyText != null || IsUnbound;

    public static HashSet<int> FilterChordKeys(IEnumerable<int> pressedKeys)
    {
        // Only codes 3 through 254 are kept.
        var normalized = new HashSet<int>(pressedKeys.Where(k => k is > 2 and < 255));

        // Side-specific modifiers replace the generic one
        if (normalized.Contains(KeyCodes.LeftControl) || normalized.Contains(KeyCodes.RightControl))
        {
            normalized.Remove(KeyCodes.Control);
        }

        if (normalized.Contains(KeyCodes.LeftShift) || normalized.Contains(KeyCodes.RightShift))
        {
            normalized.Remove(KeyCodes.Shift);
        }

        if (normalized.Contains(KeyCodes.LeftAlt) || normalized.Contains(KeyCodes.RightAlt))
        {
            normalized.Remove(KeyCodes.Alt);
        }

        // When exactly RightAlt and LeftControl are held, LeftControl is dropped, so the chord is
        // RightAlt alone.
        if (normalized.Contains(KeyCodes.RightAlt) && normalized.Contains(KeyCodes.LeftControl) && normalized.Count == 2)
        {
            normalized.Remove(KeyCodes.LeftControl);
        }

        return normalized;
    }

    public bool TryMatch(IEnumerable<int> pressedKeys)
    {
        if (IsBound)
        {
            return true;
        }

        var pressedSet = FilterChordKeys(pressedKeys);
        if (!armed)
        {
            if (pressedSet.Count == 0)
            {
                armed = true;
            }

            return false;
        }

        if (pressedSet.Count > 0)
        {
            sawKeys = true;
            // A smaller set, such as while keys are released one at a time, leaves the combo
            // unchanged; a set of the same size or larger replaces the combo unless it contains
            // all of it, in which case it is merged in.
            if (pressedSet.Count >= keyCombo.Count)
            {
                if (!pressedSet.IsSupersetOf(keyCombo))
                {
                    keyCombo.Clear();
                }

                keyCombo.UnionWith(pressedSet);
            }

            return false;
        }

        // An empty snapshot before any keys were seen keeps waiting.
        if (!sawKeys)
        {
            return false;
        }

        if (keyCombo.Count == 1 && keyCombo.Contains(KeyCodes.Escape))
        {
            IsUnbound = true;
        }
        else
        {
            KeyText = KeyCodes.FormatKeys(keyCombo);
        }

        return true;
    }
}

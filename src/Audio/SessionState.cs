/*
 * Holds the mutable running state of one session: position, length, generation, a completion flag,
 * a nullable connection, three text fields, and id collections keyed by long.
 */
using App.Text;

namespace Audio;

public sealed class SessionState
{
    public long Position;
    public long Length;
    public VoiceConnection? Connection;
    public bool IsComplete;
    public long Generation;

    /// <summary>
    /// Evaluated on every read, so it follows later changes to Prefix. Without a StringComparison
    /// argument, StartsWith compares by the current culture.
    /// </summary>
    public bool HasPrefix => Prefix.StartsWith(StringTable.CachedText540());

    public string Prefix = StringTable.CachedText3();
    public string Path = StringTable.CachedText3();
    public string Suffix = StringTable.CachedText541();
    /// <summary>
    /// The readonly collections can't be replaced, but anyone holding this state can change their
    /// contents.
    /// </summary>
    public readonly Dictionary<long, ItemOptions> Settings = new Dictionary<long, ItemOptions>();
    public readonly List<long> Ids = new List<long>();
    public readonly HashSet<long> SeenIds = new HashSet<long>();
    public readonly Dictionary<long, long> Mapping = new Dictionary<long, long>();
}

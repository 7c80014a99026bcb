/*
 * Describes this client to the realtime server: an identifier, a label and named attribute lists,
 * which RealtimeClient sends with its handshake.
 */
namespace Audio;

public sealed class ConnectionProfile
{
    private readonly string identifier;
    private readonly string label;
    private readonly Dictionary<string, List<string>> attributes;

    public ConnectionProfile(string identifier, string label, Dictionary<string, List<string>>? attributes = null)
    {
        this.identifier = identifier;
        this.label = label;
        this.attributes = attributes ?? new Dictionary<string, List<string>>();
    }

    public string GetIdentifier() => identifier;

    public string GetLabel() => label;

    public Dictionary<string, List<string>> GetAttributes() => attributes;
}

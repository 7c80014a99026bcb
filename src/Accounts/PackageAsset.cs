/*
 * Builds one asset record from a JSON node and tells whether its kind is one of three accepted
 * values. FromJson gives each GetString call the same third argument that the matching field is
 * initialized with, so parsed assets and freshly constructed ones start from matching values.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Accounts;

public sealed class PackageAsset
{
    public string Name = App.Text.StringTable.CachedText3();

    public string Version = App.Text.StringTable.CachedText3();

    /// <summary>
    /// Its initial value CachedText102 differs from the other strings' CachedText3, and FromJson
    /// also passes it as the third argument when reading Kind.
    /// </summary>
    public string Kind = App.Text.StringTable.CachedText102();

    public string Executable = App.Text.StringTable.CachedText3();

    public string Target = App.Text.StringTable.CachedText3();

    public string Checksum = App.Text.StringTable.CachedText3();

    public string Path = App.Text.StringTable.CachedText3();

    public string[] Mirrors = [];

    public string[] Subfolders = [];

    /// <summary>
    /// True only when Kind equals one of three fixed texts; string == is ordinal and
    /// case-sensitive, so a Kind that differs only in letter case yields false.
    /// </summary>
    public bool IsSupported => Kind == App.Text.StringTable.CachedText98() || Kind == App.Text.StringTable.CachedText99() || Kind == App.Text.StringTable.CachedText100();

    /// <summary>
    /// Null array items become CachedText3 before filtering. Mirrors keeps only entries starting
    /// with CachedText646 or CachedText647, in source order, while Subfolders drops only zero-length
    /// entries whatever their start.
    /// </summary>
    public static PackageAsset FromJson(JsonNode node)
    {
        return new PackageAsset
        {
            Name = JsonNodeExtensions.GetString(node, App.Text.StringTable.CachedText14(),App.Text.StringTable.CachedText3()),
            Version = JsonNodeExtensions.GetString(node, App.Text.StringTable.CachedText101(), App.Text.StringTable.CachedText3()),
            Kind = JsonNodeExtensions.GetString(node, App.Text.StringTable.CachedText53(), App.Text.StringTable.CachedText102()),
            Executable = JsonNodeExtensions.GetString(node, App.Text.StringTable.CachedText103(), App.Text.StringTable.CachedText3()),
            Target = JsonNodeExtensions.GetString(node, App.Text.StringTable.CachedText104(), App.Text.StringTable.CachedText3()),
            Checksum = JsonNodeExtensions.GetString(node, App.Text.StringTable.CachedText105(), App.Text.StringTable.CachedText3()),
            Path = JsonNodeExtensions.GetString(node, App.Text.StringTable.CachedText36(), App.Text.StringTable.CachedText3()),
            Mirrors = JsonNodeExtensions.GetArray(node, App.Text.StringTable.CachedText106()).Select((JsonNode item) => (string)item ?? App.Text.StringTable.CachedText3()).Where((string text) => text.StartsWith(App.Text.StringTable.CachedText646()) || text.StartsWith(App.Text.StringTable.CachedText647())).ToArray(),
            Subfolders = JsonNodeExtensions.GetArray(node, App.Text.StringTable.CachedText107()).Select((JsonNode item) => (string)item ?? App.Text.StringTable.CachedText3()).Where((string text) => text.Length > 0).ToArray()
        };
    }
}

/*
 * Turns a JSON root into a package manifest. Identity, owner, channel, size and categories come
 * from a nested object, while assets and dependencies come from two arrays on the root. Each asset
 * node goes through PackageAsset.FromJson, and dependencies stay unnamed triples in JSON order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Accounts;

public sealed class PackageManifest
{
    public string Id = App.Text.StringTable.CachedText3();

    public string Owner = App.Text.StringTable.CachedText3();

    public string Channel = App.Text.StringTable.CachedText3();

    public long Size = -1L;

    public string[] Categories = [];

    public List<PackageAsset> Assets = [];

    /// <summary>
    /// Items are read under the keys PackageAsset uses for Name, Version and Checksum, in that
    /// tuple order.
    /// </summary>
    public List<(string, string, string)> Dependencies = [];

    public static PackageManifest FromJson(JsonObject root)
    {
        JsonObject info = JsonNodeExtensions.GetObject(root, App.Text.StringTable.CachedText108());
        // Categories use the same two-prefix filter as PackageAsset.Mirrors, with null items
        // replaced by CachedText3 first.
        PackageManifest manifest = new PackageManifest
        {
            Id = JsonNodeExtensions.GetString(info, App.Text.StringTable.CachedText109(), App.Text.StringTable.CachedText3()),
            Owner = JsonNodeExtensions.GetString(info, App.Text.StringTable.CachedText110(), App.Text.StringTable.CachedText3()),
            Channel = JsonNodeExtensions.GetString(info, App.Text.StringTable.CachedText111(), App.Text.StringTable.CachedText3()),
            Size = JsonNodeExtensions.GetLong(info, App.Text.StringTable.CachedText112(), -1L),
            Categories = JsonNodeExtensions.GetArray(info, App.Text.StringTable.CachedText113()).Select((JsonNode item) => (string)item ?? App.Text.StringTable.CachedText3()).Where((string text) => text.StartsWith(App.Text.StringTable.CachedText646()) || text.StartsWith(App.Text.StringTable.CachedText647())).ToArray()
        };
        foreach (JsonNode assetNode in JsonNodeExtensions.GetArray(root, App.Text.StringTable.CachedText114()))
        {
            // Skips null nodes and nodes whose CachedText14 value has zero length; PackageAsset
            // reads Name from that same key, so every kept asset has a non-empty Name.
            if (assetNode != null && JsonNodeExtensions.GetString(assetNode, App.Text.StringTable.CachedText14(), App.Text.StringTable.CachedText3()).Length > 0)
            {
                manifest.Assets.Add(PackageAsset.FromJson(assetNode));
            }
        }

        foreach (JsonNode dependencyNode in JsonNodeExtensions.GetArray(root, App.Text.StringTable.CachedText115()))
        {
            // Only null entries are skipped here; unlike assets, a dependency with an empty name
            // is still added.
            if (dependencyNode != null)
            {
                manifest.Dependencies.Add((JsonNodeExtensions.GetString(dependencyNode, App.Text.StringTable.CachedText14(), App.Text.StringTable.CachedText3()),JsonNodeExtensions.GetString(dependencyNode, App.Text.StringTable.CachedText101(), App.Text.StringTable.CachedText3()),JsonNodeExtensions.GetString(dependencyNode, App.Text.StringTable.CachedText105(), App.Text.StringTable.CachedText3())));
            }
        }

        return manifest;
    }
}

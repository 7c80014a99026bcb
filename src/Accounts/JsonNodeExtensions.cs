/*
 * Reads typed values from JSON nodes and returns a caller-given default instead of throwing when
 * the key is missing, the value has the wrong type or the node is not an object. In those cases
 * GetObject returns null and GetArray returns an empty array. CreateObject builds an object from
 * key and node pairs.
 */
using System.Text.Json.Nodes;

namespace Accounts;

public static class JsonNodeExtensions
{
    public static string GetString(this JsonNode node, string key, string defaultValue = "")
    {
        try
        {
            // The string indexer throws InvalidOperationException when node is not a JsonObject,
            // and the catch turns that into the default; a JSON number fails TryGetValue and also
            // gives the default.
            return (node?[key] as JsonValue)?.TryGetValue(out string val) == true ? val : defaultValue;
        }
        catch (System.InvalidOperationException)
        {
            return defaultValue;
        }
    }

    public static long GetLong(this JsonNode node, string key, long defaultValue = 0L)
    {
        try
        {
            if ((node?[key] as JsonValue) is not JsonValue vl) return defaultValue;
            // The types are tried in order, so a fractional number such as 3.7 fails the integer
            // reads and is truncated to 3 through double.
            if (vl.TryGetValue(out long lv)) return lv;
            if (vl.TryGetValue(out int iv)) return iv;
            if (vl.TryGetValue(out double dv)) return (long)dv;
            if (vl.TryGetValue(out decimal mv)) return (long)mv;
            if (vl.TryGetValue(out uint uv)) return uv;

            return defaultValue;
        }
        catch (System.InvalidOperationException)
        {
            return defaultValue;
        }
    }

    public static int GetInt(this JsonNode node, string key, int defaultValue = 0) => (int)node.GetLong(key, defaultValue);

    public static bool GetBool(this JsonNode node, string key, bool defaultValue = false)
    {
        try
        {
            return (node?[key] as JsonValue)?.TryGetValue(out bool val) == true ? val : defaultValue;
        }
        catch (System.InvalidOperationException)
        {
            return defaultValue;
        }
    }

    public static JsonObject? GetObject(this JsonNode? node, string key)
    {
        try
        {
            return node?[key] as JsonObject;
        }
        catch (System.InvalidOperationException)
        {
            return null;
        }
    }

    public static JsonArray GetArray(this JsonNode node, string key)
    {
        try
        {
            // The empty array is new and not attached to node, so items added to it are not stored
            // there.
            return (node?[key] as JsonArray) ?? new JsonArray();
        }
        catch (System.InvalidOperationException)
        {
            return new JsonArray();
        }
    }

    public static bool HasValue(this JsonNode node, string key)
    {
        try
        {
            var o = node as JsonObject;
            // A key that is present but holds a JSON null counts as having no value.
            return o is not null && o.ContainsKey(key) && o[key] is not null;
        }
        catch (System.InvalidOperationException)
        {
            return false;
        }
    }

    public static JsonObject CreateObject(params (string, JsonNode)[] kv)
    {
        var obj = new JsonObject();
        // A repeated key overwrites the earlier one, and a node that already belongs to another
        // parent makes the assignment throw InvalidOperationException.
        foreach (var p in kv) obj[p.Item1] = p.Item2;
        return obj;
    }
}

/*
 * Turns realtime frames into JSON text and back. A request frame holds its method under the type
 * key, its id and, when given, its data object.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using App.Text;

namespace Audio;

public static class MessageCodec
{
    public static string Encode(string method, int id, JsonObject? data)
    {
        var frame = new JsonObject { [StringTable.CachedText413()] = method, [StringTable.CachedText699()] = id };
        if (data != null)
        {
            frame[StringTable.CachedText414()] = data;
        }
        return frame.ToJsonString();
    }

    /// <summary>Returns null for text that is not a JSON object.</summary>
    public static JsonObject? Parse(string text)
    {
        try
        {
            return JsonNode.Parse(text) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

using System.Text.Json.Serialization;

namespace Solronia.Core;

// Source-generated serializer context.
[JsonSourceGenerationOptions(
    WriteIndented = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.Never)]
[JsonSerializable(typeof(AppSettings))]
[JsonSerializable(typeof(InstallMarker))]
[JsonSerializable(typeof(Dictionary<string, string>))]
public partial class SolroniaJson : JsonSerializerContext { }

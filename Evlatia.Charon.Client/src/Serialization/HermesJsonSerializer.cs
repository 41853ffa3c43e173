using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evlatia.Charon.Client.Serialization;

/// <summary>
/// The JSON rules of the Hermes wire: camelCase names and enums written as strings.
/// </summary>
public sealed class HermesJsonSerializer
{
    public JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    public T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
}

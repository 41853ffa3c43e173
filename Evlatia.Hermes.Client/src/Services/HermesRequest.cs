using System.Text.Json.Serialization;

namespace Evlatia.Hermes.Client.Services;

/// <summary>
/// A request frame: <c>{"id", "method", "params"}</c>.
/// </summary>
internal sealed record HermesRequest(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("method")] string Method,
    [property: JsonPropertyName("params")] object? Params);

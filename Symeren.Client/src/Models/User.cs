using System.Text.Json.Serialization;

namespace Symeren.Client.Models;

/// <summary>
/// A user of the sign-in service; Id is the token's subject. Explicit names pin the JSON keys to
/// lowercase, whatever naming policy applies.
/// </summary>
public record User([property: JsonPropertyName("id")] string Id, [property: JsonPropertyName("name")] string Name);

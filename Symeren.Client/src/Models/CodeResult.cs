/*
 * Record pairing a User with a Jwt string, which System.Text.Json reads from the keys "user" and
 * "jwt".
 */
using System.Text.Json.Serialization;

namespace Symeren.Client.Models;

public record CodeResult([property: JsonPropertyName("user")] User User, [property: JsonPropertyName("jwt")] string Jwt);  

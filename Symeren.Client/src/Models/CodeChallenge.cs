/*
 * Record of a nonce and a message, which System.Text.Json maps to the lowercase keys "nonce" and
 * "message".
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace Symeren.Client.Models;

public record CodeChallenge([property: JsonPropertyName("nonce")] string Nonce,[property: JsonPropertyName("message")] string Message);

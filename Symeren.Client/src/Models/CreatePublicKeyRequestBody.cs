/*
 * Immutable record holding a public key string and its name, with value-based equality.
 */
namespace Symeren.Client.Models;

public record CreatePublicKeyRequestBody(string PublicKey, string Name);

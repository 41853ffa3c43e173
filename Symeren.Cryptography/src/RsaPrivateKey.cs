/*
 * Holds the private key text exactly as given, without parsing it.
 */
namespace Symeren.Cryptography;

public sealed record RsaPrivateKey(string Content) : PrivateKey;

/*
 * Holds the ssh-rsa public key line as given; parsed later by the backend.
 */
namespace Symeren.Cryptography;

public sealed record RsaPublicKey(string Content) : PublicKey;

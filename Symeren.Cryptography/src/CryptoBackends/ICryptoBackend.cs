/*
 * Contract that each key-specific backend implements for fingerprinting, signing and verifying
 * messages.
 */
namespace Symeren.Cryptography.CryptoBackends;

internal interface ICryptoBackend
{
    string Fingerprint { get; }
    bool AllowsSigning { get; }
    byte[] Sign(byte[] message);
    bool Verify(byte[] message, byte[] signature);
}

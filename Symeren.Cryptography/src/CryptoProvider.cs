/*
 * Public entry point that picks a backend from the concrete Key type at construction and forwards
 * signing and verification to it. Sign checks AllowsSigning first, so a public key fails with a
 * clear error before the backend is reached.
 */
using Symeren.Cryptography.CryptoBackends;

namespace Symeren.Cryptography;

public class CryptoProvider
{
    private readonly ICryptoBackend _cryptoBackend;

    /// <summary>
    /// Lazily cached fingerprint; an empty value counts as unset and is fetched again.
    /// </summary>
    private string? fingerprint;

    public string Fingerprint
    {
        get
        {
            if (string.IsNullOrEmpty(fingerprint))
            {
                fingerprint = _cryptoBackend.Fingerprint;
            }

            return fingerprint;
        }
    }

    /// <summary>
    /// Any Key other than the two RSA records, including null, reaches the discard arm and throws
    /// NotSupportedException.
    /// </summary>
    private static ICryptoBackend LoadBackendFromKey(Key key)
    {
        return key switch
        {
            RsaPrivateKey privateKey => new RsaPrivateKeyBackend(privateKey),
            RsaPublicKey publicKey => new RsaPublicKeyBackend(publicKey),
            _ => throw new NotSupportedException("Unsupported key type")
        };
    }

    public CryptoProvider(Key key)
    {
        _cryptoBackend = LoadBackendFromKey(key);
    }

    public byte[] Sign(byte[] message)
    {
        if (!_cryptoBackend.AllowsSigning)
        {
            throw new NotSupportedException("Loaded key does not support signing");
        }

        return _cryptoBackend.Sign(message);
    }

    public bool Verify(byte[] message, byte[] signature) => _cryptoBackend.Verify(message, signature);
}

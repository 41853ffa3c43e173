/*
 * Lazily loads the user's RSA key pair through KeyProviderHelper and caches each key in a static
 * field, along with a CryptoProvider built from the private key. Reading CryptoProvider first also
 * loads the private key, while the public key loads only when PublicKey is read.
 */
using Symeren.Cryptography;

namespace Symeren.Client.Helpers;

internal static class CryptoHelper
{
    private static CryptoProvider? _cryptoProvider;
    private static RsaPublicKey? _publicKey;
    private static RsaPrivateKey? _privateKey;

    public static CryptoProvider CryptoProvider
    {
        get
        {
            if (_cryptoProvider is not null)
            {
                return _cryptoProvider;
            }

            // If loading throws, nothing is cached and the next read tries again.
            _cryptoProvider = new CryptoProvider(PrivateKey);
            return _cryptoProvider;
        }
    }

    public static RsaPublicKey PublicKey
    {
        get
        {
            if (_publicKey is not null)
            {
                return _publicKey;
            }
            
            _publicKey = KeyProviderHelper.GetPublicKey();
            return _publicKey;
        }
    }

    public static RsaPrivateKey PrivateKey
    {
        get
        {
            if (_privateKey is not null)
            {
                return _privateKey;
            }

            _privateKey = KeyProviderHelper.GetPrivateKey();
            return _privateKey;
        }
    }
}

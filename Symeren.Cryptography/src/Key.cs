/*
 * Factory for key records: text is classified by KeyIdentityHelper and stored unchanged in the
 * matching RSA record. The key material itself is parsed only later, when a CryptoProvider builds
 * its backend, so malformed keys can fail there.
 */
using Symeren.Cryptography.Helpers;

namespace Symeren.Cryptography;

public abstract record Key
{
    public static Key CreateFromFile(string filePath)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException($"Could not find file '{filePath}'");
        }

        var content = File.ReadAllText(filePath);

        return CreateFromString(content);
    }

    public static Key CreateFromString(string key)
    {
        var identity = KeyIdentityHelper.ParseKeyIdentity(key);
        return identity switch
        {
            (Role: Role.Public, Algorithm: Algorithm.Rsa) => new RsaPublicKey(key),
            (Role: Role.Private, Algorithm: Algorithm.Rsa) => new RsaPrivateKey(key),
            _ => throw new NotSupportedException($"Unknown public key type")
        };
    }
}

/*
 * Wraps an RSA private key for both signing and verifying; the constructor parses the key text
 * once into a .NET RSA object that every member then reuses.
 */
using Symeren.Cryptography.Helpers;
using System.Security.Cryptography;

namespace Symeren.Cryptography.CryptoBackends;

internal class RsaPrivateKeyBackend : ICryptoBackend
{
    private readonly RSA _rsa;

    public RsaPrivateKeyBackend(RsaPrivateKey privateKey)
    {
        _rsa = RSA.Create();
        _rsa.ImportParameters(KeyUtility.ParseRsaPrivateParameters(privateKey.Content));
    }

    public string Fingerprint
    {
        get => RsaFingerprintHelper.GetFingerprintBase64(_rsa);
    }

    public bool AllowsSigning => true;

    /// <summary>
    /// Hashes the message with SHA-256 and signs the digest with PKCS#1 v1.5 padding, so Verify on
    /// either backend holding the same key accepts the result.
    /// </summary>
    public byte[] Sign(byte[] message)
    {
        var data = SHA256.HashData(message);

        var signer = new RSAPKCS1SignatureFormatter(_rsa);

        signer.SetHashAlgorithm("SHA256");

        return signer.CreateSignature(data);
    }

    public bool Verify(byte[] message, byte[] signature)
    {
        var data = SHA256.HashData(message);

        var deformatter = new RSAPKCS1SignatureDeformatter(_rsa);

        deformatter.SetHashAlgorithm("SHA256");

        return deformatter.VerifySignature(data, signature);
    }
}

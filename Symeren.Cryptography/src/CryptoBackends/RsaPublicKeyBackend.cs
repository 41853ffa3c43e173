/*
 * Verify-only counterpart of the private-key backend, built from a single-line ssh-rsa public key;
 * AllowsSigning is false and Sign always throws.
 */
using System.Security.Cryptography;
using Symeren.Cryptography.Helpers;

namespace Symeren.Cryptography.CryptoBackends;

public class RsaPublicKeyBackend : ICryptoBackend
{
    private readonly RSA _rsa;

    public RsaPublicKeyBackend(RsaPublicKey publicKey)
    {
        _rsa = RSA.Create();
        _rsa.ImportParameters(KeyUtility.ParseRsaPublicParametersFromOpenSsh(publicKey.Content));
    }

    public string Fingerprint => RsaFingerprintHelper.GetFingerprintBase64(_rsa);

    public bool AllowsSigning => false;

    public byte[] Sign(byte[] message)
    {
        throw new NotSupportedException("Cannot sign data with a rsa public key");
    }

    /// <summary>
    /// Uses the same SHA-256 and PKCS#1 v1.5 scheme as the private backend, so signatures made
    /// there check here; a mismatch returns false.
    /// </summary>
    public bool Verify(byte[] message, byte[] signature)
    {
        var data = SHA256.HashData(message);

        var verifier = new RSAPKCS1SignatureDeformatter(_rsa);

        verifier.SetHashAlgorithm("SHA256");

        return verifier.VerifySignature(data, signature);
    }
}

/*
 * Fingerprints an RSA key as the Base64 SHA-256 of its DER SubjectPublicKeyInfo, so a private key
 * and its public half give the same value.
 */
namespace Symeren.Cryptography.Helpers;

using System;
using System.Security.Cryptography;

internal static class RsaFingerprintHelper
{
    internal static string GetFingerprintBase64(RSA rsa)
    {
        var bytes = GetFingerprintBytes(rsa);
        return Convert.ToBase64String(bytes);
    }

    private static byte[] GetFingerprintBytes(RSA rsa)
    {
        var publicKeyBytes = rsa.ExportSubjectPublicKeyInfo();
        return SHA256.HashData(publicKeyBytes);
    }
}

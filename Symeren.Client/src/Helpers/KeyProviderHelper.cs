/*
 * Locates the RSA key pair under the .ssh folder of the user profile and loads each file through
 * Key.CreateFromFile, casting the result to the requested key type. Both loaders first check that
 * both files exist, so a missing public key also blocks loading the private key, and the reverse.
 */
using System.IO;
using Symeren.Cryptography;

namespace Symeren.Client.Helpers;

internal static class KeyProviderHelper
{
    private static readonly string SshFolder =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");
    
    private static readonly string PrivateKeyFileName =  Path.Combine(SshFolder, "diocane");
    private static readonly string PublicKeyFileName = Path.Combine(SshFolder, "diocane.pub");

    public static RsaPublicKey GetPublicKey()
    {
        EnsureKeysExist();
        return (RsaPublicKey)Key.CreateFromFile(PublicKeyFileName);
    }
    
    public static RsaPrivateKey GetPrivateKey()
    {
        EnsureKeysExist();
        return (RsaPrivateKey)Key.CreateFromFile(PrivateKeyFileName);
    }

    private static void EnsureKeysExist()
    {
        bool publicKeyExists = File.Exists(PublicKeyFileName);
        bool privateKeyExists = File.Exists(PrivateKeyFileName);

        // Only the presence of the files is checked here; reading and parsing their content happen
        // in Key.CreateFromFile.
        if (!privateKeyExists || !publicKeyExists)
        {
            throw new KeyMissingException(
                $"Private and/or Public keys are missing. Ensure to create a RSA (openssh formatted) keypair located in '{PrivateKeyFileName}' and '{PublicKeyFileName}' for private and public key respectively.");
        }
    }
}

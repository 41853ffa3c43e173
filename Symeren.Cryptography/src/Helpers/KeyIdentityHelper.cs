/*
 * Classifies key text by role and algorithm without fully parsing it. A BEGIN ... PRIVATE KEY
 * header marks a private key, whose decoded body is searched for the ssh-rsa name; any other text
 * is taken as a public key line whose first space-separated word names the algorithm.
 */
using System.Text.RegularExpressions;
using System.Text;

namespace Symeren.Cryptography.Helpers;

internal static partial class KeyIdentityHelper
{
    [GeneratedRegex(@"-----BEGIN (.*) (PRIVATE KEY)-----", RegexOptions.IgnoreCase)]
    private static partial Regex PrivateKeyHeaderRegex();

    internal static KeyIdentity ParseKeyIdentity(string key)
    {
        var hasBeginPrivateKeyHeader = HasBeginPrivateKeyHeader(key);

        var algorithm = hasBeginPrivateKeyHeader
            ? IdentifyPrivateKeyAlgorithm(key)
            : IdentifyPublicKeyAlgorithm(key);

        return new KeyIdentity((hasBeginPrivateKeyHeader ? Role.Private : Role.Public), algorithm);
    }

    private static Algorithm IdentifyPublicKeyAlgorithm(string key)
    {
        // For "ssh-rsa AAAA... comment" the first part is "ssh-rsa", compared in lower case; text
        // without spaces yields the whole string.
        var keyParts = key.Trim().Split(' ');
        var algorithm = keyParts.First().ToLower();
        
        return algorithm switch {
            "ssh-rsa" => Algorithm.Rsa,
            _ => throw new NotSupportedException("algorithm not supported")
        };
    }

    private static Algorithm IdentifyPrivateKeyAlgorithm(string key)
    {
        var lines = key.Trim().ReplaceLineEndings("\n").Split('\n');
        // Drops the BEGIN and END lines and decodes the rest as Base64; a body that is not valid
        // Base64 throws FormatException.
        var content = lines[1..^1];
        var base64EncodedContent = string.Join("", content);
        var contentBytes = Convert.FromBase64String(base64EncodedContent);
        var decoded = Encoding.ASCII.GetString(contentBytes);

        if (decoded.Contains("ssh-rsa", StringComparison.CurrentCultureIgnoreCase))
        {
            return Algorithm.Rsa;
        }

        throw new NotImplementedException("algorithm not supported");
    }

    private static bool HasBeginPrivateKeyHeader(string key)
    {
        return PrivateKeyHeaderRegex().IsMatch(key);
    }
}

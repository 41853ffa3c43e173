/*
 * Turns OpenSSH key text into .NET RSAParameters. Private keys are unwrapped from their PEM armour
 * and parsed by BouncyCastle; public keys are decoded by hand from the Base64 blob of an ssh-rsa
 * line, read as length-prefixed fields.
 */
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Utilities;
using Org.BouncyCastle.Security;

namespace Symeren.Cryptography.Helpers;

internal static class KeyUtility
{
    internal static RSAParameters ParseRsaPrivateParameters(string content)
    {
        var parsedKey = OpenSshPrivateKeyUtilities.ParsePrivateKeyBlob(ExtractPemPayload(content));

        if (parsedKey is not RsaPrivateCrtKeyParameters rsaCrtParams)
        {
            throw new ArgumentException("Not an RSA OpenSSH private key");
        }

        return DotNetUtilities.ToRSAParameters(rsaCrtParams);
    }

    internal static RSAParameters ParseRsaPublicParametersFromOpenSsh(string content)
    {
        var parts = content.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        if (parts.Length < 2 || parts[0] != "ssh-rsa")
            throw new ArgumentException("Not an ssh-rsa public key");

        // The blob repeats the algorithm name, then holds the exponent e and the modulus n, each
        // as a 4-byte big-endian length followed by that many bytes.
        var blob = Convert.FromBase64String(parts[1]);

        int offset = 0;
        string type = Encoding.ASCII.GetString(ReadBytes(blob, ref offset));

        if (type != "ssh-rsa")
            throw new ArgumentException("Unexpected SSH algorithm");

        byte[] eBytes = ReadBytes(blob, ref offset);
        byte[] nBytes = ReadBytes(blob, ref offset);

        // Sign value 1 makes both numbers positive, so a leading zero byte in a field does not
        // change them.
        var e = new Org.BouncyCastle.Math.BigInteger(1, eBytes);
        var n = new Org.BouncyCastle.Math.BigInteger(1, nBytes);

        return DotNetUtilities.ToRSAParameters(new RsaKeyParameters(false, n, e));
    }

    /// <summary>
    /// Reads four bytes big-endian: 00 00 00 07 gives 7, the length of "ssh-rsa".
    /// </summary>
    static uint ReadUInt32(ReadOnlySpan<byte> data, ref int offset)
    {
        var value =
            (data[offset] << 24) |
            (data[offset + 1] << 16) |
            (data[offset + 2] << 8) |
            data[offset + 3];
        offset += 4;
        return (uint)value;
    }

    /// <summary>
    /// Returns the next length-prefixed field and moves offset past it; a length running beyond the
    /// data throws.
    /// </summary>
    static byte[] ReadBytes(ReadOnlySpan<byte> data, ref int offset)
    {
        var length = (int)ReadUInt32(data, ref offset);
        var result = data.Slice(offset, length).ToArray();
        offset += length;
        return result;
    }

    static byte[] ExtractPemPayload(string pem)
    {
        var lines = pem.Trim().ReplaceLineEndings("\n").Split('\n');

        var content = lines[1..^1];

        var base64EncodedContent = string.Join("", content);

        return Convert.FromBase64String(base64EncodedContent);
    }
}

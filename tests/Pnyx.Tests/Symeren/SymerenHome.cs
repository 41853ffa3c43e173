using System.Buffers.Binary;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Symeren.Client;
using SymerenServer;
using Xunit;

[assembly: AssemblyFixture(typeof(Pnyx.Tests.Symeren.SymerenHome))]

namespace Pnyx.Tests.Symeren;

/// <summary>
/// Points HOME, for the whole test run, at a temporary folder whose .ssh holds a generated key pair,
/// before any test runs: the sign-in library reads ~/.ssh/diocane(.pub) and keeps the key for the
/// process. Its first sign-in runs here while the folder has no keys; the outcome is kept.
/// </summary>
public sealed class SymerenHome : IAsyncLifetime
{
    private readonly string _home = Directory.CreateTempSubdirectory("pnyx-home-").FullName;

    public string PublicKeyPath => Path.Combine(_home, ".ssh", "diocane.pub");
    public string PrivateKeyPath => Path.Combine(_home, ".ssh", "diocane");
    /// <summary>A second key pair's public line, known to no server at start.</summary>
    public string OtherPublicKeyPath => Path.Combine(_home, "other.pub");
    public Exception? SignInWithoutKeys { get; private set; }

    public async ValueTask InitializeAsync()
    {
        Environment.SetEnvironmentVariable("HOME", _home);
        Directory.CreateDirectory(Path.Combine(_home, ".ssh"));
        SignInWithoutKeys = await Record.ExceptionAsync(() =>
            new SymeRenClient(ServerConfiguration.FromString("http://127.0.0.1:9")).AuthenticateAsync());
        (var privateKey, var publicKey) = NewOpenSshKeyPair();
        File.WriteAllText(PrivateKeyPath, privateKey);
        File.WriteAllText(PublicKeyPath, publicKey);
        File.WriteAllText(OtherPublicKeyPath, NewOpenSshKeyPair().Public);
    }

    public ValueTask DisposeAsync()
    {
        Directory.Delete(_home, true);
        return default;
    }

    /// <summary>
    /// An RSA key pair as ssh-keygen writes it: an "openssh-key-v1" private key, unencrypted, and
    /// an "ssh-rsa" public line.
    /// </summary>
    private static (string Private, string Public) NewOpenSshKeyPair()
    {
        using var rsa = RSA.Create(2048);
        var p = rsa.ExportParameters(true);
        var publicBlob = Build(s => { String(s, "ssh-rsa"u8); MpInt(s, p.Exponent!); MpInt(s, p.Modulus!); });
        var privateBlob = Build(s =>
        {
            UInt32(s, 7);
            UInt32(s, 7);
            String(s, "ssh-rsa"u8);
            foreach (var value in new[] { p.Modulus!, p.Exponent!, p.D!, p.InverseQ!, p.P!, p.Q! }) MpInt(s, value);
            String(s, "test"u8);
            for (byte pad = 1; s.Length % 8 != 0; pad++) s.WriteByte(pad);
        });
        var file = Build(s =>
        {
            s.Write("openssh-key-v1\0"u8);
            String(s, "none"u8);
            String(s, "none"u8);
            String(s, []);
            UInt32(s, 1);
            String(s, publicBlob);
            String(s, privateBlob);
        });
        return ($"-----BEGIN OPENSSH PRIVATE KEY-----\n{Convert.ToBase64String(file)}\n-----END OPENSSH PRIVATE KEY-----\n",
            $"ssh-rsa {Convert.ToBase64String(publicBlob)} test\n");

        static byte[] Build(Action<MemoryStream> write)
        {
            using var stream = new MemoryStream();
            write(stream);
            return stream.ToArray();
        }

        static void UInt32(MemoryStream s, int value)
        {
            Span<byte> bytes = stackalloc byte[4];
            BinaryPrimitives.WriteInt32BigEndian(bytes, value);
            s.Write(bytes);
        }

        static void String(MemoryStream s, ReadOnlySpan<byte> value)
        {
            UInt32(s, value.Length);
            s.Write(value);
        }

        static void MpInt(MemoryStream s, byte[] value)
        {
            var digits = value.AsSpan(value.AsSpan().IndexOfAnyExcept((byte)0));
            String(s, digits[0] >= 0x80 ? [0, .. digits] : digits);
        }
    }
}

/// <summary>
/// The stand-in sign-in service (stubs/SymerenServer) on a free loopback port; disposing stops it.
/// </summary>
public sealed class SignInServer(WebApplication app) : IAsyncDisposable
{
    public string Url => app.Urls.First();

    public static async Task<SignInServer> StartAsync(params string[] args)
    {
        var app = SignInService.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning", .. args]);
        await app.StartAsync(TestContext.Current.CancellationToken);
        return new SignInServer(app);
    }

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }
}

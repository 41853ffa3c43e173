using System.IdentityModel.Tokens.Jwt;
using System.Net.Sockets;
using System.Text.Json;
using Symeren.Client;
using Symeren.Client.Helpers;
using Symeren.Client.Models;
using Symeren.Cryptography;
using Xunit;

namespace Pnyx.Tests.Symeren;

/// <summary>
/// The sign-in library's jobs against the stand-in sign-in service, with the key pair of
/// <see cref="SymerenHome"/> in ~/.ssh.
/// </summary>
public sealed class SymerenClientTests(SymerenHome home)
{
    private static CancellationToken Cancel => TestContext.Current.CancellationToken;

    [Fact]
    public async Task SignIn_ReturnsUserAndToken_SetsBearer_AndRenewsBeforeExpiry()
    {
        await using var server = await SignInServer.StartAsync("--key", home.PublicKeyPath, "--name", "user1", "--token-lifetime", "61");
        var client = new SymeRenClient(ServerConfiguration.FromString(server.Url));
        var renewed = new TaskCompletionSource<CodeResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        var changes = 0;
        client.CodeAuthenticationChanged += (_, code) => { if (Interlocked.Increment(ref changes) == 2) renewed.TrySetResult(code); };

        var code = await client.AuthenticateAsync();

        Assert.Equal("user1", code.User.Name);
        Assert.Equal(code.Jwt, client.GetToken);
        var jwt = new JwtSecurityTokenHandler().ReadJwtToken(code.Jwt);
        Assert.Equal(code.User.Id, jwt.Subject);
        Assert.Equal("user1", jwt.Claims.Single(c => c.Type == "name").Value);
        Assert.Equal(code.User, await client.UserApi.GetUserAsync());
        // exp is 61 s away and renewal is due 60 s before it: the timer renews within a second.
        Assert.Equal(code.User, (await renewed.Task.WaitAsync(TimeSpan.FromSeconds(10), Cancel)).User);
    }

    [Fact]
    public async Task Renewal_GoesOnAfterABriefServerOutage()
    {
        var server = await SignInServer.StartAsync("--key", home.PublicKeyPath, "--name", "user1", "--token-lifetime", "61");
        var url = server.Url;
        var client = new SymeRenClient(ServerConfiguration.FromString(url));
        await client.AuthenticateAsync();
        await server.DisposeAsync();
        // Renewal is due within a second: it fails, and so does the fallback sign-in.
        await Task.Delay(TimeSpan.FromSeconds(2), Cancel);

        var renewed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        client.CodeAuthenticationChanged += (_, _) => renewed.TrySetResult();
        await using var restarted = await SignInServer.StartAsync("--urls", url, "--key", home.PublicKeyPath, "--name", "user1");
        await renewed.Task.WaitAsync(TimeSpan.FromSeconds(10), Cancel);
    }

    [Fact]
    public void SignIn_WithoutKeyFiles_ThrowsKeyMissing() =>
        Assert.IsType<KeyMissingException>(home.SignInWithoutKeys);

    [Fact]
    public async Task SignIn_WithKeyTheServerDoesNotKnow_Fails()
    {
        await using var server = await SignInServer.StartAsync("--key", home.OtherPublicKeyPath, "--name", "other");
        var client = new SymeRenClient(ServerConfiguration.FromString(server.Url));

        await Assert.ThrowsAsync<HttpRequestException>(client.AuthenticateAsync);
        await Assert.ThrowsAsync<SymeRenProviderException>(client.UserApi.GetUserAsync);
    }

    [Fact]
    public async Task UserApi_ReadsUser_AddsAndRemovesKeys()
    {
        await using var server = await SignInServer.StartAsync("--key", home.PublicKeyPath, "--name", "user1");
        var client = new SymeRenClient(ServerConfiguration.FromString(server.Url));
        await client.AuthenticateAsync();

        Assert.Equal("user1", (await client.UserApi.GetUserAsync()).Name);
        var own = Assert.Single(await client.UserApi.GetRegisteredKeysAsync());
        Assert.Equal(new CryptoProvider(Key.CreateFromString(client.GetPublicKey)).Fingerprint, own.Fingerprint);

        await client.UserApi.CreatePublicKeyAsync(new CreatePublicKeyRequestBody(File.ReadAllText(home.OtherPublicKeyPath), "laptop"));
        var added = Assert.Single(await client.UserApi.GetRegisteredKeysAsync(), k => k.Name == "laptop");
        await client.UserApi.DestroyPublicKeyAsync(new DestroyPublicKeyRequestBody(added.Id));

        Assert.Equal([own], await client.UserApi.GetRegisteredKeysAsync());
    }

    [Fact]
    public async Task UserAndAdminApis_RefuseBeforeSignIn()
    {
        var client = new SymeRenClient(ServerConfiguration.FromString("http://127.0.0.1:9"));

        await Assert.ThrowsAsync<SymeRenProviderException>(client.UserApi.GetUserAsync);
        await Assert.ThrowsAsync<SymeRenProviderException>(client.UserApi.GetRegisteredKeysAsync);
        await Assert.ThrowsAsync<SymeRenProviderException>(() => client.UserApi.CreatePublicKeyAsync(new("ssh-rsa AAAA", "k")));
        await Assert.ThrowsAsync<SymeRenProviderException>(() => client.UserApi.DestroyPublicKeyAsync(new("id")));
        await Assert.ThrowsAsync<SymeRenProviderException>(client.AdminApi.GetUsersAsync);
    }

    [Fact]
    public async Task AdminApi_InitializesThenCreatesListsAndDestroysUsers()
    {
        await using var server = await SignInServer.StartAsync();
        var client = new SymeRenClient(ServerConfiguration.FromString(server.Url));

        var admin = await client.AdminApi.InitializeAsync(new InitializeRequestBody("admin", client.GetPublicKey));
        Assert.Equal(admin, (await client.AuthenticateAsync()).User);
        await client.AdminApi.CreateUserAsync(new CreateUserRequestBody("bob", File.ReadAllText(home.OtherPublicKeyPath)));
        var bob = Assert.Single(await client.AdminApi.GetUsersAsync(), u => u.Name == "bob");
        await client.AdminApi.DestroyUserAsync(new DestroyUserRequestBody(bob.Id));

        Assert.Equal([admin], await client.AdminApi.GetUsersAsync());
    }

    [Fact]
    public async Task HealthAndWellKnown_AgainstStandInAndClosedPort()
    {
        await using var server = await SignInServer.StartAsync();
        var client = new SymeRenClient(ServerConfiguration.FromString(server.Url));
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        Assert.True(await client.HealthApi.IsHealthyAsync());
        Assert.False(await new SymeRenClient(ServerConfiguration.FromString($"http://127.0.0.1:{closedPort}")).HealthApi.IsHealthyAsync());
        using var openId = JsonDocument.Parse(await client.WellKnownApi.GetOpenIdConnectAsync());
        Assert.True(openId.RootElement.GetProperty("symeren").GetBoolean());
        Assert.Equal(server.Url, openId.RootElement.GetProperty("issuer").GetString());
        using var jwks = JsonDocument.Parse(await client.WellKnownApi.GetJwksAsync());
        Assert.Equal("RSA", jwks.RootElement.GetProperty("keys")[0].GetProperty("kty").GetString());
    }

    [Fact]
    public void Keys_ClassifyMatchSignAndVerify_PublicKeyRefusesSigning()
    {
        var privateKey = Assert.IsType<RsaPrivateKey>(Key.CreateFromFile(home.PrivateKeyPath));
        var publicKey = Assert.IsType<RsaPublicKey>(Key.CreateFromString(File.ReadAllText(home.PublicKeyPath)));
        var signer = new CryptoProvider(privateKey);
        var verifier = new CryptoProvider(publicKey);
        var message = "challenge"u8.ToArray();

        var signature = signer.Sign(message);

        Assert.Equal(signer.Fingerprint, verifier.Fingerprint);
        Assert.NotEqual(signer.Fingerprint, new CryptoProvider(Key.CreateFromFile(home.OtherPublicKeyPath)).Fingerprint);
        Assert.True(signer.Verify(message, signature));
        Assert.True(verifier.Verify(message, signature));
        Assert.False(verifier.Verify("challengE"u8.ToArray(), signature));
        Assert.Throws<NotSupportedException>(() => verifier.Sign(message));
    }
}

using Evlatia.Hermes.Core;
using Xunit;

namespace Pnyx.Tests.Charon;

/// <summary>
/// What ClientWsClient does beyond the calls that the client services tests run through it.
/// </summary>
public sealed class CharonClientTests
{
    private static CancellationToken Cancel => TestContext.Current.CancellationToken;

    [Fact]
    public async Task RefreshToken_SendsTheNewToken()
    {
        await using var charon = await CharonHost.StartAsync();
        var bob = await charon.ConnectAsync(CharonHost.TokenFor("bob-sub", "bob"));

        await bob.RefreshTokenAsync(CharonHost.TokenFor("bob-sub", "bob"), Cancel);

        // The server reads the sent token: one of another user is refused.
        var refused = await Assert.ThrowsAsync<HermesException>(() => bob.RefreshTokenAsync(CharonHost.TokenFor("eve-sub", "eve"), Cancel));
        Assert.Equal(403, refused.Code);
    }
}

/*
 * Checks that ApplySettings writes the server URL into the client options used by the next
 * connect, and that a refused URL leaves the earlier one in place.
 */
using Evlatia.Charon.Client.DependencyInjection.Configuration;
using Evlatia.Charon.Client.DependencyInjection.Contracts.Services;
using Evlatia.Charon.Client.DependencyInjection.Models;
using Pnyx.Core.Configuration;
using Xunit;

namespace Pnyx.Tests.Core;

public sealed class ConnectionConfigServiceTests
{
    [Fact]
    public async Task ApplySettings_PointsTheNextConnectAtTheServerUrl()
    {
        await using var host = await CoreHost.StartAsync();

        await host.ConnectAsync(); // ApplySettings with the stand-in's URL, then ConnectAsync

        // The applied URL is in the configured options, the connect succeeded, and the user is
        // user1.
        Assert.Equal(new Uri(host.CharonUrl), host.Get<EvlatiaClientConfiguration>().ClientOptions.BaseUri);
        Assert.Equal(ConnectionState.Connected, host.Get<IConnectionService>().State);
        Assert.Equal("user1", host.Get<IUserService>().CurrentUser.Name.Name);
    }

    /// <summary>
    /// One refusal per case: empty, not a URI, relative, and a non-HTTP scheme.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("not a url")]
    [InlineData("/relative/path")]
    [InlineData("ftp://127.0.0.1/")]
    public async Task EmptyOrInvalidUrl_LeavesTheOldOne(string url)
    {
        await using var host = new CoreHost();
        // Read once before the calls; the assert relies on ApplySettings changing this same
        // options object.
        var options = host.Get<EvlatiaClientConfiguration>().ClientOptions;
        var service = host.Get<IConnectionConfigService>();
        service.ApplySettings(new AppSettings { ServerUrl = "http://127.0.0.1:5070" });

        service.ApplySettings(new AppSettings { ServerUrl = url });

        Assert.Equal(new Uri("http://127.0.0.1:5070"), options.BaseUri);
    }
}

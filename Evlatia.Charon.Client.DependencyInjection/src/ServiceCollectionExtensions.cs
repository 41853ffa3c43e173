/*
 * Registers the client's configuration, connection plumbing, feature services, named HTTP clients
 * and blob access in the container, all as singletons. Each feature service is registered once as
 * its concrete type. Its interface registrations are factories that resolve that concrete type, so
 * every alias returns the same instance. The repeated IEvlatiaService entries build the list of
 * services that take part in connect and reset. ConnectionService is registered only as
 * IConnectionService and is not part of that list.
 */
using Microsoft.Extensions.DependencyInjection;
using Evlatia.Charon.Client.DependencyInjection.Configuration;
using Evlatia.Charon.Client.DependencyInjection.Contracts;
using Evlatia.Charon.Client.DependencyInjection.Contracts.Services;
using Evlatia.Charon.Client.DependencyInjection.Services;
using Evlatia.Charon.Client.Rtc;

namespace Evlatia.Charon.Client.DependencyInjection;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddEvlatiaServices(
        this IServiceCollection services,
        Action<EvlatiaClientConfiguration>? configure = null)
    {
        // The configure delegate runs right away, at registration time, not at resolve time. With
        // a null delegate the defaults of a new configuration are registered unchanged.
        var config = new EvlatiaClientConfiguration();
        configure?.Invoke(config);
        services.AddSingleton(config);

        services.AddSingleton<IAuthenticatedClientWsClientProvider, AuthenticatedClientWsClientProvider>();

        services.AddSingleton<UserService>();
        // Forwarding to the concrete registration is what makes UserService and IUserService the
        // same object. AddSingleton<IUserService, UserService> would instead create a second,
        // separate instance.
        services.AddSingleton<IUserService>(sp => sp.GetRequiredService<UserService>());
        // Several IEvlatiaService registrations are added on purpose; resolving
        // IEnumerable<IEvlatiaService> yields all of them in registration order.
        services.AddSingleton<IEvlatiaService>(sp => sp.GetRequiredService<UserService>());

        services.AddSingleton<ChannelDataService>();
        services.AddSingleton<IEvlatiaService>(sp => sp.GetRequiredService<ChannelDataService>());

        services.AddSingleton<VoiceService>();
        services.AddSingleton<IEvlatiaService>(sp => sp.GetRequiredService<VoiceService>());

        // ChannelService resolves the RTC service lazily, because ChannelService is itself
        // registered as the IRtcVoiceGateway and resolving eagerly would form a cycle.
        services.AddSingleton<ChannelService>(sp => new ChannelService(
            sp.GetRequiredService<ChannelDataService>(),
            sp.GetRequiredService<VoiceService>(),
            sp.GetRequiredService<UserService>(),
            new Lazy<IRtcService?>(() => sp.GetService<IRtcService>())));
        // IChannelService, IEvlatiaService and IRtcVoiceGateway all forward to the one
        // ChannelService created by the factory above.
        services.AddSingleton<IChannelService>(sp => sp.GetRequiredService<ChannelService>());
        services.AddSingleton<IEvlatiaService>(sp => sp.GetRequiredService<ChannelService>());
        services.AddSingleton<IRtcVoiceGateway>(sp => sp.GetRequiredService<ChannelService>());

        services.AddSingleton<RoleService>();
        services.AddSingleton<IRoleService>(sp => sp.GetRequiredService<RoleService>());
        services.AddSingleton<IEvlatiaService>(sp => sp.GetRequiredService<RoleService>());

        services.AddSingleton<MessageService>();
        services.AddSingleton<IMessageService>(sp => sp.GetRequiredService<MessageService>());
        services.AddSingleton<IEvlatiaService>(sp => sp.GetRequiredService<MessageService>());

        // BlobService looks these clients up by name, so the two names must match the strings it
        // uses. The no-redirect handler lets a 3xx response reach the caller instead of being
        // followed.
        services.AddHttpClient("EvlatiaCharon");
        services.AddHttpClient("EvlatiaCharonNoRedirect").ConfigurePrimaryHttpMessageHandler(() =>
            new HttpClientHandler { AllowAutoRedirect = false });
        services.AddSingleton<BlobService>();
        services.AddSingleton<IBlobService>(sp => sp.GetRequiredService<BlobService>());

        services.AddSingleton<IConnectionService, ConnectionService>();
        
        return services;
    }
}

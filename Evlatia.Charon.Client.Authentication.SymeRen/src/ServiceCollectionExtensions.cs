using Microsoft.Extensions.DependencyInjection;

namespace Evlatia.Charon.Client.Authentication.SymeRen;

/// <summary>
/// Extension methods for registering SymeRen authentication services.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the SymeRen resolver with the service container.
    /// </summary>
    public static IServiceCollection AddEvlatiaSymeRen(this IServiceCollection services)
    {
        // Each call adds another registration, so calling it twice yields two resolvers when all
        // IAuthenticationResolver services are resolved.
        services.AddSingleton<IAuthenticationResolver, SymeRenResolver>();
        return services;
    }
}

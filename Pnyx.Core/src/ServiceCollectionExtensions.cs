using Microsoft.Extensions.DependencyInjection;
using Pnyx.Core.Avatars;
using Pnyx.Core.Configuration;
using Pnyx.Core.Media;
using Pnyx.Core.Permissions;
using Pnyx.Core.Uploads;

namespace Pnyx.Core;

/// <summary>
/// Registers the Pnyx.Core services as singletons; they rely on what <c>AddEvlatiaServices</c>
/// registers (the client configuration, the client services and the named HTTP clients).
/// </summary>
public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddPnyxCore(this IServiceCollection services)
    {
        services.AddSingleton<IAppSettingsService, AppSettingsService>();
        services.AddSingleton<IConnectionConfigService, ConnectionConfigService>();
        services.AddSingleton<IMediaService, MediaService>();
        services.AddSingleton<IPermissionService, PermissionService>();
        services.AddSingleton<IFileUploadService, FileUploadService>();
        services.AddSingleton<IAvatarService, AvatarService>();
        return services;
    }
}

using Evlatia.Charon.Client.Authentication.SymeRen;
using Evlatia.Charon.Client.DependencyInjection;
using Evlatia.Charon.Client.DependencyInjection.Contracts.Services;
using Evlatia.Charon.Client.Rtc;
using Microsoft.Extensions.DependencyInjection;
using Pnyx.Core;
using Pnyx.Core.Configuration;
using Pnyx.Infrastructure.Avatars;
using Pnyx.Infrastructure.Sounds;
using Pnyx.ViewModels;
using Pnyx.ViewModels.Main.Channels;
using Pnyx.ViewModels.Main.Members;
using Pnyx.ViewModels.Main.Messages;
using Pnyx.ViewModels.Main.Shared;
using Pnyx.ViewModels.Main.Toasts;
using Pnyx.ViewModels.Main.Voice;
using Pnyx.ViewModels.Settings;

namespace Pnyx;

/// <summary>
/// The program's composition: the client services, Pnyx.Core, the RTC service and the view models,
/// then the start (settings applied, connect with failures shown as a toast).
/// </summary>
public static class AppServices
{
    /// <param name="configure">Runs last, so it can replace registrations (tests).</param>
    public static ServiceProvider Build(Action<IServiceCollection>? configure = null)
    {
        var services = new ServiceCollection();
        services.AddPnyxCore();
        services.AddEvlatiaServices();
        services.AddEvlatiaSymeRen();
        services.AddSingleton<IRtcService>(sp => new RtcService(
            sp.GetRequiredService<IRtcVoiceGateway>(),
            updateVoiceState: sp.GetRequiredService<IChannelService>().UpdateVoiceStateAsync));

        services.AddSingleton<IBitmapAvatarService, BitmapAvatarService>();
        services.AddSingleton<NotificationSoundPlayer>();
        services.AddSingleton<ToastHostViewModel>();
        services.AddSingleton<IToastService>(sp => sp.GetRequiredService<ToastHostViewModel>());
        services.AddSingleton<VoicePanelViewModel>();
        services.AddSingleton<UserContextMenuFactory>();
        services.AddSingleton<ChannelListViewModel>();
        services.AddSingleton<MemberListViewModel>();
        services.AddSingleton<MessageListViewModel>();
        services.AddSingleton<UserBarViewModel>();
        services.AddSingleton<AppearanceSettingsPageViewModel>();
        services.AddSingleton<NotificationsSettingsPageViewModel>();
        services.AddSingleton<ServerOptionsViewModel>();
        services.AddSingleton<ServerSettingsPageViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<MainWindowViewModel>();

        configure?.Invoke(services);
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Puts the saved server URL into the client configuration, applies theme and font size,
    /// starts the notification sounds and returns the main window's view model.
    /// </summary>
    public static MainWindowViewModel Start(IServiceProvider services)
    {
        AppSettings settings = services.GetRequiredService<IAppSettingsService>().Current;
        services.GetRequiredService<IConnectionConfigService>().ApplySettings(settings);
        AppAppearance.ApplyTheme(settings.IsDarkTheme);
        AppAppearance.ApplyFontSize(settings.FontSize);
        services.GetRequiredService<NotificationSoundPlayer>();
        MainWindowViewModel main = services.GetRequiredService<MainWindowViewModel>();
        main.Channels = services.GetRequiredService<ChannelListViewModel>();
        main.Members = services.GetRequiredService<MemberListViewModel>();
        var messages = services.GetRequiredService<MessageListViewModel>();
        main.Messages = messages;
        messages.Follow(services.GetRequiredService<ChannelListViewModel>());
        return main;
    }

    /// <summary>
    /// Connects; a failure (no key, server unreachable, ...) leaves the status Offline and shows
    /// its message as a toast.
    /// </summary>
    public static async Task ConnectAsync(IServiceProvider services)
    {
        try
        {
            await services.GetRequiredService<IConnectionService>().ConnectAsync();
        }
        catch (Exception ex)
        {
            services.GetRequiredService<IToastService>().Enqueue("Connection failed", ex.Message);
        }
    }
}

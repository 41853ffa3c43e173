using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Evlatia.Charon.Client.DependencyInjection.Configuration;
using Evlatia.Charon.Client.DependencyInjection.Contracts.Services;
using Evlatia.Charon.Client.DependencyInjection.Models;
using Evlatia.Charon.Client.Models;
using Microsoft.Extensions.DependencyInjection;
using Pnyx.Core.Configuration;
using Pnyx.Infrastructure.Sounds;
using Pnyx.Tests.Core;
using Pnyx.ViewModels;
using Pnyx.ViewModels.Main.Shared;
using Pnyx.ViewModels.Settings;
using Pnyx.Views;
using Pnyx.Views.Main.Shared;
using Xunit;

namespace Pnyx.Tests.App;

/// <summary>
/// The program's start, toasts and settings through AppServices (the composition App uses), with
/// the settings in memory and, where a server is needed, the stand-ins in-process.
/// </summary>
public sealed class AppTests
{
    private static (ServiceProvider Services, MainWindow Window) Start(InMemorySettings settings, IConnectionService? connection = null)
    {
        ServiceProvider services = AppServices.Build(s =>
        {
            s.AddSingleton<IAppSettingsService>(settings);
            if (connection != null)
                s.AddSingleton(connection);
        });
        var window = new MainWindow { DataContext = AppServices.Start(services) };
        window.Show();
        return (services, window);
    }

    private static string? UserBarText(MainWindow window, string name) =>
        window.FindControl<UserBarView>("UserBar")!.FindControl<TextBlock>(name)!.Text;

    private static IEnumerable<string?> ToastTexts(MainWindow window)
    {
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        return window.FindControl<Control>("ToastHost")!.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text);
    }

    private static async Task WaitForAsync(Func<bool> condition)
    {
        for (int i = 0; i < 500 && !condition(); i++)
        {
            await Task.Delay(10, TestContext.Current.CancellationToken);
            Dispatcher.UIThread.RunJobs();
        }
    }

    [AvaloniaFact]
    public async Task Start_SignsIn_ShowsNameOnline_AndAMentionShowsAToast()
    {
        await using var host = await CoreHost.StartAsync();
        var settings = new InMemorySettings { Current = { ServerUrl = host.CharonUrl, PlayNotificationSounds = false } };
        var (services, window) = Start(settings);
        await using var _ = services;
        Assert.Equal("Connecting...", UserBarText(window, "StatusTextBlock"));

        await AppServices.ConnectAsync(services);
        await WaitForAsync(() => UserBarText(window, "StatusTextBlock") == "Online");
        Assert.Equal("Online", UserBarText(window, "StatusTextBlock"));
        Assert.Equal("user1", UserBarText(window, "DisplayNameText"));

        var other = await host.ConnectOtherAsync("bob");
        Channel general = await other.GetChannelsAsync(TestContext.Current.CancellationToken)
            .FirstAsync(c => c.Type == ChannelType.Text, TestContext.Current.CancellationToken);
        Message message = await other.SendMessageAsync(general.Id, new MessageContent("hi @user1"), cancellationToken: TestContext.Current.CancellationToken);
        await WaitForAsync(() => ToastTexts(window).Contains("Mentioned by bob"));
        Assert.Contains("Mentioned by bob", ToastTexts(window));
        Assert.Contains("hi @user1", ToastTexts(window));

        // The notification sound: for others' messages while enabled, never for one's own.
        var sound = services.GetRequiredService<NotificationSoundPlayer>();
        var own = message with { AuthorSub = services.GetRequiredService<IUserService>().CurrentUser.Sub };
        Assert.Null(sound.SoundFor(new MessageNotification(message)));
        settings.Current.PlayNotificationSounds = true;
        Assert.NotNull(sound.SoundFor(new MessageNotification(message)));
        Assert.Null(sound.SoundFor(new MessageNotification(own)));
        await services.GetRequiredService<IConnectionService>().DisconnectAsync();
    }

    [AvaloniaFact]
    public async Task Start_WhenTheConnectFails_ShowsOfflineAndTheReasonAsAToast()
    {
        var (services, window) = Start(new InMemorySettings { Current = { ServerUrl = "http://127.0.0.1:9" } });
        await using var _ = services;

        await AppServices.ConnectAsync(services);

        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Offline", UserBarText(window, "StatusTextBlock"));
        var texts = ToastTexts(window).ToList();
        Assert.Contains("Connection failed", texts);
        Assert.Contains(texts, t => t != null && t.Contains("127.0.0.1:9"));
    }

    [AvaloniaFact]
    public void Settings_OpenFromTheUserBar_ApplyAppearanceAtOnce_AndSave()
    {
        var settings = new InMemorySettings();
        var (services, window) = Start(settings);
        using var _ = services;
        var vm = (MainWindowViewModel)window.DataContext!;
        var appearance = services.GetRequiredService<AppearanceSettingsPageViewModel>();
        try
        {
            vm.UserBar.OpenSettingsCommand.Execute(null);
            Assert.True(window.FindControl<Panel>("SettingsOverlay")!.IsVisible);

            appearance.IsDarkTheme = false;
            appearance.FontSize = 18;
            Assert.Equal(ThemeVariant.Light, Avalonia.Application.Current!.ActualThemeVariant);
            Assert.Equal(Colors.White, ((ISolidColorBrush)window.Background!).Color);
            Assert.Equal(18.0, Avalonia.Application.Current.Resources["MessageFontSize"]);
            Assert.False(settings.Current.IsDarkTheme);
            Assert.Equal(18, settings.Current.FontSize);
            Assert.Equal(2, settings.Saves);

            vm.Settings.CloseCommand.Execute(null);
            Assert.False(window.FindControl<Panel>("SettingsOverlay")!.IsVisible);
        }
        finally
        {
            appearance.IsDarkTheme = true;
            appearance.FontSize = 14;
        }
    }

    [AvaloniaTheory]
    [InlineData(true, "http://127.0.0.1:5999", true)]
    [InlineData(true, "http://127.0.0.1:5070", false)]
    [InlineData(false, "http://127.0.0.1:5999", false)]
    public async Task SaveServerUrl_SavesAndApplies_ReconnectsOnlyWhenChangedWhileConnected(bool connected, string url, bool reconnects)
    {
        var settings = new InMemorySettings { Current = { ServerUrl = "http://127.0.0.1:5070" } };
        var connection = new FakeConnection();
        var (services, _) = Start(settings, connection);
        await using var _ = services;
        if (connected)
            connection.Set(ConnectionState.Connected);
        var options = services.GetRequiredService<ServerOptionsViewModel>();

        options.PendingServerUrl = url;
        await options.SaveServerUrlCommand.ExecuteAsync(null);

        Assert.Equal(url, settings.Current.ServerUrl);
        Assert.Equal(new Uri(url), services.GetRequiredService<EvlatiaClientConfiguration>().ClientOptions.BaseUri);
        Assert.Equal(reconnects ? ["disconnect", "connect"] : [], connection.Calls);
        Assert.False(options.IsSaving);
    }

    [AvaloniaTheory]
    [InlineData(ConnectionState.Connected, "Online", true)]
    [InlineData(ConnectionState.Connecting, "Connecting...", false)]
    [InlineData(ConnectionState.Reconnecting, "Reconnecting...", false)]
    [InlineData(ConnectionState.Disconnecting, "Disconnecting...", false)]
    [InlineData(ConnectionState.Disconnected, "Offline", false)]
    public void UserBar_StatusText_FollowsTheConnectionState(ConnectionState state, string text, bool online)
    {
        var connection = new FakeConnection();
        var (services, window) = Start(new InMemorySettings(), connection);
        using var _ = services;

        connection.Set(state);
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(text, UserBarText(window, "StatusTextBlock"));
        Assert.Equal(online, services.GetRequiredService<UserBarViewModel>().IsOnline);
    }

    [Fact]
    public void SoundPacks_AreTheBuiltInOneThenEachFolder()
    {
        string root = Directory.CreateTempSubdirectory("pnyx-packs-").FullName;
        try
        {
            Assert.Equal(["Default"], SoundPacks.List(Path.Combine(root, "missing")));
            foreach (string name in new[] { "zen", "Default", "bell" })
                Directory.CreateDirectory(Path.Combine(root, name));
            File.WriteAllText(Path.Combine(root, "notes.txt"), "");
            Assert.Equal(["Default", "bell", "zen"], SoundPacks.List(root));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void NotificationSound_PlaysThePacksFileOrTheToneAtTheVolume()
    {
        string root = Directory.CreateTempSubdirectory("pnyx-packs-").FullName;
        try
        {
            byte[] tone = NotificationSound.CreateTone();
            short Sample(byte[] wav) => BitConverter.ToInt16(wav, 44 + 200);
            Assert.Equal(Sample(tone) / 2.0, Sample(NotificationSound.ForPack(root, "Default", 50)), 1.0);
            Assert.Equal(0, Sample(NotificationSound.ForPack(root, "missing", 0)));

            Directory.CreateDirectory(Path.Combine(root, "bell"));
            byte[] bell = NotificationSound.ApplyVolume(tone, 20);
            File.WriteAllBytes(Path.Combine(root, "bell", "message.wav"), bell);
            Assert.Equal(bell, NotificationSound.ForPack(root, "bell", 100));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}

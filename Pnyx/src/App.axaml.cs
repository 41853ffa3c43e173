using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using Pnyx.Views;

namespace Pnyx;

public partial class App : Application
{
    private ServiceProvider? _services;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// Only the desktop lifetime composes the services, shows the window and connects, so the
    /// App can be created (headless tests) without a server.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            ServiceProvider services = AppServices.Build();
            _services = services;
            desktop.MainWindow = new MainWindow { DataContext = AppServices.Start(services) };
            desktop.Exit += (_, _) => _services.Dispose();
            _ = AppServices.ConnectAsync(services);
        }

        base.OnFrameworkInitializationCompleted();
    }
}

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Evlatia.Charon.Client.DependencyInjection.Contracts.Services;
using Evlatia.Charon.Client.DependencyInjection.Models;
using Pnyx.Core.Configuration;
using Pnyx.ViewModels.Main.Toasts;

namespace Pnyx.ViewModels.Settings;

/// <summary>
/// The server URL being edited and its save: saved to the settings and the client configuration;
/// a changed URL while connected disconnects and connects to the new server.
/// </summary>
public sealed partial class ServerOptionsViewModel : ViewModelBase
{
    private readonly IAppSettingsService _settings;
    private readonly IConnectionConfigService _connectionConfig;
    private readonly IConnectionService _connectionService;
    private readonly IToastService _toastService;

    [ObservableProperty]
    private string _pendingServerUrl;

    [ObservableProperty]
    private bool _isSaving;

    public IAsyncRelayCommand SaveServerUrlCommand { get; }

    public ServerOptionsViewModel(
        IAppSettingsService settings,
        IConnectionConfigService connectionConfig,
        IConnectionService connectionService,
        IToastService toastService)
    {
        _settings = settings;
        _connectionConfig = connectionConfig;
        _connectionService = connectionService;
        _toastService = toastService;
        _pendingServerUrl = settings.Current.ServerUrl;
        SaveServerUrlCommand = new AsyncRelayCommand(SaveAsync);
    }

    private async Task SaveAsync()
    {
        IsSaving = true;
        try
        {
            string url = PendingServerUrl.Trim();
            AppSettings current = _settings.Current;
            bool changed = current.ServerUrl != url;
            current.ServerUrl = url;
            _settings.Save(current);
            _connectionConfig.ApplySettings(current);

            if (changed && _connectionService.State == ConnectionState.Connected)
            {
                await _connectionService.DisconnectAsync();
                await _connectionService.ConnectAsync();
            }
        }
        catch (Exception ex)
        {
            _toastService.Enqueue("Connection failed", ex.Message);
        }
        finally
        {
            IsSaving = false;
        }
    }
}

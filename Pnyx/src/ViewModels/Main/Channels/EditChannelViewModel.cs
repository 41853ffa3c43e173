/*
 * Holds the edited name for the overlay and saves it as a copy of the original channel with only
 * Name changed. The owner supplies the close action, which runs after a successful save or on
 * Cancel.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Evlatia.Charon.Client.DependencyInjection.Contracts.Services;
using Evlatia.Charon.Client.Models;

namespace Pnyx.ViewModels.Main.Channels;

/// <summary>
/// The Edit Channel overlay: renames the channel through IChannelService.ModifyAsync. An empty name
/// shows an error and sends nothing; a server error shows its message; success or Cancel closes.
/// </summary>
public sealed partial class EditChannelViewModel : ViewModelBase
{
    private readonly IChannelService _channelService;
    private readonly Channel _channel;
    private readonly Action _close;

    [ObservableProperty] private string _channelName;
    [ObservableProperty] private bool _isSaving;
    [ObservableProperty] private string? _errorMessage;

    public EditChannelViewModel(IChannelService channelService, Channel channel, Action close)
    {
        _channelService = channelService;
        _channel = channel;
        _close = close;
        _channelName = channel.Name;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Trimmed before the check and before saving, so a name of spaces alone counts as empty.
        string name = ChannelName?.Trim() ?? string.Empty;
        if (name.Length == 0)
        {
            ErrorMessage = "Channel name cannot be empty.";
            return;
        }

        ErrorMessage = null;
        IsSaving = true;
        try
        {
            // The copy is of the channel as the overlay got it; on failure the overlay stays open
            // showing the error.
            await _channelService.ModifyAsync(_channel with { Name = name });
            _close();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand]
    private void Cancel() => _close();
}

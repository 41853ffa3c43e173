namespace Pnyx.ViewModels.Settings;

/// <summary>
/// The Server page; its view binds the server options under Options.
/// </summary>
public sealed class ServerSettingsPageViewModel : ViewModelBase
{
    public ServerOptionsViewModel Options { get; }

    public ServerSettingsPageViewModel(ServerOptionsViewModel options)
    {
        Options = options;
    }
}

using CommunityToolkit.Mvvm.Input;
using Evlatia.Charon.Client.Rtc;

namespace Pnyx.ViewModels.Main.Channels;

/// <summary>A screen share being watched in the message area; its view draws the source's frames.</summary>
public sealed class ScreenShareViewModel : ViewModelBase
{
    public ScreenShareViewModel(IVideoSource source, string title, Action close)
    {
        Source = source;
        Title = title;
        CloseCommand = new RelayCommand(close);
    }

    public IVideoSource Source { get; }

    public string Title { get; }

    public IRelayCommand CloseCommand { get; }
}

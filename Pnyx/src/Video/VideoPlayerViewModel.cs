using CommunityToolkit.Mvvm.Input;
using Pnyx.ViewModels;

namespace Pnyx.Video;

/// <summary>
/// A video attachment in its plainest form: the file's name and an action that opens it in the
/// system's player.
/// </summary>
public sealed class VideoPlayerViewModel : ViewModelBase
{
    public VideoPlayerViewModel(string fileName, Func<Task> open)
    {
        FileName = fileName;
        OpenCommand = new AsyncRelayCommand(open);
    }

    public string FileName { get; }

    public IAsyncRelayCommand OpenCommand { get; }
}

using CommunityToolkit.Mvvm.Input;

namespace Pnyx.ViewModels.Main.Messages;

/// <summary>
/// One emoji under a message: how many reacted with it and whether this user did. Toggling takes
/// this user's reaction back when it is there, else adds it.
/// </summary>
public sealed class ReactionGroupViewModel : ViewModelBase
{
    public ReactionGroupViewModel(string emoji, int count, bool isMine, Func<string, bool, Task> toggle)
    {
        DisplayText = emoji;
        Count = count;
        IsMine = isMine;
        ToggleCommand = new AsyncRelayCommand(() => toggle(emoji, isMine));
    }

    /// <summary>The emoji itself.</summary>
    public string DisplayText { get; }

    public int Count { get; }

    public bool IsMine { get; }

    public IAsyncRelayCommand ToggleCommand { get; }
}

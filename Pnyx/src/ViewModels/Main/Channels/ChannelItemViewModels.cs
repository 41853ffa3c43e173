using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Evlatia.Charon.Client.Models;
using Pnyx.ViewModels.Main.Voice;

namespace Pnyx.ViewModels.Main.Channels;

/// <summary>A text channel in the channel list; selecting it shows its messages.</summary>
public sealed partial class TextChannelItemViewModel : ViewModelBase
{
    [ObservableProperty] private Channel _channel;

    public TextChannelItemViewModel(Channel channel, Action<Channel> edit)
    {
        _channel = channel;
        EditCommand = new RelayCommand(() => edit(Channel));
    }

    public string Id => Channel.Id.Id.ToString();

    /// <summary>Opens the Edit Channel overlay for this channel.</summary>
    public IRelayCommand EditCommand { get; }
}

/// <summary>
/// A voice channel in the channel list with its participants, one tile per user; clicking it joins.
/// </summary>
public sealed partial class VoiceChannelItemViewModel : ViewModelBase
{
    [ObservableProperty] private Channel _channel;

    /// <summary>Whether this client's call is in this channel.</summary>
    [ObservableProperty] private bool _isCurrent;

    public VoiceChannelItemViewModel(Channel channel, Func<VoiceChannelItemViewModel, Task> join, Action<Channel> edit)
    {
        _channel = channel;
        JoinCommand = new AsyncRelayCommand(() => join(this));
        EditCommand = new RelayCommand(() => edit(Channel));
    }

    public string Id => Channel.Id.Id.ToString();

    public ObservableCollection<VoiceParticipantViewModel> Participants { get; } = new();

    /// <summary>What each participant tile was built from, by user sub; a tile is rebuilt when it changes.</summary>
    internal Dictionary<string, VoiceTileKey> TileKeys { get; } = new();

    public IAsyncRelayCommand JoinCommand { get; }

    /// <summary>Opens the Edit Channel overlay for this channel.</summary>
    public IRelayCommand EditCommand { get; }
}

/// <summary>What a participant tile is built from and cannot change in place.</summary>
internal sealed record VoiceTileKey(string DisplayName, string? AvatarBlobId, bool IsPending, bool IsScreenSharing);

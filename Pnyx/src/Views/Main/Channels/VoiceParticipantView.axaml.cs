using Avalonia.Controls;

namespace Pnyx.Views.Main.Channels;

/// <summary>
/// One user in a voice channel: avatar or initial, name, speaking ring, live, device, mute and
/// deafen marks; dimmed while pending; the user's context menu.
/// </summary>
public partial class VoiceParticipantView : UserControl
{
    public VoiceParticipantView()
    {
        InitializeComponent();
    }
}

/*
 * Drives the channel column's view models through the program's composition, signed in as user1
 * against in-process servers, while raw clients for other users create, rename, delete and join
 * channels. Each test starts its own AppHost, disposed when the test's scope ends, then reads view
 * model state. Changes made by other clients reach the view models only as pushed events, so the
 * tests poll with AppHost.WaitUntilAsync instead of asserting at once. The last test needs no
 * server: it shows a ScreenShareView in a headless window and feeds it one frame from a worker
 * thread through a small IVideoSource.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using Evlatia.Charon.Client.DependencyInjection.Contracts.Services;
using Evlatia.Charon.Client.Models;
using Evlatia.Charon.Client.Rtc;
using Pnyx.ViewModels.Main.Channels;
using Pnyx.ViewModels.Main.Voice;
using Pnyx.Views.Main.Channels;
using Xunit;

namespace Pnyx.Tests.Channels;

/// <summary>The channel column through the program's services against the stand-ins.</summary>
public sealed class ChannelListTests
{
    /// <summary>
    /// The xUnit token of the running test, so cancelling the run also cancels the calls made with
    /// it.
    /// </summary>
    private static CancellationToken Cancel => TestContext.Current.CancellationToken;

    /// <summary>
    /// A new server holds one text channel, general, and one voice channel, Voice, and general
    /// starts selected, as the first three asserts require.
    /// </summary>
    [AvaloniaFact]
    public async Task Channels_ListedByKind_TextSelects_OtherClientsChangesArrive()
    {
        // The second tuple element holds the users connected before user1; it is empty because no
        // names are passed.
        var (host, _) = await AppHost.StartAsync();
        // await using ties disposal (disconnect, services, then servers) to the end of the test,
        // also when an assert throws.
        await using var _h = host;
        var other = await host.ConnectOtherAsync("bob");
        var list = host.Get<ChannelListViewModel>();

        Assert.Equal("general", Assert.Single(list.TextChannels).Channel.Name);
        Assert.Equal("Voice", Assert.Single(list.VoiceChannels).Channel.Name);
        Assert.Equal("general", list.SelectedTextChannel?.Name);

        // A fresh id makes this a new channel; the list learns of it only through the server's
        // push, hence the wait below.
        var random = new Channel(new ChannelId(Guid.NewGuid()), "random", ChannelType.Text, 2);
        await other.CreateChannelAsync(random, Cancel);
        await AppHost.WaitUntilAsync(() => list.TextChannels.Count == 2);
        // Selection is set through the item, and the assert checks it maps to the channel with the
        // same id.
        list.SelectedTextChannelItem = list.TextChannels[1];
        Assert.Equal(random.Id, list.SelectedTextChannel?.Id);

        // The with-expression copies the record with only the name changed, so the id still names
        // the same channel.
        await other.ModifyChannelAsync(random with { Name = "renamed" }, Cancel);
        await AppHost.WaitUntilAsync(() => list.SelectedTextChannel?.Name == "renamed");
        // Assert.Same requires the list to update the existing item in place on a rename, so a
        // selection held by reference survives.
        Assert.Same(list.TextChannels[1], list.SelectedTextChannelItem);
    }

    [AvaloniaFact]
    public async Task JoinVoice_PendingThenMember_MuteShows_SecondClientAddsTile_LeaveRemoves()
    {
        var (host, _) = await AppHost.StartAsync();
        await using var _h = host;
        var rtc = host.Get<IRtcService>();
        var list = host.Get<ChannelListViewModel>();
        VoiceChannelItemViewModel voice = list.VoiceChannels[0];
        // Collects the opacity of each tile as it is added, so the order of additions can be
        // checked even though the first tile is soon replaced.
        var opacities = new List<double>();
        voice.Participants.CollectionChanged += (_, e) =>
            opacities.AddRange(e.NewItems?.Cast<VoiceParticipantViewModel>().Select(p => p.DisplayOpacity) ?? []);

        // Joining adds a pending tile at opacity 0.4, then the confirmed member at 1.0; the
        // handler records both, in that order.
        await voice.JoinCommand.ExecuteAsync(null);
        await AppHost.WaitUntilAsync(() => voice.Participants.Any(p => !p.IsPending));
        Assert.Equal([0.4, 1.0], opacities); // pending (dimmed), then the member
        Assert.True(voice.IsCurrent);

        // Clicking the channel this client is in does nothing more.
        await voice.JoinCommand.ExecuteAsync(null);
        // Still exactly one tile, and it is this user's, so the second join neither duplicated the
        // tile nor left the channel.
        Assert.Equal(host.MySub, Assert.Single(voice.Participants).UserSub);

        // The panel toggles act on this client's voice session; the tile's flags change only after
        // the update reaches it, hence the wait.
        var panel = host.Get<VoicePanelViewModel>();
        await panel.ToggleMicrophoneCommand.ExecuteAsync(null);
        await panel.ToggleDeafenCommand.ExecuteAsync(null);
        await AppHost.WaitUntilAsync(() => voice.Participants.FirstOrDefault() is { IsMicMuted: true, IsDeafened: true });

        var bob = await host.ConnectOtherAsync("bob");
        await bob.JoinVoiceChannelAsync(new JoinVoiceChannelRequest(voice.Id, false, false), Cancel);
        await AppHost.WaitUntilAsync(() => voice.Participants.Count == 2);

        // Leaving through IRtcService rather than the view model still removes this user's tile
        // and clears IsCurrent.
        await rtc.LeaveAsync(Cancel);
        await AppHost.WaitUntilAsync(() => voice.Participants.Count == 1);
        Assert.Equal("bob", voice.Participants[0].UserSub);
        Assert.False(voice.IsCurrent);
    }

    /// <summary>
    /// Two clients signed in with the same sub, bob, count as two sessions of one user.
    /// </summary>
    [AvaloniaFact]
    public async Task SessionsOfOneUser_MakeOneTile_WithDeviceBadge()
    {
        var (host, _) = await AppHost.StartAsync();
        await using var _h = host;
        var list = host.Get<ChannelListViewModel>();
        VoiceChannelItemViewModel voice = list.VoiceChannels[0];
        var phone = await host.ConnectOtherAsync("bob");
        var laptop = await host.ConnectOtherAsync("bob");

        // The phone joins with the first flag set and the laptop without it; once the laptop
        // leaves, the tile reads muted, so IsMicMuted combines that flag across sessions.
        await phone.JoinVoiceChannelAsync(new JoinVoiceChannelRequest(voice.Id, true, false), Cancel);
        await laptop.JoinVoiceChannelAsync(new JoinVoiceChannelRequest(voice.Id, false, false), Cancel);
        // SingleOrDefault gives null while there are no tiles but throws if there are two, so a
        // second tile fails the test instead of being waited out.
        await AppHost.WaitUntilAsync(() => voice.Participants.SingleOrDefault()?.DeviceCount == 2);
        // Kept by reference: the later asserts require this same object to update when a session
        // leaves.
        VoiceParticipantViewModel tile = voice.Participants[0];
        Assert.True(tile.ShowDeviceBadge);
        Assert.False(tile.IsMicMuted); // muted only when every session is

        await laptop.LeaveVoiceChannelAsync(voice.Id, Cancel);
        await AppHost.WaitUntilAsync(() => tile.DeviceCount == 1);
        Assert.False(tile.ShowDeviceBadge);
        Assert.True(tile.IsMicMuted);
    }

    [AvaloniaFact]
    public async Task EditChannel_Renames_EmptyNameRefused_ServerErrorShown()
    {
        var (host, _) = await AppHost.StartAsync();
        await using var _h = host;
        var list = host.Get<ChannelListViewModel>();
        TextChannelItemViewModel general = list.TextChannels[0];

        // EditCommand opens the dialog by setting list.EditChannel; the null-forgiving operator
        // relies on that happening before the command returns.
        general.EditCommand.Execute(null);
        EditChannelViewModel edit = list.EditChannel!;
        // A whitespace-only name counts as empty: the save is refused with a message and the same
        // dialog stays open.
        edit.ChannelName = "  ";
        await edit.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Channel name cannot be empty.", edit.ErrorMessage);
        Assert.Same(edit, list.EditChannel);

        edit.ChannelName = "lobby";
        await edit.SaveCommand.ExecuteAsync(null);
        // A successful save closes the dialog at once, while the channel's name changes only when
        // the server's update arrives.
        Assert.Null(list.EditChannel);
        await AppHost.WaitUntilAsync(() => general.Channel.Name == "lobby");

        general.EditCommand.Execute(null);
        edit = list.EditChannel!;
        // bob deletes the channel while the dialog is open, so the save fails with the server's
        // error text, and IsSaving must be reset afterwards.
        var bob = await host.ConnectOtherAsync("bob");
        await bob.DeleteChannelAsync(general.Channel, Cancel);
        edit.ChannelName = "gone";
        await edit.SaveCommand.ExecuteAsync(null);
        Assert.Contains("Unknown channel", edit.ErrorMessage);
        Assert.False(edit.IsSaving);
        // Cancel closes the dialog even after a failed save.
        edit.CancelCommand.Execute(null);
        Assert.Null(list.EditChannel);
    }

    [AvaloniaFact]
    public async Task ScreenShareView_DrawsFramesArrivingOffTheUiThread()
    {
        var source = new FrameSource();
        // The view model takes the source, a title and a callback that does nothing here.
        var view = new ScreenShareView { DataContext = new ScreenShareViewModel(source, "bob's screen", () => { }) };
        var window = new Window { Content = view };
        window.Show();

        // One red pixel and one blue, as Rgb24, sent from another thread.
        await Task.Run(() => source.Send(new RtcVideoFrame([255, 0, 0, 0, 0, 255], 2, 1, RtcVideoFormat.Rgb24)), Cancel);
        // The image's Source becomes a WriteableBitmap only once the frame has crossed to the UI
        // thread and been drawn, so the wait covers that hop.
        await AppHost.WaitUntilAsync(() => view.FindControl<Image>("Frame")!.Source is WriteableBitmap);

        var bitmap = (WriteableBitmap)view.FindControl<Image>("Frame")!.Source!;
        using var buffer = bitmap.Lock();
        // Two pixels of 4 bytes each make 8 bytes: red 255,0,0 becomes 0,0,255,255 and blue
        // 0,0,255 becomes 255,0,0,255, each RGB triple reversed with an opaque alpha of 255 added.
        var pixels = new byte[8];
        System.Runtime.InteropServices.Marshal.Copy(buffer.Address, pixels, 0, 8);
        Assert.Equal(new byte[] { 0, 0, 255, 255, 255, 0, 0, 255 }, pixels); // Bgra
        window.Close();
    }

    /// <summary>
    /// A video source whose frames come only from Send, reporting a fixed 2 by 1 size that matches
    /// the frame the test sends.
    /// </summary>
    private sealed class FrameSource : IVideoSource
    {
        public event Action<RtcVideoFrame>? FrameAvailable;

        public int Width => 2;

        public int Height => 1;

        /// <summary>
        /// Raises FrameAvailable on the caller's thread; called inside Task.Run, so the subscriber
        /// receives the frame off the UI thread.
        /// </summary>
        public void Send(RtcVideoFrame frame) => FrameAvailable?.Invoke(frame);
    }
}

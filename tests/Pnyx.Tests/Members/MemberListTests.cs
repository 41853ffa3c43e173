using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using CommunityToolkit.Mvvm.Input;
using Evlatia.Charon.Client.DependencyInjection.Contracts.Services;
using Evlatia.Charon.Client.Models;
using Evlatia.Charon.Client.Rtc;
using Pnyx.Tests.Channels;
using Pnyx.ViewModels.Main.Channels;
using Pnyx.ViewModels.Main.Members;
using Pnyx.Views.Main.Shared;
using Xunit;

namespace Pnyx.Tests.Members;

/// <summary>The member column and the user context menu through the program's services.</summary>
public sealed class MemberListTests
{
    private static CancellationToken Cancel => TestContext.Current.CancellationToken;

    [AvaloniaFact]
    public async Task Members_OnlineFirst_PresenceFollows_RoleColourNamesTheUser()
    {
        var (host, _) = await AppHost.StartAsync();
        await using var _h = host;
        var members = host.Get<MemberListViewModel>();
        var bob = await host.ConnectOtherAsync("bob");
        await AppHost.WaitUntilAsync(() => members.OnlineMembers.Count == 2);
        Assert.Null(members.OnlineMembers.Single(m => m.UserSub == "bob").NameColor);

        // user1 is the owner: the first to connect.
        var low = await host.Get<IRoleService>().CreateAsync(new CustomRole("Low", "#00ff00", []), Cancel);
        var high = await host.Get<IRoleService>().CreateAsync(new CustomRole("High", "#ff0000", []), Cancel);
        await host.Get<IRoleService>().UpdateAsync(low with { Members = ["bob"] }, Cancel);
        await host.Get<IRoleService>().UpdateAsync(high with { Members = ["bob"] }, Cancel);
        await AppHost.WaitUntilAsync(() => members.OnlineMembers.Single(m => m.UserSub == "bob").NameColor == "#ff0000");

        await bob.DisposeAsync();
        await AppHost.WaitUntilAsync(() => members.OfflineMembers.Any(m => m.UserSub == "bob"));
        Assert.Equal(host.MySub, Assert.Single(members.OnlineMembers).UserSub);
        Assert.Equal("OFFLINE — 1", members.OfflineHeader);

        await host.ConnectOtherAsync("bob");
        await AppHost.WaitUntilAsync(() => members.OnlineMembers.Count == 2);
    }

    [AvaloniaFact]
    public async Task Owner_MenuOffersVolumeKickRoles_AssignsAndRemovesRole_KicksFromVoice()
    {
        var (host, _) = await AppHost.StartAsync();
        await using var _h = host;
        var members = host.Get<MemberListViewModel>();
        var bob = await host.ConnectOtherAsync("bob");
        var voiceId = host.Get<ChannelListViewModel>().VoiceChannels[0].Id;
        var left = new TaskCompletionSource<VoiceParticipantLeftNotification>();
        bob.VoiceParticipantLeft += n => left.TrySetResult(n);
        await bob.JoinVoiceChannelAsync(new JoinVoiceChannelRequest(voiceId, false, false), Cancel);
        await host.Get<IRoleService>().CreateAsync(new CustomRole("Mods", null, []), Cancel);
        await AppHost.WaitUntilAsync(() => host.Get<IRoleService>().Roles.Count == 1
            && host.Get<IChannelService>().Channels.Any(c => c.VoiceMembers.Count == 1));
        await AppHost.WaitUntilAsync(() => members.OnlineMembers.Any(m => m.UserSub == "bob"));

        var menu = new UserContextMenu { ViewModel = members.OnlineMembers.Single(m => m.UserSub == "bob").ContextMenuViewModel };
        Assert.Equal(["header", "Separator", "volume", "Kick from Voice", "Roles"], Describe(menu));
        Assert.True(menu.ViewModel!.Header is { IsOnline: true, IsInVoice: true, DisplayName: "bob" });

        // Assign, then remove, the role from the menu.
        var role = (MenuItem)((MenuItem)menu.Items[4]!).Items[0]!;
        Assert.Equal(("Mods", false), ((string)role.Header!, role.IsChecked));
        await ((IAsyncRelayCommand)role.Command!).ExecuteAsync(null);
        await AppHost.WaitUntilAsync(() => host.Get<IRoleService>().Roles[0].Members.SequenceEqual(["bob"]));
        var toggles = menu.ViewModel.RoleItemsFactory!()!;
        Assert.True(toggles[0].IsAssigned);
        await toggles[0].ToggleCommand.ExecuteAsync(null);
        await AppHost.WaitUntilAsync(() => host.Get<IRoleService>().Roles[0].Members.Count == 0);

        // Kick from bob's voice tile: bob's client hears that its session left.
        var voice = host.Get<ChannelListViewModel>().VoiceChannels[0];
        await AppHost.WaitUntilAsync(() => voice.Participants.Count == 1);
        var tile = voice.Participants.Single();
        var tileMenu = new UserContextMenu { ViewModel = tile.ContextMenu };
        Assert.Equal(["header", "Separator", "volume", "Kick from Voice", "Roles"], Describe(tileMenu));
        Assert.True(tile.ContextMenu.Header.IsInVoice);
        await ((IAsyncRelayCommand)((MenuItem)tileMenu.Items[3]!).Command!).ExecuteAsync(null);
        Assert.Equal("bob", (await left.Task.WaitAsync(TimeSpan.FromSeconds(10), Cancel)).UserSub);
    }

    [AvaloniaFact]
    public async Task Member_WithoutPermissions_SeesNoKickOrRoles_VolumeSliderSetsRtcVolume()
    {
        var (host, others) = await AppHost.StartAsync("owner");
        await using var _h = host;
        var members = host.Get<MemberListViewModel>();
        var voiceId = host.Get<ChannelListViewModel>().VoiceChannels[0].Id;
        await others[0].JoinVoiceChannelAsync(new JoinVoiceChannelRequest(voiceId, false, false), Cancel);
        await others[0].CreateRoleAsync(new CustomRole("Mods", null, [new KickParticipantsPermission()]), Cancel);
        await AppHost.WaitUntilAsync(() => host.Get<IRoleService>().Roles.Count == 1
            && host.Get<IChannelService>().Channels.Any(c => c.VoiceMembers.Count == 1));

        var ownerMenu = new UserContextMenu { ViewModel = members.OnlineMembers.Single(m => m.UserSub == "owner").ContextMenuViewModel };
        Assert.Equal(["header", "Separator", "volume"], Describe(ownerMenu));
        var selfMenu = new UserContextMenu { ViewModel = members.OnlineMembers.Single(m => m.UserSub == host.MySub).ContextMenuViewModel };
        Assert.Equal(["header"], Describe(selfMenu));

        // The slider sets the volume of the owner's voice session in IRtcService.
        ((StackPanel)((MenuItem)ownerMenu.Items[2]!).Header!).Children.OfType<Slider>().Single().Value = 50;
        string session = host.Get<IChannelService>().Channels.SelectMany(c => c.VoiceMembers).Single().SessionId;
        Assert.Equal(0.5f, host.Get<IRtcService>().GetParticipantVolume(session));

        // The kick permission through a role shows the kick item the next time the menu is built.
        var role = host.Get<IRoleService>().Roles[0];
        await others[0].UpdateRoleAsync(role with { Members = [host.MySub] }, Cancel);
        await AppHost.WaitUntilAsync(() => host.Get<IRoleService>().Roles[0].Members.Count == 1);
        ownerMenu.ViewModel = null;
        ownerMenu.ViewModel = members.OnlineMembers.Single(m => m.UserSub == "owner").ContextMenuViewModel;
        Assert.Equal(["header", "Separator", "volume", "Kick from Voice"], Describe(ownerMenu));
    }

    private static IEnumerable<string> Describe(UserContextMenu menu) => menu.Items.Select(item => item switch
    {
        MenuItem { Header: UserContextMenuHeaderView } => "header",
        MenuItem { Header: string text } => text,
        MenuItem { Header: StackPanel } => "volume",
        _ => item!.GetType().Name,
    });
}

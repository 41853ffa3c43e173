using System.Diagnostics;
using Evlatia.Charon.Client.DependencyInjection.Contracts.Services;
using Evlatia.Charon.Client.Models;
using Pnyx.Core.Configuration;

namespace Pnyx.Infrastructure.Sounds;

/// <summary>
/// Plays the selected pack's sound for each new message from someone else while notification
/// sounds are on, through the first of paplay / aplay found on PATH (no sound without either).
/// </summary>
public sealed class NotificationSoundPlayer
{
    private static readonly string[] Players = ["paplay", "aplay"];

    private readonly IAppSettingsService _settings;
    private readonly IUserService _userService;

    public NotificationSoundPlayer(IMessageService messageService, IUserService userService, IAppSettingsService settings)
    {
        _settings = settings;
        _userService = userService;
        messageService.MessageReceived += OnMessageReceived;
    }

    private void OnMessageReceived(MessageNotification notification)
    {
        if (SoundFor(notification) is { } wav)
        {
            _ = PlayAsync(wav);
        }
    }

    /// <summary>
    /// The WAV to play for that message: null while sounds are off or when the current user wrote
    /// it.
    /// </summary>
    public byte[]? SoundFor(MessageNotification notification)
    {
        AppSettings current = _settings.Current;
        if (!current.PlayNotificationSounds || notification.Message.AuthorSub == _userService.CurrentUser?.Sub)
        {
            return null;
        }

        return NotificationSound.ForPack(SoundPacks.Directory, current.SelectedSoundPack, current.NotificationVolume);
    }

    private static async Task PlayAsync(byte[] wav)
    {
        string? player = Players.FirstOrDefault(IsOnPath);
        if (player == null)
        {
            return;
        }

        string file = Path.Combine(Path.GetTempPath(), $"pnyx-notify-{Guid.NewGuid():N}.wav");
        try
        {
            await File.WriteAllBytesAsync(file, wav).ConfigureAwait(false);
            using var process = Process.Start(new ProcessStartInfo(player, [file]) { UseShellExecute = false });
            if (process != null)
            {
                await process.WaitForExitAsync().ConfigureAwait(false);
            }
        }
        catch (Exception)
        {
            // A sound that cannot play is skipped; the message still shows.
        }
        finally
        {
            File.Delete(file);
        }
    }

    private static bool IsOnPath(string name) =>
        (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
        .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
        .Any(dir => File.Exists(Path.Combine(dir, name)));
}

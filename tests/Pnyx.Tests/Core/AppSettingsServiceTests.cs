/*
 * Checks that the settings service saves to ApplicationData/evlatia/pnyx/settings.json and that a
 * new service instance reads the values back, and that a missing or unparseable file yields the
 * defaults, which Save then replaces. Each test builds its own CoreHost without servers, since the
 * settings service needs no connection.
 */
using Pnyx.Core.Configuration;
using Xunit;

namespace Pnyx.Tests.Core;

/// <summary>
/// ApplicationData is the test run's own folder (<see cref="TestConfigHome"/>), never the real
/// ~/.config; each test starts without a settings file.
/// </summary>
public sealed class AppSettingsServiceTests
{
    /// <summary>
    /// The path the tests expect the service to use; DoNotVerify returns it even when the folder
    /// does not exist yet.
    /// </summary>
    private static readonly string SettingsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "evlatia", "pnyx", "settings.json");

    /// <summary>
    /// xUnit creates a new instance for every test, so this deletion runs before each one.
    /// </summary>
    public AppSettingsServiceTests()
    {
        if (File.Exists(SettingsFile))
            File.Delete(SettingsFile);
    }

    [Fact]
    public async Task Save_WritesTheFile_AndANewInstanceReadsItBack()
    {
        // The first host is disposed before the second is built, so the second can only see what
        // reached the disk.
        await using (var host = new CoreHost())
        {
            var service = host.Get<IAppSettingsService>();
            // Each field is set away from its default, so the read-back proves that it was stored
            // and not defaulted.
            var settings = service.Current;
            settings.IsDarkTheme = false;
            settings.FontSize = 18;
            settings.PlayNotificationSounds = false;
            settings.NotificationVolume = 35;
            settings.SelectedSoundPack = "Soft";
            settings.ServerUrl = "http://127.0.0.1:5070";
            service.Save(settings);
            Assert.True(File.Exists(SettingsFile));
        }

        await using var next = new CoreHost();
        var read = next.Get<IAppSettingsService>().Current;
        Assert.Equal((false, 18.0, false, 35, "Soft", "http://127.0.0.1:5070"),
            (read.IsDarkTheme, read.FontSize, read.PlayNotificationSounds, read.NotificationVolume, read.SelectedSoundPack, read.ServerUrl));
    }

    /// <summary>
    /// null means no file at all; the other case is JSON cut off mid-value.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("{ \"IsDarkTheme\": fal")]
    public async Task AbsentOrCorruptFile_GivesTheDefaults_AndSaveReplacesIt(string? fileText)
    {
        if (fileText is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
            File.WriteAllText(SettingsFile, fileText);
        }
        await using var host = new CoreHost();
        var service = host.Get<IAppSettingsService>();

        var current = service.Current;
        // The defaults: dark theme, size 14, sounds on, volume 80, pack Default and an empty
        // server URL.
        Assert.Equal((true, 14.0, true, 80, "Default", ""),
            (current.IsDarkTheme, current.FontSize, current.PlayNotificationSounds, current.NotificationVolume, current.SelectedSoundPack, current.ServerUrl));

        // Saving a new AppSettings with only the volume set replaces Current and the file; the
        // space after the colon shows the file is written indented.
        service.Save(new AppSettings { NotificationVolume = 10 });
        Assert.Equal(10, service.Current.NotificationVolume);
        Assert.Contains("\"NotificationVolume\": 10", File.ReadAllText(SettingsFile));
    }
}

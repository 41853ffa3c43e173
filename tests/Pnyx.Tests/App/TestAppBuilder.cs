using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Pnyx.Tests.App.TestAppBuilder))]

namespace Pnyx.Tests.App;

/// <summary>
/// The program's App on the headless platform, drawn with Skia; App composes and connects
/// nothing outside the desktop lifetime.
/// </summary>
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<global::Pnyx.App>()
            .UseSkia()
            .WithInterFont()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

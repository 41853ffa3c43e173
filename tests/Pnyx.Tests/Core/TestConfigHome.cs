using System.Runtime.CompilerServices;

namespace Pnyx.Tests.Core;

/// <summary>
/// Points XDG_CONFIG_HOME (ApplicationData on Linux) at a fresh folder for the whole test run, so
/// tests never read or write the real ~/.config: the settings file, and the resolver cache that
/// sign-in fills with the stand-ins' random ports (a stale entry for a reused port would name a
/// dead issuer).
/// </summary>
internal static class TestConfigHome
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        var folder = Directory.CreateTempSubdirectory("pnyx-tests-config-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(folder, recursive: true);
    }
}

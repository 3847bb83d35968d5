using System.Runtime.CompilerServices;

namespace EvviLix.Tests;

static class Isolation
{
    /// <summary>Every test run keeps its profile (pins, sessions, settings, workspaces) in a fresh folder.</summary>
    [ModuleInitializer]
    internal static void FreshProfile()
    {
        var home = Directory.CreateTempSubdirectory("evvilix-home").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
        Environment.SetEnvironmentVariable("EVVILIX_HOME", Path.Combine(home, ".evvilix"));
        // .NET names a special folder on Linux only once it exists.
        Directory.CreateDirectory(Path.Combine(home, "data"));
        Directory.CreateDirectory(Path.Combine(home, "config"));
    }
}

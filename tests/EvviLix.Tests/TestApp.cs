using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(EvviLix.Tests.TestApp))]

namespace EvviLix.Tests;

/// <summary>The program's own App, headless, for tests of view models and views.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<EvviLix.UI.App>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

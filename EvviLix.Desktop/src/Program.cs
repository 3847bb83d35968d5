/*
 * Chooses one of three startup modes: a Windows-only library unmount request with no UI, the
 * normal Avalonia window app when tray arguments don't parse, or a tray app kept to one process by
 * a named mutex.
 */
using Avalonia;
using EvviLix.Client;
using EvviLix.UI;
using EvviLix.UI.Shell;
using EvviLix.UI.Tray;

namespace EvviLix.Desktop;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Matches exactly two arguments; an id that fails to parse still exits without showing any
        // UI.
        if (OperatingSystem.IsWindows() && args is ["--unmount-library", var libText])
        {
            if (Guid.TryParse(libText, out var id))
                ExplorerLibrary.RequestUnmount(id);
            return;
        }
        var tray = TrayArgs.Parse(args);
        if (tray is null)
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        else
        {
            var mutex = new Mutex(true, @"Local\EvviLixServerTray", out var firstTrayProcess);
            try
            {
                // Another tray process already holds the mutex, so forward a start request only
                // when a root is given, then exit after at most 30 seconds.
                if (!firstTrayProcess)
                {
                    if (tray.Start && tray.Root.Length > 0)
                        LocalServerControl.AskTray("start\t" + tray.Root + "\t" + tray.Listen, 3000).Wait(30000);
                    return;
                }
                App.Tray = tray;
                // Explicit shutdown keeps the tray app running after its windows close.
                BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, Avalonia.Controls.ShutdownMode.OnExplicitShutdown);
            }
            finally { mutex?.Dispose(); }
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}

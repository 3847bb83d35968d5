/*
 * Picks the startup path once Avalonia is ready: a desktop run with Tray set creates a tray object
 * instead of a window, any other desktop run opens a connect window, and a single-view run shows a
 * web view of ServerOrigin.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using EvviLix.UI.Controls;
using EvviLix.UI.Tray;
using EvviLix.UI.Views;

namespace EvviLix.UI;

public class App : Application
{
    public static string ServerOrigin { get; set; } = "https://127.0.0.1:7878";

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        GridSort.Install();
    }

    /// <summary>
    /// Must be assigned before framework initialization completes to take the tray path.
    /// </summary>
    public static TrayArgs? Tray { get; set; }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime && Tray != null)
        {
            // No window is created here, so the app stays running until something calls shutdown.
            lifetime.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            _ = new ServerTray(Tray);
        }
        else if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime classic)
        {
            classic.ShutdownMode = ShutdownMode.OnLastWindowClose;
            string? devResume = null;
            string[] args = classic.Args ?? [];
            // With args ["--dev-resume", "x"], i is 0 and devResume becomes "x"; a trailing flag
            // with no value leaves devResume null.
            int i = System.Array.IndexOf(args, "--dev-resume");
            if (i >= 0 && i + 1 < args.Length) devResume = args[i + 1];
            classic.MainWindow = new ConnectWindow(devResume);
        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime single)
        {
            single.MainView = new WebRoot(ServerOrigin);
        }
        base.OnFrameworkInitializationCompleted();
    }
}

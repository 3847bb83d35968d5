/*
 * Binds a ShellWindow to its view model by setting the data context, attaching the named child
 * view, and wiring events both ways, so that the view model can stop mounts, refresh, raise,
 * relaunch or reconnect through this window.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using EvviLix.UI.Shell;

namespace EvviLix.UI.Views;

public partial class ShellWindow : Window
{
    public ShellWindow()
    {
        InitializeComponent();
    }

    public ShellWindow(ShellViewModel vm) : this()
    {
        DataContext = vm;
        var view = this.FindControl<ShellView>("View")!;
        view.Attach(vm);
        Closed += (_, _) => vm.StopMounts();
        Activated += (_, _) => vm.RefreshSoon(detail: true);
        vm.ReviewScreenRequested += () =>
        {
            // A minimized window is restored first, because Activate alone would leave it
            // minimized.
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }

            Activate();
        };
        view.ExitRequested = Close;
        vm.RelaunchRequested += () =>
        {
            Close();
            // The app is shut down only when it runs under the classic desktop lifetime; otherwise
            // the window just closes.
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime app)
            {
                app.Shutdown();
            }
        };
        view.ReconnectRequested = () =>
        {
            // The new window is shown before this one closes, so one window is always open.
            new ConnectWindow().Show();
            Close();
        };
    }
}

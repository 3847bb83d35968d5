using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using EvviLix.Client;
using EvviLix.UI.Shell;

namespace EvviLix.UI.Tray;

/// <summary>
/// The server tray: a notification-area icon that runs the local EvviLix server under a
/// <see cref="ServerSupervisor"/> and offers Start, Stop, Restart, the server's log and Quit. On
/// Windows and macOS it also answers the desktop app over the <see cref="LocalServerControl.PipeName"/>
/// pipe: one line in (<c>state</c>, or <c>start\t&lt;root&gt;\t&lt;listen&gt;</c>), one line out (the
/// server as JSON, or <c>error\t&lt;message&gt;</c>).
/// </summary>
public sealed class ServerTray
{
    /// <summary>The App discards its reference: this one keeps the tray for the life of the process.</summary>
    static ServerTray? current;

    readonly ServerSupervisor supervisor;
    readonly TrayIcon icon;
    readonly NativeMenuItem status = new() { IsEnabled = false };
    readonly NativeMenuItem start = new("Start");
    readonly NativeMenuItem stop = new("Stop");
    readonly NativeMenuItem restart = new("Restart");
    readonly NativeMenuItem log = new("Watch the server's log");
    readonly NativeMenuItem quit = new("Quit");
    string problem = "";

    public ServerTray(TrayArgs args)
    {
        current = this;
        supervisor = new ServerSupervisor(args.Root, args.Listen);
        start.Click += (_, _) => Run(() => supervisor.Start());
        stop.Click += (_, _) => Run(supervisor.Stop);
        restart.Click += (_, _) => Run(supervisor.Restart);
        log.Click += (_, _) => OpenLog();
        quit.Click += async (_, _) => await Quit();
        var menu = new NativeMenu();
        foreach (var item in new NativeMenuItemBase[] { status, new NativeMenuItemSeparator(), start, stop, restart,
                     new NativeMenuItemSeparator(), log, new NativeMenuItemSeparator(), quit })
            menu.Items.Add(item);
        icon = new TrayIcon { Menu = menu, IsVisible = true };
        TrayIcon.SetIcons(Application.Current!, [icon]);
        // The supervisor reports from the server's threads; the menu changes on the UI thread.
        supervisor.Changed += () => Dispatcher.UIThread.Post(Show);
        Show();
        if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()) _ = Serve();
        if (args.Start) Run(() => supervisor.Start());
    }

    /// <summary>Runs a menu action; a failure is shown in the menu's status line and the tooltip.</summary>
    async void Run(Func<Task> action)
    {
        problem = "";
        try { await action(); }
        catch (Exception e) when (e is EvviLixException or IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            problem = e.Message;
        }
        Show();
    }

    void Show()
    {
        var owns = supervisor.Owns;
        var phase = supervisor.Phase;
        var text = problem.Length > 0 ? "Error: " + problem
            : supervisor.LastError.Length > 0 && phase == "failed" ? supervisor.LastError
            : phase switch
            {
                "running" => $"Running on {supervisor.Listen}" + (supervisor.Since is { } since ? $" since {since:HH:mm}" : ""),
                "starting" => $"Starting on {supervisor.Listen}…",
                _ => owns ? phase : "Stopped",
            };
        status.Header = "EvviLix server: " + text;
        icon.ToolTipText = $"EvviLix server ({supervisor.Root})\n{text}";
        start.IsEnabled = !owns;
        stop.IsEnabled = owns;
        restart.IsEnabled = owns;
        icon.Icon = Mark(phase == "running" ? Native.Ok : phase == "starting" ? Native.Signal
            : phase == "failed" || problem.Length > 0 ? Native.Error : Native.Dim);
    }

    /// <summary>The tray mark: a dot in the state's colour, drawn here since the app ships no icon file.</summary>
    static WindowIcon Mark(IBrush brush)
    {
        var bitmap = new RenderTargetBitmap(new PixelSize(32, 32));
        using (var context = bitmap.CreateDrawingContext())
        {
            context.DrawEllipse(Native.Ink, null, new Point(16, 16), 15, 15);
            context.DrawEllipse(brush, null, new Point(16, 16), 10, 10);
        }
        var png = new MemoryStream();
        bitmap.Save(png, new PngBitmapEncoderOptions());
        png.Position = 0;
        return new WindowIcon(png);
    }

    /// <summary>Opens serve.log in the system's viewer for text files.</summary>
    void OpenLog()
    {
        var path = Path.Combine(supervisor.Root, "serve.log");
        problem = "";
        if (!File.Exists(path)) problem = "No log yet in " + supervisor.Root;
        else
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { problem = e.Message; }
        Show();
    }

    /// <summary>Stops the server the tray runs (gracefully, as Stop does), then ends the tray.</summary>
    async Task Quit()
    {
        quit.IsEnabled = false;
        await supervisor.Stop();
        icon.IsVisible = false;
        current = null;
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            lifetime.Shutdown();
    }

    /// <summary>The pipe the desktop app asks; one request per connection, one at a time.</summary>
    async Task Serve()
    {
        while (current == this)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(LocalServerControl.PipeName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync();
                var reader = new StreamReader(pipe, Encoding.UTF8);
                var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
                var request = await reader.ReadLineAsync() ?? "";
                await writer.WriteLineAsync(await Answer(request));
            }
            // A client that went away mid-request, or the pipe still closing: the next round gets a
            // fresh pipe, after a pause so a pipe that cannot be made does not spin.
            catch (IOException) { await Task.Delay(200); }
            catch (UnauthorizedAccessException)
            {
                // Another tray owns the pipe name: this one cannot answer, so it stops listening.
                return;
            }
        }
    }

    async Task<string> Answer(string request)
    {
        var parts = request.Split('\t');
        try
        {
            switch (parts[0])
            {
                case "state":
                    break;
                case "start" when parts.Length == 3:
                    // Asked for the server it already runs: nothing to do but report it.
                    if (!(supervisor.Owns && parts[1] == supervisor.Root))
                    {
                        supervisor.Retarget(parts[1], parts[2]);
                        await supervisor.Start();
                    }
                    break;
                default:
                    return "error\tUnknown request: " + parts[0];
            }
            return JsonSerializer.Serialize(supervisor.Snapshot(), Json.Options);
        }
        catch (Exception e) when (e is EvviLixException or IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return "error\t" + e.Message.ReplaceLineEndings(" ");
        }
        finally { Dispatcher.UIThread.Post(Show); }
    }
}

using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using EvviLix.Client;
using EvviLix.UI.Shell;
using EvviLix.UI.Tray;

using static EvviLix.Tests.Waits;

namespace EvviLix.Tests;

/// <summary>The server tray (`--server-tray`), its supervisor, and starting a local server from the Connect window.</summary>
public class TrayTests
{
    [AvaloniaFact]
    public async Task TrayWithStartRunsTheServerAndItsMenuStopsIt()
    {
        // Each test takes its own free port, so the Listening checks only ever see a server this
        // test started.
        var (root, listen) = (NewRoot(), $"127.0.0.1:{StandIn.FreePort()}");
        _ = new ServerTray(TrayArgs.Parse(["--server-tray", "--root", root, "--listen", listen, "--start"])!);
        // The tray registers exactly one icon with the application; the first item of its menu is
        // the status line the test waits on.
        var menu = TrayIcon.GetIcons(Application.Current!)!.Single().Menu!.Items.OfType<NativeMenuItem>().ToList();
        // StartsWith, because more text may follow the address in the status line.
        await Until(() => menu[0].Header!.StartsWith("EvviLix server: Running on " + listen));
        Assert.True(LocalServerControl.Listening(listen));

        // What a tray host does when the user picks Stop in the icon's menu.
        ((INativeMenuItemExporterEventsImplBridge)menu.Single(m => m.Header == "Stop")).RaiseClicked();
        await Until(() => menu[0].Header == "EvviLix server: Stopped");
        Assert.False(LocalServerControl.Listening(listen));
        // Once stopped, Start is offered again.
        Assert.True(menu.Single(m => m.Header == "Start").IsEnabled);
    }

    [AvaloniaFact]
    public async Task RestartFromAdministrationBringsTheServerBackUnderTheSupervisor()
    {
        var listen = $"127.0.0.1:{StandIn.FreePort()}";
        var supervisor = new ServerSupervisor(NewRoot(), listen);
        await supervisor.Start();
        Assert.Equal("running", supervisor.Phase);
        var first = supervisor.Pid;
        var (server, hello) = await SignIn("https://" + listen);

        await new AdminViewModel(new ShellViewModel(server, hello)).RestartServerCommand.ExecuteAsync(null);
        // Waiting on the phase alone could pass before the restart began; a different pid shows a
        // new process is running.
        await Until(() => supervisor.Phase == "running" && supervisor.Pid is { } p && p != first);
        await server.Hello();
        await supervisor.Stop();
        Assert.False(supervisor.Owns);
        // The process's exit handler sets the phase, and may run after Stop has seen the process gone.
        await Until(() => supervisor.Phase == "stopped");
    }

    [Fact]
    public async Task ConnectWindowStartRunsTheServerAndSignInWorks()
    {
        var listen = $"127.0.0.1:{StandIn.FreePort()}";
        var local = await LocalServerControl.Start(NewRoot(), listen);
        try
        {
            Assert.True(local.Running);
            Assert.Equal("process", local.How);
            var (server, _) = await SignIn("https://" + listen);
            Assert.Empty(await server.Depots());
        }
        finally { if (local.Pid is { } pid) Process.GetProcessById(pid).Kill(true); }
    }

    [Fact]
    public void TrayArgsTakeRootListenAndStart()
    {
        // Without --server-tray, Parse returns null, so other command lines are never taken as a
        // tray.
        Assert.Null(TrayArgs.Parse(["--root", "/srv/x"]));
        // Flags may come in any order.
        Assert.Equal(new TrayArgs("/srv/x", "0.0.0.0:9000", true), TrayArgs.Parse(["--server-tray", "--start", "--listen", "0.0.0.0:9000", "--root", "/srv/x"]));
        // A trailing --listen with no value keeps the default address, and Start is false unless
        // --start is given.
        var plain = TrayArgs.Parse(["--server-tray", "--root", "/srv/x", "--listen"])!;
        Assert.Equal(("/srv/x", "127.0.0.1:7878", false), (plain.Root, plain.Listen, plain.Start));
    }

    [Fact]
    public async Task AFolderWithoutADatabaseIsRefused()
    {
        var empty = Directory.CreateTempSubdirectory("evvilix-empty").FullName;
        var listen = $"127.0.0.1:{StandIn.FreePort()}";
        var refused = await Assert.ThrowsAsync<EvviLixException>(() => LocalServerControl.Start(empty, listen));
        Assert.Equal("not_found", refused.Kind);
        Assert.Contains("evvilix server init", refused.Message);
        // The supervisor refuses the same folder.
        await Assert.ThrowsAsync<EvviLixException>(() => new ServerSupervisor(empty, listen).Start());
        Assert.False(LocalServerControl.Listening(listen));
        // A refused start leaves nothing behind in the folder.
        Assert.Empty(Directory.GetFiles(empty));
    }

    static string NewRoot()
    {
        // The "server" folder does not exist yet; init creates it inside the fresh temporary
        // folder.
        var root = Path.Combine(Directory.CreateTempSubdirectory("evvilix-srv").FullName, "server");
        var init = Process.Start(StandIn.Exe, ["server", "init", "--root", root, "--user", StandIn.User, "--password", StandIn.Password]);
        // The database has to exist before any server is started on this root.
        init.WaitForExit();
        return root;
    }

    static async Task<(ServerClient, Hello)> SignIn(string url)
    {
        var trust = new ServerTrust(new Uri(url));
        // While the pins are held, the first Hello must fail because the certificate is not yet
        // remembered; remembering the one it presented lets later clients through.
        using (await StandIn.HoldPins())
        {
            await Assert.ThrowsAsync<EvviLixException>(() => new ServerClient(url, trust.Handler()).Hello());
            trust.Remember(trust.Presented!);
        }
        // A new client with a handler made after Remember, so it accepts the remembered
        // certificate.
        var server = new ServerClient(url, trust.Handler());
        var hello = await server.Hello();
        await server.Login(StandIn.User, StandIn.Password);
        return (server, hello);
    }
}

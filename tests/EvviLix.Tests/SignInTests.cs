using Avalonia.Headless.XUnit;
using EvviLix.Client;
using EvviLix.UI.Shell;

using static EvviLix.Tests.Waits;

namespace EvviLix.Tests;

/// <summary>Signing in to the stand-in server and opening the workbench's view model on it.</summary>
public class SignInTests
{
    [Fact]
    public async Task SignInTrustsTheCertificateAndRefusesAWrongPassword()
    {
        using var s = new StandIn();
        var trust = new ServerTrust(new Uri(s.Url));
        var server = new ServerClient(s.Url, trust.Handler());
        // The first Hello fails because nothing is pinned yet. The certificate the server
        // presented is still recorded.
        var refused = await Assert.ThrowsAsync<EvviLixException>(() => server.Hello());
        Assert.Equal("unreachable", refused.Kind);
        Assert.NotNull(trust.Presented);
        Assert.False(trust.HasPin);
        using (await StandIn.HoldPins())
            trust.Remember(trust.Presented!);

        var hello = await server.Hello();
        Assert.Equal("evvilix", hello.Product);
        var denied = await Assert.ThrowsAsync<EvviLixException>(() => server.Login(StandIn.User, "wrong"));
        Assert.Equal("denied", denied.Kind);
        var login = await server.Login(StandIn.User, StandIn.Password);
        Assert.True(login.User.IsAdmin);
        // ExpiresNs is in nanoseconds, so milliseconds are scaled by 1,000,000. This checks the
        // session lasts more than 23 hours from now.
        Assert.True(login.ExpiresNs > DateTimeOffset.UtcNow.AddHours(23).ToUnixTimeMilliseconds() * 1_000_000);
        Assert.Empty(await server.Depots());
    }

    [Fact]
    public async Task AChangedCertificateIsRefusedThoughAPinExists()
    {
        int port;
        using (var first = new StandIn())
        {
            // The port is kept so a second server can start on the same address.
            port = first.Port;
            // Signing in here leaves a pin for this address.
            await first.SignIn();
        }
        // Another server root, another certificate, on the same address.
        using var second = new StandIn(port);
        var trust = new ServerTrust(new Uri(second.Url));
        using (await StandIn.HoldPins())
            Assert.True(trust.HasPin);
        // The pin exists but belongs to the first certificate, so the second server is refused.
        await Assert.ThrowsAsync<EvviLixException>(() => new ServerClient(second.Url, trust.Handler()).Hello());
        Assert.NotNull(trust.Presented);
    }

    [Fact]
    public async Task PasswordChangeTakesEffect()
    {
        using var s = new StandIn();
        var (server, _) = await s.SignIn();
        await server.PasswordChange(StandIn.Password, "n3w-secret");
        await Assert.ThrowsAsync<EvviLixException>(() => s.SignIn());
        await s.SignIn(StandIn.User, "n3w-secret");
    }

    [Fact]
    public async Task RelaunchResumesFromAHandoffTakenOnceFreshAndFromTheSessionFolder()
    {
        using var s = new StandIn();
        var (server, _) = await s.SignIn();
        var handoff = server.WriteHandoff();
        var h = ServerClient.TakeHandoff(handoff);
        Assert.NotNull(h);
        // A handoff can be taken only once; a second take returns null.
        Assert.Null(ServerClient.TakeHandoff(handoff));
        var resumed = new ServerClient(h.Server, new ServerTrust(new Uri(h.Server)).Handler());
        using (await StandIn.HoldPins())
            await resumed.Resume(h.Ticket);
        Assert.Equal(StandIn.User, resumed.User!.Name);

        var stale = server.WriteHandoff();
        // A handoff aged six minutes is refused as stale.
        File.SetLastWriteTimeUtc(stale, DateTime.UtcNow.AddMinutes(-6));
        Assert.Null(ServerClient.TakeHandoff(stale));
        var outside = Path.Combine(Path.GetTempPath(), Path.GetFileName(server.WriteHandoff()));
        // This copies a fresh handoff out of the session folder into the temp folder. Taken from
        // there, it is refused.
        File.Copy(handoff.Replace(Path.GetFileName(handoff), Path.GetFileName(outside)), outside);
        Assert.Null(ServerClient.TakeHandoff(outside));
        await Assert.ThrowsAsync<EvviLixException>(() => new ServerClient(h.Server, new ServerTrust(new Uri(h.Server)).Handler()).Resume("not-a-ticket"));
    }

    [AvaloniaFact]
    public async Task WorkbenchStartsOnTheServerAndShowsItsDepots()
    {
        using var s = new StandIn();
        var (server, hello) = await s.SignIn();
        await server.DepotCreate("main", "the main depot");
        await server.RepoCreate("//main/app");
        var vm = new ShellViewModel(server, hello);
        await vm.Start();
        Assert.True(vm.StartupComplete);
        // No startup step may be left failed, waiting or running.
        Assert.DoesNotContain(vm.StartupSteps, st => st.State is StartupStepVm.Failed or StartupStepVm.Waiting or StartupStepVm.Running);
        Assert.True(vm.AgentOnline);
        // The binder tree shows the depot's description and the last part of the repo path, "app".
        var titles = Flatten(vm.Binder).Select(n => n.Title).ToList();
        Assert.Contains("the main depot", titles);
        Assert.Contains("app", titles);
    }
}

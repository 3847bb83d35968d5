using Avalonia.Headless.XUnit;
using EvviLix.Client;
using EvviLix.UI.Shell;

namespace EvviLix.Tests;

/// <summary>Dev mode's relaunch into a new build, and the sign-in handoff it rests on.</summary>
public class DevModeTests
{
    [AvaloniaFact]
    public async Task RelaunchStartsTheBuildWithAHandoffThatSignsInWithoutAPassword()
    {
        using var s = new StandIn();
        var (server, hello) = await s.SignIn();
        var vm = new ShellViewModel(server, hello);
        // The build is a script that writes down how it was started.
        var app = Path.Combine(Directory.CreateTempSubdirectory("evvilix-build").FullName, "EvviLixDesktop");
        // The script writes its arguments to a .tmp file and renames it to .args, so the polling
        // below never reads a half-written file.
        File.WriteAllText(app, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$0.tmp\" && mv \"$0.tmp\" \"$0.args\"\n");
        // Executable bits are needed for the script to be started. This relies on Unix file modes.
        File.SetUnixFileMode(app, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var closing = false;
        // Relaunch must raise RelaunchRequested. The test records that it did.
        vm.RelaunchRequested += () => closing = true;
        vm.DevBuildReady(new DevBuild("1.2.3", 7, "Faster sync", app));
        Assert.True(vm.ToastOpen);
        Assert.Equal("EvviLix 1.2.3 @7 is built", vm.ReadyBuildTitle);

        await vm.RelaunchCommand.ExecuteAsync(null);
        Assert.True(closing);
        // The build starts in its own process, so this waits for its arguments file: up to 50 ×
        // 100 ms = 5 s.
        for (var i = 0; i < 50 && !File.Exists(app + ".args"); i++) await Task.Delay(100);
        var args = File.ReadAllLines(app + ".args");
        Assert.Equal("--dev-resume", args[0]);
        // args[1] is the handoff file's path. Taking it yields the server URL and ticket.
        var handoff = ServerClient.TakeHandoff(args[1])!;
        var resumed = new ServerClient(handoff.Server, new ServerTrust(new Uri(handoff.Server)).Handler());
        using (await StandIn.HoldPins())
            Assert.Equal(StandIn.User, (await resumed.Resume(handoff.Ticket)).User.Name);
    }

    [Fact]
    public async Task AHandoffInAFolderBesideTheSessionsFolderIsRefused()
    {
        using var s = new StandIn();
        var (server, _) = await s.SignIn();
        // ".../EvviLix/sessions-copy" starts with the text ".../EvviLix/sessions" and is still outside it.
        var beside = Path.Combine(Brand.LocalData, "sessions-copy", "handoff.json");
        Directory.CreateDirectory(Path.GetDirectoryName(beside)!);
        File.Copy(server.WriteHandoff(), beside);
        // The path begins with the sessions folder's text, yet the handoff is refused.
        Assert.Null(ServerClient.TakeHandoff(beside));
        // A refused handoff is left in place, not consumed.
        Assert.True(File.Exists(beside));
    }
}

using Avalonia.Headless.XUnit;
using EvviLix.Client;
using EvviLix.UI.Shell;
using static EvviLix.Tests.WikiTests;

using static EvviLix.Tests.Waits;

namespace EvviLix.Tests;

/// <summary>Administration through the pane's own view model (ShellViewModel.Admin) against the stand-in.</summary>
public class AdminTests
{
    /// <summary>The pane on one section, loaded.</summary>
    static async Task<AdminViewModel> Pane(ShellViewModel vm, int tab)
    {
        // Picking a section loads it; Refresh loads the one shown.
        if (vm.Admin.Tab == tab) await vm.Admin.LoadCommand.ExecuteAsync(null);
        else
        {
            // Setting the tab starts the load by itself, so the pane is read only once the shell
            // stops being busy.
            vm.Admin.Tab = tab;
            await Until(() => !vm.Busy);
        }
        return vm.Admin;
    }

    /// <summary>
    /// Throws unless exactly one entry has the key, so a renamed or repeated label fails here.
    /// </summary>
    static string Fact(IEnumerable<KeyValue> facts, string key) => facts.Single(f => f.Key == key).Value;

    [AvaloniaFact]
    public async Task ServerStatusStopStartAndRestartUnderTheSupervisor()
    {
        string root;
        int port;
        ServerClient server;
        using (var first = new StandIn())
        {
            (root, port) = (first.Root, first.Port);
            // The supervised server keeps this root's certificate, which this client has trusted.
            (server, _) = await first.SignIn();
        }
        var supervisor = new ServerSupervisor(root, $"127.0.0.1:{port}");
        await supervisor.Start();
        try
        {
            // The supervised process is a new server, so the client greets it and signs in again
            // before the shell is built from that greeting.
            var hello = await server.Hello();
            await server.Login(StandIn.User, StandIn.Password);
            var vm = new ShellViewModel(server, hello);
            var admin = await Pane(vm, 0);
            Assert.True(admin.ServerUp);
            Assert.Equal(root, Fact(admin.Facts, "Root"));
            Assert.Contains($"pid {supervisor.Pid}", Fact(admin.Facts, "Host"));
            Assert.Equal("1", Fact(admin.Counts, "Users"));

            var pid = supervisor.Pid;
            await admin.RestartServerCommand.ExecuteAsync(null);
            Assert.True(admin.ServerUp, vm.StatusText);
            // Phase, last error and status go into the message so a restart that kept the old
            // process shows why.
            Assert.True(pid != supervisor.Pid, $"{supervisor.Phase} {supervisor.LastError} {vm.StatusText}");
            Assert.Contains($"pid {supervisor.Pid}", Fact(admin.Facts, "Host"));

            // The confirmation must be typed exactly: "stop" leaves the server running and only
            // "STOP" stops it.
            vm.Ask = _ => Task.FromResult<string[]?>(["stop"]);
            await admin.StopServerCommand.ExecuteAsync(null);
            Assert.True(admin.ServerUp);
            vm.Ask = _ => Task.FromResult<string[]?>(["STOP"]);
            await admin.StopServerCommand.ExecuteAsync(null);
            Assert.False(admin.ServerUp);
            Assert.Equal("Not running", admin.ServerState);
            // The start below waits until the supervisor itself reports the old process stopped.
            await Until(() => supervisor.Phase == "stopped");

            // The start form takes the same root and address, so the client's address and trusted
            // certificate still fit.
            vm.Ask = _ => Task.FromResult<string[]?>([root, $"127.0.0.1:{port}"]);
            await admin.StartServerCommand.ExecuteAsync(null);
            Assert.True(admin.ServerUp, vm.StatusText);
        }
        finally
        {
            // Shutting down may fail when the server is already down; the supervisor is stopped
            // either way.
            try { await server.Shutdown(false); } catch (EvviLixException) { }
            await supervisor.Stop();
        }
    }

    [AvaloniaFact]
    public async Task DiscoveryTurnedOffAndItsSettingsSaved()
    {
        using var s = new StandIn();
        var vm = await Workbench(s);
        var admin = await Pane(vm, 0);
        Assert.True(admin.DiscoveryKnown);
        Assert.Equal("On  ·  this computer only", admin.DiscoveryState);
        Assert.Single(await Discovery.Find(s.Port, 700));
        await admin.ToggleDiscoveryCommand.ExecuteAsync(null);
        Assert.Equal("Off", admin.DiscoveryState);
        Assert.Empty(await Discovery.Find(s.Port, 700));
        await admin.LoadCommand.ExecuteAsync(null);
        // Find asks more than once; what matters is that both outcomes were counted.
        Assert.Matches("^[1-9][0-9]* answered, [1-9][0-9]* refused since start$", Fact(admin.DiscoveryFacts, "Queries"));
        vm.Ask = _ => Task.FromResult<string[]?>(["true", "Lab server", "7878", "false"]);
        await admin.DiscoverySettingsCommand.ExecuteAsync(null);
        Assert.Equal("Lab server", Fact(admin.DiscoveryFacts, "Shown as"));
        Assert.Equal("Lab server", (await vm.Server.Hello()).ServerName);
    }

    [AvaloniaFact]
    public async Task AUserMadeEditedDisabledAndEnabled()
    {
        using var s = new StandIn();
        var vm = await Workbench(s);
        var admin = await Pane(vm, 1);
        vm.Ask = _ => Task.FromResult<string[]?>(["bob", "Bob Bauer", "bob@example.org", "b0b-secret", "User"]);
        await admin.NewUserCommand.ExecuteAsync(null);
        Assert.Equal("bob", admin.SelectedUser?.Name);
        Assert.Equal("bob@example.org", admin.SelectedUser!.Email);
        vm.Ask = _ => Task.FromResult<string[]?>(["Robert Bauer", "rb@example.org", "Administrator"]);
        await admin.EditUserCommand.ExecuteAsync(null);
        // Bob is picked from the list again so the checks read the saved values.
        admin.SelectedUser = admin.Users.Single(u => u.Name == "bob");
        Assert.True(admin.SelectedUser.U.IsAdmin);
        Assert.Equal("Robert Bauer", admin.SelectedUser.FullName);

        // Bob signs in before being disabled so there is a live session to be ended.
        var (bob, _) = await s.SignIn("bob", "b0b-secret");
        // An empty, non-null answer confirms the prompt.
        vm.Ask = _ => Task.FromResult<string[]?>([]);
        await admin.ToggleDisabledCommand.ExecuteAsync(null);
        Assert.True(admin.Users.Single(u => u.Name == "bob").U.Disabled);
        Assert.Equal("denied", (await Assert.ThrowsAsync<EvviLixException>(() => s.SignIn("bob", "b0b-secret"))).Kind);
        // The session bob had is over too.
        await Assert.ThrowsAsync<EvviLixException>(() => bob.Depots());

        admin.SelectedUser = admin.Users.Single(u => u.Name == "bob");
        // Ask still returns the empty confirmation, so this enables bob again.
        await admin.ToggleDisabledCommand.ExecuteAsync(null);
        vm.Ask = _ => Task.FromResult<string[]?>(["n3w-secret", "n3w-secret"]);
        admin.SelectedUser = admin.Users.Single(u => u.Name == "bob");
        await admin.ResetPasswordCommand.ExecuteAsync(null);
        // Signing in proves bob is enabled again and has the new password.
        var (again, _) = await s.SignIn("bob", "n3w-secret");
        // Reloaded so the session count includes the sign-in just made.
        await admin.LoadCommand.ExecuteAsync(null);
        admin.SelectedUser = admin.Users.Single(u => u.Name == "bob");
        Assert.Equal(1, admin.SelectedUser.U.Sessions);
        await admin.EndSessionsCommand.ExecuteAsync(null);
        Assert.Equal(0, admin.Users.Single(u => u.Name == "bob").U.Sessions);
        await Assert.ThrowsAsync<EvviLixException>(() => again.Depots());
    }

    [AvaloniaFact]
    public async Task ARepositoryRenamedWithItsWorkspaceAndADepotDeletedAfterItsPathIsTyped()
    {
        using var s = new StandIn();
        var vm = await Workbench(s);
        await vm.Server.DepotCreate("main", "");
        await vm.Server.DepotCreate("old", "");
        await vm.Server.RepoCreate("//main/app");
        var ws = Directory.CreateTempSubdirectory("evvilix-ws").FullName;
        await vm.Agent.WorkspaceCreate(ws, s.Url, "//main/app", "main", "app");
        var admin = await Pane(vm, 2);
        // Depots and repositories share one list, ordered by path.
        Assert.Equal(["//main", "//main/app", "//old"], admin.Repos.Select(r => r.Path));

        admin.SelectedRepo = admin.Repos.Single(r => r.Path == "//main/app");
        vm.Ask = _ => Task.FromResult<string[]?>(["core"]);
        await admin.RenameRepoCommand.ExecuteAsync(null);
        // The pane comes back (reloaded in the background) once the workbench has read the new tree.
        await Until(() => admin.Repos.Select(r => r.Path).SequenceEqual(["//main", "//main/core", "//old"]));
        Assert.Equal("//main/core", (await vm.Agent.Workspaces()).Single(w => w.Root == ws).Repo);

        admin.SelectedRepo = admin.Repos.Single(r => r.Path == "//old");
        vm.Ask = _ => Task.FromResult<string[]?>(["//main"]);
        // The typed path must equal the selected one; a mismatch deletes nothing and says so.
        await admin.DeleteTargetCommand.ExecuteAsync(null);
        Assert.Contains(admin.Repos, r => r.Path == "//old");
        Assert.Equal("The path did not match.", vm.StatusText);
        admin.SelectedRepo = admin.Repos.Single(r => r.Path == "//old");
        vm.Ask = _ => Task.FromResult<string[]?>(["//old"]);
        await admin.DeleteTargetCommand.ExecuteAsync(null);
        // The deletion reloads the pane in the background, so the list is polled.
        await Until(() => admin.Repos.Select(r => r.Path).SequenceEqual(["//main", "//main/core"]));
    }

    [AvaloniaFact]
    public async Task ACheckOutListedAndBroken()
    {
        using var s = new StandIn();
        var vm = await Workbench(s);
        await vm.Server.UserCreate("bob", "b0b-secret", false);
        await vm.Server.DepotCreate("main", "");
        await vm.Server.RepoCreate("//main/docs");
        var (bob, _) = await s.SignIn("bob", "b0b-secret");
        await bob.DocUpload("//main/docs", "main", "spec.txt", "first", [1, 2, 3], false);
        await bob.Checkout(new DocAction("//main/docs", "main", "spec.txt", null, "editing"));
        var admin = await Pane(vm, 3);
        admin.SelectedLock = admin.Locks.Single();
        Assert.Equal("bob", admin.SelectedLock.User);
        vm.Ask = _ => Task.FromResult<string[]?>([]);
        await admin.BreakLockCommand.ExecuteAsync(null);
        Assert.Empty(admin.Locks);
    }

    [AvaloniaFact]
    public async Task TheAuditListsWhatWasChangedAndByWhom()
    {
        using var s = new StandIn();
        var vm = await Workbench(s);
        await vm.Server.DepotCreate("main", "");
        await vm.Server.UserCreate("bob", "b0b-secret", false);
        await vm.Server.UserUpdate("bob", new UserUpdate { Password = "n3w-secret" });
        var admin = await Pane(vm, 4);
        // The audit lists newest first: the password change, the new user, then the depot.
        Assert.Equal(["admin/users/bob", "users", "depots"], admin.Audit.Select(a => a.Action));
        Assert.All(admin.Audit, a => Assert.Equal(StandIn.User, a.User));
        Assert.Equal("bob", admin.Audit[0].Target);
        // Neither password may show up in any detail; both contain "secret".
        Assert.DoesNotContain(admin.Audit, a => a.Detail.Contains("secret"));
    }

    /// <summary>The settings form as the Backup section fills it in.</summary>
    static string[] BackupForm(string target, string keep, string mirror = "") =>
        ["false", target, keep, "Manual only", "02:00", "Every day", "6", "true", "false", mirror];

    [AvaloniaFact]
    public async Task ABackupRunAndVerifiedAndAMirrorUpdated()
    {
        using var s = new StandIn();
        var vm = await Workbench(s);
        await vm.Server.DepotCreate("main", "");
        await vm.Server.RepoCreate("//main/app");
        await vm.Server.DocUpload("//main/app", "main", "a.txt", "first", "hello"u8.ToArray(), false);
        var target = Directory.CreateTempSubdirectory("evvilix-backup").FullName;
        var mirror = Path.Combine(target, "mirror");
        var admin = await Pane(vm, 5);
        vm.Ask = _ => Task.FromResult<string[]?>(BackupForm(Path.Combine(target, "sets"), "3", mirror));
        await admin.BackupSettingsCommand.ExecuteAsync(null);
        await admin.BackupNowCommand.ExecuteAsync(null);
        var set = Assert.Single(admin.BackupSets);
        Assert.True(admin.BackupRuns[0].R.Ok, admin.BackupRuns[0].R.Message);

        admin.SelectedSet = set;
        await admin.VerifyBackupCommand.ExecuteAsync(null);
        Assert.Matches("all 2 files match their SHA-256", vm.StatusText);
        var blob = Directory.EnumerateFiles(Path.Combine(set.S.Path, "blobs"), "*", SearchOption.AllDirectories).First();
        File.Delete(blob);
        // Same name, different bytes: only the hash check can find this damage.
        File.WriteAllText(blob, "tampered");
        FormSpec? shown = null;
        // Problems are reported in a form, not the status line, so the form is captured to read
        // its title.
        vm.Ask = f => { shown = f; return Task.FromResult<string[]?>([]); };
        await admin.VerifyBackupCommand.ExecuteAsync(null);
        Assert.Contains("1 problem", shown?.Title);
        // The next copy does not take the damaged file over from it; the one after that shares the sound one.
        await admin.BackupNowCommand.ExecuteAsync(null);
        // Sets are listed newest first; this is the copy just made.
        admin.SelectedSet = admin.BackupSets[0];
        await admin.VerifyBackupCommand.ExecuteAsync(null);
        Assert.Matches("all 2 files match their SHA-256", vm.StatusText);
        await admin.BackupNowCommand.ExecuteAsync(null);
        // The third copy shares unchanged content, so it adds fewer bytes than it holds.
        Assert.True(admin.BackupSets[0].S.NewBytes < admin.BackupSets[0].S.Bytes);

        await admin.MirrorNowCommand.ExecuteAsync(null);
        Assert.Contains(admin.MirrorFacts, f => f.Key == "Up to" && f.Value.EndsWith("current"));
        // With no set selected, verification checks the mirror.
        admin.SelectedSet = null;
        await admin.VerifyBackupCommand.ExecuteAsync(null);
        Assert.StartsWith("The mirror: all", vm.StatusText);
    }

    [Fact]
    public async Task ANonAdministratorIsRefused()
    {
        using var s = new StandIn();
        var (ann, _) = await s.SignIn();
        await ann.UserCreate("bob", "b0b-secret", false);
        var (bob, _) = await s.SignIn("bob", "b0b-secret");
        foreach (var call in new Func<Task>[] { bob.AdminUsers, bob.ServerStatus, () => bob.Audit(), bob.BackupStatus,
                     () => bob.UserUpdate("ann", new UserUpdate { Disabled = true }), () => bob.Shutdown(false) })
            Assert.Equal("denied", (await Assert.ThrowsAsync<EvviLixException>(call)).Kind);
        // The refused disable left ann's account as it was.
        Assert.False((await ann.AdminUsers()).Single(u => u.Name == "ann").Disabled);
    }

    [AvaloniaFact]
    public async Task OnlyTheNewestCopiesAreKept()
    {
        using var s = new StandIn();
        var vm = await Workbench(s);
        var target = Directory.CreateTempSubdirectory("evvilix-backup").FullName;
        var admin = await Pane(vm, 5);
        vm.Ask = _ => Task.FromResult<string[]?>(BackupForm(target, "2"));
        await admin.BackupSettingsCommand.ExecuteAsync(null);
        var made = new List<string>();
        for (var i = 0; i < 3; i++)
        {
            await admin.BackupNowCommand.ExecuteAsync(null);
            made.Add(admin.BackupSets[0].Name);
        }
        // Keeping 2: after three runs the oldest is gone from the list and from the disk.
        Assert.Equal([made[2], made[1]], admin.BackupSets.Select(x => x.Name));
        Assert.Equal(2, Directory.GetDirectories(target).Length);
    }

    [AvaloniaFact]
    public async Task AScheduleKeepsItsTimesAcrossTimeZones()
    {
        using var s = new StandIn();
        var vm = await Workbench(s);
        var admin = await Pane(vm, 5);
        // The offset the form saves is the one in force now.
        var local = (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes;
        vm.Ask = _ => Task.FromResult<string[]?>(["true", Directory.CreateTempSubdirectory("evvilix-backup").FullName, "7",
            "Daily", "02:00", "Mon–Fri", "6", "true", "false", ""]);
        await admin.BackupSettingsCommand.ExecuteAsync(null);
        var saved = (await vm.Server.BackupStatus()).Config.Schedule;
        Assert.Equal(local, saved.UtcOffsetMinutes);
        // 02:00 is saved as minutes after midnight: 2 × 60 = 120.
        Assert.Equal([120u], saved.Times);
        // Days count from Monday as 0, unlike DayOfWeek, so Mon–Fri is 0 to 4.
        Assert.Equal([0, 1, 2, 3, 4], saved.Days.Select(d => (int)d));
        Assert.Equal("Mon–Fri at 02:00", Fact(admin.BackupFacts, "Schedule"));

        // Saved on a computer three hours east: its 04:00 on Monday is 01:00 here, still Monday.
        var cfg = (await vm.Server.BackupStatus()).Config;
        // Times are minutes after midnight in the saved offset: 240 is 04:00 there, and 04:00 less
        // 180 minutes is 01:00 in the local offset.
        cfg.Schedule = new BackupSchedule { Mode = "daily", UtcOffsetMinutes = local + 180, Times = [240], Days = [0] };
        await vm.Server.BackupConfigSave(cfg);
        await admin.LoadCommand.ExecuteAsync(null);
        Assert.Equal("Mon at 01:00", Fact(admin.BackupFacts, "Schedule"));
        // And the server runs it at that moment: 01:00 UTC+local on a Monday.
        var next = DateTimeOffset.FromUnixTimeMilliseconds((await vm.Server.BackupStatus()).NextNs!.Value / 1_000_000).ToOffset(TimeSpan.FromMinutes(local));
        Assert.Equal((DayOfWeek.Monday, 1, 0), (next.DayOfWeek, next.Hour, next.Minute));
    }
}

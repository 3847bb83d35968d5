using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Avalonia.Headless.XUnit;
using EvviLix.Client;
using EvviLix.UI.Shell;

namespace EvviLix.Tests;

/// <summary>The Import Git wizard (ImportGitVm) against the stand-in server and the stand-in forge (stubs/forge).</summary>
public class ImportTests
{
    [AvaloniaFact]
    public async Task AFolderOfGitRepositoriesGoesIntoANewDepot()
    {
        using var s = new StandIn();
        var (server, _) = await s.SignIn();
        var folder = Directory.CreateTempSubdirectory("evvilix-git").FullName;
        TwoBranches(Path.Combine(folder, "demo"));
        var vm = new ImportGitVm(server) { Folder = folder };
        await vm.Load();
        // TwoBranches gives 3 commits on 2 branches with main as the default.
        Assert.Equal("3 commits · 2 branches · default main", Assert.Single(vm.Repos).Facts);
        await vm.NextCommand.ExecuteAsync(null);
        // With no depot yet, the depot step lands on NewDepotChoice, and NewDepotName supplies its
        // name.
        Assert.Equal(ImportGitVm.NewDepotChoice, vm.Depot);
        vm.NewDepotName = "oss";
        await vm.NextCommand.ExecuteAsync(null);
        Assert.True(vm.Finished);
        Assert.Equal(new[] { "//oss/demo" }, vm.Imported);
        // Each git commit becomes one change.
        Assert.Equal("3 changes · 2 branches", vm.Repos[0].Status);
        Assert.Equal(3, (await server.Changes("//oss/demo", null, 50)).Count);
        var topic = (await server.Branches("//oss/demo")).Single(b => b.Name == "topic");
        // topic forks from main at change 2, its second commit, and topic's own commit becomes
        // change 3.
        Assert.Equal("main @2 → @3", $"{topic.ParentName} @{topic.BaseChange} → @{topic.HeadChange}");
    }

    [AvaloniaFact]
    public async Task AForgeOffersItsRepositoriesAndBothAreImported()
    {
        using var s = new StandIn();
        var (server, _) = await s.SignIn();
        using var forge = new Forge();
        // The token must equal the one the forge process was started with.
        var vm = new ImportGitVm(server) { FromForgejo = true, ForgejoUrl = forge.Url, ForgejoToken = Forge.Token };
        await vm.Load();
        await vm.ConnectForgejo();
        // Both repositories are offered, including the private acme/lib.
        Assert.Equal(new[] { "acme/lib", "ann/app" }, vm.Repos.Select(r => r.Path));
        Assert.Contains("signed in as ann", vm.ForgejoStatus);
        await vm.NextCommand.ExecuteAsync(null);
        vm.NewDepotName = "forge";
        await vm.NextCommand.ExecuteAsync(null);
        // Depot paths keep only the repository name: acme/lib becomes //forge/lib.
        Assert.Equal(new[] { "//forge/lib", "//forge/app" }, vm.Imported);
        // acme/lib's main was moved to topic's tip, hence three changes.
        Assert.Equal(3, (await server.Changes("//forge/lib", "main", 50)).Count);
    }

    [AvaloniaFact]
    public async Task AWrongTokenShowsTheServersError()
    {
        using var s = new StandIn();
        var (server, _) = await s.SignIn();
        using var forge = new Forge();
        var vm = new ImportGitVm(server) { FromForgejo = true, ForgejoUrl = forge.Url, ForgejoToken = "wrong" };
        await vm.ConnectForgejo();
        Assert.Empty(vm.Repos);
        Assert.Equal("Not connected.", vm.ForgejoStatus);
        // The forge's 401 on the version probe shows in Message, while ForgejoStatus stays "Not
        // connected.".
        Assert.Contains("refused api/v1/version (401)", vm.Message);
    }

    [Fact]
    public async Task RemoteTrackingBranchesComeOnlyWhenAskedAndNeverOverALocalOne()
    {
        using var s = new StandIn();
        var (server, _) = await s.SignIn();
        // The origin has trunk (its HEAD), main and topic; the clone has trunk and its own topic.
        var origin = Directory.CreateTempSubdirectory("evvilix-git").FullName;
        TwoBranches(origin);
        Git(origin, "branch", "-q", "-m", "main", "trunk");
        // trunk is the renamed main. The new main points one commit behind it (trunk~1).
        Git(origin, "branch", "-q", "main", "trunk~1");
        var clone = origin + "-clone";
        // No -C here, because the clone's target folder does not exist yet.
        Git(null, "clone", "-q", origin, clone);
        // The clone's topic is made from origin/main, so it is not origin's topic.
        Git(clone, "branch", "-q", "topic", "origin/main");
        var bundle = clone + ".bundle";
        // --all also bundles the remote-tracking refs that the remotes flag can take from.
        Git(clone, "bundle", "create", "-q", bundle, "--all");
        await server.DepotCreate("oss", "");

        var local = await Import(server, "//oss/local", clone, false, "trunk", bundle);
        // Without remotes, only trunk (imported as main) and the local topic come in: 2 branches.
        Assert.Equal(("done", 2ul), (local.State, local.Branches));
        Assert.Equal(["main", "topic"], (await server.Branches("//oss/local")).Select(b => b.Name).Order());

        var all = await Import(server, "//oss/all", clone, true, "trunk", bundle);
        Assert.Equal("done", all.State);
        // trunk is the default and becomes main, so origin's main is renamed; origin/HEAD is no branch, and
        // origin/trunk and origin/topic stand behind the local ones.
        Assert.Equal(["git-main", "main", "topic"], (await server.Branches("//oss/all")).Select(b => b.Name).Order());
        // origin's main is trunk~1, already in the imported history, so it adds 0 commits.
        Assert.Contains("remotes/origin/main → git-main: 0 commits, forked from main @3", all.Log);
        Assert.Contains("topic → topic: 0 commits, forked from main @3", all.Log);
    }

    [Fact]
    public async Task AJobFailsOnABadBundleAndARepositoryWithHistoryIsRefused()
    {
        using var s = new StandIn();
        var (server, _) = await s.SignIn();
        var junk = Path.GetTempFileName();
        File.WriteAllText(junk, "not a bundle");
        // A bundle git cannot read fails the job itself, not the call. The error starts with the
        // git clone step, and no depot is left behind.
        var job = await Import(server, "//oss/junk", "junk", false, "", junk);
        Assert.Equal("failed", job.State);
        Assert.StartsWith("git clone:", job.Error);
        Assert.Empty(await server.Depots());

        var repo = Directory.CreateTempSubdirectory("evvilix-git").FullName;
        TwoBranches(repo);
        Git(repo, "bundle", "create", "-q", repo + ".bundle", "--all");
        Assert.Equal("done", (await Import(server, "//oss/demo", repo, false, "main", repo + ".bundle")).State);
        // Importing onto a repository that already has history is refused at the call with Kind
        // "conflict".
        var again = await Assert.ThrowsAsync<EvviLixException>(() => server.ImportGit("//oss/demo", repo, false, "main", "", repo + ".bundle"));
        Assert.Equal("conflict", again.Kind);
    }

    [Fact]
    public async Task AForgeCertificateThatDoesNotVerifyIsUsedOnlyOnceConfirmed()
    {
        using var s = new StandIn();
        var (server, _) = await s.SignIn();
        using var forge = new Forge(tls: true);
        // A browse without a certificate comes back with the unverified certificate and no
        // repositories.
        var challenge = await server.ForgejoBrowse(forge.Url, Forge.Token, "");
        Assert.NotNull(challenge.Certificate);
        Assert.Empty(challenge.Repos);
        // Passing that certificate back accepts it for this call, and no certificate is asked
        // again.
        var listing = await server.ForgejoBrowse(forge.Url, Forge.Token, "", default, challenge.Certificate!);
        Assert.Null(listing.Certificate);
        Assert.Equal(2, listing.Repos.Count);
        // The import takes the confirmed certificate as well.
        var jobs = await server.ForgejoImport(forge.Url, Forge.Token, "tls", "", [new("ann/app", "app", "main")], default, challenge.Certificate!);
        Assert.Equal("done", (await Finish(server, jobs[0])).State);
    }

    static async Task<ImportJob> Import(ServerClient server, string repo, string source, bool remotes, string defaultBranch, string bundle) =>
        await Finish(server, await server.ImportGit(repo, source, remotes, defaultBranch, "", bundle));

    static async Task<ImportJob> Finish(ServerClient server, ImportJob job)
    {
        // Polls every 200 ms for at most 100 rounds (about 20 s) while queued or running. It
        // returns the last state even if the job has not finished.
        for (var i = 0; i < 100 && job.State is "queued" or "running"; i++)
        {
            await Task.Delay(200);
            job = await server.ImportJob(job.Id);
        }
        return job;
    }

    /// <summary>Three commits: two on main, one more on topic.</summary>
    static void TwoBranches(string dir)
    {
        Directory.CreateDirectory(dir);
        Git(dir, "init", "-q", "-b", "main");
        File.WriteAllText(Path.Combine(dir, "readme.md"), "one\n");
        Git(dir, "add", ".");
        Git(dir, "commit", "-q", "-m", "first");
        File.AppendAllText(Path.Combine(dir, "readme.md"), "two\n");
        Git(dir, "commit", "-q", "-am", "second");
        Git(dir, "checkout", "-q", "-b", "topic");
        File.WriteAllText(Path.Combine(dir, "topic.txt"), "t\n");
        Git(dir, "add", ".");
        Git(dir, "commit", "-q", "-m", "topic work");
        Git(dir, "checkout", "-q", "main");
    }

    static void Git(string? dir, params string[] args)
    {
        var psi = new ProcessStartInfo("git") { RedirectStandardError = true };
        // A fixed author and committer let commits succeed on a machine with no git identity
        // configured.
        foreach (var (k, v) in new[] { ("GIT_AUTHOR_NAME", "Bo"), ("GIT_AUTHOR_EMAIL", "bo@example.com"), ("GIT_COMMITTER_NAME", "Bo"), ("GIT_COMMITTER_EMAIL", "bo@example.com") })
            psi.Environment[k] = v;
        if (dir is not null) { psi.ArgumentList.Add("-C"); psi.ArgumentList.Add(dir); }
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        // The message carries git's stderr, so a failing step names itself.
        Assert.True(p.ExitCode == 0, $"git {string.Join(' ', args)}: {err}");
    }

    /// <summary>
    /// CallerFilePath is filled at compile time with this source file's path, which is used to find
    /// stubs/forge.
    /// </summary>
    static string Here([CallerFilePath] string path = "") => path;

    /// <summary>stubs/forge/forge.py on a free port: ann/app (public, two commits) and acme/lib (private, three).</summary>
    sealed class Forge : IDisposable
    {
        public const string Token = "t0ken";
        readonly Process process;
        public string Url { get; }

        public Forge(bool tls = false)
        {
            var root = Directory.CreateTempSubdirectory("evvilix-forge").FullName;
            var work = Path.Combine(root, ".work");
            TwoBranches(work);
            // ann/app is a bare clone of main only, so it has two commits.
            Git(null, "clone", "-q", "--bare", "--single-branch", "-b", "main", work, Path.Combine(root, "ann", "app.git"));
            Git(null, "clone", "-q", "--bare", work, Path.Combine(root, "acme", "lib.git"));
            // acme/lib's main is moved to topic's tip, so it has three commits.
            Git(Path.Combine(root, "acme", "lib.git"), "update-ref", "refs/heads/main", "refs/heads/topic");
            File.WriteAllText(Path.Combine(root, "acme", "lib.git", "private"), "");
            // The listener is bound and released only to learn a free port for the forge to listen
            // on.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            var psi = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
            foreach (var a in new[] { Path.Combine(Path.GetDirectoryName(Here())!, "..", "..", "stubs", "forge", "forge.py"),
                "--root", root, "--listen", $"127.0.0.1:{port}", "--user", "ann", "--token", Token })
                psi.ArgumentList.Add(a);
            if (tls) psi.ArgumentList.Add("--tls");
            process = Process.Start(psi)!;
            // The forge's first stdout line carries its URL as the third space-separated word. A
            // trailing comma is trimmed.
            Url = process.StandardOutput.ReadLine()!.Split(' ')[2].TrimEnd(',');
        }

        public void Dispose()
        {
            // Kill, then wait, so the process has exited before the test ends.
            process.Kill();
            process.WaitForExit();
        }
    }
}

using Avalonia.Headless.XUnit;
using EvviLix.Client;
using EvviLix.UI.Binder;
using EvviLix.UI.Shell;

namespace EvviLix.Tests;

/// <summary>The version store through the workbench's view model: create, workspaces, pending changes, submit, get latest.</summary>
public class VersionStoreTests
{
    /// <summary>A started workbench whose forms are answered by title.</summary>
    static async Task<ShellViewModel> Workbench(StandIn s, Dictionary<string, string[]> answers,
        Func<HttpMessageHandler, HttpMessageHandler>? through = null)
    {
        var (server, hello) = await s.SignIn(through: through);
        var vm = new ShellViewModel(server, hello) { Ask = spec => Task.FromResult(answers.GetValueOrDefault(spec.Title)) };
        await vm.Start();
        return vm;
    }

    static async Task<AgentWorkspace> Workspace(ShellViewModel vm, StandIn s, string name)
    {
        var root = Path.Combine(Directory.CreateTempSubdirectory("evvilix-ws").FullName, name);
        var ws = await vm.Agent.WorkspaceCreate(root, s.Url, "//kestrel/flight-ctl", "main", name);
        Assert.True(File.Exists(Path.Combine(root, ".evvilix", "workspace.db")));
        await Open(vm, ws);
        return ws;
    }

    /// <summary>Opens the workspace's tab, as a click on it does, and waits for its load.</summary>
    static async Task Open(ShellViewModel vm, AgentWorkspace ws)
    {
        await vm.OpenWorkspaceTab(ws);
        for (var i = 0; i < 400 && (vm.Workspace?.Root != ws.Root || vm.Busy); i++) await Task.Delay(50);
        Assert.Equal(ws.Root, vm.Workspace?.Root);
    }

    [AvaloniaFact]
    public async Task NewDepotRepositoryAndBranchFromTheirForms()
    {
        using var s = new StandIn();
        var vm = await Workbench(s, new()
        {
            ["New depot"] = ["kestrel", "Kestrel flight controller"],
            ["New repository"] = ["kestrel", "flight-ctl", "Source"],
            ["New branch"] = ["feature-can", "dev", "main"],
        });
        await vm.NewDepotCommand.ExecuteAsync(null);
        await vm.NewRepositoryCommand.ExecuteAsync(null);
        Assert.Equal("//kestrel/flight-ctl", vm.SelectedNode?.Repo);
        await vm.NewBranchCommand.ExecuteAsync(vm.SelectedNode);
        Assert.Contains("feature-can", (await vm.Server.Branches("//kestrel/flight-ctl")).Select(b => b.Name));

        // A name already taken comes back as the server's error in the status line.
        await vm.NewDepotCommand.ExecuteAsync(null);
        Assert.Equal(Native.Error, vm.StatusBrush);
        Assert.Contains("kestrel", vm.StatusText);
    }

    [AvaloniaFact]
    public async Task EditsArePendingSubmittedAndASecondWorkspaceGetsAConflict()
    {
        using var s = new StandIn();
        var vm = await Workbench(s, new()
        {
            ["New depot"] = ["kestrel", ""],
            ["New repository"] = ["kestrel", "flight-ctl", "Source"],
        });
        await vm.NewDepotCommand.ExecuteAsync(null);
        await vm.NewRepositoryCommand.ExecuteAsync(null);

        var a = await Workspace(vm, s, "a");
        File.WriteAllText(Path.Combine(a.Root, "main.c"), "int speed = 1;\nint main() { return speed; }\n");
        await vm.Agent.Add(a.Root, ["main.c"]);
        vm.SubmitDescription = "First";
        await vm.SubmitCommand.ExecuteAsync(null);
        Assert.Empty(vm.Pending);

        var b = await Workspace(vm, s, "b");
        Assert.True(File.Exists(Path.Combine(b.Root, "main.c")));
        File.WriteAllText(Path.Combine(b.Root, "main.c"), "int speed = 3;\nint main() { return speed; }\n");
        File.WriteAllText(Path.Combine(b.Root, "notes.txt"), "new\n");
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.Equal([("main.c", "modified"), ("notes.txt", "untracked")],
            vm.Pending.OrderBy(p => p.Path).Select(p => (p.Path, p.State)));

        // The same line changed and submitted from the first workspace meanwhile.
        await Open(vm, a);
        File.WriteAllText(Path.Combine(a.Root, "main.c"), "int speed = 2;\nint main() { return speed; }\n");
        vm.SubmitDescription = "Second";
        await vm.SubmitCommand.ExecuteAsync(null);
        var changes = await vm.Server.Changes("//kestrel/flight-ctl", "main");
        Assert.Equal(["Second", "First"], changes.Select(c => c.Description));
        var diff = await vm.Server.ChangeDiff(changes[0].Number);
        Assert.Contains(diff.Single().Hunks.SelectMany(h => h.Lines), l => l.Kind == '+' && l.Text == "int speed = 2;");

        await Open(vm, b);
        await vm.GetLatestCommand.ExecuteAsync(null);
        Assert.Contains("1 conflicts", vm.StatusText);
        Assert.Contains((await vm.Agent.Status(b.Root)).Conflicts, c => c.Path == "main.c");
    }

    /// <summary>The kestrel depot with flight-ctl and spare, <paramref name="binder"/> submitted as flight-ctl's
    /// binder.toml, and the workbench started again to read it.</summary>
    static async Task Kestrel(ShellViewModel vm, StandIn s, string binder)
    {
        await vm.Server.DepotCreate("kestrel", "");
        await vm.Server.RepoCreate("//kestrel/flight-ctl");
        await vm.Server.RepoCreate("//kestrel/spare");
        var ws = await vm.Agent.WorkspaceCreate(Directory.CreateTempSubdirectory("evvilix-ws").FullName, s.Url, "//kestrel/flight-ctl", "main", "b");
        File.WriteAllText(Path.Combine(ws.Root, "binder.toml"), binder);
        await vm.Agent.Add(ws.Root, ["binder.toml"]);
        await vm.Agent.Submit(ws.Root, "binder");
        await vm.Start();
    }

    [AvaloniaFact]
    public async Task ABinderTomlInARepositoryShapesTheTree()
    {
        using var s = new StandIn();
        var vm = await Workbench(s, []);
        await Kestrel(vm, s, """
            [binder]
            title = "Kestrel"
            [[section.avionics.node]]
            path = "//kestrel/flight-ctl"
            """);
        Assert.Equal("Kestrel", vm.BinderTitle);
        var program = vm.Binder.Single(n => n.Kind == NodeKind.Program);
        Assert.Equal(["Avionics", "Not in binder"], program.Children.Select(c => c.Title));
        Assert.Equal("//kestrel/spare", program.Children[1].Children.Single().Repo);
    }

    /// <summary>Holds the server's replies to one API path until released, as a slow server does.</summary>
    sealed class Slow(HttpMessageHandler inner, string path) : DelegatingHandler(inner)
    {
        public readonly TaskCompletionSource Reached = new(), Released = new(), Passed = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var reply = await base.SendAsync(request, token);
            if (request.RequestUri!.AbsolutePath.EndsWith(path) && !Released.Task.IsCompleted)
            {
                Reached.TrySetResult();
                await Released.Task;
                Passed.TrySetResult();
            }
            return reply;
        }
    }

    [AvaloniaFact]
    public async Task TheDocumentsARepositoryImplementsAreListedForThatRepositoryAlone()
    {
        using var s = new StandIn();
        var slow = default(Slow);
        var vm = await Workbench(s, [], inner => slow = new Slow(inner, "/docs/versions"));
        await Kestrel(vm, s, """
            [binder]
            [[section.avionics.node]]
            path = "//kestrel/flight-ctl"
            implements = ["//kestrel/spare/spec.md", "//kestrel/spare/icd.md"]
            [[section.avionics.node]]
            path = "//kestrel/spare"
            """);
        BinderNodeVm Node(string repo) => Waits.Flatten(vm.Binder).First(n => n.Kind == NodeKind.Repo && n.Repo == repo);

        // flight-ctl's documents are still loading when spare, which implements none, is opened.
        vm.SelectedNode = Node("//kestrel/flight-ctl");
        await slow!.Reached.Task.WaitAsync(TimeSpan.FromSeconds(15));
        vm.SelectedNode = Node("//kestrel/spare");
        await Waits.Until(() => vm.Repo?.Path == "//kestrel/spare" && vm.BoundTitle.Length == 0 && !vm.Busy, vm);
        slow.Released.SetResult();
        await slow.Passed.Task;
        await Task.Delay(1000);
        Assert.Empty(vm.Bound);

        vm.SelectedNode = Node("//kestrel/flight-ctl");
        await Waits.Until(() => vm.Bound.Count == 2, vm);
        Assert.Equal(["spec.md", "icd.md"], vm.Bound.Select(b => b.Name));
    }

    [Fact]
    public void BinderFileParsing()
    {
        var b = BinderFile.Parse("""
            [binder]
            title = "Kestrel # one"   # a comment
            [[section.data-store.node]]
            path = "//kestrel/db"
            implements = [
              "REQ-1",   # first
              "REQ-2", bare
            ]
            [[section.data-store.node]]
            title = "no path: dropped"
            [section.data-store]
            title = "Data"
            owners = "ann"
            """);
        Assert.Equal("Kestrel # one", b.Title);
        var section = Assert.Single(b.Sections);
        Assert.Equal(("data-store", "Data"), (section.Key, section.Title));
        Assert.Equal(["ann"], section.Owners);
        var node = Assert.Single(section.Nodes);
        Assert.Equal(("db", "source", "controlled"), (node.Title, node.Lens, node.Mode));
        Assert.Equal(["REQ-1", "REQ-2"], node.Implements);
    }
}

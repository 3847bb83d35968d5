using System.Text.Json;
using Avalonia.Headless.XUnit;
using EvviLix.Client;
using EvviLix.UI.Shell;
using EvviLix.UI.Views;

using static EvviLix.Tests.Waits;

namespace EvviLix.Tests;

/// <summary>Merges and conflicts, multi-repository workspaces, compositions, the strata map and the external
/// diff and merge tools, on the stand-in.</summary>
public class MergeTests
{
    /// <summary>
    /// Both repositories are made by Setup in the depot //main.
    /// </summary>
    const string App = "//main/app", Lib = "//main/lib";

    // ---- the jobs, through the workbench's view model ----

    [AvaloniaFact]
    public async Task ABranchMergedWithAConflictResolvedAndSubmittedShowsInTheHistory()
    {
        using var s = new StandIn();
        var (vm, main) = await Conflicting(s);
        Answer(vm, ["feature"]);
        await vm.MergeCommand.ExecuteAsync(null);
        // Both branches changed the second line of a.txt, so the merge leaves it in conflict.
        var conflict = vm.Pending.Single(p => p.State == "conflict");
        Assert.Equal("a.txt", conflict.Path);
        // The file is written with conflict markers, and this side is labelled "yours".
        Assert.Contains("<<<<<<< yours", File.ReadAllText(Path.Combine(main, "a.txt")));

        vm.SelectedPending = conflict;
        // Resolving with theirs takes the feature branch's text.
        await vm.ResolveCommand.ExecuteAsync("theirs");
        Assert.Equal("one\nfeature two\nthree\n", File.ReadAllText(Path.Combine(main, "a.txt")));
        // The merge fills in the submit description.
        Assert.Equal("Merge feature into main", vm.SubmitDescription);
        await vm.SubmitCommand.ExecuteAsync(null);
        // Asking for one change returns the branch's latest.
        var last = (await vm.Server.Changes(App, "main", 1)).Single();
        Assert.Equal(["feature"], last.MergedFrom);
        Assert.Contains(vm.Ledger, r => r.C.Number == last.Number && r.C.IsMerge);
    }

    [AvaloniaFact]
    public async Task TheResolveWindowMergesTheTargetInAndSubmitsTheEditedFile()
    {
        using var s = new StandIn();
        var (vm, main) = await Conflicting(s);
        var feature = await Workspace(vm.Agent, s, App, "feature");
        var merged = false;
        // The window resolves in the feature workspace, taking main in. The callback records that
        // the submit finished.
        var win = new ResolveConflictsWindow(vm.Agent, feature, "feature", "main", "R1", false, "", () => { merged = true; return Task.CompletedTask; });
        await win.Load();
        Assert.Equal(["a.txt"], win.Conflicts);
        File.WriteAllText(Path.Combine(feature, "a.txt"), "one\nboth twos\nthree\n");
        // "merged" takes the file as edited by hand above.
        await win.Resolve("a.txt", "merged");
        Assert.Empty(win.Conflicts);
        await win.Submit();
        Assert.True(merged);
        var last = (await vm.Server.Changes(App, "feature", 1)).Single();
        Assert.Equal(["main"], last.MergedFrom);
    }

    [AvaloniaFact]
    public async Task ALockstepBranchAcrossTwoRepositoriesAndAMappingLeftBehindShowsOutOfLockstep()
    {
        using var s = new StandIn();
        var vm = await Open(s);
        var root = Directory.CreateTempSubdirectory("evvilix-ws").FullName;
        var ws = await vm.Agent.WorkspaceCreateMulti(root, s.Url, "both",
            [new WsMapping(App, "app", "main", true), new WsMapping(Lib, "lib", "main", true)]);
        await vm.ChooseWorkspaceAsync(ws);
        // The branch name is the first answer.
        Answer(vm, ["feature", "dev", "true", "true"]);
        await vm.NewBranchInWorkspaceCommand.ExecuteAsync(null);
        Assert.Equal("feature", vm.Workspace!.Lockstep);
        Assert.All(vm.MappingRows, r => Assert.Equal("lockstep", r.Mode));
        Assert.Contains(await vm.Server.LinkedBranches(App), l => l.Name == "feature" && l.Members.Count == 2);

        // A branch only the app has: switching moves the app, and lib stays behind, out of lockstep.
        await vm.Server.BranchCreate(App, "hotfix", "dev", "main", null);
        Answer(vm, ["hotfix"]);
        await vm.SwitchWorkspaceBranchCommand.ExecuteAsync(null);
        // The workspace is chosen again so its mapping rows show the state after the switch.
        await vm.ChooseWorkspaceAsync((await vm.Agent.Workspaces()).Single(w => w.Root == root));
        Assert.Equal("out of lockstep", vm.MappingRows.Single(r => r.M.Folder == "lib").Mode);
        Assert.Equal(["lib"], vm.Workspace!.OutOfLockstep);
        vm.SelectedMapping = vm.MappingRows.Single(r => r.M.Folder == "lib");
        Answer(vm, ["main"]);
        // Giving lib its own branch ends its out-of-lockstep state.
        await vm.MappingOwnBranchCommand.ExecuteAsync(null);
        Assert.Equal("own branch", vm.MappingRows.Single(r => r.M.Folder == "lib").Mode);
    }

    [AvaloniaFact]
    public async Task ACompositionGetsALinkedBranchItsStatusAndALinkedMerge()
    {
        using var s = new StandIn();
        var vm = await Open(s);
        // Members are written as repository=folder mode and separated by semicolons. lib only
        // follows.
        Answer(vm, ["fc", "flight control", $"{App}=app linked; {Lib}=lib follow"]);
        await vm.NewCompositionCommand.ExecuteAsync(null);
        Assert.Equal("fc", vm.SelectedComposition?.Name);
        Answer(vm, ["feature/can", "dev", "main"]);
        await vm.NewLinkedBranchCommand.ExecuteAsync(null);
        Assert.Equal("feature/can", vm.SelectedLinkedBranch);
        await Until(() => vm.LinkedMembers.Count == 2, vm);
        Assert.Equal("in step", vm.LinkedMembers.Single(m => m.Repo == App).Note);
        // A follow member stays on main.
        Assert.Equal("main", vm.LinkedMembers.Single(m => m.Repo == Lib).Branch);

        var ws = await Workspace(vm.Agent, s, App, "feature/can");
        await Commit(vm.Agent, ws, "b.txt", "can fd\n");
        // Selecting another branch and then this one again reloads its members, so the new commit
        // shows as one ahead.
        vm.SelectedLinkedBranch = "main";
        vm.SelectedLinkedBranch = "feature/can";
        await Until(() => vm.LinkedMembers.Any(m => m.Repo == App && m.Ahead == "1"), vm);
        Answer(vm, ["Merge CAN FD"]);
        await vm.MergeLinkedBranchCommand.ExecuteAsync(null);
        // Only the linked merge just made is listed, from feature/can into main.
        var link = Assert.Single(vm.LinkedChanges);
        Assert.Equal("feature/can → main", link.Branch);
        Assert.Equal(["feature/can"], (await vm.Server.Changes(App, "main", 1)).Single().MergedFrom);
    }

    [AvaloniaFact]
    public async Task TheStrataMapDrawsTheBranchesAndATickOpensItsChange()
    {
        using var s = new StandIn();
        var (vm, main) = await Conflicting(s);
        await vm.Agent.Sync(main);
        await vm.Agent.Merge(main, "feature");
        // Keeping ours still records a merge from feature.
        await vm.Agent.Resolve(main, "a.txt", "ours");
        await vm.Agent.Submit(main, "Merge feature");
        await vm.ChooseWorkspaceAsync((await vm.Agent.Workspaces()).Single(w => w.Root == main));
        await vm.RefreshStrataCommand.ExecuteAsync(null);
        var map = vm.StrataMap!;
        Assert.Equal(["main", "feature"], map.Bands.Select(b => b.Name));
        // Main's last tick is the merge seam. It names the branch and the feature change it merged
        // up to, which is feature's head.
        var seam = map.Bands[0].Ticks.Last();
        Assert.Equal(("merge", "feature"), (seam.Kind, seam.MergeFrom));
        Assert.Equal(map.Bands[1].Ticks.Last().Change, seam.MergeUpto);
        // Four changes: "first" and main's edit on main, feature's edit, and the merge.
        Assert.StartsWith("2 branches · 4 changes · 1 merge seams", vm.StrataHeader);

        // A tick of the feature band, which main's ledger does not list.
        var tick = map.Bands[1].Ticks.Last();
        vm.SelectedTick = tick;
        vm.StrataOpenChangeCommand.Execute(null);
        // Opening the tick selects that change on its own branch.
        Assert.Equal((tick.Change, "feature"), (vm.SelectedChange?.C.Number, vm.SelectedChange?.C.Branch));
    }

    [AvaloniaFact]
    public async Task AnExternalToolSetInTheSettingsOpensOnAPendingFileAndMergesAConflict()
    {
        using var s = new StandIn();
        var (vm, main) = await Conflicting(s);
        var dir = Directory.CreateTempSubdirectory("evvilix-tool").FullName;
        var log = Path.Combine(dir, "log");
        // Called with three arguments it acts as the diff: it logs the title and both files and
        // exits 1, the status diff programs give when files differ. With four it is the merge: it
        // logs the base and writes theirs to the merged file.
        var tool = Script(dir, "tool", $$"""
            if [ $# -eq 3 ]; then { echo "$1"; cat "$2"; echo ---; cat "$3"; } > "{{log}}"; exit 1; fi
            { cat "$1"; echo ---; } > "{{log}}"; cat "$3" > "$4"
            """);
        // The answers are the kind, the program, then the argument patterns for diff and merge.
        Answer(vm, ["Another program", tool, "$LEFT_TITLE $LEFT $RIGHT", "$BASE $OURS $THEIRS $MERGED"]);
        await vm.ConfigureExternalToolsCommand.ExecuteAsync(null);
        Assert.Equal("tool", vm.ToolsReport?.Diff?.Name);
        Assert.Equal("Open in tool", vm.OpenExternalDiffText);

        File.WriteAllText(Path.Combine(main, "a.txt"), "one\nmain two\nthree\nfour\n");
        await vm.ChooseWorkspaceAsync((await vm.Agent.Workspaces()).Single(w => w.Root == main));
        vm.SelectedPending = vm.Pending.Single(p => p.Path == "a.txt");
        await vm.OpenPendingExternalDiffCommand.ExecuteAsync(null);
        // The left side is the workspace's change 3, which holds main's edit. The right side is
        // the working file with the added fourth line.
        Assert.Equal("a.txt @3\none\nmain two\nthree\n---\none\nmain two\nthree\nfour\n", File.ReadAllText(log));

        await vm.Agent.Revert(main, null!);
        Answer(vm, ["feature"]);
        await vm.MergeCommand.ExecuteAsync(null);
        vm.SelectedPending = vm.Pending.Single(p => p.State == "conflict");
        await vm.MergeExternalCommand.ExecuteAsync(null);
        // The base is the text of the "first" change, before either branch edited it.
        Assert.Equal("one\ntwo\nthree\n---\n", File.ReadAllText(log));
        Assert.Equal("a.txt resolved in tool", vm.StatusText);
        // The tool wrote theirs to the merged file, and that counts as resolving the conflict.
        Assert.Equal("one\nfeature two\nthree\n", File.ReadAllText(Path.Combine(main, "a.txt")));
        Assert.DoesNotContain(vm.Pending, p => p.State == "conflict");

        // Arguments typed for Araxis Merge are kept.
        Answer(vm, ["Araxis Merge", tool, "$LEFT $RIGHT", "$BASE $OURS $THEIRS $MERGED"]);
        await vm.ConfigureExternalToolsCommand.ExecuteAsync(null);
        Assert.Equal(("araxis", "$LEFT $RIGHT"), (vm.ToolsReport?.DiffConfig?.Preset, vm.ToolsReport?.DiffConfig?.Args));
    }

    // ---- the rules the jobs rest on ----

    [Fact]
    public async Task EditsOnDifferentLinesMergeCleanlyAndTheSameEditIsNoConflict()
    {
        using var s = new StandIn();
        var (server, agent) = await Agent(s);
        await Setup(server);
        var main = await Workspace(agent, s, App, "main");
        await Commit(agent, main, "a.txt", "one\ntwo\nthree\nfour\nfive\n");
        await Commit(agent, main, "b.txt", "same\n");
        await server.BranchCreate(App, "feature", "dev", "main", null);
        var feature = await Workspace(agent, s, App, "feature");
        await Commit(agent, feature, "a.txt", "one\ntwo\nthree\nfour\nFIVE\n");
        await Commit(agent, feature, "b.txt", "changed\n");
        await Commit(agent, main, "a.txt", "ONE\ntwo\nthree\nfour\nfive\n");
        await Commit(agent, main, "b.txt", "changed\n");

        // Main changed line one and feature changed line five of a.txt, so they combine. Both made
        // the same edit to b.txt, so b.txt is neither merged nor in conflict.
        var r = await agent.Merge(main, "feature");
        Assert.Equal(["a.txt"], r.GetProperty("merged").EnumerateArray().Select(x => x.GetString()));
        Assert.Equal(0, r.GetProperty("conflicts").GetArrayLength());
        Assert.Equal("ONE\ntwo\nthree\nfour\nFIVE\n", File.ReadAllText(Path.Combine(main, "a.txt")));
        // The pending merge records the feature head it came from.
        Assert.Equal("feature@" + (await server.Branches(App)).Single(b => b.Name == "feature").HeadChange, (await agent.Status(main)).MergeSource);
    }

    [Fact]
    public async Task AMergeWithAnOpenConflictIsNotSubmittedAndRevertDropsIt()
    {
        using var s = new StandIn();
        var (server, agent) = await Agent(s);
        var main = await ConflictingRepos(s, server, agent);
        await agent.Merge(main, "feature");
        // An open conflict blocks the submit.
        var refused = await Assert.ThrowsAsync<EvviLixException>(() => agent.Submit(main, "merge"));
        Assert.Equal("conflict", refused.Kind);
        await agent.Revert(main, null!);
        var st = await agent.Status(main);
        // Revert drops the pending merge and brings back main's own text.
        Assert.Null(st.PendingMerge);
        Assert.Empty(st.Conflicts);
        Assert.Equal("one\nmain two\nthree\n", File.ReadAllText(Path.Combine(main, "a.txt")));
    }

    [Fact]
    public async Task ALinkedMergeStopsWholeWhenOneMemberConflictsAndStatusCountsAheadAndBehind()
    {
        using var s = new StandIn();
        var (server, agent) = await Agent(s);
        await Setup(server);
        await server.CompositionSave(new("pair", "", [new(App, "app", "linked"), new(Lib, "lib", "linked")]));
        var app = await Workspace(agent, s, App, "main");
        await Commit(agent, app, "a.txt", "one\n");
        await server.LinkedBranch("pair", "topic", "dev", "main");
        var topicApp = await Workspace(agent, s, App, "topic");
        var topicLib = await Workspace(agent, s, Lib, "topic");
        await Commit(agent, topicApp, "a.txt", "topic one\n");
        await Commit(agent, topicLib, "l.txt", "lib\n");
        // Main moves after topic branched, so the app is one change ahead and one behind.
        await Commit(agent, app, "a.txt", "main one\n");

        var st = await server.LinkedStatus("pair", "topic");
        var a = st.Members.Single(m => m.Member.Repo == App);
        Assert.Equal((1UL, 1UL), (a.Ahead, a.Behind));
        // Both sides changed the only line of a.txt.
        var refused = await Assert.ThrowsAsync<EvviLixException>(() => server.LinkedMerge("pair", "topic", null!, "up"));
        Assert.Equal("conflict", refused.Kind);
        // lib merged cleanly but took nothing, so the linked merge is all or nothing.
        Assert.DoesNotContain(await server.Changes(Lib, "main", 10), c => c.MergedFrom.Count > 0);
    }

    [Fact]
    public async Task APinnedMappingIsReadOnlyUntilUnpinned()
    {
        using var s = new StandIn();
        var (server, agent) = await Agent(s);
        await Setup(server);
        var lib = await Workspace(agent, s, Lib, "main");
        await Commit(agent, lib, "l.txt", "one\n");
        await Commit(agent, lib, "l.txt", "two\n");
        var root = Directory.CreateTempSubdirectory("evvilix-ws").FullName;
        // lib is pinned at change 1, which holds "one".
        await agent.WorkspaceCreateMulti(root, s.Url, "pinned", [new WsMapping(App, "app", "main", true), new WsMapping(Lib, "lib", "main", false, 1)]);
        var file = Path.Combine(root, "lib", "l.txt");
        Assert.Equal("one\n", File.ReadAllText(file));
        File.WriteAllText(file, "edited\n");
        // A pinned mapping takes no submit.
        Assert.Equal("invalid", (await Assert.ThrowsAsync<EvviLixException>(() => agent.Submit(root, "edit a pin"))).Kind);
        await agent.Revert(root, null!);
        // Unpinning brings lib up to its branch head, "two".
        var st = await agent.MappingSet(root, "lib", null, null, unpin: true);
        Assert.Null(st.Mappings!.Single(m => m.Folder == "lib").Pin);
        Assert.Equal("two\n", File.ReadAllText(file));
    }

    // ---- helpers ----

    /// <summary>ann's workbench on a workspace of main, where main and feature changed the second line of a.txt.</summary>
    static async Task<(ShellViewModel Vm, string Main)> Conflicting(StandIn s)
    {
        var vm = await Open(s);
        var main = await ConflictingRepos(s, vm.Server, vm.Agent);
        await vm.ChooseWorkspaceAsync((await vm.Agent.Workspaces()).Single(w => w.Root == main));
        return (vm, main);
    }

    static async Task<string> ConflictingRepos(StandIn s, ServerClient server, AgentClient agent)
    {
        // Open has already made the depot and repositories, so they are made here only on a fresh
        // server.
        if ((await server.Repos()).Count == 0) await Setup(server);
        var main = await Workspace(agent, s, App, "main");
        await Commit(agent, main, "a.txt", "one\ntwo\nthree\n", "first");
        await server.BranchCreate(App, "feature", "dev", "main", null);
        var feature = await Workspace(agent, s, App, "feature");
        await Commit(agent, feature, "a.txt", "one\nfeature two\nthree\n");
        // Main edits after feature was made, so both sides changed line two since the fork.
        await Commit(agent, main, "a.txt", "one\nmain two\nthree\n");
        return main;
    }

    static async Task Setup(ServerClient server)
    {
        await server.DepotCreate("main", "the main depot");
        await server.RepoCreate(App);
        await server.RepoCreate(Lib);
    }

    static async Task<ShellViewModel> Open(StandIn s)
    {
        var (server, hello) = await s.SignIn();
        await Setup(server);
        var vm = new ShellViewModel(server, hello);
        await vm.Start();
        return vm;
    }

    static async Task<(ServerClient, AgentClient)> Agent(StandIn s)
    {
        var (server, _) = await s.SignIn();
        return (server, new AgentClient(server));
    }

    static async Task<string> Workspace(AgentClient agent, StandIn s, string repo, string branch)
    {
        var root = Directory.CreateTempSubdirectory("evvilix-ws").FullName;
        // The workspace is named after its temporary folder, so each name differs.
        await agent.WorkspaceCreate(root, s.Url, repo, branch, Path.GetFileName(root));
        return root;
    }

    static async Task Commit(AgentClient agent, string root, string path, string text, string? description = null)
    {
        // The workspace is synced before editing, so the submit starts from the branch head.
        await agent.Sync(root);
        var file = Path.Combine(root, path);
        // This is checked before writing, because afterwards the file always exists. Only new
        // files are added.
        var added = !File.Exists(file);
        File.WriteAllText(file, text);
        if (added) await agent.Add(root, [path]);
        await agent.Submit(root, description ?? "edit " + path);
    }

    static string Script(string dir, string name, string body)
    {
        var file = Path.Combine(dir, name);
        File.WriteAllText(file, "#!/bin/sh\n" + body + "\n");
        // A Unix file mode together with the #! line lets the script run as a program. This call
        // is Unix only.
        File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return file;
    }
}

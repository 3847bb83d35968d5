using Avalonia.Headless.XUnit;
using EvviLix.Client;
using EvviLix.UI.Shell;

using static EvviLix.Tests.Waits;

namespace EvviLix.Tests;

/// <summary>Issues, the case file, the where-fixed matrix, baselines, releases and trace, through the
/// workbench's own commands against the stand-in.</summary>
public class ItemsTests
{
    const string Repo = "//main/app";

    [AvaloniaFact]
    public async Task NewIssueIsCreatedAndAnEmptyTitleIsRefusedWithTheServersMessage()
    {
        using var s = new StandIn();
        var (vm, _) = await Workbench(s);
        // One answer per form, in call order. The second has a whitespace-only title and empty
        // optional fields.
        Answer(vm, ["bug", "Crash on start", "major", "ann", Repo, "FC7-0.9", "It crashes"], ["bug", "  ", "", "", Repo, "", ""]);
        await vm.NewItemCommand.ExecuteAsync(null);
        Assert.Equal(5, vm.CentreTab);
        Assert.Equal("Crash on start", vm.SelectedWorkItem?.I.Title);
        Assert.Equal("FC7-0.9", vm.SelectedWorkItem?.I.FoundIn);
        await vm.NewItemCommand.ExecuteAsync(null);
        // A whitespace-only title is refused with the server's message, and no second issue is
        // created.
        Assert.Equal("An issue needs a title", vm.StatusText);
        Assert.Single(await vm.Server.Items());
    }

    [AvaloniaFact]
    public async Task IssuesListFiltersByKindStateMineAndSearch()
    {
        using var s = new StandIn();
        var (vm, _) = await Workbench(s);
        await vm.Server.ItemCreate(new ItemEdit { Kind = "bug", Title = "Watchdog not kicked", Scope = Repo, Assignee = "ann" });
        await vm.Server.ItemCreate(new ItemEdit { Kind = "bug", Title = "Unassigned crash", Scope = Repo });
        await vm.Server.ItemCreate(new ItemEdit { Kind = "feature", Title = "Dark mode", Scope = Repo, State = "resolved" });
        vm.ItemsMine = true;
        // Changing a filter reloads the list asynchronously, so each step waits with Until instead
        // of asserting at once.
        await Until(() => Titles(vm) is ["Watchdog not kicked"], vm);
        // With Mine off, the unassigned bug appears beside ann's.
        vm.ItemsMine = false;
        await Until(() => Titles(vm) is ["Unassigned crash", "Watchdog not kicked"], vm);
        // "Done" takes in resolved items. Dark mode is the only one.
        vm.ItemStateFilter = "Done";
        await Until(() => Titles(vm) is ["Dark mode"], vm);
        vm.ItemStateFilter = "All";
        vm.ItemKindFilter = "bug";
        await Until(() => vm.WorkItems.Count == 2 && vm.WorkItems.All(r => r.Kind == "bug"), vm);
        // The search term is trimmed and matched without regard to case. It runs only through
        // SearchItemsCommand.
        vm.ItemSearch = "  DARK ";
        vm.ItemKindFilter = "All kinds";
        await vm.SearchItemsCommand.ExecuteAsync(null);
        Assert.Equal(["Dark mode"], Titles(vm));
    }

    [AvaloniaFact]
    public async Task SelectingAnIssueShowsItInTheSidePane()
    {
        using var s = new StandIn();
        var (vm, _) = await Workbench(s);
        var it = await vm.Server.ItemCreate(new ItemEdit { Title = "Side pane", Scope = Repo });
        await vm.SearchItemsCommand.ExecuteAsync(null);
        vm.ShowItemsCommand.Execute(null);
        // Selecting a row opens the side pane, not the case file.
        vm.SelectedWorkItem = vm.WorkItems.Single();
        await Until(() => vm.CurrentCase?.Item.Number == it.Number, vm);
        Assert.True(vm.ShowIssuePane);
        Assert.False(vm.CaseOpen);
        Assert.Equal("Side pane", vm.EdTitle);
    }

    [AvaloniaFact]
    public async Task TheInlineEditorSavesAndTheEditShowsInTheHistory()
    {
        using var s = new StandIn();
        var (vm, _) = await Workbench(s);
        await OpenCase(vm, "Crash");
        // A combo saves at once; a text field when it is left (CaseView commits then).
        vm.EdSeverity = "major";
        // The save runs asynchronously, so the test waits until it is done and the server copy
        // shows the change.
        await Until(() => !vm.CaseSaving && vm.CurrentCase!.Item.Severity == "major", vm);
        vm.EdTitle = "Crash on load";
        // Labels are comma-separated with surrounding spaces dropped: "ui, boot" gives ui and
        // boot.
        vm.EdLabels = "ui, boot";
        await vm.CommitCaseFields();
        var it = await vm.Server.Item(vm.CurrentCase!.Item.Number);
        Assert.Equal(("Crash on load", "major", "ui|boot"), (it.Title, it.Severity, string.Join("|", it.Labels)));
        Assert.Equal("✓ Saved", vm.CaseSaveState);
        // Three versions, newest first: creation, the severity save, and title with labels saved
        // together.
        Assert.Equal(3, vm.TicketVersions.Count);
        Assert.Contains("Title Crash → Crash on load", vm.TicketVersions[0].Summary);
        Assert.Contains("Severity set to major", vm.TicketVersions[1].Summary);
    }

    [AvaloniaFact]
    public async Task CaseActionsCommentSetStateLinkBindAndMarkNotNeeded()
    {
        using var s = new StandIn();
        var (vm, root) = await Workbench(s);
        // rel branches off main before the fix is committed, so it lacks change 2.
        await vm.Server.BranchCreate(Repo, "rel", "release", "main", null);
        await Commit(vm, root, "a.txt", "fixed\n", "fix the crash");
        await OpenCase(vm, "Crash");
        vm.CaseText = "Seen on the bench";
        await vm.CaseCommentCommand.ExecuteAsync(null);
        await vm.CaseSetStateCommand.ExecuteAsync("resolved");
        // Two forms: the change to link, "@2", then the document to bind.
        Answer(vm, ["@2"], ["//main/app/a.txt"]);
        await vm.CaseLinkChangeCommand.ExecuteAsync(null);
        await vm.CaseBindDocumentCommand.ExecuteAsync(null);
        Assert.Equal([2UL], vm.CaseChanges.Select(c => c.C.Number));
        Assert.Equal("0.2", vm.CaseDocs.Single().D.Version);
        Assert.Equal(["contains", "missing"], vm.CaseFixed.Where(c => c.Kind == "branch").OrderBy(c => c.Name).Select(c => c.Cell));
        // The branch is given as repo@branch with a reason. The reason is recorded as a comment
        // naming that branch.
        Answer(vm, ["//main/app@rel", "code not there"]);
        await vm.CaseNotNeededCommand.ExecuteAsync(null);
        Assert.Equal("not-needed", vm.CaseFixed.Single(c => c.Name == "rel").Cell);
        var it = vm.CurrentCase!.Item;
        Assert.Equal("resolved", it.State);
        Assert.Equal(["Seen on the bench", "Not needed on //main/app@rel: code not there"], it.Comments.Select(c => c.Text));
        // The history lists the newest entry first.
        Assert.Equal("Not needed on //main/app@rel: code not there", vm.CaseHistory[0].Text);
    }

    [AvaloniaFact]
    public async Task AnAttachedPictureShowsAsAThumbnailAndIsReferencedInTheDescription()
    {
        using var s = new StandIn();
        var (vm, _) = await Workbench(s);
        await OpenCase(vm, "Screenshot");
        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAIAAAD91JpzAAAAEElEQVR4nGP4z8AARAwQCgAf7gP9i18U1AAAAABJRU5ErkJggg==");
        // PickFile is replaced, so no file dialog opens.
        vm.PickFile = () => Task.FromResult<(string, byte[])?>(("shot.png", png));
        await vm.AttachCaseFileCommand.ExecuteAsync(null);
        var a = vm.CaseAttachments.Single();
        // The thumbnail is made asynchronously.
        await Until(() => a.HasThumb, vm);
        Assert.Equal(("image/png", (ulong)png.Length), (a.A.Type, a.A.Size));
        Assert.Equal(png, await vm.CaseAttachmentBytes(a));
        // The description references the attachment by its number, attachment:1.
        Assert.Equal("![shot.png](attachment:1)\n", (await vm.Server.Item(vm.CurrentCase!.Item.Number)).Body);
    }

    [AvaloniaFact]
    public async Task RestoringAnOlderVersionMakesItCurrentAsANewVersion()
    {
        using var s = new StandIn();
        var (vm, _) = await Workbench(s);
        await OpenCase(vm, "First title");
        vm.EdTitle = "Second title";
        vm.EdBody = "details";
        await vm.CommitCaseFields();
        // Viewing an older version fills the editor fields without saving anything.
        vm.OlderVersionCommand.Execute(null);
        Assert.True(vm.ViewingVersion);
        Assert.Equal(("First title", ""), (vm.EdTitle, vm.EdBody));
        vm.NewerVersionCommand.Execute(null);
        Assert.False(vm.ViewingVersion);
        vm.OlderVersionCommand.Execute(null);
        // Restore saves the old fields as a new version and adds a comment, giving three versions:
        // created, edited, restored.
        await vm.RestoreTicketVersionCommand.ExecuteAsync(null);
        Assert.False(vm.ViewingVersion);
        var it = await vm.Server.Item(vm.CurrentCase!.Item.Number);
        Assert.Equal(("First title", ""), (it.Title, it.Body));
        Assert.Equal("Restored version 1 of 2", it.Comments.Single().Text);
        Assert.Equal(3, vm.TicketVersions.Count);
        Assert.Contains("Title Second title → First title", vm.TicketVersions[0].Summary);
    }

    [AvaloniaFact]
    public async Task TheMatrixShowsWhereEachIssueIsFixed()
    {
        using var s = new StandIn();
        var (vm, root) = await Workbench(s);
        var both = await vm.Server.ItemCreate(new ItemEdit { Title = "Two changes", Scope = Repo });
        var late = await vm.Server.ItemCreate(new ItemEdit { Title = "Late fix", Scope = Repo });
        await vm.Server.ItemCreate(new ItemEdit { Title = "No changes", Scope = Repo });
        // Change 1 (first) comes before rel branches off; change 2 after, on main only.
        await vm.Server.ItemUpdate(both.Number, new ItemEdit { AddChanges = [1] });
        await vm.Server.BranchCreate(Repo, "rel", "release", "main", null);
        await Commit(vm, root, "a.txt", "fixed\n", $"Fixes: #{both.Number}\nFixes: #{late.Number}");
        await vm.RefreshCommand.ExecuteAsync(null);
        vm.ShowMatrixCommand.Execute(null);
        await Until(() => vm.MatrixRows.Count == 2, vm);
        var main = vm.MatrixColumns.FindIndex(c => c.Name == "main");
        var rel = vm.MatrixColumns.FindIndex(c => c.Name == "rel");
        string Cell(WorkItem i, int col) => vm.MatrixRows.Single(r => r.R.Item == i.Number).R.Cells[col];
        // For both, main has changes 1 and 2 while rel has only change 1, hence partial. For late,
        // the one change is absent from rel.
        Assert.Equal(("contains", "partial"), (Cell(both, main), Cell(both, rel)));
        Assert.Equal(("contains", "missing"), (Cell(late, main), Cell(late, rel)));
        // Selecting a matrix row opens that issue's case.
        vm.SelectedMatrixRow = vm.MatrixRows.Single(r => r.R.Item == late.Number);
        await Until(() => vm.CurrentCase?.Item.Number == late.Number, vm);
    }

    [AvaloniaFact]
    public async Task ABaselineAndAReleaseGiveNotesOfTheIssuesAndChangesBetweenThem()
    {
        using var s = new StandIn();
        var (vm, root) = await Workbench(s);
        var it = await vm.Server.ItemCreate(new ItemEdit { Title = "Crash", Scope = Repo });
        await vm.Server.ItemCreate(new ItemEdit { Title = "Unfixed", Scope = Repo });
        vm.ShowBaselinesCommand.Execute(null);
        // With no change selected, each baseline takes the branch's newest change: @1 for B1 and
        // @2 for R1.
        vm.SelectedChange = null;
        Answer(vm, ["B1", "before the fix"], ["R1", "first release"], ["B1", "R1"]);
        await vm.NewBaselineCommand.ExecuteAsync(null);
        await Commit(vm, root, "a.txt", "fixed\n", $"Fixes: #{it.Number}");
        await vm.RefreshCommand.ExecuteAsync(null);
        vm.SelectedChange = null;
        await vm.NewReleaseCommand.ExecuteAsync(null);
        // Newest first.
        Assert.Equal(["R1", "B1"], vm.Baselines.Select(b => b.Name));
        Assert.Equal(("@1", "@2", "#3"), (vm.Baselines[1].Change, vm.Baselines[0].Change, vm.Baselines[0].Item));
        vm.SelectedBaseline = vm.Baselines[0];
        await vm.ReleaseNotesCommand.ExecuteAsync(null);
        Assert.Equal("Release notes B1 → R1: 1 items, 1 changes", vm.DiffTitle);
        var lines = vm.Diff.Select(l => l.Text).ToList();
        // Only the issue fixed between B1 and R1 is listed, not "Unfixed".
        Assert.Contains($"- #{it.Number} bug: Crash (open)", lines);
        Assert.Contains(lines, l => l.StartsWith("- @2 Fixes: #1"));
    }

    [AvaloniaFact]
    public async Task TraceFindsCodeAndTestsOfEachRequirementAndFilesAnIssueForAGap()
    {
        using var s = new StandIn();
        var (vm, root) = await Workbench(s);
        Directory.CreateDirectory(Path.Combine(root, "src"));
        Directory.CreateDirectory(Path.Combine(root, "tests"));
        await Commit(vm, root, "SRS.md", "# Boot\nSRS-001 The watchdog is kicked during flash erase.\nSRS-002 Boot completes in 2 s.\n# Logs\nSRS-003 Logs rotate daily.\n");
        // Requirement ids in source comments link code to requirements. The enclosing function,
        // erase, is reported as the code.
        await Commit(vm, root, "src/boot.c", "void erase(void) {\n  kick(); /* SRS-001 */\n}\nint fast(void) { return 2; } // SRS-002\n");
        await Commit(vm, root, "tests/test_boot.c", "void test_erase(void) { /* SRS-001 */ }\n");
        await vm.RefreshCommand.ExecuteAsync(null);
        // With no file selected, the trace asks for the document by form, answered with SRS.md.
        vm.SelectedFile = null;
        Answer(vm, ["SRS.md"]);
        await vm.TraceDocumentRunCommand.ExecuteAsync(null);
        Assert.Equal(9, vm.CentreTab);
        var rows = vm.TraceRows.ToDictionary(r => r.Id);
        // SRS-001 has code and a test, so it is covered. SRS-002 has only code, so it is untested.
        // SRS-003 has neither, so it is a gap. Section is the nearest heading above the id.
        Assert.Equal(("covered", "Boot", "erase", "test_boot.c"), (rows["SRS-001"].R.Status, rows["SRS-001"].Section, rows["SRS-001"].Code, rows["SRS-001"].Tests));
        Assert.Equal(("untested", "gap"), (rows["SRS-002"].R.Status, rows["SRS-003"].R.Status));
        vm.SelectedTraceRow = rows["SRS-003"];
        await vm.TraceCreateItemCommand.ExecuteAsync(null);
        var item = (await vm.Server.Items()).Single();
        // The filed issue takes its title from the requirement id and is bound to the requirements
        // document.
        Assert.Equal(("SRS-003: add code and test", "//main/app/SRS.md"), (item.Title, item.Docs.Single()));
    }

    // ---- helpers ----

    /// <summary>ann's workbench on //main/app's main, opened from the binder, and a workspace of it where a.txt
    /// was submitted as change 1.</summary>
    static async Task<(ShellViewModel Vm, string Root)> Workbench(StandIn s)
    {
        var (server, hello) = await s.SignIn();
        await server.DepotCreate("main", "the main depot");
        await server.RepoCreate(Repo);
        var vm = new ShellViewModel(server, hello);
        await vm.Start();
        var root = Directory.CreateTempSubdirectory("evvilix-ws").FullName;
        await vm.Agent.WorkspaceCreate(root, s.Url, Repo, "main", Path.GetFileName(root));
        await Commit(vm, root, "a.txt", "one\n", "first");
        // The repository opened from the Server tab's binder.
        vm.SelectedNode = Flatten(vm.Binder).First(n => n.Kind == NodeKind.Repo && n.Repo == Repo);
        // Opening from the binder is asynchronous. The test waits until the repository and branch
        // are loaded and nothing is busy.
        await Until(() => vm.Repo?.Path == Repo && vm.Branch?.Name == "main" && !vm.Busy, vm);
        // Every issue, not only those assigned to ann (the list starts on "Mine").
        vm.ItemsMine = false;
        return (vm, root);
    }

    static async Task Commit(ShellViewModel vm, string root, string path, string text, string? description = null)
    {
        var file = Path.Combine(root, path);
        // Only a path new to the workspace is added. Later writes to it are submitted as edits.
        var added = !File.Exists(file);
        File.WriteAllText(file, text);
        if (added) await vm.Agent.Add(root, [path]);
        await vm.Agent.Submit(root, description ?? "add " + path);
    }

    /// <summary>A new issue opened in the case file, as a double-click on its row does.</summary>
    static async Task OpenCase(ShellViewModel vm, string title)
    {
        var it = await vm.Server.ItemCreate(new ItemEdit { Title = title, Scope = Repo });
        await vm.SearchItemsCommand.ExecuteAsync(null);
        // Running OpenCaseCommand with the row does what a double-click does.
        await vm.OpenCaseCommand.ExecuteAsync(vm.WorkItems.Single(r => r.I.Number == it.Number));
        Assert.True(vm.CaseOpen);
    }

    static List<string> Titles(ShellViewModel vm) => [.. vm.WorkItems.Select(r => r.Title)];
}

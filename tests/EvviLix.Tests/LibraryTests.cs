using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using EvviLix.Client;
using EvviLix.UI.Shell;

using static EvviLix.Tests.Waits;

namespace EvviLix.Tests;

/// <summary>The documents library: a library made from the depot menu, its documents checked out,
/// in, published, compared, deleted and restored, and the library mounted as a folder.</summary>
public class LibraryTests
{
    /// <summary>
    /// The path that the "New document library" answer below gives: depot //eng plus the library
    /// name specs.
    /// </summary>
    const string Lib = "//eng/specs";
    /// <summary>
    /// The first version of plan.md. Edited differs from it in two ways: the second line goes from
    /// 40 to 45 bar, and a line is added at the end. The compare counts "1 changed, 1 inserted, 0
    /// deleted" come from that.
    /// </summary>
    static readonly byte[] Draft = Encoding.UTF8.GetBytes("# Pump plan\nThe pump runs at 40 bar.\nValves are checked weekly.\n");
    static readonly byte[] Edited = Encoding.UTF8.GetBytes("# Pump plan\nThe pump runs at 45 bar.\nValves are checked weekly.\nSeals are replaced yearly.\n");

    /// <summary>Answers the app's forms by title; a form without an answer is cancelled.</summary>
    sealed class Forms : Dictionary<string, Func<FormSpec, string[]?>>
    {
        /// <summary>
        /// Titles are recorded in the order the forms are asked.
        /// </summary>
        public List<string> Asked { get; } = [];
        /// <summary>
        /// A title with no entry gives null, which the app takes as a cancelled form.
        /// </summary>
        public Task<string[]?> Ask(FormSpec f) { Asked.Add(f.Title); return Task.FromResult(TryGetValue(f.Title, out var a) ? a(f) : null); }
    }

    /// <summary>A workbench on a new library //eng/specs, made as an administrator makes it from the depot's
    /// menu, open on its main branch in the Files tab, with plan.md uploaded and selected.</summary>
    static async Task<(ShellViewModel Vm, ServerClient Server, Forms Forms)> Workbench(StandIn s)
    {
        var (server, hello) = await s.SignIn();
        await server.DepotCreate("eng", "Engineering");
        var vm = new ShellViewModel(server, hello) { CentreTab = 1 };
        var forms = new Forms { ["New document library"] = _ => [("//eng"), "specs"] };
        // Set before the menu command runs, so its form is answered here.
        vm.Ask = forms.Ask;
        await vm.Start();
        await vm.NewDocumentLibraryCommand.ExecuteAsync("//eng");
        // The library opens asynchronously, so this waits until the new library is shown on main
        // and nothing is loading before anything is uploaded.
        await Until(() => vm.Repo?.Path == Lib && vm.Branch?.Name == "main" && vm.IsLibrary && !vm.Busy, vm);
        // Upload takes its name and bytes from PickFile, so the document is plan.md holding Draft.
        vm.PickFile = () => Task.FromResult<(string, byte[])?>(("plan.md", Draft));
        await vm.UploadCommand.ExecuteAsync(null);
        // On failure the status line is the message.
        Assert.True(vm.SelectedFile?.Name == "plan.md", vm.StatusText);
        return (vm, server, forms);
    }

    [AvaloniaFact]
    public async Task NewDocumentLibraryMakesAControlledLibraryRepository()
    {
        using var s = new StandIn();
        var (vm, server, _) = await Workbench(s);
        Assert.Contains(await server.Libraries(), l => l.Repo == Lib && l.Dir == "");
        // A new library is controlled and requires a check-out before a new version.
        Assert.Equal("controlled", vm.Rule?.Mode);
        Assert.True(vm.Rule!.RequireCheckout);
        // A first upload is a minor 0.1 draft.
        Assert.Equal("0.1", vm.SelectedFile!.Version);
        Assert.Equal("Draft", vm.SelectedFile.Status);
    }

    [AvaloniaFact]
    public async Task LibrarySettingsAddColumnsThatTheGridShowsAfterMarking()
    {
        using var s = new StandIn();
        var (vm, _, forms) = await Workbench(s);
        var view = new EvviLix.UI.Views.ShellView { DataContext = vm };
        var window = new Avalonia.Controls.Window { Content = view };
        window.Show();
        // Ask is set again after Attach, so the answers here are the ones used.
        view.Attach(vm);
        vm.Ask = forms.Ask;
        // Columns are written as name:kind and separated by semicolons. A choice lists its options
        // split by a bar.
        forms["Library settings"] = _ => ["controlled", "Yes", "KES-SE", "Discipline:choice=SE|SW; Due:date", "PROPRIETARY", "No"];
        await vm.LibrarySettingsCommand.ExecuteAsync(null);
        Assert.Equal(["Discipline", "Due"], vm.Rule!.Columns.Select(c => c.Name));
        var grid = view.FindControl<Avalonia.Controls.DataGrid>("LibraryGrid")!;
        var headers = grid.Columns.Select(c => c.Header as string).ToList();
        // The library's own columns come right after Marking in the grid.
        Assert.Equal(headers.IndexOf("Marking") + 1, headers.IndexOf("Discipline"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task CheckOutThenCheckInMakesTheNextVersionAndEndsTheCheckOut()
    {
        using var s = new StandIn();
        var (vm, _, _) = await Workbench(s);
        await vm.CheckOutCommand.ExecuteAsync(null);
        Assert.Equal("Checked out to you", vm.SelectedFile!.Status);
        vm.PickFile = () => Task.FromResult<(string, byte[])?>(("plan.md", Edited));
        await vm.CheckInCommand.ExecuteAsync(null);
        Assert.StartsWith("Checked in plan.md", vm.StatusText);
        // Check-in moves the minor version from 0.1 to 0.2, and the empty LockedBy shows the
        // check-out ended.
        Assert.Equal("0.2", vm.SelectedFile!.Version);
        Assert.Equal("", vm.SelectedFile.LockedBy);
    }

    [AvaloniaFact]
    public async Task DiscardCheckOutReleasesTheLock()
    {
        using var s = new StandIn();
        var (vm, _, _) = await Workbench(s);
        await vm.CheckOutCommand.ExecuteAsync(null);
        await vm.DiscardCheckOutCommand.ExecuteAsync(null);
        Assert.Equal("Discarded your check-out of plan.md", vm.StatusText);
        Assert.Equal("", vm.SelectedFile!.LockedBy);
    }

    [AvaloniaFact]
    public async Task PublishMakesTheCurrentRevisionTheNextMajorVersion()
    {
        using var s = new StandIn();
        var (vm, _, _) = await Workbench(s);
        vm.VersionComment = "Issued for review";
        await vm.PublishCommand.ExecuteAsync(null);
        // Publishing draft 0.1 gives the next major version, 1.0.
        Assert.Equal("Published plan.md as version 1.0", vm.StatusText);
        Assert.Equal("Published", vm.SelectedFile!.Status);
        // Another publish of the same revision is refused.
        await vm.PublishCommand.ExecuteAsync(null);
        Assert.Contains("already published", vm.StatusText);
    }

    [AvaloniaFact]
    public async Task PropertiesSetTheMarkingAndTheLibrarysColumns()
    {
        using var s = new StandIn();
        var (vm, _, forms) = await Workbench(s);
        forms["Library settings"] = _ => ["controlled", "Yes", "", "Discipline:choice=SE|SW", "UNMARKED", "No"];
        await vm.LibrarySettingsCommand.ExecuteAsync(null);
        vm.SelectedFile = vm.Files.First(f => f.Name == "plan.md");
        // Answers are the marking, then one value for each library column in order.
        forms["Document properties"] = _ => ["CUI", "SW"];
        await vm.PropertiesCommand.ExecuteAsync(null);
        Assert.Equal("CUI", vm.SelectedFile!.Marking);
        Assert.Equal("SW", vm.SelectedFile.Props["Discipline"]);
    }

    [AvaloniaFact]
    public async Task ADeletedDocumentIsRestoredFromDeletedItems()
    {
        using var s = new StandIn();
        var (vm, _, forms) = await Workbench(s);
        forms["Delete document"] = _ => ["obsolete"];
        await vm.DeleteDocumentCommand.ExecuteAsync(null);
        Assert.DoesNotContain(vm.Files, f => f.Name == "plan.md");
        await vm.ShowDeletedCommand.ExecuteAsync(null);
        // Only the one deleted document is listed.
        vm.SelectedDeleted = Assert.Single(vm.DeletedItems);
        await vm.RestoreDeletedCommand.ExecuteAsync(null);
        Assert.StartsWith("Restored plan.md", vm.StatusText);
        Assert.Equal("plan.md", vm.SelectedFile?.Name);
        Assert.Empty(vm.DeletedItems);
    }

    [AvaloniaFact]
    public async Task TwoVersionsCompareInARedline()
    {
        using var s = new StandIn();
        var (vm, _, _) = await Workbench(s);
        await vm.CheckOutCommand.ExecuteAsync(null);
        vm.PickFile = () => Task.FromResult<(string, byte[])?>(("plan.md", Edited));
        await vm.CheckInCommand.ExecuteAsync(null);
        // The compare loads after the check-in, so this waits until it covers the last two
        // versions.
        await Until(() => vm.Versions.Count == 2 && vm.CompareTitle == "Version 0.1 → 0.2", vm);
        Assert.Equal("text: 1 changed, 1 inserted, 0 deleted", vm.CompareStats);
        // A changed paragraph holds word segments. The old figure is removed, the new one
        // inserted.
        var changed = vm.Redline.Single(b => b.Kind == "changed").Segments;
        Assert.Contains(new Segment('-', "40"), changed);
        Assert.Contains(new Segment('+', "45"), changed);
        // Shown in the workbench with the Compare tab up, a document selected after another compares its own versions.
        var view = new EvviLix.UI.Views.ShellView();
        var window = new Window { Content = view };
        window.Show();
        view.Attach(vm);
        vm.PickFile = () => Task.FromResult<(string, byte[])?>(("design.md", Draft));
        await vm.UploadCommand.ExecuteAsync(null);
        vm.SelectedFile = vm.Files.First(f => f.Name == "plan.md");
        // The upload selected design.md, so plan.md is chosen again and its compare waited for.
        await Until(() => vm.CompareTitle == "Version 0.1 → 0.2" && vm.Versions.Count == 2, vm);
        vm.BottomTab = 1;
        vm.SelectedFile = vm.Files.First(f => f.Name == "design.md");
        // A document with one version has nothing to compare against.
        await Until(() => vm.CompareTitle == "Version 0.1 (first version)" && vm.Versions.Count == 1, vm);
        // Back to the document selected while the versions showed: its compare, not the one before.
        vm.SelectedFile = vm.Files.First(f => f.Name == "plan.md");
        await Until(() => vm.CompareTitle == "Version 0.1 → 0.2" && vm.Versions.Count == 2, vm);
        window.Close();
    }

    [AvaloniaFact]
    public async Task AMountedLibraryCommitsAFileAddedThereFromThePrompt()
    {
        using var s = new StandIn();
        var (vm, server, forms) = await Workbench(s);
        var opened = new List<string>();
        vm.OpenLibraryFolder = opened.Add;
        forms["Mount specs"] = _ => ["false"];
        // A file added in the mounted folder asks this form. The answer commits it with that
        // comment.
        forms["Document changes"] = f => ["Commit version", "Add the test notes"];
        await vm.MountLibraryCommand.ExecuteAsync(null);
        var folder = Assert.Single(opened);
        Assert.True(File.Exists(Path.Combine(folder, "plan.md")));
        await File.WriteAllTextAsync(Path.Combine(folder, "notes.txt"), "Test notes\n");
        // The commit follows the file appearing in the folder, not this call, so the status is
        // waited for.
        await Until(() => vm.StatusText.StartsWith("Committed specs on main"), vm);
        Assert.Contains(await server.Tree(Lib, "main", ""), e => e.Name == "notes.txt");
        // A version checked in on the server comes down with Sync; the drafts folder keeps what was committed.
        var plan = new DocAction(Lib, "main", "plan.md", null, "");
        await server.Checkout(plan);
        // The true flag ends the check-out with the upload, as the holder's upload in
        // OnlyTheHolderOfACheckOutChecksIn shows.
        await server.DocUpload(Lib, "main", "plan.md", "edited", Edited, true);
        await vm.SyncLibraryMountCommand.ExecuteAsync(null);
        Assert.Equal("Synced specs on main", vm.StatusText);
        Assert.Equal(Edited, await File.ReadAllBytesAsync(Path.Combine(folder, "plan.md")));
        // The drafts folder is recorded as the last entry of opened.
        vm.OpenLibraryDraftsCommand.Execute(null);
        Assert.Single(Directory.GetFiles(Path.Combine(opened[^1], "notes.txt")));
        await vm.UnmountLibraryCommand.ExecuteAsync(null);
        Assert.Equal("Unmounted specs. Local drafts are retained.", vm.StatusText);
        vm.StopMounts();
    }

    [Fact]
    public async Task OnlyTheHolderOfACheckOutChecksIn()
    {
        using var s = new StandIn();
        // No UI here, so a plain Fact. The default sign-in is the user ann, the lock holder
        // checked below.
        var (ann, _) = await s.SignIn();
        await ann.DepotCreate("eng", "");
        await ann.CreateLibrary("//eng", "specs");
        await ann.UserCreate("bob", "b0b-secret", false);
        await ann.DocUpload(Lib, "main", "plan.md", "first", Draft);
        var plan = new DocAction(Lib, "main", "plan.md", null, "");
        await ann.Checkout(plan);
        var (bob, _) = await s.SignIn("bob", "b0b-secret");
        // The lock is visible to other users.
        Assert.Equal("ann", (await bob.DocList(Lib, "main", "")).Entries.Single().Lock?.User);
        // A locked document takes no version from anyone but the holder.
        Assert.Equal("conflict", (await Assert.ThrowsAsync<EvviLixException>(() => bob.DocUpload(Lib, "main", "plan.md", "mine", Edited, true))).Kind);
        Assert.Equal("conflict", (await Assert.ThrowsAsync<EvviLixException>(() => bob.Checkout(plan))).Kind);
        // Only the holder can release.
        Assert.Equal("denied", (await Assert.ThrowsAsync<EvviLixException>(() => bob.Release(plan))).Kind);
        // Without a check-out a controlled library takes no new version of an existing document.
        await ann.Release(plan);
        Assert.Equal("conflict", (await Assert.ThrowsAsync<EvviLixException>(() => bob.DocUpload(Lib, "main", "plan.md", "mine", Edited))).Kind);
        await bob.Checkout(plan);
        await bob.DocUpload(Lib, "main", "plan.md", "mine", Edited, true);
        // The holder's upload with true leaves the document unlocked.
        Assert.Null((await bob.DocList(Lib, "main", "")).Entries.Single().Lock);
    }

    [Fact]
    public async Task ALibraryThatRequiresApprovalPublishesOnlyAnApprovedRevision()
    {
        using var s = new StandIn();
        var (ann, _) = await s.SignIn();
        await ann.DepotCreate("eng", "");
        await ann.CreateLibrary("//eng", "specs");
        await ann.UserCreate("bob", "b0b-secret", false);
        await ann.SetRule(new LibraryRule(Lib, "", "controlled", false, "", [], "UNMARKED", RequireApproval: true));
        await ann.DocUpload(Lib, "main", "plan.md", "first", Draft);
        var plan = new DocAction(Lib, "main", "plan.md", null, "");
        // With approval required, an unreviewed revision cannot be published.
        Assert.Equal("denied", (await Assert.ThrowsAsync<EvviLixException>(() => ann.DocPublish(plan))).Kind);
        var review = await ann.ReviewCreate("Plan", "", new ReviewTarget("document", Lib, "main", Path: "plan.md"), ["bob"]);
        var (bob, _) = await s.SignIn("bob", "b0b-secret");
        await bob.ReviewAct(review.Number, "approve", "");
        // Once the reviewer approves, the first publish is 1.0.
        Assert.Equal("1.0", (await ann.DocPublish(plan)).Version);
        // The approval was of that revision: the next one needs its own.
        await ann.DocUpload(Lib, "main", "plan.md", "second", Edited);
        Assert.Equal("denied", (await Assert.ThrowsAsync<EvviLixException>(() => ann.DocPublish(plan))).Kind);
    }

    [Fact]
    public async Task TheRedlineKeepsUnchangedWordsAndPairsChangedParagraphs()
    {
        using var s = new StandIn();
        var (server, _) = await s.SignIn();
        await server.DepotCreate("eng", "");
        await server.CreateLibrary("//eng", "specs");
        await server.DocUpload(Lib, "main", "a.txt", "one", Encoding.UTF8.GetBytes("Alpha beta gamma.\nKept line.\nGone line.\n"));
        await server.DocUpload(Lib, "main", "b.txt", "two", Encoding.UTF8.GetBytes("Alpha delta gamma.\nKept line.\n"));
        var blobs = (await server.Tree(Lib, "main", "")).ToDictionary(e => e.Name, e => e.Blob);
        var cmp = await server.DocCompare("a.txt", blobs["a.txt"], blobs["b.txt"]);
        // Line one changed (beta to delta), line two is kept, and line three is gone, giving (1,
        // 0, 1).
        Assert.Equal((1u, 0u, 1u), (cmp.Changed, cmp.Added, cmp.Removed));
        Assert.Equal(["changed", "same", "removed"], cmp.Blocks.Select(b => b.Kind));
        // Unchanged words keep their spacing, so only the changed word is marked.
        Assert.Equal([new('=', "Alpha "), new('-', "beta"), new('+', "delta"), new('=', " gamma.")], cmp.Blocks[0].Segments);
        // With no old blob every line counts as added: the three lines of a.txt.
        var first = await server.DocCompare("a.txt", null, blobs["a.txt"]);
        Assert.Equal(3u, first.Added);
    }
}

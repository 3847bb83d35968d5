using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using EvviLix.Client;
using EvviLix.UI.Shell;
using EvviLix.UI.Views;

using static EvviLix.Tests.Waits;

namespace EvviLix.Tests;

/// <summary>Shelves, reviews, pull requests and the desk, with two users on the stand-in.</summary>
public class ReviewsTests
{
    /// <summary>
    /// Setup creates bob with this password, and Open signs in with the same pair, so the two must
    /// match.
    /// </summary>
    const string Repo = "//main/app", Bob = "bob", BobPassword = "b0b-secret";

    // ---- the jobs, through the workbench's view model ----

    [AvaloniaFact]
    public async Task ShelveShowUnshelveSubmitAndDeleteAShelf()
    {
        using var s = new StandIn();
        var (vm, ws) = await Workbench(s);
        var file = Path.Combine(ws.Root, "a.txt");
        await Edit(vm, ws, "one\nTWO\nthree\n");
        // The answers are given before the command runs. The second answer chooses to revert,
        // which is why a.txt reads lower case again afterwards.
        Answer(vm, ["Loud two", "Revert the edits in my workspace"]);
        await vm.ShelveCommand.ExecuteAsync(null);
        Assert.Equal("one\ntwo\nthree\n", File.ReadAllText(file));
        Assert.Equal("S1", Assert.Single(vm.Shelves).Number);
        // Changing "two" to "TWO" counts as one line added and one removed. The diff fills in
        // after the shelve returns, so the test polls for it.
        await Until(() => vm.DiffFiles.Any(f => f.D.Path == "a.txt" && f.D.Added == 1 && f.D.Removed == 1), vm);

        await vm.UnshelveCommand.ExecuteAsync(null);
        Assert.Equal("one\nTWO\nthree\n", File.ReadAllText(file));

        await vm.SubmitShelfCommand.ExecuteAsync(null);
        // The change is @2 because @1 is the "first" submit made in Workbench.
        Assert.Contains("Submitted shelf S1 as change @2", vm.StatusText);
        var main = await vm.Server.Manifest(Repo, "main");
        Assert.Equal("one\nTWO\nthree\n", Text(await vm.Server.Blob(main.Files.Single(f => f.Path == "a.txt").Blob)));

        vm.CentreTab = ShellViewModel.ShelvesTab;
        // The selection is rebuilt from the server's list, because deleting acts on the selected
        // shelf.
        vm.SelectedShelf = (await vm.Server.Shelves(Repo, null)).Select(x => new ShelfRowVm(x)).Single();
        Answer(vm, Array.Empty<string>());
        await vm.DeleteShelfCommand.ExecuteAsync(null);
        Assert.Empty(await vm.Server.Shelves(Repo, null));
    }

    [AvaloniaFact]
    public async Task AShelfIsCommentedRejectedRerequestedApprovedAndSubmitted()
    {
        using var s = new StandIn();
        var (ann, ws) = await Workbench(s);
        await Edit(ann, ws, "one\nTWO\nthree\n");
        // The first answer list belongs to the shelve and keeps the edits. The second belongs to
        // the review request and names bob as reviewer.
        Answer(ann, ["Loud two", "Keep the edits in my workspace"], ["Loud two", Bob, "please look"]);
        await ann.ShelveCommand.ExecuteAsync(null);
        await ann.RequestReviewCommand.ExecuteAsync(null);
        Assert.Equal("R1", ann.SelectedReview?.Number);

        var bob = await Open(s, Bob, BobPassword);
        await bob.RefreshDeskCommand.ExecuteAsync(null);
        bob.OpenDeskReviewCommand.Execute(Assert.Single(bob.DeskToReview));
        // CommentOnLine needs an added line, so the test waits until bob's copy of review 1 has
        // loaded its diff.
        await Until(() => bob.CurrentReview?.Number == 1 && bob.Diff.Any(l => l.Sign == "+"), bob);
        Answer(bob, ["Keep it lower case", "", ""]);
        await bob.CommentOnLine(bob.Diff.First(l => l.Sign == "+"));
        bob.ReviewText = "see the line";
        await bob.RejectCommand.ExecuteAsync(null);
        await Until(() => bob.CurrentReview?.State == "rejected", bob);

        // ann sees bob's rejection only after her review is reloaded.
        await Reload(ann, r => r.State == "rejected");
        var thread = ann.ReviewEntries.Single(e => e.IsThread);
        Assert.Equal("a.txt:2", thread.Anchor);
        // The second list answers the re-request; it names who is asked again.
        Answer(ann, ["Loud on purpose"], ["Everyone who voted"]);
        await ann.ReplyToThreadCommand.ExecuteAsync(thread);
        await ann.RerequestReviewCommand.ExecuteAsync(null);
        // A re-request puts bob's vote back to pending.
        await Until(() => ann.CurrentReview!.Reviewers.Single().Vote == "pending", ann);

        // bob waits until ann's reply to the thread has reached him, then approves.
        await Reload(bob, r => r.Comments.Any(c => c.ReplyTo == thread.C.Id));
        await bob.ApproveCommand.ExecuteAsync(null);
        await Until(() => bob.CurrentReview?.State == "approved", bob);

        await Reload(ann, r => r.State == "approved");
        Assert.True(ann.CanSubmitShelf);
        await ann.SubmitShelfCommand.ExecuteAsync(null);
        await Until(() => ann.CurrentReview?.State == "merged", ann);
        // Merged holds the change number. It is 2 because change 1 is the "first" submit.
        Assert.Equal(2UL, ann.CurrentReview!.Merged);
    }

    [AvaloniaFact]
    public async Task APullRequestShowsMergeableAndMerges()
    {
        using var s = new StandIn();
        var (ann, _) = await Workbench(s);
        await ann.Server.BranchCreate(Repo, "feature", "feature", "main", null);
        var feature = await Workspace(ann.Agent, s, "feature");
        await Commit(ann.Agent, feature, "b.txt", "new\n");
        await ann.RefreshCommand.ExecuteAsync(null);
        // The sixth answer is "false" here and "true" below, where the request comes out as a
        // draft. The second list answers the merge.
        Answer(ann, ["feature", "main", "", Bob, "adds b", "false"], ["Merge feature"]);
        await ann.NewPullRequestCommand.ExecuteAsync(null);
        await Until(() => ann.CurrentPr?.Mergeable == true, ann);
        Assert.Equal(new[] { "b.txt" }, ann.CurrentPr!.Files.Select(f => f.Path));
        // No review policy is set in this test, so merging without approval is offered.
        Assert.True(ann.CanMergeUnapproved);

        await ann.MergeWithoutApprovalCommand.ExecuteAsync(null);
        await Until(() => ann.CurrentReview?.State == "merged", ann);
        var main = await ann.Server.Manifest(Repo, "main");
        Assert.Contains(main.Files, f => f.Path == "b.txt");
        // The change that lands on main records feature as the branch it was merged from.
        Assert.Equal(new[] { "feature" }, (await ann.Server.Changes(Repo, "main", 1)).Single().MergedFrom);

        // A draft is listed under All, where it is selected.
        await Commit(ann.Agent, feature, "c.txt", "more\n");
        Answer(ann, ["feature", "main", "", "", "", "true"]);
        await ann.NewPullRequestCommand.ExecuteAsync(null);
        // A draft switches the filter to All so that its row can be selected. It is R2 because R1
        // is the merged request.
        Assert.Equal(("All", "R2"), (ann.ReviewFilter, ann.SelectedReview?.Number));
    }

    [AvaloniaFact]
    public async Task ThePolicyFormTakesBranchesAndOwnersSeparatedBySpaces()
    {
        using var s = new StandIn();
        var (ann, _) = await Workbench(s);
        Answer(ann, ["1", "false", "false", "false", "false", "main release/*", "src/ = bob ann"]);
        await ann.EditReviewPolicyCommand.ExecuteAsync(null);
        var policy = await ann.Server.ReviewPolicy(Repo);
        Assert.Equal(["main", "release/*"], policy.Branches);
        Assert.Equal(["bob", "ann"], Assert.Single(policy.Owners!).Users);
    }

    [AvaloniaFact]
    public async Task BothDesksShowWhatWaitsAndARowOpens()
    {
        using var s = new StandIn();
        var (ann, ws) = await Workbench(s);
        await Edit(ann, ws, "one\nTWO\nthree\n");
        Answer(ann, ["Loud two", "Keep the edits in my workspace"], ["Loud two", Bob, ""]);
        await ann.ShelveCommand.ExecuteAsync(null);
        await ann.RequestReviewCommand.ExecuteAsync(null);

        ann.DeskOpen = true;
        await ann.RefreshDeskCommand.ExecuteAsync(null);
        Assert.Equal("R1", Assert.Single(ann.DeskMyReviews).Number);
        Assert.Equal("S1", Assert.Single(ann.DeskShelves).Number);
        // Shelving submits nothing, so the only recent change is the "first" submit.
        Assert.Equal("first", Assert.Single(ann.DeskRecent).Description);
        // ann is the author and bob the named reviewer, so only bob's to-review list holds R1.
        Assert.Empty(ann.DeskToReview);
        var bob = await Open(s, Bob, BobPassword);
        await bob.RefreshDeskCommand.ExecuteAsync(null);
        Assert.Equal("R1", Assert.Single(bob.DeskToReview).Number);
        // The shelf belongs to ann, so bob's desk shows none.
        Assert.Empty(bob.DeskShelves);

        // The view is rendered to check that a grid is bound to the very same DeskShelves
        // collection.
        var window = new Window { Content = new DeskView { DataContext = ann } };
        window.Show();
        var grids = window.GetVisualDescendants().OfType<DataGrid>().ToList();
        Assert.Contains(grids, g => ReferenceEquals(g.ItemsSource, ann.DeskShelves));
        // Clearing the selection first means the wait can pass only once opening the row has set
        // it.
        ann.SelectedShelf = null;
        ann.OpenDeskShelfCommand.Execute(ann.DeskShelves[0]);
        await Until(() => ann.SelectedShelf?.S.Number == 1 && ann.CentreTab == ShellViewModel.ShelvesTab, ann);
        window.Close();
    }

    // ---- the rules the jobs rest on, through the client ----

    [Fact]
    public async Task ThePolicyBlocksAMergeUntilApproved()
    {
        using var s = new StandIn();
        var t = await Team.Make(s);
        await t.Ann.ReviewPolicySet(new ReviewPolicy(Repo, ["main"], MinApprovals: 1));
        // bob opens the request and names ann, the administrator, as reviewer.
        var pr = await t.Bob.ReviewCreate("b", "", new ReviewTarget("branch", Repo, "feature", Into: "main"), [StandIn.User]);
        Assert.False((await t.Bob.PrStatus(pr.Number)).CanMerge);
        var blocked = await Assert.ThrowsAsync<EvviLixException>(() => t.Bob.ReviewAct(pr.Number, new ReviewActionBody("merge")));
        Assert.Equal("denied", blocked.Kind);
        // Force does not get past the policy.
        await Assert.ThrowsAsync<EvviLixException>(() => t.Bob.ReviewAct(pr.Number, new ReviewActionBody("merge", Force: true)));
        // bob was created without administrator rights in Setup, so he may not change the policy.
        await Assert.ThrowsAsync<EvviLixException>(() => t.Bob.ReviewPolicySet(new ReviewPolicy(Repo)));

        Assert.Equal("approved", (await t.Ann.ReviewAct(pr.Number, "approve", "fine")).State);
        Assert.True((await t.Bob.PrStatus(pr.Number)).CanMerge);
        var merged = await t.Bob.ReviewAct(pr.Number, new ReviewActionBody("merge"));
        Assert.Equal("merged", merged.State);
    }

    [Fact]
    public async Task AnOpenThreadBlocksUntilResolved()
    {
        using var s = new StandIn();
        var t = await Team.Make(s);
        await t.Ann.ReviewPolicySet(new ReviewPolicy(Repo, RequireResolved: true));
        var pr = await t.Bob.ReviewCreate("b", "", new ReviewTarget("branch", Repo, "feature", Into: "main"), []);
        // A comment on a file and line opens a thread, which counts as unresolved.
        var r = await t.Ann.ReviewAct(pr.Number, new ReviewActionBody("comment", "why?", "b.txt", 1));
        Assert.Equal(1u, r.Unresolved);
        Assert.Contains((await t.Bob.PrStatus(pr.Number)).Checks!, c => c.Name == "threads" && c.Required && !c.Ok);
        await Assert.ThrowsAsync<EvviLixException>(() => t.Bob.ReviewAct(pr.Number, new ReviewActionBody("merge")));

        var thread = r.Comments.Single(c => c.IsThread);
        // A reply leaves the thread open; only "resolve" closes it.
        r = await t.Bob.ReviewAct(pr.Number, new ReviewActionBody("comment", "it is needed", ReplyTo: thread.Id));
        Assert.Equal(1u, r.Unresolved);
        r = await t.Bob.ReviewAct(pr.Number, new ReviewActionBody("resolve", Comment: thread.Id));
        Assert.Equal(0u, r.Unresolved);
        // ResolvedBy names the one who resolved the thread, here bob rather than its author ann.
        Assert.Equal(Bob, r.Comments.Single(c => c.Id == thread.Id).ResolvedBy);
        Assert.True((await t.Bob.PrStatus(pr.Number)).CanMerge);
    }

    [Fact]
    public async Task TheInterdiffShowsOnlyWhatChangedSinceTheLastIteration()
    {
        using var s = new StandIn();
        var t = await Team.Make(s);
        var pr = await t.Bob.ReviewCreate("b", "", new ReviewTarget("branch", Repo, "feature", Into: "main"), [StandIn.User]);
        await t.Ann.ReviewAct(pr.Number, "approve", "");
        // A new commit on feature makes iteration 2. ann's approval of iteration 1 becomes stale,
        // and the state goes back to open.
        await Commit(t.BobAgent, t.Feature, "c.txt", "more\n");

        var r = await t.Bob.Review(pr.Number);
        Assert.Equal(2u, r.Iteration);
        Assert.True(r.Reviewers.Single().Stale);
        Assert.Equal("open", r.State);
        var inter = await t.Bob.ReviewInterdiff(pr.Number, 1, 2);
        Assert.Equal(new[] { "c.txt" }, inter.Select(f => f.Path));
        // The interdiff holds only what iteration 2 added, while the request's files are the whole
        // branch against main.
        Assert.Equal(new[] { "b.txt", "c.txt" }, (await t.Bob.PrStatus(pr.Number)).Files.Select(f => f.Path));

        // An applied suggestion is one more change on the branch, so one more iteration.
        r = await t.Ann.ReviewAct(pr.Number, new ReviewActionBody("comment", "say more", "b.txt", 1, Suggestion: "newer"));
        r = await t.Bob.ReviewAct(pr.Number, new ReviewActionBody("apply-suggestion", Comment: r.Comments.Single(c => c.Suggestion is not null).Id));
        Assert.NotNull(r.Comments.Single(c => c.Suggestion is not null).Applied);
        Assert.Equal(3u, r.Iteration);
        var third = Assert.Single(await t.Bob.ReviewInterdiff(pr.Number, 2, 3));
        Assert.Equal("b.txt", third.Path);
        Assert.Contains(third.Hunks.SelectMany(h => h.Lines), l => l.Kind == '+' && l.Text == "newer");
    }

    [Fact]
    public async Task BothBranchesChangingALineConflictOtherLinesMerge()
    {
        using var s = new StandIn();
        var t = await Team.Make(s);
        // feature adds line four and main changes line one. Different lines merge, so the request
        // is mergeable.
        await Commit(t.BobAgent, t.Feature, "a.txt", "one\ntwo\nthree\nfour\n");
        await Commit(t.AnnAgent, t.Main, "a.txt", "ONE\ntwo\nthree\n");
        var pr = await t.Bob.ReviewCreate("b", "", new ReviewTarget("branch", Repo, "feature", Into: "main"), []);
        Assert.True((await t.Bob.PrStatus(pr.Number)).Mergeable);

        // Now both sides change line three, main to "THREE" and feature to "three!", so a.txt
        // conflicts.
        await Commit(t.AnnAgent, t.Main, "a.txt", "ONE\ntwo\nTHREE\n");
        await Commit(t.BobAgent, t.Feature, "a.txt", "one\ntwo\nthree!\nfour\n");
        var st = await t.Bob.PrStatus(pr.Number);
        Assert.False(st.Mergeable);
        Assert.Equal(new[] { "a.txt" }, st.Conflicts);
        var refused = await Assert.ThrowsAsync<EvviLixException>(() => t.Bob.ReviewAct(pr.Number, new ReviewActionBody("merge")));
        Assert.Equal("conflict", refused.Kind);

        // Merging main into the branch and settling the file there clears the way.
        await t.BobAgent.Merge(t.Feature, "main");
        // The settled text keeps main's "ONE" and "THREE" and the branch's "!" and "four".
        File.WriteAllText(Path.Combine(t.Feature, "a.txt"), "ONE\ntwo\nTHREE!\nfour\n");
        await t.BobAgent.Resolve(t.Feature, "a.txt", "merged");
        await t.BobAgent.Submit(t.Feature, "merge main");
        st = await t.Bob.PrStatus(pr.Number);
        Assert.True(st.Mergeable);
        Assert.Empty(st.Conflicts);
        await t.Bob.ReviewAct(pr.Number, new ReviewActionBody("merge"));
        var main = await t.Bob.Manifest(Repo, "main");
        Assert.Equal("ONE\ntwo\nTHREE!\nfour\n", Text(await t.Bob.Blob(main.Files.Single(f => f.Path == "a.txt").Blob)));
    }

    [Fact]
    public async Task ASuggestionAppliesOnlyWhileItsLinesStand()
    {
        using var s = new StandIn();
        var t = await Team.Make(s);
        await File.WriteAllTextAsync(Path.Combine(t.Main, "a.txt"), "one\nTWO\nthree\n");
        var shelf = await t.AnnAgent.Shelve(t.Main, "loud two", true);
        var r = await t.Ann.ReviewCreate("loud two", "", new ReviewTarget("shelf", Repo, "main", shelf.Number), [Bob]);
        await t.Bob.ReviewAct(r.Number, new ReviewActionBody("comment", "softer", "a.txt", 2, Suggestion: "Two"));
        r = await t.Bob.ReviewAct(r.Number, new ReviewActionBody("comment", "quieter", "a.txt", 2, Suggestion: "two"));
        var (first, second) = (r.Comments[0], r.Comments[1]);
        Assert.Equal("TWO\n", first.Context);

        var done = await t.Ann.ApplySuggestion(shelf.Number, first.Id, "");
        Assert.Contains("a.txt", done.Summary);
        var diff = Assert.Single(await t.Ann.ShelfDiff(shelf.Number));
        Assert.Contains(diff.Hunks.SelectMany(h => h.Lines), l => l.Kind == '+' && l.Text == "Two");
        var stale = await Assert.ThrowsAsync<EvviLixException>(() => t.Ann.ApplySuggestion(shelf.Number, second.Id, ""));
        Assert.Equal("conflict", stale.Kind);
        r = await t.Ann.Review(r.Number);
        Assert.True(r.Comments.Single(c => c.Id == first.Id).Resolved);
        // Applying a suggestion changed the shelf, which makes iteration 2.
        Assert.Equal(2u, r.Iteration);
    }

    // ---- helpers ----

    /// <summary>ann (administrator) and bob on //main/app: a.txt on main, b.txt on the branch feature,
    /// a workspace of each branch.</summary>
    sealed record Team(ServerClient Ann, ServerClient Bob, AgentClient AnnAgent, AgentClient BobAgent, string Main, string Feature)
    {
        public static async Task<Team> Make(StandIn s)
        {
            var (ann, _) = await s.SignIn();
            await Setup(ann);
            // This must follow Setup, which creates bob.
            var (bob, _) = await s.SignIn(ReviewsTests.Bob, BobPassword);
            var (annAgent, bobAgent) = (new AgentClient(ann), new AgentClient(bob));
            var main = await Workspace(annAgent, s, "main");
            await Commit(annAgent, main, "a.txt", "one\ntwo\nthree\n");
            await ann.BranchCreate(Repo, "feature", "feature", "main", null);
            var feature = await Workspace(bobAgent, s, "feature");
            await Commit(bobAgent, feature, "b.txt", "new\n");
            return new Team(ann, bob, annAgent, bobAgent, main, feature);
        }
    }

    static async Task Setup(ServerClient admin)
    {
        await admin.DepotCreate("main", "the main depot");
        await admin.RepoCreate(Repo);
        await admin.UserCreate(Bob, BobPassword, false);
    }

    /// <summary>ann's workbench on a workspace of main holding a.txt.</summary>
    static async Task<(ShellViewModel Vm, AgentWorkspace Ws)> Workbench(StandIn s)
    {
        // This admin session only runs Setup; the workbench signs in separately through Open.
        var (admin, _) = await s.SignIn();
        await Setup(admin);
        var vm = await Open(s, StandIn.User, StandIn.Password);
        var root = await Workspace(vm.Agent, s, "main");
        // ann's desk test expects the description "first" on this change.
        await Commit(vm.Agent, root, "a.txt", "one\ntwo\nthree\n", "first");
        var ws = (await vm.Agent.Workspaces()).Single(w => w.Root == root);
        await vm.ChooseWorkspaceAsync(ws);
        return (vm, ws);
    }

    static async Task<ShellViewModel> Open(StandIn s, string user, string password)
    {
        var (server, hello) = await s.SignIn(user, password);
        var vm = new ShellViewModel(server, hello);
        await vm.Start();
        return vm;
    }

    static async Task<string> Workspace(AgentClient agent, StandIn s, string branch)
    {
        // Each workspace gets its own temporary folder, and the folder name doubles as the
        // workspace name.
        var root = Directory.CreateTempSubdirectory("evvilix-ws").FullName;
        await agent.WorkspaceCreate(root, s.Url, Repo, branch, Path.GetFileName(root));
        return root;
    }

    static async Task Commit(AgentClient agent, string root, string path, string text, string? description = null)
    {
        var file = Path.Combine(root, path);
        // This is checked before writing, since only a new file needs adding.
        var added = !File.Exists(file);
        File.WriteAllText(file, text);
        if (added) await agent.Add(root, [path]);
        await agent.Submit(root, description ?? "edit " + path);
    }

    /// <summary>An edit in the workspace, seen by the workbench.</summary>
    static async Task Edit(ShellViewModel vm, AgentWorkspace ws, string text)
    {
        File.WriteAllText(Path.Combine(ws.Root, "a.txt"), text);
        // Choosing the workspace again is what makes the workbench see the edit.
        await vm.ChooseWorkspaceAsync(ws);
    }

    /// <summary>Opens the review again from the Reviews tab, as a click on its row does.</summary>
    static async Task Reload(ShellViewModel vm, Func<Review, bool> until)
    {
        // When nothing is selected, the first row is used.
        var row = vm.SelectedReview ?? vm.Reviews.First();
        vm.CentreTab = 4;
        // Setting the selection to null first makes the next assignment a change, even for the
        // same row.
        vm.SelectedReview = null;
        vm.SelectedReview = row;
        await Until(() => vm.CurrentReview is { } r && until(r), vm);
    }

    static string Text(byte[] b) => System.Text.Encoding.UTF8.GetString(b);
}

using Avalonia.Headless.XUnit;
using EvviLix.Client;
using EvviLix.UI.Shell;

using static EvviLix.Tests.Waits;

namespace EvviLix.Tests;

/// <summary>The wiki through the workbench's own commands against the stand-in.</summary>
public class WikiTests
{
    internal static async Task<ShellViewModel> Workbench(StandIn s, string user = StandIn.User, string password = StandIn.Password)
    {
        var (server, hello) = await s.SignIn(user, password);
        // Every form is answered with an empty array.
        var vm = new ShellViewModel(server, hello) { Ask = _ => Task.FromResult<string[]?>([]) };
        await vm.Start();
        return vm;
    }

    /// <summary>The Wiki tab, once its page list has loaded (a scope change loads it in the background).</summary>
    static async Task OpenWiki(ShellViewModel vm)
    {
        await vm.ShowWikiCommand.ExecuteAsync(null);
        // The title stays empty until the page list has loaded.
        await Until(() => vm.WikiTitle.Length > 0);
    }

    /// <summary>New page… with a title, then the text typed in the editor and saved.</summary>
    static async Task Write(ShellViewModel vm, string title, string text)
    {
        // Ask returns the title only for the New page form and is reset right after, so later
        // forms get empty answers.
        vm.Ask = _ => Task.FromResult<string[]?>([title]);
        await vm.WikiNewPageCommand.ExecuteAsync(null);
        vm.Ask = _ => Task.FromResult<string[]?>([]);
        vm.WikiEditText = text;
        await vm.WikiSaveCommand.ExecuteAsync(null);
        Assert.Equal(title, vm.WikiCurrent?.Title);
    }

    [AvaloniaFact]
    public async Task ScopesPagesAndALinkFollowed()
    {
        using var s = new StandIn();
        var (server, _) = await s.SignIn();
        await server.DepotCreate("main", "");
        await server.RepoCreate("//main/app");
        var vm = await Workbench(s);
        // With a repository selected, the scopes run from it through its depot up to the whole
        // server ("").
        vm.Repo = (await server.Repos())[0];
        await OpenWiki(vm);
        Assert.Equal(["//main/app", "//main", ""], vm.WikiScopes.Select(x => x.Scope));

        await Write(vm, "Home", "# Home\n\nSee [[Bring-up guide]].");
        // A link to a page that does not exist opens the editor with that title.
        vm.FollowLink("wiki:Bring-up guide");
        await Until(() => vm.IsWikiEdit && vm.WikiEditTitle == "Bring-up guide");
        vm.WikiEditText += "Power first.";
        await vm.WikiSaveCommand.ExecuteAsync(null);
        Assert.Equal(["Bring-up guide", "Home"], vm.WikiPages.Select(p => p.Title));

        vm.SelectedWikiPage = vm.WikiPages.Single(p => p.Title == "Home");
        // The slug is the title in lower case with spaces turned into hyphens: "Bring-up guide"
        // gives "bring-up-guide".
        await Until(() => vm.WikiCurrent?.Slug == "home");
        vm.FollowLink("wiki:Bring-up guide");
        await Until(() => vm.WikiCurrent?.Slug == "bring-up-guide");
        Assert.Contains("Power first.", vm.WikiText);
        // The other scopes keep their own pages.
        vm.WikiScope = vm.WikiScopes.Single(x => x.Scope == "");
        await Until(() => vm.WikiTitle.EndsWith("no pages yet"));
        Assert.Empty(vm.WikiPages);
    }

    [AvaloniaFact]
    public async Task EditSaveCancelAndADraftDiscarded()
    {
        using var s = new StandIn();
        var vm = await Workbench(s);
        await OpenWiki(vm);
        await Write(vm, "Notes", "one\n");
        vm.WikiEditCommand.Execute(null);
        vm.WikiEditText = "one\ntwo\n";
        await vm.WikiSaveCommand.ExecuteAsync(null);
        // Each save adds a revision, so 1 becomes 2.
        Assert.Equal(2u, vm.WikiCurrent!.Rev);
        Assert.Equal("one\ntwo\n", vm.WikiText);

        vm.WikiEditCommand.Execute(null);
        vm.WikiEditText = "scrap";
        Assert.True(vm.WikiDirty);
        // Cancel drops the edit and goes back to the saved text.
        await vm.WikiCancelCommand.ExecuteAsync(null);
        Assert.True(vm.IsWikiView);
        Assert.Equal("one\ntwo\n", vm.WikiText);

        vm.WikiEditCommand.Execute(null);
        // Leaving the editor for another page keeps the unsaved text as a draft for Notes; coming
        // back shows a banner, Edit restores the draft, and Discard brings back the saved text.
        vm.WikiEditText = "kept for later";
        await Write(vm, "Other", "x\n");
        vm.SelectedWikiPage = vm.WikiPages.Single(p => p.Title == "Notes");
        await Until(() => vm.WikiCurrent?.Title == "Notes");
        Assert.Contains("unsaved draft", vm.WikiBanner);
        vm.WikiEditCommand.Execute(null);
        Assert.True(vm.WikiHasDraft);
        Assert.Equal("kept for later", vm.WikiEditText);
        vm.WikiDiscardDraftCommand.Execute(null);
        Assert.Equal("one\ntwo\n", vm.WikiEditText);
        Assert.False(vm.WikiHasDraft);
    }

    [AvaloniaFact]
    public async Task ASaveOverSomeoneElsesRevisionIsAConflictShownAndSavedOver()
    {
        using var s = new StandIn();
        var ann = await Workbench(s);
        await ann.Server.UserCreate("bob", "b0b-secret", false);
        await OpenWiki(ann);
        await Write(ann, "Plan", "alpha\nbeta\n");

        var bob = await Workbench(s, "bob", "b0b-secret");
        await OpenWiki(bob);
        await Until(() => bob.WikiCurrent != null);
        bob.WikiEditCommand.Execute(null);
        // Both editors start from revision 1; ann saves revision 2 first, so bob's save on the old
        // base is refused.
        ann.WikiEditCommand.Execute(null);
        ann.WikiEditText = "alpha\nbeta\ngamma\n";
        await ann.WikiSaveCommand.ExecuteAsync(null);

        bob.WikiEditText = "ALPHA\nbeta\n";
        await bob.WikiSaveCommand.ExecuteAsync(null);
        Assert.True(bob.WikiHasConflict);
        // The conflict keeps bob in the editor with his text.
        Assert.True(bob.IsWikiEdit);
        Assert.Contains("ann saved revision 2", bob.WikiBanner);
        await bob.WikiShowTheirChangesCommand.ExecuteAsync(null);
        Assert.Contains(bob.DiffFiles.Single().D.Hunks.SelectMany(h => h.Lines), l => l is { Kind: '+', Text: "gamma" });
        // Saving over writes bob's text as revision 3.
        await bob.WikiSaveOverCommand.ExecuteAsync(null);
        Assert.False(bob.WikiHasConflict);
        Assert.Equal(3u, bob.WikiCurrent!.Rev);
        Assert.Equal("ALPHA\nbeta\n", bob.WikiText);
    }

    [AvaloniaFact]
    public async Task HistoryOpensComparesAndRestoresARevisionAndAPageIsDeleted()
    {
        using var s = new StandIn();
        var vm = await Workbench(s);
        await OpenWiki(vm);
        await Write(vm, "Spec", "first\n");
        vm.WikiEditCommand.Execute(null);
        vm.WikiEditText = "second\n";
        await vm.WikiSaveCommand.ExecuteAsync(null);

        vm.WikiShowHistoryCommand.Execute(null);
        Assert.True(vm.IsWikiHistory);
        vm.SelectedWikiRev = vm.WikiHistory.Single(r => r.R.Rev == 1);
        await vm.WikiOpenRevCommand.ExecuteAsync(null);
        Assert.Equal("first\n", vm.WikiText);
        vm.WikiShowHistoryCommand.Execute(null);
        vm.SelectedWikiRev = vm.WikiHistory.Single(r => r.R.Rev == 2);
        await vm.WikiCompareRevCommand.ExecuteAsync(null);
        // Comparing revision 2 with the one before it gives one removed line and one added line.
        Assert.Equal(["-first", "+second"], vm.DiffFiles.Single().D.Hunks.SelectMany(h => h.Lines).Select(l => l.Kind + l.Text));

        vm.SelectedWikiRev = vm.WikiHistory.Single(r => r.R.Rev == 1);
        // A restore adds revision 3 with the text of revision 1 and leaves the history as it was.
        await vm.WikiRestoreRevCommand.ExecuteAsync(null);
        Assert.Equal(3u, vm.WikiCurrent!.Rev);
        Assert.Equal("first\n", vm.WikiText);

        await vm.WikiDeleteCommand.ExecuteAsync(null);
        Assert.Empty(vm.WikiPages);
        // A deleted page can still be fetched, marked Deleted.
        Assert.True((await vm.Server.WikiPage("", "spec")).Deleted);
    }

    [Fact]
    public async Task AStaleBaseRevisionIsAConflict()
    {
        using var s = new StandIn();
        var (server, _) = await s.SignIn();
        // A null base revision and an empty slug create a new page.
        var first = await server.WikiSave("", "", "Page", "a", "", null);
        await server.WikiSave("", first.Slug, "Page", "b", "", first.Rev);
        // Base revision 1 while revision 2 is current is refused as a conflict.
        var stale = await Assert.ThrowsAsync<EvviLixException>(() => server.WikiSave("", first.Slug, "Page", "c", "", first.Rev));
        Assert.Equal("conflict", stale.Kind);
        // A new page under a title that is taken is refused too, rather than written over it.
        Assert.Equal("conflict", (await Assert.ThrowsAsync<EvviLixException>(() => server.WikiSave("", "", "PAGE", "d", "", null))).Kind);
        // Neither refused save changed the page.
        Assert.Equal("b", (await server.WikiPage("", first.Slug)).Text);
    }

    [AvaloniaFact]
    public async Task ADraftSurvivesARestart()
    {
        using var s = new StandIn();
        var before = await Workbench(s);
        await OpenWiki(before);
        await Write(before, "Log", "saved\n");
        before.WikiEditCommand.Execute(null);
        before.WikiEditText = "saved\nunsaved\n";
        // Drafts are written to this file in the background, so wait until it holds the new text.
        var file = Path.Combine(Brand.UserHome, "desktop-wiki-drafts.json");
        await Until(() => File.Exists(file) && File.ReadAllText(file).Contains("unsaved"));

        // A new workbench stands in for a restart and finds the draft in the file.
        var after = await Workbench(s);
        await OpenWiki(after);
        await Until(() => after.WikiCurrent != null);
        Assert.Contains("unsaved draft", after.WikiBanner);
        after.WikiEditCommand.Execute(null);
        Assert.True(after.WikiHasDraft);
        Assert.Equal("saved\nunsaved\n", after.WikiEditText);
    }
}

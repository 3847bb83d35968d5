using Avalonia.Headless.XUnit;
using EvviLix.Client;
using EvviLix.UI.Shell;
using EvviLix.UI.Views;

namespace EvviLix.Tests;

/// <summary>Artifacts: listeners on a workspace's build outputs, the matching files and publishing
/// them, and sending a repository file to an artifact stream.</summary>
public class ArtifactsTests
{
    /// <summary>Answers the app's forms by title; a form without an answer is cancelled.</summary>
    sealed class Forms : Dictionary<string, Func<FormSpec, string[]?>>
    {
        /// <summary>
        /// A form with no answer registered for its title gives null, which the app treats as
        /// cancelled. Tests add answers by title before the step that asks.
        /// </summary>
        public Task<string[]?> Ask(FormSpec f) => Task.FromResult(TryGetValue(f.Title, out var a) ? a(f) : null);
    }

    /// <summary>A workbench on workspace "app" (//eng/app on main) with the collection //eng/builds, and two
    /// build outputs in out/; the form for a new listener asks for out/*.zip into stream "app".</summary>
    static async Task<(ShellViewModel Vm, ServerClient Server, Forms Forms, string Root)> Workbench(StandIn s)
    {
        var (server, hello) = await s.SignIn();
        await server.DepotCreate("eng", "");
        await server.RepoCreate("//eng/app");
        await server.DocUpload("//eng/app", "main", "src/main.c", "first", "int main() { return 0; }\n"u8.ToArray());
        // Depot "eng" plus the answer "builds" gives the collection //eng/builds, which listener
        // destinations below name as "eng/builds".
        var forms = new Forms { ["New artifact collection"] = _ => ["builds"] };
        var vm = new ShellViewModel(server, hello) { Ask = forms.Ask };
        await vm.Start();
        await vm.NewArtifactCollectionCommand.ExecuteAsync("eng");
        var root = Path.Combine(Directory.CreateTempSubdirectory("evvilix-ws").FullName, "app");
        var ws = await vm.Agent.WorkspaceCreate(root, server.BaseUrl, "//eng/app", "main", "app");
        Directory.CreateDirectory(Path.Combine(root, "out"));
        File.WriteAllText(Path.Combine(root, "out", "app-linux.zip"), "linux build 1");
        File.WriteAllText(Path.Combine(root, "out", "app-win.zip"), "windows build 1");
        // build.log sits in out/ but does not match *.zip, so previews and counts list only the
        // two zips.
        File.WriteAllText(Path.Combine(root, "out", "build.log"), "log");
        await vm.ChooseWorkspaceAsync(ws);
        forms["New artifact listener"] = _ => ["Zips", "out", "*.zip", "eng/builds", "app"];
        return (vm, server, forms, root);
    }

    [AvaloniaFact]
    public async Task AListenerIsAddedWithAPreviewOfItsFiles()
    {
        using var s = new StandIn();
        var (vm, _, _, root) = await Workbench(s);
        string? preview = null;
        vm.Ask = async f =>
        {
            string[] answers = ["Zips", "out", "*.zip", "eng/builds", "app"];
            // Preview runs on the answers before they are returned, so it shows what the submitted
            // folder and pattern match, one path per line.
            preview = await f.Preview!(answers);
            return answers;
        };
        await vm.EditArtifactListener(root);
        Assert.Equal("out/app-linux.zip\nout/app-win.zip", preview);
        var row = Assert.Single(vm.ArtifactListeners);
        Assert.Equal(("Zips", "out/*.zip", "2 files"), (row.Name, row.Where, row.Count));
        Assert.Equal("//eng/builds/app", row.Listener.Destination.ToString());
    }

    [AvaloniaFact]
    public async Task RemovingAListenerTakesItOffTheWorkspace()
    {
        using var s = new StandIn();
        var (vm, _, forms, root) = await Workbench(s);
        await vm.EditArtifactListener(root);
        // The removal confirmation needs only a non-null answer, so an empty array confirms.
        forms["Remove artifact listener"] = _ => [];
        await vm.RemoveArtifactListener(vm.ArtifactListeners.Single());
        Assert.Empty(vm.ArtifactListeners);
        // The agent's own scan is checked as well, so removal must reach the workspace and not
        // only the view model's list.
        Assert.Empty((await vm.Agent.ScanArtifacts(root)).Listeners);
    }

    [AvaloniaFact]
    public async Task RescanCountsANewBuildOutput()
    {
        using var s = new StandIn();
        var (vm, _, _, root) = await Workbench(s);
        await vm.EditArtifactListener(root);
        // This zip is written after the listener exists. Only the rescan below moves the count
        // from "2 files" to "3 files".
        File.WriteAllText(Path.Combine(root, "out", "app-mac.zip"), "mac build 1");
        await vm.RescanArtifactsCommand.ExecuteAsync(null);
        Assert.Equal("3 files", vm.ArtifactListeners.Single().Count);
    }

    [AvaloniaFact]
    public async Task TheDialogPublishesAFileWithAVersionAndAgainWithoutAChangeLandsOnTheSameReceipt()
    {
        using var s = new StandIn();
        var (vm, server, _, root) = await Workbench(s);
        await vm.EditArtifactListener(root);
        var row = vm.ArtifactListeners.Single();
        var dialog = new ArtifactMatchesDialog(vm, row);
        await dialog.Load();
        Assert.Equal(["out/app-linux.zip", "out/app-win.zip"], dialog.Files!.Select(f => f.Path));
        dialog.VersionBox.Text = "2.1.0";
        await dialog.Publish(dialog.Files![0]);
        Assert.Equal("Published out/app-linux.zip as 2.1.0. 2 matching files · 1 published · 1 not published.", dialog.StatusText.Text);
        var receipt = dialog.Files[0].Receipt!;
        // Publishing the same file again with its receipt cleared must return the earlier receipt.
        // History must keep a single entry.
        var again = await vm.PublishListenerFile(row, dialog.Files[0] with { Receipt = null }, null!);
        Assert.Equal(receipt, again);
        Assert.Equal(receipt, Assert.Single(await server.ArtifactHistory("eng", "builds")));
        Assert.Equal(receipt, await vm.Agent.LastArtifact(root, "out/app-linux.zip"));
        // The other build differs from the stream's newest file.
        await dialog.Load();
        // Files[1] is app-win.zip. Its Previous is the stream's newest receipt, here the 2.1.0
        // just published.
        Assert.Equal("2.1.0", dialog.Files[1].Previous?.Version);

        // A first load that fails says why in the status line.
        Directory.Delete(root, true);
        var failed = new ArtifactMatchesDialog(vm, row);
        await failed.Load();
        Assert.StartsWith("Could not check the matching files", failed.StatusText.Text);
    }

    [AvaloniaFact]
    public async Task AWorkspaceFileIsSentToAStreamItsLinkOpenedAndItsLastReceiptOfferedNextTime()
    {
        using var s = new StandIn();
        var (vm, server, forms, root) = await Workbench(s);
        var opened = new List<string>();
        vm.OpenUrl = opened.Add;
        var asked = new List<FormSpec>();
        // The third field carries the proposed version, and echoing it accepts it: 1.0.0 on the
        // first send, 1.0.1 once a receipt exists.
        forms["Send to artifact stream"] = f => { asked.Add(f); return ["builds", "sources", f.Fields[2].Value]; };
        // The notice after publishing is accepted with an empty answer. A null would count as
        // cancelled.
        forms["Artifact published"] = _ => [];
        var main = new FileRowVm { Entry = (await server.Tree("//eng/app", "main", "src")).Single() };
        await vm.SendArtifact(main);
        var receipt = Assert.Single(await server.ArtifactHistory("eng", "builds"));
        // Publisher is the signed-in user.
        Assert.Equal(("sources", "1.0.0", "main.c", "ann"), (receipt.Stream, receipt.Version, receipt.Filename, receipt.Publisher));
        Assert.Equal([receipt.Link(server.BaseUrl)], opened);
        // The next send of the changed file starts from its last receipt.
        File.AppendAllText(Path.Combine(root, "src", "main.c"), "// v2\n");
        // The file changed only on disk. The proposal steps the patch number of the last receipt,
        // from 1.0.0 to 1.0.1.
        await vm.SendArtifact(main);
        Assert.Equal(["sources", "1.0.1"], asked[1].Fields.Skip(1).Select(f => f.Value));
        Assert.Equal("1.0.1", (await vm.Agent.LastArtifact(root, "src/main.c"))?.Version);
    }

    [Fact]
    public async Task PublishIsIdempotentOnItsRequestAndRefusesAVersionTakenByOtherContent()
    {
        using var s = new StandIn();
        var (server, _) = await s.SignIn();
        await server.DepotCreate("eng", "");
        await server.RepoCreate("//eng/app");
        await server.CreateArtifactCollection("eng", "builds");
        await server.DocUpload("//eng/app", "main", "a.zip", "one", "first"u8.ToArray());
        var d = new ArtifactDestination("eng", "builds", "app");
        var file = (await server.Tree("//eng/app", "main", "")).Single();
        var first = await server.CopyArtifact(d, "//eng/app", "main", file, "1.0.0", "req-1");
        // A repeated request id returns the receipt of the first call instead of publishing again.
        Assert.Equal(first, await server.CopyArtifact(d, "//eng/app", "main", file, "1.0.0", "req-1"));
        await server.DocUpload("//eng/app", "main", "a.zip", "two", "second"u8.ToArray());
        var changed = (await server.Tree("//eng/app", "main", "")).Single();
        // The same version with different content under a new request id is refused.
        var taken = await Assert.ThrowsAsync<EvviLixException>(() => server.CopyArtifact(d, "//eng/app", "main", changed, "1.0.0", "req-2"));
        Assert.Contains("version already published", taken.Message);
        // Without a version the next one is derived; the same request again gives the same receipt.
        var next = await server.CopyArtifact(d, "//eng/app", "main", changed, null, "req-3");
        Assert.Equal("1.0.1", next.Version);
        // Two entries: 1.0.0 from req-1, counted once despite the repeat, and the derived 1.0.1.
        Assert.Equal(2, (await server.ArtifactHistory("eng", "builds")).Count);
    }

    [AvaloniaFact]
    public async Task ListenerGlobsMatchWithinAFolderAndAcrossFoldersWithTwoStars()
    {
        using var s = new StandIn();
        var (vm, _, _, root) = await Workbench(s);
        Directory.CreateDirectory(Path.Combine(root, "out", "old"));
        File.WriteAllText(Path.Combine(root, "out", "old", "app-linux.zip"), "linux build 0");
        // Paths come back relative to the workspace root with forward slashes, whatever the
        // listener folder.
        Task<List<string>> Preview(string folder, string pattern) =>
            vm.Agent.PreviewListener(root, new ArtifactListener("x", "x", folder, pattern, new ArtifactDestination("eng", "builds", "app")));
        Assert.Equal(["out/app-linux.zip", "out/app-win.zip"], await Preview("out", "*.zip"));
        Assert.Equal(["out/app-linux.zip", "out/app-win.zip", "out/old/app-linux.zip"], await Preview("out", "**/*.zip"));
        // * stands for exactly one folder level and each ? for one character. "linux" has five
        // letters and "win" three, so only the old linux build fits.
        Assert.Equal(["out/old/app-linux.zip"], await Preview("", "out/*/app-?????.zip"));
        Assert.Equal(["out/build.log"], await Preview("", "out/build.log"));
        // The whole path must match. build?log would fit build.log, but the trailing .x does not.
        Assert.Empty(await Preview("", "out/build?log.x"));
        // A folder that does not exist gives an empty list, not an error.
        Assert.Empty(await Preview("nowhere", "*"));
    }
}

namespace EvviLix.UI.Shell;

using EvviLix.Client;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

// The view model behind the client window. Everything renders from it.
public sealed partial class ShellViewModel : ObservableObject
{
    // Clones the selected binder workspace into a new or empty folder, as a workspace with a
    // name of its own.
    async Task CloneSelectedWorkspace(NavWsVm? node)
    {
        if (node is null) return;
        if (node.W.IsMulti)
        {
            Say("Cloning a multi-repo workspace is not supported yet", true);
            return;
        }
        // Names already taken, so the suggestion avoids them. The server's list is best-effort.
        var taken = Workspaces.Select(w => w.Name).ToList();
        // Server names are fetched only for a workspace on the connected server, ignoring a
        // trailing slash.
        if (node.W.Server.TrimEnd('/') == Server.BaseUrl.TrimEnd('/'))
            try { taken.AddRange((await Server.Workspaces()).Select(w => w.Name)); } catch (EvviLixException) { }
        // Trailing separators are trimmed so the last segment is the folder name; a drive root has
        // no parent and falls back to Root itself.
        var parent = Path.GetDirectoryName(node.Root.TrimEnd('\\', '/')) ?? node.Root;
        var suggested = Path.Combine(parent, Path.GetFileName(node.Root.TrimEnd('\\', '/')) + "-clone");
        // An existing but empty folder is accepted; otherwise numbering starts at 2, for example
        // app-clone, then app-clone-2, app-clone-3.
        for (var i = 2; Directory.Exists(suggested) && Directory.EnumerateFileSystemEntries(suggested).Any(); i++)
            suggested = Path.Combine(parent, $"{Path.GetFileName(node.Root.TrimEnd('\\', '/'))}-clone-{i}");
        var pick = await Ask(new(
            Title: "Clone workspace",
            Intro: $"Copies {node.Name} ({node.Note}) with its pending changes to a new or empty folder. The copy is a workspace of its own: " +
                     $"it gets its own name and is registered on the server, so the two never overwrite each other. Ignored files (such as build output) are not copied.",
            Ok: "Clone",
            Fields:
            [
                new("Folder", suggested, null, null, true),
                new("Workspace name", SuggestCloneName(node.Name, suggested, taken)),
            ])
        { SuggestLastField = v => SuggestCloneName(node.Name, v[0], taken) });
        if (pick is null) return;
        if (string.IsNullOrWhiteSpace(pick[0])) { Say("Pick a folder for the clone", true); return; }
        Say($"Cloning {node.Name}…");
        var result = await Agent.WorkspaceClone(node.Root, pick[0].Trim(), pick[1]);
        await RefreshWorkspaces(true);
        Say($"Cloned {node.Name} to {result.Root} as {result.Name}: {result.Files} files, {result.Pending} pending");
    }

    // Applies the selected review suggestion to its branch: the thread is resolved and the
    // pull request gets a new iteration.
    async Task ApplyPrSuggestion(ReviewEntryVm e)
    {
        if (e?.C.Suggestion is null || CurrentReview is not { } r) return;
        var ok = await Ask(new(
            Title: "Apply suggested change",
            Intro: $"Submits one change to {r.Target.Branch} that replaces {e.Anchor} with:\n\n{e.Suggestion}\n\n" +
                     $"The thread is resolved, and the pull request gets a new iteration.",
            Ok: "Apply",
            Fields: []));
        if (ok is null) return;
        var updated = await ReviewDo(new ReviewActionBody(Action: "apply-suggestion", Comment: e.C.Id), "suggestion applied");
        // No message is shown when the comment carries no Applied change.
        if (updated.Comments.FirstOrDefault(c => c.Id == e.C.Id)?.Applied is { } applied)
            Say($"R{r.Number}: applied as @{applied} on {r.Target.Branch}");
        await ShowPr(updated);
    }

    // Switching the branch re-scopes the binder; otherwise only reviews and shelves reload.
    async Task SwitchBranch(string branch)
    {
        // An unknown branch or the current one reloads only reviews and shelves.
        if (Branch?.Name != branch && Branches.FirstOrDefault(b => b.Name == branch) is { } b)
        {
            // suppressBranch is true only while Branch is assigned here, and LoadAll then does the
            // reload.
            suppressBranch = true;
            Branch = b;
            suppressBranch = false;
            await LoadAll();
        }
        else
        {
            await LoadReviewsAndShelves();
        }
    }

    // A shelf selected in Source Control: its diff in the centre tab, its details on the right.
    async Task ShowShelf(ShelfRowVm value)
    {
        // Each call takes a fresh token, which makes any earlier ShowShelf still awaiting its diff
        // stale.
        var request = ++diffRequest;
        var diff = await Server.ShelfDiff(value.S.Number);
        // A later selection bumps diffRequest, and leaving the centre tab also drops this result,
        // so a slow diff never overwrites a newer one.
        if (request != diffRequest || CentreTab != ShelvesTab) return;
        ShowDiffs($"Shelf S{value.S.Number} · {value.S.Owner} · {value.Description}", diff);
        Details.Clear();
        DetailsTitle = $"Shelf S{value.S.Number}";
        Details.Add(new KeyValue("Description", value.S.Description));
        Details.Add(new KeyValue("Owner", value.S.Owner));
        Details.Add(new KeyValue("Shelved", Time.Utc(value.S.TimeNs)));
        Details.Add(new KeyValue("Branch", value.Where));
        Details.Add(new KeyValue("Files", string.Join("\n", value.S.Files.Select(f => $"{f.Action,-7} {f.Path}"))));
        if (value.S.Submitted is { } subbed)
            Details.Add(new KeyValue("Submitted", $"as change @{subbed}", Native.Ok));
        // Reviews that target this shelf.
        var prs = Reviews.Where(r => r.R.Target is { Kind: "shelf" } t && t.Shelf == value.S.Number).ToList();
        if (prs.Count > 0)
            Details.Add(new KeyValue("Reviews", string.Join(", ", prs.Select(r => $"{r.Number} {r.State}")),
                prs.Any(r => r.R.State == "approved") ? Native.Ok : null));
        RightTab = 1;
    }

    // Reloads the issue pane for item n while the request that asked for it is still the latest.
    // An open item with local edits is committed first; the same item is only reloaded when the
    // server's copy is newer and nothing typed would be lost.
    async Task ReloadCase(long request, ulong? n, long? updatedNs)
    {
        bool stillCurrent() => request == issueRequest && !CaseOpen && ShowIssuePane;

        var item = CurrentCase?.Item;
        if (item is not null && item.Number == n)
        {
            // The same item reloads only when the server's time is strictly newer and nothing is
            // unsaved or typed; a null updatedNs never reloads it.
            if (updatedNs is not { } updated || item.UpdatedNs >= updated || CaseHasUnsavedEdits || CaseText.Trim().Length > 0)
                return;
        }
        else if (CurrentCase != null && !ViewingVersion && CaseHasUnsavedEdits)
        {
            await CommitCaseFields();
        }
        // Checked again after the commit's await, since a newer request, an opened case or a
        // hidden pane may have come in meanwhile.
        if (!stillCurrent()) return;
        if (n is { } number)
            await ShowCase(number, stillCurrent);
        else
            CurrentCase = null;
    }

    // The Threads node that holds node, directly or inside one of its Archived groups.
    static BinderNodeVm? ThreadsNodeOf(IEnumerable<BinderNodeVm> nodes, BinderNodeVm node)
    {
        foreach (var n in nodes)
        {
            // Only Archived groups directly under a Threads node are searched; deeper nesting is
            // found by the recursion below.
            if (n.Kind == NodeKind.Threads &&
                (n.Children.Contains(node) || n.Children.Any(c => c.Kind == NodeKind.Archived && c.Children.Contains(node))))
                return n;
            if (ThreadsNodeOf(n.Children, node) is { } found) return found;
        }
        return null;
    }
}

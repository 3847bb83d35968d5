/*
 * Implements the shell's tree-pane commands. Some create document libraries, repositories,
 * branches, merges and artifact collections on disk; others refresh, open, clone or remove
 * workspaces and nodes. The creation commands share one sequence: trim the typed label, resolve a
 * target workspace or folder from the active tree mode and the selection, and run a
 * VaultProjectLauncher seeding call on the thread pool. They then report any failure through
 * GitOp, reload the workspace, and reorganize the tree to reveal the new path. Most of the
 * remaining commands are thin relays to async helpers on this partial class, and they read and
 * write shared view-model state such as TreeSelection, ActiveTreeMode, Workspaces and
 * ServerWorkspaces.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvviLix.Client;

namespace EvviLix.UI.Shell;

public sealed partial class ShellViewModel : ObservableObject {
    // Project "New document library" (P1 phase 4). Called by
    // the project pane's `+ New ▾` -> Document library menu item with
    // the label the user typed in its inline editor. Seeds an empty Markdown
    // project skeleton under <vault>/<project>/master/<label>/ (Master.md +
    // Sources/ + Assets/), organizes the hierarchy, and reveals it expanded.
    [RelayCommand]
    private async Task NewDocumentLibrary(string? label) {
        // A null or whitespace-only label trims to an empty string, and the command returns
        // without a message, so submitting a blank editor does nothing.
        string name = (label ?? "").Trim();
        if (name.Length == 0) return;

        // The target is the selected workspace in whichever group (server or local) the tree is
        // showing. Only its LocalPath is used, so a workspace without a local folder also ends the
        // command silently.
        var ws = ActiveTreeMode == TreeWsMode.Server
            ? ServerWorkspaces.FirstOrDefault(w => w.IsSelected)
            : Workspaces.FirstOrDefault(w => w.IsSelected);
        if (ws == null || ws.LocalPath == null || string.IsNullOrWhiteSpace(ws.LocalPath.Path)) return;

        // Seeding does file I/O, so it runs on the thread pool to keep the UI responsive. The
        // result tuple is deconstructed by position as (ok, path, error).
        var (ok, resultPath, error) = await Task.Run(() =>
            VaultProjectLauncher.SeedNewDocumentLibrary(ws.LocalPath.Path, name));
        // GitOp serves as the status line, and a null error falls back to a fixed message.
        if (!ok || resultPath == null) { GitOp = error ?? "document library creation failed"; return; }

        // Migration exceptions are swallowed so that the freshly seeded library is still loaded
        // and revealed even if migration throws.
        try {
            EvviLix.Core.BinderPocMigration.EnsurePocMigrated(ws.LocalPath.Path);
        } catch {}
        // The reload comes first so the new folder exists in the tree model before
        // ReorganizeAndJumpToAsync looks it up by path.
        await LoadWorkspaceAsync(ws);
        await ReorganizeAndJumpToAsync(ws, resultPath);
    }

    // "New Repository" (P1 phase 5). Called by the project pane's `+ New ▾`
    // -> Repository menu item with the label the user typed in its inline
    // editor. Seeds an empty repository skeleton under <vault>/<project>/repos/<label>/
    // (README.md + src/), organizes the hierarchy, and reveals it expanded.
    [RelayCommand]
    private async Task NewRepository(string? label) {
        string name = (label ?? "").Trim();
        if (name.Length == 0) return;

        // parent stays null unless a tree node is selected. A null parent routes to the
        // workspace-based seeding below; a non-null parent seeds directly into that folder.
        string? parent = null;
        if (TreeSelection is BinderNodeVm r) {
            // Prefer the makebinders:Repository scope, else the project/vault root.
            var scope = r.Node.Root.Children.FirstOrDefault(c =>
                string.IsNullOrEmpty(c.IdenticonName) &&
                string.Equals(c.Type, "Bindery", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(c.Origin, "Makebinders:Repository", StringComparison.OrdinalIgnoreCase));
            // If the root has no Repository scope child, the root itself is the target. The
            // else-if branch only helps when a scope was found but is not file-backed, so the
            // root's folder is used instead.
            var target = scope ?? r.Node.Root;
            if (target.Data.Provenance is NodeProvenance.File fileProvenance) {
                parent = fileProvenance.Path.Path;
            } else if (r.Node.Root.Data.Provenance is NodeProvenance.File rootProvenance) {
                parent = rootProvenance.Path.Path;
            }
        }

        // This branch runs when nothing file-backed is selected, and it seeds under the selected
        // workspace the same way NewDocumentLibrary does.
        if (string.IsNullOrEmpty(parent)) {
            var ws = ActiveTreeMode == TreeWsMode.Server
                ? ServerWorkspaces.FirstOrDefault(w => w.IsSelected)
                : Workspaces.FirstOrDefault(w => w.IsSelected);
            if (ws?.LocalPath == null || string.IsNullOrWhiteSpace(ws.LocalPath.Path)) return;
            // This overload yields (ok, path, error), while SeedNewRepositoryAt below yields (ok,
            // error, path). Deconstruction is positional, so the variable order must follow each
            // method's own tuple.
            var (ok, resultPath, error) = await Task.Run(() =>
                VaultProjectLauncher.SeedNewRepository(ws.LocalPath.Path, name));
            if (!ok || resultPath == null) { GitOp = error ?? "new repository failed"; return; }
            try {
                EvviLix.Core.BinderPocMigration.EnsurePocMigrated(ws.LocalPath.Path);
            } catch {}
            await LoadWorkspaceAsync(ws);
            await ReorganizeAndJumpToAsync(ws, resultPath);
            return;
        }

        // Seeds the repository directly inside the resolved parent folder rather than under a
        // workspace root.
        var (seeded, err, path) = await Task.Run(() =>
            VaultProjectLauncher.SeedNewRepositoryAt(parent, name));
        if (!seeded || path == null) { GitOp = err ?? "new repository failed"; return; }
        try {
            // Looks for an open workspace rooted exactly at the new repository, comparing full
            // paths case-insensitively only on Windows. The outer catch also covers
            // Path.GetFullPath throwing on a malformed path.
            var repoWs = Workspaces.FirstOrDefault(w =>
                w.IsOpen && w.LocalPath != null &&
                string.Equals(Path.GetFullPath(w.LocalPath.Path), Path.GetFullPath(path),
                    OperatingSystem.IsWindows()
                        ? StringComparison.OrdinalIgnoreCase
                        : StringComparison.Ordinal));
            if (repoWs != null) {
                try {
                    EvviLix.Core.BinderPocMigration.EnsurePocMigrated(repoWs.LocalPath!.Path);
                } catch {}
            }
        } catch {}
        // The workspace to reload is matched on its stored path, ignoring case. When none matches,
        // the new repository is opened as a workspace of its own.
        var wsForReload = Workspaces.FirstOrDefault(w =>
            string.Equals(w.LocalPath?.Path, path, StringComparison.OrdinalIgnoreCase));
        if (wsForReload != null) {
            await LoadWorkspaceAsync(wsForReload);
            await ReorganizeAndJumpToAsync(wsForReload, path);
        } else {
            await OpenWorkspaceByPath(path);
        }
    }

    // "New Branch" (P1 phase 5). Called by the project pane's `+ New ▾`
    // -> Branch menu item with the label the user typed in its inline editor.
    // Seeds a sub-project skeleton under the selected collection/project and
    // reorganizes with the project kitchen for PROJECT.md / Other.md.
    [RelayCommand]
    private async Task NewBranch(BinderNodeVm? scopeNode) {
        // scopeNode is the node whose inline editor supplied PendingLabel.
        if (scopeNode == null) return;
        string name = (scopeNode.PendingLabel ?? "").Trim();
        // The pending label is cleared before the empty check, so the inline editor state resets
        // even when nothing was typed.
        scopeNode.PendingLabel = null;
        if (name.Length == 0) return;

        var data = scopeNode.Node.Data;
        // Only a file-backed node with a real path can host a branch; virtual nodes end the
        // command silently.
        if (data.Provenance is not NodeProvenance.File fp || string.IsNullOrWhiteSpace(fp.Path.Path)) return;

        // The owning workspace may be null, in which case SeedNewBranch receives a null workspace
        // path.
        var wsForScope = WorkspaceForTreeNode(scopeNode);
        var (ok, error, resultPath) = await Task.Run(() =>
            VaultProjectLauncher.SeedNewBranch(fp.Path.Path, name, wsForScope?.LocalPath?.Path));
        if (!ok || resultPath == null) { GitOp = error ?? "new branch failed"; return; }

        // The center view is forced back to the tree only when the scope node is the current
        // selection, so a document open for some other node stays in view.
        if (ReferenceEquals(TreeSelection, scopeNode)) ForceTextView = ViewMode.Tree;
        if (wsForScope != null) {
            try {
                EvviLix.Core.BinderPocMigration.EnsurePocMigrated(wsForScope.LocalPath!.Path);
            } catch {}
            await LoadWorkspaceAsync(wsForScope);
            await ReorganizeAndJumpToAsync(wsForScope, resultPath);
        } else {
            // Without an owning workspace, the scope node itself is repointed at the new branch
            // folder and marked as a folder. Only that node is then reorganized before the jump.
            data.Provenance = new NodeProvenance.File(new FilePath(resultPath));
            data.IsFolder = true;
            await ReorganizeNodeAsync(scopeNode);
            await JumpToPathAsync(resultPath);
        }
    }

    // "Merge" (P1 phase 5). Called by the project pane's `+ New ▾` -> Merge
    // menu item. Resolves the target workspace -- the selected tree node's
    // owning workspace, else the selected local/server workspace -- then
    // creates a timestamped raw-folder entity under its merges provider via
    // the server's entity.create (MCP phase-5 p1-merge-node). The
    // server creates the entity FILE only; the provider/entity policy is a
    // workspace property (not hardcoded here), and a declared sync policy can
    // mount the provider later (MP4).
    [RelayCommand]
    private async Task Merge() {
        // Preferred group: merge the current selection into its group (do not
        // make a local peer workspace just because an MCP endpoint exists).
        if (ActiveTreeMode == TreeWsMode.Local && TreeSelection is BinderNodeVm selectedNodeVm) {
            // The merge target is the workspace that contains the selected node, not the globally
            // selected workspace.
            var ws = WorkspaceForTreeNode(selectedNodeVm);
            if (ws?.LocalPath != null && !string.IsNullOrWhiteSpace(ws.LocalPath.Path)) {
                var selectedData = selectedNodeVm.Node.Data;
                // A selected plain folder that is not a Bindery scope receives the merge inside
                // itself.
                if (selectedData.Provenance is NodeProvenance.File fp &&
                    !string.IsNullOrWhiteSpace(fp.Path.Path) &&
                    selectedData.IsFolder &&
                    !string.Equals(selectedData.Type, "Bindery", StringComparison.OrdinalIgnoreCase)) {
                    // SeedNewMergeBranch returns no path, so the jump below targets the containing
                    // folder rather than the new entry.
                    var (mok, merr) = await Task.Run(() => VaultProjectLauncher.SeedNewMergeBranch(fp.Path.Path));
                    GitOp = mok ? "Merge inserted into the group" : (merr ?? "merge failed");
                    // The reload runs even when seeding failed, so the tree reflects whatever is
                    // now on disk; the jump happens only on success.
                    await LoadWorkspaceAsync(ws);
                    if (mok) await ReorganizeAndJumpToAsync(ws, fp.Path.Path);
                    return;
                }
                // Otherwise the merge goes under the root's Makebinders:Merges scope child, if one
                // exists.
                var scope = selectedNodeVm.Node.Root.Children.FirstOrDefault(c =>
                    string.IsNullOrEmpty(c.IdenticonName) &&
                    string.Equals(c.Type, "Bindery", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(c.Origin, "Makebinders:Merges", StringComparison.OrdinalIgnoreCase));
                var seedTarget = scope ?? selectedNodeVm.Node.Root;
                // The parent falls back in three steps: the Merges scope folder, then the root's
                // folder, then the workspace root. For example, with no Merges scope and a root
                // backed by <ws>/proj, the merge is seeded under <ws>/proj.
                string? seedParent = seedTarget.Data.Provenance is NodeProvenance.File sfp &&
                    !string.IsNullOrWhiteSpace(sfp.Path.Path)
                        ? sfp.Path.Path
                        : selectedNodeVm.Node.Root.Data.Provenance is NodeProvenance.File rfp &&
                          !string.IsNullOrWhiteSpace(rfp.Path.Path)
                            ? rfp.Path.Path
                            : ws.LocalPath.Path;
                var (ok, error, resultPath) = await Task.Run(() =>
                    VaultProjectLauncher.SeedNewMergeBranchAt(seedParent, ws.LocalPath.Path));
                GitOp = ok ? "Merge inserted" : (error ?? "merge failed");
                await LoadWorkspaceAsync(ws);
                if (ok && resultPath != null) await ReorganizeAndJumpToAsync(ws, resultPath);
                return;
            }
        }

        // With multiple workspaces, do not guess when no valid tree selection.
        if ((Workspaces.Count > 1 || ServerWorkspaces.Count > 0) && TreeSelection is not BinderNodeVm) {
            // For example, two local workspaces with a nav row selected stop here with this
            // prompt, while a single local workspace with no server workspaces passes through.
            GitOp = "Select a child inside the target collection before inserting a merge.";
            return;
        }

        // With exactly one workspace overall and no selection, that workspace is selected
        // automatically so the lookup below can find it.
        if (Workspaces.Count == 1 && ServerWorkspaces.Count == 0 && TreeSelection == null) SelectWorkspace(Workspaces[0]);
        if (ServerWorkspaces.Count == 1 && Workspaces.Count == 0 && TreeSelection == null) SelectServerWorkspace(ServerWorkspaces[0]);
        // The candidates are the selected or root workspaces of the active mode. The first with a
        // non-empty Folder wins; otherwise the selected workspace is used.
        var wsByFolder = ActiveTreeMode == TreeWsMode.Server
            ? ServerWorkspaces.Where(w => w.IsSelected || w.IsRoot)
            : Workspaces.Where(w => w.IsSelected || w.IsRoot);
        var ws2 = wsByFolder.FirstOrDefault(w => !string.IsNullOrEmpty(w.Folder)) ??
                  (ActiveTreeMode == TreeWsMode.Server
                      ? ServerWorkspaces.FirstOrDefault(w => w.IsSelected)
                      : Workspaces.FirstOrDefault(w => w.IsSelected)) as IWorkspaceVm;
        // A workspace without a local path ends the command without a status message.
        if (ws2?.LocalPath == null || string.IsNullOrWhiteSpace(ws2.LocalPath.Path)) return;
        // LocalWorkspaceTreeHelper insert-scope: seed under the workspace's
        // declared Merges scope dir (<root>/merges) and sync the tree to it.
        var (ok2, err, path2)  = await Task.Run(() =>
            VaultProjectLauncher.SeedNewMergeBranchAt(ws2.LocalPath.Path, ws2.LocalPath.Path));
        // The status is set before the reload; a failed seed still reloads the workspace but skips
        // the jump.
        GitOp = ok2 ? "Merge inserted" : (err ?? "merge failed");
        await LoadWorkspaceAsync(ws2);
        // Retranslate so the <root>/merges scope dir surfaces as a makebinders:
        // Merges scope node; jump to the new merge folder.
        if (ok2 && path2 != null) await ReorganizeAndJumpToAsync(ws2, path2);
    }

    /// <summary>
    /// Placeholder for menu items that have no handler yet; a null argument is reported as "that".
    /// </summary>
    [RelayCommand]
    private void NotYet(string? what) {
        GitOp = $"{what ?? "that"} — not wired yet";
    }

    [RelayCommand]
    private void ToggleBackground() {
        // Flips the texture background and persists settings at once through Save.
        HasTextureBackground = !HasTextureBackground;
        Save();
    }

    /// <summary>
    /// Stopping the timer keeps a pending auto-dismiss from firing after a manual close. The timer
    /// is null-checked because it may not exist yet.
    /// </summary>
    [RelayCommand] private void DismissToast() { ToastText = null; _toastTimer?.Stop(); }

    /// <summary>
    /// The build task is discarded, so the command returns at once and does not observe the task's
    /// completion or its exceptions.
    /// </summary>
    [RelayCommand] private void DevBuildNow() => _ = RunDevBuildAsync();

    [RelayCommand]
    private void OpenBuildsFolder() {
        try {
            var dir = DevLaunchRequestPath();
            // Creating the folder first lets the shell open it before any build has written there;
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(dir);
            // UseShellExecute hands the directory to the OS to open. Any exception, including one
            // from DevLaunchRequestPath, is shown as a toast instead of escaping the command.
            Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true });
        } catch (Exception ex) { ShowToast("Builds folder: " + ex.Message); }
    }

    [RelayCommand] private async Task Relaunch() => await RunRelaunchAsync();

    /// <summary>
    /// The argument is the step through the diff's files: +1 moves to the next file and -1 to the
    /// previous one.
    /// </summary>
    [RelayCommand] private void NextDiffFile() => _ = RunDiffFileAsync(+1);
    [RelayCommand] private void PrevDiffFile() => _ = RunDiffFileAsync(-1);

    [RelayCommand] private async Task OpenExternalDiff() => await RunExternalDiffAsync();
    [RelayCommand] private async Task MergeExternal() => await RunMergeExternalAsync();
    [RelayCommand] private async Task ConfigureExternalTools() => await ShowExternalToolSettingsAsync();

    [RelayCommand] private async Task ImportGit() => await PickAndImportGitAsync();

    [RelayCommand] private async Task MountLibrary() => await PickAndMountLibraryAsync();
    /// <summary>
    /// The navigator variants pass the clicked node through to their helpers instead of relying on
    /// the current selection.
    /// </summary>
    [RelayCommand] private async Task MountNavigatorLibrary(BinderNodeVm? node) => await MountNavigatorLibraryAsync(node);
    [RelayCommand] private async Task CommitLibraryDrafts() => await CommitLibraryDraftsAsync();
    [RelayCommand] private async Task SyncLibraryMount() => await SyncLibraryMountAsync();
    [RelayCommand] private async Task UnmountLibrary() => await UnmountLibraryAsync();
    [RelayCommand] private async Task UnmountNavigatorLibrary(BinderNodeVm? node) => await UnmountNavigatorLibraryAsync(node);
    [RelayCommand] private void OpenLibraryDrafts() => OpenLibraryDraftsFolder();

    /// <summary>
    /// The task is discarded, so opening Strata does not block the command.
    /// </summary>
    [RelayCommand] private void ShowStrata() => _ = ShowStrataAsync();
    [RelayCommand] private async Task RefreshStrata() => await RefreshStrataIfOpenAsync();
    [RelayCommand] private void StrataOpenChange() {
        // With no selected summary row the command does nothing.
        if (SelectedStrataChangeSummary == null) return;
        var chips = SelectedStrataChangeSummary.Chips ?? "";
        var path = SelectedStrataChangeSummary.HistoryPath;
        // The checks run in order, so a row that cannot be reviewed reports that first even if it
        // is a trace or carries change chips. Chips are matched as case-insensitive substrings,
        // and a null Chips value counts as none.
        if (!SelectedStrataChangeSummary.CanReview) {
            GitOp = "Strata row is not a git-backed document change";
        } else if (path.EndsWith(".trace", StringComparison.OrdinalIgnoreCase)) {
            GitOp = "Trace history has no shipped Open. Import a trace as a child of a branch, or Jump to the workspace.";
        } else if (chips.Contains("RENAMED", StringComparison.OrdinalIgnoreCase) ||
            chips.Contains("ADDED", StringComparison.OrdinalIgnoreCase) ||
            chips.Contains("REMOVED", StringComparison.OrdinalIgnoreCase)) {
            GitOp = "Use Jump to the workspace for folder, export, or link changes";
        }
    }
    [RelayCommand] private async Task TraceDocumentRun() => await RunTraceDocumentsAsync();
    [RelayCommand] private async Task TraceCreateItem() => await CreateTraceItemAsync();
    [RelayCommand] private void ShowLinked() => _ = ShowLinkedAsync();
    [RelayCommand] private async Task NewComposition() => await CreateCompositionAsync();
    [RelayCommand] private async Task NewLinkedBranch() => await CreateLinkedBranchAsync();
    [RelayCommand] private async Task MergeLinkedBranch() => await MergeLinkedBranchAsync();

    [RelayCommand] private void NavSelectMyWork() => SelectWorkspaceTreeMode(TreeWsMode.Local);
    [RelayCommand] private void NavSelectServer() => SelectWorkspaceTreeMode(TreeWsMode.Server);
    [RelayCommand] private void NavToggleMyWork() => ToggleWorkspaceTreeGroup(TreeWsMode.Local);
    [RelayCommand] private void NavToggleServer() => ToggleWorkspaceTreeGroup(TreeWsMode.Server);
    [RelayCommand] private void NavToggle(NavWsVm? node) {
        // Workspace group header rows are ignored here; they are toggled by NavToggleMyWork and
        // NavToggleServer.
        if (node == null || node.Kind == NavRowKind.WorkspaceGroup) return;
        // Match Documents nav: structure rows (folders / libraries / repositories /
        // scope dirs) expand or collapse WITHOUT changing the selected center view
        // or Release/Lane. Leaves only get single-click activation from the view glue.
        if (node.HasKids) node.IsExpanded = !node.IsExpanded;
    }
    [RelayCommand] private void NavCollapseAll() {
        // Passes false for the whole NavVisible set, collapsing it in one call.
        SetAllByTag(NavVisible, false);
    }
    [RelayCommand]
    private async Task NavOpen(NavWsVm? node) {
        // Only MyWork and Peer rows carry a path that opens as a workspace; all other row kinds
        // are ignored.
        if (node == null || (node.Kind != NavRowKind.MyWork && node.Kind != NavRowKind.Peer)) return;
        await OpenWorkspaceByPath(node.Path);
    }
    [RelayCommand] private async Task RescanArtifacts() => await RescanArtifactsAsync();
    [RelayCommand]
    private async Task NavOpenMapping(NavMapVm? node) {
        if (node == null) return;
        ArtifactMapRulesVm? rules = null;
        // Workspaces is read on the UI thread, and the first ArtifactMapRulesVm found in it holds
        // the mapping rules.
        await Dispatcher.UIThread.InvokeAsync(() => { rules = Workspaces.OfType<ArtifactMapRulesVm>().FirstOrDefault(); });
        if (rules == null) { GitOp = "mapping rules not present in view"; return; }
        // The rule is located with IndexOf, so the node must carry the same or an equal rule
        // object. A result of -1 reports "mapping not found".
        var idx = rules.Rules.IndexOf(node.Rule);
        if (idx >= 0) {
            // Selecting the rule and forcing the tree view happen together in one UI-thread call.
            await Dispatcher.UIThread.InvokeAsync(() => {
                rules.SelectedRuleIndex = idx;
                ForceTextView = ViewMode.Tree;
            });
        } else GitOp = "mapping not found";
    }
    // "New Artifact Collection" (P1 phase 9, artifact node governance). Called
    // by the project pane's `+ New ▾` -> Artifact collection menu item with
    // the label the user typed in its inline editor. Seeds an artifact-node
    // scope under the project root (the collection scope holds one or more
    // artifact nodes; each node catalogs raw/derived artifacts via OurTreeKitchen).
    // Assigns a stable member binder identity from its template member kind.
    [RelayCommand]
    private async Task NewArtifactCollection(string? label) {
        string name = (label ?? "").Trim();
        // A blank label ends the command silently, as in the other creators.
        if (name.Length == 0) return;

        var ws = ActiveTreeMode == TreeWsMode.Server
            ? ServerWorkspaces.FirstOrDefault(w => w.IsSelected)
            : Workspaces.FirstOrDefault(w => w.IsSelected);
        if (ws == null || ws.LocalPath == null || string.IsNullOrWhiteSpace(ws.LocalPath.Path)) return;

        // This seeding call yields (ok, error, path), and the variables are ordered to match.
        var (ok, error, resultPath) = await Task.Run(() =>
            VaultProjectLauncher.SeedNewArtifactCollection(ws.LocalPath.Path, name));
        if (!ok || resultPath == null) { GitOp = error ?? "artifact collection creation failed"; return; }

        // The reload comes before the jump so the new collection scope is present in the tree.
        await LoadWorkspaceAsync(ws);
        await ReorganizeAndJumpToAsync(ws, resultPath);
    }

    [RelayCommand]
    private async Task NavOpenFolder(NavWsVm? node) {
        // A null node opens the folder in WorkspaceTree, and a failure is shown in GitOp.
        if (node == null) {
            var folder = WorkspaceTree;
            if (string.IsNullOrEmpty(folder)) return;
            try {
                Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
            } catch (Exception ex) { GitOp = ex.Message; }
            return;
        }
        // A row whose Path is "library" opens WorkspaceTree; every other row opens its own path.
        var nodePath = node.Path == "library" ? WorkspaceTree : node.Path;
        if (string.IsNullOrEmpty(nodePath)) return;
        try {
            Process.Start(new ProcessStartInfo { FileName = nodePath, UseShellExecute = true });
        } catch (Exception ex) { GitOp = ex.Message; }
    }

    [RelayCommand]
    private async Task RefreshBinderNode(BinderNodeVm? node) {
        if (node == null) return;

        // path is null for nodes that are not file-backed, which later skips the jump and the
        // directory fallback.
        string? path = node.Node.Data.Provenance is NodeProvenance.File fp && !string.IsNullOrWhiteSpace(fp.Path.Path)
            ? fp.Path.Path
            : null;

        // Server mode refreshes the selected server workspace, or else the root one. If neither
        // exists, control falls through to the directory fallback at the end.
        if (ActiveTreeMode == TreeWsMode.Server) {
            var srv = ServerWorkspaces.FirstOrDefault(w => w.IsSelected)
                ?? ServerWorkspaces.FirstOrDefault(w => w.IsRoot);
            if (srv != null) {
            // Navigator buckets are virtual filters. Route refresh to the
            // underlying server root and keep the selected scope target.
            var bucket = node.NavigatorBucket;
            // For a leaf with a parent, the parent's navigator bucket replaces the node's own.
            if (!node.Node.Data.IsFolder && !string.IsNullOrWhiteSpace(node.Node.ParentId))
                bucket = node.Node.Parent?.Data.NavigatorPresentation?.Bucket;
            // For example, a node in the Cache bucket refreshes with scope "vault:reports/builds".
            // A node in any other bucket uses its Lens, or "vault:root" when Lens is null.
            var refreshScope = (bucket == NavigatorBucket.ActiveSlice || bucket == NavigatorBucket.Cache || bucket == NavigatorBucket.Unavailable)
                ? "vault:reports/builds"
                : node.Node.Data.Lens ?? "vault:root";
            try {
                await srv.RefreshAsync();
                srv.SelectScope(refreshScope);
                RebuildFilteredTree(srv);
                // Selection is restored by path after the rebuild; a node that is not file-backed
                // is looked up as "vault:root".
                TreeSelection = FindNodeByPath(srv.RootNode, path ?? "vault:root");
                return;
            } catch {
                await LoadServerWorkspaceAsync(srv);
                return;
            }
            }
        } else if (Workspaces.FirstOrDefault(w => w.IsSelected) is { } localWs && localWs.LocalPath?.Path is { Length: > 0 } wp) {
            // Local mode reloads the selected workspace when it has a non-empty path, then reveals
            // the node's path if it has one.
            await LoadWorkspaceAsync(localWs);
            if (path != null) await ReorganizeAndJumpToAsync(localWs, path);
            return;
        }

        // This runs only when no workspace handled the refresh: just this node is reorganized, and
        // only if its folder still exists.
        if (path != null && Directory.Exists(path)) {
            await ReorganizeNodeAsync(node);
            await JumpToPathAsync(path);
        }
    }

    [RelayCommand]
    private async Task RefreshServerTree() {
        // The forced server refresh is awaited first, so the workspace lookup below runs after it
        // completes.
        await ServerClient.Get().RefreshServerAsync(force: true);
        var tree = ServerSelectedTreeWorkspace(ServerWorkspaces);
        if (tree != null) {
            // Only a non-root workspace has its child scope tree rebuilt; in both cases selection
            // moves to the workspace's root node.
            if (!tree.IsRoot) BuildChildScopeTree(tree);
            TreeSelection = tree.RootNode;
        }
    }

    [RelayCommand]
    private async Task RemoveWorkspace(NavWsVm? node) {
        // Only MyWork rows can be removed. Matching is by path ignoring case, and a path with no
        // match removes nothing.
        if (node == null || node.Kind != NavRowKind.MyWork) return;
        var vm = Workspaces.FirstOrDefault(w => string.Equals(w.LocalPath?.Path, node.Path, StringComparison.OrdinalIgnoreCase));
        if (vm != null) Workspaces.Remove(vm);
        // If the removed workspace was the selected one, selection falls back to the root
        // workspace.
        if (Workspaces.FirstOrDefault(w => w.IsSelected) == null) SelectWorkspace(Workspaces.FirstOrDefault(w => w.IsRoot));
    }

    [RelayCommand]
    private async Task CloneWorkspace(NavWsVm? node) {
        if (node == null || node.Kind != NavRowKind.MyWork) return;
        var src = Workspaces.FirstOrDefault(w => string.Equals(w.LocalPath?.Path, node.Path, StringComparison.OrdinalIgnoreCase));
        if (src == null || src.LocalPath == null || string.IsNullOrWhiteSpace(src.LocalPath.Path)) return;
        // The clone gets a fresh folder path from UniqueClonePath, and that folder's name becomes
        // the display name.
        var clonePath = VaultProjectLauncher.UniqueClonePath(src.LocalPath.Path ?? "");
        var cloneName = Path.GetFileName(clonePath);
        try {
            // The copy is skipped when the source folder does not exist, but the workspace is
            // still registered at the clone path. A copy exception reports and returns before
            // anything is added.
            if (src.LocalPath.Path is { Length: > 0 } sp && Directory.Exists(sp)) CopyDirectory(sp, clonePath);
        } catch (Exception ex) {
            GitOp = ex.Message;
            return;
        }
        AddWorkspaceByPath(new FilePath(clonePath), cloneName);
        // The last entry in Workspaces is taken to be the clone just added, for both the load and
        // the selection.
        await LoadWorkspaceAsync(Workspaces.Last());
        SelectWorkspace(Workspaces.Last());
        GitOp = $"Cloned as {cloneName}";
    }

    [RelayCommand]
    private async Task NavRefresh() {
        // The local reload and Scan run only when a workspace is active, while the server tree is
        // refreshed regardless.
        if (Workspace != null) {
            await LoadWorkspaceAsync(Workspace);
            Scan();
        }
        await RefreshServerTree();
    }

    /// <summary>
    /// All three thread actions share PerformThreadActionAsync and differ only in the UvInbox
    /// action constant they pass.
    /// </summary>
    [RelayCommand]
    private async Task ReplyToThread(ReviewEntryVm? entry) => await PerformThreadActionAsync(entry, UvInbox.ActionReply);

    [RelayCommand]
    private async Task ResolveThread(ReviewEntryVm? entry) => await PerformThreadActionAsync(entry, UvInbox.ActionResolve);

    [RelayCommand]
    private async Task ApplySuggestion(ReviewEntryVm? entry) => await PerformThreadActionAsync(entry, UvInbox.ActionApply);

    [RelayCommand]
    private async Task EditReviewComment(ReviewEntryVm? entry) => await EditReviewCommentAsync(entry);

    [RelayCommand]
    private async Task DeleteReviewComment(ReviewEntryVm? entry) => await DeleteReviewCommentAsync(entry);
}

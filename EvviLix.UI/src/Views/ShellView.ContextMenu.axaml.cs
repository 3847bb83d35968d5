using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using EvviLix.Client;
using EvviLix.UI.Binder;
using EvviLix.UI.Controls;
using EvviLix.UI.Shell;
using EvviLix.UI.ViewModels;

namespace EvviLix.UI.Views;

public partial class ShellView : UserControl, IDialogHost
{
    /// <summary>
    /// Runs as an event handler, so it has to be async void. Without a view model there are no
    /// server or user values to show. The empty field list makes the dialog plain text with a
    /// single OK button.
    /// </summary>
    async void About(object? sender, RoutedEventArgs e)
    {
        if (Vm == null) return;
        await FormDialog.Show(this, new FormSpec(
            "About EvviLix",
            $"EvviLix desktop client\n" +
            $"Server {Vm.ServerName}, version {Vm.ServerVersion}\n" +
            $"Signed in as {Vm.User.Name}\n\n" +
            $"Centralized depots and workspaces, document libraries, one ledger.",
            "OK",
            new List<FormField>()));
    }

    /// <summary>
    /// Builds a context menu for whatever sits under the pointer. It sets Handled only when a menu
    /// actually opens, so an early return lets other handlers and the default behaviour take the
    /// request.
    /// </summary>
    void WorkbenchContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (Vm == null || e.Source is not Control source) return;
        // The list is the source first and then its ancestors, nearest first. Every FirstOrDefault
        // below therefore picks the innermost matching control.
        var chain = source.GetSelfAndVisualAncestors().OfType<Control>().ToList();
        if (chain.Any(c => c is TextBox)) return;   // plain text editing menu
        bool inNav = chain.Contains(NavigatorPane);
        // A row carries the object its commands act on; select it so the menu
        // never acts on a stale selection.
        Control? row = chain.FirstOrDefault(c => c is DataGridRow || c is ListBoxItem
                                                 || c is TreeViewItem || c is DiffCell);
        // Navigator entries are often plain buttons rather than rows. Falling back to a "nav"
        // button, and then to the source itself, means a navigator request always gets a row and a
        // menu.
        if (inNav && row == null)
            row = chain.OfType<Button>().FirstOrDefault(b => b.Classes.Contains("nav"))
                  ?? source;
        // A click on the empty part of a grid, list or tree uses the container itself. Its data
        // context then decides the case, which usually ends in default.
        if (row == null)
            row = chain.FirstOrDefault(c => c is DataGrid || c is ListBox || c is TreeView);
        // Outside any list and outside the navigator, no menu is built and the request stays
        // unhandled.
        if (row == null) return;
        object? item = row is DiffCell ? row : row.DataContext;
        // Many items below pass a null parameter, and their commands act on the view model's
        // selection. Selecting the clicked row first keeps those commands aimed at that row. Tree
        // items are not selected here.
        if (row is DataGridRow gridRow && gridRow.FindAncestorOfType<DataGrid>() is { } grid)
            grid.SelectedItem = item;
        if (row is ListBoxItem listItem && listItem.FindAncestorOfType<ListBox>() is { } list)
            list.SelectedItem = item;
        var menu = new ContextMenu();
        var mb = new MenuBuilder { menu = menu, vm = Vm, view = this };
        System.Windows.Input.ICommand? refresh = inNav ? Vm.NavRefreshCommand : Vm.RefreshCommand;
        object? refreshTarget = null;
        // Inside Administration the client view holds the loaded administration set.
        if (row.FindAncestorOfType<AdminView>() != null)
            refresh = Vm.Admin.LoadCommand;
        // The first matching case wins. The Folder/Threads binder case has to stay above the
        // general binder case, or folders would get the node menu.
        switch (item)
        {
            // Navigator buttons all share the shell view model as data context, so the button's
            // command is what tells them apart.
            case ShellViewModel when row is Button { Command: var cmd }
                && (cmd == Vm.ToggleWsThreadsCommand
                    || cmd == Vm.ToggleWsArchivedCommand):
                Item(Vm.WsThreadsExpanded ? "Collapse threads" : "Expand threads",
                    Vm.ToggleWsThreadsCommand, null);
                ThreadItems(SingleWorkspaceRepo(), null, WorkspaceThreadNames());
                break;
            case ShellViewModel when row is Button { Command: var cmd } && cmd == Vm.NavSelectServerCommand:
                Item("Open server", Vm.NavSelectServerCommand, null);
                Item(Vm.NavServerExpanded ? "Collapse" : "Expand", Vm.NavToggleServerCommand, null);
                CollapseAllItem();
                refresh = Vm.RefreshServerTreeCommand;
                break;
            case ShellViewModel when row is Button { Command: var cmd } && cmd == Vm.NavSelectMyWorkCommand:
                Item("Open My work", Vm.NavSelectMyWorkCommand, null);
                Item(Vm.NavMyWorkExpanded ? "Collapse" : "Expand", Vm.NavToggleMyWorkCommand, null);
                refresh = Vm.RefreshDeskCommand;
                break;
            case ShellViewModel when row is Button { Command: var cmd } && cmd == Vm.ShowPendingCommand:
                Item("Show pending change", Vm.ShowPendingCommand, null);
                Item("Shelve…", Vm.ShelveCommand, null);
                break;
            case WsBranchVm wt when (wt.IsThread):
                Item("Open agent chats", Vm.OpenThreadChatsCommand, wt.Name);
                ThreadItems(SingleWorkspaceRepo(), wt.Name, WorkspaceThreadNames());
                Copy("Copy branch name", wt.Name);
                break;
            // The when-guard fails for other node kinds, so they fall through to the general
            // binder case further down.
            case BinderNodeVm tn when row is TreeViewItem ti
                                      && (tn.Kind == NodeKind.Folder
                                          || tn.Kind == NodeKind.Threads):
                if (tn.Children.Count > 0)
                    Item(ti.IsExpanded ? "Collapse" : "Expand",
                        () => MenuBuilder.ToggleExpanded(ti));
                // Collects threads from the direct children and from one level inside Archived
                // children. Only threads that have a branch are kept.
                var threads = tn.Children
                    .Concat(tn.Children.Where(c => c.Kind == NodeKind.Archived)
                                       .SelectMany(c => c.Children))
                    .Where(c => c.IsThread && c.Branch != null)
                    .ToList();
                // The repository comes from the first thread; with no threads it is null.
                ThreadItems(threads.FirstOrDefault()?.Repo, null,
                    threads.Select(c => c.Branch!).ToList());
                refresh = Vm.RefreshBinderNodeCommand;
                refreshTarget = tn;
                break;
            case NavWsVm navWs:
                Item("Add agent…", () => mb.ConnectAgent(navWs));
                Item("New coding chat", () => mb.NewChat(navWs));
                var agents = AgentNavigator.Session(Vm, navWs.W);
                {
                    var execution = new MenuItem { Header = "Agent execution" };
                    execution.Items.Add(ExecutionChoice(
                        "Serial (one agent at a time)", true,
                        "Chats sent while an agent works wait their turn, shown as queued"));
                    execution.Items.Add(ExecutionChoice(
                        "Parallel (all at once)", false,
                        "Every chat and every agent in a chat works at the same time"));
                    menu.Items.Add(execution);
                }
                MenuItem ExecutionChoice(string label, bool serial, string tip) =>
                    mb.ExecutionModeItem(agents, navWs, label, serial, tip);
                Item("Add artifact listener…", () => mb.AddWorkspaceListener(navWs));
                Item("Open workspace", Vm.NavOpenCommand, navWs);
                Item(navWs.IsExpanded ? "Collapse" : "Expand", Vm.NavToggleCommand, navWs);
                Item("Open workspace folder", Vm.NavOpenFolderCommand, navWs);
                Item("Edit workspace…", Vm.EditWorkspaceCommand, navWs);
                // These commands take no parameter and act on the current workspace, so they
                // appear only on its entry.
                if (navWs.IsCurrent)
                {
                    Item("Get latest", Vm.GetLatestCommand, null);
                    Item("Switch branch…", Vm.SwitchWorkspaceBranchCommand, null);
                    if (navWs.W.IsMulti)
                        Item("Add repository…", Vm.AddRepoToWorkspaceCommand, null);
                }
                Copy("Copy workspace path", navWs.Root);
                // Cloning is offered only for single-repository workspaces.
                if (!navWs.W.IsMulti)
                    Item("Clone workspace…", Vm.CloneWorkspaceCommand, navWs);
                Item("Remove workspace…", Vm.RemoveWorkspaceCommand, navWs);
                break;
            case NavMapVm navMap:
                Item("Open mapped repository", Vm.NavOpenMappingCommand, navMap);
                Item("Add artifact listener…", () => mb.AddMappingListener(navMap));
                Copy("Copy mapping folder",
                    Path.Combine(navMap.Workspace.Root, navMap.Mapping.Folder));
                Copy("Copy repository and revision", navMap.RepoBranch);
                Item("Edit workspace…", Vm.EditWorkspaceCommand, navMap.Workspace);
                // Removal needs at least two mappings, so a workspace never loses its last one.
                if (navMap.Workspace.Mappings.Count > 1)
                    Item("Remove from workspace…",
                        Vm.RemoveMappingCommand, navMap);
                break;
            case MyWorkRowVm:
                Item("Open", Vm.OpenMyWorkRowCommand, item);
                refresh = Vm.RefreshDeskCommand;
                break;
            // Outside an administration view the guard fails and the row ends in default.
            case UserRowVm when row.FindAncestorOfType<AdminView>()?.DataContext is AdminViewModel am:
                Item("Edit user", am.EditUserCommand, null);
                break;
            case RepoAdminRowVm ar:
                // An empty repository name makes the row stand for its depot, which offers
                // creating a repository there.
                if (ar.Repo.Length == 0)
                    DepotItems(ar.Depot);
                else
                {
                    Item("Rename repository…", Vm.Admin.RenameRepoCommand, ar.Path);
                    Item("Delete repository…", Vm.Admin.DeleteTargetCommand, ar.Path);
                }
                Copy("Copy depot path", ar.Path);
                break;
            case LockRowVm when row.FindAncestorOfType<AdminView>()?.DataContext is AdminViewModel ak:
                Item("Break check-out…", ak.BreakLockCommand, null);
                break;
            case BackupSetRowVm when row.FindAncestorOfType<AdminView>()?.DataContext is AdminViewModel ab:
                Item("Verify backup", ab.VerifyBackupCommand, null);
                Item("Open folder", ab.OpenBackupFolderCommand, null);
                break;
            case BinderNodeVm fn when row is TreeViewItem navTree:
                if (fn.Children.Count > 0)
                    Item(navTree.IsExpanded ? "Collapse" : "Expand",
                        () => MenuBuilder.ToggleExpanded(navTree));
                Item("Open", () => mb.SelectBinderNode(fn));
                if (fn.Kind == NodeKind.Server)
                    CollapseAllItem();
                if (fn.Kind == NodeKind.Admin)
                {
                    Item("New depot…", Vm.NewDepotCommand, null);
                    Item("New repository…", Vm.NewRepositoryCommand, null);
                }
                if (fn.Kind == NodeKind.Section && fn.Section != null
                                                && Vm.BinderSource.StartsWith("generated"))
                    DepotItems(fn.Section.Key);
                if (fn.Repo != null)
                {
                    if (fn.IsThread && fn.Branch != null)
                    {
                        Item("Open agent chats", Vm.OpenThreadChatsCommand, fn.Branch);
                        var siblings = Vm.ThreadSiblings(fn);
                        ThreadItems(fn.Repo, fn.Branch, siblings);
                    }
                    else if (fn.Kind == NodeKind.Branch && Vm.CanSwitchWorkspaceTo(fn))
                        Item("Switch workspace to " + fn.Branch,
                            Vm.SwitchWorkspaceToNodeCommand, fn);
                    if (fn.Kind is NodeKind.Repo or NodeKind.Section or NodeKind.Branch)
                        Item("New branch…", Vm.NewBranchCommand, fn);
                    if (fn.Kind == NodeKind.Repo && Vm.IsAdmin)
                    {
                        Item("New document library…", Vm.NewDocumentLibraryCommand,
                            fn.Repo);
                        // Renaming and deleting are offered only on the repository root, where Dir
                        // is empty.
                        if (fn.Dir.Length == 0)
                        {
                            Item("Rename repository…", Vm.Admin.RenameRepoCommand, fn.Repo);
                            Item("Delete repository…", Vm.Admin.DeleteTargetCommand, fn.Repo);
                        }
                    }
                    if (fn.MountLibrary != null && fn.Branch != null && Vm.AgentOnline)
                    {
                        // Refreshes the mount state before the label and the Mounted flag are
                        // read, so both reflect it.
                        Vm.RefreshMountStatus(fn);
                        Item(fn.MountActionLabel, Vm.MountNavigatorLibraryCommand, fn);
                        if (fn.Mounted)
                            Item("Unmount", Vm.UnmountNavigatorLibraryCommand, fn);
                    }
                    // Example: Repo "r" with Dir "a/b" gives "r/a/b"; with an empty Dir it gives
                    // just "r".
                    Copy("Copy depot path", fn.Repo + (fn.Dir.Length > 0 ? "/" + fn.Dir : ""));
                }
                refresh = Vm.RefreshBinderNodeCommand;
                refreshTarget = fn;
                Copy("Copy name", fn.Title);
                break;
            case ArtifactListenerRow artifactListener:
                refresh = Vm.RescanArtifactsCommand;
                Item("Edit artifact listener…", () => mb.EditListener(artifactListener));
                Item("Show matching artifacts…", () => mb.OpenListener(artifactListener));
                Item("Add artifact listener…", () => mb.AddListenerBeside(artifactListener));
                Item("Remove artifact listener…", () => mb.RemoveListener(artifactListener));
                Copy("Copy destination stream", artifactListener.Listener.Destination.ToString());
                break;
            case FileRowVm fileRow:
                if (!fileRow.IsDir)
                    Item("Send to artifact stream…", () => mb.SendArtifact(fileRow));
                else
                {
                    string? folder = Vm.LocalArtifactPath(fileRow);
                    if (folder is not null)
                    {
                        AgentWorkspace? fileWorkspace = Vm.Workspace;
                        if (fileWorkspace is not null)
                            Item("Add artifact listener…",
                                () => mb.AddFolderListener(fileWorkspace, folder));
                    }
                }
                if (fileRow.IsDir)
                    Item("Open folder", () => mb.OpenRow(fileRow));
                else
                {
                    Item("Compare", Vm.CompareCommand, null);
                    if (Vm.IsLibrary)
                    {
                        Item("Properties…", Vm.PropertiesCommand, null);
                        Item("Upload new version…", Vm.UploadCommand, fileRow);
                        Item("Publish major version", Vm.PublishCommand, null);
                        // Check out is offered when the file is unlocked. Check in is offered only
                        // when the current user holds the lock. A lock held by someone else offers
                        // neither.
                        if (fileRow.LockedBy.Length == 0)
                            Item("Check out", Vm.CheckOutCommand, null);
                        else if (fileRow.LockedBy == Vm.User.Name)
                            Item("Check in…", Vm.CheckInCommand, null);
                    }
                    if (Vm.IsSource)
                        Item("File history", () => mb.ShowRightTab(0));
                    Item("Details", () => mb.ShowRightTab(1));
                }
                Copy("Copy depot path", Vm.CurrentDepotPath);
                break;
            case LedgerRowVm ledgerRow:
                Item("View change diff", () => mb.OpenChangeDiff(ledgerRow));
                Copy("Copy change number", ledgerRow.Number);
                break;
            case FileLogRowVm historyRow:
                Item("View revision diff", () => mb.OpenFileHistoryDiff(historyRow));
                Copy("Copy change number", historyRow.Change);
                break;
            // The all-files entry is excluded here and ends in default.
            case DiffFileVm fileDiff when !fileDiff.IsAll:
                if (Vm.DiffIsReview)
                    Item(Vm.IsViewed(fileDiff) ? "Mark as not viewed" : "Mark as viewed",
                        () => mb.ToggleViewed(fileDiff));
                if (Vm.CanOpenExternalDiff)
                    Item(Vm.OpenExternalDiffText, Vm.OpenExternalDiffCommand, null);
                Copy("Copy file path", fileDiff.D.Path);
                break;
            case DiffCell diffCell:
                // A comment needs a line number on at least one side to attach to.
                if (Vm.DiffIsReview
                    && (diffCell.Line.OldNo.Trim().Length > 0
                        || diffCell.Line.NewNo.Trim().Length > 0))
                    Item("Comment on this line…", () => mb.CommentOnLine(diffCell));
                Copy("Copy line", diffCell.Line.Text);
                break;
            case ItemRowVm itemRow:
                Item("Open issue", Vm.OpenCaseCommand, null);
                Copy("Copy issue number", itemRow.Number);
                break;
            case ShelfRowVm shelfRow:
                Item("Unshelve", Vm.UnshelveCommand, null);
                Copy("Copy shelf number", shelfRow.Number);
                break;
            case ReviewRowVm reviewRow:
                Item("Review details", () => mb.ShowRightTab(3));
                Copy("Copy review number", reviewRow.Number);
                break;
            case DeletedRowVm deletedRow:
                Item("Restore", Vm.RestoreDeletedCommand, null);
                Copy("Copy path", deletedRow.Path);
                break;
            case VersionRowVm versionRow:
                Item("Compare versions", Vm.CompareCommand, null);
                Item("Restore this version", Vm.RestoreCommand, null);
                Copy("Copy change number", versionRow.Change);
                break;
            case PendingRowVm pendingRow:
                Item("View changes", () => mb.OpenPending(pendingRow));
                // A conflict is settled from its row: mine, theirs, or the file as edited.
                if (pendingRow.State == "conflict")
                    foreach (var (label, mode) in new[] { ("Keep mine", "ours"), ("Take theirs", "theirs"), ("Mark edited file resolved", "merged") })
                        Item(label, () => { Vm.SelectedPending = pendingRow; Vm.ResolveCommand.Execute(mode); });
                Copy("Copy file path", pendingRow.Path);
                break;
            case BaselineRowVm baselineRow:
                Item("Details", () => mb.ShowRightTab(1));
                Copy("Copy change number", baselineRow.Change);
                break;
            case MappingRowVm mappingRow:
                Item("Open repository", Vm.OpenMappingCommand, item);
                AgentWorkspace? mappedWorkspace = Vm.Workspace;
                if (mappedWorkspace is not null)
                {
                    Item("Add artifact listener…", () => mb.AddMappingRowListener(mappedWorkspace, mappingRow));
                    Item("Edit workspace…", Vm.EditWorkspaceCommand, mappedWorkspace);
                    if (mappedWorkspace.Mappings.Count > 1)
                        Item("Remove from workspace…",
                            Vm.RemoveMappingCommand,
                            new NavMapVm(mappedWorkspace, mappingRow.M));
                }
                // Single-repository workspaces and pinned mappings stop here, without the branch
                // and lockstep items.
                if (!Vm.IsMultiWorkspace || mappingRow.M.Pin != null)
                    break;
                Item("Own branch…", Vm.MappingOwnBranchCommand, null);
                // Offered only when this mapping has left lockstep and the workspace has one to
                // rejoin.
                if (!mappingRow.M.Lockstep && Vm.Workspace?.Lockstep != null)
                    Item("Back into lockstep", Vm.MappingRejoinCommand, null);
                break;
            case WikiRevRowVm:
                Item("Open revision", Vm.WikiOpenRevCommand, null);
                Item("Compare revision", Vm.WikiCompareRevCommand, null);
                break;
            case MatrixRowVm:
                Item("Open issue", Vm.OpenMatrixCaseCommand, null);
                break;
            default:
                if (inNav)
                    mb.AddCreateItems();
                // Copies the text of the nearest text block on the chain, if it has any.
                var text = chain.OfType<TextBlock>().FirstOrDefault()?.Text;
                if (!string.IsNullOrEmpty(text)) Copy("Copy text", text);
                break;
        }
        // The separator is added only after other items, so a menu holding only Refresh has no
        // leading separator.
        if (menu.Items.Count > 0) menu.Items.Add(new Separator());
        // Refresh is always appended, so every opened menu has at least one item.
        Item("Refresh", refresh, refreshTarget);
        menu.Open(row);
        // Marks the request handled so no other context menu opens as well.
        e.Handled = true;

        // The menu's vocabulary, carried out by the MenuBuilder: a command item follows its
        // command's CanExecute, an action item is always enabled.
        void Item(string label, object? target, object? parameter = null)
        {
            if (target is System.Windows.Input.ICommand command) mb.AddCommand(label, command, parameter);
            else if (target is Action action) mb.Add(label, action);
        }
        void Copy(string label, string value) => mb.AddCopy(label, value);
        void ThreadItems(string? repo, string? branch, IReadOnlyList<string> threads)
        {
            if (repo != null) mb.AddThreadItems(repo, branch, threads);
        }
        string? SingleWorkspaceRepo() => mb.SingleWorkspaceRepo();
        List<string> WorkspaceThreadNames() => mb.WorkspaceThreadNames();
        void CollapseAllItem() => Item("Collapse all", Vm.NavCollapseAllCommand);
        void DepotItems(string depot) => mb.AddDepotItems(depot);
    }

    // ----------------------------------------------------------------- tour --

    static string TourSeenFile => Path.Combine(Brand.UserHome, "workbench-tour-seen");

    void StartTour(object? sender, RoutedEventArgs e) => ShowTourStep(0);
    void PreviousTourStep(object? sender, RoutedEventArgs e) => ShowTourStep(tourIndex - 1);
    void NextTourStep(object? sender, RoutedEventArgs e)
    {
        // On the last step the tour ends instead of moving past the end of the steps.
        if (tourIndex + 1 == tourSteps.Length) EndTour(sender, e);
        else ShowTourStep(tourIndex + 1);
    }

    void ClearTourHighlight()
    {
        // Without a highlighted target there is nothing to clear, so repeated calls do nothing.
        if (tourTarget == null) return;
        AdornerLayer.SetAdorner(tourTarget, null);
        tourTarget = null;
    }
}

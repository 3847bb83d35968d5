using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;

using EvviLix.UI;
using EvviLix.UI.Controls;
using EvviLix.UI.Shell;
using EvviLix.UI.ViewModels;

using EvviLix.Client;

namespace EvviLix.UI.Views;

/// <summary>Code-behind only for framework bits XAML cannot express: context menus and templates.</summary>
public partial class ShellView : UserControl, IDialogHost
{
    /// <summary>
    /// One onboarding tour step: the control it points at, plus the title and description shown for
    /// it.
    /// </summary>
    private sealed record TourStep(Control Target, string Title, string Description);

    /// <summary>A grid cell showing one named property of a file row.</summary>
    private static FuncDataTemplate<FileRowVm> PropertyCellTemplate(string name) =>
        new((row, _) => new TextBlock
        {
            Text = row?.Props.GetValueOrDefault(name, "") ?? "",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0),
        });

    /// <summary>The "my work" section: a header line and its rows.</summary>
    private static Control BuildMyWorkSection()
    {
        var section = new StackPanel();
        // The whole section, header included, is hidden while Any is false. All bindings here
        // resolve against the section's inherited DataContext.
        section.Bind(Visual.IsVisibleProperty, new Binding("Any"));

        var header = new DockPanel { Margin = new Thickness(40, 3, 8, 1) };
        var summary = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 11 };
        // The summary must be added before the title: DockPanel gives the last child the remaining
        // space, so the title fills what the right-docked summary leaves.
        DockPanel.SetDock(summary, Dock.Right);
        summary.Bind(TextBlock.TextProperty, new Binding("Count"));
        summary.Bind(TextBlock.ForegroundProperty, new Binding("CountBrush"));
        header.Children.Add(summary);

        var title = new TextBlock { FontSize = 11 };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(TextBlock.ForegroundProperty, new Binding("TitleBrush"));
        header.Children.Add(title);
        section.Children.Add(header);

        // The template ignores its item, so row controls bind through the DataContext each item
        // container inherits.
        var rows = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<MyWorkRowVm>((_, _) => BuildMyWorkRowButton()),
        };
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
        section.Children.Add(rows);
        return section;
    }

    /// <summary>Fills one context menu with the items that fit what was clicked.</summary>
    private sealed class MenuBuilder
    {
        /// <summary>
        /// The caller must set all three fields before calling any Add method; they start as null.
        /// </summary>
        public ContextMenu menu = null!;
        public ShellViewModel vm = null!;
        public ShellView view = null!;

        internal void Add(string label, Action action)
        {
            var item = new MenuItem { Header = label };
            // A plain Click item has no CanExecute, so it stays enabled even when the action can
            // do nothing.
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }

        internal void AddCommand(string label, ICommand command, object? parameter = null)
        {
            // The item's enabled state follows the command's CanExecute for this parameter.
            menu.Items.Add(new MenuItem { Header = label, Command = command, CommandParameter = parameter });
        }

        internal void AddCreateItems()
        {
            // If the user is neither an admin nor has an agent online, nothing is added.
            if (vm.IsAdmin)
            {
                AddCommand("New depot…", vm.NewDepotCommand);
                AddCommand("New repository…", vm.NewRepositoryCommand);
                AddCommand("New document library…", vm.NewDocumentLibraryCommand);
                AddCommand("Import Git repositories…", vm.ImportGitCommand);
                AddCommand("Administration", vm.OpenAdminCommand);
            }
            if (vm.AgentOnline)
                AddCommand("New workspace…", vm.NewWorkspaceCommand);
        }

        internal void AddCopy(string label, string value)
        {
            // Clipboard is null when the view is not attached to a TopLevel; the copy item is then
            // left out entirely. The value is captured when the menu is built.
            var clipboard = TopLevel.GetTopLevel(view)?.Clipboard;
            if (clipboard is not null)
                Add(label, async () => await clipboard.SetTextAsync(value));
        }

        internal void AddDepotItems(string depot)
        {
            // Escaping keeps the depot name to one URL path segment, e.g. "my depot" becomes
            // "my%20depot". Nothing opens if OpenUrl is null.
            Add("Browse artifact collections",
                () => vm.OpenUrl?.Invoke(vm.Server.BaseUrl + "/#/artifacts/" + Uri.EscapeDataString(depot)));
            if (!vm.IsAdmin) return;
            AddCommand("New artifact collection…", vm.NewArtifactCollectionCommand, depot);
            AddCommand("New repository…", vm.NewRepositoryCommand, depot);
            // The document-library and delete commands take the depot prefixed with "//" ("main"
            // becomes "//main"); the two commands above take the bare name.
            AddCommand("New document library…", vm.NewDocumentLibraryCommand, "//" + depot);
            AddCommand("Delete depot…", vm.Admin.DeleteTargetCommand, "//" + depot);
        }

        internal void AddThreadItems(string repo, string? branch, IReadOnlyList<string> threads)
        {
            // With no branch, only the bulk archive items are shown.
            if (branch != null)
            {
                // The archived check comes first. A thread an agent is working in gets a disabled
                // entry instead of an archive action.
                if (vm.IsThreadArchived(repo, branch))
                    Add("Reactivate thread", () => vm.ReactivateThreadFromMenu(repo, branch));
                else if (vm.IsThreadWorking(branch))
                    menu.Items.Add(new MenuItem { Header = "Archive thread (an agent is working in it)", IsEnabled = false });
                else
                    Add(vm.IsThreadMerged(repo, branch) ? "Archive thread (work merged)" : "Archive thread (work not merged)",
                        () => vm.ArchiveThreadsFromMenu(repo, [branch], "thread"));
            }
            // Both lists are computed once, when the menu opens. Clicks archive these captured
            // lists, not the state at click time.
            var done = vm.DoneThreads(repo, threads);
            var inactive = vm.InactiveThreads(repo, threads);
            AddBulkArchive($"Archive done threads ({done.Count} merged)",
                "Archive every thread here whose work is merged", done, "done threads");
            AddBulkArchive($"Archive inactive threads ({inactive.Count})",
                "Archive every thread here that no agent is working in, merged or not", inactive, "inactive threads");

            void AddBulkArchive(string header, string tip, List<string> branches, string what)
            {
                // An empty list disables the item, so a click never archives nothing.
                var item = new MenuItem { Header = header, IsEnabled = branches.Count > 0 };
                ToolTip.SetTip(item, tip);
                item.Click += (_, _) => vm.ArchiveThreadsFromMenu(repo, branches, what);
                menu.Items.Add(item);
            }
        }

        internal string? SingleWorkspaceRepo()
        {
            var workspace = vm.Workspace;
            // Null when there is no workspace or it spans several repositories.
            if (workspace == null || workspace.IsMulti) return null;
            return workspace.Repo;
        }

        /// <summary>
        /// Active threads come first, then archived ones; only names are kept.
        /// </summary>
        internal List<string> WorkspaceThreadNames() =>
            vm.WorkspaceThreads.Concat(vm.WorkspaceArchivedThreads).Select(t => t.Name).ToList();

        internal void ShowRightTab(int tab) => vm.RightTab = tab;

        internal static void ToggleExpanded(TreeViewItem item) => item.IsExpanded = !item.IsExpanded;

        internal void ConnectAgent(NavWsVm workspace) =>
            vm.GuardPublic(() => AgentNavigator.ConnectAgent(view, AgentNavigator.Session(vm, workspace.W), null));

        internal void NewChat(NavWsVm workspace) =>
            vm.GuardPublic(() => AgentNavigator.NewChat(view, AgentNavigator.Session(vm, workspace.W), null));

        internal void AddWorkspaceListener(NavWsVm workspace) =>
            vm.GuardPublic(() => vm.EditArtifactListener(workspace.Root, "", null));

        internal void AddMappingListener(NavMapVm map) =>
            vm.GuardPublic(() => vm.EditArtifactListener(map.Workspace.Root, map.Mapping.Folder, null));

        internal void SelectBinderNode(BinderNodeVm node) => vm.SelectedNode = node;

        internal void EditListener(ArtifactListenerRow row) =>
            vm.GuardPublic(() => vm.EditArtifactListener(row.Root, row.Listener.Folder, row.Listener));

        internal void OpenListener(ArtifactListenerRow row) => vm.OpenArtifactListener(row);

        internal void AddListenerBeside(ArtifactListenerRow row) =>
            vm.GuardPublic(() => vm.EditArtifactListener(row.Root, "", null));

        internal void RemoveListener(ArtifactListenerRow row) =>
            vm.GuardPublic(() => vm.RemoveArtifactListener(row));

        internal void SendArtifact(FileRowVm row) => vm.GuardPublic(() => vm.SendArtifact(row));

        internal void OpenRow(FileRowVm row) => vm.OpenRow(row);

        internal void OpenChangeDiff(LedgerRowVm row) => vm.LoadChangeDiff(row, true, true);

        internal void OpenFileHistoryDiff(FileLogRowVm row) => vm.OpenFileHistoryDiff(row);

        internal void ToggleViewed(DiffFileVm file) => vm.ToggleViewed(file);

        internal void CommentOnLine(DiffCell cell) => vm.CommentOnLine(cell.Line);

        internal void OpenPending(PendingRowVm row)
        {
            vm.SelectedPending = row;
            vm.CentreTab = ShellViewModel.PendingTab;
        }

        internal void AddMappingRowListener(AgentWorkspace mappedWorkspace, MappingRowVm mapping) =>
            vm.GuardPublic(() => vm.EditArtifactListener(mappedWorkspace.Root, mapping.M.Folder, null));

        internal void AddFolderListener(AgentWorkspace fileWorkspace, string folder) =>
            vm.GuardPublic(() => vm.EditArtifactListener(fileWorkspace.Root, folder, null));

        internal MenuItem ExecutionModeItem(WorkspaceChats agents, NavWsVm workspace, string label, bool serial, string tip)
        {
            // The shared GroupName keeps one mode checked. The initial check reflects
            // agents.Serial when the menu is built.
            var item = new MenuItem
            {
                Header = label,
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = agents.Serial == serial,
                GroupName = "agent-execution",
            };
            ToolTip.SetTip(item, tip);
            item.Click += (_, _) =>
            {
                // The mode is applied before it is announced, e.g. "Alpha: coding agents run in
                // parallel".
                agents.SetSerial(serial);
                vm.SayPublic(workspace.W.Name + ": coding agents run " + (serial ? "in serial, one at a time" : "in parallel"), false);
            };
            return item;
        }
    }
}

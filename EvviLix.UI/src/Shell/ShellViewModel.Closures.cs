/*
 * Small closure classes inside ShellViewModel hold captured state in fields and expose predicates,
 * selectors and async actions for LINQ queries, form callbacks and file-watcher events. Most keep
 * an owner back-reference and read or drive the shell's selection, server and agent calls through
 * it. Some cache a delegate in a field with ??= so one instance is reused on later calls. Fields
 * are plain public slots, so a caller fills them before invoking any method.
 */
using System.Xml.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using EvviLix.Client;
using EvviLix.UI.Binder;

namespace EvviLix.UI.Shell;

public sealed partial class ShellViewModel : ObservableObject
{
    private sealed partial class Lambdas
    {
        internal IEnumerable<BinderNodeVm> SectionChildren(BinderNodeVm section) => section.Children;
        /// <summary>
        /// Counts the chats for which the workspace's own IsRunning predicate returns true.
        /// </summary>
        internal int RunningChats(WorkspaceChats s) => s.Chats.Count(s.IsRunning);
        internal bool IsAraxis(ToolPreset x) => x.Id == "araxis";
        internal bool IsImagePathKey(XElement k) => k.Value == "image-path";
        internal bool IsMountPointKey(XElement k) => k.Value == "mount-point";
        internal string AgentWorkspaceName(AgentWorkspace w) => w.Name;
        internal string WorkspaceName(WorkspaceRec w) => w.Name;
        /// <summary>
        /// Pads the action to seven characters, left-aligned, so "add" becomes "add    " and paths
        /// line up in one column.
        /// </summary>
        internal string SubmitFileLine(SubmitFileRec f) => $"{f.Action,-7} {f.Path}";
        internal string ReviewLine(ReviewRowVm r) => r.Number + " " + r.State;
        internal bool IsApproved(ReviewRowVm r) => r.R.State == "approved";
        internal bool IsBlockingCheck(ReviewCheck c) => c.Required && !c.Ok;
        internal bool IsUnpinnedLockstep(WsMapping m) => m.Lockstep && !m.Pin.HasValue;
    }

    private sealed class WorkItemOpen
    {
        public ItemRowVm row;
        public ShellViewModel owner;
        internal async Task Run()
        {
            if (row == null)
            {
                // With no explicit row, the selected work item or desk item is used only when the
                // work panel is closed or another centre tab is showing; otherwise row stays null
                // and the matrix selection decides below.
                if (!owner.WorkOpen || owner.CentreTab != ItemsTab) row = owner.SelectedWorkItem ?? owner.DeskSelectedItem;
            }
            // The row's item number wins; without a row, the selected matrix row's item is used,
            // and if neither exists the user is prompted.
            ulong? id = row?.I.Number ?? owner.SelectedMatrixRow?.R.Item;
            if (!id.HasValue) { owner.Say("Select a work item", true); return; }

            // Do not reload/replace an in-progress edit of the case that is already loaded.
            ulong? loaded = owner.CurrentCase?.Item.Number;
            if (loaded != id.Value || !owner.CaseHasUnsavedEdits) await owner.ShowCase(id.Value);
            // Set even when the load is skipped, so the panel reopens on the case with its unsaved
            // edits intact.
            owner.CaseOpen = true;
        }
    }

    private sealed class TickBand
    {
        public StrataTick value;
        internal bool ContainsTick(StrataBand b) => b.Ticks.Contains(value);
    }

    private sealed class ListenerForm
    {
        public string id;
        public ShellViewModel owner;
        public string root;
        internal ArtifactListener Build(string[] values)
        {
            // values holds name, path, values[2], a destination written as "first/second", and
            // values[4]; the destination needs a slash or destination[1] throws, and parts after
            // the second are ignored.
            string[] destination = values[3].Split('/');
            string name = values[0].Trim();
            if (name.Length == 0) throw new EvviLixException("invalid", "Give the listener a name.");
            // The path has backslashes turned into slashes and outer slashes trimmed, so
            // "\docs\out\" becomes "docs/out".
            return new ArtifactListener(id, name, values[1].Replace('\\', '/').Trim('/'), values[2],
                new ArtifactDestination(destination[0], destination[1], values[4]));
        }
        internal async Task<string> Preview(string[] values)
        {
            List<string> paths = await owner.Agent.PreviewListener(root, Build(values));
            // At most twelve paths are listed; with fifteen matches the text ends with "+ 3 more".
            return paths.Count == 0 ? "No matching files yet." :
                string.Join("\n", paths.Take(12)) + (paths.Count > 12 ? $"\n+ {paths.Count - 12} more" : "");
        }
    }

    private sealed class LibraryRootMatch
    {
        public BinderNodeDef n;
        internal bool IsRoot(DocumentLibrary l) => l.Repo == n.Path && l.Dir.Length == 0; // documents root
    }

    private sealed class BranchRows
    {
        public ShellViewModel owner;
        public BinderNodeVm node;
        internal BinderNodeVm BranchRow(IEnumerable<BinderNodeVm> rows, BranchRec b, bool thread)
        {
            // An existing branch row with the same name is reused, otherwise the owner builds a
            // new child; either way the note is refreshed to "@" plus the head change, or "empty"
            // when there is none.
            BinderNodeVm vm = rows.FirstOrDefault(r => r.Kind == NodeKind.Branch && r.Branch == b.Name) ?? owner.BranchChild(node, b, thread);
            vm.Note = b.HeadChange is { } head ? $"@{head}" : "empty";
            return vm;
        }
        internal BinderNodeVm ChildBranchRow(BranchRec b) => BranchRow(node.Children, b, false);
    }

    private sealed class BranchMatch
    {
        public BranchRec b;
        internal bool IsBranch(BinderNodeVm r) => r.Kind == NodeKind.Branch && r.Branch == b.Name;
    }

    private sealed class ThreadBranchRows
    {
        public List<BinderNodeVm> known;
        public BranchRows rows;
        /// <summary>
        /// Builds the row as a thread row and pairs it with whether that branch's thread is
        /// archived; the node's Repo is assumed non-null.
        /// </summary>
        internal (BinderNodeVm node, bool thread) ThreadRow(BranchRec b) => (rows.BranchRow(known, b, true), rows.owner.IsThreadArchived(rows.node.Repo!, b.Name));
    }

    private sealed class FileReceiptMatch
    {
        public ShellViewModel owner;
        public FileRowVm file;
        /// <summary>
        /// A receipt matches by exact filename or by stream equal to the name without extension, so
        /// "report.pdf" matches stream "report".
        /// </summary>
        internal bool Matches(ArtifactReceipt r) => r.Filename == file.Name || r.Stream == Path.GetFileNameWithoutExtension(file.Name);
    }

    private sealed class FileReceipts
    {
        public string repo;
        public string branch;
        public List<ArtifactReceipt> history;
        public string collection;
        public FileReceiptMatch fileMatch;
        public Predicate<ArtifactReceipt> ownSource;
        /// <summary>
        /// True only for receipts published by the current user from this repo, branch and file
        /// path.
        /// </summary>
        internal bool IsOwnSource(ArtifactReceipt r) => r.Publisher == fileMatch.owner.User.Name && r.Source == new ArtifactSource(repo, branch, fileMatch.file.Path);
        /// <summary>
        /// values[0] picks the collection whose receipts feed Suggested, together with values[1].
        /// </summary>
        internal string SuggestName(string[] v) => Suggested(history.Where(r => r.Collection == v[0]).ToList(), v[1]);
        internal bool InCollection(ArtifactReceipt r) => r.Collection == collection;
    }

    private sealed class NodeLoad
    {
        public ShellViewModel owner;
        public LeftTabVm context;
        public WsMapping mapping;
        public BinderNodeVm node;
        public string want;
        /// <summary>
        /// Lets a caller check after an await that the same left tab is still selected and, unless
        /// a mapping is being loaded, that the same node is still selected.
        /// </summary>
        internal bool IsCurrent() => owner.SelectedLeftTab == context && (mapping != null || owner.SelectedNode == node);
        internal bool IsNodeRepo(RepoRec x) => x.Path == node.Repo;
        internal bool IsWanted(BranchRec b) => b.Name == want;
    }

    private sealed class LibraryCreation
    {
        public ShellViewModel owner;
        public string parent;
        public Func<RepoRec, bool> withoutRoot;

        internal async Task Create()
        {
            var pick = new LibraryPick();
            List<DepotRec> depots = await owner.Server.Depots();
            // Depots are offered as "//name", followed by repositories that have no library at
            // their root.
            List<string> choices = depots.Select(d => "//" + d.Name)
                .Concat(owner.repos.Where(withoutRoot ??= HasNoRootLibrary).Select(r => r.Path)).ToList();
            // Guarantees choices[0] exists for the default below.
            if (choices.Count == 0) { owner.Say("Create a depot first", true); return; }

            // The default parent is the given parent, else the current repo when it is offered,
            // else the first choice.
            string[]? values = await owner.Ask(new FormSpec("New document library", "A repository library follows its repository branches. A depot library has independent branches and can join a lockstep workspace.", "Create",
                new List<FormField> { new("Parent", parent ?? (owner.Repo != null && choices.Contains(owner.Repo.Path) ? owner.Repo.Path : choices[0]), choices), new("Library name", "") }));
            if (values == null) return;
            // The current branch is only carried over when the library is created under the
            // current repo; otherwise "main" is targeted.
            pick.selectedBranch = owner.Repo?.Path == values[0] ? owner.Branch?.Name : "main";

            pick.lib = await owner.Server.CreateLibrary(values[0], values[1].Trim());
            // After Start the binder is searched two levels deep for the new library's root node.
            await owner.Start();
            BinderNodeVm? parentNode = owner.Binder.SelectMany(p => p.Children).SelectMany(section => section.Children).FirstOrDefault(pick.IsLibraryRoot);
            if (parentNode == null) return;
            await owner.LoadBranches(parentNode); parentNode.IsExpanded = true;
            BinderNodeVm? library = parentNode.Children.FirstOrDefault(pick.IsSelectedBranch);
            if (library == null) return;
            // A root library selects its branch node directly; a folder library loads folders and
            // selects the folder matching lib.Dir, which may be null.
            if (pick.lib.Dir.Length == 0) owner.SelectedNode = library;
            else { await owner.LoadFolders(library); library.IsExpanded = true; owner.SelectedNode = library.Children.FirstOrDefault(pick.IsLibraryFolder); }
        }

        internal bool HasNoRootLibrary(RepoRec r) => !owner.libraries.Any(l => l.Repo == r.Path && l.Dir.Length == 0);
    }

    private sealed class LibraryPick
    {
        public DocumentLibrary lib;
        public string? selectedBranch;
        internal bool IsLibraryRoot(BinderNodeVm n) => n.Repo == lib.Repo && n.Dir.Length == 0;
        /// <summary>
        /// A null selectedBranch, as when the current branch is unset, is treated as "main".
        /// </summary>
        internal bool IsSelectedBranch(BinderNodeVm n) => n.Branch == (selectedBranch ?? "main");
        internal bool IsLibraryFolder(BinderNodeVm n) => n.Dir == lib.Dir;
    }

    private sealed class WorkDetail
    {
        public AgentWork work;
        /// <summary>
        /// Only "Agent" and "Auto-merge" rows get an ink: the agent's colour, and the signal colour
        /// while auto-merge is on and the work is not yet merged.
        /// </summary>
        internal KeyValue Row((string Key, string Value) d) => new(d.Key, d.Value, d.Key switch { "Agent" => ItemRowVm.AgentInk(work), "Auto-merge" when work.AutoMerge && work.Merged == null => Native.Signal, _ => null });
    }

    private sealed class MountWatch
    {
        public LibraryMount mount;
        public Action markDirty;
        internal void OnChanged(object sender, FileSystemEventArgs args)
        {
            // Takes the first path segment under the mount folder so any change inside a state
            // directory is ignored.
            var first = Path.GetRelativePath(mount.Folder, args.FullPath).Split(Path.DirectorySeparatorChar)[0];
            if (Brand.IsStateDirName(first)) return;
            // Watcher events arrive off the UI thread, so the flag is set through the dispatcher;
            // each change moves the check time to one second after it.
            Dispatcher.UIThread.Post(() => { mount.Dirty = true; mount.CheckAfter = DateTime.UtcNow.AddSeconds(1); });
        }
        /// <summary>
        /// Watcher errors just mark the mount dirty so a later check rescans it.
        /// </summary>
        internal void OnError(object a, ErrorEventArgs b) => Dispatcher.UIThread.Post(markDirty ??= MarkDirty);
        internal void MarkDirty() => mount.Dirty = true;
    }

    private sealed class MountRelease
    {
        public ShellViewModel owner;
        public DocumentLibrary library;
        public string branch;
        public Predicate<LibraryMount> matches;
        internal async Task Release()
        {
            LibraryMount? mount = owner.mounts.Find(matches ??= IsMount);
            if (mount == null) return;
            // Release is refused while the mount's prompt is open or a mount check is running.
            if (mount.PromptOpen || owner.checkingMounts) { owner.Say("Finish the current library operation first", true); return; }
            await owner.ReleaseMount(mount, false);
        }
        internal bool IsMount(LibraryMount m) => m.Library == library && m.Branch == branch;
    }

    private sealed partial class WorkspaceClone
    {
        public NavWsVm node;
        public ShellViewModel owner;
    }
}

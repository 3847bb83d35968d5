/*
 * Builds the binder tree from the server's repositories and libraries, and fills its rows on
 * demand as they are expanded. ReadBinder fetches repositories and libraries and looks for a
 * binder.toml at the root of each repository's main branch. It parses the first one it finds, or
 * builds a definition from depots when there is none, and then BuildTree turns that definition
 * into rows. Expanding a row runs its LoadChildren delegate, which is LoadBranches for repository
 * rows and LoadFolders for branch, folder and most library rows. Open and Refresh share the repos,
 * libraries, binderDef and changeIndex fields with these loaders and drive the centre pane through
 * LoadAll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvviLix.Client;
using EvviLix.UI.Binder;
using EvviLix.UI.Controls;

namespace EvviLix.UI.Shell;

/// <summary>The application's state and behaviour: binder, files, ledger, and the
/// controlled-change workflow. Everything talks to the server through
/// <see cref="ServerClient"/>.</summary>
public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Must finish before BuildTree or NodeFor run, since both read repos and libraries; a
    /// not_found from Libraries means no libraries, while any other error propagates.
    /// </summary>
    private async Task ReadBinder()
    {
        repos = await Server.Repos();
        try { libraries = await Server.Libraries(); }
        catch (EvviLixException ex) when (ex.Kind == "not_found") { libraries = []; }

        // the first repository that carries a binder.toml
        BinderFile? found = null;
        // Repositories are scanned in server order; one whose tree or blob read throws
        // EvviLixException is skipped silently.
        foreach (var r in repos)
        {
            try
            {
                var entries = await Server.Tree(r.Path, "main", "");
                // Only files with a blob count; a directory named binder.toml is ignored.
                var t = entries.FirstOrDefault(e => !e.IsDir && e.Name == "binder.toml" && e.Blob != null);
                if (t == null) continue;
                var text = System.Text.Encoding.UTF8.GetString(await Server.Blob(t.Blob!));
                found = BinderFile.Parse(text);
                // Records where the definition came from, e.g. "//eng/plans/binder.toml @42" for
                // change 42; BuildTree relies on a non-generated Source to add the "Not in binder"
                // section.
                found.Source = r.Path + "/binder.toml @" + t.Change;
                break;
            }
            catch (EvviLixException) { }
        }
        binderDef = found ?? await Generate();

        BuildTree();
    }

    /// <summary>
    /// Makes one section per depot with every repository of that depot as a node; a depot with an
    /// empty description is titled by its name.
    /// </summary>
    private async Task<BinderFile> Generate()
    {
        // A Source starting with "generated" makes BuildTree skip the "Not in binder" section.
        var b = new BinderFile { Title = ServerName, Subtitle = "all depots", Source = "generated from depots (no binder.toml)" };
        foreach (var d in await Server.Depots())
        {
            var s = new BinderSectionDef(d.Name, d.Description.Length > 0 ? d.Description : d.Name, [], [], []);
            foreach (var r in repos.Where(r => r.Depot == d.Name))
            {
                // A case-insensitive substring match, so "Test-Reports" matches "report" and gets
                // the library lens, while "firmware" stays source.
                var isLib = System.Text.RegularExpressions.Regex.IsMatch(r.Name, "doc|librar|spec|icd|plan|report|record", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                s.Nodes.Add(new BinderNodeDef(r.Name, r.Path, isLib ? "library" : "source", null, [], "controlled"));
            }
            b.Sections.Add(s);
        }
        return b;
    }

    /// <summary>
    /// Rebuilds the whole Binder collection: a Desk row, the program row with its sections, an
    /// optional "Not in binder" section, then Administration for admins; earlier rows and their
    /// expansion state are discarded.
    /// </summary>
    private void BuildTree()
    {
        Binder.Clear();
        Binder.Add(new BinderNodeVm { Kind = NodeKind.Desk, Title = "Desk", Note = User.Name, Loaded = true });
        BinderTitle = binderDef.Title;
        BinderSource = binderDef.Source;
        var program = new BinderNodeVm { Kind = NodeKind.Program, Title = binderDef.Title, Note = binderDef.Subtitle, Loaded = true, IsExpanded = true };
        var listed = new HashSet<string>();
        foreach (var sec in binderDef.Sections)
        {
            var s = new BinderNodeVm { Kind = NodeKind.Section, Title = sec.Title, Section = sec, Loaded = true, IsExpanded = true };
            foreach (var n in sec.Nodes)
            {
                // Keyed by repository, so a node at //eng/fw/src marks all of //eng/fw as listed.
                listed.Add(RepoOf(n.Path));
                s.Children.Add(NodeFor(n, sec));
            }
            program.Children.Add(s);
        }
        var extra = repos.Where(r => !listed.Contains(r.Path)).ToList();
        // Unlisted repositories are only shown for a binder.toml definition; an empty or generated
        // Source shows none.
        if (extra.Count > 0 && binderDef.Source != "" && !binderDef.Source.StartsWith("generated"))
        {
            var section = new BinderNodeVm { Kind = NodeKind.Section, Title = "Not in binder", Note = extra.Count + " repositories", Loaded = true };
            foreach (var r in extra)
                section.Children.Add(NodeFor(new BinderNodeDef(r.Path, r.Path, "source", null, [], "controlled"), null));
            program.Children.Add(section);
        }
        Binder.Add(program);
        if (IsAdmin)
            Binder.Add(new BinderNodeVm { Kind = NodeKind.Admin, Title = "Administration", Note = "server, users, depots", Loaded = true });
    }

    /// <summary>Server repository of a path: //depot/designation.</summary>
    private static string RepoOf(string path)
    {
        // "//eng/fw/src/drivers" trims to "eng/fw/src/drivers" and yields "//eng/fw"; a path with
        // fewer than two segments is returned unchanged.
        var parts = path.TrimStart('/').Split('/');
        return parts.Length >= 2 ? "//" + parts[0] + "/" + parts[1] : path;
    }

    /// <summary>Sub-path within the server repository.</summary>
    private static string SubOf(string path)
    {
        // "//eng/fw/src/drivers" yields "src/drivers"; "//eng/fw" yields "".
        var parts = path.TrimStart('/').Split('/');
        return parts.Length > 2 ? string.Join('/', parts.Skip(2)) : "";
    }

    private BinderNodeVm NodeFor(BinderNodeDef n, BinderSectionDef? s)
    {
        // A library match needs the node path to equal the library's repository exactly and the
        // library to cover the whole repository (empty Dir).
        var isLibraryNode = n.Lens == "library"
            || libraries.Any(l => l.Repo == n.Path && l.Dir.Length == 0);
        var v = new BinderNodeVm
        {
            Kind = isLibraryNode ? NodeKind.Library : NodeKind.Repo,
            Title = n.Title,
            Note = isLibraryNode ? n.Mode : (n.Branch ?? "repo"),
            Repo = RepoOf(n.Path),
            Branch = n.Branch,
            Dir = SubOf(n.Path),
            Lens = isLibraryNode ? "library" : n.Lens,
            Def = n,
            Section = s,
            LoadChildren = n.Branch != null && isLibraryNode ? t => LoadFolders(t) : t => LoadBranches(t),
        };
        // A library without a branch gets its MountLibrary one level down, in BranchChild, through
        // the library lens set above.
        if (isLibraryNode && n.Branch != null) v.MountLibrary = LibraryForNode(v);
        // The placeholder gives the row an expander before its children are loaded.
        v.Children.Add(BinderNodeVm.Placeholder());
        return v;
    }

    private async Task LoadBranches(BinderNodeVm node)
    {
        // Set before the await, so it stays true even if the request fails.
        node.Loaded = true;
        try
        {
            var bs = await Server.Branches(node.Repo);
            await NoteMergedThreads(node.Repo, bs);
            // Clearing removes the placeholder and any earlier rows before the listing is applied.
            node.Children.Clear();
            SyncBranches(node, bs);
        }
        catch (EvviLixException ex) { Say(ex.Message, true); }
    }

    /// <summary>One branch row; a thread is titled by its label, and the note
    /// carries the head change.</summary>
    private BinderNodeVm BranchChild(BinderNodeVm node, BranchRec b, bool thread)
    {
        // The note reads "@17" for head change 17, or "empty" when the branch has no head.
        var v = new BinderNodeVm
        {
            Kind = NodeKind.Branch,
            Title = thread ? ThreadLabel(b.Name) : b.Name,
            Note = b.HeadChange is { } hc ? "@" + hc : "empty",
            Repo = node.Repo, Branch = b.Name, Dir = node.Dir, Lens = node.Lens,
            Def = node.Def, Section = node.Section,
            LoadChildren = t => LoadFolders(t),
            IsThread = thread,
        };
        if (node.Lens == "library") v.MountLibrary = LibraryForNode(v);
        v.Children.Add(BinderNodeVm.Placeholder());
        return v;
    }

    /// <summary>Reconciles the loaded child list against a fresh branch listing,
    /// so that rows are updated in place rather than rebuilt.</summary>
    private void SyncBranches(BinderNodeVm node, List<BranchRec> bs)
    {
        // Ordinary branches: those of type main first, then by name in GridSort.Text order.
        var rows = bs.Where(b => !IsThreadBranch(b.Name)).OrderBy(b => b.Btype == "main" ? 0 : 1).ThenBy(b => b.Name, GridSort.Text)
            .Select(b => BranchChild(node, b, false)).ToList();
        // Thread branches are ordered by their label, not their raw name.
        var threads = bs.Where(b => IsThreadBranch(b.Name)).OrderBy(b => ThreadLabel(b.Name), GridSort.Text).ToList();
        if (threads.Count > 0)
        {
            // the Threads group and its Archived set are reconciled in place, so an
            // expanded thread keeps its state while another thread changes
            var group = node.Children.FirstOrDefault(c => c.Kind == NodeKind.Threads) ?? new BinderNodeVm
            {
                Kind = NodeKind.Threads, Title = "Threads", Section = node.Section, Loaded = true,
            };
            // Existing live and archived rows are gathered so ThreadRow can reuse a row instead of
            // creating a new one.
            var archive = group.Children.FirstOrDefault(c => c.Kind == NodeKind.Archived);
            var known = group.Children.Concat(archive?.Children ?? []).ToList();
            // lifecycle drives the grouping: a recorded terminal status archives
            // the branch as well as the tip test
            var terminal = threads.Select(new ThreadBranchRows { known = known, rows = new BranchRows { owner = this, node = node } }.ThreadRow).Select(t => (row: t.node, archived: t.thread))
                .ToList();
            var active = terminal.Where(r => !r.archived).Select(r => r.row).ToList();
            var done = terminal.Where(r => r.archived).Select(r => r.row).ToList();
            // aggregate status badge of the group, over its live threads
            if (group.Note.Length == 0) group.Note = ThreadStatus.GroupNote(active.Count, 0);
            if (done.Count > 0)
            {
                // Reuses the existing Archived row when there is one.
                archive ??= new BinderNodeVm { Kind = NodeKind.Archived, Title = "Archived", Section = node.Section, Loaded = true };
                archive.Note = done.Count + " merged";
                Reconcile(archive.Children, done);
                active.Add(archive);
            }
            Reconcile(group.Children, active);
            // The Threads group always follows the ordinary branches.
            rows.Add(group);
        }
        // Top-level rows are reconciled in place, like the group and archive above.
        Reconcile(node.Children, rows);
        if (threads.Count > 0)
        {
            // The timer and status lights are only started when the repository has thread
            // branches.
            EnsureThreadTimer();
            RefreshThreadLights();
        }
    }

    /// <summary>
    /// Adds only directory rows; files in the listing are not added. With no branch it reads main.
    /// </summary>
    private async Task LoadFolders(BinderNodeVm node)
    {
        node.Loaded = true;
        try
        {
            var entries = await Server.Tree(node.Repo, node.Branch ?? "main", node.Dir);
            node.Children.Clear();
            // declared libraries inside this repository appear as library nodes
            if (node.Dir.Length == 0)
                foreach (var l in libraries.Where(l => l.Repo == node.Repo && l.Dir.Length > 0))
                {
                    var ln = new BinderNodeVm
                    {
                        Kind = NodeKind.Library, Title = l.Name,
                        Repo = l.Repo, Branch = node.Branch, Dir = l.Dir, Lens = "library",
                        Section = node.Section, LoadChildren = t => LoadFolders(t),
                    };
                    ln.MountLibrary = l;
                    ln.Children.Add(BinderNodeVm.Placeholder());
                    node.Children.Add(ln);
                }
            // The .libraries folder is hidden only when the repository declares at least one
            // sub-directory library; otherwise it appears as a plain folder.
            foreach (var e in entries.Where(e => e.IsDir && !(e.Path == ".libraries" && libraries.Any(l => l.Repo == node.Repo && l.Dir.Length > 0))))
            {
                // The entry's full path becomes Dir, so the next LoadFolders lists that folder.
                var f = new BinderNodeVm { Kind = NodeKind.Folder, Title = e.Name, Repo = node.Repo, Branch = node.Branch, Dir = e.Path, Lens = node.Lens, Def = node.Def, Section = node.Section, LoadChildren = t => LoadFolders(t) };
                f.Children.Add(BinderNodeVm.Placeholder());
                node.Children.Add(f);
            }
        }
        catch (EvviLixException ex) { Say(ex.Message, true); }
    }

    /// <summary>
    /// Never returns null: with no exact repository and directory match it makes a library named
    /// after the last segment, e.g. Dir "docs/specs" gives "specs" and repository "//eng/fw" with
    /// empty Dir gives "fw".
    /// </summary>
    private DocumentLibrary? LibraryForNode(BinderNodeVm node) =>
        libraries.FirstOrDefault(l => l.Repo == node.Repo && l.Dir == node.Dir)
        ?? new DocumentLibrary((node.Dir.Length > 0 ? node.Dir : node.Repo).Split('/').Last(), node.Repo, node.Dir);

    // ================================================================ navigation

    private async Task Open(BinderNodeVm node, WsMapping? mapping = null)
    {
        // Current() is checked after each await, so results are dropped if the user switched left
        // tabs meanwhile.
        var context = SelectedLeftTab;
        bool Current() => SelectedLeftTab == context;
        ShowSection(node);
        // Rows without a repository, such as Desk, sections, Threads and Archived, clear the file
        // list and only set the header.
        if (node.Repo == null)
        {
            Files.Clear(); allFiles.Clear();
            CentreHeader = node.Kind switch
            {
                NodeKind.Section   => node.Title + ": select a library or repository",
                NodeKind.Threads   => "Agent threads: expand one to browse its branch, or click its status icon to open its chats",
                NodeKind.Archived  => "Archived threads: their work is merged. Reactivate a thread's chat to work in it again",
                _ => node.Title,
            };
            return;
        }
        var r = repos.FirstOrDefault(r => r.Path == node.Repo);
        if (r == null)
        {
            Say(node.Repo + " is named in the binder but does not exist on this server", true);
            return;
        }
        // reload the branch list when the repository changes or none is loaded yet
        if (Repo?.Path != r.Path || Branches.Count == 0)
        {
            Details.Clear(); DetailsTitle = r.Path; ClearDiff(); DiffTitle = "";
            Versions.Clear(); Redline.Clear(); FileHistory.Clear();
            var bs = await Server.Branches(r.Path);
            if (!Current()) return;
            Repo = r; Branches.Clear();
            foreach (var b in bs) Branches.Add(b);
            await LoadLedgerIndex();
            if (!Current()) return;
        }
        // A workspace mapping opens the repository root in the source lens.
        Dir = mapping == null ? node.Dir : "";
        Lens = mapping != null ? "source" : (node.Kind == NodeKind.Library || (node.Kind == NodeKind.Folder && node.Lens == "library") ? "library" : node.Lens);

        // Precedence is mapping, node, definition, then "main"; if that branch is absent the first
        // branch is used, and with no branches Branch becomes null.
        var want = mapping?.Branch ?? node.Branch ?? node.Def?.Branch ?? "main";
        var wantedBranch = Branches.FirstOrDefault(b => b.Name == want) ?? Branches.FirstOrDefault();
        if (wantedBranch != Branch) { suppressBranch = true; Branch = wantedBranch; suppressBranch = false; }

        await LoadAll();
    }

    /// <summary>Ledger index of the current repository: change number -> change.</summary>
    private async Task LoadLedgerIndex()
    {
        // Keyed by change number; a repeated number would make ToDictionary throw.
        var changes = await Server.Changes(Repo!.Path, null, 1000);
        changeIndex = changes.ToDictionary(c => c.Number);
    }

    /// <summary>Files, workspace, ledger, bindings, work, reviews and shelves; the
    /// strata map is rebuilt only while its page is open.</summary>
    private async Task LoadAll()
    {
        // The steps run one after another in this order; StrataMap is reset and only rebuilt if
        // the strata tab is showing.
        await LoadFiles();
        await LoadWorkspace();
        await LoadLedger();
        ShowBound();
        await LoadWork();
        await LoadReviewsAndShelves();
        StrataMap = null;
        if (CentreTab == StrataTab)
            await LoadStrata();
    }

    [RelayCommand]
    public Task Refresh() => Guard(async () =>
    {
        // With no repository open, a refresh runs Start instead.
        if (Repo == null)
        {
            await Start();
            return;
        }
        Branches.Clear();
        foreach (var b in await Server.Branches(Repo.Path)) Branches.Add(b);
        suppressBranch = true;
        // Keeps the current branch by name, or falls back to the first branch when it no longer
        // exists.
        Branch = Branches.FirstOrDefault(b => b.Name == Branch?.Name) ?? Branches.FirstOrDefault();
        suppressBranch = false;
        await LoadLedgerIndex();
        await LoadAll();
        Say("Refreshed", false);
    });
}

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;

using EvviLix.Client;
using EvviLix.UI.Controls;

namespace EvviLix.UI.Shell;

public sealed partial class ShellViewModel
{
    /// <summary>Submit document changes as a reviewable change on the mounted library branch.</summary>
    [RelayCommand]
    private Task CommitLibraryDrafts() => Guard(async () =>
    {
        var mount = mounts.Find(m => m.Library == SelectedLibrary() && m.Branch == Branch?.Name);
        if (mount is null) { Say("Mount this library branch first", true); return; }
        // Only changed files that DocumentPath accepts for this mount are committed; other files
        // under the mount root are left out.
        var changes = (await Agent.Status(mount.Root)).Files.Where(f => DocumentPath(mount, f.Path)).ToList();
        if (changes.Count == 0) { Say("No pending document changes", false); return; }
        await PromptCommit(mount, changes);
    });

    /// <summary>Snapshot latest versions, merge from the server, and ask how to resolve each conflict.</summary>
    [RelayCommand]
    private Task SyncLibraryMount() => Guard(async () =>
    {
        var mount = mounts.Find(m => m.Library == SelectedLibrary() && m.Branch == Branch?.Name);
        if (mount is null) { Say("Mount this library branch first", true); return; }
        var status = await Agent.Status(mount.Root);
        // With conflicts already pending, the snapshot and server merge are skipped and only the
        // outstanding conflicts are offered for resolution.
        if (status.Conflicts.Count == 0)
        {
            // Document files are snapshotted before the merge runs.
            foreach (var file in status.Files.Where(f => DocumentPath(mount, f.Path))) await Snapshot(mount, file);
            await Agent.Sync(mount.Root);
            // Status is read again because the merge can produce new conflicts.
            status = await Agent.Status(mount.Root);
        }
        foreach (var conflict in status.Conflicts)
        {
            var answer = await Ask(new FormSpec("Resolve document conflict", conflict.Path + " · " + mount.Branch, "Resolve",
                [new FormField("Version", "Decide later", ["Decide later", "Keep my document", "Use incoming document", "Use manually merged file"])]));
            // Dismissing the form or choosing "Decide later" stops the loop, so this conflict and
            // every later one stay unresolved and the sync message is not shown.
            if (answer is null || answer[0] == "Decide later") return;
            // Any answer that is neither keep nor use incoming resolves as "merged".
            await Agent.Resolve(mount.Root, conflict.Path, answer[0] == "Keep my document" ? "ours" : answer[0] == "Use incoming document" ? "theirs" : "merged");
        }
        Say("Synced " + mount.Library.Name + " on " + mount.Branch, false);
    });

    /// <summary>Detach the mounted library branch; local drafts remain in <c>drafts/</c>.</summary>
    [RelayCommand]
    private Task UnmountLibrary() => Unmount(SelectedLibrary(), Branch?.Name);

    /// <summary>Detach the library branch selected in the navigator; local drafts remain.</summary>
    [RelayCommand]
    private Task UnmountNavigatorLibrary(BinderNodeVm node) => Unmount(node.MountLibrary, node.Branch);

    private Task Unmount(DocumentLibrary? library, string? branch) => Guard(async () =>
    {
        // A null library finds no mount and gets the same "mount first" message.
        var mount = library is null ? null : mounts.Find(m => m.Library == library && m.Branch == branch);
        if (mount is null) { Say("Mount this library branch first", true); return; }
        await ReleaseMount(mount, false);
    });

    /// <summary>Release a mount: detach its disk image or explorer library, forget its preference and keep local drafts.</summary>
    private async Task ReleaseMount(LibraryMount mount, bool ejected)
    {
        // A second release of the same mount returns at once, so an eject event and an unmount
        // command that overlap detach it only once.
        if (mount.Releasing) return;
        // The flag is set before the first await, so a call that arrives during the detach already
        // sees it.
        mount.Releasing = true;
        try
        {
            // When the volume was already ejected, detaching it again is skipped.
            if (!ejected && mount.MacVolume is not null && OperatingSystem.IsMacOS())
                await DiskImage(["detach", mount.MacVolume]);
            if (mount.ExplorerId is not null && OperatingSystem.IsWindows()) ExplorerLibrary.Remove(mount.ExplorerId);
        }
        catch
        {
            // A failed detach clears the flag and leaves the mount listed with its watcher and
            // lease, so the release can be tried again.
            mount.Releasing = false;
            throw;
        }
        // The watcher and lease are disposed only after the detach steps succeed.
        mount.Watcher?.Dispose();
        mount.Lease?.Dispose();
        mounts.Remove(mount);
        RefreshMountActions(SelectedNode);
        var preferences = Preferences();
        // Only the preference for this repo, folder and branch is dropped; preferences for other
        // branches of the same library stay.
        preferences.RemoveAll(p => p.Repo == mount.Library.Repo && p.Dir == mount.Library.Dir && p.Branch == mount.Branch);
        SavePreferences(preferences);
        Say("Unmounted " + mount.Library.Name + ". Local drafts are retained.", false);
    }

    /// <summary>Open the selected mounted library branch's retained local drafts.</summary>
    [RelayCommand]
    private void OpenLibraryDrafts()
    {
        var mount = mounts.Find(m => m.Library == SelectedLibrary() && m.Branch == Branch?.Name);
        if (mount is null) { Say("Mount this library branch first", true); return; }
        var drafts = Path.Combine(Brand.StateDir(mount.Root), "drafts");
        // The drafts folder is created first, so it can be opened even before any draft was
        // written.
        Directory.CreateDirectory(drafts);
        OpenLibraryFolder(drafts);
    }

    /// <summary>Release explorer handles and unregister library folders at process exit.</summary>
    public void StopMounts()
    {
        mountsClosed = true;
        mountLifetime.Cancel();
        // Unlike ReleaseMount, this keeps each mount's saved preference.
        foreach (var mount in mounts)
        {
            mount.Watcher?.Dispose();
            mount.Lease?.Dispose();
            if (mount.ExplorerId is not null && OperatingSystem.IsWindows()) ExplorerLibrary.Remove(mount.ExplorerId);
            // The detach is started through Guard but not awaited before the list is cleared.
            if (mount.MacVolume is not null && OperatingSystem.IsMacOS()) Guard(() => DiskImage(["detach", mount.MacVolume]));
        }
        mounts.Clear();
    }


    private async Task LoadStrata()
    {
        if (Repo is null) return;
        var map = await Server.Strata(Repo.Path);
        StrataMap = map;
        var merges = map.Bands.Sum(b => b.Ticks.Count(t => t.Kind == "merge"));
        StrataHeader = $"{map.Bands.Count} branches · {map.Bands.Sum(b => b.Ticks.Count)} changes · {merges} merge seams · {Time.Utc(map.FromNs)[..10]} → {Time.Utc(map.ToNs)[..10]}";
    }

    /// <summary>Change the centre tab to the Strata history map.</summary>
    [RelayCommand]
    private void ShowStrata() => CentreTab = StrataTab;

    /// <summary>Reload the Strata history map.</summary>
    [RelayCommand]
    private Task RefreshStrata() => Guard(LoadStrata);

    /// <summary>Select the change at the day stepper's tick and show it in the ledger's detail.</summary>
    [RelayCommand]
    private void StrataOpenChange()
    {
        var tick = SelectedTick;
        if (tick is null) return;
        BottomTab = HistoryTab;
        // A tick on another band is no row of this branch's ledger: the repository's change index has it.
        SelectedChange = Ledger.FirstOrDefault(c => c.C.Number == tick.Change)
            ?? (changeIndex.TryGetValue(tick.Change, out var change) ? new(change) : null);
    }

    /// <summary>The traced document's requirements for the Traceability tab.</summary>
    public ObservableCollection<TraceRowVm> TraceRows { get; } = [];

    private void FillTrace()
    {
        TraceRows.Clear();
        // Without a trace result, the list stays empty.
        if (lastTrace is null) return;
        // With TraceGapsOnly set, only rows whose status is "covered" are hidden; every other
        // status is shown.
        foreach (var row in lastTrace.Rows.Where(r => !TraceGapsOnly || r.Status != "covered")) TraceRows.Add(new(row));
    }

    /// <summary>Trace a requirements document through this repository's code and tests — the open
    /// or mapped Word or Markdown document when there is one, otherwise the one a dialog names.</summary>
    [RelayCommand]
    private Task TraceDocumentRun() => Guard(async () =>
    {
        if (Repo is null || Branch is null) return;
        // The document is chosen in order: the selected file, if it is not a folder; then the last
        // document, if it belongs to this repository; then the previously traced path. Only when
        // none applies is the user asked.
        var path = SelectedFile is { IsDir: false } f ? f.Path
            : lastDocument.repo == Repo.Path && lastDocument.path.Length > 0 ? lastDocument.path
            : TraceDocument.Length > 0 ? TraceDocument : null;
        if (path is null)
        {
            var answer = await Ask(new FormSpec("Trace a document",
                "Path of a requirements document (Word or Markdown) in this repository. Requirement IDs such as SRS-004 " +
                "are traced to code and tests in every repository of the depot.", "Trace", [new("Document", Hint: "e.g. Systems Engineering/SRS.docx")]));
            if (answer is null || answer[0].Trim().Length == 0) return;
            path = answer[0].Trim();
        }
        CentreTab = TraceTab;
        var t = await Server.Trace(Repo.Path, Branch.Name, path);
        lastTrace = t;
        // The path is kept so that the next run reuses it when nothing is selected.
        TraceDocument = path;
        TraceHeader = $"{t.Document} {t.Version} · {t.Total} requirements · {t.Implemented} implemented · {t.Tested} tested · " +
            $"{t.Gaps} not fully covered · searched {string.Join(", ", t.Searched)}";
        FillTrace();
        Say(t.Total == 0 ? "No requirement IDs found in " + path + " (paragraphs that start with an ID like SRS-004)"
            : $"Traced {t.Total} requirements", false);
    });

    /// <summary>Open a work item for the selected requirement, kept linked to its document.</summary>
    [RelayCommand]
    private Task TraceCreateItem() => Guard(async () =>
    {
        if (SelectedTraceRow is not { } r || Repo is null) return;
        // Any status not listed, including "covered", maps to an empty string, and no item is
        // created.
        var missing = r.R.Status switch
        {
            "gap" => "code and test", "untested" => "test", "unimplemented" => "code", _ => "",
        };
        if (missing.Length == 0) { Say(r.Id + " is covered", false); return; }
        var item = await Server.ItemCreate(new ItemEdit
        {
            Kind = "task",
            Title = r.Id + ": add " + missing,
            Body = $"{r.Id} ({r.Section}) has no {missing}.\n\n> {r.Text}\n\nFrom the trace of {lastTrace?.Document} {lastTrace?.Version}.",
            Scope = Repo.Path,
            AddDocs = lastTrace is null ? [] : [lastTrace.Document],
        });
        Say($"Created #{item.Number} for {r.Id}", false);
        await LoadItems();
    });

    /// <summary>The compositions named in this depot.</summary>
    public ObservableCollection<Composition> CompositionList { get; } = [];
    /// <summary>Every branch that exists in any linked member of the selected composition.</summary>
    public ObservableCollection<string> LinkedBranchList { get; } = [];
    /// <summary>One member of the selected linked branch and where it stands.</summary>
    public ObservableCollection<LinkedMemberRowVm> LinkedMembers { get; } = [];
    /// <summary>The linked changes recorded against the selected branch.</summary>
    public ObservableCollection<LinkedChangeRowVm> LinkedChanges { get; } = [];

    private async Task LoadCompositions(string? select = null)
    {
        // An explicit name wins over the current selection. If neither is found, the first
        // composition is selected, or none when the list is empty.
        var keep = select ?? SelectedComposition?.Name;
        CompositionList.Clear();
        foreach (var c in await Server.Compositions()) CompositionList.Add(c);
        SelectedComposition = CompositionList.FirstOrDefault(c => c.Name == keep) ?? CompositionList.FirstOrDefault();
        if (CompositionList.Count == 0)
            LinkedHeader = "No compositions yet. A composition names repos that are developed together and where each mounts; linked branches then move them in lockstep.";
    }

    private async Task LoadLinkedStatus()
    {
        LinkedMembers.Clear();
        LinkedChanges.Clear();
        if (SelectedComposition is not { } c || SelectedLinkedBranch is not { } branch) return;
        var status = await Server.LinkedStatus(c.Name, branch);
        foreach (var m in status.Members) LinkedMembers.Add(new(m));
        foreach (var ch in status.Changes) LinkedChanges.Add(new(ch));
        LinkedHeader = $"{c.Name} r{c.Revision} · {c.Members.Count} members ({c.Members.Count(m => m.Mode == "linked")} linked) · " +
            $"{branch}: {status.Changes.Count} linked changes. " + "Workspaces: `evvilix compose create DIR " + c.Name + " -b " + branch + "`, then edit and `evvilix compose submit`.";
    }

    /// <summary>Show the Linked centre tab.</summary>
    [RelayCommand]
    private void ShowLinked() => CentreTab = LinkedTab;

    /// <summary>Save a composition: one member per line.</summary>
    [RelayCommand]
    private Task NewComposition() => Guard(async () =>
    {
        var repos = (await Server.Repos()).Select(r => r.Path).ToList();
        var answer = await Ask(new FormSpec("New composition",
            "Names repos that are developed together. One member per line: //depot/repo = mount folder, then the mode: " +
            "linked (branches with the others), pinned@CHANGE (fixed, read-only) or follow (tracks main).\n" +
            $"Repositories: {string.Join(", ", repos)}",
            "Save", [
                new("Name", Hint: "e.g. kestrel-fc7"),
                new("Description", ""),
                new("Members", Hint: "//kestrel/flight-ctl=fc linked; //kestrel/specs=specs follow"),
            ]));
        if (answer is null) return;
        var members = new List<CompMember>();
        // Members may be separated by ';' or by newlines, and blank entries are dropped.
        foreach (var line in answer[2].Split([';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Splitting at the first space gives the mapping and the mode. With no space the whole
            // line is the mapping and the mode defaults to "linked", so "//kestrel/specs=specs"
            // becomes a linked member.
            var parts = line.Split(' ', 2, StringSplitOptions.TrimEntries);
            var (mapping, modeText) = parts.Length == 2 ? (parts[0], parts[1]) : (line, "linked");
            // Only the first '=' separates repo from mount folder, so a mount folder may itself
            // contain '='.
            var sides = mapping.Split('=', 2, StringSplitOptions.TrimEntries);
            if (sides.Length != 2) throw new EvviLixException("invalid", "member '" + line + "': use //depot/repo=mount mode");
            // "pinned@42" gives mode "pinned" and argument "42". "follow" with no '@' gives a null
            // argument.
            var modeParts = modeText.Split('@', 2);
            var (mode, argument) = modeParts.Length == 2 ? (modeParts[0], modeParts[1]) : (modeText, (string?)null);
            // A pinned change that does not parse as a ulong is stored as null rather than
            // rejected. Modes are not checked here, so an unknown one is passed through with no
            // pin and no follow target.
            members.Add(new(sides[0], sides[1], mode,
                mode == "pinned" && ulong.TryParse(argument?.TrimStart('@'), out var at) ? at : null,
                mode == "follow" ? argument : null));
        }
        var saved = await Server.CompositionSave(new(answer[0].Trim(), answer[1].Trim(), members, [], 0, "", 0));
        Say($"Saved composition {saved.Name} (revision {saved.Revision})", false);
        await LoadCompositions(saved.Name);
    });

    /// <summary>Create a linked branch in every linked member of the selected composition.</summary>
    [RelayCommand]
    private Task NewLinkedBranch() => Guard(async () =>
    {
        if (SelectedComposition is not { } c) { Say("Choose or create a composition first", true); return; }
        var answer = await Ask(new FormSpec("New linked branch",
            $"Creates one branch in every linked member of {c.Name} ({string.Join(", ", c.Members.Where(m => m.Mode == "linked").Select(m => m.Repo))}), " +
            $"each from its parent's head, in one step. Pinned and follow members are not branched.",
            "Create", [
                new("Name", Hint: "e.g. feature/can-fd"),
                new("Type", "dev", ["dev", "release", "task"]),
                new("From", "main"),
            ]));
        if (answer is null) return;
        var status = await Server.LinkedBranch(c.Name, answer[0].Trim(), answer[1], answer[2].Trim());
        // The count includes only linked members, since pinned and follow members are not
        // branched.
        Say($"Created linked branch {status.Branch} in {status.Members.Count(m => m.Member.Mode == "linked")} repositories", false);
        // The branch is selected after the reload, because the reload assigns SelectedComposition
        // again.
        await LoadCompositions(c.Name);
        SelectedLinkedBranch = status.Branch;
    });

    /// <summary>Merge the selected linked branch into its parent in every member of the composition.</summary>
    [RelayCommand]
    private Task MergeLinkedBranch() => Guard(async () =>
    {
        // "main" is never offered for a linked merge.
        if (SelectedComposition is not { } c || SelectedLinkedBranch is not { } branch || branch == "main")
        { Say("Choose a linked branch to merge", true); return; }
        var answer = await Ask(new FormSpec("Merge linked branch",
            $"Merges {branch} into its parent in every linked member of {c.Name} as one linked change. " +
            $"Clean merges only: a conflict in any member stops the whole merge, and you resolve it in a composition " +
            $"workspace.",
            "Merge", [new("Description", "Merge " + branch)]));
        if (answer is null) return;
        var change = await Server.LinkedMerge(c.Name, branch, null, answer[0].Trim());
        Say($"Linked change L{change.Number}: {branch} into {change.Branch} in {change.Changes.Count} repositories", false);
        await LoadLinkedStatus();
    });


    public ObservableCollection<NavWsVm> NavWorkspaces { get; } = [];

    /// <summary>Chevron glyph for the My Work header.</summary>
    public string NavMyWorkChevron => NavMyWorkExpanded ? "▾" : "▸";
    /// <summary>Chevron glyph for the Server header.</summary>
    public string NavServerChevron => NavServerExpanded ? "▾" : "▸";

    /// <summary>The My Work tab's badge count (0 when there is no such tab).</summary>
    public int MyWorkBadge => MyWorkTab?.Badge ?? 0;
    public bool HasMyWorkBadge => MyWorkBadge > 0;
    /// <summary>Signal colour when the My Work tab warns, dim otherwise.</summary>
    public IBrush MyWorkBadgeBrush => MyWorkTab?.Warn == true ? Native.Signal : Native.Dim;

    /// <summary>Workspaces for this server, rebuilt for the navigator.</summary>
    private void RebuildNav()
    {
        var mine = Workspaces.Where(OnThisServer).OrderBy(w => w.Name, GridSort.Text).ToList();
        var current = Workspace?.Root;
        var open = IsWorkspaceTab ? SelectedLeftTab?.Root : null;
        NavWorkspaces.Clear();
        foreach (var w in mine)
        {
            // Workspace roots are compared without regard to case.
            var isCurrent = string.Equals(w.Root, current, StringComparison.OrdinalIgnoreCase);
            // The current workspace is expanded unless the user collapsed it; every other one
            // stays collapsed until the user expands it.
            var expanded = isCurrent ? !navCollapsed.Contains(w.Root) : navExpanded.Contains(w.Root);
            NavWorkspaces.Add(new NavWsVm(w, isCurrent, string.Equals(w.Root, open, StringComparison.OrdinalIgnoreCase), expanded));
        }
        NavWorkspacesHeader = mine.Count == 0 ? "Workspaces" : $"Workspaces  {mine.Count}";
        // These badge properties are computed from MyWorkTab, so their change notifications are
        // raised here by hand.
        OnPropertyChanged(nameof(MyWorkBadge));
        OnPropertyChanged(nameof(HasMyWorkBadge));
        OnPropertyChanged(nameof(MyWorkBadgeBrush));
    }

    [RelayCommand]
    private void NavSelectMyWork()
    {
        NavMyWorkExpanded = true;
        if (MyWorkTab is { } t) SelectedLeftTab = t;
    }

    [RelayCommand]
    private void NavSelectServer()
    {
        NavServerExpanded = true;
        if (LeftTabs.FirstOrDefault(t => t.Kind == LeftTabKind.Server) is { } s) SelectedLeftTab = s;
    }

    [RelayCommand]
    private void NavToggleMyWork() => NavMyWorkExpanded = !NavMyWorkExpanded;

    [RelayCommand]
    private void NavToggleServer() => NavServerExpanded = !NavServerExpanded;

    /// <summary>Expand or collapse one workspace in the navigator, without selecting it. Stored separately
    /// per group so the current one and the rest can each be remembered; the current one is expanded until
    /// the user collapses it.</summary>
    [RelayCommand]
    private void NavToggle(NavWsVm? n)
    {
        if (n is null) return;
        var open = !n.IsExpanded;
        // The current workspace is remembered by being collapsed, because its default is expanded.
        // Every other workspace is remembered by being expanded, because its default is collapsed.
        if (n.IsCurrent)
        {
            if (open) navCollapsed.Remove(n.Root); else navCollapsed.Add(n.Root);
        }
        else if (open) navExpanded.Add(n.Root);
        else navExpanded.Remove(n.Root);
        n.IsExpanded = open;
    }

    [RelayCommand]
    private Task NavOpen(NavWsVm? n) => Guard(async () =>
    {
        if (n is null) return;
        // Selecting a workspace shows it expanded.
        navCollapsed.Remove(n.Root);
        // When the workspace is already the open tab, it is only expanded and not opened again.
        if (n.IsCurrent && IsWorkspaceTab && SelectedLeftTab?.Root == n.Root) { n.IsExpanded = true; return; }
        // The same path the workspace lists use.
        await OpenWorkspaceTab(n.W);
    });

    [RelayCommand]
    private void NavCollapseAll()
    {
        navExpanded.Clear();
        foreach (var w in NavWorkspaces)
        {
            // Clearing navExpanded collapses the other workspaces. The current one needs an
            // explicit entry in navCollapsed, because otherwise it stays expanded.
            if (w.IsCurrent) navCollapsed.Add(w.Root);
            w.IsExpanded = false;
        }
        NavMyWorkExpanded = false;
        NavServerExpanded = false;
    }

    /// <summary>The Artifacts card's refresh button: forget listings already shown for artifact collections.</summary>
    [RelayCommand]
    private Task RescanArtifacts() => Guard(() => RefreshArtifacts(force: true));

    /// <summary>Opening a mapping opens the workspace that owns it with that repository selected.</summary>
    [RelayCommand]
    private Task NavOpenMapping(NavMapVm map) => Guard(async () =>
    {
        await ChooseWorkspaceAsync(map.Workspace);
        // The repository is chosen only if the switch actually made this mapping's workspace
        // current.
        if (Workspace?.Root == map.Workspace.Root) await GoToRepo(map.Mapping.Repo);
    });

    /// <summary>Create an artifact collection in a depot.</summary>
    [RelayCommand]
    private Task NewArtifactCollection(string depot) => Guard(async () =>
    {
        var answer = await Ask(new FormSpec("New artifact collection", "Create an artifact collection in //" + depot + ".",
            "Create", [new FormField("Collection name")]));
        if (answer is null) return;
        var name = answer[0].Trim();
        await Server.CreateArtifactCollection(depot, name);
        Say("Created artifact collection //" + depot + "/" + name, false);
    });
}

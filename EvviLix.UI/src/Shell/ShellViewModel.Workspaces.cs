/*
 * Lists, opens, edits and removes the workspaces the local agent holds, for the shell view model.
 * Each edit command checks the agent and the server, shows a form, applies the answers through
 * Agent calls, and passes the resulting change notes to AfterEdit, which refreshes the list and
 * reopens the edited workspace if it was current. RefreshWorkspaces rebuilds the flat and
 * per-server lists. LoadWorkspace fills pending files, mapping rows and header texts in phases,
 * and after each awaited phase stops if the shown workspace changed meanwhile.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvviLix.Client;
using Avalonia.Media;

namespace EvviLix.UI.Shell;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Closes the switcher, then refuses with an error message when there is no target workspace,
    /// the agent is down, or the workspace belongs to another server; only then does it choose the
    /// single-repo or multi-repo form.
    /// </summary>
    [RelayCommand]
    private Task EditWorkspace(object? target) => Guard(async () =>
    {
        SwitcherOpen = false;
        var ws = WorkspaceOf(target);
        if (ws is null) { Say("Open a workspace first (Workspace ▸ Switch workspace…)", true); return; }
        if (!await Agent.IsUp()) { Say("Workspaces are edited by the desktop app on the computer that holds them", true); return; }
        if (!OnThisServer(ws)) { Say(ws.Name + " belongs to " + ws.Server + ": connect to that server to edit it", true); return; }
        // The repo list is fetched only while the cached list is empty, and both edit forms draw
        // their candidate repos from it.
        if (repos.Count == 0) repos = await Server.Repos();
        if (ws.IsMulti) await EditMulti(ws); else await EditSingle(ws);
    });

    /// <summary>
    /// The answers come back by position, so the field order fixes the indices: v[0] branch, v[1]
    /// repo to add, v[2] its folder, v[3] lockstep check, v[4] folder for the present repo.
    /// </summary>
    private async Task EditSingle(AgentWorkspace ws)
    {
        // The workspace's own repo is left out, compared without case.
        var candidates = repos.Select(r => r.Path).Where(p => !string.Equals(p, ws.Repo, StringComparison.OrdinalIgnoreCase)).ToList();
        // Thread branches are dropped, so the branch list offers only ordinary branches.
        var branches = (await Server.Branches(ws.Repo)).Select(b => b.Name).Where(b => !IsThreadBranch(b)).ToList();
        // The default folder is the last path segment, e.g. "games/engine" gives "engine".
        var priFolder = ws.Repo.Split('/').Last();
        var fields = new List<FormField>
        {
            new("Branch of " + ws.Repo, ws.Branch, branches),
            new("Add repo", NoRepo, new[] { NoRepo }.Concat(candidates).ToList(), "Adding a repo makes this a multi-repo workspace"),
            new("Its folder", "", null, "default: the repo name"),
            new($"Put it on {ws.Branch} with {priFolder}", "true", null, $"lockstep: creates {ws.Branch} in the added repo if needed", Check: true),
            new($"Folder for {priFolder}", priFolder, null, $"with several repos, each has a folder: {ws.Repo}'s files move here"),
        };
        // A null answer means the form was cancelled.
        var v = await Ask!(new FormSpec($"Edit workspace {ws.Name}", $"{ws.Name} maps {ws.Repo} at {ws.Root}. Pick another branch, or add a repo: the workspace then maps each repo in a folder of its own, and the files it has now move into the folder you name. Needs no pending changes.",
            Ok: "Apply", Fields: fields));
        if (v is null) return;
        var done = new List<string>();
        // The branch switch runs first, so a lockstep add below uses the new branch v[0].
        if (v[0] != ws.Branch) { await SwitchWorkspace(ws, v[0]); done.Add("moved to " + v[0]); }
        if (v[1] != NoRepo)
        {
            // Spaces, then slashes are trimmed, e.g. " tools/ " becomes "tools"; an empty result
            // stops before converting, after any branch switch above.
            var own = v[4].Trim().Trim('/');
            if (own.Length == 0) { Say("Name a folder for the repo the workspace has now", true); return; }
            // Converting must come before adding: it turns the workspace multi-repo and moves its
            // present files into the named folder.
            await Agent.WorkspaceConvert(ws.Root, own);
            done.Add($"{ws.Repo} moved to {own}/");
            var link = v[3] == "true";
            // With the check on, the added repo goes on the chosen branch in lockstep; otherwise
            // it goes on "main" without lockstep and unpinned.
            await Agent.MappingAdd(ws.Root, new WsMapping(v[1], v[2].Trim(), link ? v[0] : "main", link, null), link);
            done.Add("added " + v[1] + (link ? $" on {v[0]}" : ""));
        }
        await AfterEdit(ws, done);
    }

    /// <summary>
    /// Each mapping gives two fields, its branch at 2i and keep or remove at 2i+1, followed by the
    /// repo to add, its folder and, only with a lockstep branch, the lockstep check; e.g. three
    /// mappings put the added repo at v[6].
    /// </summary>
    private async Task EditMulti(AgentWorkspace ws)
    {
        // The snapshot fixes the mapping order that the answer indices rely on.
        var maps = ws.Mappings.ToList();
        // Repos not in the workspace, to add.
        var candidates = repos.Select(r => r.Path).Where(p => ws.MappingFor(p) is null).ToList();
        var fields = new List<FormField>();
        foreach (var m in maps)
        {
            // The repo's own branch list, keeping the mapped branch even when it is a
            // thread branch; a pinned mapping offers only its pinned version.
            var theirs = (await Server.Branches(m.Repo)).Select(b => b.Name)
                .Where(b => !IsThreadBranch(b) || b == m.Branch).ToList();
            // A mapping with an empty folder sits at the workspace root, so the repo alone labels
            // it.
            var label = (m.Folder.Length == 0 ? m.Repo : m.Folder + " ← " + m.Repo);
            // A pinned mapping offers only its "@N (pinned)" entry, which never equals its branch
            // name; the apply loop also skips pins explicitly.
            fields.Add(new FormField(label,
                m.Pin is ulong p ? $"@{p} (pinned)" : m.Branch,
                m.Pin is ulong q ? new List<string> { $"@{q} (pinned)" } : theirs,
                m.Pin is not null ? "pinned read-only; unpin from the Workspace menu"
                    : m.Lockstep && m.Branch == ws.Lockstep ? "lockstep" : "own branch"));
            // Removal is offered only when there are at least two mappings, so this form cannot
            // empty the workspace.
            fields.Add(new FormField($"{(m.Folder.Length == 0 ? m.Repo : m.Folder)} in this workspace",
                KeepRepo, maps.Count <= 1 ? new List<string> { KeepRepo }
                    : new List<string> { KeepRepo, RemoveRepo, RemoveRepoKeepFiles }));
        }
        fields.Add(new FormField("Add repo", NoRepo, new[] { NoRepo }.Concat(candidates).ToList()));
        fields.Add(new FormField("Its folder", "", null, "default: the repo name"));
        // The check is added only when the workspace has a lockstep branch; the apply step tests
        // the same condition before reading that answer.
        if (ws.Lockstep is { } line) fields.Add(new FormField("Add it on linked branch " + line, "true", null, "creates the branch in that repo if needed", Check: true));
        var v = await Ask!(new FormSpec($"Edit workspace {ws.Name}", $"The repos {ws.Name} maps at {ws.Root}. Move a repo to another branch, take it out (its folder is deleted, or kept as plain files), or add one from any depot. A repo being changed needs no pending changes.",
            Ok: "Apply", Fields: fields));
        if (v is null) return;
        var done = new List<string>();
        for (var i = 0; i < maps.Count; i++)
        {
            var m = maps[i];
            var branch = v[2 * i];
            var keep = v[2 * i + 1];
            if (keep != KeepRepo)
            {
                // A mapping is addressed by its folder, or by its repo when the folder is empty;
                // keepFiles leaves its files as plain files.
                await Agent.MappingRemove(ws.Root, m.Folder.Length == 0 ? m.Repo : m.Folder, keepFiles: keep == RemoveRepoKeepFiles);
                done.Add($"removed {m.Repo}" + (keep == RemoveRepoKeepFiles ? $" (files kept in {m.Folder}/)" : ""));
            }
            else if (m.Pin is null && branch != m.Branch) // a pin keeps its version until unpinned.
            {
                // Picking the workspace's lockstep branch keeps the repo in lockstep; any other
                // branch is reported as out of lockstep, e.g. lockstep "release" and pick "dev".
                var lockstep = branch == ws.Lockstep;
                await Agent.MappingSet(ws.Root, m.Folder.Length == 0 ? m.Repo : m.Folder, branch, lockstep);
                done.Add($"{m.Repo} on {branch}" + (lockstep ? "" : ", out of lockstep"));
            }
        }
        // The add-repo answers follow the two answers per mapping.
        var at = 2 * maps.Count;
        if (v[at] != NoRepo)
        {
            var lockstep = ws.Lockstep is not null && v[at + 2] == "true";
            // Without the lockstep check the new repo goes on "main".
            await Agent.MappingAdd(ws.Root, new WsMapping(v[at], v[at + 1].Trim(), lockstep ? ws.Lockstep! : "main", lockstep), lockstep);
            done.Add("added " + v[at] + (lockstep ? $" on {ws.Lockstep!}" : ""));
        }
        await AfterEdit(ws, done);
    }

    /// <summary>
    /// Refuses to remove the last mapping and points to removing the workspace; otherwise asks
    /// whether the folder is deleted or kept as plain files.
    /// </summary>
    [RelayCommand]
    private Task RemoveMapping(NavMapVm? map) => Guard(async () =>
    {
        if (map is null) return;
        if (map.Workspace.Mappings.Count < 2) { Say($"{map.Workspace.Name} maps only {map.Mapping.Repo}: remove the workspace instead", true); return; }
        var v = await Ask!(new FormSpec($"Remove {map.Mapping.Repo}", $"Takes {map.Mapping.Repo} out of workspace {map.Workspace.Name}. Needs no pending changes in {map.Folder}.",
            Ok: "Remove", Fields: new List<FormField> { new("Its folder", RemoveRepo, new List<string> { RemoveRepo, RemoveRepoKeepFiles }) }));
        if (v is null) return;
        // Same folder-or-repo key as the multi-repo form.
        await Agent.MappingRemove(map.Workspace.Root, map.Mapping.Folder.Length == 0 ? map.Mapping.Repo : map.Mapping.Folder, keepFiles: v[0] == RemoveRepoKeepFiles);
        await AfterEdit(map.Workspace, [$"removed {map.Mapping.Repo}"]);
    });

    /// <summary>
    /// With nothing done, only reports that. If the edited workspace is current, it is cleared
    /// before the refresh and then chosen again by root, so the view reloads its new mappings; if
    /// it no longer appears, none stays selected.
    /// </summary>
    private async Task AfterEdit(AgentWorkspace ws, List<string> done)
    {
        if (done.Count == 0) { Say(ws.Name + ": nothing changed"); return; }
        var current = Workspace?.Root == ws.Root;
        Workspace = current ? null : Workspace;
        await RefreshWorkspaces(false);
        if (current && Workspaces.FirstOrDefault(w => w.Root == ws.Root) is { } w) await ChooseWorkspaceAsync(w);
        Say($"{ws.Name}: {string.Join("; ", done)}");
    }

    public ObservableCollection<AgentWorkspace> Workspaces { get; } = [];
    public ObservableCollection<WsGroupVm> WorkspaceGroups { get; } = [];
    public ObservableCollection<MappingRowVm> MappingRows { get; } = [];
    /// <summary>
    /// Computed from Workspace, so changing Workspace alone does not notify it; LoadWorkspace
    /// raises it by hand.
    /// </summary>
    public bool IsMultiWorkspace => Workspace?.IsMulti ?? false;
    public Func<NewWorkspaceVm, Task<bool>>? ShowWorkspaceDialog { get; set; }

    // The workspace last opened in this app, kept in the user's home folder.
    private static string UiStateFile => Path.Combine(Brand.UserHome, "desktop-workspace.txt");
    /// <summary>
    /// Returns the trimmed saved root, or null when the file is missing or cannot be read.
    /// </summary>
    private static string? SavedWorkspace()
    {
        try { return File.Exists(UiStateFile) ? File.ReadAllText(UiStateFile).Trim() : null; }
        catch (IOException) { return null; }
    }
    private static void SaveWorkspace(string root)
    {
        // Creates the folder first; write and permission failures are ignored.
        try { Directory.CreateDirectory(Path.GetDirectoryName(UiStateFile)!); File.WriteAllText(UiStateFile, root); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    // "This server": the workspace reaches this evvilix server.
    private bool OnThisServer(AgentWorkspace w) => w.Server.TrimEnd('/') == Server.BaseUrl;

    /// <summary>
    /// A detailed refresh also updates tab badges and My Work; a light one reuses saved head_change
    /// counts.
    /// </summary>
    private async Task RefreshWorkspaces(bool detail)
    {
        var all = await Agent.Workspaces(detail);
        // A detailed refresh saves the head_change counts; the background poll
        // reuses the last ones saved.
        if (detail) SaveWorkspaceCounts(all);
        else all = all.Select(WithKnownCounts).ToList();
        Workspaces.Clear();
        foreach (var w in all) Workspaces.Add(w);
        // Every server's workspaces, grouped: other servers are shown too but
        // stay read-only here.
        WorkspaceGroups.Clear();
        // Servers are grouped with trailing slashes removed; this server's group sorts first, and
        // the others keep their order of first appearance.
        foreach (var g in all.GroupBy(w => w.Server.TrimEnd('/')).OrderBy(g => g.Key == Server.BaseUrl ? 0 : 1))
            WorkspaceGroups.Add(new WsGroupVm(
                g.Key == Server.BaseUrl ? g.Key + "  (this server)" : g.Key,
                g.Select(w => new WorkspaceRowVm(w, w.Root == Workspace?.Root, OnThisServer(w))).ToList()));
        // The poll also refreshes Workspace itself (async result, so the
        // switch's own instance can be stale): keep that instance current.
        if (Workspace is not null && all.FirstOrDefault(w => w.Root == Workspace.Root) is { } current)
            Workspace = current;
        RebuildNav();
        if (detail) { UpdateTabBadges(); BuildMyWork(); }
    }

    // The workspace to show on this server: the current one, else the last
    // opened in this app, else one this server owns (by repo or mapping),
    // else any on this server.
    private AgentWorkspace? DefaultWorkspace()
    {
        // The current workspace is kept only while it is still listed.
        if (Workspace is not null && Workspaces.Any(w => w.Root == Workspace.Root)) return Workspace;
        var saved = SavedWorkspace();
        // The saved root counts only if that workspace is on this server; after it come the
        // fallbacks below in order.
        if (Workspaces.FirstOrDefault(w => w.Root == saved && OnThisServer(w)) is { } remembered) return remembered;
        // The lens's repo+branch exactly (a lockstep workspace's primary also maps
        // the repo, but the lens branch picks the plain one).
        return
            (Repo is not null ? Workspaces.FirstOrDefault(w => OnThisServer(w) && !w.IsMulti
                && w.Repo == Repo.Path && w.Branch == Branch?.Name) : null)
            ?? (Repo is not null ? Workspaces.FirstOrDefault(w => OnThisServer(w)
                && w.MappingFor(Repo.Path) is { } m && m.Branch == Branch?.Name) : null)
            ?? (Repo is not null ? Workspaces.FirstOrDefault(w => OnThisServer(w) && w.MappingFor(Repo.Path) is not null) : null)
            ?? Workspaces.FirstOrDefault(OnThisServer);
    }

    private async Task LoadWorkspace()
    {
        // Cleared first, so no pending file or status of the previous workspace shows during the
        // awaits.
        Pending.Clear();
        WsStatus = null;
        AgentOnline = await Agent.IsUp();
        if (!AgentOnline)
        {
            // Without the agent, the texts differ between the web client and the desktop app.
            Workspace = null; MappingRows.Clear();
            WorkspaceTitle = OperatingSystem.IsBrowser() ? "Web · no workspace" : "Workspaces unavailable";
            WorkspaceSubtitle = OperatingSystem.IsBrowser() ? "workspaces need the desktop app" : "evvilix executable not found";
            StatusWorkspace = WorkspaceTitle;
            PendingHeader = OperatingSystem.IsBrowser()
                ? "Workspaces live on your computer: use the desktop app to sync, edit and submit. Documents can be uploaded from the Library lens."
                : "Workspaces are unavailable: the evvilix executable was not found beside the desktop app.";
            ApplyWorkspaceState();
            return;
        }

        await Phase("workspaces", () => RefreshWorkspaces(false));
        RefreshSoon(false, true);
        // Only a workspace tab opens a workspace: the one it names on this server.
        Workspace = IsWorkspaceTab ? Workspaces.FirstOrDefault(w => w.Root == SelectedLeftTab?.Root && OnThisServer(w)) : null;
        RebuildNav();
        // Raised by hand because IsMultiWorkspace is derived from Workspace.
        OnPropertyChanged(nameof(IsMultiWorkspace));
        if (Workspace is null)
        {
            MappingRows.Clear();
            WorkspaceTitle = "No workspace";
            WorkspaceSubtitle = "Workspace ▸ New workspace…";
            StatusWorkspace = "No workspace";
            PendingHeader = "No workspace on this computer for this server. Use Workspace ▸ New workspace… (pick any repos, any depots).";
            ApplyWorkspaceState();
            return;
        }
        // The root is captured so each phase can tell whether the user moved to another workspace
        // while it awaited.
        var root = Workspace.Root;

        WsStatus? status = null;
        await Phase("pending files", async () => { status = await Agent.Status(root); });
        // Status is dropped if either the workspace or the selected tab changed during the await;
        // later checks compare only the workspace.
        if (Workspace?.Root != root || SelectedLeftTab?.Root != root) return;
        WsStatus = status;
        await Phase("artifacts", () => RefreshArtifacts(false));
        if (Workspace?.Root != root) return;
        Pending.Clear();
        foreach (var f in WsStatus.Files) Pending.Add(new PendingRowVm(f.Path, f.State));
        MappingRows.Clear();
        // A multi-repo status lists its mappings; otherwise one root row is built from the
        // workspace's repo and branch.
        if (WsStatus.Mappings is { } ms)
            foreach (var m in ms) MappingRows.Add(new MappingRowVm(new WsMapping(m.Repo, m.Folder, m.Branch, m.Lockstep, m.Pin), m, Workspace.Lockstep));
        else MappingRows.Add(new MappingRowVm(new WsMapping(Workspace.Repo, "", Workspace.Branch), null, null));

        await Phase("branches", LoadWorkspaceBranches);
        if (Workspace?.Root != root) return;
        // The folders of mappings that have left the lockstep branch; their count feeds the
        // subtitle and its colour.
        var outOfLockstep = WsStatus.Mappings?.Where(m => m.OutOfLockstep).Select(m => m.Folder).ToList() ?? [];
        WorkspaceTitle = Workspace.Name;
        WorkspaceSubtitle = Workspace.IsMulti
            ? (Workspace.Lockstep is { } line ? "lockstep · " + line : "no lockstep") + $" · {Workspace.Mappings!.Count} repos"
                + (outOfLockstep.Count > 0 ? $" · {outOfLockstep.Count} out of lockstep" : "")
            : Workspace.Repo + " ▸ " + Workspace.Branch;
        WorkspaceSubtitleBrush = outOfLockstep.Count > 0 ? Native.Signal : Native.Dim;
        // A workspace mid-switch can hold a per-repo version not yet on this branch.
        var shown = WsStatus.Mappings is { } pm ? pm.Where(x => x.Pin is null).Select(x => x.SyncedChange).Max() ?? WsStatus.SyncedChange : WsStatus.SyncedChange;
        // The highest synced change among unpinned mappings, falling back to the workspace's; e.g.
        // mappings at 40 and 42 with one pinned at 50 show "have @42", and no synced change shows
        // "empty".
        StatusWorkspace = $"Workspace {Workspace.Name} · " + (shown is { } sc ? $"have @{sc}" : "empty");
        // Conflicts and a merge source are shown only when there are pending files.
        PendingHeader = (Pending.Count > 0
            ? $"{Workspace.Root} · {Pending.Count} files" + (WsStatus.Conflicts.Count > 0 ? $" · {WsStatus.Conflicts.Count} conflicts" : "")
              + (WsStatus.MergeSource is { } merge ? " · merging " + merge : "")
            : Workspace.Root + " · no pending files")
            + (Workspace.IsMulti ? " · one submit = one change across every repo" : "");
        ApplyWorkspaceState();
    }

    // The workspace folder of the shown repo and branch, with the change it has synced.
    private (string Folder, ulong? Seq)? ShownMapping()
    {
        // Needs a workspace, its status, and a shown repo and branch.
        if (Workspace is null || WsStatus is null || Repo is null || Branch is null) return null;
        var m = Workspace.MappingFor(Repo.Path);
        // A pinned mapping matches whatever branch is shown; an unpinned one only the branch it is
        // on.
        if (m is null || (m.Pin is null && m.Branch != Branch.Name)) return null;
        // The mapping's own synced change, else the workspace-wide one.
        var seq = WsStatus.Mappings?.FirstOrDefault(x => x.Folder == m.Folder)?.SyncedChange ?? WsStatus.SyncedChange;
        // A root mapping gives an empty prefix; others give "folder/".
        return (m.Folder.Length == 0 ? "" : m.Folder + "/", seq);
    }

    /// <summary>
    /// Refuses with a client-specific message when the agent is down; otherwise refreshes the list
    /// before opening the switcher.
    /// </summary>
    [RelayCommand]
    private Task OpenSwitcher() => Guard(async () =>
    {
        if (!await Agent.IsUp()) { Say(OperatingSystem.IsBrowser() ? "Workspaces live on your computer: the web client cannot reach them" : "Workspaces are unavailable: the evvilix executable was not found beside the desktop app", true); return; }
        await RefreshWorkspaces(false);
        SwitcherOpen = true;
        RefreshSoon(false, true);
    });
    [RelayCommand] private void CloseSwitcher() => SwitcherOpen = false;
}

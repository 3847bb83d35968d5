using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text.Json;
using EvviLix.UI.Views;
using EvviLix.UI.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvviLix.Client;

namespace EvviLix.UI.Shell;

/// <summary>Binder tree, explorer list, tabs and actions, behind server access and working copies.</summary>
public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>Shows a working copy's folder in the system's file manager.</summary>
    [RelayCommand] private Task NavOpenFolder(NavWsVm ws) => Guard(() => { OpenLibraryFolder!(ws.Root); return Task.CompletedTask; });

    /// <summary>Brings up to date whatever a row shows: the admin page reloads itself, a row that loads
    /// its own children reloads them (and reopens when selected), any other row reloads the whole tree.</summary>
    [RelayCommand] private Task RefreshBinderNode(BinderNodeVm node) => Guard(async () =>
    {
        if (node.Kind == NodeKind.Admin) await Admin.Load();
        else if (node.LoadChildren == null) await ReloadServerTree();
        else
        {
            await node.LoadChildren(node);
            if (SelectedNode == node) await Open(node);
        }
    });

    /// <summary>Repositories, branches, threads and people are all database rows, so the navigator's own
    /// refresh rereads the server rather than only redrawing what was already in memory: without this, a
    /// drop that lands while the tree is open never appears until the client is restarted.</summary>
    [RelayCommand] private Task RefreshServerTree() => Guard(ReloadServerTree);

    private async Task ReloadServerTree()
    {
        // Which node the person was on, and which rows above it were expanded, both survive the
        // rebuild so the lists beside it are not pulled out from under them.
        var selected = SelectedNode;
        // The stack ends up holding the path from the top level down to the selected node, with
        // the top-level row on top. Trace pushes a node only after its subtree has been searched,
        // so the deepest node goes in first and popping walks back down from the top level.
        var chain = new Stack<BinderNodeVm>();
        bool Trace(IEnumerable<BinderNodeVm> level)
        {
            foreach (var n in level)
                if (n == selected || Trace(n.Children)) { chain.Push(n); return true; }
            return false;
        }
        if (selected != null) Trace(Binder);
        var tab = SelectedLeftTab;
        // ReadBinder builds new node objects, so the old path is matched below by kind, repo,
        // branch, folder and title rather than by reference.
        await ReadBinder();
        BinderNodeVm? current = null;
        var level = (IEnumerable<BinderNodeVm>)Binder;
        while (chain.Count > 0)
        {
            var previous = chain.Pop();
            var match = level.FirstOrDefault(n => n.Kind == previous.Kind && n.Repo == previous.Repo
                && n.Branch == previous.Branch && n.Dir == previous.Dir && n.Title == previous.Title);
            // When a row on the path no longer exists, the walk stops, and the nearest surviving
            // ancestor is selected instead.
            if (match == null) break;
            current = match;
            // Children of a lazily loaded row exist only after LoadChildren, so they must be
            // loaded before the next level of the path can be searched.
            if (previous.IsExpanded && match.LoadChildren != null) await match.LoadChildren(match);
            match.IsExpanded = previous.IsExpanded;
            level = match.Children;
        }
        // The node is reselected only if the person stayed on the same left tab and did not pick
        // another node during the reload.
        if (SelectedLeftTab == tab && current != null && (SelectedNode == null || SelectedNode == selected))
            SelectedNode = current;
    }

    [RelayCommand] private Task RemoveWorkspace(NavWsVm? node) => Guard(async () =>
    {
        if (node is null) return;
        // Removing a workspace changes nothing on disk and it can be added again, so one confirmation is enough.
        if (await Ask!(new FormSpec("Remove workspace",
            $"Remove {node.Name} from this computer’s workspace list? Its files and pending changes stay at {node.Root}.",
            "Remove", [])) is null) return;
        // If the agent call throws, none of the lines below run, so the local list and tabs stay
        // as they were.
        await Agent.ForgetWorkspace(node.Root);
        // These sets are keyed by root, so a workspace added again at the same root starts from
        // the default state.
        navCollapsed.Remove(node.Root); navExpanded.Remove(node.Root);
        CloseTab(WsTab(node.Root));
        await RefreshWorkspaces(true);
        Say($"Removed {node.Name} from the workspace list");
    });

    /// <summary>Clones the working copy into a new or empty folder (default: beside it, with -clone).</summary>
    [RelayCommand] private Task CloneWorkspace(NavWsVm? node) => Guard(() => CloneSelectedWorkspace(node));

    /// <summary>Filesystem-safe form of the source's last folder name that nothing already taken is,
    /// compared without case: the tree row shown to the person is the agent workspace's name rather
    /// than this folder's own basename, so the folder name alone is not enough.</summary>
    internal static string SuggestCloneName(string source, string folder, IReadOnlyCollection<string> taken)
    {
        // The last folder name is taken after trailing slashes are trimmed, and anything other
        // than ASCII letters, digits, '-' and '_' becomes '-'. For example, "/src/My Repo/" gives
        // "My-Repo".
        var leaf = string.Concat(Path.GetFileName(folder.Trim()!.TrimEnd('\\', '/')).Select(c =>
            char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '-')).Trim('-');
        // A name that is left empty, or that equals the source name, falls back to the source name
        // with "-clone". For example, source "app" in folder "/src/app" gives "app-clone".
        if (leaf.Length == 0 || string.Equals(leaf, source, StringComparison.OrdinalIgnoreCase)) leaf = source + "-clone";
        bool Free(string n) => !taken.Any(t => string.Equals(t, n, StringComparison.OrdinalIgnoreCase));
        if (Free(leaf)) return leaf;
        // Numbering starts at 2, so a taken "app-clone" gives "app-clone-2", then "app-clone-3".
        for (var i = 2; ; i++) if (Free($"{leaf}-{i}")) return $"{leaf}-{i}";
    }

    /// <summary>Re-reads everything the navigator shows, so a new workspace an agent chat made, or a
    /// transition that landed without the person doing anything, appears without closing the client.</summary>
    [RelayCommand] private Task NavRefresh() => Guard(async () =>
    {
        await ReloadServerTree(); await LoadWorkspace();
        if (IsMyWorkTab) await LoadDesk();
        Say("Navigator refreshed");
    });

    // The lists are kept in step with the server rather than recreated: remote changes land on every
    // poll, and a full Clear/Add rebuild recreates every row's context menu and selection with
    // it, which is a different thing from noticing that one comment arrived.
    /// <summary>Brings the list in line with the wanted rows by removing, moving and inserting, so rows
    /// that stay keep their identity.</summary>
    internal static void Reconcile<T>(ObservableCollection<T> list, IList<T> want) where T : class
    {
        for (var i = list.Count - 1; i >= 0; i--) if (!want.Contains(list[i])) list.RemoveAt(i);
        for (var i = 0; i < want.Count; i++)
        {
            if (i < list.Count && ReferenceEquals(list[i], want[i])) continue;
            var at = list.IndexOf(want[i]);
            // For example, list [A,B,C] and want [C,A]: B is removed, giving [A,C]; C is then
            // found at index 1 and moved to 0, giving [C,A]. When a wanted row is not in the list,
            // IndexOf gives -1 and the row is inserted.
            if (at > i) list.Move(at, i);
            else list.Insert(i, want[i]);
        }
        while (list.Count > want.Count) list.RemoveAt(list.Count - 1);
    }
    /// <summary>A chat event landed from the agent's push feed: redraw around the new lights.</summary>
    public void AgentChatsChanged() => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
    {
        // The signature covers every fact the lights show, so a repeated event changes nothing.
        var signature = string.Join('|', AgentNavigator.Sessions(this).SelectMany(s => s.Chats.Select(c =>
            $"{c.Id}:{c.Checkout?.Branch}:{c.State}:{s.IsRunning(c)}:{c.Merged}:{c.Archived}:{c.Item}:{c.AutoMerge}")));
        if (signature == agentSignature) return;
        agentSignature = signature;
        RefreshItemAgents();
        RefreshSoon(agents: true);
    });

    /// <summary>A request that lands needs a second read for anything it caused, and doing that read in
    /// the same stroke as the action holds the busy flag for both round trips. The debounce fires once
    /// whatever order the writes come in, which also collapses a burst of agent events into one refresh.</summary>
    public void RefreshSoon(bool agents = false, bool detail = false)
    {
        if (OperatingSystem.IsBrowser()) return;
        // The flags accumulate until a tick consumes them, so a call with detail followed by one
        // without still refreshes detail.
        refreshAgents |= agents;
        refreshDetail |= detail;
        soonTimer ??= new(TimeSpan.FromMilliseconds(600), Avalonia.Threading.DispatcherPriority.Background, async (_, _) =>
        {
            // Stopping here makes the timer fire once per burst, because a dispatcher timer
            // otherwise repeats.
            soonTimer.Stop();
            var (withAgents, withDetail) = (refreshAgents, refreshDetail);
            // The flags are read and cleared before the await, so requests made while this pass
            // runs set them afresh for the next tick instead of being wiped by it.
            refreshAgents = refreshDetail = false;
            // A skipped attempt takes what it was carrying back rather than dropping it, and tries again.
            if (!await RefreshInBackground(withAgents, withDetail))
            {
                refreshAgents |= withAgents;
                refreshDetail |= withDetail;
                soonTimer.Start();
            }
        });
        soonTimer.Stop();
        soonTimer.Start(); // restart, so a burst waits for the tail of it
    }

    /// <summary>Changes made from elsewhere (another computer, the web UI) only show up on a re-read, and
    /// automatic merging exists precisely so several people's changes arrive on their own. Quiet by
    /// design: it skips whenever anything is mid-flight and changes only what moved.</summary>
    private void StartPolling()
    {
        if (pollTimer != null || OperatingSystem.IsBrowser()) return;
        // A tick that follows closely on another refresh is skipped.
        pollTimer = new(PollInterval, Avalonia.Threading.DispatcherPriority.Background, async (_, _) =>
        {
            // The last poll itself set lastRefresh about one interval ago. The one-second slack
            // stops timer jitter from making that look slightly too recent and skipping every
            // other tick.
            if (DateTime.UtcNow - lastRefresh >= PollInterval - TimeSpan.FromSeconds(1))
                await RefreshInBackground(true, true);
        });
        pollTimer.Start();
    }

    /// <summary>False when the pass was skipped: its callers rely on that to run it again instead of
    /// waiting out the next tick.</summary>
    public async Task<bool> RefreshInBackground(bool agents, bool detail = false)
    {
        // tabsRestored: nothing is loaded until restore finishes, and a tick here can fire before it.
        if (Refreshing || Busy || !tabsRestored) return false;
        Refreshing = true;
        // The time is set at the start, so a pass that fails also counts as recent for the poll
        // timer.
        lastRefresh = DateTime.UtcNow;
        try
        {
            if (agents)
                foreach (var sess in AgentNavigator.Sessions(this))
                {
                    // Errors are caught per session, so one unreachable session does not stop the
                    // others or the rest of the pass.
                    try { await sess.WatchMerges(); await sess.ProcessSummary(CancellationToken.None); }
                    catch (Exception glitch) when (glitch is EvviLixException or IOException or HttpRequestException or TaskCanceledException)
                    {
                        if (EvviLix.Client.Brand.Env("EVVILIX_UI_DEBUG") == "1")
                            Console.Error.WriteLine("merge watch: " + glitch.Message);
                    }
                }
            if (detail && AgentOnline)
            {
                var agentWorkspaces = await Agent.Workspaces(true);
                // The disk cache is always updated, but the rows are left alone while an action
                // holds Busy.
                SaveWorkspaceCounts(agentWorkspaces);
                if (!Busy) ApplyWorkspaceCounts(agentWorkspaces);
            }
            if (AgentOnline && Workspace is { } ws)
            {
                // The workspace can change during the await, so the result is applied only if it
                // is still the same root and no action is running.
                var status = await Agent.Status(ws.Root);
                if (Workspace?.Root == ws.Root && !Busy) ApplyPending(status);
                if (Workspace?.Root == ws.Root && !Busy) await LoadWorkspaceBranches();
            }
            if (agents)
            {
                // Branches are checked under the whole tree, not only the expanded rows.
                List<BinderNodeVm> repos = [];
                void Collect(BinderNodeVm n) { if (n.Kind == NodeKind.Repo) repos.Add(n); foreach (var c in n.Children) Collect(c); }
                foreach (var n in Binder) Collect(n);
                foreach (var node in repos)
                {
                    var bs = await Server.Branches(node.Repo!);
                    // Merged threads are noted even while Busy; only the branch rows are held
                    // back.
                    await NoteMergedThreads(node.Repo!, bs);
                    if (!Busy) SyncBranches(node, bs);
                }
            }
            RefreshThreadLights();
            return true;
        }
        catch (Exception offline) when (offline is EvviLixException or IOException or HttpRequestException or TaskCanceledException)
        {
            if (EvviLix.Client.Brand.Env("EVVILIX_UI_DEBUG") == "1")
                Console.Error.WriteLine("background refresh: " + offline.Message);
        }
        finally { Refreshing = false; }
        // A pass that failed on a network or agent error still reports true. RefreshSoon therefore
        // does not retry every 600 ms while offline, and the next poll tries again.
        return true;
    }

    // The health, sync and lock fields are the badges the folder list also carries, so they ride
    // along with the counts. The counts are remembered on disk, so the first paint after startup
    // is not blank while the live query runs.
    private void ApplyWorkspaceCounts(List<AgentWorkspace> list)
    {
        var changed = false;
        foreach (var i in Enumerable.Range(0, Workspaces.Count))
        {
            var got = list.FirstOrDefault(w => w.Root == Workspaces[i].Root);
            if (got is null || Counts(got) == Counts(Workspaces[i])) continue;
            Workspaces[i] = Workspaces[i] with { Opened = got.Opened, Conflicts = got.Conflicts, Behind = got.Behind, Synced = got.Synced, OutOfLockstep = got.OutOfLockstep };
            changed = true;
        }
        if (!changed) return;
        // Workspace still holds the record that was just replaced, so it is pointed at the new
        // one.
        if (Workspace != null)
            if (Workspaces.FirstOrDefault(w => w.Root == Workspace.Root) is { } cw) Workspace = cw;
        RebuildNav(); UpdateTabBadges(); BuildMyWork();
    }

    /// <summary>
    /// A null lockstep list and an empty one give the same key, so they count as unchanged.
    /// </summary>
    private static string Counts(AgentWorkspace w) => $"{w.Opened}|{w.Conflicts}|{w.Behind}|{w.Synced}|{string.Join(',', w.OutOfLockstep ?? [])}";

    private static string CountsFile => Path.Combine(EvviLix.Client.Brand.UserHome, "desktop-workspace-counts.json");

    private void SaveWorkspaceCounts(List<AgentWorkspace> list)
    {
        // The cache is replaced whole, keyed by root ignoring case. Two roots that differ only in
        // case make ToDictionary throw.
        knownCounts = list.ToDictionary(w => w.Root, StringComparer.OrdinalIgnoreCase);
        try { Directory.CreateDirectory(Path.GetDirectoryName(CountsFile)!); File.WriteAllText(CountsFile, JsonSerializer.Serialize(list, Json.Options)); }
        catch (Exception tooBad) when (tooBad is IOException or UnauthorizedAccessException) { /* cache only */ }
    }

    private AgentWorkspace WithKnownCounts(AgentWorkspace w)
    {
        if (knownCounts == null)
        {
            knownCounts = new(StringComparer.OrdinalIgnoreCase);
            // The file is read only once. A missing, unreadable or corrupt file leaves an empty
            // cache that is not read again.
            try { if (File.Exists(CountsFile)) foreach (var c in JsonSerializer.Deserialize<List<AgentWorkspace>>(File.ReadAllText(CountsFile), Json.Options) ?? []) knownCounts[c.Root] = c; }
            catch (Exception bad) when (bad is IOException or UnauthorizedAccessException or JsonException) { /* no cache yet */ }
        }
        // Live counts win whenever Opened is set. Cached counts fill in only while Opened is still
        // null, and all five fields are taken from the cache together.
        if (!knownCounts.TryGetValue(w.Root, out var know) || w.Opened is not null) return w;
        return w with { Opened = know.Opened, Conflicts = know.Conflicts, Behind = know.Behind, Synced = know.Synced, OutOfLockstep = know.OutOfLockstep };
    }

    private async Task Phase(string name, Func<Task> work)
    {
        var sw = Stopwatch.StartNew();
        try { await work(); }
        finally { if (!StartupComplete && StartupSteps.FirstOrDefault(s => s.State == "running") is { } phase) phase.Detail = (phase.Detail.Length > 0 ? phase.Detail + " · " : "") + $"{name} {sw.Elapsed.TotalSeconds:0.0} s"; }
    }

    // Fresh rows only where something visibly changed: per-file Replace recreated every row at every
    // tick, resetting the diff and the in-progress review draft.
    private void ApplyPending(WsStatus status)
    {
        // A row is reused only when both path and state match, so rows that did not change keep
        // their identity.
        var rows = status.Files.Select(f => Pending.FirstOrDefault(p => p.Path == f.Path && p.State == f.State)
            ?? new(f.Path, f.State)).ToList();
        // WsStatus is null on the first call, so the comparison fails and the rows are always
        // built once.
        if (rows.SequenceEqual(Pending) && WsStatus?.Conflicts.Count == status.Conflicts.Count) return;
        // The selection is remembered by path because a file whose state changed gets a new row
        // object. Reconcile drops the old row, and the reselection below finds the new one.
        var selected = SelectedPending?.Path;
        WsStatus = status;
        Reconcile(Pending, rows);
        if (selected != null && SelectedPending == null) SelectedPending = Pending.FirstOrDefault(p => p.Path == selected);
        if (Workspace is { } ws)
        {
            var what = Pending.Count == 0 ? $"{ws.Root} · no pending files"
                : $"{ws.Root} · {Pending.Count} files" + (status.Conflicts.Count > 0 ? $" · {status.Conflicts.Count} conflicts" : "") + (status.MergeSource is { } src ? " · merging " + src : "");
            PendingHeader = what + (ws.IsMulti ? " · one submit = one change across every repo" : "");
        }
        UpdateTabBadges();
    }

    // ---- startup view ---------------------------------------------------

    public ObservableCollection<StartupStepVm> StartupSteps { get; } = [];

    private StartupStepVm AddStep(string title)
    {
        var step = new StartupStepVm(title);
        StartupSteps.Add(step);
        return step;
    }

    private static async Task Step(StartupStepVm step, Func<Task> work)
    {
        step.Begin();
        // The step is marked failed and the exception is rethrown, so the caller still sees the
        // failure.
        try { await work(); step.End("done"); }
        catch (Exception e) { step.Detail = e.Message; step.End("failed"); throw; }
    }

    // ---- review desk ------------------------------------------------

    public ObservableCollection<ReviewEntryVm> ReviewEntries { get; } = [];

    /// <summary>The continuous integration checks for the shown review. One list rather than one
    /// showing and one hidden when empty, same as the files list: the header text itself already says what an
    /// empty list means on its own.</summary>
    public ObservableCollection<CheckRowVm> ReviewChecks { get; } = [];
    public bool HasReviewChecks => ReviewChecks.Count > 0;

    /// <summary>The diff pane shows the changes of a live review.</summary>
    public bool DiffIsReview => CentreTab == ReviewsTab && CurrentReview is { IsLive: true };
    /// <summary>The review's author, or an admin, may manage it.</summary>
    public bool IsReviewAuthor => CurrentReview is { } r && (r.Author == User.Name || IsAdmin);
    public bool CanMarkReady => CurrentReview is { IsDraft: true } && IsReviewAuthor;
    public bool CanMakeDraft => CurrentReview is { State: "open" or "approved" or "rejected" } && IsReviewAuthor;
    public bool CanRerequest => CurrentReview is { IsLive: true } r && IsReviewAuthor && r.Reviewers.Any(v => v.Vote != "pending");
    public bool CanAddReviewer => CurrentReview is { IsLive: true };
    /// <summary>One iteration has nothing to compare; inventing a base for it (the branch tip) would
    /// diff the whole change against itself.</summary>
    public bool CanCompareIterations => CurrentReview is { IsPr: true, Iterations.Count: > 1 };

    /// <summary>Rebuilds the detail pane's lists from one review: top-level comments each followed by
    /// their replies, and the review's checks, taken from the pull request status when that is for the
    /// same review.</summary>
    private void ShowReviewProcess(Review? r)
    {
        ReviewEntries.Clear();
        ReviewChecks.Clear();
        if (r != null)
        {
            // Only direct replies to a top-level comment are listed, each under its parent.
            foreach (var top in r.Comments.Where(c => c.ReplyTo == null))
            {
                ReviewEntries.Add(new(top, r, User.Name, IsAdmin));
                foreach (var reply in r.Comments.Where(x => x.ReplyTo == top.Id)) ReviewEntries.Add(new(reply, r, User.Name, IsAdmin));
            }
            // The pull request's checks are used only when the loaded status is for this same
            // review number. Otherwise the review's own checks are used, or none.
            foreach (var c in CurrentPr is { Number: var n, Checks: { } shown } && n == r.Number ? shown : r.Checks ?? []) ReviewChecks.Add(new(c));
        }
        UpdateReviewProgress();
        // Every flag this class derives from CurrentReview or the current user is announced again here.
        foreach (var p in new[] { nameof(HasReviewChecks), nameof(IsReviewAuthor), nameof(CanMarkReady), nameof(CanMakeDraft), nameof(CanRerequest), nameof(CanAddReviewer), nameof(CanCompareIterations) }) OnPropertyChanged(p);
    }

    /// <summary>The in-panel progress line next to the review buttons: iteration, unresolved threads and
    /// files viewed by the current user.</summary>
    private void UpdateReviewProgress()
    {
        if (CurrentReview is not { } r)
        {
            ReviewProgress = "";
            return;
        }
        List<string> parts = [];
        // The first round needs no label (most reviews have exactly one), but a second one means the
        // author pushed and asked again.
        if (r.Iteration > 1) parts.Add($"Iteration {r.Iteration}");
        var threads = r.Comments.Count(c => c.IsThread);
        // For example: "Iteration 2  ·  2 of 5 threads unresolved  ·  1 of 3 files viewed by you".
        if (threads > 0) parts.Add(r.Unresolved == 0 ? $"{threads} {(threads == 1 ? "thread" : "threads")}, all resolved"
            : $"{r.Unresolved} of {threads} {(threads == 1 ? "thread" : "threads")} unresolved");
        // The all-files pill is excluded from the file counts.
        var files = DiffFiles.Count(f => !f.IsAll);
        if (files > 0) parts.Add($"{DiffFiles.Count(f => !f.IsAll && ViewedByMe(r, f.D))} of {files} {(files == 1 ? "file" : "files")} viewed by you");
        ReviewProgress = string.Join("  ·  ", parts);
    }

    /// <summary>
    /// A view counts only for the blob it was recorded against, so a file that changes in a later
    /// push shows as unviewed again. A file with no new blob is matched against an empty mark.
    /// </summary>
    private bool ViewedByMe(Review r, FileDiff d) =>
        r.Viewed is { } viewed && viewed.Any(v => v.User == User.Name && v.Path == d.Path && v.Mark == (d.NewBlob ?? ""));

    private async Task<Review> ReviewDo(ReviewActionBody a, string done)
    {
        var r = CurrentReview;
        if (r == null) throw new InvalidOperationException("no review");
        var updated = await Server.ReviewAct(r.Number, a);
        // CurrentReview is set first because ShowPrStatusOnly redraws from CurrentReview, not from
        // its argument.
        CurrentReview = updated;
        if (updated.IsPr) await ShowPrStatusOnly(updated);
        Say($"R{r.Number}: {done}");
        await LoadReviews();
        if (DeskOpen) await LoadDesk();
        return updated;
    }

    private async Task ShowPrStatusOnly(Review r)
    {
        CurrentPr = await Server.PrStatus(r.Number);
        ShowReviewProcess(CurrentReview);
        NotifyMerge();
    }

    // ---- review anchors -------------------------------------------------

    /// <summary>Which file a clicked diff line belongs to: the pill's own file in single mode, else
    /// the nearest header above it. Unified and side-by-side both order rows as header-then-lines.</summary>
    public string? DiffPathOf(DiffLineVm line)
    {
        if (SelectedDiffFile is { IsAll: false } one) return one.D.Path;
        // A line not found in Diff gives -1, so the loop does not run and the result is null.
        for (var i = Diff.IndexOf(line); i >= 0; i--)
        {
            var part = Diff[i];
            // A file header row has no line numbers and no sign, and it is not a hunk "@@" line.
            // The search stops at the first header, and the result is null when no file's path
            // appears in it as laid out.
            if (part.OldNo.Length == 0 && part.NewNo.Length == 0 && part.Sign.Length == 0 && !part.Text.StartsWith("@@"))
                return DiffFiles.FirstOrDefault(d => !d.IsAll && part.Text.Contains("  " + d.D.Path + "   ", StringComparison.Ordinal))?.D.Path;
        }
        return null;
    }
}

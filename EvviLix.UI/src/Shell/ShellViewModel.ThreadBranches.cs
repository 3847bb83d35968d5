using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvviLix.Client;

namespace EvviLix.UI.Shell;

/// <summary>Everything the shell shows, and the things it can do.</summary>
public sealed partial class ShellViewModel : ObservableObject
{
    private void BuildMyWork()
    {
        // With no desk loaded, every desk-backed section comes out empty rather than missing,
        // which keeps the section indexes fixed.
        var mine = lastDesk;

        void AddSection(string title, bool action, IEnumerable<MyWorkRowVm> rows) => MyWork.Add(new MyWorkSectionVm(title, action, rows.ToList()));
        // Only this computer's workspaces are ours to show workspace results on; the
        // cross-workspace top lines would double every one of them.
        var mineWs = Workspaces.Where(OnThisServer).ToList();

        // This must run before any AddSection call, because the counts below read sections by index.
        MyWork.Clear();
        // Things waiting on a human, most important first.
        AddSection("Waiting for your review", true, (mine?.ToReview ?? new()).Select(r =>
            new MyWorkRowVm($"R{r.Number}  {r.Title}", $"{r.Target.Repo} ▸ {r.Target.Branch} · from {r.Author}",
                () => OpenDeskReview(new ReviewRowVm(r)))));
        // A null conflict count fails this filter, so that workspace gets no row, and the sum
        // below counts it as 0.
        AddSection("Unresolved conflicts", true, mineWs.Where(w => w.Conflicts > 0).Select(w =>
            new MyWorkRowVm($"{w.Name}: {w.Conflicts} {(w.Conflicts == 1 ? "file" : "files")}", w.Root,
                () => Guard(async () => { await OpenWorkspaceTab(w); CentreTab = PendingTab; }))));
        AddSection("Out-of-date workspaces", true, mineWs.Where(w => w.Behind > 0).Select(w =>
            new MyWorkRowVm($"{w.Name}: {w.Behind} {(w.Behind == 1 ? "repo" : "repos")} behind", "open the tab, then Get latest",
                () => Guard(() => OpenWorkspaceTab(w)))));
        AddSection("Issues assigned to you", true, (mine?.Items ?? new()).Select(i =>
            new MyWorkRowVm($"#{i.Number}  {i.Title}", $"{i.Kind} · {i.State}{(string.IsNullOrEmpty(i.Severity) ? "" : " · " + i.Severity)}",
                () => OpenDeskItem(new ItemRowVm(i)))));
        // Things you can choose to act on.
        AddSection("Pending changes", false, mineWs.Where(w => w.Opened > 0).Select(w =>
            new MyWorkRowVm($"{w.Name}: {w.Opened} {(w.Opened == 1 ? "file" : "files")}", w.IsMulti ? $"{w.Mappings.Count} repos · one submit, one change" : $"{w.Repo} ▸ {w.Branch}",
                () => Guard(async () => { await OpenWorkspaceTab(w); CentreTab = PendingTab; }))));
        AddSection("Your shelves", false, (mine?.Shelves ?? new()).Select(s =>
            new MyWorkRowVm($"S{s.Number}  {s.Description.Split('\n')[0]}", $"{s.Repo} ▸ {s.Branch} · {s.Files.Count} files",
                () => OpenDeskShelf(new ShelfRowVm(s)))));
        AddSection("Your review requests", false, (mine?.MyReviews ?? new()).Select(r =>
            new MyWorkRowVm($"R{r.Number}  {r.Title}", $"{r.State} · {r.Reviewers.Count(v => v.Vote == "approve")} of {r.Reviewers.Count} approved",
                () => OpenDeskReview(new ReviewRowVm(r)))));
        AddSection("Your check-outs", false, (mine?.Locks ?? new()).Select(l =>
            {
                // A path with no '/' keeps its whole text as the row name.
                var leaf = l.Path.Split('/');
                return new MyWorkRowVm(leaf[^1], $"{l.Repo} ▸ {l.Branch}",
                    () => OpenDeskLock(new LockRowVm(l)));
            }));

        // This count leans on section order: index 0 is reviews, 2 out-of-date workspaces and 3
        // assigned issues, so adding or moving a section above them changes the count. Conflicts
        // count per file, not per row. For example, 2 reviews, one workspace with 3 conflicts, 1
        // stale workspace and no issues give 6. The optional sections never add to it.
        var waiting = MyWork[0].Rows.Count + mineWs.Sum(w => w.Conflicts ?? 0) + MyWork[2].Rows.Count + MyWork[3].Rows.Count;
        if (MyWorkTab is { } tab) { tab.Badge = waiting; tab.Warn = waiting > 0; }
        RebuildNav();
        MyWorkHeader = waiting == 0 ? "Nothing needs you right now" : $"{waiting} {(waiting == 1 ? "thing needs" : "things need")} you";
    }

    [RelayCommand]
    private void ShowPending() => CentreTab = PendingTab;

    [RelayCommand]
    private void OpenMyWorkRow(MyWorkRowVm? row) => row?.Open();

    /// <summary>The thread archive record kept by this client, loaded on first use.</summary>
    private ThreadArchiveStore HandArchive => threadArchive ??= ThreadArchiveStore.Load();

    public bool IsThreadMerged(string? repo, string branch)
    {
        // The per-repo merge record wins first. After that, a thread counts as merged only if it
        // has chats here and every one of them is merged, so with no chats it is not merged.
        if (repo != null && mergedThreads.TryGetValue(repo, out var merged) && merged.Contains(branch)) return true;
        var here = ChatsOnThread(branch);
        return here.Count > 0 && here.All(c => c.chat.Merged != null);
    }

    /// <summary>Any conversation on this thread is mid-turn right now.</summary>
    public bool IsThreadWorking(string branch) => ChatsOnThread(branch).Any(c => c.chats.IsRunning(c.chat));

    /// <summary>The branch names worth carrying off: finished, and still on screen here.</summary>
    public List<string> DoneThreads(string repo, IEnumerable<string> branches)
        => branches.Where(b => !IsThreadArchived(repo, b) && IsThreadMerged(repo, b)).ToList();

    /// <summary>Threads worth tidying away: nothing working on them right now.</summary>
    public List<string> InactiveThreads(string repo, IEnumerable<string> branches)
        => branches.Where(b => !IsThreadArchived(repo, b) && !IsThreadWorking(b)).ToList();

    /// <summary>Files every conversation on each thread under Archived: chat files are
    /// moved to chats/archive beside their workspace's chats, the thread is dropped from
    /// every agent workspace's list so nothing reopens it, and the hand record files it
    /// away for other computers. Branches, checkouts and agents are untouched, every
    /// change is reversible, and no turn is cut off.</summary>
    public int ArchiveThreads(string repo, IReadOnlyCollection<string> branches)
    {
        int filed = 0;
        foreach (var branch in branches)
        {
            // A thread with a running turn is left alone and not counted, so the returned number
            // can be lower than the number asked for.
            if (IsThreadWorking(branch)) continue;
            if (IsThreadArchived(repo, branch)) continue;
            foreach (var (chats, chat) in ChatsOnThread(branch))
                if (!chat.IsArchived) chats.Archive(chat);
            // The record is keyed by server, repo and branch, so the same branch on another server
            // stays separate.
            HandArchive.Set(Server.BaseUrl, repo, branch, true);
            filed++;
        }
        // This saves once for the whole batch, even when nothing was filed.
        HandArchive.Save();
        RefreshSoon(agents: true);
        return filed;
    }

    /// <summary>Undoes one thread's filing: every conversation comes back, and the thread
    /// returns to the list and the tick count.</summary>
    public void ReactivateThread(string repo, string branch)
    {
        foreach (var (chats, chat) in ChatsOnThread(branch))
            if (chat.IsArchived) chats.Reactivate(chat);
        HandArchive.Set(Server.BaseUrl, repo, branch, false);
        HandArchive.Save();
        RefreshSoon(agents: true);
    }

    /// <summary>Asks before filing several, names it once done.</summary>
    public Task ArchiveThreadsFromMenu(string repo, IReadOnlyCollection<string> branches, string what)
        => GuardPublic(async () =>
        {
            if (branches.Count == 0) { Say("No " + what + " to archive"); return; }
            // A single thread is archived without asking. A null from Ask means the user
            // cancelled.
            if (branches.Count > 1 && await Ask(new FormSpec($"Archive {branches.Count} {what}",
                "They move to Archived inside Threads. Their branches, checkouts and chats stay as they are, and you can reactivate any of them.", "Archive", new List<FormField>())) == null) return;
            var filed = ArchiveThreads(repo, branches);
            Say(filed == 1 ? "Archived thread " + ThreadLabel(branches.First()) : $"Archived {filed} {what}");
        });

    public Task ReactivateThreadFromMenu(string repo, string branch)
        => GuardPublic(() => { ReactivateThread(repo, branch); Say("Thread " + ThreadLabel(branch) + " is active again"); return Task.CompletedTask; });

    /// <summary>The branch names of the thread group the node belongs to, the archived
    /// ones included; just the node's own branch when it sits in no group.</summary>
    public List<string> ThreadSiblings(BinderNodeVm node)
    {
        var group = Binder.FirstOrDefault(g => g.Kind == NodeKind.Threads && g.Children.Contains(node));
        if (group == null)
            return node.Branch == null ? new() : new() { node.Branch };
        // This includes the threads nested under the group's Archived node, so reactivating or
        // archiving covers both.
        return group.Children.Concat(group.Children.Where(c => c.Kind == NodeKind.Archived).SelectMany(c => c.Children))
            .Where(c => c.IsThread && c.Branch != null).Select(c => c.Branch!).ToList();
    }

    private bool? HandArchived(string repo, string branch) => HandArchive.Get(Server.BaseUrl, repo, branch);

    public static bool IsThreadBranch(string? branch) => branch?.StartsWith(ThreadPrefix, StringComparison.Ordinal) == true;

    /// <summary>The part that names the thread: "threads/ux.models/join-easy" reads as
    /// "ux.models". The full branch name is still what Open agent works on.</summary>
    public static string ThreadLabel(string branch)
    {
        var rest = branch.StartsWith(ThreadPrefix, StringComparison.Ordinal) ? branch[ThreadPrefix.Length..] : branch;
        var cut = rest.IndexOf('/');
        // For "ux.models/join-easy" the cut is 9, which gives "ux.models". With no '/' or a
        // leading one, the whole remainder is kept.
        return cut > 0 ? rest[..cut] : rest;
    }

    /// <summary>A thread counts as archived when every chat on it here is archived; with
    /// no chat here, the hand record decides, and failing that whether it was merged.</summary>
    public bool IsThreadArchived(string repo, string branch)
    {
        var here = ChatsOnThread(branch);
        // Chats on this computer overrule everything else. The hand record only decides when there
        // are no chats here, and a null from it falls back to the merge record.
        if (here.Count > 0) return here.All(c => c.chat.IsArchived);
        return HandArchived(repo, branch)
            ?? (repo != null && mergedThreads.TryGetValue(repo, out var merged) && merged.Contains(branch));
    }

    /// <summary>The chats that drive this thread and live on this computer, with the
    /// workspace each one belongs to — the record lives next to the chats, so archiving
    /// and reactivating need to know which workspace it is in. A workspace whose chats
    /// cannot be read is skipped rather than failing the whole lookup.</summary>
    internal List<(WorkspaceChats chats, WorkspaceChat chat)> ChatsOnThread(string branch)
    {
        var hits = new List<(WorkspaceChats chats, WorkspaceChat chat)>();
        // In the browser every thread looks chatless, so the archive state comes only from the
        // hand record and the merge record.
        if (OperatingSystem.IsBrowser()) return hits;   // no local disk for chat files
        var label = ThreadLabel(branch);
        foreach (var ws in Workspaces.Where(OnThisServer))
        {
            WorkspaceChats chats;
            // Only the read and parse failures listed are skipped. Any other exception ends the
            // whole lookup.
            try { chats = UI.Views.AgentNavigator.Session(this, ws); }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException
                or System.Text.Json.JsonException or System.IO.InvalidDataException) { continue; }
            foreach (var chat in chats.Chats)
                if (chat.Checkout?.Branch == branch || (chat.Checkout == null && chat.ThreadName.Length > 0 && chat.ThreadName == label))
                    hits.Add((chats, chat));
        }
        return hits;
    }

    /// <summary>Only the most urgent one on each thread shows its name and facts.</summary>
    private ThreadState ThreadActivity(string branch)
    {
        var hits = ChatsOnThread(branch);
        // With no chats, the thread gets the default state with count 0.
        if (hits.Count == 0) return new ThreadState(default, 0, "");
        // The highest status value counts as the most urgent. Only that chat's summary is shown,
        // alongside the count of all hits.
        var (chats, chat) = hits.MaxBy(h => h.chats.Status(h.chat));
        return new ThreadState(chats.Status(chat), hits.Count, chat.Summary(chats.IsRunning(chat)));
    }

    /// <summary>Opens every agent conversation working on the thread, each as its own
    /// window.</summary>
    [RelayCommand]
    private void OpenThreadChats(string? branch)
    {
        if (branch == null) return;
        var hits = ChatsOnThread(branch);
        if (hits.Count == 0)
        {
            Say("No agent chat on this computer works in thread " + ThreadLabel(branch), error: true);
            return;
        }
        foreach (var (chats, chat) in hits)
            UI.Views.AgentChatWindow.Open(chats, chat);
    }

    private void RefreshThreadLights()
    {
        void Walk(IEnumerable<BinderNodeVm> nodes)
        {
            foreach (var n in nodes)
            {
                if (n.IsThread && n.Branch != null) n.SetActivity(ThreadActivity(n.Branch));
                Walk(n.Children);
                // A group's own row says how much of it needs a human, so a collapsed
                // Threads group is never a count that has to be added up by hand.
                if (n.Kind == NodeKind.Threads)
                {
                    var kids = n.Children.Where(c => c.IsThread).ToList();
                    // This runs after Walk(n.Children), so the note reads the statuses just set
                    // this tick.
                    n.Note = ThreadStatus.GroupNote(kids.Count, kids.Count(c => ThreadStatus.NeedsYou(c.Status)));
                }
            }
        }
        Walk(Binder);
        // Archived threads also get fresh lights, but the badge below ignores them.
        foreach (var t in WorkspaceThreads.Concat(WorkspaceArchivedThreads)) t.SetActivity(ThreadActivity(t.Name));
        // Only active threads that need you count towards the tab's badge.
        ThreadsAttention = WorkspaceThreads.Count(t => ThreadStatus.NeedsYou(t.Status));
    }

    private void EnsureThreadTimer()
    {
        // This creates the timer at most once, and never in the browser, where there are no chat
        // files.
        if (threadTimer != null || OperatingSystem.IsBrowser()) return;
        // Every two seconds, each thread re-reads its workspaces' chats. Background priority keeps
        // this behind input and layout.
        threadTimer = new Avalonia.Threading.DispatcherTimer(TimeSpan.FromSeconds(2), Avalonia.Threading.DispatcherPriority.Background, (_, _) => RefreshThreadLights());
        threadTimer.Start();
    }

    /// <summary>This computer's workspaces, and the single selection every surface turns on.</summary>
    public ObservableCollection<WsBranchVm> WorkspaceBranches { get; } = new();
    public ObservableCollection<WsBranchVm> WorkspaceThreads { get; } = new();
    public string WorkspaceThreadsHeader => $"Threads  {WorkspaceThreads.Count}";
    public bool HasThreadsAttention => ThreadsAttention > 0;
    public string ThreadsAttentionBadge => ThreadStatus.NeedYou(ThreadsAttention);
    public string ThreadsAttentionTip => ThreadsAttention == 1
        ? "One thread is waiting for you: an approval, a reply, a review, conflicts or an error"
        : $"{ThreadsAttention} threads are waiting for you: approvals, replies, reviews, conflicts or errors";
    public bool HasWorkspaceThreads => WorkspaceThreads.Count + WorkspaceArchivedThreads.Count > 0;
    public string WsThreadsChevron => WsThreadsExpanded ? "▾" : "▸";
    [RelayCommand] private void ToggleWsThreads() => WsThreadsExpanded = !WsThreadsExpanded;
    /// <summary>Threads this computer has filed away, folded under Threads while that
    /// folder is open.</summary>
    public ObservableCollection<WsBranchVm> WorkspaceArchivedThreads { get; } = new();
    public string WorkspaceArchivedHeader => $"Archived  {WorkspaceArchivedThreads.Count}";
    /// <summary>
    /// The Archived folder shows only while Threads is expanded, whatever its own toggle says.
    /// </summary>
    public bool HasWorkspaceArchivedThreads => WsThreadsExpanded && WorkspaceArchivedThreads.Count > 0;
    public bool ShowWsArchivedThreads => HasWorkspaceArchivedThreads && WsArchivedExpanded;
    public string WsArchivedChevron => WsArchivedExpanded ? "▾" : "▸";
    [RelayCommand] private void ToggleWsArchived() => WsArchivedExpanded = !WsArchivedExpanded;
    private async Task NoteMergedThreads(string repo, List<BranchRec> branches)
    {
        var merged = new HashSet<string>();
        // Group by *parent* (what the thread was cut from), since that is what a merge
        // record names — a grandchild's parent is a thread, not the repo trunk.
        foreach (var group in branches.Where(b => IsThreadBranch(b.Name)).GroupBy(b => b.ParentName ?? "main"))
        {
            // A thread's own merge records sit above its head, never below. Take the
            // parent's recent merges and match each thread's name inside them.
            var recent = (await Server.Changes(repo, group.Key, 200)).Where(c => c.IsMerge).ToList();
            foreach (var b in group)
                if (recent.Any(c => c.Number > (b.HeadChange ?? 0) && c.MergedFrom.Contains(b.Name))) merged.Add(b.Name);
        }
        // This replaces the repo's whole set, so a thread whose merge falls out of the window
        // stops counting as merged.
        mergedThreads[repo] = merged;
    }
}

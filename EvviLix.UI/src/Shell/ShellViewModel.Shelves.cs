using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using EvviLix.Client;

namespace EvviLix.UI.Shell;

/// <summary>Views and forms are bound to this view model.</summary>
public sealed partial class ShellViewModel : ObservableObject
{
    [RelayCommand]
    void OpenDeskLock(LockRowVm? l)
    {
        // A command invoked without a row uses the Desk selection.
        l ??= DeskSelectedLock;
        if (l is null)
        {
            Say("Select a check-out", true);
            return;
        }
        pendingPath = l.Path;
        Navigate(l.L.Repo, l.L.Branch);
    }

    [RelayCommand]
    void ShowShelves() => CentreTab = ShelvesTab;

    [RelayCommand]
    void ShowReviews() => CentreTab = ReviewsTab;

    void ShowDiffs(string title, List<FileDiff> diffs)
    {
        ShowDiffFiles(title, diffs);
        BottomTab = HistoryTab;
    }

    [RelayCommand]
    Task Shelve() => Guard(async () =>
    {
        if (!NeedWorkspace()) return;
        if (Workspace.IsMulti)
        {
            Say("Shelving from a multi-repo workspace is not built yet: shelve from a single-repo workspace", true);
            return;
        }
        if (Pending.Count == 0)
        {
            Say("Nothing to shelve: the pending change is empty", true);
            return;
        }
        var v = await Ask(new FormSpec("Shelve",
            $"Stores the {Pending.Count} files of your pending change on the server as a shelf, so others can review or unshelve them. Your workspace keeps the edits unless you revert them.",
            "Shelve",
            [
                new FormField("Description", SubmitDescription, null, "What these edits do", false, false, false, false),
                new FormField("Afterwards", "Keep the edits in my workspace",
                    ["Keep the edits in my workspace", "Revert the edits in my workspace"], null, false, false, false, false),
            ]));
        if (v is null) return;
        if (v[0].Trim().Length == 0)
        {
            Say("A shelf needs a description", true);
            return;
        }
        // Untracked files are added first so the shelf includes them.
        var untracked = Pending.Where(p => p.State == "untracked").Select(p => p.Path).ToList();
        if (untracked.Count > 0) await Agent.Add(Workspace.Root, untracked);
        // "Revert" matches the second option's label, so renaming that option changes this test.
        var s = await Agent.Shelve(Workspace.Root, v[0].Trim(), v[1].StartsWith("Revert"));
        Say($"Shelved {s.Files.Count} files as S{s.Number}" + (v[1].StartsWith("Revert") ? "; workspace reverted" : ""), false);
        await LoadWorkspace();
        await LoadShelves();
        CentreTab = ShelvesTab;
        // The shelf list is rebuilt by the reload, so the new shelf is found again by number.
        SelectedShelf = Shelves.FirstOrDefault(x => x.S.Number == s.Number);
    });

    ShelfRowVm? NeedShelf()
    {
        if (SelectedShelf is null) Say("Select a shelf (Shelves tab)", true);
        return SelectedShelf;
    }

    [RelayCommand]
    Task Unshelve() => Guard(async () =>
    {
        var s = NeedShelf();
        if (s is null || !NeedWorkspace()) return;
        if (Workspace.IsMulti)
        {
            Say("Unshelving into a multi-repo workspace is not built yet: use a single-repo workspace", true);
            return;
        }
        var files = await Agent.Unshelve(Workspace.Root, s.S.Number);
        Say($"Unshelved S{s.S.Number} into {Workspace.Name}: {files.Count} files", false);
        await LoadWorkspace();
        CentreTab = PendingTab;
    });

    [RelayCommand]
    Task SubmitShelf() => Guard(async () =>
    {
        var s = SelectedShelf;
        //  From a shelf's review: submit the shelf it reviews.
        if (s is null && CurrentReview is { Target: { Kind: "shelf" } target })
            s = Shelves.FirstOrDefault(x => x.S.Number == target.Shelf);
        if (s is null)
        {
            Say("Select a shelf (Shelves tab)", true);
            return;
        }
        var change = await Server.ShelfSubmit(s.S.Number);
        Say($"Submitted shelf S{s.S.Number} as change @{change.Number}", false);
        await LoadLedgerIndex();
        await LoadAll();
        // Reloaded so the review reflects the submitted shelf.
        if (CurrentReview is not null) CurrentReview = await Server.Review(CurrentReview.Number);
    });

    [RelayCommand]
    Task DeleteShelf() => Guard(async () =>
    {
        var s = NeedShelf();
        if (s is null) return;
        if (await Ask(new FormSpec("Delete shelf",
                $"Deletes shelf S{s.S.Number} ({s.Description}) from the server. Workspaces that unshelved it keep their copies.",
                "Delete", [])) is null)
            return;
        await Server.ShelfDelete(s.S.Number);
        Say($"Deleted shelf S{s.S.Number}", false);
        // Cleared before the reload because the deleted shelf no longer exists.
        SelectedShelf = null;
        await LoadShelves();
    });

    [RelayCommand]
    Task RequestReview() => Guard(async () =>
    {
        if (Repo is null || Branch is null)
        {
            Say("Open a repository or library first", true);
            return;
        }
        ReviewTarget target;
        string title;
        // Order decides the target: a selected shelf counts only while the Shelves tab shows, then
        // a history change, then a document.
        if (CentreTab == ShelvesTab && SelectedShelf is { } shelf)
        {
            target = new ReviewTarget("shelf", Repo.Path, Branch.Name, shelf.S.Number, null, null, null, null);
            title = shelf.Description;
        }
        else if (LedgerChange is { } change)
        {
            target = new ReviewTarget("change", Repo.Path, Branch.Name, null, change.C.Number, null, null, null);
            title = change.C.Title;
        }
        else if (SelectedFile is { IsDir: false } file && (IsLibrary || file.IsDocument))
        {
            target = new ReviewTarget("document", Repo.Path, Branch.Name, null, null, file.Path, null, null);
            title = "Review " + file.Name + " v" + file.Version;
        }
        else
        {
            Say("Select what to review: a shelf (Shelves tab), a change (History tab) or a document", true);
            return;
        }
        // The current user is left out, and only the first four others appear in the hint.
        var others = (await Server.Users()).Where(u => u.Name != User.Name).Select(u => u.Name).ToList();
        var v = await Ask(new FormSpec("Request review",
            "Asks reviewers to approve " + target.Text + ". They see it on their Desk. " +
            (target.Kind == "document"
                ? "In libraries that require approval, the version can be published once a reviewer approves."
                : "Approval is recorded in the change when the shelf is submitted."),
            "Request",
            [
                new FormField("Title", title, null, null, false, false, false, false),
                new FormField("Reviewers", "", null, string.Join(", ", others.Take(4)) + "  (comma-separated)", false, false, false, false),
                new FormField("Description", "", null, "What to look at", false, false, false, false),
            ]));
        if (v is null) return;
        // Commas, semicolons and spaces all separate names, so "a, b;c" gives three reviewers.
        // Blank input gives an empty list.
        var reviewers = v[1].Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        var r = await Server.ReviewCreate(v[0].Trim(), v[2].Trim(), target, reviewers, false);
        Say($"Requested review R{r.Number} from {string.Join(", ", reviewers)}", false);
        // The filter is set to Open before reloading so the new review is in the list to select.
        ReviewFilter = "Open";
        await LoadReviews();
        CentreTab = ReviewsTab;
        SelectedReview = Reviews.FirstOrDefault(x => x.R.Number == r.Number);
    });

    async Task Act(string action, string done)
    {
        var r = CurrentReview;
        if (r is null)
        {
            Say("Select a review", true);
            return;
        }
        // Only a comment needs text. The other actions may send an empty one.
        if (action == "comment" && ReviewText.Trim().Length == 0)
        {
            Say("Write a comment first", true);
            return;
        }
        CurrentReview = await Server.ReviewAct(r.Number, action, ReviewText.Trim());
        // This is reached only if the server call succeeded, so on failure the typed text stays.
        ReviewText = "";
        if (CurrentReview.IsPr && CurrentReview.State != "merged") await ShowPrStatusOnly(CurrentReview);
        Say($"R{r.Number}: {done}", false);
        await LoadReviews();
        if (DeskOpen) await LoadDesk();
    }

    [RelayCommand]
    Task Approve() => Guard(() => Act("approve", "approved"));

    [RelayCommand]
    Task Reject() => Guard(() => Act("reject", "rejected"));

    [RelayCommand]
    Task CommentReview() => Guard(() => Act("comment", "comment added"));

    [RelayCommand]
    Task CloseReview() => Guard(() => Act("close", "closed"));

    [RelayCommand]
    Task ReopenReview() => Guard(() => Act("reopen", "reopened"));

    //  The left tabs.
    public ObservableCollection<LeftTabVm> LeftTabs { get; } = [];
    public ObservableCollection<MyWorkSectionVm> MyWork { get; } = [];
    public bool IsMyWorkTab => SelectedLeftTab?.Kind == LeftTabKind.MyWork;
    public bool IsServerTab => SelectedLeftTab?.Kind == LeftTabKind.Server;
    public bool IsWorkspaceTab => SelectedLeftTab?.Kind == LeftTabKind.Workspace;

    //  A workspace's tab shows the pending change only for source repositories.
    public bool ShowWorkspacePending => IsWorkspaceTab && IsSource;

    LeftTabVm? MyWorkTab => LeftTabs.FirstOrDefault(t => t.Kind == LeftTabKind.MyWork);

    LeftTabVm? WsTab(string root) => LeftTabs.FirstOrDefault(t => t.Kind == LeftTabKind.Workspace && t.Root == root);

    /// <summary>The two fixed tabs come into existence with the shell, never by restore: a restored
    /// selection of a tab that was not yet built has nothing to point at.</summary>
    void EnsureFixedTabs()
    {
        // Any existing tab means the pair is already there, so repeated calls add My work and
        // Server only once, always at indexes 0 and 1.
        if (LeftTabs.Count > 0) return;
        LeftTabs.Add(new(LeftTabKind.MyWork, "My work", ""));
        LeftTabs.Add(new(LeftTabKind.Server, "Server", ""));
    }

    /// <summary>Which workspaces the left tab bar shows, and which is selected, survives restarts.</summary>
    static string TabsFile => Path.Combine(Brand.UserHome, "desktop-tabs.txt");

    void SaveTabs()
    {
        //  Not yet restored: saving now would wipe the list the restore is about to read.
        if (!tabsRestored) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(TabsFile)!);
            // Only workspace tabs are written, because the fixed tabs are rebuilt by
            // EnsureFixedTabs.
            var lines = LeftTabs.Where(t => t.Kind == LeftTabKind.Workspace).Select(t => $"tab\t{t.Root}").ToList();
            // With no selection this writes "mywork", the same default the restore starts from.
            lines.Add("selected\t" + (SelectedLeftTab?.Key ?? "mywork"));
            // The whole file is replaced each time. I/O and access errors are ignored, so losing
            // the saved tabs never stops the shell.
            File.WriteAllLines(TabsFile, lines);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>Rebuilds the left tab bar from the last session: the two fixed tabs first, then
    /// the workspace tabs that still resolve, then the selection. Runs once, before the first
    /// save, with the user's agent reachable; workspaces that vanished are dropped silently.</summary>
    async Task RestoreTabs(bool refresh = true)
    {
        EnsureFixedTabs();
        var selected = "mywork";
        if (AgentOnline)
        {
            if (refresh) await RefreshWorkspaces(true);
            var lines = new List<string>();
            try
            {
                if (File.Exists(TabsFile))
                    lines = File.ReadAllLines(TabsFile).ToList();
            }
            catch (IOException) { }
            // AddWsTab calls SaveTabs, but tabsRestored is still false here, so the file is not
            // rewritten while it is being read. Duplicate "tab" lines give one tab, since AddWsTab
            // returns the existing one.
            foreach (var line in lines)
            {
                // The limit of 2 keeps any later tab character inside the value. Lines without a
                // tab are skipped, and a later "selected" line overrides an earlier one.
                var parts = line.Split('\t', 2);
                if (parts.Length != 2) continue;
                if (parts[0] == "selected") selected = parts[1];
                else if (parts[0] == "tab")
                    //  The agent lists every working copy: open only the ones this server has.
                    if (Workspaces.FirstOrDefault(w => w.Root == parts[1] && OnThisServer(w)) is { } ws)
                        AddWsTab(ws);
            }
            // An empty restore still opens one workspace tab when a default exists.
            if (!LeftTabs.Any(t => t.Kind == LeftTabKind.Workspace) && DefaultWorkspace() is { } def) AddWsTab(def);
            UpdateTabBadges();
        }
        //  Fresh installs land on My work; the selection only fires actions, which need an agent.
        tabsRestored = true;
        // A saved key with no matching tab, such as a workspace dropped above, falls back to My
        // work.
        SelectedLeftTab = LeftTabs.FirstOrDefault(t => t.Key == selected) ?? MyWorkTab;
    }

    LeftTabVm AddWsTab(AgentWorkspace ws)
    {
        if (WsTab(ws.Root) is { } hit) return hit;
        var t = new LeftTabVm(LeftTabKind.Workspace, ws.Name, ws.Root);
        LeftTabs.Add(t);
        SaveTabs();
        return t;
    }

    /// <summary>Open a tab for this workspace; switching refreshes whatever is showing.</summary>
    public async Task OpenWorkspaceTab(AgentWorkspace ws)
    {
        var t = AddWsTab(ws);
        // The tab is already selected, so the workspace is chosen directly rather than by
        // reassigning the same selection.
        if (ReferenceEquals(SelectedLeftTab, t)) await ChooseWorkspaceAsync(ws);
        else SelectedLeftTab = t;
    }

    [RelayCommand]
    void SelectTab(LeftTabVm? tab) { if (tab is not null) SelectedLeftTab = tab; }

    /// <summary>Closing a tab closes the <i>view</i>, never the workspace: the working copy keeps
    /// its edits and opens again from the list or Ctrl+Shift+W. No confirm: nothing is destroyed
    /// by this and the tab is one click away; the log line records the reopen path.</summary>
    [RelayCommand]
    void CloseTab(LeftTabVm? tab)
    {
        if (tab is null || tab.Kind != LeftTabKind.Workspace) return;
        var i = LeftTabs.IndexOf(tab);
        var wasSelected = ReferenceEquals(SelectedLeftTab, tab);
        LeftTabs.Remove(tab);
        // Selects the left neighbour of the closed tab. The index was taken before removal,
        // because Remove shifts later tabs down. With [My work, Server, A, B], closing A selects
        // Server. An index outside the list falls back to My work.
        if (wasSelected) SelectedLeftTab = i - 1 is >= 0 and var p && p < LeftTabs.Count ? LeftTabs[p] : MyWorkTab;
        SaveTabs();
        Say($"Closed the tab of {tab.Title}; the workspace stays at {tab.Root} (open it again with + or Ctrl+Shift+W)", false);
    }

    /// <summary>Cycles through the tabs, wrapping at both ends.</summary>
    [RelayCommand]
    void NextTab() => Cycle(1);

    [RelayCommand]
    void PrevTab() => Cycle(-1);

    void Cycle(int d)
    {
        if (LeftTabs.Count == 0) return;
        var i = SelectedLeftTab is null ? 0 : LeftTabs.IndexOf(SelectedLeftTab);
        // C# % keeps the sign of the left operand, so adding the count and taking % again wraps
        // both ways. With 4 tabs, Prev from index 0 gives ((0-1)%4+4)%4 = 3, the last tab, and
        // Next from 3 gives 0.
        SelectedLeftTab = LeftTabs[((i + d) % LeftTabs.Count + LeftTabs.Count) % LeftTabs.Count];
    }

    /// <summary>The "+" tab and Ctrl+Shift+W: the workspace picker, same as the My work switcher.</summary>
    [RelayCommand]
    Task OpenWorkspacePicker() => OpenSwitcher();

    //  A tab repeats its workspace's live name: an agent-side rename (or a remote one seen at
    //  the next poll) must read on the tab, and the same refresh carries the badge — incoming
    //  changes waiting (behind + opened) and what blocks them (conflicts or a held lockstep).
    void UpdateTabBadges()
    {
        foreach (var t in LeftTabs.Where(t => t.Kind == LeftTabKind.Workspace))
        {
            var ws = Workspaces.FirstOrDefault(w => w.Root == t.Root);
            // A root the agent no longer lists keeps its last title and badge.
            if (ws is null) continue;
            t.Title = ws.Name;
            // The badge changes only when Opened is known. A null Behind counts as 0, so Opened 2
            // and Behind 3 show 5.
            if (ws.Opened is not null) t.Badge = (ws.Opened ?? 0) + (ws.Behind ?? 0);
            // Lifted comparisons on null give false, so unknown counts never raise the warning.
            t.Warn = ws.Conflicts > 0 || ws.Behind > 0 || ws.OutOfLockstep is { Count: > 0 };
        }
    }
}
